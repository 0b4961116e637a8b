// Stand-in for the product's backend API (not in the files): sign-in, refresh and revoke routes.
using PeldaTia.Shared.Models.Auth;

namespace PeldaTia.Stubs.ApiServer.Routes;

public static class AuthRoutes
{
    public static void MapAuthRoutes(this WebApplication app)
    {
        var api = app.MapGroup(ApiStandIn.ApiBase);

        api.MapPost("auth/login", (LoginRequest request, StandInState state, TokenIssuer issuer) =>
        {
            lock (state)
            {
                var user = state.FindByUsername(request.Username);
                if (user?.Password is null || user.Password != request.Password)
                {
                    return Results.Json(new { message = "Incorrect username or password." }, statusCode: StatusCodes.Status401Unauthorized);
                }
                return Results.Ok(issuer.SignIn(user, request.AppType));
            }
        });

        api.MapPost("auth/domain-login", (DomainLoginRequest request, StandInState state, TokenIssuer issuer) =>
        {
            lock (state)
            {
                var domain = state.DomainKeys.FirstOrDefault(d => d.Key == request.DomainKey)?.Domain;
                if (domain is null || !request.Email.EndsWith("@" + domain, StringComparison.OrdinalIgnoreCase))
                {
                    return Results.Json(new { message = "Domain sign-in is not allowed for this account." }, statusCode: StatusCodes.Status401Unauthorized);
                }
                var user = state.FindByEmail(request.Email);
                if (user is null)
                {
                    user = new StandInUser
                    {
                        Id = $"u-{Guid.NewGuid():N}",
                        Username = request.Username ?? request.Email.Split('@')[0],
                        Email = request.Email,
                        FirstName = request.DisplayName
                    };
                    state.Users.Add(user);
                }
                return Results.Ok(issuer.SignIn(user, request.AppType));
            }
        });

        api.MapPost("auth/refresh", (RefreshRequest request, StandInState state, TokenIssuer issuer) =>
        {
            lock (state)
            {
                var user = ValidRefreshToken(state, request.RefreshToken) is { } entry ? state.FindById(entry.UserId) : null;
                if (user is null)
                {
                    return Results.Json(new { message = "The session has expired." }, statusCode: StatusCodes.Status401Unauthorized);
                }
                return Results.Ok(new LoginResponse { UserId = user.Id, AccessToken = issuer.CreateAccessToken(user), RefreshToken = request.RefreshToken });
            }
        });

        api.MapPost("auth/revoke", (RefreshRequest request, StandInState state) =>
        {
            lock (state)
            {
                if (ValidRefreshToken(state, request.RefreshToken) is not { } entry)
                {
                    return Results.NotFound();
                }
                entry.Revoked = true;
                return Results.Ok();
            }
        });
    }

    private static RefreshTokenEntry? ValidRefreshToken(StandInState state, string? token) =>
        token is not null && state.RefreshTokens.TryGetValue(token, out var entry) && !entry.Revoked && entry.ExpiresUtc > DateTimeOffset.UtcNow
            ? entry
            : null;

    public sealed record DomainLoginRequest(string Email, string DomainKey, string? Username, string? AccountEmail, string? DisplayName, string? AppType);

    public sealed record RefreshRequest(string? RefreshToken);
}
