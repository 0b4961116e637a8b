namespace PeldaTia.Shared.Services;

/// <summary>
/// Service for checking and managing application updates
/// </summary>
public interface IUpdateService
{
    /// <summary>
    /// Check if a newer version is available
    /// </summary>
    /// <returns>Update information if available, null if up to date</returns>
    Task<UpdateCheckResult> CheckForUpdatesAsync();

    /// <summary>
    /// Download the update package (non-blocking)
    /// </summary>
    /// <param name="downloadUrl">URL to download from</param>
    /// <returns>True if download started successfully</returns>
    Task<bool> DownloadUpdateAsync(string downloadUrl);

    /// <summary>
    /// Download the update package with progress tracking and cancellation support
    /// </summary>
    /// <param name="downloadUrl">URL to download from</param>
    /// <param name="progress">Progress reporting (optional)</param>
    /// <param name="cancellationToken">Cancellation token for aborting download</param>
    /// <returns>True if download completed successfully</returns>
    Task<bool> DownloadUpdateWithProgressAsync(string downloadUrl, IProgress<DownloadProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Install the downloaded update (platform-specific)
    /// </summary>
    /// <returns>True if installation completed successfully</returns>
    Task<bool> InstallUpdateAsync();

    /// <summary>
    /// Whether the current platform can download and install updates in-app.
    /// </summary>
    bool SupportsInAppDownload { get; }

    /// <summary>
    /// Get current application version
    /// </summary>
    /// <returns>Current version string</returns>
    string GetCurrentVersion();

    /// <summary>
    /// Enable or disable automatic update checks
    /// </summary>
    /// <param name="enabled">Whether to enable automatic checks</param>
    Task SetUpdateCheckEnabled(bool enabled);

    /// <summary>
    /// Check if automatic updates are enabled
    /// </summary>
    /// <returns>True if automatic checks are enabled</returns>
    Task<bool> IsUpdateCheckEnabled();

    /// <summary>
    /// Store the version that was dismissed by the user
    /// </summary>
    /// <param name="version">Version that was dismissed</param>
    Task SetDismissedVersion(string version);

    /// <summary>
    /// Get the version that was previously dismissed by the user
    /// </summary>
    /// <returns>Dismissed version or null if none</returns>
    Task<string?> GetDismissedVersion();
}
