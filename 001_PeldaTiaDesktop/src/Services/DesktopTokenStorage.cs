/*
 * Keeps the sign-in tokens, the user id and an Apple purchase receipt in secure storage under
 * fixed keys, while the receipt's synced flag lives in plain preferences. Storing a new receipt
 * resets that flag to false. A receipt counts as pending while it is non-empty and the flag is
 * still false, until SetAppleReceiptSyncStatusAsync(true) marks it sent.
 */
using PeldaTia.Shared.Models.Auth;
using PeldaTia.Shared.Services;
using Microsoft.Maui.Storage;

namespace PeldaTia.Desktop.Services;

/// <summary>
/// Keeps the sign-in tokens and the Apple receipt in the platform's secure storage.
/// </summary>
public class DesktopTokenStorage : ITokenStorage
{
    private const string AccessTokenKey = "auth_access_token";
    private const string RefreshTokenKey = "auth_refresh_token";
    private const string UserIdKey = "auth_user_id";
    private const string AppleReceiptKey = "apple_purchase_receipt";
    private const string AppleReceiptSyncedKey = "apple_receipt_synced";

    public Task<string?> GetAccessTokenAsync() => SecureStorage.Default.GetAsync(AccessTokenKey);

    public Task<string?> GetRefreshTokenAsync() => SecureStorage.Default.GetAsync(RefreshTokenKey);

    public Task<string?> GetUserIdAsync() => SecureStorage.Default.GetAsync(UserIdKey);

    /// <summary>
    /// Writes all three values; UpdateAccessTokenAsync later rewrites only the access token and
    /// leaves the refresh token and user id as stored here.
    /// </summary>
    public async Task StoreTokensAsync(LoginResponse response)
    {
        await SecureStorage.Default.SetAsync(AccessTokenKey, response.AccessToken);
        await SecureStorage.Default.SetAsync(RefreshTokenKey, response.RefreshToken);
        await SecureStorage.Default.SetAsync(UserIdKey, response.UserId);
    }

    public Task UpdateAccessTokenAsync(string accessToken) => SecureStorage.Default.SetAsync(AccessTokenKey, accessToken);

    /// <summary>
    /// The Apple receipt and its sync flag stay, so a pending receipt survives sign-out.
    /// </summary>
    public Task ClearTokensAsync()
    {
        SecureStorage.Default.Remove(AccessTokenKey);
        SecureStorage.Default.Remove(RefreshTokenKey);
        SecureStorage.Default.Remove(UserIdKey);
        return Task.CompletedTask;
    }

    public async Task StoreApplePurchaseReceiptAsync(string receipt)
    {
        await SecureStorage.Default.SetAsync(AppleReceiptKey, receipt);
        Preferences.Default.Set(AppleReceiptSyncedKey, false);
    }

    public Task<string?> GetApplePurchaseReceiptAsync() => SecureStorage.Default.GetAsync(AppleReceiptKey);

    public Task<string?> GetStoredApplePurchaseReceiptAsync() => GetApplePurchaseReceiptAsync();

    public Task SetAppleReceiptSyncStatusAsync(bool synced)
    {
        Preferences.Default.Set(AppleReceiptSyncedKey, synced);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Example: a stored receipt that was never synced gives true, the same receipt after
    /// SetAppleReceiptSyncStatusAsync(true) gives false, and no receipt gives false whatever the
    /// flag holds.
    /// </summary>
    public async Task<bool> HasPendingAppleReceiptAsync() =>
        !string.IsNullOrEmpty(await GetApplePurchaseReceiptAsync()) && !Preferences.Default.Get(AppleReceiptSyncedKey, false);
}
