using System.Net.Http.Json;
using System.Text.Json;
using Bunit;
using Bunit.TestDoubles;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using PeldaTia.Desktop.Components;
using PeldaTia.Desktop.Components.Pages;
using PeldaTia.Desktop.Services;
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.Services;

namespace PeldaTia.Desktop.Tests;

/// <summary>
/// The access gate: where the program sends a signed-in user, the access code, the agreement and a refused refresh.
/// Each test signs up its own user on the API stand-in, and only its own calls to the testing routes grant access.
/// </summary>
public sealed class AccessTests : IClassFixture<DesktopAppFixture>, IDisposable
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly DesktopAppFixture _fixture;
    private readonly BunitContext _ctx = new();
    private readonly IServiceScope _scope;
    /// <summary>
    /// The letter u plus ten hex characters of a new GUID, such as u3f9a0c12b7. Tests sharing the
    /// fixture's API therefore never share a user.
    /// </summary>
    private readonly string _user = "u" + Guid.NewGuid().ToString("N")[..10];

    public AccessTests(DesktopAppFixture fixture)
    {
        _fixture = fixture;
        // The fixture's app is shared across the class, so each test instance takes its own scope
        // and disposes it in Dispose.
        _scope = fixture.App.Services.CreateScope();
        // Loose mode answers JS calls no test set up with default values instead of throwing.
        _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // Navigation runs on bUnit's NavigationManager; the rest, auth state included, is the program's scope.
        _ctx.Services.AddSingleton(Get<DataTransferService>());
        _ctx.Services.AddSingleton(Get<AuthenticationStateProvider>());
        _ctx.Services.AddSingleton(Get<IAuthorizationService>());
        _ctx.Services.AddSingleton(Get<IAuthorizationPolicyProvider>());
        // Registered in bUnit's own container, so the service works against bUnit's
        // NavigationManager.
        _ctx.Services.AddScoped<IAuthNavigationService, CustomLoginNavigationService>();
        // Any service not registered above resolves from the program's scope.
        _ctx.Services.AddFallbackServiceProvider(_scope.ServiceProvider);
        // A constructor cannot await, so it blocks until the sign-up finishes.
        fixture.SignUpAsync(Auth, _user).GetAwaiter().GetResult();
    }

    private T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    private AuthService Auth => Get<AuthService>();

    private BunitNavigationManager Nav => _ctx.Services.GetRequiredService<BunitNavigationManager>();

    /// <summary>
    /// History holds the newest entry first, so this is the most recent navigation that succeeded,
    /// as the relative URI passed to NavigateTo.
    /// </summary>
    private string? LastNavigation => Nav.History.FirstOrDefault(h => h.State == NavigationState.Succeeded)?.Uri;

    /// <summary>A test's own call to the stand-in's testing routes; the client sees it at its next refresh.</summary>
    private async Task Testing(string route, object body)
    {
        using var http = new HttpClient { BaseAddress = _fixture.Api.BaseAddress };
        (await http.PostAsJsonAsync("api/v6.0/testing/" + route, body)).EnsureSuccessStatusCode();
    }

    private async Task Grant(params string[] grants)
    {
        foreach (var grant in grants)
        {
            // One testing call per grant name.
            await Testing("grant", new { username = _user, grant });
        }
        // Forces now the refresh at which the client would otherwise first see the grants.
        await Auth.RefreshTokenAsync(forceRefresh: true);
    }

    [Theory]
    [InlineData("", "access-required")]
    [InlineData("event-grant", "agreement")]
    public async Task HomeSendsTheUserWhereTheirAccessAllows(string grant, string expected)
    {
        // An empty grant string splits into no grants, so Grant only refreshes the token.
        await Grant(grant.Split(' ', StringSplitOptions.RemoveEmptyEntries));

        var home = _ctx.Render<Home>();

        home.WaitForAssertion(() => Assert.Equal(expected, LastNavigation), Wait);
    }

    [Theory]
    [InlineData("", "/contribute", "access-required")]
    [InlineData("subscription", "contribute", "agreement")]
    [InlineData("member agreement-accepted", "contribute", "contribute")]
    public async Task TheGuardSendsTheUserWhereTheirAccessAllows(string grants, string target, string expected)
    {
        await Grant(grants.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // Routes first renders at announcements, so the NavigateTo below is a change of route for
        // the guard to handle.
        Nav.NavigateTo("announcements");
        var routes = _ctx.Render<Routes>();

        // Both /contribute and contribute are tried as targets. With no grant the guard sends the
        // user to access-required.
        Nav.NavigateTo(target);

        routes.WaitForAssertion(() => Assert.Equal(expected, LastNavigation), Wait);
    }

    private static void Redeem(IRenderedComponent<AccessRequired> page, string code)
    {
        // Waits until the page enables the input before typing into it.
        page.WaitForAssertion(() => Assert.False(page.Find("input.form-control").HasAttribute("disabled")), Wait);
        page.Find("input.form-control").Input(code);
        // Single also checks that the page has exactly one Redeem button.
        page.FindAll("button").Single(b => b.TextContent.Trim() == "Redeem").Click();
    }

    [Fact]
    public async Task RedeemingAGroupLicenceCodeGivesAccessAndGoesHome()
    {
        var code = _user[..8].ToUpperInvariant();
        await Testing("group-license", new { organizationName = "St. Example Hospital", code, seats = 2 });

        var page = _ctx.Render<AccessRequired>();
        Redeem(page, code.ToLowerInvariant());

        page.WaitForAssertion(() => Assert.Contains("St. Example Hospital", page.Markup), Wait);
        page.WaitForAssertion(() => Assert.Equal("/", LastNavigation), Wait);
        Assert.True(await Auth.IsActiveMemberAsync());
    }

    [Fact]
    public async Task RedeemRefusesUnknownAndUsedUpCodesAndAnEmptyOne()
    {
        var code = _user[..8].ToUpperInvariant();
        // Zero seats: the code exists but has no free seat.
        await Testing("group-license", new { organizationName = "Full Org", code, seats = 0 });

        var page = _ctx.Render<AccessRequired>();
        Redeem(page, "NOSUCHCODE");
        page.WaitForAssertion(() => Assert.Contains("This access code is not valid.", page.Markup), Wait);
        Redeem(page, code);
        page.WaitForAssertion(() => Assert.Contains("All seats of this access code are taken.", page.Markup), Wait);
        // Wrapped in WaitForAssertion so Find retries until the input is back after the last
        // render.
        page.WaitForAssertion(() => page.Find("input.form-control").Input("  "), Wait);
        page.WaitForAssertion(() => Assert.True(page.FindAll("button").Single(b => b.TextContent.Trim() == "Redeem").HasAttribute("disabled")), Wait);
        // None of the three attempts made the user a member.
        Assert.False(await Auth.IsActiveMemberAsync());
    }

    [Fact]
    public async Task AcceptingTheAgreementAfterReadingItGoesHome()
    {
        await Grant("subscription");
        // Replaces the loose JS runtime for this render. Only agreementScrollInfo gets a real
        // answer.
        _ctx.Services.AddSingleton<IJSRuntime>(new ScrolledToTheBottom());
        var page = _ctx.Render<Agreement>();
        page.WaitForAssertion(() => Assert.Contains("Terms of Use", page.Markup), Wait);
        // The agree box stays disabled until the text has been scrolled through.
        Assert.True(page.Find("#agreeBox").HasAttribute("disabled"));

        // The scroll makes the page ask for scroll info, and ScrolledToTheBottom reports the end
        // of the text.
        page.Find("#agreementContent").TriggerEvent("onscroll", EventArgs.Empty);
        page.Find("#agreeBox").Change(true);
        page.FindAll("button").Single(b => b.TextContent.Trim() == "Submit").Click();

        page.WaitForAssertion(() => Assert.Equal("/", LastNavigation), Wait);
        Assert.True(await Auth.HasAcceptedRequiredAgreementsAsync());
    }

    [Fact]
    public async Task ARefusedRefreshSignsTheUserOut()
    {
        // Tokens that expire within a minute are refreshed whenever the access is read.
        _fixture.Api.Options.AccessTokenLifetime = TimeSpan.FromSeconds(30);
        try
        {
            // Both grants are needed for contribute to render rather than redirect.
            await Grant("member", "agreement-accepted");
            Nav.NavigateTo("contribute");
            var routes = _ctx.Render<Routes>();
            await Testing("end-sessions", new { username = _user });

            // This navigation reads the access, which refreshes the short-lived token and gets the
            // refusal.
            Nav.NavigateTo("announcements");

            routes.WaitForAssertion(() => Assert.Equal("login", LastNavigation), Wait);
            Assert.False(await Auth.IsAuthenticatedAsync());
        }
        finally
        {
            _fixture.Api.Options.AccessTokenLifetime = TimeSpan.FromMinutes(15);
        }
    }

    /// <summary>The browser's answer once the agreement text is scrolled to its end.</summary>
    private sealed class ScrolledToTheBottom : IJSRuntime
    {
        /// <summary>
        /// Any other identifier gets default(T); the fixed JSON is deserialized into whatever T the
        /// page asked for.
        /// </summary>
        public ValueTask<T> InvokeAsync<T>(string identifier, object?[]? args) =>
            ValueTask.FromResult(identifier == "agreementScrollInfo" ? JsonSerializer.Deserialize<T>("""{"bottom":true,"percent":100}""")! : default!);

        /// <summary>
        /// The cancellation token is ignored.
        /// </summary>
        public ValueTask<T> InvokeAsync<T>(string identifier, CancellationToken cancellationToken, object?[]? args) => InvokeAsync<T>(identifier, args);
    }

    public void Dispose()
    {
        // The bUnit context goes first because it falls back to the scope.
        _ctx.Dispose();
        _scope.Dispose();
    }
}
