/*
 * Decides where the app should send a user based on sign-in and paid access, returning a route
 * name, or null when access is allowed. ValidateSubscriptionStatusAsync checks connectivity first:
 * offline it only asks AuthService whether the user is signed in, and online it branches by
 * platform. On iOS it also consults ISubscriptionService, while other platforms also accept an
 * in-app event grant. Each step leaves Sentry breadcrumbs. Online errors yield null, so they never
 * block access, while an offline error sends the user to login.
 */
using PeldaTia.Shared.Services;

namespace PeldaTia.Desktop.Services;

public class SubscriptionValidationService
{
    private readonly ISubscriptionService _subscriptionService;
    private readonly AuthService _authService;
    private readonly INetworkConnectivityService _networkService;

    public SubscriptionValidationService(
        ISubscriptionService subscriptionService,
        AuthService authService,
        INetworkConnectivityService networkService)
    {
        _subscriptionService = subscriptionService;
        _authService = authService;
        _networkService = networkService;
    }

    /// <summary>
    /// Returns "login", "access-required" or null, where null means no redirect is needed.
    /// Connectivity is checked before platform, so an offline iOS user skips every subscription
    /// check.
    /// </summary>
    public async Task<string?> ValidateSubscriptionStatusAsync()
    {
        Sentry.SentrySdk.AddBreadcrumb(
            message: "Starting subscription validation",
            category: "subscription_validation");

        // Check internet connectivity first
        if (!_networkService.IsConnected)
        {
            // Offline, only authentication is checked; a signed-in user gets access with no
            // subscription check at all.
            Sentry.SentrySdk.AddBreadcrumb(
                message: "No network connection - using offline validation",
                category: "subscription_validation",
                level: Sentry.BreadcrumbLevel.Warning);
                
            // For offline mode, bypass subscription validation and allow access based on token
            try
            {
                var isAuthenticated = await _authService.IsAuthenticatedAsync();
                Sentry.SentrySdk.AddBreadcrumb(
                    message: $"Offline authentication check: {isAuthenticated}",
                    category: "subscription_validation");
                    
                if (!isAuthenticated)
                {
                    Sentry.SentrySdk.AddBreadcrumb(
                        message: "Not authenticated offline - redirecting to login",
                        category: "subscription_validation");
                    return "login";
                }
                
                Sentry.SentrySdk.AddBreadcrumb(
                    message: "Allowing offline access for authenticated user",
                    category: "subscription_validation");
                return null; // No subscription required offline
            }
            catch (Exception ex)
            {
                Sentry.SentrySdk.AddBreadcrumb(
                    message: $"Exception during offline auth check: {ex.Message}",
                    category: "subscription_validation",
                    level: Sentry.BreadcrumbLevel.Error);
                // Unlike the online paths, a failure here denies access by routing to login.
                return "login";
            }
        }

        // Handle non-iOS platforms (Mac, Windows, Android) - they don't have in-app purchases
        if (Microsoft.Maui.Devices.DeviceInfo.Platform != Microsoft.Maui.Devices.DevicePlatform.iOS)
        {
            Sentry.SentrySdk.AddBreadcrumb(
                message: $"Non-iOS platform ({Microsoft.Maui.Devices.DeviceInfo.Platform}) - using standard validation",
                category: "subscription_validation");
                
            return await ValidateNonIosSubscriptionAsync();
        }

        // iOS-specific validation logic
        Sentry.SentrySdk.AddBreadcrumb(
            message: "iOS platform - using iOS-specific validation",
            category: "subscription_validation");
            
        return await ValidateIosSubscriptionAsync();
    }

    /// <summary>
    /// Validation logic for non-iOS platforms (Mac, Windows, Android).
    /// These platforms don't have in-app purchases, so only Shopify subscriptions are checked.
    /// </summary>
    private async Task<string?> ValidateNonIosSubscriptionAsync()
    {
        try
        {
            // The three checks run one after another and any single true grants access; e.g. a
            // lapsed member with only an event grant still gets null. If any call throws, the
            // catch grants access instead of redirecting.
            var isActiveMember = await _authService.IsActiveMemberAsync();
            var hasShopifySubscription = await _authService.HasActiveSubscriptionAsync();
            // An in-app event grant is access too, as the route guard counts it
            var hasInAppEventGrant = await _authService.HasActiveInAppEventGrantAsync();
            
            // Non-iOS platforms only have Shopify subscriptions
            if (!isActiveMember && !hasShopifySubscription && !hasInAppEventGrant)
            {
                return "access-required";
            }
            
            return null; // Access granted
        }
        catch (Exception)
        {
            // Allow offline access for non-iOS platforms
            return null;
        }
    }

    /// <summary>
    /// iOS-specific validation that checks both Shopify and Apple In-App Purchase subscriptions.
    /// </summary>
    private async Task<string?> ValidateIosSubscriptionAsync()
    {
        try
        {
            Sentry.SentrySdk.AddBreadcrumb(
                message: "Starting iOS subscription validation",
                category: "ios_subscription_validation");

            var isActiveMember = await _authService.IsActiveMemberAsync();
            Sentry.SentrySdk.AddBreadcrumb(
                message: $"Is active member: {isActiveMember}",
                category: "ios_subscription_validation");
                
            var hasShopifySubscription = await _authService.HasActiveSubscriptionAsync();
            Sentry.SentrySdk.AddBreadcrumb(
                message: $"Has Shopify subscription: {hasShopifySubscription}",
                category: "ios_subscription_validation");
                
            var hasAppleSubscription = await _subscriptionService.HasActiveSubscriptionAsync();
            Sentry.SentrySdk.AddBreadcrumb(
                message: $"Has Apple subscription: {hasAppleSubscription}",
                category: "ios_subscription_validation");
            
            // Access needs just one of member status, the account subscription or the store
            // subscription; only when all three are false is a Sentry event sent.
            if (!isActiveMember && !hasShopifySubscription && !hasAppleSubscription)
            {
                Sentry.SentrySdk.AddBreadcrumb(
                    message: "No active subscriptions found - access required",
                    category: "ios_subscription_validation");
                    
                // Captured at Info level with the three flags as extras, so each denied check is
                // recorded as its own event.
                Sentry.SentrySdk.CaptureMessage(
                    "iOS user needs subscription access",
                    scope =>
                    {
                        scope.SetTag("component", "ios_subscription_validation");
                        scope.SetExtra("is_member", isActiveMember);
                        scope.SetExtra("has_shopify", hasShopifySubscription);
                        scope.SetExtra("has_apple", hasAppleSubscription);
                        scope.Level = Sentry.SentryLevel.Info;
                    });
                
                return "access-required";
            }
            
            return null; // Access granted
        }
        catch (Exception ex)
        {
            Sentry.SentrySdk.AddBreadcrumb(
                message: $"Exception during iOS subscription validation: {ex.Message}",
                category: "ios_subscription_validation",
                level: Sentry.BreadcrumbLevel.Error);
                
            // Errors are reported to Sentry and then treated as access granted.
            Sentry.SentrySdk.CaptureException(ex, scope =>
            {
                scope.SetTag("component", "ios_subscription_validation");
            });
            
            return null; // Allow app usage on error
        }
    }

    /// <summary>
    /// Checks if the user has any active subscription (Shopify, and Apple on iOS).
    /// Useful for getting subscription status without triggering navigation.
    /// </summary>
    public async Task<bool> HasAnyActiveSubscriptionAsync()
    {
        // Mirrors the platform split of validation but counts neither member status nor event
        // grants, so this can be false for a user whose validation returns null.
        if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS)
        {
            // The || short-circuits, so the store subscription is queried only when the account
            // check is false.
            return await _authService.HasActiveSubscriptionAsync() || 
                   await _subscriptionService.HasActiveSubscriptionAsync();
        }
        else
        {
            return await _authService.HasActiveSubscriptionAsync();
        }
    }
}
