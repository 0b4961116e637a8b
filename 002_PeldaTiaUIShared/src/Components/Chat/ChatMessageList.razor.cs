using PeldaTia.Shared.Models.Chat;
using Microsoft.AspNetCore.Components;

namespace PeldaTia.UI.Shared.Components.Chat;

/// <summary>
/// The conversation: finished messages, then the answer still streaming with its progress chips.
/// With neither, the caller's empty-state content shows instead.
/// </summary>
public partial class ChatMessageList : ComponentBase
{
    [Parameter] public List<MessageDTO> Messages { get; set; } = [];

    [Parameter] public MessageDTO? InProgressMessage { get; set; }

    [Parameter] public List<ProgressChipStrip.ProgressPhase>? InProgressPhases { get; set; }

    [Parameter] public RenderFragment? NoMessagesContent { get; set; }
}
