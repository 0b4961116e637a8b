using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using PeldaTia.Shared.Models.Auth;
using PeldaTia.Shared.Models.Configuration;
using PeldaTia.Shared.Services;
using PeldaTia.Stubs.ApiServer;
using PeldaTia.UI.Shared.Layout;

namespace PeldaTia.UI.Shared.Tests;

public class NavMenuTests : TestHost
{
    private sealed class Device : IDeviceInfoService
    {
        public Task<DeviceDetail> GetDeviceDetailAsync() => Task.FromResult(new DeviceDetail { Platform = "Linux" });
    }

    private sealed class Tokens : ITokenStorage
    {
        public string? Access, Refresh, UserId;
        public Task<string?> GetAccessTokenAsync() => Task.FromResult(Access);
        public Task<string?> GetRefreshTokenAsync() => Task.FromResult(Refresh);
        public Task<string?> GetUserIdAsync() => Task.FromResult(UserId);
        public Task StoreTokensAsync(LoginResponse r) { (Access, Refresh, UserId) = (r.AccessToken, r.RefreshToken, r.UserId); return Task.CompletedTask; }
        public Task UpdateAccessTokenAsync(string accessToken) { Access = accessToken; return Task.CompletedTask; }
        public Task ClearTokensAsync() { Access = Refresh = UserId = null; return Task.CompletedTask; }
        public Task StoreApplePurchaseReceiptAsync(string receipt) => Task.CompletedTask;
        public Task<string?> GetApplePurchaseReceiptAsync() => Task.FromResult<string?>(null);
        public Task<string?> GetStoredApplePurchaseReceiptAsync() => Task.FromResult<string?>(null);
        public Task SetAppleReceiptSyncStatusAsync(bool synced) => Task.CompletedTask;
        public Task<bool> HasPendingAppleReceiptAsync() => Task.FromResult(false);
    }

    [Fact]
    public async Task ShowsManageOnlyToGroupLicenseAdmins_AndSignsOut()
    {
        await using var api = await ApiStandIn.StartAsync();
        var http = new HttpClient { BaseAddress = api.BaseAddress };
        var urls = new ApiUrlBuilder(Options.Create(new ApiConfiguration { Version = "6.0" }));
        var tokens = new Tokens();
        var auth = new AuthService(http, tokens, new TokenManager(), urls, "tests", new Device());
        Services.AddSingleton(auth);
        await auth.LoginAsync("bob", "bob-pass-2");

        var cut = Render<NavMenu>();
        Assert.Equal(["", "resources", "announcements", "contribute"], cut.FindAll("a").Select(a => a.GetAttribute("href")));

        (await http.PostAsJsonAsync(urls.BuildEndpoint("testing/grant"), new { username = "bob", grant = "group-license-admin" })).EnsureSuccessStatusCode();
        await auth.RefreshTokenAsync();
        cut = Render<NavMenu>();
        Assert.Contains("manage", cut.FindAll("a").Select(a => a.GetAttribute("href")));

        cut.Find("button").Click();
        cut.WaitForAssertion(() => Assert.EndsWith("/login", Services.GetRequiredService<NavigationManager>().Uri));
        Assert.Null(tokens.Refresh);
        Assert.False(await auth.IsAuthenticatedAsync());
    }
}
