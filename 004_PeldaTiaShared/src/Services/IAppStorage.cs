namespace PeldaTia.Shared.Services;

/// <summary>
/// Platform-agnostic persistent storage for app data.
/// Kept separate from ITokenStorage (secure auth tokens).
/// </summary>
public interface IAppStorage
{
    /// <summary>
    /// Returns null when nothing is stored under the key.
    /// </summary>
    Task<string?> GetItemAsync(string key);
    /// <summary>
    /// Values are plain strings; auth tokens go in ITokenStorage instead.
    /// </summary>
    Task SetItemAsync(string key, string value);
    Task RemoveItemAsync(string key);
}
