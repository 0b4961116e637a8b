// Stands in for the native web view under the MAUI BlazorWebView: Kestrel on 127.0.0.1 answers the browser's GETs
// through WebViewManager.TryGetResponseContent (the program's wwwroot and the static web assets listed in
// <program>.staticwebassets.runtime.json) and carries the IPC strings over one WebSocket. The host page gets, right
// after <head>, a window.external shim over that socket, as the real web view injects its own message channel.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

internal sealed class WebViewServer : IAsyncDisposable
{
	const string SocketPath = "/_standin/ipc";

	static readonly string Shim = "<script>(function(){var q=[],cbs=[],ws=new WebSocket('ws://'+location.host+'" + SocketPath + "');"
		+ "ws.onopen=function(){q.forEach(function(m){ws.send(m);});q=null;};"
		+ "ws.onmessage=function(e){if(e.data.indexOf('" + SocketWebViewManager.NavigateMarker + "')===0){location.assign(e.data.substring("
		+ SocketWebViewManager.NavigateMarker.Length + "));return;}cbs.forEach(function(cb){cb(e.data);});};"
		+ "window.external={sendMessage:function(m){if(q){q.push(m);}else{ws.send(m);}},receiveMessage:function(cb){cbs.push(cb);}};"
		// As the platform web views do for a host page whose script says autostart="false".
		+ "document.addEventListener('DOMContentLoaded',function(){var s=document.querySelector('script[src*=\"blazor.webview.js\"]');"
		+ "if(s&&s.getAttribute('autostart')==='false'){Blazor.start();}});})();</script>";

	readonly WebApplication _app;
	string _hostPagePath = "";

	WebViewServer(WebApplication app) => _app = app;

	public Uri Address { get; private set; } = default!;

	public SocketWebViewManager Manager { get; private set; } = default!;

	public static async Task<WebViewServer> StartAsync(IServiceProvider services, string hostPage, IEnumerable<RootComponent> rootComponents, string url)
	{
		var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
		builder.WebHost.UseKestrelCore().UseUrls(url);
		var server = new WebViewServer(builder.Build());
		server._app.UseWebSockets();
		server._app.Run(server.HandleAsync);
		await server._app.StartAsync();
		server.Address = new Uri(server._app.Urls.First().TrimEnd('/') + "/");

		// As the MAUI handler does: the host page's folder is the content root, the page is relative to it.
		var contentRoot = Path.GetDirectoryName(hostPage) ?? string.Empty;
		var hostPageRelativePath = Path.GetRelativePath(contentRoot, hostPage);
		var contentRootPath = Path.Combine(AppContext.BaseDirectory, contentRoot);
		IFileProvider fileProvider = Directory.Exists(contentRootPath) ? new PhysicalFileProvider(contentRootPath) : new NullFileProvider();
		server._hostPagePath = "/" + hostPageRelativePath.Replace('\\', '/');
		server.Manager = new SocketWebViewManager(services, server.Address, fileProvider, hostPageRelativePath);
		foreach (var root in rootComponents)
		{
			var parameters = root.Parameters is null ? ParameterView.Empty : ParameterView.FromDictionary(root.Parameters);
			await server.Manager.AddRootComponentAsync(root.ComponentType!, root.Selector!, parameters);
		}
		return server;
	}

	async Task HandleAsync(HttpContext context)
	{
		var request = context.Request;
		var response = context.Response;
		if (!IsOwnOrigin(request))
		{
			response.StatusCode = StatusCodes.Status403Forbidden;
			return;
		}
		if (request.Path == SocketPath)
		{
			if (!context.WebSockets.IsWebSocketRequest)
			{
				response.StatusCode = StatusCodes.Status400BadRequest;
				return;
			}
			await Manager.RunSocketAsync(await context.WebSockets.AcceptWebSocketAsync(), context.RequestAborted);
			return;
		}
		if (!HttpMethods.IsGet(request.Method))
		{
			response.StatusCode = StatusCodes.Status405MethodNotAllowed;
			return;
		}

		// The host page stands in for paths without an extension only (client-side routes such as /login).
		var path = request.Path.Value ?? "/";
		var isRoute = !Path.HasExtension(path);
		Manager.TryGetContent(new Uri(Address, path.TrimStart('/')).AbsoluteUri, isRoute, out var statusCode, out _, out var content, out var headers);
		response.StatusCode = statusCode;
		foreach (var (name, value) in headers)
		{
			response.Headers[name] = value;
		}
		if (content is null)
		{
			return;
		}
		await using (content)
		{
			if (statusCode == StatusCodes.Status200OK && (isRoute || path == _hostPagePath))
			{
				response.Headers.ContentLength = null;
				await response.WriteAsync(InjectShim(await new StreamReader(content).ReadToEndAsync()));
			}
			else
			{
				await content.CopyToAsync(response.Body);
			}
		}
	}

	static string InjectShim(string html)
	{
		var head = html.IndexOf("<head", StringComparison.OrdinalIgnoreCase);
		var at = head < 0 ? 0 : html.IndexOf('>', head) + 1;
		return html.Insert(at, Shim);
	}

	// Only pages served from this address may load content or open the socket.
	bool IsOwnOrigin(HttpRequest request)
	{
		if (!string.Equals(request.Host.Value, Address.Authority, StringComparison.OrdinalIgnoreCase))
		{
			return false;
		}
		var origin = request.Headers.Origin.ToString();
		return origin.Length == 0 || string.Equals(origin, Address.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase);
	}

	public async ValueTask DisposeAsync()
	{
		// An open page keeps its WebSocket: stop within a few seconds rather than wait for it.
		await _app.StopAsync(new CancellationTokenSource(TimeSpan.FromSeconds(3)).Token);
		if (Manager is not null)
		{
			await Manager.DisposeAsync();
		}
		await _app.DisposeAsync();
	}
}
