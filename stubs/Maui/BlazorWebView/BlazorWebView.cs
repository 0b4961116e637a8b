// Stands in for BlazorWebView, RootComponent and RootComponentsCollection of the package
// Microsoft.AspNetCore.Components.WebView.Maui (not served here): a MAUI View usable from XAML whose
// Razor components are served by WebViewServer to a browser, which plays the part of the native web view.
using System.Collections.ObjectModel;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.Maui.Controls;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2021/maui", "Microsoft.AspNetCore.Components.WebView.Maui")]

namespace Microsoft.AspNetCore.Components.WebView.Maui;

[ContentProperty(nameof(RootComponents))]
public class BlazorWebView : View
{
	public static readonly BindableProperty HostPageProperty =
		BindableProperty.Create(nameof(HostPage), typeof(string), typeof(BlazorWebView));

	WebViewServer? _server;

	public string? HostPage
	{
		get => (string?)GetValue(HostPageProperty);
		set => SetValue(HostPageProperty, value);
	}

	public RootComponentsCollection RootComponents { get; } = new();

	public event EventHandler<BlazorWebViewInitializingEventArgs>? BlazorWebViewInitializing;

	public event EventHandler<BlazorWebViewInitializedEventArgs>? BlazorWebViewInitialized;

	// The address a browser opens; null until the host starts this view.
	internal Uri? Address => _server?.Address;

	public Task<bool> TryDispatchAsync(Action<IServiceProvider> workItem)
	{
		ArgumentNullException.ThrowIfNull(workItem);
		return _server is null ? Task.FromResult(false) : _server.Manager.TryDispatchAsync(workItem);
	}

	internal async Task StartAsync(IServiceProvider services, string url)
	{
		BlazorWebViewInitializing?.Invoke(this, new BlazorWebViewInitializingEventArgs());
		_server = await WebViewServer.StartAsync(services, HostPage ?? "wwwroot/index.html", RootComponents, url);
		BlazorWebViewInitialized?.Invoke(this, new BlazorWebViewInitializedEventArgs());
	}

	internal ValueTask StopAsync() => _server?.DisposeAsync() ?? ValueTask.CompletedTask;
}

public class RootComponentsCollection : ObservableCollection<RootComponent>
{
}

public class RootComponent
{
	public string? Selector { get; set; }

	public Type? ComponentType { get; set; }

	public IDictionary<string, object?>? Parameters { get; set; }
}
