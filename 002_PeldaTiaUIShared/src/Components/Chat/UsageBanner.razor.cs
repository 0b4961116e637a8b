/*
 * Renders a chat usage banner that shows either how many messages remain or that the limit is
 * reached, together with the refill date and optional upgrade controls. BuildRenderTree always
 * emits the shared styles. It stops there when IsVisible is false; otherwise it picks one of two
 * layouts from the remaining count held on DataTransferService. Upgrade buttons and upsell notes
 * appear only when the ShowUpsell feature flag is on. Upgrade clicks go to the parent callback
 * when one is wired and to the modal service otherwise. A culture-change subscription, made in
 * OnInitialized and removed in Dispose, re-renders the localized text.
 */
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.FeatureFlags;
using PeldaTia.UI.Shared.Localization;
using PeldaTia.UI.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using System;
using System.Threading.Tasks;

namespace PeldaTia.UI.Shared.Components.Chat
{
    public partial class UsageBanner : ComponentBase, IDisposable
    {
        /// <summary>
        /// Emitted as raw markup before the visibility check, so these classes are in the DOM even
        /// while the banner itself is hidden.
        /// </summary>
        private const string BannerStyles =
            "<style>\r\n" +
            "    .alert {\r\n    font-size: 0.9rem;\r\n    border-radius: 8px;\r\n    padding: 0.75rem 1rem;\r\n    }\r\n\r\n" +
            "    .btn-dark {\r\n    background-color: black;\r\n    border: none;\r\n    }\r\n\r\n" +
            "    .upgrade-highlight {\r\n    font-weight: 600;\r\n    }\r\n\r\n" +
            "    .small-note {\r\n    font-size: 0.75rem;\r\n    color: #666;\r\n    }\r\n\r\n" +
            "    .text-beldatix-primary {\r\n    color: #007cb2 !important;\r\n    }\r\n" +
            "</style>";

        /// <summary>
        /// Whitespace markup placed between sibling elements in both layouts.
        /// </summary>
        private const string Spacer = "\r\n\r\n                ";
        /// <summary>
        /// Applied through DateTime.ToString with the current culture, so the month name follows
        /// the active language.
        /// </summary>
        private const string ResetDateFormat = "MMMM dd, yyyy";

        [Inject] private ILocalizationService LocalizationService { get; set; } = null!;
        [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;

        [Parameter] public int? RemainingMessages { get; set; }
        [Parameter] public EventCallback OnDismiss { get; set; }
        [Parameter] public EventCallback OnUpgradeClicked { get; set; }
        [Parameter] public bool IsVisible { get; set; }

        [Inject] private IModalService ModalService { get; set; } = null!;
        [Inject] private ISubscriptionService SubscriptionService { get; set; } = null!;
        [Inject] private IFeatureFlags FeatureFlags { get; set; } = null!;
        [Inject] private DataTransferService DataTransfer { get; set; } = null!;
        [Inject] private NavigationManager NavigationManager { get; set; } = null!;
        [Inject] private AuthService AuthService { get; set; } = null!;

        /// <summary>
        /// The first day of the month after today, recomputed on every read. Any day in month 3
        /// yields day 1 of month 4, and a day in month 12 rolls over to month 1 of the next year
        /// through AddMonths.
        /// </summary>
        private DateTime ResetDate
        {
            get
            {
                var today = DateTime.Today;
                return new DateTime(today.Year, today.Month, 1).AddMonths(1);
            }
        }

        /// <summary>
        /// The localized template receives the formatted reset date as its first placeholder.
        /// </summary>
        private string RefillText => string.Format(Loc["Usage_RefillDate"].Value, ResetDate.ToString(ResetDateFormat));

        /// <summary>
        /// Sequence numbers 0 through 61 are fixed literals, unique across both layout methods, so
        /// the renderer's diff can match each element to its source position. Reusing a number in
        /// another branch or computing numbers at runtime would break that matching.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, BannerStyles);

            if (!IsVisible)
            {
                return;
            }

            // The count comes from DataTransferService rather than the RemainingMessages
            // parameter. Zero or a negative value selects the limit-reached layout.
            if (DataTransfer.RemainingMessages > 0)
            {
                RenderRemainingMessages(builder);
            }
            else
            {
                RenderLimitReached(builder);
            }
        }

        private void RenderRemainingMessages(RenderTreeBuilder builder)
        {
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "alert alert-light border shadow-sm d-flex flex-column flex-md-row justify-content-between align-items-start align-items-md-center mb-3");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "me-md-5");

            builder.OpenElement(5, "div");
            builder.OpenElement(6, "strong");
            builder.AddContent(7, Loc["Usage_ThankYou"].Value);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(8, Spacer);

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "mt-1");
            // At exactly 15 the membership text replaces the numeric count. Any other positive
            // value, for example 7, is inserted into the Usage_MessagesRemaining template.
            if (DataTransfer.RemainingMessages == 15)
            {
                builder.OpenElement(11, "div");
                builder.AddContent(12, Loc["Usage_MembershipIncludes"].Value);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(13, "div");
                builder.AddContent(14, string.Format(Loc["Usage_MessagesRemaining"].Value, DataTransfer.RemainingMessages));
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(15, Spacer);

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "mt-1");
            builder.AddContent(18, RefillText);
            builder.CloseElement();

            // The note here and the button group below share this flag, so with ShowUpsell off
            // this layout has no close button either.
            if (FeatureFlags.ShowUpsell)
            {
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "mt-2 small-note");
                builder.AddContent(21, Loc["Usage_NeedMore"].Value);
                builder.CloseElement();
            }

            builder.CloseElement();

            if (FeatureFlags.ShowUpsell)
            {
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "mt-3 mt-md-0 d-flex align-items-center");

                builder.OpenElement(24, "button");
                builder.AddAttribute(25, "class", "btn btn-dark btn-sm me-2");
                builder.AddAttribute(26, "type", "button");
                builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UpgradeClicked));
                builder.AddContent(28, Loc["Sub_UpgradeNow"].Value);
                builder.CloseElement();

                builder.AddMarkupContent(29, Spacer);

                builder.OpenElement(30, "button");
                builder.AddAttribute(31, "class", "btn btn-close");
                builder.AddAttribute(32, "type", "button");
                builder.AddAttribute(33, "aria-label", Loc["Common_Close"].Value);
                // Sets IsVisible to false before notifying the parent, so the render that follows
                // this callback drops the banner even when OnDismiss has no handler.
                builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
                {
                    IsVisible = false;
                    await OnDismiss.InvokeAsync();
                }));
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        private void RenderLimitReached(RenderTreeBuilder builder)
        {
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "alert alert-warning border shadow-sm d-flex flex-column flex-md-row justify-content-between align-items-start align-items-md-center mb-3");

            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "me-md-4");

            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "fw-semibold");
            builder.AddContent(41, Loc["Usage_LimitReached"].Value);
            builder.CloseElement();

            builder.AddMarkupContent(42, Spacer);

            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "mt-1 text-muted");
            builder.AddContent(45, RefillText);
            if (FeatureFlags.ShowUpsell)
            {
                builder.OpenElement(46, "span");
                // A non-breaking space keeps the short upsell text from running into the refill
                // text on the same line.
                builder.AddContent(47, "\u00A0");
                builder.AddContent(48, Loc["Usage_NeedMoreShort"].Value);
                builder.CloseElement();
            }
            builder.CloseElement();

            if (FeatureFlags.ShowUpsell)
            {
                builder.OpenElement(49, "div");
                builder.AddAttribute(50, "class", "mt-2 small-note");
                builder.AddContent(51, Loc["Usage_UnlockUnlimited"].Value);
                builder.CloseElement();
            }

            builder.CloseElement();

            if (FeatureFlags.ShowUpsell)
            {
                builder.OpenElement(52, "div");
                builder.AddAttribute(53, "class", "mt-3 mt-md-0 d-flex align-items-center");
                builder.OpenElement(54, "button");
                builder.AddAttribute(55, "class", "btn btn-dark btn-sm");
                builder.AddAttribute(56, "type", "button");
                builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UpgradeClicked));
                builder.AddContent(58, Loc["Sub_UpgradeNow"].Value);
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // Without upsell, the limit-reached layout shows the AccessLink component in place
                // of the upgrade button.
                builder.OpenElement(59, "div");
                builder.AddAttribute(60, "class", "mt-3");
                builder.OpenComponent<AccessLink>(61);
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Subscribes once per component instance; Dispose removes this same handler.
        /// </summary>
        protected override void OnInitialized()
        {
            LocalizationService.OnCultureChanged += HandleCultureChanged;
        }

        private void HandleCultureChanged()
        {
            // The event may be raised outside the renderer's synchronization context, so the
            // re-render is routed through InvokeAsync. Re-rendering makes every Loc lookup resolve
            // in the new culture.
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// A parent that supplies OnUpgradeClicked takes over the upgrade flow entirely; otherwise
        /// ModalService handles the request.
        /// </summary>
        private async Task UpgradeClicked()
        {
            if (OnUpgradeClicked.HasDelegate)
            {
                await OnUpgradeClicked.InvokeAsync();
            }
            else
            {
                await ModalService.HandleUpgradeRequestAsync();
            }
        }

        public void Dispose()
        {
            // Without this, the localization service would keep a reference to the disposed
            // component and keep invoking its handler on every culture change.
            LocalizationService.OnCultureChanged -= HandleCultureChanged;
        }
    }
}
