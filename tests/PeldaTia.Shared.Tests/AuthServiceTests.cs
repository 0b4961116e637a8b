/*
 * Tests AuthService against an ApiStandIn that StandInTestBase starts for each test, with tokens
 * in InMemoryTokenStorage so tests can read what was stored. The tests cover password and domain
 * sign-in, refresh near expiry and on refusal, sign-out revoke, a setting toggle, and
 * JwtAuthorizationHandler adding the user's token to another client's requests. Access checks read
 * the stored token, so server-side grants show only after a refresh.
 */
using PeldaTia.Shared.Services;
using System.Net;
using System.Net.Http.Json;

namespace PeldaTia.Shared.Tests;

public class AuthServiceTests : StandInTestBase
{
    [Fact]
    public async Task SignIn_StoresTokens_AndAccessComesOnlyFromTheTestingRouteAfterRefresh()
    {
        // Keys are the grant names the testing route accepts; values are the checks each grant
        // should turn on.
        var access = new Dictionary<string, Func<Task<bool>>>
        {
            ["member"] = Auth.IsActiveMemberAsync,
            ["subscription"] = Auth.HasActiveSubscriptionAsync,
            ["apple-subscription"] = Auth.HasActiveAppleSubscriptionAsync,
            ["event-grant"] = Auth.HasActiveInAppEventGrantAsync,
            ["event-resource-access"] = Auth.HasInAppEventResourceAccessAsync,
            ["agreement-accepted"] = Auth.HasAcceptedRequiredAgreementsAsync,
            ["group-license-admin"] = Auth.IsGroupLicenseAdminAsync
        };

        // LoginAsync answers a (Success, Error) pair, with a null error on success.
        Assert.Equal((true, null), await Auth.LoginAsync("alice", "alice-pass-1"));
        Assert.True(await Auth.IsAuthenticatedAsync());
        Assert.Equal("u-1001", Storage.UserId);
        Assert.Equal("Alice", await Auth.GetFirstNameAsync());
        Assert.Equal(25, await Auth.GetRemainingMessagesAsync());
        // Each check must start false; the grant is then made on the server.
        foreach (var (grant, answer) in access)
        {
            Assert.False(await answer(), grant);
            await GrantAsync("alice", grant);
        }
        // Still false for every check, because the answers come from the stored token and granting
        // doesn't change it.
        foreach (var (grant, answer) in access)
        {
            Assert.False(await answer(), grant + " before refresh");
        }

        // The refresh brings a new token, and with it every grant made above.
        await Auth.RefreshTokenAsync();
        foreach (var (grant, answer) in access)
        {
            Assert.True(await answer(), grant);
        }
    }

    [Fact]
    public async Task WrongPassword_IsRefusedWithTheServersMessage_AndStoresNothing()
    {
        // The error text is the server's own message, passed through unchanged.
        Assert.Equal((false, "Incorrect username or password."), await Auth.LoginAsync("alice", "wrong"));
        Assert.Null(Storage.AccessToken);
        Assert.False(await Auth.IsAuthenticatedAsync());
    }

    [Fact]
    public async Task DomainSignIn_RefusesUnknownKey_AndSignsInWithTheKnownOne()
    {
        // Only a non-empty error is required here, not its exact text.
        var refused = await Auth.DomainLoginAsync("jdoe@beldatix.example", "other-key", "jdoe", null, "Jane");
        Assert.False(refused.Success);
        Assert.False(string.IsNullOrEmpty(refused.Error));

        Assert.Equal((true, null), await Auth.DomainLoginAsync("jdoe@beldatix.example", "YOUR_DOMAIN_AUTH_KEY", "jdoe", null, "Jane"));
        Assert.Equal("u-1003", await Auth.GetUserIdAsync());
    }

    [Fact]
    public async Task AccessTokenNearExpiry_IsRefreshedByGetToken()
    {
        // A 30 s lifetime falls within GetTokenAsync's refresh window, so it refreshes before
        // answering and stores the new token.
        Api.Options.AccessTokenLifetime = TimeSpan.FromSeconds(30);
        await Auth.LoginAsync("bob", "bob-pass-2");
        var first = Storage.AccessToken;

        var token = await Auth.GetTokenAsync();

        Assert.NotEqual(first, token);
        Assert.Equal(Storage.AccessToken, token);
    }

    [Fact]
    public async Task RefusedRefresh_ClearsTokens_AndRaisesOnAuthenticationFailed()
    {
        // A zero lifetime leaves the refresh token expired as soon as it is issued, so the forced
        // refresh is refused.
        Api.Options.RefreshTokenLifetime = TimeSpan.Zero;
        await Auth.LoginAsync("bob", "bob-pass-2");
        var failed = false;
        Auth.OnAuthenticationFailed += () => { failed = true; return Task.CompletedTask; };

        await Auth.RefreshTokenAsync(forceRefresh: true);

        Assert.True(failed);
        Assert.Null(Storage.AccessToken);
        Assert.False(await Auth.IsAuthenticatedAsync());
    }

    [Fact]
    public async Task SignOut_RevokesTheRefreshTokenOnTheServer()
    {
        await Auth.LoginAsync("bob", "bob-pass-2");
        var refreshToken = Storage.RefreshToken;

        Assert.True(await Auth.RevokeTokenAsync());

        // The in-progress flag is cleared once the revoke finishes.
        Assert.False(Auth.IsLogoutInProgress);
        Assert.False(await Auth.IsAuthenticatedAsync());
        // Reusing the old refresh token is refused with 401, which shows the revoke reached the
        // server rather than only clearing storage.
        var reuse = await Http.PostAsJsonAsync(Urls.AuthRefresh(), new { refreshToken });
        Assert.Equal(HttpStatusCode.Unauthorized, reuse.StatusCode);
    }

    [Fact]
    public async Task SettingToggle_StoresTheNewTokenItAnswers()
    {
        await Auth.LoginAsync("bob", "bob-pass-2");
        Assert.True(await Auth.IsGamificationEnabledAsync());

        // The server answers the toggle with a new token, and storing it lets the next read see
        // false without a refresh.
        Assert.True(await Auth.SetGamificationEnabledAsync(false));

        Assert.False(await Auth.IsGamificationEnabledAsync());
    }

    [Fact]
    public async Task EngagementEvents_GoThroughTheAuthorizationHandler_WithTheUsersToken()
    {
        await Auth.LoginAsync("bob", "bob-pass-2");
        // Every request on this client passes through the handler, which takes its token from
        // Auth.
        var authenticated = new HttpClient(new JwtAuthorizationHandler(Auth) { InnerHandler = new HttpClientHandler() }) { BaseAddress = Api.BaseAddress };

        await new EngagementTrackingService(authenticated, Urls).TrackAsync("suggestion_click", 7, metadata: "sleep");

        var (userId, e) = Assert.Single(Api.State.EngagementEvents);
        // The metadata is stored as serialized JSON, hence the quoted string, and the user id
        // comes from bob's token.
        Assert.Equal(("u-1002", "suggestion_click", 7, "\"sleep\""), (userId, e.EventType, e.MessageId, e.PayloadJson));
    }
}
