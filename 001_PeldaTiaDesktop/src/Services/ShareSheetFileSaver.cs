/*
 * Writes the bytes to an exports folder in the app cache directory, then opens the system share
 * sheet for that file on the main thread.
 */
using PeldaTia.UI.Shared.Services;

namespace PeldaTia.Desktop.Services;

public class ShareSheetFileSaver : INativeFileSaver
{
    public async Task SaveAsync(string fileName, string contentType, byte[] content)
    {
        // Drops any folder part, so "../x.pdf" becomes "x.pdf" and the file stays inside exports;
        // a blank result gets the fixed name.
        var safeName = Path.GetFileName(fileName);
        if (string.IsNullOrWhiteSpace(safeName))
        {
            safeName = "BELDATIX_Link_export";
        }

        var directory = Path.Combine(FileSystem.CacheDirectory, "exports");
        Directory.CreateDirectory(directory);
        var filePath = Path.Combine(directory, safeName);

        // A file with the same name is overwritten.
        await File.WriteAllBytesAsync(filePath, content);

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            var request = new Microsoft.Maui.ApplicationModel.DataTransfer.ShareFileRequest
            {
                Title = safeName,
                File = new Microsoft.Maui.ApplicationModel.DataTransfer.ShareFile(filePath, contentType)
            };
            return Microsoft.Maui.ApplicationModel.DataTransfer.Share.Default.RequestAsync(request);
        });
    }
}
