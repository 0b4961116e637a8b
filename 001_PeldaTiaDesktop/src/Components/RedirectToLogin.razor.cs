/*
 * Renders a logo spinner with a redirect message and, once initialized, sends the user to the
 * login page through the auth navigation service, unless a logout is already under way.
 */
using PeldaTia.UI.Shared.Components;
using PeldaTia.UI.Shared.Services;
using PeldaTia.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace PeldaTia.Desktop.Components;

public class RedirectToLogin : ComponentBase
{
    [Inject] private IAuthNavigationService AuthNavigationService { get; set; } = default!;
    [Inject] private AuthService AuthService { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Show a spinner while the redirect happens
        builder.OpenComponent<LogoSpinner>(0);
        builder.AddComponentParameter(1, "Message", "Redirecting to login...");
        builder.CloseComponent();
    }

    protected override async void OnInitialized()
    {
        // Don't navigate away during logout—let the sidebar logout flow handle navigation
        if (AuthService.IsLogoutInProgress)
        {
            // Returning here leaves the spinner on screen until the logout flow navigates
            // elsewhere.
            return;
        }

        // The spinner from BuildRenderTree stays visible while this navigation runs.
        await AuthNavigationService.NavigateToLoginAsync();
    }
}
