using PeldaTia.Shared.Models.Chat;
using PeldaTia.UI.Shared.Localization;
using PeldaTia.UI.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Localization;

namespace PeldaTia.UI.Shared.Components.Chat;

/// <summary>
/// The question box under the conversation. The parent tells it when a send is under way; while
/// one is, the send button becomes a stop button that cancels the answer and keeps its text.
/// </summary>
public partial class ChatInput : ComponentBase
{
    [Parameter] public EventCallback<MessageDTO> OnSend { get; set; }

    [Parameter] public EventCallback OnSettingsOpenRequest { get; set; }

    [Inject] private ChatSession Session { get; set; } = default!;

    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;

    [Inject] private IImageUploadService ImageUpload { get; set; } = default!;

    [Inject] private DataTransferService DataTransfer { get; set; } = default!;

    private ElementReference inputRef;
    private string messageText = string.Empty;
    private bool isSending;
    private readonly List<string> imageUrls = [];
    private string? uploadError;
    private AudioRecordingOverlay? recordingOverlay;
    private bool isRecording;

    /// <summary>
    /// The text in the box; set by the parent to put back a message stored before a sign-in.
    /// </summary>
    public string MessageText
    {
        get => messageText;
        set
        {
            messageText = value ?? string.Empty;
            InvokeAsync(StateHasChanged);
        }
    }

    public void SetSending(bool sending)
    {
        isSending = sending;
        InvokeAsync(StateHasChanged);
    }

    public void Clear() => MessageText = string.Empty;

    public async Task FocusAsync()
    {
        try { await inputRef.FocusAsync(); }
        catch { }
    }

    private async Task SendAsync()
    {
        // An empty question, or one typed while an answer streams, is not sent.
        if (isSending || string.IsNullOrWhiteSpace(messageText))
        {
            return;
        }

        var message = new MessageDTO(MessageRole.User, messageText.Trim(), [.. imageUrls]);
        messageText = string.Empty;
        imageUrls.Clear();
        await OnSend.InvokeAsync(message);
    }

    /// <summary>
    /// Uploads the picked images one by one; the service checks type and size, and the first refusal
    /// shows under the box. Uploaded images go with the next message.
    /// </summary>
    private async Task AttachImagesAsync(InputFileChangeEventArgs e)
    {
        uploadError = null;
        foreach (var file in e.GetMultipleFiles(e.FileCount))
        {
            var result = await ImageUpload.UploadImageAsync(file.OpenReadStream(long.MaxValue), file.Name, file.ContentType);
            if (result.Success)
            {
                imageUrls.Add(result.ImageUrl);
                if (result.NewBadges?.Count > 0)
                {
                    DataTransfer.EnqueueBadgeNotifications(result.NewBadges);
                }
            }
            else
            {
                uploadError ??= result.ErrorMessage;
            }
        }
    }

    /// <summary>The overlay records once visible; its text is added to the box.</summary>
    private async Task StartRecordingAsync()
    {
        isRecording = true;
        await recordingOverlay!.StartRecordingAsync();
    }

    private void AddTranscription(string text)
    {
        isRecording = false;
        messageText = $"{messageText} {text}".Trim();
    }
}
