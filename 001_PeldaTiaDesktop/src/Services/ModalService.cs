using PeldaTia.Shared.Services;
using Microsoft.AspNetCore.Components;

namespace PeldaTia.Desktop.Services;

/// <summary>
/// Desktop implementation of modal service.
/// Uses browser-based payment flow for desktop platform.
/// </summary>
public class ModalService : IModalService
{
    private readonly NavigationManager _navigation;
    private readonly ISubscriptionService _subscriptionService;
    private readonly AuthService _authService;

    public ModalService(NavigationManager navigation, ISubscriptionService subscriptionService, AuthService authService)
    {
        _navigation = navigation;
        _subscriptionService = subscriptionService;
        _authService = authService;
    }

    /// <summary>
    /// Shows a modal when user is subscribed via Apple and wants to upgrade.
    /// For desktop, this redirects to Apple subscription management page.
    /// </summary>
    public Task ShowAppleSubscriptionModalAsync()
    {
        // forceLoad true performs a full navigation to the external page instead of client-side
        // routing.
        _navigation.NavigateTo("https://apps.apple.com/account/subscriptions", true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Handles an upgrade request by opening the subscription management page
    /// of the platform the user is subscribed through.
    /// </summary>
    public async Task HandleUpgradeRequestAsync()
    {
        // Apple in-app subscriptions go to Apple's management page. Every other result, including
        // no active platform, uses the URL from the auth service.
        var activePlatform = await _subscriptionService.GetActiveSubscriptionPlatformAsync();

        if (activePlatform == SubscriptionPlatform.AppleIAP)
        {
            // User is subscribed via Apple - open Apple subscription management
            await ShowAppleSubscriptionModalAsync();
        }
        else
        {
            // Otherwise open the manage subscription page
            string url = await _authService.GetManageSubscriptionUrlAsync();
            // forceLoad is required because the URL leaves the app's own routes.
            _navigation.NavigateTo(url, true);
        }
    }
}
