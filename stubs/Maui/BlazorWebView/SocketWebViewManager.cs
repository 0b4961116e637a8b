// Stands in for the platform web view manager of the MAUI BlazorWebView (WebView2 on Windows, WKWebView on Mac):
// a WebViewManager whose IPC strings travel over one WebSocket to the page instead of the native web view's
// message channel. One page at a time: a new socket replaces (aborts) the previous one.
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.FileProviders;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

internal sealed class SocketWebViewManager : WebViewManager
{
	// A message starting with this makes the page's shim call location.assign with the rest.
	internal const string NavigateMarker = "__standin:navigate:";

	readonly Uri _appBaseUri;
	Connection? _current;

	public SocketWebViewManager(IServiceProvider services, Uri appBaseUri, IFileProvider fileProvider, string hostPageRelativePath)
		: base(services, Dispatcher.CreateDefault(), appBaseUri, fileProvider, new JSComponentConfigurationStore(), hostPageRelativePath)
	{
		_appBaseUri = appBaseUri;
	}

	public bool TryGetContent(string uri, bool allowFallbackOnHostPage, out int statusCode, out string statusMessage, out Stream content, out IDictionary<string, string> headers)
		=> TryGetResponseContent(uri, allowFallbackOnHostPage, out statusCode, out statusMessage, out content, out headers);

	public async Task RunSocketAsync(WebSocket socket, CancellationToken cancellationToken)
	{
		var connection = new Connection(socket);
		Interlocked.Exchange(ref _current, connection)?.Abort();
		var sender = connection.RunSenderAsync();
		var buffer = new byte[16 * 1024];
		var message = new MemoryStream();
		try
		{
			while (socket.State == WebSocketState.Open)
			{
				var result = await socket.ReceiveAsync(buffer, cancellationToken);
				if (result.MessageType == WebSocketMessageType.Close)
				{
					break;
				}
				message.Write(buffer, 0, result.Count);
				if (result.EndOfMessage)
				{
					MessageReceived(_appBaseUri, Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
					message.SetLength(0);
				}
			}
		}
		catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
		{
			// The page went away or was replaced by a newer one.
		}
		finally
		{
			Interlocked.CompareExchange(ref _current, null, connection);
			connection.Abort();
			await sender;
		}
	}

	protected override void SendMessage(string message)
	{
		// As the native web views do by default, a navigation to an address outside the app opens in the system browser.
		if (message.StartsWith("__bwv:[\"Navigate\",", StringComparison.Ordinal)
			&& System.Text.Json.JsonDocument.Parse(message[6..]).RootElement[1].GetString() is { } uri
			&& new Uri(_appBaseUri, uri) is var target && !_appBaseUri.IsBaseOf(target))
		{
			_ = Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync(target);
			return;
		}
		Volatile.Read(ref _current)?.Enqueue(message);
	}

	protected override void NavigateCore(Uri absoluteUri) => Volatile.Read(ref _current)?.Enqueue(NavigateMarker + absoluteUri.AbsoluteUri);

	// One outgoing queue and one sender task per socket, so that SendMessage never blocks the renderer.
	sealed class Connection(WebSocket socket)
	{
		readonly Channel<string> _outgoing = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
		readonly CancellationTokenSource _aborted = new();

		public void Enqueue(string message) => _outgoing.Writer.TryWrite(message);

		public async Task RunSenderAsync()
		{
			try
			{
				await foreach (var message in _outgoing.Reader.ReadAllAsync(_aborted.Token))
				{
					await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, _aborted.Token);
				}
			}
			catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
			{
			}
		}

		public void Abort()
		{
			_outgoing.Writer.TryComplete();
			_aborted.Cancel();
			socket.Abort();
		}
	}
}
