using PeldaTia.UI.Shared.Models;

namespace PeldaTia.UI.Shared.Services;

/// <summary>
/// The UI language: the current culture, its direction, and changes to it.
/// </summary>
public interface ILocalizationService
{
    event Action? OnCultureChanged;

    string CurrentCulture { get; }

    bool IsRightToLeft { get; }

    IReadOnlyList<SupportedCulture> SupportedCultures { get; }

    Task<string> GetDeviceLocaleAsync();

    Task InitializeAsync();

    Task SetCultureAsync(string cultureCode);

    Task<bool> ApplyServerPreferenceAsync(string serverLanguage);
}
