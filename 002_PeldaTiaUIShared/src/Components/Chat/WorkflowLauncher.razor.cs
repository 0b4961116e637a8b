using System.Net.Http.Json;
using PeldaTia.Shared.Models.Chat;
using PeldaTia.Shared.Models.Workflows;
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace PeldaTia.UI.Shared.Components.Chat;

/// <summary>
/// Lists the guided workflows the server offers. Choosing one sends its title as the user's
/// message, with the workflow's key in the answers so the server starts that workflow; its
/// questions then come back in the answer (see GuidanceWorkflowBridge).
/// </summary>
public partial class WorkflowLauncher : ComponentBase
{
    [Parameter] public EventCallback<MessageDTO> OnSelected { get; set; }

    [Parameter] public bool IsSending { get; set; }

    [Inject] private IApiUrlBuilder ApiUrlBuilder { get; set; } = default!;
    [Inject] private IHttpClientFactory HttpClientFactory { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;
    [Inject] private ILogger<WorkflowLauncher> Logger { get; set; } = default!;

    private bool isOpen;
    private List<WorkflowSummaryDTO>? workflows;

    private async Task ToggleAsync()
    {
        isOpen = !isOpen;
        // The list is fetched once, the first time it opens.
        if (!isOpen || workflows is not null)
        {
            return;
        }

        try
        {
            workflows = await HttpClientFactory.CreateClient("Authenticated")
                .GetFromJsonAsync<List<WorkflowSummaryDTO>>(ApiUrlBuilder.BuildEndpoint("workflows")) ?? [];
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to load guided workflows.");
            workflows = [];
        }
    }

    private async Task SelectAsync(WorkflowSummaryDTO workflow)
    {
        isOpen = false;
        var message = new MessageDTO(MessageRole.User, workflow.Title)
        {
            WorkflowAnswers = new() { ["workflow"] = workflow.Key }
        };
        await OnSelected.InvokeAsync(message);
    }
}
