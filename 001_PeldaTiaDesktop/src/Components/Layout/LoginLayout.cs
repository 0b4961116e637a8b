using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace PeldaTia.Desktop.Components.Layout;

/// <summary>
/// Purpose:
/// - Represents the minimal layout used for unauthenticated pages such as login or registration.
/// - Provides a clean, chrome-free presentation of the main content only.
/// </summary>
public class LoginLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so the renderer can match frames between renders.
        // Each CloseElement closes the most recently opened element, innermost first.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page");
        builder.OpenElement(2, "main");
        builder.OpenElement(3, "article");
        builder.AddContent(4, Body);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
