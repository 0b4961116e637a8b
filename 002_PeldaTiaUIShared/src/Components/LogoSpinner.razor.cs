/*
 * Code-behind exposing one optional message parameter that a parent can pass to this spinner.
 */
using Microsoft.AspNetCore.Components;

namespace PeldaTia.UI.Shared.Components;

public partial class LogoSpinner
{
    [Parameter]
    public string? Message { get; set; }
}
