using PeldaTia.Shared.Models.Auth;
using System.Runtime.CompilerServices;

namespace PeldaTia.Shared.Services;

/// <summary>
/// Platform-agnostic token storage interface
/// Implement this for each platform (Web, Windows, iOS, Android)
/// </summary>
public interface ITokenStorage
{
    /// <summary>
    /// Each getter returns null when signed out or when nothing is stored.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] Task<string?> GetAccessTokenAsync();
    [MethodImpl(MethodImplOptions.NoInlining)] Task<string?> GetRefreshTokenAsync();
    [MethodImpl(MethodImplOptions.NoInlining)] Task<string?> GetUserIdAsync();
    /// <summary>
    /// Saves the access token, refresh token and user id from a single sign-in response.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] Task StoreTokensAsync(LoginResponse response);
    /// <summary>
    /// After a refresh, only the access token changes and the refresh token stays the same.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] Task UpdateAccessTokenAsync(string accessToken);
    /// <summary>
    /// Used on sign-out. The Apple receipt members below are separate from these tokens.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] Task ClearTokensAsync();
    
    /// <summary>
    /// Store Apple receipt for offline subscription validation
    /// </summary>
    /// <param name="receipt">Base64-encoded Apple receipt</param>
    [MethodImpl(MethodImplOptions.NoInlining)] Task StoreApplePurchaseReceiptAsync(string receipt);
    
    /// <summary>
    /// Get stored Apple receipt
    /// </summary>
    /// <returns>Base64-encoded Apple receipt or null</returns>
    [MethodImpl(MethodImplOptions.NoInlining)] Task<string?> GetApplePurchaseReceiptAsync();
    
    /// <summary>
    /// Get stored Apple receipt (internal use for sync manager)
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] Task<string?> GetStoredApplePurchaseReceiptAsync();
    
    /// <summary>
    /// Set Apple receipt synchronization status
    /// </summary>
    /// <param name="synced">Whether the receipt has been synced with server</param>
    [MethodImpl(MethodImplOptions.NoInlining)] Task SetAppleReceiptSyncStatusAsync(bool synced);
    
    /// <summary>
    /// Check if Apple receipt is pending sync with server
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] Task<bool> HasPendingAppleReceiptAsync();
}
