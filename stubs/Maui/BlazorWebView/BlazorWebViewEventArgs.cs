// Stands in for the event arguments of the MAUI BlazorWebView (package Microsoft.AspNetCore.Components.WebView.Maui,
// not served here). The native web view settings they carry on Windows and Mac have no counterpart in a browser.
namespace Microsoft.AspNetCore.Components.WebView;

public class BlazorWebViewInitializingEventArgs : EventArgs
{
}

public class BlazorWebViewInitializedEventArgs : EventArgs
{
}
