/*
 * Checks the in-app event, rewards and settings components against a new ApiStandIn server for
 * each test. InitializeAsync builds one AuthService over the plain http client and registers it
 * alongside stub modal and install-menu services and an all-features flag set. The "Authenticated"
 * client's JwtAuthorizationHandler takes its token from that same AuthService, so components act
 * as whichever user SignInAsync signed in last. The testing/ endpoints set server state (grants,
 * the event's end, group licences) before a component renders, and most assertions wait for the
 * component's asynchronous load.
 */
using System.Globalization;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using PeldaTia.Shared.Models.Auth;
using PeldaTia.Shared.Models.Configuration;
using PeldaTia.Shared.Services;
using PeldaTia.Stubs.ApiServer;
using PeldaTia.UI.Shared.Components;
using PeldaTia.UI.Shared.Components.Admin;
using PeldaTia.UI.Shared.Components.Gamification;
using PeldaTia.UI.Shared.Components.InAppEvents;
using PeldaTia.UI.Shared.Components.InAppEvents.Sleep2026;
using PeldaTia.UI.Shared.Components.Settings;
using PeldaTia.UI.Shared.FeatureFlags;
using PeldaTia.UI.Shared.Services;

namespace PeldaTia.UI.Shared.Tests;

/// <summary>
/// In-app event, rewards and the shared settings components against the API stand-in, with
/// AuthService signed in as the desktop signs in ("blazor-maui-windows") and its badges handed to
/// DataTransferService as the program joins them.
/// </summary>
public class EventsRewardsTests : TestHost, IAsyncLifetime
{
    private sealed class NoModal : IModalService
    {
        public Task ShowAppleSubscriptionModalAsync() => Task.CompletedTask;
        public Task HandleUpgradeRequestAsync() => Task.CompletedTask;
    }

    private sealed class NoInstallMenu : IInstallMenuService
    {
        public bool ShouldShowInstallMenu => false;
    }

    private ApiStandIn api = null!;
    private HttpClient http = null!;
    private AuthService auth = null!;
    /// <summary>
    /// AuthService and the helper requests both use this builder, so they share the same versioned
    /// paths.
    /// </summary>
    private readonly ApiUrlBuilder urls = new(Options.Create(new ApiConfiguration { Version = "6.0" }));

    public async Task InitializeAsync()
    {
        api = await ApiStandIn.StartAsync();
        http = new HttpClient { BaseAddress = api.BaseAddress };
        // The client name marks the sign-in as coming from the desktop app, and the badge test
        // expects that badge.
        auth = new AuthService(http, new MemoryTokens(), new TokenManager(), urls, "blazor-maui-windows", new LinuxDevice());
        Services.AddSingleton(auth);
        Services.AddSingleton<IFeatureFlags>(new AllFeatures());
        Services.AddSingleton<IInstallMenuService>(new NoInstallMenu());
        Services.AddSingleton<IModalService>(new NoModal());
        // The handler is added to the authenticated client's pipeline and asks AuthService for the
        // current token.
        Services.AddHttpClient("Authenticated", c => c.BaseAddress = api.BaseAddress)
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler())
            .AddHttpMessageHandler(() => new JwtAuthorizationHandler(auth));
    }

    async Task IAsyncLifetime.DisposeAsync() => await api.DisposeAsync();

    private async Task SignInAsync(string user = "alice", params string[] grants)
    {
        // Grants are posted before logging in, so the token issued next includes them. The
        // password suffix depends on the user name.
        foreach (var grant in grants)
            (await http.PostAsJsonAsync(urls.BuildEndpoint("testing/grant"), new { username = user, grant })).EnsureSuccessStatusCode();
        Assert.True((await auth.LoginAsync(user, user + (user == "alice" ? "-pass-1" : "-pass-2"))).Success);
    }

    private async Task AskAsync(string question)
    {
        // The request uses the bearer token AuthService holds for the signed-in user.
        using var request = new HttpRequestMessage(HttpMethod.Post, urls.ChatSend()) { Content = JsonContent.Create(new { message = question }) };
        request.Headers.Authorization = new("Bearer", await auth.GetTokenAsync());
        // The body is read to the end, so the whole response is consumed before the next question.
        await (await http.SendAsync(request)).Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Moves the event's access end to one minute ago, so the event counts as ended.
    /// </summary>
    private Task EndEventAsync() =>
        http.PostAsJsonAsync(urls.BuildEndpoint("testing/in-app-event"), new { key = "SLEEP2026", accessEndsUtc = DateTime.UtcNow.AddMinutes(-1) });

    [Fact]
    public async Task UnlimitedAccessModal_ShowsOnceForAVisibleActiveEvent()
    {
        await SignInAsync();
        var modal = Render<UnlimitedAccessModal>();
        await modal.InvokeAsync(modal.Instance.MaybeShowAsync);
        // Without the grant, MaybeShowAsync renders nothing.
        Assert.Empty(modal.Markup.Trim()); // nobody made the event visible to alice

        await SignInAsync("alice", "event-grant");
        modal = Render<UnlimitedAccessModal>();
        await modal.InvokeAsync(modal.Instance.MaybeShowAsync);
        Assert.Contains("Unlimited access unlocked", modal.Markup);
        Assert.Contains("28 days remaining", modal.Markup);
        // Closing stores a dismissal flag in IAppStorage, so a new render stays empty.
        modal.Find("button").Click();
        Assert.Empty(modal.Markup.Trim());

        modal = Render<UnlimitedAccessModal>();
        await modal.InvokeAsync(modal.Instance.MaybeShowAsync);
        Assert.Empty(modal.Markup.Trim()); // dismissal stored

        // The flag is removed, so only the ended event can be what keeps the modal hidden.
        await Services.GetRequiredService<IAppStorage>().RemoveItemAsync("sleep2026_unlimited_modal_shown_v1");
        await EndEventAsync();
        modal = Render<UnlimitedAccessModal>();
        await modal.InvokeAsync(modal.Instance.MaybeShowAsync);
        Assert.Empty(modal.Markup.Trim()); // an ended event is not active
        // The grant inside the current token stays active until a refresh issues a new token.
        Assert.True(await auth.HasActiveInAppEventGrantAsync());
        await auth.RefreshTokenAsync();
        Assert.False(await auth.HasActiveInAppEventGrantAsync()); // the grant ended with the event's access
    }

    [Fact]
    public async Task Sleep2026Page_ShowsTheEventInTheUserLanguage_OrSendsOthersHome()
    {
        var nav = Services.GetRequiredService<NavigationManager>();
        await SignInAsync("bob");
        nav.NavigateTo("/sleep2026");
        // A user without the grant is sent to the base URI.
        Render<Sleep2026Page>().WaitForAssertion(() => Assert.Equal(nav.BaseUri, nav.Uri));

        await SignInAsync("alice", "event-grant");
        var culture = CultureInfo.CurrentUICulture;
        // The UI culture is switched for this render only and restored in finally.
        CultureInfo.CurrentUICulture = new CultureInfo("es-MX");
        try
        {
            var page = Render<Sleep2026Page>();
            page.WaitForAssertion(() => Assert.Contains("pregunte sobre el sueño sin límites", page.Markup));
            Assert.Equal(2, page.FindAll(".s26-tile").Count);
            Assert.NotEmpty(page.FindAll(".s26-contest--howto")); // open, not entered
            // A question pill hands its text to DataTransferService as the pending chat question.
            await page.Find(".s26-pill").ClickAsync(new());
            Assert.Equal("¿Cómo tomo la historia del sueño en el insomnio?", Services.GetRequiredService<DataTransferService>().PendingChatQuestion);
        }
        finally
        {
            CultureInfo.CurrentUICulture = culture;
        }
    }

    [Fact]
    public async Task ContestEntry_SendsSignedOutUsersToSignIn_ThenShowsEachStage()
    {
        var nav = Services.GetRequiredService<NavigationManager>();
        // Signed out, the entry sends the user to /login and stores its own path as the return
        // URL.
        Render<Sleep2026ContestEntry>().WaitForAssertion(() => Assert.EndsWith("/login", nav.Uri));
        Assert.Equal("/sleep2026/enter", Services.GetRequiredService<DataTransferService>().PostLoginReturnUrl);

        await SignInAsync();
        var entry = Render<Sleep2026ContestEntry>();
        entry.WaitForAssertion(() => Assert.Contains("s26ce--pending", entry.Markup));

        // Three questions move the entry from pending to done.
        for (var i = 0; i < 3; i++)
            await AskAsync("What is sleep hygiene?");
        entry = Render<Sleep2026ContestEntry>();
        entry.WaitForAssertion(() => Assert.Contains("s26ce--done", entry.Markup));
        // After the event has ended, another user sees the contest as closed.
        await SignInAsync("bob");
        await EndEventAsync();
        entry = Render<Sleep2026ContestEntry>();
        entry.WaitForAssertion(() => Assert.Contains("The contest is closed", entry.Markup));
    }

    [Fact]
    public async Task BadgeEarnedModal_ShowsTheBadgesOfSignInAndContestEntry()
    {
        var transfer = Services.GetRequiredService<DataTransferService>();
        // Wired the way the program joins them, so badges earned at sign-in are queued for the
        // modal.
        auth.OnBadgesEarned += transfer.EnqueueBadgeNotifications;
        await SignInAsync(); // on the sign-in page, which has no modal
        var modal = Render<BadgeEarnedModal>();
        modal.WaitForAssertion(() => Assert.Contains("Desktop app", modal.Find(".earned-badge-name").TextContent));
        Assert.Contains("Signed in with the BELDATIX Link desktop app.", modal.Find(".earned-badge-desc").TextContent);
        JSInterop.VerifyInvoke("badgeModalInterop.show");

        modal.Find("button").Click();
        modal.WaitForAssertion(() => Assert.Empty(modal.Markup.Trim()));
        // Entering the contest queues a level-up, and the modal shows it with the platinum tier.
        await auth.EnterContestAsync("SLEEP2026");
        modal.WaitForAssertion(() => Assert.Contains("Level up! You reached level 2: Fellow", modal.Markup));
        Assert.Contains("tier-platinum", modal.Markup);
    }

    [Fact]
    public async Task ConfettiUpgradeModal_CongratulatesOnceAfterPurchase()
    {
        var nav = Services.GetRequiredService<NavigationManager>();
        nav.NavigateTo("/?purchased=1");
        Render<ConfettiUpgradeModal>();
        // Signed out, only the purchase marker is written to session storage, and no confetti
        // plays.
        JSInterop.VerifyInvoke("sessionStorage.setItem"); // signed out: only the marker is kept
        JSInterop.VerifyNotInvoke("confettiInterop.triggerAndShow");

        await SignInAsync();
        var modal = Render<ConfettiUpgradeModal>();
        modal.WaitForAssertion(() => Assert.Contains("Congratulations!", modal.Markup));
        JSInterop.VerifyInvoke("confettiInterop.triggerAndShow");
        JSInterop.VerifyInvoke("sessionStorage.removeItem");
        // After the congratulations the query is cleared from the URL and the marker removed, so a
        // third render shows nothing.
        Assert.Equal(nav.BaseUri, nav.Uri);
        Assert.Empty(Render<ConfettiUpgradeModal>().Markup.Trim());
    }

    [Fact]
    public async Task BadgeShowcase_ShowsLevelAndBadges_AndAwardsTheVisit()
    {
        await SignInAsync();
        var showcase = Render<BadgeShowcase>();
        // The showcase renders six badge cards, and opening it awards the visit badge, which lands
        // in the notification queue.
        showcase.WaitForAssertion(() => Assert.Equal(6, showcase.FindAll(".badge-card").Count));
        Assert.Equal(2, showcase.FindAll(".badge-card.earned").Count); // desktop sign-in, progress page visit
        Assert.Contains("Resident", showcase.Find(".level-title").TextContent);
        Assert.True(Services.GetRequiredService<DataTransferService>().TryDequeueBadgeNotification(out var visit));
        Assert.Equal("progress_checker", visit!.BadgeKey);
    }

    [Fact]
    public async Task ToggleCards_SaveTheSettingInANewToken()
    {
        await SignInAsync();
        var card = Render<GamificationToggleCard>();
        // Each toggle saves its setting and gets a new token, and AuthService reads the setting
        // back from that token.
        card.Find("#gamificationToggle").Change(false);
        card.WaitForAssertion(() => Assert.False(auth.IsGamificationEnabledAsync().Result));
        var persona = Render<PersonaPromptingToggleCard>();
        persona.Find("#personaPromptingToggle").Change(true);
        persona.WaitForAssertion(() => Assert.True(auth.IsPersonaPromptingEnabledAsync().Result));
    }

    [Fact]
    public async Task OrganizationAccessCard_RedeemsAnAccessCode()
    {
        (await http.PostAsJsonAsync(urls.BuildEndpoint("testing/group-license"), new { organizationName = "Sleep Clinic", code = "SLEEP42", seats = 3 })).EnsureSuccessStatusCode();
        // The licence with its code and seats is created before sign-in so the card can redeem it.
        await SignInAsync();
        var card = Render<OrganizationAccessCard>();
        // An unknown code produces an error alert.
        card.Find("input").Input("NOPE");
        card.Find("button").Click();
        card.WaitForAssertion(() => Assert.NotEmpty(card.FindAll(".alert-danger")));

        card.Find("input").Input("SLEEP42");
        card.Find("button").Click();
        card.WaitForAssertion(() => Assert.Contains("Sleep Clinic", card.Find(".alert-success").TextContent));
        // After redemption AuthService reports the organisation, read from its refreshed token.
        card.WaitForAssertion(() => Assert.Equal("Sleep Clinic", auth.GetInstitutionalAccessOrgAsync().Result));
    }

    [Fact]
    public async Task StakeholderFeedback_PostsTheForm()
    {
        await SignInAsync();
        var form = Render<StakeholderFeedback>();
        // The submit button stays disabled until a category and text are given.
        Assert.True(form.Find(".btn-primary").HasAttribute("disabled"));
        form.Find("select").Change("figures");
        form.Find("textarea").Change("The callouts are great.");
        form.Find(".btn-primary").Click();
        form.WaitForAssertion(() => Assert.Contains("Feedback received.", form.Markup));
        // The server records exactly one submission, of the stakeholder-feedback kind.
        var sent = Assert.Single(api.State.CommunitySubmissions);
        Assert.Equal("stakeholder-feedback", sent.Kind);
    }
}
