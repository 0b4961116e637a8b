using System.Net.Http.Json;
using Bunit;
using Bunit.TestDoubles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using PeldaTia.Desktop.Components.Layout;
using PeldaTia.Desktop.Components.Pages;
using PeldaTia.Desktop.Services;
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.Localization;
using PeldaTia.UI.Shared.Services;

namespace PeldaTia.Desktop.Tests;

/// <summary>
/// Announcements (mark read), the group-licence dashboard (org name, code, users, invites) and the app language,
/// over the program's services and the API stand-in. Each test signs up its own user.
/// </summary>
public sealed class AnnouncementsManageTests : IClassFixture<DesktopAppFixture>, IDisposable
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly DesktopAppFixture _fixture;
    private readonly BunitContext _ctx = new();
    private readonly IServiceScope _scope;
    private readonly string _user = "u" + Guid.NewGuid().ToString("N")[..10];

    public AnnouncementsManageTests(DesktopAppFixture fixture)
    {
        _fixture = fixture;
        _scope = fixture.App.Services.CreateScope();
        _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        _ctx.Services.AddFallbackServiceProvider(_scope.ServiceProvider);
        fixture.SignUpAsync(Auth, _user, "Admin").GetAwaiter().GetResult();
    }

    private AuthService Auth => Get<AuthService>();

    private T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Newest history entry of any state, not only a succeeded one.
    /// </summary>
    private string? LastNavigation => _ctx.Services.GetRequiredService<BunitNavigationManager>().History.FirstOrDefault()?.Uri;

    private async Task<HttpResponseMessage> Post(string route, object body, string? token = null)
    {
        using var http = new HttpClient { BaseAddress = _fixture.Api.BaseAddress };
        // With no token the header is cleared, so the call is anonymous.
        http.DefaultRequestHeaders.Authorization = token is null ? null : new("Bearer", token);
        // EnsureSuccessStatusCode returns the response itself, so callers can read its content.
        return (await http.PostAsJsonAsync("api/v6.0/" + route, body)).EnsureSuccessStatusCode();
    }

    /// <summary>A licence administered by this test's user (the test's own call), with one member who redeemed its code.</summary>
    private async Task<IRenderedComponent<Manage>> RenderDashboardAsync(string organizationName = "")
    {
        // C plus the unique user name, so each test's code differs.
        var code = "C" + _user;
        await Post("testing/group-license", new { organizationName, code, seats = 5, adminUsername = _user });
        lock (_fixture.Api.State) _fixture.Api.State.Users.Add(new() { Id = "m" + _user, Username = "m" + _user, Password = "pass", Email = $"m{_user}@example.org", FirstName = "Mia" });
        var member = await (await Post("auth/login", new { username = "m" + _user, password = "pass" }))
            .Content.ReadFromJsonAsync<PeldaTia.Shared.Models.Auth.LoginResponse>();
        await Post("group-license/redeem-code", new { code }, member!.AccessToken);
        // Refreshed so the client sees the licence before Manage loads.
        await Auth.RefreshTokenAsync(forceRefresh: true);
        var page = _ctx.Render<Manage>();
        // Once the loader is gone, the dashboard's data has arrived.
        page.WaitForAssertion(() => Assert.Empty(page.FindAll(".loader-container")), Wait);
        return page;
    }

    [Fact]
    public async Task AnnouncementsShowConfettiWhileUnreadAndMarkThemRead()
    {
        await Post("testing/grant", new { username = _user, grant = "unread-announcements" });
        await Auth.RefreshTokenAsync(forceRefresh: true);
        var data = Get<DataTransferService>();
        // Copies the server's flag into the shared DataTransferService, as the app does; the page
        // is expected to clear it.
        data.HasUnreadAnnouncements = await Auth.HasUnreadAnnouncementsAsync();

        var page = _ctx.Render<Announcements>();

        page.WaitForAssertion(() => Assert.False(data.HasUnreadAnnouncements), Wait);
        Assert.Equal("Study cards for every answer", page.FindAll(".update-title")[0].TextContent);
        // The first visit played confetti with 1500 as its first argument.
        Assert.Equal(1500, _ctx.JSInterop.VerifyInvoke("confettiInterop.basicDisplay").Arguments[0]);
        await Auth.RefreshTokenAsync(forceRefresh: true);
        Assert.False(await Auth.HasUnreadAnnouncementsAsync());

        // A visit with nothing unread plays no confetti; the header replays it on demand.
        page = _ctx.Render<Announcements>();
        page.WaitForAssertion(() => Assert.Equal(3, page.FindAll(".update-card").Count), Wait);
        // Still only the first visit's call.
        Assert.Single(_ctx.JSInterop.Invocations["confettiInterop.basicDisplay"]);
        page.Find("h1").Click();
        // After the header click, the confetti calls total four, counting the first visit's one.
        page.WaitForAssertion(() => Assert.Equal(4, _ctx.JSInterop.Invocations["confettiInterop.basicDisplay"].Count), Wait);
    }

    [Fact]
    public async Task TabFocusRefreshesTheSessionAndShowsNewAnnouncements()
    {
        var layout = _ctx.Render<MainLayout>();
        layout.WaitForAssertion(() => Assert.NotEmpty(layout.FindAll(".sidebar")), Wait);
        Assert.Empty(layout.FindAll(".unread-dot"));

        await Post("testing/grant", new { username = _user, grant = "unread-announcements" });
        // Runs the layout's tab-focus handler on the renderer's dispatcher.
        await layout.InvokeAsync(layout.Instance.NotifyTabFocus);

        layout.WaitForAssertion(() => Assert.NotEmpty(layout.FindAll(".unread-dot")), Wait);
        layout.WaitForAssertion(() => _ctx.JSInterop.VerifyInvoke("registerTabFocus"), Wait);

        // A torn-down layout no longer reloads the session when the sign-in changes.
        await _ctx.DisposeComponentsAsync();
        var data = Get<DataTransferService>();
        data.HasUnreadAnnouncements = false;
        data.NotifyAuthenticationChanged();
        // Gives a handler that is still subscribed time to reload. The flag staying false shows
        // none did.
        await Task.Delay(1000);
        Assert.False(data.HasUnreadAnnouncements);
    }

    [Fact]
    public void ContributeRefusesAReportWithoutCategoryAndSendsAComplete()
    {
        var page = _ctx.Render<Contribute>();
        // The second button of the group selects the report kind that is sent as an
        // ErrorReportRequest.
        page.FindAll(".btn-group button")[1].Click();
        page.Find("textarea").Change("The scoring rule cited is from 2012.");
        page.Find("form").Submit();
        // The validation message appears at once, so there is no wait.
        Assert.Contains("The ErrorCategory field is required.", page.Markup);

        page.Find("select").Change("outdated");
        page.Find("form").Submit();

        page.WaitForAssertion(() => Assert.NotEmpty(page.FindAll(".alert-success")), Wait);
        var sent = Assert.Single(_fixture.Api.State.CommunitySubmissions, c => c.UserId == Auth.GetUserIdAsync().Result);
        Assert.Equal("outdated", Assert.IsType<PeldaTia.Shared.Models.Community.ErrorReportRequest>(sent.Request).ErrorCategory);
    }

    [Fact]
    public void ManageSendsAUserWhoAdministersNothingHome()
    {
        var page = _ctx.Render<Manage>();

        // With no licence administered, Manage navigates to the root.
        page.WaitForAssertion(() => Assert.Equal("/", LastNavigation), Wait);
    }

    [Fact]
    public async Task AdminNamesTheOrganisationRegeneratesTheCodeAndRemovesAUser()
    {
        var page = await RenderDashboardAsync();
        page.Find(".card-body input").Input("Sleep Clinic");
        page.Find(".card-body button").Click();

        page.WaitForAssertion(() => Assert.Contains("Sleep Clinic", page.Find(".manage-subheading").TextContent), Wait);
        Assert.Equal("C" + _user, page.Find(".code-value").TextContent);
        // One member out of five seats.
        Assert.Equal("1 / 5", page.Find(".stat-value").TextContent);
        Assert.Contains("Mia", page.Find("tbody").TextContent);

        // ClickAsync awaits the handler, so the modal call has been made before VerifyInvoke
        // checks it.
        await page.Find(".code-actions .btn-outline-secondary").ClickAsync(new());
        Assert.Equal("#regenerateConfirmModal", _ctx.JSInterop.VerifyInvoke("bootstrapInterop.showModal").Arguments[0]);
        page.Find("#regenerateConfirmModal .btn-warning").Click();
        page.WaitForAssertion(() => Assert.NotEqual("C" + _user, page.Find(".code-value").TextContent), Wait);
        // Found by the new name and its single member, then compared with the regenerated code
        // shown.
        var license = _fixture.Api.State.GroupLicenses.Single(l => l.OrganizationName == "Sleep Clinic" && l.MemberUserIds.Count == 1);
        Assert.Equal(license.Code, page.Find(".code-value").TextContent);

        page.Find(".btn-remove").Click();
        page.Find("#removeConfirmModal .btn-danger").Click();
        page.WaitForAssertion(() => Assert.Empty(page.FindAll(".btn-remove")), Wait);
        Assert.Empty(license.MemberUserIds);
    }

    [Fact]
    public async Task EmailInvitesSendAtMostFiftyAddressesAndReportFailures()
    {
        var page = await RenderDashboardAsync("Sleep Lab");
        var addresses = Enumerable.Range(1, 60).Select(i => $"p{i}@example.org");
        page.Find(".header-actions .btn-primary").Click();
        // 62 lines: not-an-address, p1 to p60, and P1 again in upper case. The first fifty are
        // not-an-address plus p1 to p49, so one failure and 49 invites ending at p49 match the
        // asserts below.
        page.Find("#emailInviteModal textarea").Input(string.Join("\n", addresses.Prepend("not-an-address").Append("P1@example.org")));
        page.Find("#emailInviteModal .modal-footer .btn-primary").Click();

        // The failed address turns the alert into a danger alert.
        page.WaitForAssertion(() => Assert.Contains("alert-danger", page.Find(".alert").ClassName), Wait);
        var license = _fixture.Api.State.GroupLicenses.Single(l => l.Code == "C" + _user);
        var sent = _fixture.Api.State.EmailInvites.Where(i => i.LicenseId == license.Id).ToList();
        Assert.Equal(49, sent.Count);
        Assert.Equal("p49@example.org", sent[^1].Email);
        // Each invite's HTML carries the licence code.
        Assert.Contains(license.Code, sent[0].Html);
    }

    [Fact]
    public async Task TheChosenLanguageIsStoredAndRestoredAtTheNextStart()
    {
        var localization = Get<ILocalizationService>();
        var layout = _ctx.Render<MainLayout>();
        try
        {
            // Run on the layout's dispatcher so the layout re-renders with the new culture.
            await layout.InvokeAsync(() => localization.SetCultureAsync("ar"));
            // Arabic turns the page right-to-left and adds the rtl stylesheet once.
            Assert.Equal("rtl", layout.Find(".page").GetAttribute("dir"));
            Assert.Single(layout.FindAll("link[href$='rtl.css']"));

            // A new instance over the same storage stands for the next start.
            var restarted = new LocalizationServiceDesktop(Get<IAppStorage>());
            await restarted.InitializeAsync();
            Assert.Equal("ar", restarted.CurrentCulture);
            Assert.Equal("الإعلانات", Get<IStringLocalizer<SharedResource>>()["Nav_Announcements"].Value);

            // The upper-case ES is accepted and stored as es.
            Assert.True(await restarted.ApplyServerPreferenceAsync("ES"));
            Assert.Equal("es", restarted.CurrentCulture);
        }
        finally
        {
            // Back to English, so later tests sharing the app start in it.
            await localization.SetCultureAsync("en");
        }
    }

    public void Dispose()
    {
        // The bUnit context goes first because it falls back to the scope.
        _ctx.Dispose();
        _scope.Dispose();
    }
}
