using PeldaTia.UI.Shared.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace PeldaTia.UI.Shared.Components.Chat;

/// <summary>
/// A line under the chat inviting feedback, linking to the contribution page.
/// </summary>
public partial class SurveyPrompt : ComponentBase
{
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;
}
