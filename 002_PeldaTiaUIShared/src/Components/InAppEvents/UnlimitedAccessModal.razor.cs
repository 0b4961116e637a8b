/*
 * Shows a one-time announcement dialog for an in-app event, rendering nothing until a caller runs
 * MaybeShowAsync. That method checks a stored shown-flag, the user's subscription and the visible
 * event list, in that order. The dialog appears only when an active event with the matching key is
 * found, and the flag is written first. The component subscribes to culture changes in
 * OnInitialized and unsubscribes in Dispose, re-rendering so the localized text follows the new
 * culture. Close only hides the dialog, and the stored flag keeps it hidden later.
 */
using PeldaTia.Shared.Models.InAppEvents;
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.Localization;
using PeldaTia.UI.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace PeldaTia.UI.Shared.Components.InAppEvents;

/// <summary>
/// One-time modal announcing unlimited access during the SLEEP 2026 in-app event.
/// The shown-flag is only stored once an active event is confirmed.
/// </summary>
public class UnlimitedAccessModal : ComponentBase, IDisposable
{
    /// <summary>
    /// Compared with each event's Key ignoring case, so a differently cased key still matches.
    /// </summary>
    private const string EventKey = "SLEEP2026";
    private const string ShownFlagKey = "sleep2026_unlimited_modal_shown_v1";

    private bool _isVisible;
    /// <summary>
    /// Once set, further calls to MaybeShowAsync do nothing, whether the first check showed the
    /// dialog, returned early or failed.
    /// </summary>
    private bool _evaluated;
    /// <summary>
    /// Stays zero unless an event is confirmed, and zero hides the days-remaining line.
    /// </summary>
    private int _daysRemaining;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!_isVisible)
        {
            return;
        }

        builder.AddMarkupContent(0, "<div class=\"modal-backdrop fade show\" style=\"z-index: 1050;\"></div>\r\n    ");
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "modal fade show d-block");
        builder.AddAttribute(3, "tabindex", "-1");
        builder.AddAttribute(4, "role", "dialog");
        builder.AddAttribute(5, "aria-modal", "true");
        builder.AddAttribute(6, "aria-labelledby", "unlimitedAccessTitle");
        builder.AddAttribute(7, "style", "z-index: 1055;");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "modal-dialog modal-dialog-centered");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "modal-content text-center p-4");

        builder.OpenElement(12, "h5");
        builder.AddAttribute(13, "class", "modal-title mb-3 fw-bold");
        builder.AddAttribute(14, "id", "unlimitedAccessTitle");
        builder.AddAttribute(15, "style", "font-size: 22px; color: var(--brand-primary, #007cb2);");
        builder.AddContent(16, Loc["Sleep2026_Unlimited_ModalTitle"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n                ");

        builder.OpenElement(18, "p");
        builder.AddAttribute(19, "class", "mb-2");
        builder.AddContent(20, Loc["Sleep2026_Unlimited_ModalBody"].Value);
        builder.CloseElement();

        if (_daysRemaining > 0)
        {
            builder.OpenElement(21, "p");
            builder.AddAttribute(22, "class", "text-muted small mb-3");
            // _daysRemaining is passed as the first format argument of the localized text.
            builder.AddContent(23, string.Format(Loc["Sleep2026_Unlimited_ModalDaysRemaining"].Value, _daysRemaining));
            builder.CloseElement();
        }

        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "type", "button");
        builder.AddAttribute(26, "class", "btn btn-primary mt-1");
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddContent(28, Loc["Sleep2026_Unlimited_ModalContinue"].Value);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        LocalizationService.OnCultureChanged += HandleCultureChanged;
    }

    /// <summary>
    /// Best-effort and idempotent: safe to call after every conversation completes.
    /// Never throws; all failures are swallowed and logged.
    /// </summary>
    public async Task MaybeShowAsync()
    {
        if (_evaluated || _isVisible)
        {
            return;
        }
        // Set before the first await, so a second call made while this one is still awaiting
        // returns at once.
        _evaluated = true;

        try
        {
            // Any non-empty stored value counts as already shown.
            if (!string.IsNullOrEmpty(await Storage.GetItemAsync(ShownFlagKey)))
            {
                return;
            }

            if (await AuthService.HasActiveSubscriptionAsync())
            {
                return;
            }

            var events = await AuthService.GetVisibleInAppEventsAsync();
            // A null event list gives a null result here, and the method returns without showing
            // anything.
            var confirmedEvent = events?.FirstOrDefault(e =>
                string.Equals(e.Key, EventKey, StringComparison.OrdinalIgnoreCase)
                && e.State == InAppEventState.Active);
            if (confirmedEvent is null)
            {
                return;
            }

            // Rounds partial days up, so an expiry 2.3 days away shows 3, and 0.1 days shows 1. An
            // expiry already past gives a negative count, which is clamped to 0.
            _daysRemaining = Math.Max(0, (int)Math.Ceiling((confirmedEvent.AccessExpiresUtc - DateTime.UtcNow).TotalDays));
            // The flag is stored before the dialog becomes visible, so a failed write ends in the
            // catch block and nothing is shown.
            await Storage.SetItemAsync(ShownFlagKey, "1");
            _isVisible = true;
            // Goes through InvokeAsync because the caller may not be on the renderer's
            // synchronization context.
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[Sleep2026] UnlimitedAccessModal.MaybeShowAsync failed");
        }
    }

    /// <summary>
    /// Re-rendering runs the Loc lookups again under the new culture.
    /// </summary>
    private void HandleCultureChanged() => InvokeAsync(StateHasChanged);

    private void Close()
    {
        _isVisible = false;
        // The stored flag is left in place, so the dialog is not offered again.
        StateHasChanged();
    }

    public void Dispose()
    {
        // Without this, the service's event would keep a reference to this component after it is
        // removed.
        LocalizationService.OnCultureChanged -= HandleCultureChanged;
    }

    [Inject] private ILogger<UnlimitedAccessModal> Logger { get; set; } = null!;
    [Inject] private ILocalizationService LocalizationService { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = null!;
    [Inject] private IAppStorage Storage { get; set; } = null!;
    [Inject] private AuthService AuthService { get; set; } = null!;
}
