using PeldaTia.Shared.Services;
using PeldaTia.Shared.Models;
using PeldaTia.UI.Shared.Services;
using Sentry;
using System.Net.Http.Json;

namespace PeldaTia.Desktop.Services;

public class SubscriptionService : ISubscriptionService
{
    private readonly AuthService _authService;
    private readonly ITokenStorage _tokenStorage;
    private readonly DataTransferService _dataTransferService;
    private readonly INetworkConnectivityService _networkService;
    private readonly IHttpClientFactory _httpClientFactory;

    public SubscriptionService(
        AuthService authService,
        ITokenStorage tokenStorage,
        DataTransferService dataTransferService,
        INetworkConnectivityService networkService,
        IHttpClientFactory httpClientFactory)
    {
        _authService = authService;
        _tokenStorage = tokenStorage;
        _dataTransferService = dataTransferService;
        _networkService = networkService;
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Get the subscription platform (iOS uses Apple IAP, all others use Shopify)
    /// </summary>
    public async Task<SubscriptionPlatform> GetSubscriptionPlatformAsync()
    {
        SentrySdk.AddBreadcrumb("Getting subscription platform", "subscription");

        // Route based on platform: iOS uses Apple IAP, all others use Shopify
        if (DeviceInfo.Platform == DevicePlatform.iOS)
        {
            SentrySdk.AddBreadcrumb("iOS platform detected", "subscription");

            // Check if user has existing Apple subscription
            var hasAppleSubscription = await _authService.HasActiveAppleSubscriptionAsync();
            SentrySdk.AddBreadcrumb($"Server Apple subscription check: {hasAppleSubscription}", "subscription");

            if (hasAppleSubscription)
            {
                SentrySdk.AddBreadcrumb("Using Apple IAP platform for existing subscription", "subscription");
                return SubscriptionPlatform.AppleIAP;
            }

            // Check if user has existing Shopify subscription
            var hasShopifySubscription = await HasExistingShopifySubscriptionAsync();
            SentrySdk.AddBreadcrumb($"Shopify subscription check: {hasShopifySubscription}", "subscription");

            if (hasShopifySubscription)
            {
                SentrySdk.AddBreadcrumb("Using Shopify platform for existing subscription", "subscription");
                return SubscriptionPlatform.Shopify;
            }

            // User has no subscription: default to Apple IAP on iOS
            SentrySdk.AddBreadcrumb("Defaulting to Apple IAP for new iOS subscription", "subscription");
            return SubscriptionPlatform.AppleIAP;
        }

        // All non-iOS platforms use Shopify
        SentrySdk.AddBreadcrumb($"Non-iOS platform ({DeviceInfo.Platform}) - using Shopify", "subscription");
        return SubscriptionPlatform.Shopify;
    }

    /// <summary>
    /// Handle subscription action (create/manage) for current platform
    /// Returns true if a purchase was initiated and the user needs to return later
    /// </summary>
    public async Task<bool> HandleSubscriptionActionAsync(SubscriptionAction action)
    {
        // For Windows, we need to check if user has Apple subscription and handle accordingly
        if (action == SubscriptionAction.Manage)
        {
            var hasAppleSubscription = await _authService.HasActiveAppleSubscriptionAsync();
            if (hasAppleSubscription)
            {
                // User has Apple subscription but is on Windows - show info
                await ShowAppleSubscriptionInfoForNonApple();
                return false;
            }
        }

        // For Windows with Shopify, handle normally
        await HandleShopifySubscriptionAsync(action);
        // Always returns false on this path, since the purchase continues in the browser.
        return false; // Browser-based, no immediate return needed
    }

    /// <summary>
    /// Check if user has any active subscription (Shopify or Apple)
    /// </summary>
    public async Task<bool> HasActiveSubscriptionAsync()
    {
        SentrySdk.AddBreadcrumb("Checking if user has active subscription", "subscription");

        // Check Shopify subscription first
        var hasShopify = await _authService.HasActiveSubscriptionAsync();
        SentrySdk.AddBreadcrumb($"Shopify subscription status: {hasShopify}", "subscription");

        if (hasShopify)
        {
            SentrySdk.AddBreadcrumb("User has active Shopify subscription", "subscription");
            return true;
        }

        // Check Apple subscription if Shopify is not active
        var hasApple = await _authService.HasActiveAppleSubscriptionAsync();
        SentrySdk.AddBreadcrumb($"Server Apple subscription status: {hasApple}", "subscription");

        if (hasApple)
        {
            SentrySdk.AddBreadcrumb("User has active Apple subscription on server", "subscription");
            return true;
        }

        // No active subscription found
        SentrySdk.AddBreadcrumb("No active subscription found", "subscription");
        return false;
    }

    /// <summary>
    /// Get subscription status string for logging/debugging
    /// </summary>
    public async Task<string> GetSubscriptionStatusAsync()
    {
        try
        {
            var platform = await GetActiveSubscriptionPlatformAsync();

            return platform switch
            {
                SubscriptionPlatform.Shopify => "Active",
                SubscriptionPlatform.AppleIAP => "Active (Apple)",
                _ => "Inactive"
            };
        }
        catch (Exception)
        {
            return "Unknown";
        }
    }

    // Private helper methods

    private async Task<bool> HasExistingShopifySubscriptionAsync()
    {
        try
        {
            // Check subscription via AuthService (which handles server communication and caching)
            var hasAccess = await _authService.HasActiveSubscriptionAsync();
            return hasAccess;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The action is ignored; create and manage both open the same URL, and a URL that is not
    /// absolute makes the Uri constructor throw.
    /// </summary>
    private async Task HandleShopifySubscriptionAsync(SubscriptionAction action)
    {
        // Open Shopify web link
        await Launcher.OpenAsync(new Uri(await _authService.GetManageSubscriptionUrlAsync()));
    }    // UI methods

    private static Microsoft.Maui.Controls.Page? GetCurrentPage()
    {
        var app = Microsoft.Maui.Controls.Application.Current;
        // Uses the first window's page; with no app or window the alert is skipped silently.
        return app?.Windows.FirstOrDefault()?.Page;
    }

    private async Task ShowInfoAlert(string title, string message)
    {
        var page = GetCurrentPage();
        if (page is not null)
        {
            await page.DisplayAlertAsync(title, message, "OK");
        }
    }

    private async Task ShowAppleSubscriptionInfoForNonApple()
    {
        await ShowInfoAlert(
            "Apple Subscription Detected",
            "You have an active Apple subscription. To manage it, please use an iOS device or visit Settings > Subscriptions on your iPhone/iPad."
        );
    }

    /// <summary>
    /// Apple takes priority over Shopify when both are active.
    /// </summary>
    public async Task<SubscriptionPlatform> GetActiveSubscriptionPlatformAsync()
    {
        // Check Apple subscription first
        var hasAppleSubscription = await _authService.HasActiveAppleSubscriptionAsync();
        if (hasAppleSubscription)
        {
            return SubscriptionPlatform.AppleIAP;
        }

        // Check Shopify subscription
        var hasShopifySubscription = await _authService.HasActiveSubscriptionAsync();
        if (hasShopifySubscription)
        {
            return SubscriptionPlatform.Shopify;
        }

        return SubscriptionPlatform.Unknown;
    }

    public async Task<SubscriptionSku> GetAppropriateSkuAsync()
    {
        // Check if user is a member first
        var isMember = await _authService.IsActiveMemberAsync();
        // Any non-member, including a failed membership check that returns false, gets the Student
        // SKU.
        return isMember ? SubscriptionSku.Member : SubscriptionSku.NonMember;
    }

    public async Task<CrossgradeAction> CheckCrossgradeRequiredAsync()
    {
        // Always reports that no crossgrade is needed.
        return CrossgradeAction.None;
    }

    public async Task HandleCrossgradeAsync(CrossgradeAction crossgradeAction)
    {
        // No crossgrade logic on this platform
        await Task.CompletedTask;
    }

    public Task<bool> RestorePurchasesAsync()
    {
        // Purchases are made in the browser on this platform, so there is nothing to restore
        return Task.FromResult(false);
    }
}

public class AppleSubscriptionStatusResponse
{
    public bool HasActiveSubscription { get; set; }
    public string? ProductId { get; set; }
    public DateTime? ExpiresDate { get; set; }
    public string? Status { get; set; }
    public bool? AutoRenewStatus { get; set; }
}
