/*
 * Maps the authorized /viewresource route onto the shared ResourceViewer. The viewer's parameters
 * come from the query string: id, page, search and origin are matched by property name, and
 * versionId is passed on as ResourceVersionId. A missing query value leaves its property null.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;

namespace PeldaTia.Desktop.Components.Pages;

[Microsoft.AspNetCore.Authorization.Authorize]
[Microsoft.AspNetCore.Components.Route("/viewresource")]
public class ViewResource : Microsoft.AspNetCore.Components.ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenComponent<PeldaTia.UI.Shared.Components.ResourceViewer>(0);
        builder.AddComponentParameter(1, "Id", Id);
        builder.AddComponentParameter(2, "Page", Page);
        builder.AddComponentParameter(3, "Search", Search);
        builder.AddComponentParameter(4, "Origin", Origin);
        builder.AddComponentParameter(5, "ResourceVersionId", VersionId);
        builder.CloseComponent();
    }

    [Parameter]
    [SupplyParameterFromQuery]
    public int? Id { get; set; }
    [Parameter]
    [SupplyParameterFromQuery]
    public int? Page { get; set; }

    [Parameter]
    [SupplyParameterFromQuery]
    public string? Search { get; set; }

    [Parameter]
    [SupplyParameterFromQuery]
    public string? Origin { get; set; }

    [Parameter]
    [SupplyParameterFromQuery(Name = "versionId")]
    public int? VersionId { get; set; }

    /// <summary>
    /// Runs after each parameter update, including query-string changes on the same route, and asks
    /// for a render through the component's dispatcher.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await InvokeAsync(() => StateHasChanged());
    }
}
