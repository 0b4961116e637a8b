// Stand-in for the product's backend API (not in the files): testing routes, the only way to grant access.
namespace PeldaTia.Stubs.ApiServer.Routes;

/// <summary>
/// A test (or a person trying the program) grants what billing and membership would:
/// <c>POST {api}/testing/grant { "username": "alice", "grant": "subscription", "value": true }</c>;
/// <c>POST {api}/testing/group-license { "organizationName": "...", "code": "...", "seats": 5, "adminUsername": "bob" }</c>;
/// <c>POST {api}/testing/token-lifetimes { "accessTokenLifetime": "00:00:30" }</c>; <c>POST {api}/testing/end-sessions { "username": "alice" }</c>.
/// The new access answers reach the client with its next token refresh.
/// </summary>
public static class TestingRoutes
{
    public static readonly IReadOnlyDictionary<string, Action<StandInUser, bool>> Grants =
        new Dictionary<string, Action<StandInUser, bool>>(StringComparer.OrdinalIgnoreCase)
        {
            ["member"] = (u, v) => u.IsMember = v,
            ["subscription"] = (u, v) => u.HasSubscription = v,
            ["apple-subscription"] = (u, v) => u.HasAppleSubscription = v,
            ["event-grant"] = (u, v) => u.HasInAppEventGrant = v,
            ["event-resource-access"] = (u, v) => u.HasInAppEventResourceAccess = v,
            ["agreement-accepted"] = (u, v) => u.AcceptedRequiredAgreements = v,
            ["group-license-admin"] = (u, v) => u.GroupLicenseAdmin = v,
            ["unread-announcements"] = (u, v) => u.UnreadAnnouncements = v
        };

    public static void MapTestingRoutes(this WebApplication app)
    {
        var api = app.MapGroup(ApiStandIn.ApiBase + "/testing");

        api.MapPost("grant", (GrantRequest request, StandInState state) =>
        {
            lock (state)
            {
                if (state.FindByUsername(request.Username) is not { } user)
                {
                    return Results.NotFound(new { message = $"No user '{request.Username}'." });
                }
                if (!Grants.TryGetValue(request.Grant, out var grant))
                {
                    return Results.BadRequest(new { message = $"Unknown grant '{request.Grant}'. Known: {string.Join(", ", Grants.Keys)}." });
                }
                grant(user, request.Value ?? true);
                return Results.Ok(new { user.Username, request.Grant, Value = request.Value ?? true });
            }
        });

        api.MapPost("group-license", (GroupLicenseRequest request, StandInState state) =>
        {
            lock (state)
            {
                if (string.IsNullOrWhiteSpace(request.Code) || state.GroupLicenses.Any(l => string.Equals(l.Code, request.Code, StringComparison.OrdinalIgnoreCase)))
                {
                    return Results.BadRequest(new { message = "A new, non-empty code is required." });
                }
                var admin = state.FindByUsername(request.AdminUsername);
                if (request.AdminUsername is not null && admin is null)
                {
                    return Results.NotFound(new { message = $"No user '{request.AdminUsername}'." });
                }
                var license = new GroupLicenseEntry
                {
                    Id = state.GroupLicenses.Count + 1,
                    OrganizationName = request.OrganizationName,
                    Code = request.Code.Trim(),
                    Seats = request.Seats ?? 10,
                    AdminUserId = admin?.Id
                };
                state.GroupLicenses.Add(license);
                return Results.Ok(new { license.Id, license.OrganizationName, license.Code, license.Seats });
            }
        });

        // Shortens (or lengthens) the lifetime of the tokens issued from now on.
        api.MapPost("token-lifetimes", (TokenLifetimesRequest request, StandInOptions options) =>
        {
            options.AccessTokenLifetime = request.AccessTokenLifetime ?? options.AccessTokenLifetime;
            options.RefreshTokenLifetime = request.RefreshTokenLifetime ?? options.RefreshTokenLifetime;
            return Results.Ok(new { options.AccessTokenLifetime, options.RefreshTokenLifetime });
        });

        // Ends every session of a user: the next refresh of its tokens is refused.
        api.MapPost("end-sessions", (EndSessionsRequest request, StandInState state) =>
        {
            lock (state)
            {
                if (state.FindByUsername(request.Username) is not { } user)
                {
                    return Results.NotFound(new { message = $"No user '{request.Username}'." });
                }
                var sessions = state.RefreshTokens.Values.Where(t => t.UserId == user.Id && !t.Revoked).ToList();
                sessions.ForEach(t => t.Revoked = true);
                return Results.Ok(new { user.Username, ended = sessions.Count });
            }
        });
    }

    public sealed record TokenLifetimesRequest(TimeSpan? AccessTokenLifetime, TimeSpan? RefreshTokenLifetime);

    public sealed record EndSessionsRequest(string Username);

    public sealed record GrantRequest(string Username, string Grant, bool? Value);

    public sealed record GroupLicenseRequest(string OrganizationName, string Code, int? Seats, string? AdminUsername);
}
