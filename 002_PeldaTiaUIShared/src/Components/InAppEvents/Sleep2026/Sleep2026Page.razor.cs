using PeldaTia.Shared.Models.Contest;
using PeldaTia.Shared.Models.InAppEvents;
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.FeatureFlags;
using PeldaTia.UI.Shared.Localization;
using PeldaTia.UI.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using System.Globalization;

namespace PeldaTia.UI.Shared.Components.InAppEvents.Sleep2026;

/// <summary>
/// The focused 30-day Sleep 2026 campaign page, rendered entirely from the shared
/// <c>InAppEventContent</c> DTO. When the event is not visible to the account the page redirects to Home.
/// </summary>
public partial class Sleep2026Page : ComponentBase
{
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;
    [Inject] private IModalService ModalService { get; set; } = default!;
    [Inject] private IFeatureFlags FeatureFlags { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private DataTransferService DataTransfer { get; set; } = default!;
    [Inject] private AuthService AuthService { get; set; } = default!;

    private const string EventKey = "SLEEP2026";
    private const string MobileAppType = "blazor-maui-device";

    private bool isLoading = true;
    private bool isUpgrading;
    private VisibleInAppEvent? state;
    private InAppEventContentDTO content = new();
    private ContestStatusDTO? contestStatus;
    private int daysRemaining;

    protected override async Task OnInitializedAsync()
    {
        if (!FeatureFlags.ShowInAppEvents)
        {
            // replace: true drops this page from history, so Back cannot land on a page that would
            // only redirect again.
            Navigation.NavigateTo("/", forceLoad: false, replace: true);
            return;
        }

        var culture = System.Globalization.CultureInfo.CurrentUICulture.Name;

        // Fan out in parallel. Contest status is not used to gate access (see below).
        var visibleTask = AuthService.GetVisibleInAppEventsAsync();
        var contentTask = AuthService.GetInAppEventContentAsync(EventKey, culture);
        var contestTask = AuthService.GetContestStatusAsync(EventKey);

        // Access is checked only after all three calls finish, so a user who is turned away still
        // waits for the content and contest requests. If any call throws, WhenAll rethrows,
        // isLoading stays true and the page keeps its spinner.
        await Task.WhenAll(visibleTask, contentTask, contestTask);

        // Access is decided solely by visibility.
        var visibleList = visibleTask.Result;
        // The key match ignores case, so "sleep2026" from the server still matches. A null list
        // gives a null state, which sends the user home just as a missing entry does.
        state = visibleList?.FirstOrDefault(e => string.Equals(e.Key, EventKey, StringComparison.OrdinalIgnoreCase));

        if (state == null)
        {
            // Not an event this account may access — return Home.
            Navigation.NavigateTo("/", forceLoad: false, replace: true);
            return;
        }

        // A null DTO is swapped for an empty one so the markup can read content fields without
        // null checks.
        content = contentTask.Result ?? new InAppEventContentDTO();
        // May be null; when present the page adds a contest card, never gates.
        contestStatus = contestTask.Result;

        // Days left — derived from the server-provided expiry, display only.
        daysRemaining = Math.Max(0, (int)Math.Ceiling((state.AccessExpiresUtc - DateTime.UtcNow).TotalDays));

        // Runs after access is granted and before isLoading clears. The spinner therefore stays up
        // until the message count has loaded and listeners have been told about the count and
        // subscription.
        DataTransfer.RemainingMessages = await AuthService.GetRemainingMessagesAsync();
        DataTransfer.NotifyRemainingMessagesChanged();
        DataTransfer.NotifySubscriptionChanged();

        isLoading = false;
    }

    /// <summary>True on the native mobile-wrapper build; false on Blazor WASM web.</summary>
    private bool IsMobileApp =>
        string.Equals(AuthService.AppType, MobileAppType, StringComparison.OrdinalIgnoreCase);

    /// Drives the contest card's visual tone from the loaded status.
    private string ContestStateClass
    {
        get
        {
            // The order of the arms matters. IsEligible wins over HasEntered, and a null status
            // falls to the how-to arm. The markup only renders the card when the user has entered
            // or the contest is open, so the how-to arm is reached for an open contest not yet
            // entered.
            return contestStatus switch
            {
                { IsEligible: true } => "s26-contest--eligible",
                { HasEntered: true } => "s26-contest--pending",
                _ => "s26-contest--howto", // not entered
            };
        }
    }

    private string ContestTitle
    {
        get
        {
            // Keep these arms in the same order as ContestStateClass and ContestBody so the title,
            // body and tone always describe the same state.
            return contestStatus switch
            {
                { IsEligible: true } => Loc["Sleep2026_Contest_EligibleTitle"],
                { HasEntered: true } => Loc["Sleep2026_Contest_PendingTitle"],
                _ => Loc["Sleep2026_Contest_HowToEnterTitle"],
            };
        }
    }

    private string ContestBody
    {
        get
        {
            return contestStatus switch
            {
                { IsEligible: true } => Loc["Sleep2026_Contest_EligibleBody"],
                { HasEntered: true } => Loc["Sleep2026_Contest_PendingBody"],
                _ => IsMobileApp
                    ? Loc["Sleep2026_Contest_HowToEnterBodyMobile"]
                    : Loc["Sleep2026_Contest_HowToEnterBody"],
            };
        }
    }

    /// <summary>Hands a sample question to Home via the shared cross-route channel and navigates there.</summary>
    private void AskSampleQuestion(string question)
    {
        // The markup already filters out blank questions. This check also guards other callers, so
        // a blank question is never handed to Home.
        if (string.IsNullOrWhiteSpace(question)) return;
        DataTransfer.PendingChatQuestion = question;
        // replace: false keeps this page in history, so Back returns here from the chat after a
        // sample question.
        Navigation.NavigateTo("/", forceLoad: false, replace: false);
    }

    /// <summary>"Upgrade now" → the shared upgrade flow; repeat clicks are ignored while it runs.</summary>
    private async Task UpgradeClickedAsync()
    {
        // The flag blocks a second upgrade flow from starting while the first one is still
        // awaited. The disabled button only covers clicks that arrive after a re-render.
        if (isUpgrading) return;
        isUpgrading = true;
        try
        {
            await ModalService.HandleUpgradeRequestAsync();
        }
        finally
        {
            // Runs in finally so the button becomes usable again even when the upgrade flow
            // throws.
            isUpgrading = false;
        }
    }

    /// <summary>Outline glyph for a category tile, sized via the tile's <c>.s26-svg</c> rule.
    /// Mapped from the DTO's <c>Icon</c> class.</summary>
    private RenderFragment CategoryIcon(string? icon) => (icon ?? string.Empty).Trim() switch
    {
        "bi-clipboard2-pulse" => builder => { builder.AddMarkupContent(0, "<svg class=\"s26-svg\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.6\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><rect x=\"5\" y=\"4.5\" width=\"14\" height=\"17\" rx=\"2.5\"></rect><path d=\"M9 4.5V3.6A1.6 1.6 0 0 1 10.6 2h2.8A1.6 1.6 0 0 1 15 3.6v.9\"></path><path d=\"M7.5 14H10l1.3-3 1.7 5 1.2-2h2.3\"></path></svg>"); },
        "bi-patch-check" => builder => { builder.AddMarkupContent(0, "<svg class=\"s26-svg\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.6\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><path d=\"M12 3l7 2.5V11c0 5-3.5 8.5-7 10-3.5-1.5-7-5-7-10V5.5Z\"></path><path d=\"M9 11.5l2 2 4-4.5\"></path></svg>"); },
        "bi-receipt" => builder => { builder.AddMarkupContent(0, "<svg class=\"s26-svg\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.6\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><path d=\"M7 3h10v17.5L14.6 19 12 20.5 9.4 19 7 20.5Z\"></path><path d=\"M9.5 8h5M9.5 11h5M9.5 14h3\"></path></svg>"); },
        "bi-journal-text" => builder => { builder.AddMarkupContent(0, "<svg class=\"s26-svg\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.6\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><path d=\"M12 6.5C9.5 4.9 6.5 4.9 4 5.9v12.6c2.5-1 5.5-1 8 .5 2.5-1.5 5.5-1.5 8-.5V5.9c-2.5-1-5.5-1-8 .6Z\"></path><path d=\"M12 6.5V19\"></path></svg>"); },
        _ => builder => { builder.AddMarkupContent(0, "<svg class=\"s26-svg\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.6\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><path d=\"M5 5.5h14A1.5 1.5 0 0 1 20.5 7v8a1.5 1.5 0 0 1-1.5 1.5h-9L6 20v-3.5H5A1.5 1.5 0 0 1 3.5 15V7A1.5 1.5 0 0 1 5 5.5Z\"></path><path d=\"M8.5 11h.01M12 11h.01M15.5 11h.01\"></path></svg>\r\n"); },
    };

    /// <summary>Outline trophy for the contest card (white strokes; the card's accent colour shows
    /// around it).</summary>
    private RenderFragment TrophyIcon => builder => { builder.AddMarkupContent(0, "<svg class=\"s26-svg\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.6\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><path d=\"M8 4h8v5a4 4 0 0 1-8 0V4Z\"></path><path d=\"M8 5.5H5.6A1.6 1.6 0 0 0 4 7.1C4 9.2 6 10 8 10\"></path><path d=\"M16 5.5h2.4A1.6 1.6 0 0 1 20 7.1C20 9.2 18 10 16 10\"></path><path d=\"M12 13v3\"></path><path d=\"M9.5 20h5l-.5-4h-4l-.5 4Z\"></path></svg>"); };
}
