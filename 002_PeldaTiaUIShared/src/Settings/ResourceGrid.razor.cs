using PeldaTia.Shared.Models.Resources;
using PeldaTia.UI.Shared.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace PeldaTia.UI.Shared.Settings;

/// <summary>
/// The resources as cover cards. A click hands the resource's id, title and cover address to the
/// page, which decides what an open needs; without access the cards show a lock.
/// </summary>
public partial class ResourceGrid : ComponentBase
{
    [Parameter] public bool IsLoading { get; set; }

    [Parameter] public bool HasActiveSubscription { get; set; }

    [Parameter] public List<ResourceDTO> Resources { get; set; } = [];

    [Parameter] public EventCallback<(int id, string title, string coverImageUrl)> OnResourceClicked { get; set; }

    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;
}
