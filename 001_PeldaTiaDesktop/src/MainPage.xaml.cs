/*
 * MAUI page hosting a Blazor web view: when the page appears, it animates the view's opacity to
 * full, and it lets callers start the view's navigation to a URL.
 */
using PeldaTia.UI.Shared.Services;
using Microsoft.AspNetCore.Components.WebView;

namespace PeldaTia.Desktop;

public partial class MainPage : ContentPage
{
	public MainPage(DataTransferService dataTransferService)
	{
		InitializeComponent();
	}


	private void OnBlazorWebViewInitializing(object? sender, BlazorWebViewInitializingEventArgs e)
	{
		// Runs on UI thread
	}

	private void OnBlazorWebViewInitialized(object? sender, BlazorWebViewInitializedEventArgs e)
	{
		// Runs on UI thread
	}

	protected override async void OnAppearing()
	{
		base.OnAppearing();
		// Runs after the base handler; animates opacity to 1 over 200 milliseconds with a cubic
		// ease-in, and is async void because the overridden method returns void.
		await blazorWebView.FadeToAsync(1, 200, Easing.CubicIn);
	}


	public void NavigateToUrl(string url)
	{
		CrossPlatformHelper.RunOnMainThread(() =>
		{
			blazorWebView!.StartUrlNavigation(url);
		});
	}
}
