// Stands in for AddMauiBlazorWebView of the package Microsoft.AspNetCore.Components.WebView.Maui (not served here):
// registers the web view services of the served Microsoft.AspNetCore.Components.WebView package.
namespace Microsoft.Extensions.DependencyInjection;

public static class BlazorWebViewServiceCollectionExtensions
{
	public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services)
		=> services.AddBlazorWebView();
}
