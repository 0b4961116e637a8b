/*
 * Shows a modal that records speech and turns it into text for the parent component. The parent
 * sets IsVisible and then calls StartRecordingAsync, which picks either the injected native
 * recorder or a JavaScript recorder. That choice, kept in useNativeRecording and
 * audioRecorderModule, decides which recorder the Done and Cancel buttons talk to later. Done
 * stops the recorder, passes the audio bytes to the transcription service and raises
 * OnTranscriptionComplete with the text, or else switches the modal to an error view. A one-second
 * timer re-renders the view so the elapsed time advances, and Done, Cancel and disposal stop it.
 */
using PeldaTia.UI.Shared.Localization;
using PeldaTia.UI.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace PeldaTia.UI.Shared.Components.Chat;

public class AudioRecordingOverlay : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Added as a bare attribute to every element built here, and the same token is written into
    /// the markup strings below, so scoped style rules keyed on it match both.
    /// </summary>
    private const string CssScope = "b-3tg2cotzhg";

    private const string WarningIconSvg =
        "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" fill=\"currentColor\" viewBox=\"0 0 16 16\" b-3tg2cotzhg><path d=\"M8.982 1.566a1.13 1.13 0 0 0-1.96 0L.165 13.233c-.457.778.091 1.767.98 1.767h13.713c.889 0 1.438-.99.98-1.767zM8 5c.535 0 .954.462.9.995l-.35 3.507a.552.552 0 0 1-1.1 0L7.1 5.995A.905.905 0 0 1 8 5m.002 6a1 1 0 1 1 0 2 1 1 0 0 1 0-2\" b-3tg2cotzhg></path></svg>\n";

    /// <summary>
    /// Static markup shown in place of the canvas when the native recorder is used, since no canvas
    /// reference is needed on that path.
    /// </summary>
    private const string NativePulseMarkup =
        "<div class=\"recording-visualization native-recording-pulse\" b-3tg2cotzhg>" +
        "<div class=\"pulse-bar\" b-3tg2cotzhg></div>\n" +
        "<div class=\"pulse-bar\" b-3tg2cotzhg></div>\n" +
        "<div class=\"pulse-bar\" b-3tg2cotzhg></div>\n" +
        "<div class=\"pulse-bar\" b-3tg2cotzhg></div>\n" +
        "<div class=\"pulse-bar\" b-3tg2cotzhg></div></div>";

    /// <summary>
    /// Only gates rendering: false renders nothing, but it does not stop a running recorder or the
    /// timer.
    /// </summary>
    [Parameter]
    public bool IsVisible { get; set; }
    
    /// <summary>
    /// Raised with the text only when the service reports success; isTranscribing stays true
    /// afterwards, so hiding the overlay is left to the parent through IsVisible.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnTranscriptionComplete { get; set; }
    
    /// <summary>
    /// Raised after the recorder has been asked to cancel, even if that call threw; both the Cancel
    /// button and the error view's OK button lead here.
    /// </summary>
    [Parameter]
    public EventCallback OnCancelled { get; set; }
    
    [Inject]
    private IStringLocalizer<SharedResource> Loc { get; set; } = null!;
    
    [Inject]
    private ILogger<AudioRecordingOverlay> Logger { get; set; } = null!;
    
    [Inject]
    private DataTransferService DataTransfer { get; set; } = null!;

    [Inject]
    private INativeAudioRecorder NativeRecorder { get; set; } = null!;

    [Inject]
    private IAudioTranscriptionService TranscriptionService { get; set; } = null!;

    [Inject]
    private IJSRuntime JS { get; set; } = null!;
    
    /// <summary>
    /// Captured only when the canvas renders on the browser path, and then passed to the JavaScript
    /// startRecording call.
    /// </summary>
    private ElementReference visualizationCanvas;
    /// <summary>
    /// Non-null means the ES module path is in use; null after a failed import means Done and
    /// Cancel fall back to the global audioRecorderInterop functions.
    /// </summary>
    private IJSObjectReference? audioRecorderModule;
    private bool isTranscribing = false;
    /// <summary>
    /// Fixed once at the start of each session, so that rendering, Done and Cancel all use the same
    /// recorder.
    /// </summary>
    private bool useNativeRecording = false;
    /// <summary>
    /// When set, this wins over both other views in BuildRenderTree; only StartRecordingAsync
    /// clears it.
    /// </summary>
    private string? errorMessage = null;
    
    /// <summary>
    /// Local time taken when a session starts; FormatElapsedTime subtracts it on each render.
    /// </summary>
    private DateTime recordingStartTime;
    /// <summary>
    /// Its Elapsed event fires on a thread-pool thread, so the handler goes through InvokeAsync to
    /// re-render on the renderer's context.
    /// </summary>
    private System.Timers.Timer? elapsedTimer;

    /// <summary>
    /// Views are chosen in priority order: error, then transcribing, then recording.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!IsVisible)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "recording-overlay");
        builder.AddAttribute(2, CssScope);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "recording-modal");
        builder.AddAttribute(5, CssScope);

        if (!string.IsNullOrEmpty(errorMessage))
        {
            // Each branch gets its own region, so the helper methods can number their frames from
            // zero without clashing with the sequence numbers used here.
            builder.OpenRegion(6);
            RenderError(builder);
            builder.CloseRegion();
        }
        else if (isTranscribing)
        {
            builder.OpenRegion(7);
            RenderTranscribing(builder);
            builder.CloseRegion();
        }
        else
        {
            builder.OpenRegion(8);
            RenderRecording(builder);
            builder.CloseRegion();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderError(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "recording-error");
        builder.AddAttribute(2, CssScope);
        builder.AddMarkupContent(3, WarningIconSvg);
        builder.OpenElement(4, "p");
        builder.AddAttribute(5, CssScope);
        builder.AddContent(6, errorMessage);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(7, "\n");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "recording-actions");
        builder.AddAttribute(10, CssScope);
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "class", "recording-btn recording-btn-cancel");
        // The OK button reuses HandleCancel, so dismissing an error also cancels the recorder and
        // raises OnCancelled.
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleCancel));
        builder.AddAttribute(15, CssScope);
        builder.AddContent(16, Loc["Common_OK"].Value);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderTranscribing(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "recording-status");
        builder.AddAttribute(2, CssScope);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "spinner-border text-primary");
        builder.AddAttribute(5, "role", "status");
        builder.AddAttribute(6, CssScope);
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "visually-hidden");
        builder.AddAttribute(9, CssScope);
        // The same localized text appears twice: as hidden text inside the spinner for screen
        // readers, and as the visible caption below.
        builder.AddContent(10, Loc["Chat_Transcribing"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(11, "\n");

        builder.OpenElement(12, "p");
        builder.AddAttribute(13, CssScope);
        builder.AddContent(14, Loc["Chat_Transcribing"].Value);
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderRecording(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "recording-status");
        builder.AddAttribute(2, CssScope);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "recording-indicator");
        builder.AddAttribute(5, CssScope);
        builder.AddMarkupContent(6, "<span class=\"recording-dot\" b-3tg2cotzhg></span>\n");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "recording-label");
        builder.AddAttribute(9, CssScope);
        builder.AddContent(10, Loc["Chat_Recording"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(11, "\n");

        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "recording-timer");
        builder.AddAttribute(14, CssScope);
        // The time is computed only at render, so it advances only because the one-second timer
        // forces a re-render.
        builder.AddContent(15, FormatElapsedTime());
        builder.CloseElement();

        builder.CloseElement();

        // The JS path needs a canvas element whose reference it receives in startRecording; the
        // native path gets the static pulse markup instead.
        if (useNativeRecording)
        {
            builder.AddMarkupContent(16, NativePulseMarkup);
        }
        else
        {
            builder.OpenElement(17, "canvas");
            builder.AddAttribute(18, "class", "recording-visualization");
            builder.AddAttribute(19, CssScope);
            builder.AddElementReferenceCapture(20, reference => visualizationCanvas = reference);
            builder.CloseElement();
        }

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "recording-actions");
        builder.AddAttribute(23, CssScope);

        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "type", "button");
        builder.AddAttribute(26, "class", "recording-btn recording-btn-cancel");
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleCancel));
        builder.AddAttribute(28, CssScope);
        builder.AddContent(29, Loc["Common_Cancel"].Value);
        builder.CloseElement();

        builder.AddMarkupContent(30, "\n");

        builder.OpenElement(31, "button");
        builder.AddAttribute(32, "type", "button");
        builder.AddAttribute(33, "class", "recording-btn recording-btn-done");
        // HandleDone keeps the modal open and switches it to the transcribing or error view rather
        // than closing it.
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleDone));
        builder.AddAttribute(35, CssScope);
        builder.AddContent(36, Loc["Chat_Done"].Value);
        builder.CloseElement();

        builder.CloseElement();
    }
    
    /// <summary>
    /// Clears the previous session's error and transcribing flags, renders the recording view, then
    /// starts the recorder and the timer. A failure to start is shown inside the overlay instead of
    /// being thrown to the caller.
    /// </summary>
    public async Task StartRecordingAsync()
    {
        errorMessage = null;
        isTranscribing = false;
        
        // Check if native recording is available (Android/iOS)
        useNativeRecording = NativeRecorder.IsAvailable;
        
        // Set recording start time and make overlay visible FIRST before starting recording
        recordingStartTime = DateTime.Now;
        // useNativeRecording must already be set for this render, so that the view contains a
        // canvas only when the JS path will need one.
        await InvokeAsync(StateHasChanged);
        
        // Small delay to ensure DOM is updated and canvas is rendered (only needed for browser recording)
        await Task.Delay(50);
        
        try
        {
            if (useNativeRecording)
            {
                // Use native Android/iOS recording
                await NativeRecorder.StartAsync();
            }
            else
            {
                // Use JavaScript recording (browser/desktop)
                try
                {
                    // Try to load ES module for Blazor Hybrid. It is loaded once and reused by
                    // later sessions, and released in DisposeAsync.
                    audioRecorderModule ??= await JS.InvokeAsync<IJSObjectReference>(
                        "import", 
                        $"/_content/PeldaTia.UI.Shared/js/audioRecorder.js?v=3");
                    
                    // If the import or this call throws, the catch below drops the module and
                    // retries through the global function; an exception from that retry reaches
                    // the outer handlers.
                    await audioRecorderModule.InvokeVoidAsync("startRecording", visualizationCanvas);
                }
                catch
                {
                    // Fallback: use global function if available
                    if (audioRecorderModule != null)
                        await audioRecorderModule.DisposeAsync();
                    audioRecorderModule = null;
                    // This path leaves audioRecorderModule null, which later tells Done and Cancel
                    // to use the global functions too.
                    await JS.InvokeVoidAsync("audioRecorderInterop.startRecording", visualizationCanvas);
                }
            }
            
            // Start elapsed timer, stopping one a previous session left running
            StopTimer();
            // Created only after the recorder has started, so a failed start leaves no timer
            // running.
            elapsedTimer = new System.Timers.Timer(1000);
            elapsedTimer.Elapsed += (s, e) => InvokeAsync(StateHasChanged);
            elapsedTimer.Start();
        }
        catch (Microsoft.JSInterop.JSException jsEx) when (jsEx.Message.Contains("PERMISSION_DENIED"))
        {
            Logger.LogError(jsEx, "Microphone permission denied");
            errorMessage = Loc["Chat_MicPermissionDenied"];
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to start recording");
            errorMessage = Loc["Chat_RecordingFailed"];
            await InvokeAsync(StateHasChanged);
        }
    }
    
    /// <summary>
    /// Stops the timer, shows the spinner, then stops whichever recorder the session used and sends
    /// the audio for transcription. Each failure clears isTranscribing and sets errorMessage, so
    /// the error view replaces the spinner.
    /// </summary>
    private async Task HandleDone()
    {
        StopTimer();
        
        // Switch to transcribing state
        isTranscribing = true;
        await InvokeAsync(StateHasChanged);
        
        try
        {
            if (useNativeRecording)
            {
                // Stop native recording and get the audio bytes directly
                var nativeResult = await NativeRecorder.StopAsync();
                
                // A null result or zero bytes counts as a failed recording, and the service is not
                // called.
                if (nativeResult == null || nativeResult.AudioData.Length == 0)
                {
                    errorMessage = Loc["Chat_RecordingFailed"];
                    isTranscribing = false;
                    await InvokeAsync(StateHasChanged);
                    return;
                }

                // Send native audio bytes directly to backend (no base64 round-trip)
                var transcription = await TranscriptionService.TranscribeAudioAsync(
                    nativeResult.AudioData, 
                    nativeResult.FileName, 
                    nativeResult.MimeType);
                
                if (transcription.Success)
                {
                    // A null NewBadges gives a null count, and null > 0 is false, so notifications
                    // are queued only for a non-empty list.
                    if (transcription.NewBadges?.Count > 0)
                    {
                        DataTransfer.EnqueueBadgeNotifications(transcription.NewBadges);
                    }
                    await OnTranscriptionComplete.InvokeAsync(transcription.Text);
                }
                else
                {
                    // The service's own message is preferred; the localized text is used only when
                    // it is null.
                    errorMessage = transcription.ErrorMessage ?? Loc["Chat_TranscriptionFailed"];
                    isTranscribing = false;
                    await InvokeAsync(StateHasChanged);
                }
            }
            else
            {
                // Stop JavaScript recording
                AudioRecordingResult? recordingResult;
                
                if (audioRecorderModule != null)
                {
                    // Reads the result from the same path that started the recording, so a module
                    // session is never stopped through the global function.
                    recordingResult = await audioRecorderModule.InvokeAsync<AudioRecordingResult?>("stopRecording");
                }
                else
                {
                    recordingResult = await JS.InvokeAsync<AudioRecordingResult?>("audioRecorderInterop.stopRecording");
                }
                
                // An empty base64 string is treated the same as a missing result.
                if (recordingResult == null || string.IsNullOrEmpty(recordingResult.Base64Data))
                {
                    errorMessage = Loc["Chat_RecordingFailed"];
                    isTranscribing = false;
                    await InvokeAsync(StateHasChanged);
                    return;
                }
                
                // Convert base64 to byte array
                var audioBytes = Convert.FromBase64String(recordingResult.Base64Data);
                
                // Get appropriate file extension based on MIME type
                var fileExtension = GetFileExtension(recordingResult.MimeType);
                // For example, "audio/webm;codecs=opus" yields "recording.webm".
                var fileName = "recording" + fileExtension;
                
                // Send to backend for transcription
                var transcription = await TranscriptionService.TranscribeAudioAsync(
                    audioBytes, 
                    fileName, 
                    recordingResult.MimeType);
                
                if (transcription.Success)
                {
                    if (transcription.NewBadges?.Count > 0)
                    {
                        DataTransfer.EnqueueBadgeNotifications(transcription.NewBadges);
                    }
                    // Send transcribed text back to parent
                    await OnTranscriptionComplete.InvokeAsync(transcription.Text);
                }
                else
                {
                    errorMessage = transcription.ErrorMessage ?? Loc["Chat_TranscriptionFailed"];
                    isTranscribing = false;
                    await InvokeAsync(StateHasChanged);
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions from stopping, decoding and the service all end here with the same
            // transcription-failed message.
            Logger.LogError(ex, "Error during transcription");
            errorMessage = Loc["Chat_TranscriptionFailed"];
            isTranscribing = false;
            await InvokeAsync(StateHasChanged);
        }
    }
    
    /// <summary>
    /// Stops the timer and asks the session's recorder to discard its audio. Errors are logged and
    /// swallowed, so the parent is still told the overlay was cancelled.
    /// </summary>
    private async Task HandleCancel()
    {
        StopTimer();
        
        try
        {
            if (useNativeRecording)
            {
                // Cancel native recording
                await NativeRecorder.CancelAsync();
            }
            else if (audioRecorderModule != null)
            {
                await audioRecorderModule.InvokeVoidAsync("cancelRecording");
            }
            else
            {
                await JS.InvokeVoidAsync("audioRecorderInterop.cancelRecording");
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error cancelling recording");
        }
        
        await OnCancelled.InvokeAsync();
    }
    
    /// <summary>
    /// Safe to call repeatedly; Done, Cancel, a restart and DisposeAsync all call it, and the field
    /// is cleared so the timer is disposed only once.
    /// </summary>
    private void StopTimer()
    {
        if (elapsedTimer != null)
        {
            elapsedTimer.Stop();
            elapsedTimer.Dispose();
            elapsedTimer = null;
        }
    }
    
    /// <summary>
    /// Stops the timer and releases the imported module; any exception other than
    /// JSDisconnectedException propagates. The recorder itself is not cancelled here.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        StopTimer();
        if (audioRecorderModule != null)
        {
            try
            {
                await audioRecorderModule.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
                // The web view is already gone, and the module with it.
            }
        }
    }

    /// <summary>
    /// Minutes come from TotalMinutes, so they do not wrap at one hour: 125 seconds gives "02:05",
    /// and 75 minutes gives "75:00".
    /// </summary>
    private string FormatElapsedTime()
    {
        var elapsed = DateTime.Now - recordingStartTime;
        return $"{(int)elapsed.TotalMinutes:D2}:{elapsed.Seconds:D2}";
    }

    /// <summary>
    /// Lowercases the MIME type, drops any parameters after ';' and trims it before matching. For
    /// example, "Audio/MP4; codecs=mp4a" becomes "audio/mp4" and then ".m4a", and null is treated
    /// like an empty string and yields ".webm".
    /// </summary>
    private static string GetFileExtension(string mimeType)
    {
        var normalizedMimeType = (mimeType ?? "").ToLowerInvariant().Split(';')[0].Trim();
        // Exact types are tried first. The guard then maps any other type that mentions mp4, aac
        // or m4a to ".m4a", so "video/mp4" gives ".m4a", and anything else falls back to ".webm".
        return normalizedMimeType switch
        {
            "audio/webm" => ".webm",
            "audio/mp4" => ".m4a",      // Mobile browsers may report mp4
            "audio/mpeg" => ".mp3",     // MP3 recording
            "audio/mp3" => ".mp3",
            "audio/ogg" => ".ogg",      // OGG recording
            "audio/wav" => ".wav",      // WAV recording
            "audio/x-wav" => ".wav",    // Alternative WAV MIME type
            "audio/flac" => ".flac",    // FLAC recording
            "audio/aac" => ".m4a",      // AAC typically in M4A container
            "audio/x-m4a" => ".m4a",    // Alternative M4A MIME type
            _ when normalizedMimeType.Contains("mp4") || normalizedMimeType.Contains("aac") || normalizedMimeType.Contains("m4a") => ".m4a",
            _ => ".webm"
        };
    }
    
    /// <summary>
    /// Shape of the object returned by either JS stopRecording function; the interop deserializer
    /// fills it by property name.
    /// </summary>
    private class AudioRecordingResult
    {
        public string Base64Data { get; set; } = string.Empty;
        public string MimeType { get; set; } = string.Empty;
        public long Size { get; set; }
    }
}
