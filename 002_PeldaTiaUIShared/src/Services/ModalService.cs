using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading.Tasks;

namespace PeldaTia.UI.Shared.Services
{
    /// <summary>
    /// Modal service that registers modal components and handles show requests.
    /// Components register themselves during initialization and the service
    /// delegates show calls to the registered component.
    /// </summary>
    public class ModalService : IModalService
    {
        private readonly NavigationManager _navigation;
        private readonly IServiceProvider _serviceProvider;
        private readonly PeldaTia.Shared.Services.AuthService _authService;
        /// <summary>
        /// Holds the last registered component; until MainLayout registers one, show requests are
        /// silently ignored.
        /// </summary>
        private AppleSubscriptionModal? _appleSubscriptionModal;

        public ModalService(
            NavigationManager navigation,
            IServiceProvider serviceProvider,
            PeldaTia.Shared.Services.AuthService authService)
        {
            _navigation = navigation;
            _serviceProvider = serviceProvider;
            _authService = authService;
        }

        /// <summary>
        /// Registers the AppleSubscriptionModal component so show requests can be delegated.
        /// Called by MainLayout during initialization.
        /// </summary>
        public void RegisterAppleSubscriptionModal(AppleSubscriptionModal modal)
        {
            _appleSubscriptionModal = modal;
        }

        /// <summary>
        /// Shows the Apple subscription modal by delegating to the registered component.
        /// </summary>
        public async Task ShowAppleSubscriptionModalAsync()
        {
            if (_appleSubscriptionModal is not null)
            {
                await _appleSubscriptionModal.ShowAsync();
            }
        }

        /// <summary>
        /// Handles an upgrade request. For Apple users, shows the informational modal.
        /// For non-Apple users, redirects to the subscription management portal.
        /// </summary>
        public async Task HandleUpgradeRequestAsync()
        {
            // Resolved per call instead of injected, which keeps ISubscriptionService out of the
            // constructor's dependencies.
            var subscriptionService = _serviceProvider.GetRequiredService<ISubscriptionService>();
            var platform = await subscriptionService.GetActiveSubscriptionPlatformAsync();

            if (platform == SubscriptionPlatform.AppleIAP)
            {
                await ShowAppleSubscriptionModalAsync();
            }
            else
            {
                var portalUrl = await _authService.GetManageSubscriptionUrlAsync();
                // A full page load is forced because the portal URL is outside the Blazor router.
                _navigation.NavigateTo(portalUrl, forceLoad: true);
            }
        }
    }
}
