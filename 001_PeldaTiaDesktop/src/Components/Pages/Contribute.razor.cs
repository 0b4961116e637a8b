/*
 * Renders the /contribute page for authorized users by setting a fixed page title and placing the
 * shared ContributeHub component, with no parameters, inside a container div; it has no state or
 * lifecycle logic of its own.
 */
using PeldaTia.UI.Shared.Components.Community;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace PeldaTia.Desktop.Components.Pages;

[Authorize]
[Route("/contribute")]
public class Contribute : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", new RenderFragment(titleBuilder =>
            titleBuilder.AddContent(2, "Contribute - BELDATIX Link")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "container my-2");
        builder.OpenComponent<ContributeHub>(6);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
