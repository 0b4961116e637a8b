// Stand-in for the product's backend API (not in the files): the user settings kept as token claims.
namespace PeldaTia.Stubs.ApiServer.Routes;

public static class SettingsRoutes
{
    public static void MapSettingsRoutes(this WebApplication app)
    {
        var api = app.MapGroup(ApiStandIn.ApiBase).RequireAuthorization();

        api.MapPut("gamification/enabled-setting", (EnabledSetting request, System.Security.Claims.ClaimsPrincipal principal, StandInState state, TokenIssuer issuer) =>
            Update(principal, state, issuer, user => user.GamificationEnabled = request.Enabled));

        api.MapPut("persona/prompting-enabled-setting", (EnabledSetting request, System.Security.Claims.ClaimsPrincipal principal, StandInState state, TokenIssuer issuer) =>
            Update(principal, state, issuer, user => user.PersonaPromptingEnabled = request.Enabled));
    }

    /// <summary>Changes the setting and answers with an access token that carries it.</summary>
    private static IResult Update(System.Security.Claims.ClaimsPrincipal principal, StandInState state, TokenIssuer issuer, Action<StandInUser> change)
    {
        lock (state)
        {
            if (state.FindUser(principal) is not { } user)
            {
                return Results.Unauthorized();
            }
            change(user);
            return Results.Ok(new { accessToken = issuer.CreateAccessToken(user) });
        }
    }

    public sealed record EnabledSetting(bool Enabled);
}
