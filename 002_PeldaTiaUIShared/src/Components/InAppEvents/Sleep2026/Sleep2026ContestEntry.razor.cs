/*
 * A Blazor component that, when first initialized, checks the in-app events feature flag and the
 * user's login, then posts a contest entry for one fixed key and shows a result card.
 * OnInitializedAsync fills the entered, isEligible and alreadyEntered fields and then clears
 * isLoading. BuildRenderTree shows a spinner until then, and afterwards lets BuildView choose the
 * card's modifier class, icon, localized texts and link. Blocked or signed-out visits are
 * redirected instead. Sentry breadcrumbs and one warning message record the flow, and any
 * exception thrown by those Sentry calls is swallowed.
 */
using System.Threading.Tasks;
using PeldaTia.Shared.Models.Contest;
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.FeatureFlags;
using PeldaTia.UI.Shared.Localization;
using PeldaTia.UI.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Sentry;

namespace PeldaTia.UI.Shared.Components.InAppEvents.Sleep2026
{
    public class Sleep2026ContestEntry : ComponentBase
    {
        /// <summary>
        /// Sent as the contest identifier to EnterContestAsync and attached as the contest_key
        /// extra on captured messages.
        /// </summary>
        private const string ContestKey = "SLEEP2026";
        /// <summary>
        /// True only when EnterContestAsync returned a non-null result. While it is false,
        /// BuildView shows the closed card no matter what the other two flags hold.
        /// </summary>
        private bool entered;
        private bool isEligible;
        private bool alreadyEntered;
        /// <summary>
        /// Starts true so that any render before OnInitializedAsync finishes shows the spinner
        /// rather than a card built from default flags.
        /// </summary>
        private bool isLoading = true;

        [Inject]
        private IStringLocalizer<SharedResource> Loc { get; set; }

        [Inject]
        private IFeatureFlags FeatureFlags { get; set; }

        [Inject]
        private NavigationManager Navigation { get; set; }

        [Inject]
        private DataTransferService DataTransfer { get; set; }

        [Inject]
        private AuthService AuthService { get; set; }

        /// <summary>
        /// Each element has its own fixed sequence number, so the renderer can match the spinner
        /// and card branches correctly when isLoading flips between renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "s26ce");
            if (isLoading)
            {
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "s26ce__center");
                builder.OpenComponent<LoadingSpinner>(4);
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                var view = BuildView();
                builder.OpenElement(5, "div");
                // The view's modifier becomes a BEM-style class. For example, "eligible" yields
                // class="s26ce__card s26ce--eligible".
                builder.AddAttribute(6, "class", "s26ce__card s26ce--" + view.Modifier);
                builder.OpenElement(7, "span");
                builder.AddAttribute(8, "class", "s26ce__icon");
                // The icon is a RenderFragment, so this emits its SVG markup inside the span
                // rather than text.
                builder.AddContent(9, view.Icon);
                builder.CloseElement();
                builder.OpenElement(10, "h1");
                builder.AddAttribute(11, "class", "s26ce__title");
                builder.AddContent(12, view.Title);
                builder.CloseElement();
                builder.OpenElement(13, "p");
                builder.AddAttribute(14, "class", "s26ce__body");
                builder.AddContent(15, view.Body);
                builder.CloseElement();
                builder.OpenElement(16, "a");
                builder.AddAttribute(17, "class", "s26ce__btn");
                builder.AddAttribute(18, "href", view.ButtonHref);
                builder.AddContent(19, view.ButtonText);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        protected override async Task OnInitializedAsync()
        {
            // The flag is checked first, so a disabled feature redirects even signed-in users and
            // no entry is posted. Passing replace: true swaps the current history entry rather
            // than adding one.
            if (!FeatureFlags.ShowInAppEvents)
            {
                AddContestBreadcrumb("Contest entry route blocked by feature flag");
                Navigation.NavigateTo("/", forceLoad: false, replace: true);
                // Both redirect paths return without clearing isLoading, so only the spinner
                // renders while navigation proceeds.
                return;
            }

            if (!await AuthService.IsAuthenticatedAsync())
            {
                AddContestBreadcrumb("Contest entry route requires login");
                // The return route is written to both the in-memory property and the persisted
                // store before the login redirect.
                DataTransfer.PostLoginReturnUrl = "/sleep2026/enter";
                await DataTransfer.SetPersistentReturnUrlAsync("/sleep2026/enter");
                Navigation.NavigateTo("/login", forceLoad: false, replace: true);
                return;
            }

            // The entry is posted only after both checks pass. A null result leaves entered false,
            // which produces the closed card.
            ContestEntryResultDTO? result = await AuthService.EnterContestAsync(ContestKey);
            if (result != null)
            {
                entered = true;
                isEligible = result.IsEligible;
                alreadyEntered = result.AlreadyEntered;
                AddContestBreadcrumb($"Contest entry succeeded (status {result.Status}, eligible {result.IsEligible}, already entered {result.AlreadyEntered})");
            }
            else
            {
                CaptureContestDeepLinkMessage(
                    "SLEEP 2026 contest entry POST returned no result.",
                    SentryLevel.Warning,
                    "contest_enter_null_result");
            }

            // Reached after both the success path and the null-result path, so the next render
            // shows a card either way.
            isLoading = false;
        }

        /// <summary>
        /// The checks run in order: not entered, then already entered and eligible, then eligible,
        /// else pending. For example, entered with isEligible true and alreadyEntered false gives
        /// the "eligible" card. alreadyEntered true with isEligible false skips both eligible
        /// branches and gives "pending".
        /// </summary>
        private (string Modifier, RenderFragment Icon, string Title, string Body, string ButtonText, string ButtonHref) BuildView()
        {
            if (!entered)
            {
                return (
                    "closed",
                    InfoIcon,
                    Loc["Sleep2026_Contest_ClosedTitle"],
                    Loc["Sleep2026_Contest_ClosedBody"],
                    Loc["Sleep2026_OpenChatCta"],
                    "/");
            }

            if (alreadyEntered && isEligible)
            {
                return (
                    "done",
                    CheckIcon,
                    Loc["Sleep2026_Contest_AlreadyEnteredTitle"],
                    Loc["Sleep2026_Contest_AlreadyEnteredBody"],
                    Loc["Sleep2026_Contest_ViewEventCta"],
                    "/sleep2026");
            }

            if (isEligible)
            {
                return (
                    "eligible",
                    TrophyIcon,
                    Loc["Sleep2026_Contest_EligibleTitle"],
                    Loc["Sleep2026_Contest_EligibleBody"],
                    Loc["Sleep2026_Contest_ViewEventCta"],
                    "/sleep2026");
            }

            return (
                "pending",
                ClockIcon,
                Loc["Sleep2026_Contest_PendingTitle"],
                Loc["Sleep2026_Contest_PendingBody"],
                Loc["Sleep2026_Contest_ViewEventCta"],
                "/sleep2026");
        }

        /// <summary>
        /// Each icon property returns a fresh fragment that writes one fixed SVG block as raw
        /// markup.
        /// </summary>
        private RenderFragment TrophyIcon => builder =>
        {
            builder.AddMarkupContent(0, @"<svg viewBox=""0 0 24 24"" fill=""none"" stroke=""currentColor"" stroke-width=""1.6"" stroke-linecap=""round"" stroke-linejoin=""round"" aria-hidden=""true""><path d=""M8 4h8v5a4 4 0 0 1-8 0V4Z""></path><path d=""M8 5.5H5.6A1.6 1.6 0 0 0 4 7.1C4 9.2 6 10 8 10""></path><path d=""M16 5.5h2.4A1.6 1.6 0 0 1 20 7.1C20 9.2 18 10 16 10""></path><path d=""M12 13v3""></path><path d=""M9.5 20h5l-.5-4h-4l-.5 4Z""></path></svg>");
        };

        private RenderFragment CheckIcon => builder =>
        {
            builder.AddMarkupContent(1, @"<svg viewBox=""0 0 24 24"" fill=""none"" stroke=""currentColor"" stroke-width=""1.6"" stroke-linecap=""round"" stroke-linejoin=""round"" aria-hidden=""true""><circle cx=""12"" cy=""12"" r=""8.5""></circle><path d=""M8 12l2.5 2.5L16 9""></path></svg>");
        };

        private RenderFragment ClockIcon => builder =>
        {
            builder.AddMarkupContent(2, @"<svg viewBox=""0 0 24 24"" fill=""none"" stroke=""currentColor"" stroke-width=""1.6"" stroke-linecap=""round"" stroke-linejoin=""round"" aria-hidden=""true""><circle cx=""12"" cy=""12"" r=""8.5""></circle><path d=""M12 7.5V12l3.5 2""></path></svg>");
        };

        private RenderFragment InfoIcon => builder =>
        {
            builder.AddMarkupContent(3, @"<svg viewBox=""0 0 24 24"" fill=""none"" stroke=""currentColor"" stroke-width=""1.6"" stroke-linecap=""round"" stroke-linejoin=""round"" aria-hidden=""true""><circle cx=""12"" cy=""12"" r=""8.5""></circle><path d=""M12 11.5v4.5""></path><path d=""M12 8h.01""></path></svg>");
        };

        /// <summary>
        /// Records a breadcrumb in the "deep_links" category. The empty catch keeps a telemetry
        /// failure from interrupting OnInitializedAsync.
        /// </summary>
        private static void AddContestBreadcrumb(string message)
        {
            try
            {
                SentrySdk.AddBreadcrumb(message, "deep_links");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends a standalone message for outcomes worth reporting, so far only the null entry
        /// result. As with breadcrumbs, any exception is ignored.
        /// </summary>
        private static void CaptureContestDeepLinkMessage(string message, SentryLevel level, string stage)
        {
            try
            {
                SentrySdk.CaptureMessage(message, scope =>
                {
                    scope.Level = level;
                    // These tags let the event be filtered by component, by the stage passed in
                    // (for example "contest_enter_null_result") and by this surface.
                    scope.SetTag("component", "deep_links");
                    scope.SetTag("stage", stage);
                    scope.SetTag("surface", "sleep2026_contest_entry");
                    scope.SetExtra("contest_key", ContestKey);
                    scope.SetExtra("route", "/sleep2026/enter");
                }, SentryLevel.Info);
            }
            catch
            {
            }
        }
    }
}
