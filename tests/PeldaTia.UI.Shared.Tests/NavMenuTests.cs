using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using PeldaTia.Shared.Models.Auth;
using PeldaTia.Shared.Models.Configuration;
using PeldaTia.Shared.Services;
using PeldaTia.Stubs.ApiServer;
using PeldaTia.UI.Shared.Layout;
using PeldaTia.UI.Shared.Localization;

namespace PeldaTia.UI.Shared.Tests;

public class NavMenuTests : TestHost
{
    [Fact]
    public async Task ShowsManageOnlyToGroupLicenseAdmins_AndSignsOut()
    {
        await using var api = await ApiStandIn.StartAsync();
        var http = new HttpClient { BaseAddress = api.BaseAddress };
        var urls = new ApiUrlBuilder(Options.Create(new ApiConfiguration { Version = "6.0" }));
        var tokens = new MemoryTokens();
        var auth = new AuthService(http, tokens, new TokenManager(), urls, "tests", new LinuxDevice());
        Services.AddSingleton(auth);
        await auth.LoginAsync("bob", "bob-pass-2");

        var cut = Render<NavMenu>();
        // Compares the whole ordered sequence, so any extra link, manage included, fails it; the
        // empty href is the root link.
        Assert.Equal(["", "resources", "announcements", "contribute"], cut.FindAll("a").Select(a => a.GetAttribute("href")));

        (await http.PostAsJsonAsync(urls.BuildEndpoint("testing/grant"), new { username = "bob", grant = "group-license-admin" })).EnsureSuccessStatusCode();
        // The refresh comes between the grant and the second render, and that render is expected
        // to add manage.
        await auth.RefreshTokenAsync();
        cut = Render<NavMenu>();
        Assert.Contains("manage", cut.FindAll("a").Select(a => a.GetAttribute("href")));

        cut.Find("button").Click();
        // Navigation after the click may finish after Click returns, so the test polls until the
        // URI ends in /login.
        cut.WaitForAssertion(() => Assert.EndsWith("/login", Services.GetRequiredService<NavigationManager>().Uri));
        Assert.Null(tokens.Refresh);
        Assert.False(await auth.IsAuthenticatedAsync());
    }

    [Fact]
    public async Task ShowsARunningEventUntilItsMenuHides()
    {
        await using var api = await ApiStandIn.StartAsync();
        var http = new HttpClient(new AnswersAfterTheCallerGoesOn()) { BaseAddress = api.BaseAddress };
        var urls = new ApiUrlBuilder(Options.Create(new ApiConfiguration { Version = "6.0" }));
        var auth = new AuthService(http, new MemoryTokens(), new TokenManager(), urls, "tests", new LinuxDevice());
        Services.AddSingleton(auth);
        (await http.PostAsJsonAsync(urls.BuildEndpoint("testing/grant"), new { username = "alice", grant = "subscription" })).EnsureSuccessStatusCode();
        await auth.LoginAsync("alice", "alice-pass-1");

        // Waits because, with the handler below, the event link can only appear after the menu's
        // requests answer, not on its first render.
        var link = Render<NavMenu>().WaitForElement("a[href=sleep2026]");
        Assert.Equal(Services.GetRequiredService<IStringLocalizer<SharedResource>>()["Nav_Sleep2026"].Value, link.TextContent.Trim());

        (await http.PostAsJsonAsync(urls.BuildEndpoint("testing/in-app-event"), new { key = "SLEEP2026", menuHideUtc = DateTime.UtcNow.AddMinutes(-1) })).EnsureSuccessStatusCode();
        // A fresh render, made after the event's hide time was set one minute in the past.
        var cut = Render<NavMenu>();
        cut.WaitForState(() => cut.RenderCount > 1); // the render after the events came
        Assert.DoesNotContain("sleep2026", cut.FindAll("a").Select(a => a.GetAttribute("href")));
    }

    /// <summary>
    /// Answers only after the caller has gone on, so the menu's events always come after its first render. Over
    /// loopback they could otherwise be read before it, and that first render would be the only one.
    /// </summary>
    private sealed class AnswersAfterTheCallerGoesOn() : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Yield makes SendAsync hand an unfinished task back to its caller before the request
            // goes out.
            await Task.Yield();
            return await base.SendAsync(request, cancellationToken);
        }
    }
}
