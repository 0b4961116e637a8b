/*
 * Drives the desktop app's sign-in and sign-out through bUnit. Each test builds a fresh
 * BunitContext whose services fall back to a new scope of the fixture's app. Page components
 * therefore get the program's own AuthService, token storage and auth state, while navigation runs
 * on bUnit's NavigationManager. Tests submit the Login form or call AuthService, then check the
 * recorded navigation, the AuthenticationStateProvider's user and the stored tokens. Stored tokens
 * outlive a storage instance, so the constructor clears them before each test, and Dispose tears
 * down the context before the scope it falls back to.
 */
using System.Net.Http.Json;
using Bunit;
using Bunit.TestDoubles;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using PeldaTia.Desktop.Components;
using PeldaTia.Desktop.Components.Pages;
using PeldaTia.Desktop.Services;
using PeldaTia.Shared.Models.Auth;
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.Components.InAppEvents.Sleep2026;
using PeldaTia.UI.Shared.Localization;
using PeldaTia.UI.Shared.Services;

namespace PeldaTia.Desktop.Tests;

/// <summary>
/// Sign-in, sign-out and the rules they rest on, rendered with bUnit over one scope of the program's services.
/// </summary>
public sealed class SignInTests : IClassFixture<DesktopAppFixture>, IDisposable
{
    /// <summary>
    /// Upper bound for every WaitForElement and WaitForAssertion here, because sign-in goes over
    /// HTTP to the fixture's API and the page updates only after that round trip.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly BunitContext _ctx = new();
    private readonly DesktopAppFixture _fixture;
    private readonly IServiceScope _scope;

    public SignInTests(DesktopAppFixture fixture)
    {
        _fixture = fixture;
        // The test (through Get) and the rendered components (through the fallback) both resolve
        // from this one scope, so they see the same scoped auth state and DataTransferService.
        _scope = fixture.App.Services.CreateScope();
        // Constructors can't await, so this blocks on the clear; without it a session left by an
        // earlier test would make the user start signed in.
        Get<ITokenStorage>().ClearTokensAsync().GetAwaiter().GetResult();
        // Loose mode answers any JS interop call with a default value instead of throwing, so
        // components render without each call being set up.
        _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // Navigation runs on bUnit's NavigationManager, so the service that reads it is created here.
        _ctx.Services.AddScoped<IAuthNavigationService>(sp =>
            new CustomLoginNavigationService(sp.GetRequiredService<NavigationManager>(), Get<DataTransferService>()));
        // Services the bUnit container lacks are resolved from the app scope, so bUnit's
        // NavigationManager and the navigation service registered above take precedence over the
        // app's.
        _ctx.Services.AddFallbackServiceProvider(_scope.ServiceProvider);
    }

    private T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    private BunitNavigationManager Nav => _ctx.Services.GetRequiredService<BunitNavigationManager>();

    /// <summary>
    /// bUnit's History yields the newest entry first, so this is the latest navigation target, or
    /// null when nothing has navigated.
    /// </summary>
    private string? LastNavigation => Nav.History.FirstOrDefault()?.Uri;

    /// <summary>
    /// Waits until the #password field exists before typing, then submits. Submit returns before
    /// the HTTP round trip, so callers wait on the returned component for the outcome.
    /// </summary>
    private IRenderedComponent<Login> SignIn(string username, string password)
    {
        var login = _ctx.Render<Login>();
        login.WaitForElement("#password", Wait);
        login.Find("#username").Change(username);
        login.Find("#password").Change(password);
        login.Find("form").Submit();
        return login;
    }

    [Fact]
    public void SignInPageRenders()
    {
        var login = _ctx.Render<Login>();

        login.WaitForElement("#password", Wait);
        Assert.Contains("Forgot password?", login.Markup);
    }

    [Fact]
    public async Task SignInStoresTheTokenAndGoesHome()
    {
        var login = SignIn("alice", "alice-pass-1");

        login.WaitForAssertion(() => Assert.Equal("/", LastNavigation), Wait);
        var user = (await Get<AuthenticationStateProvider>().GetAuthenticationStateAsync()).User;
        Assert.True(user.Identity!.IsAuthenticated);
        Assert.Equal("alice", user.FindFirst("name")?.Value);
    }

    /// <summary>
    /// One failure comes from the server (a wrong password); the other is an empty username refused
    /// with a required-field message. Neither may navigate or store a token.
    /// </summary>
    [Theory]
    [InlineData("alice", "wrong-pass", "Incorrect username or password.")]
    [InlineData("", "alice-pass-1", "Username is required")]
    public async Task FailedSignInShowsTheErrorAndStoresNothing(string username, string password, string error)
    {
        var login = SignIn(username, password);

        login.WaitForAssertion(() => Assert.Contains(error, login.Markup), Wait);
        Assert.Null(LastNavigation);
        Assert.Null(await Get<ITokenStorage>().GetAccessTokenAsync());
    }

    [Fact]
    public async Task SignOutReturnsToTheSignInPage()
    {
        // Signs in first so that there is a session to end.
        SignIn("bob", "bob-pass-2").WaitForAssertion(() => Assert.Equal("/", LastNavigation), Wait);
        var page = _ctx.Render<AccessRequired>();
        // The server refuses the revoke (the session has already ended there); the stored session goes all the same.
        using (var http = new HttpClient { BaseAddress = _fixture.Api.BaseAddress })
        {
            (await http.PostAsJsonAsync("api/v6.0/testing/end-sessions", new { username = "bob" })).EnsureSuccessStatusCode();
        }

        // Finds the link by its localized text, so the test follows whatever Subscribe_SignOut
        // resolves to in the current culture.
        var signOut = Get<IStringLocalizer<SharedResource>>()["Subscribe_SignOut"].Value;
        page.FindAll("a").Single(a => a.TextContent == signOut).Click();

        // Sign-out lands on the relative "login" address, while sign-in goes to "/", and it also
        // clears the user id held by DataTransferService.
        page.WaitForAssertion(() => Assert.Equal("login", LastNavigation), Wait);
        Assert.False((await Get<AuthenticationStateProvider>().GetAuthenticationStateAsync()).User.Identity!.IsAuthenticated);
        Assert.Null(Get<DataTransferService>().UserId);

        // Back to a protected page once the sign-out has ended: the router's redirect reaches the sign-in page again.
        Nav.NavigateTo("resources");
        // Rendering RedirectToLogin while the current address is protected records the redirect at
        // once, with no sign-in involved.
        _ctx.Render<RedirectToLogin>();
        Assert.Equal("login", LastNavigation);
    }

    [Fact]
    public async Task TheContestLinksReturnAddressServesOneSignInOnly()
    {
        // Signed out, the contest entry link keeps its address for after the sign-in.
        _ctx.Render<Sleep2026ContestEntry>();
        // Because the contest entry was rendered while signed out, the first sign-in returns to
        // its address instead of home.
        SignIn("alice", "alice-pass-1").WaitForAssertion(() => Assert.Equal("/sleep2026/enter", LastNavigation), Wait);
        // Revoking signs out, so the second sign-in starts from the same signed-out state.
        await Get<AuthService>().RevokeTokenAsync();

        // The return address was used by the first sign-in, so this one goes home.
        SignIn("alice", "alice-pass-1").WaitForAssertion(() => Assert.Equal("/", LastNavigation), Wait);
    }

    [Fact]
    public void SignInReturnsToThePageThatSentTheUserThere()
    {
        Nav.NavigateTo("resources");
        _ctx.Render<RedirectToLogin>();
        Assert.Equal("login", LastNavigation);

        // The address that RedirectToLogin left from is where the sign-in returns.
        SignIn("alice", "alice-pass-1").WaitForAssertion(() => Assert.Equal("resources", LastNavigation), Wait);
    }

    [Fact]
    public async Task AuthStateFollowsTheStoredToken()
    {
        var provider = Get<AuthenticationStateProvider>();
        var changes = 0;
        // Counts notifications, so the test can show that the sign-in below raised at least one.
        provider.AuthenticationStateChanged += _ => changes++;

        // Signs in through AuthService directly, with no page rendered, so the provider's answer
        // can only come from the stored token.
        Assert.True((await Get<AuthService>().LoginAsync("jdoe", "jdoe-pass-3")).Success);
        var user = (await provider.GetAuthenticationStateAsync()).User;
        Assert.Equal("u-1003", user.FindFirst("sub")?.Value);
        Assert.True(changes > 0);

        // Clearing storage alone, with no call to the provider, is enough for it to report signed
        // out.
        await Get<ITokenStorage>().ClearTokensAsync();
        Assert.False((await provider.GetAuthenticationStateAsync()).User.Identity!.IsAuthenticated);
    }

    [Fact]
    public async Task TokenStorageKeepsTokensUntilCleared()
    {
        var storage = Get<ITokenStorage>();
        await storage.StoreTokensAsync(new LoginResponse { UserId = "u-1", AccessToken = "access", RefreshToken = "refresh" });
        await storage.UpdateAccessTokenAsync("access-2");

        // A separate DesktopTokenStorage instance reads the same three values, so the tokens live
        // outside the instance. UpdateAccessTokenAsync replaced only the access token.
        var other = new DesktopTokenStorage();
        Assert.Equal(("access-2", "refresh", "u-1"), (await other.GetAccessTokenAsync(), await other.GetRefreshTokenAsync(), await other.GetUserIdAsync()));

        // A clear made through one instance is visible through the other.
        await storage.ClearTokensAsync();
        Assert.Null(await other.GetRefreshTokenAsync());
    }

    [Fact]
    public async Task StartBringsBackTheStoredLanguage()
    {
        // Stores French under the key that start-up reads, before the App is created below.
        await Get<IAppStorage>().SetItemAsync("PeldaTia_UILanguage", "fr");
        var localization = Get<ILocalizationService>();
        try
        {
            // MAUI creates the App when the program starts.
            _fixture.App.Services.GetRequiredService<IApplication>();
            Assert.Equal("fr", localization.CurrentCulture);
        }
        finally
        {
            // Runs even if the assertion fails, because the fixture's app and its localization are
            // shared and other tests match English text.
            await localization.SetCultureAsync("en");
        }
    }

    public void Dispose()
    {
        // The context goes first, since it still falls back to the scope's provider.
        _ctx.Dispose();
        _scope.Dispose();
    }
}
