/*
 * Blazor chat header that raises the parent's new-chat and history callbacks and re-renders with
 * localized text whenever the culture changes, subscribing to the localization service on
 * initialization and unsubscribing on disposal.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using PeldaTia.UI.Shared.Localization;
using PeldaTia.UI.Shared.Services;

namespace PeldaTia.UI.Shared.Components.Chat;

public partial class ChatHeader : ComponentBase, IDisposable
{
    [Inject] private ILocalizationService LocalizationService { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;
    [Parameter] public EventCallback OnNewChat { get; set; }
    [Parameter] public EventCallback OnHistoryClick { get; set; }

    protected override void OnInitialized()
    {
        LocalizationService.OnCultureChanged += HandleCultureChanged;
    }

    private void HandleCultureChanged()
    {
        // The event may fire off the renderer's thread, so the re-render is marshalled through
        // InvokeAsync.
        InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        // Without this, the service would keep the disposed component alive and keep triggering
        // renders on it.
        LocalizationService.OnCultureChanged -= HandleCultureChanged;
    }
}
