namespace PeldaTia.UI.Shared.Services;

/// <summary>
/// A platform audio recorder used instead of the browser's when <see cref="IsAvailable"/> is true.
/// </summary>
public interface INativeAudioRecorder
{
    bool IsAvailable { get; }

    Task StartAsync();

    Task<NativeRecordingResult?> StopAsync();

    Task CancelAsync();
}
