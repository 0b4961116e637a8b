/*
 * Serves the root route as the chat screen, passing the message list held by DataTransferService
 * to the Chat component with the survey hidden. During initialization it first asks the
 * subscription validator for a redirect target. Only when none is returned does it check whether
 * the required agreements were accepted, and either outcome can move the user to another page.
 */
using PeldaTia.UI.Shared.Localization;
using PeldaTia.UI.Shared.Services;
using PeldaTia.Shared.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace PeldaTia.Desktop.Components.Pages;

[Authorize]
[Route("/")]
public class Home : ComponentBase
{
    [Inject]
    private PeldaTia.Desktop.Services.SubscriptionValidationService SubscriptionValidationService { get; set; } = null!;

    [Inject]
    private NavigationManager Nav { get; set; } = null!;

    [Inject]
    private AuthService AuthService { get; set; } = null!;

    [Inject]
    private DataTransferService DataTransfer { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", new RenderFragment(titleBuilder =>
            titleBuilder.AddContent(2, "BELDATIX Link")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n");

        builder.OpenComponent<PeldaTia.UI.Shared.Components.Chat.Chat>(4);
        // Messages come from the shared DataTransferService rather than from this component's own
        // state.
        builder.AddComponentParameter(5, "Messages", DataTransfer.Messages);
        builder.AddComponentParameter(6, "ShowSurvey", false);
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // A null or empty result means the subscription status requires no redirect.
        var redirectUrl = await SubscriptionValidationService.ValidateSubscriptionStatusAsync();
        // A start with stored tokens opens here without passing the route guard, so the agreement is checked here too.
        if (string.IsNullOrEmpty(redirectUrl) && !await AuthService.HasAcceptedRequiredAgreementsAsync())
        {
            // Relative URL, resolved against the app's base URI by NavigationManager.
            redirectUrl = "agreement";
        }
        if (!string.IsNullOrEmpty(redirectUrl))
        {
            // Client-side navigation that adds a history entry; the chat can already have rendered
            // while the awaits above were pending.
            Nav.NavigateTo(redirectUrl, forceLoad: false, replace: false);
        }
    }
}
