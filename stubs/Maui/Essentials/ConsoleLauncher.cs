// Stands in for the platform Launcher and Share of Microsoft.Maui.Essentials (the desktop's browser, file
// association and share sheet): no desktop launcher exists here, so what would be opened or shared is written
// to standard output.
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace PeldaTia.Stubs.Maui.Essentials;

internal sealed class ConsoleLauncher : ILauncher
{
	public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(uri.IsAbsoluteUri);

	public Task<bool> OpenAsync(Uri uri)
	{
		Console.WriteLine($"[stand-in] Launcher.OpenAsync: {uri.AbsoluteUri}");
		return Task.FromResult(true);
	}

	public Task<bool> OpenAsync(OpenFileRequest request)
	{
		Console.WriteLine($"[stand-in] Launcher.OpenAsync file: {request.File?.FullPath}");
		return Task.FromResult(request.File is not null);
	}

	public async Task<bool> TryOpenAsync(Uri uri) => await CanOpenAsync(uri) && await OpenAsync(uri);
}

internal sealed class ConsoleShare : IShare
{
	public Task RequestAsync(ShareTextRequest request)
	{
		Console.WriteLine($"[stand-in] Share.RequestAsync: {request.Title} {request.Text} {request.Uri}".TrimEnd());
		return Task.CompletedTask;
	}

	public Task RequestAsync(ShareFileRequest request)
	{
		Console.WriteLine($"[stand-in] Share.RequestAsync file: {request.File?.FullPath}");
		return Task.CompletedTask;
	}

	public Task RequestAsync(ShareMultipleFilesRequest request)
	{
		foreach (var file in request.Files ?? [])
		{
			Console.WriteLine($"[stand-in] Share.RequestAsync file: {file.FullPath}");
		}
		return Task.CompletedTask;
	}
}
