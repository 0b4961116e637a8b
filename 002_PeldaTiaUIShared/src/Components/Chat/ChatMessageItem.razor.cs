using System.Net.Http.Json;
using System.Text.Json;
using PeldaTia.Shared.Helpers;
using PeldaTia.Shared.Models.Chat;
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.Services;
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

    [Inject] private ChatSession Session { get; set; } = default!;
    [Inject] private AuthService Auth { get; set; } = default!;
    [Inject] private IApiUrlBuilder ApiUrlBuilder { get; set; } = default!;
    [Inject] private IHttpClientFactory HttpClientFactory { get; set; } = default!;

    private string? shownText;
    private ChatRefinementActions? refinementActions;
    private int? actionsLoadedFor;

    /// <summary>The text in view: the answer, or the answer mode chosen under it.</summary>
    private string ShownText => shownText ?? Message.Text;

    /// <summary>A finished text holding study cards shows as the deck.</summary>
    private bool ShowsStudyCards => !IsStreaming && StudyCardParser.Parse(ShownText).Count > 0;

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

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // A saved answer offers the refinements the server computes for it, fetched once.
        if (refinementActions is null || Message.MessageId is not int id || id == actionsLoadedFor)
        {
            return;
        }
        actionsLoadedFor = id;
        try
        {
            var actions = await HttpClientFactory.CreateClient("Authenticated")
                .GetFromJsonAsync<List<RefinementAction>>($"{ApiUrlBuilder.ChatRefine()}?messageId={id}");
            if (actions is { Count: > 0 })
            {
                refinementActions.SetActions(actions);
            }
        }
        catch (Exception)
        {
            // Refinements are an extra: without them the answer stands as it is.
        }
    }

    /// <summary>
    /// The chosen refinement streams in as the conversation's next answer, as a sent question does.
    /// </summary>
    private async Task RefineAsync(RefinementAction action)
    {
        var request = new MessageDTO(MessageRole.User, action.Label);
        Session.BeginSend(request);
        var payload = JsonSerializer.Serialize(new RefinementActionRequest { MessageId = Message.MessageId!.Value, ActionType = action.Type });
        await Session.StreamAsync(request, HttpClientFactory.CreateClient("Authenticated").BaseAddress + ApiUrlBuilder.ChatRefine(),
            payload, Session.ThreadId, await Auth.TryGetAccessTokenAsync());
    }

    public void Dispose()
    {
        Changed -= HandleChanged;
    }
}
