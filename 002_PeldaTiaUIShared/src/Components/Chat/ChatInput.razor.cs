using PeldaTia.Shared.Models.Chat;
using PeldaTia.UI.Shared.Localization;
using PeldaTia.UI.Shared.Services;
using Microsoft.AspNetCore.Components;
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

    private ElementReference inputRef;
    private string messageText = string.Empty;
    private bool isSending;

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

        var message = new MessageDTO(MessageRole.User, messageText.Trim());
        messageText = string.Empty;
        await OnSend.InvokeAsync(message);
    }
}
