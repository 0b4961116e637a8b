namespace PeldaTia.Desktop.Components.Pages;

[Microsoft.AspNetCore.Components.Route("/sleep2026/enter")]
public class Sleep2026Enter : Microsoft.AspNetCore.Components.ComponentBase
{
    /// <summary>
    /// Same title as the event page, but hosts the contest entry component, and carries no
    /// authorization attribute.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddContent(2, "SLEEP 2026 - BELDATIX Link");
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\r\n\r\n");
        __builder.OpenComponent<PeldaTia.UI.Shared.Components.InAppEvents.Sleep2026.Sleep2026ContestEntry>(4);
        __builder.CloseComponent();
    }
}
