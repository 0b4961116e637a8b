/*
 * Renders a floating button and an off-canvas panel that holds the Chat component, fed with the
 * shared message collection. It re-renders when the culture changes, so the localized title and
 * alt text follow the new language.
 */
using PeldaTia.UI.Shared.Localization;
using PeldaTia.UI.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace PeldaTia.UI.Shared.Components.Chat;

/// <summary>
/// Floating launcher button plus an off-canvas panel that hosts the chat. Opening and closing are
/// handled by the beldatixChat JS helper through the panel's id.
/// </summary>
public class ChatBubble : ComponentBase, IDisposable
{
    private const string CssScope = "b-8cjkmag86x";

    private const string CanvasHeaderMarkup =
        "<div class=\"offcanvas-header\" b-8cjkmag86x><button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"offcanvas\" aria-label=\"Close\" b-8cjkmag86x>" +
        "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"16\" height=\"16\" fill=\"currentColor\" viewBox=\"0 0 16 16\" b-8cjkmag86x>" +
        "<path d=\"M.293.293a1 1 0 0 1 1.414 0L8 6.586 14.293.293a1 1 0 1 1 1.414 1.414L9.414 8l6.293 6.293a1 1 0 0 1-1.414 1.414L8 9.414l-6.293 6.293a1 1 0 0 1-1.414-1.414L6.586 8 .293 1.707a1 1 0 0 1 0-1.414z\" b-8cjkmag86x></path>" +
        "</svg></button></div>\n";

    [Inject]
    private ILocalizationService LocalizationService { get; set; } = default!;
    [Inject]
    private IStringLocalizer<SharedResource> Loc { get; set; } = null!;
    [Inject]
    private DataTransferService DataTransfer { get; set; } = null!;
    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "chat-bubble-btn btn btn-primary rounded-circle shadow");
        // The toggle goes through JavaScript with the selector "#chatCanvas", which must match the
        // panel id set below.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleChat));
        builder.AddAttribute(3, "title", Loc["Chat_ChatWithPeldaTia"].Value);
        builder.AddAttribute(4, "id", "chatBubbleButton");
        builder.AddAttribute(5, CssScope);
        builder.OpenElement(6, "img");
        builder.AddAttribute(7, "src", "_content/PeldaTia.UI.Shared/img/logo512.webp");
        builder.AddAttribute(8, "alt", Loc["Chat_PeldaTia"].Value);
        // With pointer events off on the image, clicks land on the button itself.
        builder.AddAttribute(9, "style", "pointer-events: none;");
        builder.AddAttribute(10, CssScope);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(11, "\n");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "offcanvas offcanvas-end");
        builder.AddAttribute(14, "tabindex", "-1");
        // ToggleChat, ShowChat and HideChat all find the panel by this id.
        builder.AddAttribute(15, "id", "chatCanvas");
        builder.AddAttribute(16, CssScope);
        // The header's close button uses Bootstrap's data-bs-dismiss attribute, so closing does
        // not go through C#.
        builder.AddMarkupContent(17, CanvasHeaderMarkup);
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "offcanvas-body p-0");
        builder.AddAttribute(20, CssScope);
        builder.OpenComponent<Chat>(21);
        // Chat receives the Messages value held by DataTransferService, and its survey is switched
        // off inside this panel.
        builder.AddComponentParameter(22, "Messages", DataTransfer.Messages);
        builder.AddComponentParameter(23, "ShowSurvey", false);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }
    
    protected override void OnInitialized()
    {
        // Paired with the unsubscribe in Dispose, so the service stops calling back into a removed
        // component.
        LocalizationService.OnCultureChanged += HandleCultureChanged;
    }

    private void HandleCultureChanged()
    {
        // The event may be raised off the render context, so the re-render is marshalled with
        // InvokeAsync and its task is discarded.
        _ = InvokeAsync(StateHasChanged);
    }
    
    private async Task ToggleChat()
    {
        await JS.InvokeVoidAsync("beldatixChat.toggle", "#chatCanvas");
    }
    
    private async Task ShowChat()
    {
        await JS.InvokeVoidAsync("beldatixChat.show", "#chatCanvas");
    }
    
    private async Task HideChat()
    {
        await JS.InvokeVoidAsync("beldatixChat.hide", "#chatCanvas");
    }

    public void Dispose()
    {
        LocalizationService.OnCultureChanged -= HandleCultureChanged;
    }
}
