/*
 * Shows a settings card with a switch that turns gamification on or off for the signed-in user,
 * rendered only while the ShowGamification feature flag is set. The switch starts from the setting
 * AuthService returns at initialisation. A change shows on the switch at once and locks it while
 * AuthService saves it. A successful save is followed by a full page reload, and a failed one
 * rolls the switch back to its earlier value.
 */
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.FeatureFlags;
using PeldaTia.UI.Shared.Localization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Components;

namespace PeldaTia.UI.Shared.Components.Settings;

public class GamificationToggleCard : ComponentBase
{
    private bool isSaving;
    /// <summary>
    /// Starts as true and is replaced once OnInitializedAsync's call returns, so a render before
    /// that shows the switch on.
    /// </summary>
    private bool gamificationEnabled = true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (FeatureFlags.ShowGamification)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card shadow-sm mb-4");
            builder.AddAttribute(2, "style", "max-width: 600px;");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "card-body");
            builder.OpenElement(5, "label");
            builder.AddAttribute(6, "class", "form-label fw-semibold");
            builder.AddContent(7, Loc["Settings_Gamification_Section_Title"]);
            builder.CloseElement();
            builder.AddMarkupContent(8, "\r\n            ");
            builder.OpenElement(9, "p");
            builder.AddAttribute(10, "class", "text-muted small mb-2");
            builder.AddContent(11, Loc["Settings_Gamification_Toggle_Description"]);
            builder.CloseElement();
            builder.AddMarkupContent(12, "\r\n            ");
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "form-check form-switch");
            builder.OpenElement(15, "input");
            builder.AddAttribute(16, "class", "form-check-input");
            builder.AddAttribute(17, "type", "checkbox");
            builder.AddAttribute(18, "role", "switch");
            builder.AddAttribute(19, "id", "gamificationToggle");
            builder.AddAttribute(20, "checked", gamificationEnabled);
            builder.AddAttribute(21, "disabled", isSaving);
            builder.AddAttribute(22, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnToggleChanged));
            builder.CloseElement();
            builder.AddMarkupContent(23, "\r\n                ");
            builder.OpenElement(24, "label");
            builder.AddAttribute(25, "class", "form-check-label");
            builder.AddAttribute(26, "for", "gamificationToggle");
            builder.AddContent(27, Loc["Settings_Gamification_Toggle_Label"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;
    [Inject] private IFeatureFlags FeatureFlags { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private AuthService AuthService { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        gamificationEnabled = await AuthService.IsGamificationEnabledAsync();
    }

    private async Task OnToggleChanged(ChangeEventArgs e)
    {
        // A change that arrives while a save is pending is ignored, and the switch keeps showing
        // the pending value.
        if (isSaving)
            return;

        // Any value that is not a boolean true, including null, is read as off.
        var enabled = e.Value is bool b && b;
        // Kept so the switch can be returned to this value when the save reports failure.
        var saved = gamificationEnabled;
        // Follows the switch at once, so that putting the saved value back after a failed save is
        // a change the render applies to the switch.
        gamificationEnabled = enabled;
        isSaving = true;
        StateHasChanged();

        try
        {
            var success = await AuthService.SetGamificationEnabledAsync(enabled);
            if (success)
            {
                gamificationEnabled = enabled;
                // forceLoad reloads the current address from the server instead of routing within
                // the app, so the whole page is rebuilt with the new setting.
                Navigation.NavigateTo(Navigation.Uri, forceLoad: true);
            }
            else
            {
                gamificationEnabled = saved;
            }
        }
        finally
        {
            // Runs even if the save throws, so the switch is re-enabled. The exception still
            // propagates, and in that case the earlier value is not restored.
            isSaving = false;
            StateHasChanged();
        }
    }
}
