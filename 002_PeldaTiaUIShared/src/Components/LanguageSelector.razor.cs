using PeldaTia.UI.Shared.Localization;
using PeldaTia.UI.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace PeldaTia.UI.Shared.Components;

/// <summary>
/// Picks the UI language among the supported cultures; the choice is applied and stored by the
/// localization service. Compact shows a small select without its label.
/// </summary>
public partial class LanguageSelector : ComponentBase, IDisposable
{
    [Parameter] public bool Compact { get; set; }

    [Inject] private ILocalizationService LocalizationService { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;

    protected override void OnInitialized()
    {
        LocalizationService.OnCultureChanged += HandleCultureChanged;
    }

    private void HandleCultureChanged() => InvokeAsync(StateHasChanged);

    private Task ChangeAsync(ChangeEventArgs e)
        => LocalizationService.SetCultureAsync(e.Value?.ToString() ?? LocalizationService.CurrentCulture);

    public void Dispose()
    {
        LocalizationService.OnCultureChanged -= HandleCultureChanged;
    }
}
