using Microsoft.AspNetCore.Components;

namespace PeldaTia.Desktop;

public static class BlazorWebViewExtensions
{
    /// <summary>
    /// Navigates the Blazor app inside the web view to the given URL (relative to the app's base).
    /// </summary>
    public static void StartUrlNavigation(this BlazorWebView webView, string url)
    {
        _ = webView.TryDispatchAsync(services => services.GetRequiredService<NavigationManager>().NavigateTo(url));
    }
}
