namespace PeldaTia.Shared.Services;

/// <summary>
/// Steps of an update download reported through <see cref="DownloadProgress"/>.
/// </summary>
public enum DownloadState
{
    Preparing,
    Downloading,
    Completed,
    Failed,
    Cancelled,
    FallbackToBrowser,
    OpeningBrowser,
    Launching
}
