/*
 * Code-behind holding the two optional parameters a parent can set on this spinner.
 */
using Microsoft.AspNetCore.Components;

namespace PeldaTia.UI.Shared.Components;

public partial class LoadingSpinner
{
    [Parameter]
    public string? Message { get; set; }

    [Parameter]
    public bool? AbsolutePositioning { get; set; }
}
