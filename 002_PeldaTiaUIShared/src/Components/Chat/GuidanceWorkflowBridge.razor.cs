using PeldaTia.Shared.Models.Chat;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace PeldaTia.UI.Shared.Components.Chat;

public partial class GuidanceWorkflowBridge : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Parameter] public EventCallback<MessageDTO> OnSelected { get; set; }

    private DotNetObjectReference<GuidanceWorkflowBridge>? _dotNetRef;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
        {
            return;
        }

        try
        {
            _dotNetRef = DotNetObjectReference.Create(this);
            await JS.InvokeVoidAsync("chatRenderer.guidanceWorkflow.init", _dotNetRef);
        }
        catch
        {
            // The guidance workflow renderer is an enhancement; the chat
            // keeps working without it.
        }
    }

    /// <summary>
    /// Called from the client when the user submits a guidance workflow
    /// response. <paramref name="answersJson"/> carries the key/value
    /// answers, if any.
    /// </summary>
    [JSInvokable]
    public async Task SendWorkflowMessage(string text, string? answersJson)
    {
        // Blank submissions are dropped rather than sent as empty user messages.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        Dictionary<string, string>? answers = null;
        if (!string.IsNullOrWhiteSpace(answersJson))
        {
            try
            {
                // Answers must be a flat JSON object of string to string. Any other shape throws
                // and is treated as no answers.
                answers = JsonSerializer.Deserialize<Dictionary<string, string>>(answersJson);
            }
            catch
            {
                // A malformed answers blob shouldn't block the message.
                answers = null;
            }
        }

        // The text is trimmed and sent with the user role, so the message counts as typed by the
        // learner.
        var message = new MessageDTO(MessageRole.User, text.Trim()) { WorkflowAnswers = answers };
        await OnSelected.InvokeAsync(message);
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            await JS.InvokeVoidAsync("chatRenderer.guidanceWorkflow.dispose");
        }
        catch
        {
            // No-op during teardown when the JS interop is unavailable.
        }
        _dotNetRef?.Dispose();
    }
}
