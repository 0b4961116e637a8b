/*
 * Renders the badge page as a hand-built render tree. While loading it shows a spinner. When the
 * user has gamification turned off it shows a notice with a settings link. Otherwise it shows a
 * title, a level and tier summary, an install callout for unearned platform badges, filter tabs,
 * and badge cards grouped by category. OnInitializedAsync sends the user home when the feature
 * flag is off, and otherwise runs LoadDataAsync, which fills profile, badges and the two user
 * flags from AuthService and the authenticated HTTP client. Rendering reads only those fields plus
 * activeFilter, which the tab buttons change through SetFilter, and badge clicks and newly earned
 * visit badges are passed on to DataTransferService.
 */
using PeldaTia.Shared.Models.Gamification;
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.FeatureFlags;
using PeldaTia.UI.Shared.Localization;
using PeldaTia.UI.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using System.Net.Http.Json;

namespace PeldaTia.UI.Shared.Components.Gamification;

public class BadgeShowcase : ComponentBase, IDisposable
{
    /// <summary>
    /// Bare attribute added to each HTML element this component emits so its isolated CSS selectors
    /// apply; the same literal is also written into the raw markup of the callout icon and must be
    /// kept equal to this value.
    /// </summary>
    private const string CssScope = "b-32923hjxt9";

    [Inject] private IFeatureFlags FeatureFlags { get; set; } = default!;
    [Inject] private DataTransferService DataTransfer { get; set; } = default!;
    [Inject] private AuthService AuthService { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IInstallMenuService InstallMenuService { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;
    [Inject] private IApiUrlBuilder ApiUrlBuilder { get; set; } = default!;
    [Inject] private IHttpClientFactory HttpClientFactory { get; set; } = default!;

    private UserGamificationProfileDTO? profile;
    private List<BadgeProgressDTO> badges = [];
    /// <summary>
    /// Starts true so the first render, before any data arrives, shows the spinner instead of an
    /// empty badge list.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// Lets the retroactive catch-up request run at most once per component instance, however many
    /// times LoadDataAsync runs.
    /// </summary>
    private bool hasTriggeredRetroactive;
    /// <summary>
    /// Recognised values are "all", "earned", "progress" and "locked"; any other value falls
    /// through to showing every badge.
    /// </summary>
    private string activeFilter = "all";
    /// <summary>
    /// Stays true if the AuthService call throws, so a load failure ends in the normal, possibly
    /// empty, badge view rather than the disabled notice.
    /// </summary>
    private bool gamificationEnabled = true;
    /// <summary>
    /// Defaults to false, so the full-access footer is shown whenever the subscription check fails
    /// or has not run.
    /// </summary>
    private bool hasActiveSubscription;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "badge-showcase");
        builder.AddAttribute(2, CssScope);

        // Exactly one of three states renders inside the outer div: spinner, disabled notice, or
        // the full badge view.
        if (isLoading)
        {
            builder.OpenComponent<LoadingSpinner>(3);
            builder.CloseComponent();
        }
        else if (!gamificationEnabled)
        {
            RenderDisabledState(builder);
        }
        else
        {
            builder.OpenElement(20, "h1");
            builder.AddAttribute(21, "style", "color: var(--brand-primary, #007cb2)");
            builder.AddAttribute(22, CssScope);
            builder.AddContent(23, Loc["Badges_Title"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(24, "\n");
            builder.OpenElement(25, "p");
            builder.AddAttribute(26, "class", "showcase-subheading");
            builder.AddAttribute(27, CssScope);
            builder.AddContent(28, Loc["Badges_Subtitle"].Value);
            builder.CloseElement();

            if (profile is not null)
                RenderProfileCard(builder, profile);

            // The callout needs both the install menu to be allowed and at least one of the two
            // platform badges still unearned.
            if (InstallMenuService.ShouldShowInstallMenu && GetUnearnedPlatformBadges().Any())
                RenderPlatformCallout(builder);

            RenderFilterTabs(builder);
            RenderCategories(builder);

            if (!hasActiveSubscription)
            {
                builder.OpenElement(200, "div");
                builder.AddAttribute(201, "class", "full-access-footer");
                builder.AddAttribute(202, CssScope);
                builder.OpenElement(203, "small");
                builder.AddAttribute(204, "class", "text-muted");
                builder.AddAttribute(205, CssScope);
                builder.AddContent(206, Loc["Badges_FullAccess_Footer"].Value);
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    private void RenderDisabledState(RenderTreeBuilder builder)
    {
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "empty-state");
        builder.AddAttribute(6, CssScope);
        builder.OpenElement(7, "p");
        builder.AddAttribute(8, CssScope);
        builder.AddContent(9, Loc["Badges_Disabled_Message"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n");
        builder.OpenElement(11, "a");
        builder.AddAttribute(12, "class", "btn btn-sm btn-outline-primary");
        builder.AddAttribute(13, "href", "/settings");
        builder.AddAttribute(14, CssScope);
        builder.AddContent(15, Loc["Badges_Disabled_OpenSettings"].Value);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderProfileCard(RenderTreeBuilder builder, UserGamificationProfileDTO currentProfile)
    {
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "profile-card");
        builder.AddAttribute(32, CssScope);
        builder.OpenComponent<LevelProgressBar>(33);
        builder.AddComponentParameter(34, "Profile", currentProfile);
        builder.CloseComponent();
        builder.AddMarkupContent(35, "\n");
        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "tier-summary");
        builder.AddAttribute(38, CssScope);
        RenderTierCount(builder, currentProfile.BronzeBadges, "tier-bronze-count", "Badge_Tier_Bronze");
        RenderTierCount(builder, currentProfile.SilverBadges, "tier-silver-count", "Badge_Tier_Silver");
        RenderTierCount(builder, currentProfile.GoldBadges, "tier-gold-count", "Badge_Tier_Gold");
        RenderTierCount(builder, currentProfile.PlatinumBadges, "tier-platinum-count", "Badge_Tier_Platinum");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderTierCount(RenderTreeBuilder builder, int count, string tierClass, string tierKey)
    {
        // A tier with zero or negative count adds no span at all, so the summary lists only tiers
        // the user actually holds.
        if (count <= 0)
            return;

        builder.OpenElement(40, "span");
        builder.AddAttribute(41, "class", "tier-count " + tierClass);
        builder.AddAttribute(42, CssScope);
        builder.AddContent(43, count);
        builder.AddContent(44, " ");
        builder.AddContent(45, Loc[tierKey].Value);
        builder.CloseElement();
    }

    private void RenderPlatformCallout(RenderTreeBuilder builder)
    {
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "platform-callout");
        builder.AddAttribute(52, CssScope);
        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "platform-callout-header");
        builder.AddAttribute(55, CssScope);
        // Raw markup bypasses AddAttribute, so the scope attribute is written inline here by hand.
        builder.AddMarkupContent(56, "<span class=\"platform-callout-icon\" b-32923hjxt9>&#x1F3C6;</span>\n");
        builder.OpenElement(57, "div");
        builder.AddAttribute(58, CssScope);
        builder.OpenElement(59, "strong");
        builder.AddAttribute(60, CssScope);
        builder.AddContent(61, Loc["Badges_Platform_Callout_Title"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(62, "\n");
        builder.OpenElement(63, "p");
        builder.AddAttribute(64, "class", "platform-callout-desc");
        builder.AddAttribute(65, CssScope);
        builder.AddContent(66, Loc["Badges_Platform_Callout_Desc"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(67, "\n");
        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "platform-callout-badges");
        builder.AddAttribute(70, CssScope);

        // Every callout entry is labelled and styled as bronze whatever the badge's own tier; only
        // the points come from the badge.
        foreach (var badge in GetUnearnedPlatformBadges())
        {
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "platform-callout-badge");
            builder.AddAttribute(73, CssScope);
            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "platform-callout-badge-icon tier-bronze");
            builder.AddAttribute(76, CssScope);
            builder.AddContent(77, GetPlatformIcon(badge.BadgeKey));
            builder.CloseElement();
            builder.AddMarkupContent(78, "\n");
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "platform-callout-badge-info");
            builder.AddAttribute(81, CssScope);
            builder.OpenElement(82, "span");
            builder.AddAttribute(83, "class", "platform-callout-badge-name");
            builder.AddAttribute(84, CssScope);
            builder.AddContent(85, GetBadgeName(badge));
            builder.CloseElement();
            builder.AddMarkupContent(86, "\n");
            builder.OpenElement(87, "span");
            builder.AddAttribute(88, "class", "platform-callout-badge-tier");
            builder.AddAttribute(89, CssScope);
            builder.AddContent(90, Loc["Badge_Tier_Bronze"].Value);
            builder.AddContent(91, " · +");
            builder.AddContent(92, badge.PointsAwarded);
            builder.AddContent(93, " ");
            builder.AddContent(94, Loc["Badge_Points"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(95, "\n");
            builder.OpenElement(96, "button");
            builder.AddAttribute(97, "class", "btn btn-sm btn-outline-primary platform-callout-btn");
            // Each Download button goes to the same install page regardless of which platform
            // badge it sits beside.
            builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToInstall));
            builder.AddAttribute(99, CssScope);
            builder.AddContent(100, Loc["Badges_Platform_Download"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderFilterTabs(RenderTreeBuilder builder)
    {
        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "filter-tabs");
        builder.AddAttribute(112, CssScope);
        RenderFilterTab(builder, 113, "all", "Badges_Filter_All");
        builder.AddMarkupContent(120, "\n");
        RenderFilterTab(builder, 121, "earned", "Badges_Filter_Earned");
        builder.AddMarkupContent(130, "\n");
        RenderFilterTab(builder, 131, "progress", "Badges_Filter_InProgress");
        builder.AddMarkupContent(140, "\n");
        RenderFilterTab(builder, 141, "locked", "Badges_Filter_Locked");
        builder.CloseElement();
    }

    /// <summary>
    /// Uses sequence numbers sequence to sequence+4, so callers space the starts: 113–117, 121–125,
    /// 131–135 and 141–145 leave 120, 130 and 140 free for the separators.
    /// </summary>
    private void RenderFilterTab(RenderTreeBuilder builder, int sequence, string filter, string labelKey)
    {
        builder.OpenElement(sequence, "button");
        // An inactive tab gets the class "filter-tab " with a trailing space, and the active one
        // gets "filter-tab active".
        builder.AddAttribute(sequence + 1, "class", "filter-tab " + (activeFilter == filter ? "active" : ""));
        // The lambda captures this tab's own filter string, so each button sets its own value when
        // clicked.
        builder.AddAttribute(sequence + 2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFilter(filter)));
        builder.AddAttribute(sequence + 3, CssScope);
        builder.AddContent(sequence + 4, Loc[labelKey].Value);
        builder.CloseElement();
    }

    private void RenderCategories(RenderTreeBuilder builder)
    {
        // One block per category in the order GetFilteredCategories yields, each with a localised
        // title and a grid of BadgeCard components.
        foreach (var category in GetFilteredCategories())
        {
            builder.OpenElement(150, "div");
            builder.AddAttribute(151, "class", "badge-category");
            builder.AddAttribute(152, CssScope);
            builder.OpenElement(153, "h5");
            builder.AddAttribute(154, "class", "category-title");
            builder.AddAttribute(155, CssScope);
            builder.AddContent(156, GetCategoryDisplayName(category.Key));
            builder.CloseElement();
            builder.AddMarkupContent(157, "\n");
            builder.OpenElement(158, "div");
            builder.AddAttribute(159, "class", "badge-grid");
            builder.AddAttribute(160, CssScope);

            foreach (var badge in category)
            {
                builder.OpenComponent<BadgeCard>(161);
                builder.AddComponentParameter(162, "Badge", badge);
                builder.AddComponentParameter(163, "OnBadgeClicked", EventCallback.Factory.Create<BadgeProgressDTO>(this, HandleBadgeClicked));
                builder.CloseComponent();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        // Shows the empty message when the current filter matches nothing, for example "earned"
        // before the user has earned any badge.
        if (!GetFilteredCategories().Any())
        {
            builder.OpenElement(170, "div");
            builder.AddAttribute(171, "class", "empty-state");
            builder.AddAttribute(172, CssScope);
            builder.OpenElement(173, "p");
            builder.AddAttribute(174, CssScope);
            builder.AddContent(175, Loc["Badges_Empty"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Matches on substrings of the key. For example, "platform_mobile" gives the phone icon, while
    /// "platform_desktop" contains none of the three words and falls through to the globe.
    /// </summary>
    private static string GetPlatformIcon(string badgeKey) =>
        badgeKey.Contains("windows") ? "🖥\uFE0F"
        : badgeKey.Contains("mac") ? "💻"
        : badgeKey.Contains("mobile") ? "📱"
        : "🌐";

    protected override async Task OnInitializedAsync()
    {
        // With the flag off, the home page replaces this history entry, so Back does not return
        // here. Loading never runs, and isLoading stays true until navigation completes.
        if (!FeatureFlags.ShowGamification)
        {
            Navigation.NavigateTo("/", forceLoad: false, replace: true);
            return;
        }

        await LoadDataAsync();
    }

    private async Task LoadDataAsync()
    {
        isLoading = true;
        // Forces a render right away so the spinner appears while the awaits below are pending.
        StateHasChanged();

        try
        {
            gamificationEnabled = await AuthService.IsGamificationEnabledAsync();
            hasActiveSubscription = await AuthService.HasActiveSubscriptionAsync();

            // Returning here still runs the finally block, which clears isLoading so the disabled
            // notice renders.
            if (!gamificationEnabled)
                return;

            var http = HttpClientFactory.CreateClient("Authenticated");

            // Load profile and badges
            profile = await http.GetFromJsonAsync<UserGamificationProfileDTO>(ApiUrlBuilder.GamificationProfile());
            // A null JSON body becomes an empty list, so filtering and the platform lookup never
            // see null.
            var allBadges = await http.GetFromJsonAsync<List<BadgeProgressDTO>>(ApiUrlBuilder.GamificationBadges());
            badges = allBadges ?? [];

            // Retroactive processing — only on first page load where user has zero badges.
            // Re-fetch badges but do NOT show toasts — this is catch-up processing,
            // not a real-time achievement.
            if (!hasTriggeredRetroactive && profile?.TotalBadgesEarned == 0)
            {
                // Set before the request, so a failed catch-up is not attempted again on a later
                // load. Because profile?.TotalBadgesEarned is null when profile is null, a missing
                // profile never triggers it.
                hasTriggeredRetroactive = true;
                try
                {
                    // The response status is not read; the profile and badge re-fetch runs
                    // whatever the POST returns. Any exception in this block is swallowed, leaving
                    // the data loaded just above.
                    await http.PostAsync(ApiUrlBuilder.GamificationRetroactive(), null);
                    profile = await http.GetFromJsonAsync<UserGamificationProfileDTO>(ApiUrlBuilder.GamificationProfile());
                    allBadges = await http.GetFromJsonAsync<List<BadgeProgressDTO>>(ApiUrlBuilder.GamificationBadges());
                    badges = allBadges ?? [];
                }
                catch { }
            }

            // Visit progress page
            try
            {
                // Reports a visit on every load. A success response whose BadgeKey is non-empty
                // means the visit earned a badge.
                var visitResponse = await http.PostAsync(ApiUrlBuilder.GamificationVisitProgressPage(), null);
                if (visitResponse.IsSuccessStatusCode)
                {
                    var visitResult = await visitResponse.Content.ReadFromJsonAsync<BadgeEarnedResult>();
                    if (visitResult is not null && !string.IsNullOrEmpty(visitResult.BadgeKey))
                    {
                        // The earned badge is queued as a one-item notification. Profile and
                        // badges are then reloaded so the card shows as earned.
                        DataTransfer.EnqueueBadgeNotifications([visitResult]);
                        // Reload badges
                        profile = await http.GetFromJsonAsync<UserGamificationProfileDTO>(ApiUrlBuilder.GamificationProfile());
                        allBadges = await http.GetFromJsonAsync<List<BadgeProgressDTO>>(ApiUrlBuilder.GamificationBadges());
                        badges = allBadges ?? [];
                    }
                }
            }
            catch { }
        }
        catch (Exception ex)
        {
            // Only logged to standard error. Fields keep whatever was assigned before the throw;
            // for example, profile may be loaded while badges still holds its previous value.
            Console.Error.WriteLine($"Error loading gamification data: {ex.Message}");
        }
        finally
        {
            // Runs on every path through the try, so the spinner always gives way to either the
            // disabled notice or the badge view.
            isLoading = false;
            StateHasChanged();
        }
    }

    private void SetFilter(string filter)
    {
        // The render that follows rebuilds the tabs and categories from the new filter value.
        activeFilter = filter;
        StateHasChanged();
    }

    private IEnumerable<IGrouping<string, BadgeProgressDTO>> GetFilteredCategories()
    {
        // "progress" excludes hidden badges, but "locked" does not check IsHidden. For example, an
        // unearned hidden badge with progress 3 appears only under "all", while the same badge at
        // progress 0 also appears under "locked".
        var filtered = activeFilter switch
        {
            "earned" => badges.Where(b => b.IsEarned),
            "progress" => badges.Where(b => !b.IsEarned && !b.IsHidden && b.CurrentProgress > 0),
            "locked" => badges.Where(b => !b.IsEarned && b.CurrentProgress == 0),
            _ => badges
        };

        // Sorting comes before grouping because GroupBy keeps the order in which keys first
        // appear. Groups therefore come out in category rank order, with badges inside each group
        // ordered by TierOrder.
        return filtered
            .OrderBy(b => GetCategorySortOrder(b.Category))
            .ThenBy(b => b.TierOrder)
            .GroupBy(b => b.Category);
    }

    /// <summary>
    /// Fixed display rank per category key. Any unlisted key gets 99 and sorts after all known
    /// categories.
    /// </summary>
    private static int GetCategorySortOrder(string category) => category switch
    {
        "platform" => 1,
        "contribution" => 2,
        "frequency" => 3,
        "consistency" => 4,
        "exploration" => 5,
        "engagement" => 6,
        "mastery" => 7,
        "subject_category" => 8,
        "subject_topic" => 9,
        _ => 99
    };

    private string GetCategoryDisplayName(string category)
    {
        // For example, category "subject_topic" looks up "Badge_Category_subject_topic" and falls
        // back to the raw key "subject_topic" when no resource exists.
        var locKey = $"Badge_Category_{category}";
        var result = Loc[locKey];
        return result.ResourceNotFound ? category : result.Value;
    }

    private IEnumerable<BadgeProgressDTO> GetUnearnedPlatformBadges()
    {
        // Only the keys "platform_desktop" and "platform_mobile" qualify, and only while unearned.
        // Once both are earned, the callout disappears.
        return badges.Where(b => b.Category == "platform" && !b.IsEarned && b.BadgeKey is "platform_desktop" or "platform_mobile");
    }

    private string GetBadgeName(BadgeProgressDTO badge)
    {
        // For example, key "platform_mobile" looks up "Badge_platform_mobile_Name", and the
        // server-supplied Name is used when that resource is missing.
        var locKey = $"Badge_{badge.BadgeKey}_Name";
        var result = Loc[locKey];
        return result.ResourceNotFound ? badge.Name : result.Value;
    }

    private void NavigateToInstall()
    {
        Navigation.NavigateTo("/install", forceLoad: false, replace: false);
    }

    private void HandleBadgeClicked(BadgeProgressDTO badge)
    {
        // Clicks on hidden badges the user has not yet earned are ignored, so no preview is
        // requested for them.
        if (badge.IsHidden && !badge.IsEarned) return;
        DataTransfer.RequestBadgePreview(badge);
    }

    public void Dispose()
    {
    }
}
