namespace PeldaTia.UI.Shared.Services
{
    /// <summary>
    /// Audio captured by an INativeAudioRecorder.
    /// </summary>
    public class NativeRecordingResult
    {
        public byte[] AudioData { get; set; } = [];
        public string MimeType { get; set; } = "audio/mp4";
        public string FileName { get; set; } = "recording.m4a";
    }

    /// <summary>
    /// Default no-op implementation of INativeAudioRecorder.
    /// Used where no native recorder is available, e.g. in the browser.
    /// Matches the pattern established in NullCredentialPickerService.
    /// </summary>
    public class DefaultNativeAudioRecorder : INativeAudioRecorder
    {
        /// <summary>
        /// Callers should check IsAvailable; StopAsync always yields null here.
        /// </summary>
        public bool IsAvailable => false;
        public Task StartAsync() => Task.CompletedTask;
        public Task<NativeRecordingResult?> StopAsync() => Task.FromResult<NativeRecordingResult?>(null);
        public Task CancelAsync() => Task.CompletedTask;
    }
}
