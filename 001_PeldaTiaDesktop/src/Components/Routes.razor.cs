/*
 * Turns deep links into in-app navigation and guards location changes against the signed-in user's
 * access. A link that arrived before this component existed is read once from PendingDeepLinkUrl
 * and cleared; later links arrive through OnDeepLinkReceived, which Dispose unsubscribes.
 * GuardNavigation lets login, register and outside web addresses through, and does nothing for
 * signed-out users. A signed-in user with no membership, subscription or event grant is redirected
 * to access-required; one with access who has not accepted the required agreements is redirected
 * to agreement.
 */
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;

namespace PeldaTia.Desktop.Components;

public partial class Routes : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AuthService AuthService { get; set; } = default!;
    [Inject] private DataTransferService DataTransferService { get; set; } = default!;

    protected override void OnInitialized()
    {
        base.OnInitialized();

        DataTransferService.OnDeepLinkReceived += HandleDeepLink;

        if (!string.IsNullOrEmpty(DataTransferService.PendingDeepLinkUrl))
        {
            var pendingUrl = DataTransferService.PendingDeepLinkUrl;
            // Cleared before navigating, so the same link is not replayed by a later
            // initialization.
            DataTransferService.PendingDeepLinkUrl = null;
            // Navigation runs on a background task after a 100 ms delay, then returns to the
            // renderer's context through InvokeAsync.
            _ = Task.Run(async () =>
            {
                await Task.Delay(100);
                await InvokeAsync(() => Nav.NavigateTo(pendingUrl, forceLoad: false, replace: false));
            });
        }
    }

    private void HandleDeepLink(string url)
    {
        // Also cleared here, so a link handled through the event is not navigated to a second time
        // from OnInitialized.
        DataTransferService.PendingDeepLinkUrl = null;
        _ = InvokeAsync(() => Nav.NavigateTo(url, forceLoad: false, replace: false));
    }

    public void Dispose()
    {
        DataTransferService.OnDeepLinkReceived -= HandleDeepLink;
    }

    private async Task GuardNavigation(LocationChangingContext ctx)
    {
        // Matching is by substring, so any target containing "login" or "register" anywhere in its
        // text passes unguarded.
        if (ctx.TargetLocation.Contains("login", StringComparison.OrdinalIgnoreCase) ||
            ctx.TargetLocation.Contains("register", StringComparison.OrdinalIgnoreCase) ||
            // The web view asks here about web addresses outside the app too (the subscription page); they are not guarded.
            (Nav.ToAbsoluteUri(ctx.TargetLocation) is { Scheme: "http" or "https" } target &&
             !target.AbsoluteUri.StartsWith(Nav.BaseUri, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        var isAuthenticated = await AuthService.IsAuthenticatedAsync();
        if (!isAuthenticated)
        {
            return;
        }

        var isActiveMember = await AuthService.IsActiveMemberAsync();
        var hasActiveSubscription = await AuthService.HasActiveSubscriptionAsync();
        var hasInAppEventGrant = await AuthService.HasActiveInAppEventGrantAsync();
        // Any one of the three grants counts as access.
        var hasAnyAccess = isActiveMember || hasActiveSubscription || hasInAppEventGrant;
        // Reading the access may refresh the token; a refused refresh signs out and the sign-in page takes over.
        isAuthenticated = await AuthService.IsAuthenticatedAsync();

        // The target check stops a loop: without it, the redirect to access-required would itself
        // be cancelled and redirected again.
        if (isAuthenticated && !hasAnyAccess &&
            !ctx.TargetLocation.Contains("access-required", StringComparison.OrdinalIgnoreCase))
        {
            // The original navigation is cancelled first; the new NavigateTo passes through this
            // guard again and is let through by its target check.
            ctx.PreventNavigation();
            Nav.NavigateTo("access-required");
            return;
        }

        // The agreement check comes only after access is confirmed, and targets containing
        // "agreement" are exempt, so the agreement page itself stays reachable.
        if (isAuthenticated && hasAnyAccess &&
            !(await AuthService.HasAcceptedRequiredAgreementsAsync()) &&
            !ctx.TargetLocation.Contains("agreement", StringComparison.OrdinalIgnoreCase))
        {
            ctx.PreventNavigation();
            Nav.NavigateTo("agreement");
        }
    }
}
