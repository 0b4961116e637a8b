using PeldaTia.Shared.Services;
using Microsoft.Maui.Storage;

namespace PeldaTia.Desktop.Services;

/// <summary>
/// App storage over the platform's preferences, so that it also works before any page is loaded.
/// </summary>
public class BlazorDesktopStorage : IAppStorage
{
    public Task<string?> GetItemAsync(string key) => Task.FromResult(Preferences.Default.Get<string?>(key, null));

    public Task SetItemAsync(string key, string value)
    {
        Preferences.Default.Set(key, value);
        return Task.CompletedTask;
    }

    public Task RemoveItemAsync(string key)
    {
        Preferences.Default.Remove(key);
        return Task.CompletedTask;
    }
}
