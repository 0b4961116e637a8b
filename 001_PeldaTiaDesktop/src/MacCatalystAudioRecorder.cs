/*
 * Records microphone audio on Mac Catalyst into a temporary WAV file and hands it back as bytes.
 * Callers request permission first, then start, then stop. Start creates a fresh file path and an
 * AVAudioRecorder, which the two fields hold between calls; stop reads the file, deletes it and
 * clears both fields. Recording failures are logged and swallowed: start completes normally either
 * way, and stop reports failure as NativeRecordingResult.Empty.
 */
using System.Diagnostics;
using PeldaTia.UI.Shared.Services;
using AudioToolbox;
using AVFoundation;
using Foundation;

namespace PeldaTia.Desktop;

/// <summary>
/// Mac Catalyst implementation of native audio recording using AVAudioRecorder.
/// </summary>
public class MacCatalystAudioRecorder : INativeAudioRecorder
{
    /// <summary>
    /// Live recorder between start and stop; stop disposes it and sets it to null, so a second stop
    /// returns Empty.
    /// </summary>
    private AVAudioRecorder? _recorder;
    /// <summary>
    /// Temp file the recorder writes to; CleanupFile deletes it and resets this to null.
    /// </summary>
    private string? _filePath;

    /// <inheritdoc />
    public bool IsAvailable => true; // Mac Catalyst always has audio recording available with permission

    /// <inheritdoc />
    public async Task<bool> RequestPermissionAsync()
    {
        // Only the NotDetermined state prompts the user; Denied or Restricted return false without
        // a prompt.
        var status = AVCaptureDevice.GetAuthorizationStatus(AVAuthorizationMediaType.Audio);

        if (status == AVAuthorizationStatus.NotDetermined)
        {
            // Turns the callback-based access request into an awaitable task whose result is the
            // user's choice.
            var tcs = new TaskCompletionSource<bool>();
            AVCaptureDevice.RequestAccessForMediaType(AVAuthorizationMediaType.Audio, granted =>
            {
                tcs.SetResult(granted);
            });
            return await tcs.Task;
        }

        return status == AVAuthorizationStatus.Authorized;
    }

    /// <inheritdoc />
    public Task StartRecordingAsync()
    {
        try
        {
            // A GUID in the name gives each recording its own file in the shared temp folder.
            _filePath = Path.Combine(Path.GetTempPath(), $"recording_{Guid.NewGuid()}.wav");

            var url = NSUrl.FromFilename(_filePath);

            // Mono 16-bit little-endian integer PCM at 44.1 kHz, the sample layout of a plain WAV
            // file, matching the audio/wav type that stop returns.
            var settings = new AudioSettings
            {
                SampleRate = 44100.0f,
                Format = AudioFormatType.LinearPCM,
                NumberChannels = 1,
                LinearPcmBitDepth = 16,
                LinearPcmIsBigEndian = false,
                LinearPcmIsFloat = false,
                LinearPcmIsNonInterleaved = false
            };

            _recorder = AVAudioRecorder.Create(url, settings, out var error);

            // On a creation error the temp path is dropped and start still completes without
            // throwing, so the caller sees no failure from this call.
            if (error != null)
            {
                Debug.WriteLine($"[MacCatalyst Recorder] Failed to create recorder: {error.LocalizedDescription}");
                CleanupFile();
                return Task.CompletedTask;
            }

            _recorder?.PrepareToRecord();
            _recorder?.Record();

            Debug.WriteLine("[MacCatalyst Recorder] Recording started");
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[MacCatalyst Recorder] Failed to start recording: {ex.Message}");
            CleanupFile();
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task<NativeRecordingResult> StopRecordingAsync()
    {
        try
        {
            // Covers a recorder that was never created as well as one that is no longer recording.
            if (_recorder?.Recording != true)
            {
                Debug.WriteLine("[MacCatalyst Recorder] Not currently recording");
                return NativeRecordingResult.Empty;
            }

            // Stopping finishes writing the file before its bytes are read below.
            _recorder.Stop();
            _recorder.Dispose();
            _recorder = null;

            Debug.WriteLine("[MacCatalyst Recorder] Recording stopped");

            if (_filePath != null && File.Exists(_filePath))
            {
                var audioBytes = await File.ReadAllBytesAsync(_filePath);

                Debug.WriteLine($"[MacCatalyst Recorder] Read {audioBytes.Length} bytes from file");

                // The file is deleted once its bytes are in memory, so nothing is left in the temp
                // folder even when the result turns out empty.
                CleanupFile();

                if (audioBytes.Length > 0)
                {
                    // Return as WAV format - iOS records as LinearPCM which is WAV compatible
                    return new NativeRecordingResult(audioBytes, "audio/wav", ".wav");
                }
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[MacCatalyst Recorder] Failed to stop recording: {ex.Message}");
            CleanupFile();
        }

        // Reached when there is no path, the file is missing or empty, or an exception was caught.
        return NativeRecordingResult.Empty;
    }

    /// <summary>
    /// Best-effort delete: a failed delete is only logged, and the path is cleared either way.
    /// </summary>
    private void CleanupFile()
    {
        if (_filePath != null && File.Exists(_filePath))
        {
            try
            {
                File.Delete(_filePath);
                Debug.WriteLine("[MacCatalyst Recorder] Deleted recording file");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[MacCatalyst Recorder] Failed to delete file: {ex.Message}");
            }
        }
        _filePath = null;
    }
}
