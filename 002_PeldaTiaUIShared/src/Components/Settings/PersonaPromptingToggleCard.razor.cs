using PeldaTia.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace PeldaTia.UI.Shared.Components.Settings;

/// <summary>
/// Settings card with a switch that turns role-tuned response personalization on or off.
/// Shows the label of the user's current professional role.
/// </summary>
public class PersonaPromptingToggleCard : ComponentBase
{
    private bool isSaving;
    private bool personaPromptingEnabled = true;
    private string personaDisplayName = "General";

    /// <summary>
    /// Sequence numbers are fixed per call site so the diff can match frames between renders; keep
    /// each number unique and stable when editing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card shadow-sm mb-4");
        builder.AddAttribute(2, "style", "max-width: 600px;");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card-body");
        builder.AddMarkupContent(5, "<label class=\"form-label fw-semibold\">Response Personalization</label>\r\n        ");

        builder.OpenElement(6, "p");
        builder.AddAttribute(7, "class", "text-muted small mb-2");
        builder.AddMarkupContent(8, "\r\n            Tune the scaffold and register of responses to your professional role\r\n            (");
        builder.AddContent(9, personaDisplayName);
        builder.AddMarkupContent(10, "). Content, citations, and figures are unaffected.\r\n            Turn this off to receive a neutral response style.\r\n        ");
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n        ");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "form-check form-switch");
        builder.OpenElement(14, "input");
        builder.AddAttribute(15, "class", "form-check-input");
        builder.AddAttribute(16, "type", "checkbox");
        builder.AddAttribute(17, "role", "switch");
        builder.AddAttribute(18, "id", "personaPromptingToggle");
        // Bound from the field rather than the event, so the switch falls back to the saved value
        // after a failed save once the component re-renders.
        builder.AddAttribute(19, "checked", personaPromptingEnabled);
        builder.AddAttribute(20, "disabled", isSaving);
        builder.AddAttribute(21, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnToggleChanged));
        builder.CloseElement();
        builder.AddMarkupContent(22, "\r\n            ");
        builder.AddMarkupContent(23, "<label class=\"form-check-label\" for=\"personaPromptingToggle\">\r\n                Tune responses for my professional role\r\n            </label>");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Until these calls return, the card renders the defaults: switch on and the "General" label.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        personaPromptingEnabled = await AuthService.IsPersonaPromptingEnabledAsync();
        personaDisplayName = FriendlyLabel(await AuthService.GetPersonaAsync());
    }

    private async Task OnToggleChanged(ChangeEventArgs e)
    {
        // The input is disabled while saving, but a change already queued can still arrive; this
        // drops it instead of starting a second save.
        if (isSaving)
        {
            return;
        }

        // Anything that is not a boolean true, including null, is treated as off.
        bool enabled = e.Value is bool value && value;
        bool saved = personaPromptingEnabled;
        // Follows the switch at once, so that putting the saved value back after a failed save is
        // a change the render applies to the switch.
        personaPromptingEnabled = enabled;
        isSaving = true;
        // Renders now so the switch shows as disabled before the save call yields.
        StateHasChanged();

        try
        {
            bool success = await AuthService.SetPersonaPromptingEnabledAsync(enabled);
            // A false result puts the saved value back and skips the reload, so the user stays on
            // the page with the old setting.
            if (success)
            {
                personaPromptingEnabled = enabled;
                // Force a full page reload so the new setting is picked up everywhere.
                Navigation.NavigateTo(Navigation.Uri, forceLoad: true);
            }
            else
            {
                personaPromptingEnabled = saved;
            }
        }
        finally
        {
            isSaving = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Unknown or null keys, including any new role, show as "General".
    /// </summary>
    private static string FriendlyLabel(string? personaKey) => personaKey switch
    {
        "Clinician" => "Clinician",
        "Technologist" => "Sleep Technologist",
        "Trainee" => "Trainee",
        _ => "General",
    };

    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private AuthService AuthService { get; set; } = null!;
}
