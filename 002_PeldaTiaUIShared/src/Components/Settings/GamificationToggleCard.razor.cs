using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.FeatureFlags;
using PeldaTia.UI.Shared.Localization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Components;

namespace PeldaTia.UI.Shared.Components.Settings;

/// <summary>
/// Settings card that switches game features on or off for the signed-in user and reloads the page
/// so the change takes effect everywhere.
/// </summary>
public class GamificationToggleCard : Microsoft.AspNetCore.Components.ComponentBase
{
    private bool isSaving;
    private bool gamificationEnabled = true;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // When the feature flag is off, nothing is rendered, but the stored preference is still
        // loaded on init.
        if (FeatureFlags.ShowGamification)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "card shadow-sm mb-4");
            __builder.AddAttribute(2, "style", "max-width: 600px;");
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "card-body");
            __builder.OpenElement(5, "label");
            __builder.AddAttribute(6, "class", "form-label fw-semibold");
            string __14 = (string)Loc["Settings_Gamification_Section_Title"];
            __builder.AddContent(7, __14);
            __builder.CloseElement();
            __builder.AddMarkupContent(8, "\r\n            ");
            __builder.OpenElement(9, "p");
            __builder.AddAttribute(10, "class", "text-muted small mb-2");
            string __15 = (string)Loc["Settings_Gamification_Toggle_Description"];
            __builder.AddContent(11, __15);
            __builder.CloseElement();
            __builder.AddMarkupContent(12, "\r\n            ");
            __builder.OpenElement(13, "div");
            __builder.AddAttribute(14, "class", "form-check form-switch");
            __builder.OpenElement(15, "input");
            __builder.AddAttribute(16, "class", "form-check-input");
            __builder.AddAttribute(17, "type", "checkbox");
            __builder.AddAttribute(18, "role", "switch");
            __builder.AddAttribute(19, "id", "gamificationToggle");
            __builder.AddAttribute(20, "checked", gamificationEnabled);
            // Disabling the switch while a save runs stops a second change from being sent before
            // the first finishes.
            __builder.AddAttribute(21, "disabled", isSaving);
            __builder.AddAttribute(22, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, OnToggleChanged));
            __builder.CloseElement();
            __builder.AddMarkupContent(23, "\r\n                ");
            __builder.OpenElement(24, "label");
            __builder.AddAttribute(25, "class", "form-check-label");
            __builder.AddAttribute(26, "for", "gamificationToggle");
            string __16 = (string)Loc["Settings_Gamification_Toggle_Label"];
            __builder.AddContent(27, __16);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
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
        // Guards against a change event that arrives while a save is in progress, which the
        // disabled attribute alone may not block.
        if (isSaving)
            return;

        // Anything other than a boolean true, including null, counts as off.
        var enabled = e.Value is bool b && b;
        var saved = gamificationEnabled;
        // Follows the switch at once, so that putting the saved value back after a failed save is
        // a change the render applies to the switch.
        gamificationEnabled = enabled;
        isSaving = true;
        // Renders the disabled state before the await so the switch locks at once.
        StateHasChanged();

        try
        {
            var success = await AuthService.SetGamificationEnabledAsync(enabled);
            if (success)
            {
                gamificationEnabled = enabled;
                // A full reload is needed so other components pick up the new setting; the local
                // field is set first in case the reload does not happen at once.
                Navigation.NavigateTo(Navigation.Uri, forceLoad: true);
            }
            else
            {
                gamificationEnabled = saved;
            }
        }
        finally
        {
            isSaving = false;
            StateHasChanged();
        }
    }
}
