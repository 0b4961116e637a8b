/*
 * Checks a version endpoint for a newer build and downloads and starts the installer, with the
 * app's own preferences storing whether checks run and which version the user dismissed.
 * DownloadUpdateWithProgressAsync streams the installer to a temp file and reports each stage
 * through one DownloadProgress instance that it keeps mutating. It then calls
 * LaunchInstallerAndExitAsync, which starts the installer and queues an app quit. When the HTTP
 * request, the file write or the installer launch throws, the flow switches to
 * FallbackToBrowserDownloadAsync, which opens the download URL in the browser instead.
 * Cancellation is handled separately and never triggers the browser.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using PeldaTia.Shared.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace PeldaTia.Desktop.Services;

public class DesktopUpdateService : IUpdateService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IApiUrlBuilder _apiUrlBuilder;
    private readonly IDeviceInfoService _deviceInfo;
    /// <summary>
    /// Preference key read by IsUpdateCheckEnabled and written by SetUpdateCheckEnabled.
    /// </summary>
    private const string UPDATE_CHECK_ENABLED_KEY = "update_check_enabled";
    /// <summary>
    /// Preference key holding the version the user chose to skip; absent and empty both read back
    /// as null.
    /// </summary>
    private const string DISMISSED_VERSION_KEY = "dismissed_update_version";
    /// <summary>
    /// Used both as the FileStream's internal buffer size and as the size of each read chunk in the
    /// copy loop.
    /// </summary>
    private const int BUFFER_SIZE = 81920; // 80 KB buffer for optimal large file downloads

    public DesktopUpdateService(
        IHttpClientFactory httpClientFactory, 
        IApiUrlBuilder apiUrlBuilder, 
        IDeviceInfoService deviceInfo)
    {
        _httpClientFactory = httpClientFactory;
        _apiUrlBuilder = apiUrlBuilder;
        _deviceInfo = deviceInfo;
    }

    /// <summary>
    /// Desktop supports in-app download with progress tracking
    /// </summary>
    public bool SupportsInAppDownload => true;

    /// <summary>
    /// Any exception, including an unreachable server or bad JSON, ends in a result with
    /// UpdateAvailable false, so callers never see an error from this method.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdatesAsync()
    {
        try
        {
            var httpClient = _httpClientFactory.CreateClient("Unauthenticated");
            // The lowercased platform name from the device info service becomes a query parameter,
            // so the server can answer per platform.
            string platform = (await _deviceInfo.GetDeviceDetailAsync()).Platform.ToLower();
            string currentVersion = GetCurrentVersion();
            string url = $"{_apiUrlBuilder.VersionCheck()}?platform={platform}&currentVersion={currentVersion}";

            var updateResult = await httpClient.GetFromJsonAsync<UpdateCheckResult>(url);

            if (updateResult != null)
            {
                // The server's answer gets the locally installed version written into
                // CurrentVersion.
                updateResult.CurrentVersion = currentVersion;
            }

            return updateResult ?? new UpdateCheckResult
            {
                UpdateAvailable = false,
                CurrentVersion = currentVersion
            };
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error checking for updates: " + ex.Message);
            return new UpdateCheckResult
            {
                UpdateAvailable = false,
                CurrentVersion = GetCurrentVersion()
            };
        }
    }

    /// <summary>
    /// Opens the URL in the default browser and returns true once the launcher accepts it, without
    /// downloading anything itself.
    /// </summary>
    public async Task<bool> DownloadUpdateAsync(string downloadUrl)
    {
        try
        {
            // Open the download URL in the default browser
            await Launcher.OpenAsync(downloadUrl);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error downloading update: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns true when the installer was started or the browser took over. It returns false only
    /// on cancellation or when the browser fallback also fails.
    /// </summary>
    public async Task<bool> DownloadUpdateWithProgressAsync(
        string downloadUrl, 
        IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // This one object is reported repeatedly, so a consumer that stores references sees later
        // changes to it.
        var downloadProgress = new DownloadProgress
        {
            State = DownloadState.Downloading
        };

        string? filePath = null;

        try
        {
            // Initialize download progress
            progress?.Report(downloadProgress);

            // Create temp directory for download
            var tempDir = Path.Combine(Path.GetTempPath(), "PeldaTia_Updates");
            // Creating a directory that already exists does nothing, so repeated updates share the
            // folder.
            Directory.CreateDirectory(tempDir);
            
            // Build a timestamped file name for the installer
            string extension = OperatingSystem.IsMacCatalyst() ? "pkg" : "exe";
            // The timestamp to the second gives each download its own file name instead of
            // overwriting a locked earlier installer.
            var fileName = $"PeldaTia_Setup_{DateTime.Now:yyyyMMdd_HHmmss}.{extension}";
            filePath = Path.Combine(tempDir, fileName);

            // Create HTTP client with extended timeout for large downloads
            var httpClient = _httpClientFactory.CreateClient("Unauthenticated");
            // Ten minutes covers the whole transfer, because the default client timeout would cut
            // off large installers.
            httpClient.Timeout = TimeSpan.FromMinutes(10);

            // ResponseHeadersRead returns as soon as the headers arrive, so the body can be
            // streamed in chunks instead of buffered in memory.
            using var response = await httpClient.GetAsync(
                downloadUrl, 
                HttpCompletionOption.ResponseHeadersRead, 
                cancellationToken);

            response.EnsureSuccessStatusCode();

            // ContentLength is null when the server sends no length header, and the percentage
            // then stays 0 during the download.
            var totalBytes = response.Content.Headers.ContentLength;
            downloadProgress.TotalBytes = totalBytes;

            await using (var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var fileStream = new FileStream(
                filePath, 
                FileMode.Create, 
                FileAccess.Write, 
                FileShare.None, 
                BUFFER_SIZE, 
                true))
            {
                var buffer = new byte[BUFFER_SIZE];
                long totalBytesRead = 0;
                int bytesRead;
                // Starting at MinValue makes the first chunk always pass the 100 ms check, so a
                // report goes out right away.
                var lastProgressReport = DateTime.MinValue;

                while ((bytesRead = await contentStream.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                    totalBytesRead += bytesRead;

                    // Report progress at most once per 100ms to avoid UI spam
                    if ((DateTime.Now - lastProgressReport).TotalMilliseconds >= 100)
                    {
                        downloadProgress.BytesDownloaded = totalBytesRead;
                        // Integer percentage, for example 5,000,000 of 20,000,000 bytes gives
                        // 500,000,000 / 20,000,000 = 25.
                        downloadProgress.PercentComplete = totalBytes.HasValue && totalBytes.Value > 0
                            ? (int)((totalBytesRead * 100) / totalBytes.Value)
                            : 0;
                        
                        progress?.Report(downloadProgress);
                        lastProgressReport = DateTime.Now;
                    }
                }

                // Flushing inside the using block makes sure the installer's bytes are on disk
                // before the handle closes and the file is launched.
                await fileStream.FlushAsync(cancellationToken);
            }

            // Small delay to ensure file is fully written
            await Task.Delay(100, cancellationToken);

            // Report download complete
            downloadProgress.BytesDownloaded = totalBytes ?? new FileInfo(filePath).Length;
            // The final report is forced to 100 percent even when no length was known.
            // BytesDownloaded falls back to the size of the file on disk.
            downloadProgress.PercentComplete = 100;
            downloadProgress.State = DownloadState.Completed;
            downloadProgress.FilePath = filePath;
            progress?.Report(downloadProgress);

            // Try to launch installer with robust error handling
            try
            {
                // On success the app is already queued to quit, so true is returned even though
                // the installer runs separately.
                await LaunchInstallerAndExitAsync(filePath);
                return true;
            }
            catch (Exception installerEx)
            {
                Console.WriteLine("Failed to launch installer, falling back to browser: " + installerEx.Message);
                // The fallback overwrites the Completed state just reported with
                // FallbackToBrowser.
                return await FallbackToBrowserDownloadAsync(downloadUrl, downloadProgress, progress);
            }
        }
        catch (OperationCanceledException)
        {
            // A cancellation from the request, the stream reads or writes, or the delay ends here,
            // and it reports Cancelled without opening the browser.
            downloadProgress.State = DownloadState.Cancelled;
            downloadProgress.ErrorMessage = "Download was cancelled.";
            progress?.Report(downloadProgress);
            return false;
        }
        catch (HttpRequestException httpEx)
        {
            Console.WriteLine("HTTP error downloading update, falling back to browser: " + httpEx.Message);
            // Non-success status codes reach this handler through EnsureSuccessStatusCode.
            return await FallbackToBrowserDownloadAsync(downloadUrl, downloadProgress, progress);
        }
        catch (IOException ioEx)
        {
            Console.WriteLine("IO error downloading update, falling back to browser: " + ioEx.Message);
            return await FallbackToBrowserDownloadAsync(downloadUrl, downloadProgress, progress);
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error downloading update, falling back to browser: " + ex.Message);
            return await FallbackToBrowserDownloadAsync(downloadUrl, downloadProgress, progress);
        }
    }

    /// <summary>
    /// Fallback to browser download when in-app download/install fails
    /// </summary>
    private async Task<bool> FallbackToBrowserDownloadAsync(
        string downloadUrl,
        DownloadProgress downloadProgress,
        IProgress<DownloadProgress>? progress)
    {
        // The progress goes from FallbackToBrowser to Completed, or to Failed with a message if
        // the launcher throws.
        try
        {
            // Update progress to indicate fallback
            downloadProgress.State = DownloadState.FallbackToBrowser;
            downloadProgress.ErrorMessage = null;
            progress?.Report(downloadProgress);

            // Small delay to ensure UI updates
            await Task.Delay(500);

            // Open in browser
            await Launcher.OpenAsync(downloadUrl);

            // Mark as completed (browser handoff)
            downloadProgress.State = DownloadState.Completed;
            progress?.Report(downloadProgress);

            return true;
        }
        catch (Exception fallbackEx)
        {
            Console.WriteLine("Browser fallback also failed: " + fallbackEx.Message);
            
            // Last resort - mark as failed
            downloadProgress.State = DownloadState.Failed;
            downloadProgress.ErrorMessage = "Unable to download update. Please visit updates.example to download manually.";
            progress?.Report(downloadProgress);
            
            return false;
        }
    }

    /// <summary>
    /// Launch installer and close the application gracefully with robust error handling
    /// </summary>
    private async Task LaunchInstallerAndExitAsync(string installerPath)
    {
        // Small delay before launching installer to ensure file handle is released
        await Task.Delay(500);

        try
        {
            // Launch installer
            ProcessStartInfo startInfo;
            
            // On macOS the "open" command hands the quoted package path to the system installer.
            // On Windows the executable runs directly with the /SILENT argument.
            if (OperatingSystem.IsMacCatalyst())
            {
                // For macOS, use the system installer
                startInfo = new ProcessStartInfo
                {
                    FileName = "open",
                    Arguments = $"\"{installerPath}\"",
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
            }
            else if (OperatingSystem.IsWindows())
            {
                // For Windows
                startInfo = new ProcessStartInfo
                {
                    FileName = installerPath,
                    Arguments = "/SILENT",
                    UseShellExecute = true
                };
            }
            else
            {
                // Neither installer runs elsewhere (e.g. Linux): the caller falls back to the browser
                throw new PlatformNotSupportedException("The installer runs only on Windows or macOS.");
            }

            // Any start failure is rethrown below, which makes the caller switch to the browser
            // fallback.
            Process.Start(startInfo);

            // The quit is only queued on the main thread, so this method and its caller return
            // before the app closes.
            MainThread.BeginInvokeOnMainThread(() => 
            {
                Application.Current?.Quit();
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error launching installer: " + ex.Message);
            throw; // Re-throw to be caught by fallback handler
        }
    }

    /// <summary>
    /// Always false, because installation happens in the launched installer.
    /// </summary>
    public async Task<bool> InstallUpdateAsync()
    {
        // WinUI apps handle updates through the installer, not in-app
        return await Task.FromResult(false);
    }

    public string GetCurrentVersion()
    {
        return AppInfo.VersionString;
    }

    /// <summary>
    /// The value is stored synchronously and the method only returns a completed task.
    /// </summary>
    public async Task SetUpdateCheckEnabled(bool enabled)
    {
        Preferences.Set(UPDATE_CHECK_ENABLED_KEY, enabled);
        await Task.CompletedTask;
    }

    /// <summary>
    /// When the key was never set, the result is true.
    /// </summary>
    public async Task<bool> IsUpdateCheckEnabled()
    {
        // Default to enabled
        return await Task.FromResult(Preferences.Get(UPDATE_CHECK_ENABLED_KEY, true));
    }

    public Task SetDismissedVersion(string? version)
    {
        // Passing null or an empty string clears the dismissal, so a later check shows every
        // version again.
        if (string.IsNullOrEmpty(version))
        {
            Preferences.Remove(DISMISSED_VERSION_KEY);
        }
        else
        {
            Preferences.Set(DISMISSED_VERSION_KEY, version);
        }
        return Task.CompletedTask;
    }

    public Task<string?> GetDismissedVersion()
    {
        // An empty stored value and a missing key both become null.
        var version = Preferences.Get(DISMISSED_VERSION_KEY, string.Empty);
        return Task.FromResult<string?>(string.IsNullOrEmpty(version) ? null : version);
    }
}
