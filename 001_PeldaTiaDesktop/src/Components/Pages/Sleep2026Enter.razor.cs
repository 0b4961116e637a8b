/*
 * Serves the /sleep2026/enter route, which, unlike /sleep2026, carries no Authorize attribute. It
 * sets the same fixed page title and renders the shared Sleep2026ContestEntry component with no
 * parameters.
 */
namespace PeldaTia.Desktop.Components.Pages;

[Microsoft.AspNetCore.Components.Route("/sleep2026/enter")]
public class Sleep2026Enter : Microsoft.AspNetCore.Components.ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((titleBuilder) => {
            titleBuilder.AddContent(2, "SLEEP 2026 - BELDATIX Link");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");
        builder.OpenComponent<PeldaTia.UI.Shared.Components.InAppEvents.Sleep2026.Sleep2026ContestEntry>(4);
        builder.CloseComponent();
    }
}
