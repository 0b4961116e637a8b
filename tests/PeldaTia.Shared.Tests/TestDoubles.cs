/*
 * Test doubles for the Shared tests. InMemoryTokenStorage keeps tokens in public fields that tests
 * read and set directly. StandInTestBase uses xUnit's IAsyncLifetime around each test: it starts
 * an ApiStandIn, builds an AuthService on an HttpClient pointed at it, and disposes the server
 * afterwards.
 */
using Microsoft.Extensions.Options;
using PeldaTia.Stubs.ApiServer;
using PeldaTia.Shared.Models.Auth;
using PeldaTia.Shared.Models.Configuration;
using PeldaTia.Shared.Services;
using System.Net.Http.Json;

namespace PeldaTia.Shared.Tests;

/// <summary>Token storage in memory (the desktop keeps it in secure storage).</summary>
public sealed class InMemoryTokenStorage : ITokenStorage
{
    /// <summary>
    /// Public fields, so tests can inspect what AuthService stored without going through the
    /// interface.
    /// </summary>
    public string? AccessToken, RefreshToken, UserId, Receipt;

    public Task<string?> GetAccessTokenAsync() => Task.FromResult(AccessToken);
    public Task<string?> GetRefreshTokenAsync() => Task.FromResult(RefreshToken);
    public Task<string?> GetUserIdAsync() => Task.FromResult(UserId);
    /// <summary>
    /// Sets only the three token values and leaves the receipt as it was.
    /// </summary>
    public Task StoreTokensAsync(LoginResponse r) { (AccessToken, RefreshToken, UserId) = (r.AccessToken, r.RefreshToken, r.UserId); return Task.CompletedTask; }
    public Task UpdateAccessTokenAsync(string accessToken) { AccessToken = accessToken; return Task.CompletedTask; }
    /// <summary>
    /// Clears the tokens but keeps the receipt.
    /// </summary>
    public Task ClearTokensAsync() { AccessToken = RefreshToken = UserId = null; return Task.CompletedTask; }
    public Task StoreApplePurchaseReceiptAsync(string receipt) { Receipt = receipt; return Task.CompletedTask; }
    public Task<string?> GetApplePurchaseReceiptAsync() => Task.FromResult(Receipt);
    public Task<string?> GetStoredApplePurchaseReceiptAsync() => Task.FromResult(Receipt);
    /// <summary>
    /// Receipt syncing isn't tracked: the status is discarded and nothing is ever reported as
    /// pending.
    /// </summary>
    public Task SetAppleReceiptSyncStatusAsync(bool synced) => Task.CompletedTask;
    public Task<bool> HasPendingAppleReceiptAsync() => Task.FromResult(false);
}

/// <summary>
/// Starts the API stand-in on a free loopback port and joins AuthService to it as MauiProgram does.
/// </summary>
public abstract class StandInTestBase : IAsyncLifetime
{
    /// <summary>
    /// Answers a fixed platform, so AuthService can send device details without the real device
    /// service.
    /// </summary>
    private sealed class Device : IDeviceInfoService
    {
        public Task<DeviceDetail> GetDeviceDetailAsync() => Task.FromResult(new DeviceDetail { Platform = "Linux" });
    }

    /// <summary>
    /// Null until InitializeAsync, which xUnit runs before each test on a new instance, so each
    /// test gets its own server.
    /// </summary>
    protected ApiStandIn Api = null!;
    protected HttpClient Http = null!;
    protected readonly InMemoryTokenStorage Storage = new();
    /// <summary>
    /// Version "6.0" yields the api/v6.0 paths that the testing routes are posted to.
    /// </summary>
    protected readonly ApiUrlBuilder Urls = new(Options.Create(new ApiConfiguration { Version = "6.0" }));
    protected AuthService Auth = null!;

    public async Task InitializeAsync()
    {
        Api = await ApiStandIn.StartAsync();
        Http = new HttpClient { BaseAddress = Api.BaseAddress };
        Auth = new AuthService(Http, Storage, new TokenManager(), Urls, "tests", new Device());
    }

    public async Task DisposeAsync() => await Api.DisposeAsync();

    protected async Task GrantAsync(string username, string grant) =>
        (await Http.PostAsJsonAsync(Urls.BuildEndpoint("testing/grant"), new { username, grant })).EnsureSuccessStatusCode();
}
