using PeldaTia.Shared.Models.Chat;
using PeldaTia.UI.Shared.Components.Chat;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace PeldaTia.UI.Shared.Services;

/// <summary>
/// Holds the conversation state that must survive navigating between pages. The loaded thread,
/// the live streaming response, and the finished messages all outlive the chat page being left
/// and returned to, so an in-flight response keeps rendering and finalizes even when no page is
/// mounted when it completes. The message list is one mutable List, mutated in place rather
/// than reassigned.
/// </summary>
public sealed class ChatSession : IDisposable
{
    public enum SendFailure
    {
        Network,
        Server,
    }

    public List<MessageDTO> Messages { get; } = [];

    public int? ThreadId { get; private set; }

    public MessageDTO? InProgressMessage { get; private set; }
    public List<ProgressChipStrip.ProgressPhase>? InProgressPhases { get; private set; }

    /// <summary>
    /// Sending is defined purely by an in-progress message existing, so clearing InProgressMessage
    /// is what ends a send.
    /// </summary>
    public bool IsSending => InProgressMessage is not null;

    public FailedSendInfo? FailedSend { get; private set; }

    public event Action? Changed;
    public event Action<int?>? StreamCompleted;
    public event Action? MessageLimitReached;

    private readonly IJSRuntime _js;
    private readonly DataTransferService _dataTransfer;
    private readonly ILogger<ChatSession> _logger;
    private DotNetObjectReference<ChatSession>? _dotNetRef;
    /// <summary>
    /// Guid.Empty marks that no stream is current; each BeginSend issues a fresh id so callbacks
    /// from older streams can be told apart and ignored.
    /// </summary>
    private Guid _streamId = Guid.Empty;

    public ChatSession(IJSRuntime js, DataTransferService dataTransfer, ILogger<ChatSession> logger)
    {
        _js = js;
        _dataTransfer = dataTransfer;
        _logger = logger;

        // DataTransferService is given this same list instance, and it is handed over again after
        // each change so both sides keep referring to one list.
        _dataTransfer.Messages = Messages;
        _dataTransfer.OnStateReset += HandleStateReset;
    }

    /// <summary>
    /// True only when the session holds the requested thread and has something to show, either
    /// finished messages or a live send.
    /// </summary>
    public bool HasConversation(int? threadId)
        => ThreadId == threadId && (Messages.Count > 0 || IsSending);

    /// <summary>
    /// Replaces the displayed conversation. The list instance is kept stable (mutated in
    /// place) so anything bound to Messages keeps seeing the current conversation.
    /// </summary>
    public void LoadConversation(int? threadId, IEnumerable<MessageDTO> messages)
    {
        // Streaming listeners are told the stream ended before its state is dropped; otherwise
        // they would keep waiting for a stream that was discarded.
        if (IsSending)
        {
            _dataTransfer.RaiseChatStreamEnded();
        }
        DiscardStream();
        FailedSend = null;

        Messages.Clear();
        Messages.AddRange(messages);
        ThreadId = threadId;
        _dataTransfer.Messages = Messages;

        Changed?.Invoke();
    }

    public void Clear()
    {
        LoadConversation(null, []);
    }

    /// <summary>
    /// Dismisses the failure notice.
    /// </summary>
    public void ClearFailedSend()
    {
        if (FailedSend is null)
        {
            return;
        }
        FailedSend = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// Returns the pending failure and clears it in one step, raising Changed only if there was
    /// one.
    /// </summary>
    public FailedSendInfo? TakeFailedSend()
    {
        var failedSend = FailedSend;
        ClearFailedSend();
        return failedSend;
    }

    public void CancelCurrentResponse()
    {
        if (InProgressMessage is not null)
        {
            // A cancel is an intentional action, not an error — keep whatever arrived so far
            // rather than discarding it the way a network/server failure does.
            Messages.Add(InProgressMessage);
        }
        DiscardStream();
        _dataTransfer.RaiseChatStreamEnded();
        Changed?.Invoke();
    }

    /// <summary>
    /// Must run before StreamAsync, which captures the _streamId set here; the empty agent message
    /// is what the streamed chunks are appended to.
    /// </summary>
    public void BeginSend(MessageDTO userMessage)
    {
        Messages.Add(userMessage);
        InProgressMessage = new MessageDTO(MessageRole.Assistant, "");
        InProgressPhases = [];
        _streamId = Guid.NewGuid();
        ChatMessageItem.NotifyChanged(InProgressMessage);
        _dataTransfer.RaiseChatStreamStarted();
        Changed?.Invoke();
    }

    public async Task StreamAsync(MessageDTO userMessage, string url, string payload, int? threadId, string? accessToken)
    {
        // The id is captured before awaiting, because a newer BeginSend or a cancel can replace
        // _streamId while this call is still running.
        var streamId = _streamId;
        _dotNetRef ??= DotNetObjectReference.Create(this);

        try
        {
            await _js.InvokeVoidAsync("streamSSE", url, payload, threadId, accessToken, _dotNetRef, streamId.ToString());
        }
        catch (JSException ex)
        {
            _logger.LogWarning(ex, "Chat stream failed before completing.");
            EndIncompleteStream(streamId, userMessage, SendFailure.Network);
            return;
        }

        // Returning normally without OnStreamComplete having finished this stream is treated as a
        // server-side failure; if it did finish, the cleanup below exits early.
        EndIncompleteStream(streamId, userMessage, SendFailure.Server);
    }

    private void EndIncompleteStream(Guid streamId, MessageDTO userMessage, SendFailure reason)
    {
        if (_streamId != streamId || InProgressMessage is null)
        {
            // Either a newer stream has taken over since this one began, or OnStreamComplete
            // already finished this one cleanly. Either way, there's nothing left to clean up.
            return;
        }

        // With no text received, the user's message is taken back out so it can be offered for
        // resending; partial text is kept as an agent message.
        if (string.IsNullOrEmpty(InProgressMessage.Text))
        {
            Messages.Remove(userMessage);
        }
        else
        {
            Messages.Add(InProgressMessage);
        }

        DiscardStream();
        _dataTransfer.RaiseChatStreamEnded();
        FailedSend = new FailedSendInfo(userMessage, reason);
        Changed?.Invoke();
    }

    [JSInvokable]
    public Task OnStreamUpdate(string json, string streamId)
    {
        // Ignore anything arriving from a stream that's no longer this session's current one.
        if (streamId != _streamId.ToString() || InProgressMessage is null)
        {
            return Task.CompletedTask;
        }
        var message = System.Text.Json.JsonSerializer.Deserialize<MessageDTO>(json);
        if (message is null)
        {
            return Task.CompletedTask;
        }
        switch (message.Type)
        {
            case MessageType.TextChunk:
                InProgressMessage.Text += message.Text;
                ChatMessageItem.NotifyChanged(InProgressMessage);
                break;

            // A metadata event with a positive MessageId only tags the in-progress message; other
            // metadata is examined as progress or finalText JSON.
            case MessageType.Metadata when message.MessageId is > 0:
                InProgressMessage.MessageId = message.MessageId;
                break;

            case MessageType.Metadata:
                if (message.Text is not null)
                {
                    if (TryHandleProgressEvent(message.Text))
                    {
                        Changed?.Invoke();
                    }
                    else
                    {
                        // Anything that isn't a recognized progress event may be a `finalText`
                        // event carrying the rewritten answer.
                        TryHandleFinalText(message.Text);
                    }
                }
                break;

            // Any other message type is added straight to the permanent list while streaming
            // continues.
            default:
                Messages.Add(message);
                _dataTransfer.Messages = Messages;
                Changed?.Invoke();
                break;
        }
        return Task.CompletedTask;
    }

    [JSInvokable]
    public async Task OnStreamComplete(int threadId, int? remainingMessages, string streamId)
    {
        if (streamId != _streamId.ToString() || InProgressMessage is null)
        {
            return;
        }

        // Attach whatever progress phases arrived for this response to the message they
        // belong to before it's moved into the permanent list.
        if (InProgressPhases is { Count: > 0 })
        {
            // Phases are copied into storable form as phase name plus raw payload JSON, since the
            // live JsonElements are not kept with the message.
            InProgressMessage.ProgressPhases = InProgressPhases
                .Select(p => new MessageProgressPhase
                {
                    Phase = p.Phase,
                    PayloadJson = p.Payload?.GetRawText()
                })
                .ToList();
        }

        Messages.Add(InProgressMessage);
        ThreadId = threadId;
        _dataTransfer.ThreadId = threadId;
        _dataTransfer.RemainingMessages = remainingMessages;
        DiscardStream();

        _dataTransfer.RaiseChatStreamEnded();
        Changed?.Invoke();

        // Listeners see the completed state, because Changed and the cleanup run before this.
        StreamCompleted?.Invoke(remainingMessages);

        // Must happen after Messages.Add above so the finished response is persisted.
        await _dataTransfer.SaveToStorage();
    }

    [JSInvokable]
    public async Task OnMessageLimit(string streamId)
    {
        // The limit is recorded even when the streamId is stale, because the limit applies to the
        // account, not to one stream.
        _dataTransfer.RemainingMessages = 0;
        if (streamId == _streamId.ToString() && InProgressMessage is not null)
        {
            // The message limit is a clean stop rather than a failure: there's nothing to keep,
            // but the in-progress state must be cleared so IsSending doesn't stay true.
            InProgressMessage = null;
            InProgressPhases = null;
            _dataTransfer.RaiseChatStreamEnded();
            Changed?.Invoke();
        }

        MessageLimitReached?.Invoke();

        await _dataTransfer.SaveToStorage();
    }

    /// <summary>
    /// Phase events are not displayable history, so they're attached to the message being
    /// accumulated into here and never hit Messages/SaveToStorage.
    /// </summary>
    private bool TryHandleProgressEvent(string metadataJson)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(metadataJson);
            if (!doc.RootElement.TryGetProperty("type", out var typeProp)
                || typeProp.ValueKind != System.Text.Json.JsonValueKind.String
                || typeProp.GetString() != "progress")
            {
                return false;
            }

            if (!doc.RootElement.TryGetProperty("phase", out var phaseProp)
                || phaseProp.ValueKind != System.Text.Json.JsonValueKind.String)
            {
                // A progress event without a string phase is still treated as handled, so it is
                // not tried again as finalText.
                return true;
            }

            var phase = phaseProp.GetString() ?? "";
            System.Text.Json.JsonElement? payload = null;
            if (doc.RootElement.TryGetProperty("payload", out var payloadProp)
                && payloadProp.ValueKind != System.Text.Json.JsonValueKind.Null
                && payloadProp.ValueKind != System.Text.Json.JsonValueKind.Undefined)
            {
                // Clone so the value outlives this document's disposal below.
                payload = System.Text.Json.JsonDocument.Parse(payloadProp.GetRawText()).RootElement.Clone();
            }

            InProgressPhases ??= [];
            InProgressPhases.Add(new ProgressChipStrip.ProgressPhase(phase, payload));
            return true;
        }
        catch
        {
            // Malformed JSON is reported as not a progress event, and TryHandleFinalText then gets
            // the same text, where it fails the same way.
            return false;
        }
    }

    /// <summary>
    /// A `finalText` event means the response's already-streamed text is replaced wholesale
    /// by the text the event carries. Replaced in-place rather than appended after the draft.
    /// </summary>
    private bool TryHandleFinalText(string metadataJson)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(metadataJson);
            if (!doc.RootElement.TryGetProperty("type", out var typeProp)
                || typeProp.ValueKind != System.Text.Json.JsonValueKind.String
                || typeProp.GetString() != "finalText")
            {
                return false;
            }

            if (InProgressMessage is null)
            {
                return true;
            }

            if (doc.RootElement.TryGetProperty("text", out var textProp)
                && textProp.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                var finalText = textProp.GetString();
                // Empty replacement text is ignored so an empty finalText event cannot wipe out an
                // answer that was already streamed.
                if (!string.IsNullOrEmpty(finalText))
                {
                    InProgressMessage.Text = finalText;
                    // The message is mutated in place, so its rendering has to be told
                    // explicitly that the text changed.
                    ChatMessageItem.NotifyChanged(InProgressMessage);
                }
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    private void DiscardStream()
    {
        InProgressMessage = null;
        InProgressPhases = null;
        // Resetting the id makes callbacks still in flight from the dropped stream fail their id
        // check.
        _streamId = Guid.Empty;
    }

    private void HandleStateReset()
    {
        if (IsSending)
        {
            _dataTransfer.RaiseChatStreamEnded();
        }
        DiscardStream();
        FailedSend = null;
        Messages.Clear();
        ThreadId = null;
        _dataTransfer.Messages = Messages;
        Changed?.Invoke();
    }

    public void Dispose()
    {
        // The session is unsubscribed from OnStateReset first, so a reset fired after disposal
        // cannot touch this instance, and the JS callback reference is released.
        _dataTransfer.OnStateReset -= HandleStateReset;
        _dotNetRef?.Dispose();
    }

    /// <summary>
    /// A send that started but never produced a finished response, kept so a page can offer
    /// to ask again.
    /// </summary>
    public sealed record FailedSendInfo(MessageDTO Message, SendFailure Reason);
}
