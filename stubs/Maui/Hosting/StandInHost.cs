// Stands in for MAUI's platform application (MauiWinUIApplication on Windows, MauiUIApplicationDelegate on Mac):
// builds the MauiApp, sets up Essentials and the main-thread dispatcher, creates the application's window, starts
// every BlazorWebView on it serving a browser, and reports what a native window would show instead
// (pages pushed with Navigation.PushAsync; Launcher URLs are reported by the Essentials stand-in).
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Hosting;
using PeldaTia.Stubs.Maui.Essentials;

namespace PeldaTia.Stubs.Maui.Hosting;

public static class StandInHost
{
	// The host's own address: --urls, else this variable, else DefaultUrl.
	public const string UrlsVariable = "PELDATIA_URLS";

	public const string DefaultUrl = "http://127.0.0.1:5090";

	public static int Run(Func<MauiApp> createApp, string[] args)
	{
		var urlsAt = Array.IndexOf(args, "--urls");
		var url = urlsAt >= 0 && urlsAt + 1 < args.Length ? args[urlsAt + 1]
			: args.FirstOrDefault(a => a.StartsWith("--urls=", StringComparison.Ordinal))?["--urls=".Length..];
		if (string.IsNullOrEmpty(url))
		{
			url = Environment.GetEnvironmentVariable(UrlsVariable) is { Length: > 0 } fromVariable ? fromVariable : DefaultUrl;
		}

		StandInApp app;
		try
		{
			app = StartAsync(createApp, url).GetAwaiter().GetResult();
		}
		catch (Exception ex)
		{
			Console.Error.WriteLine($"[stand-in] Start failed: {ex}");
			return 1;
		}

		using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
		using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
		Console.WriteLine($"Open {app.Address} in a browser (Ctrl+C stops).");
		app.Stopped.GetAwaiter().GetResult();
		// Disposing waits for the page's renderer and scopes; a page left open must not keep the process alive.
		app.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(5));
		return 0;

		void Stop(PosixSignalContext context)
		{
			context.Cancel = true;
			app.Stop();
		}
	}

	// Starts the app as Run does and returns once every BlazorWebView serves; the first one listens on url
	// (port 0 picks a free port), any further ones on free ports of the same host.
	public static Task<StandInApp> StartAsync(Func<MauiApp> createApp, string url = DefaultUrl, string? dataDirectory = null)
	{
		EssentialsStandIn.Install(dataDirectory);
		var dispatcher = MainThreadDispatcher.Instance;
		DispatcherProvider.SetCurrent(dispatcher);
		return dispatcher.DispatchAsync(() => StartOnMainThreadAsync(createApp, url));
	}

	static async Task<StandInApp> StartOnMainThreadAsync(Func<MauiApp> createApp, string url)
	{
		var app = new StandInApp(createApp());
		IPlatformApplication.Current = app;
		var application = app.Application = (Application)app.MauiApp.Services.GetRequiredService<IApplication>();
		application.Handler = new StandInHandler(new MauiContext(app.MauiApp.Services), app.Stop);

		var window = (Window)((IApplication)application).CreateWindow(null);
		app.Window = window;
		var webViews = FindWebViews(window.Page).ToList();
		foreach (var webView in webViews)
		{
			await webView.StartAsync(app.WindowServices, webView == webViews[0] ? url : new UriBuilder(url) { Port = 0 }.Uri.AbsoluteUri);
		}
		app.WebViews = webViews;
		if (window.Page is NavigationPage navigationPage)
		{
			ReportPushes(navigationPage);
		}

		// As the platform does when the native window exists: the page appears.
		window.Handler = new StandInHandler(new MauiContext(app.WindowServices));
		((IWindow)window).Created();
		((IWindow)window).Activated();
		return app;
	}

	static IEnumerable<BlazorWebView> FindWebViews(IVisualTreeElement? element)
	{
		if (element is BlazorWebView webView)
		{
			return [webView];
		}
		return element?.GetVisualChildren().SelectMany(FindWebViews) ?? [];
	}

	// No native renderer shows a pushed page here, so the push is written to standard output, with the address of
	// the page's WebView if it has one.
	static void ReportPushes(NavigationPage navigationPage)
	{
		var depth = navigationPage.Navigation.NavigationStack.Count;
		navigationPage.PropertyChanged += (_, e) =>
		{
			if (e.PropertyName != nameof(NavigationPage.CurrentPage))
			{
				return;
			}
			var count = navigationPage.Navigation.NavigationStack.Count;
			if (count > depth)
			{
				var page = navigationPage.CurrentPage;
				// A page's WebView shows its address in no window here: it is printed to be opened in a browser.
				var address = page.GetVisualTreeDescendants().OfType<WebView>().Select(w => w.Source).OfType<UrlWebViewSource>().FirstOrDefault()?.Url;
				Console.WriteLine($"[stand-in] Navigation.PushAsync: {page.GetType().FullName} \"{page.Title}\"" + (address is null ? "" : $", its web view shows {address}"));
			}
			depth = count;
		};
	}
}

// A started app: its services, window and the address its first BlazorWebView serves.
public sealed class StandInApp : IPlatformApplication, IAsyncDisposable
{
	readonly TaskCompletionSource _stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
	readonly AsyncServiceScope _windowScope;

	internal StandInApp(MauiApp mauiApp)
	{
		MauiApp = mauiApp;
		_windowScope = mauiApp.Services.CreateAsyncScope();
	}

	public MauiApp MauiApp { get; }

	public Application Application { get; internal set; } = default!;

	public Window Window { get; internal set; } = default!;

	// The window's scope, as the real window's MauiContext has; each page load gets its own scope under the web view.
	public IServiceProvider WindowServices => _windowScope.ServiceProvider;

	public IReadOnlyList<BlazorWebView> WebViews { get; internal set; } = [];

	public Uri? Address => WebViews.FirstOrDefault()?.Address;

	// Completes on Stop: Ctrl+C, SIGTERM or Application.Quit.
	public Task Stopped => _stopped.Task;

	IServiceProvider IPlatformApplication.Services => MauiApp.Services;

	IApplication IPlatformApplication.Application => Application;

	public void Stop() => _stopped.TrySetResult();

	public async ValueTask DisposeAsync()
	{
		Stop();
		foreach (var webView in WebViews)
		{
			await webView.StopAsync();
		}
		await _windowScope.DisposeAsync();
		if (IPlatformApplication.Current == this)
		{
			IPlatformApplication.Current = null;
		}
		await MauiApp.DisposeAsync();
	}
}
