using System.Runtime.CompilerServices;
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
    [MethodImpl(MethodImplOptions.NoInlining)] Task<string?> GetItemAsync(string key);
    /// <summary>
    /// Values are plain strings; auth tokens go in ITokenStorage instead.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] Task SetItemAsync(string key, string value);
    [MethodImpl(MethodImplOptions.NoInlining)] Task RemoveItemAsync(string key);
}
