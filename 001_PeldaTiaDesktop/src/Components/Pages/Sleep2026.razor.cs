/*
 * Serves the /sleep2026 route, which requires authorization. It sets a fixed page title through
 * PageTitle and renders the shared Sleep2026Page component with no parameters, so all visible
 * content and behavior come from that component.
 */
namespace PeldaTia.Desktop.Components.Pages;

[Microsoft.AspNetCore.Authorization.Authorize]
[Microsoft.AspNetCore.Components.Route("/sleep2026")]
public class Sleep2026 : Microsoft.AspNetCore.Components.ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((titleBuilder) => {
            titleBuilder.AddContent(2, "SLEEP 2026 - BELDATIX Link");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");
        builder.OpenComponent<PeldaTia.UI.Shared.Components.InAppEvents.Sleep2026.Sleep2026Page>(4);
        builder.CloseComponent();
    }
}
