using PeldaTia.Shared.Models.Chat;
using Microsoft.AspNetCore.Components;

namespace PeldaTia.UI.Shared.Components.Chat;

/// <summary>
/// One chat bubble. The streaming answer is one MessageDTO whose text grows in place, so the
/// session calls <see cref="NotifyChanged"/> and only the bubble showing that instance re-renders.
/// </summary>
public partial class ChatMessageItem : ComponentBase, IDisposable
{
    private static event Action<MessageDTO>? Changed;

    [Parameter, EditorRequired] public MessageDTO Message { get; set; } = default!;

    /// <summary>True while the answer is still streaming in.</summary>
    [Parameter] public bool IsStreaming { get; set; }

    /// <summary>
    /// Re-renders every bubble that shows this message instance.
    /// </summary>
    public static void NotifyChanged(MessageDTO message) => Changed?.Invoke(message);

    protected override void OnInitialized()
    {
        Changed += HandleChanged;
    }

    private void HandleChanged(MessageDTO message)
    {
        // Bubbles of other messages, and of other windows, ignore the change.
        if (ReferenceEquals(message, Message))
        {
            InvokeAsync(StateHasChanged);
        }
    }

    public void Dispose()
    {
        Changed -= HandleChanged;
    }
}
