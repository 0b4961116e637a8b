/*
 * Renders a styled link whose click asks the injected external-link service to open access
 * management, with its text taken from the shared localizer. The component subscribes to the
 * localization service's culture-change event when initialized and unsubscribes when disposed,
 * re-rendering on each change so the link text follows the current culture. Exceptions from the
 * link service are caught and written to the console rather than reaching the renderer.
 */
using PeldaTia.UI.Shared.Localization;
using PeldaTia.UI.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using System;
using System.Threading.Tasks;

namespace PeldaTia.UI.Shared.Components
{
    public class AccessLink : ComponentBase, IDisposable
    {
        [Inject]
        private ILocalizationService LocalizationService { get; set; }

        [Inject]
        private IStringLocalizer<SharedResource> Loc { get; set; }

        [Inject]
        private IExternalLinkService ExternalLink { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The style block is emitted as raw markup on each render, next to the anchor, so the
            // lnk-manage class is defined wherever the component appears.
            builder.AddMarkupContent(0, "<style>\r\n    .lnk-manage {\r\n        color: #137cc5;\r\n        text-decoration: underline;\r\n    }\r\n</style>\r\n");
            builder.OpenElement(1, "a");
            // The anchor has no href, so navigation happens only through this click handler.
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenManageAccess));
            builder.AddAttribute(3, "class", "lnk-manage");
            builder.AddAttribute(4, "target", "_blank");
            builder.AddContent(5, Loc["Access_ManageAtBELDATIX"].Value);
            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            LocalizationService.OnCultureChanged += HandleCultureChanged;
        }

        private void HandleCultureChanged()
        {
            // The event may be raised outside the renderer's synchronization context, so
            // StateHasChanged is marshalled through InvokeAsync.
            InvokeAsync(StateHasChanged);
        }

        public void Dispose()
        {
            // Removing the handler stops the localization service from holding and re-rendering a
            // disposed component.
            LocalizationService.OnCultureChanged -= HandleCultureChanged;
        }

        private async Task OpenManageAccess()
        {
            try
            {
                await ExternalLink.OpenManageAccessAsync();
            }
            catch (Exception ex)
            {
                // Log error (optional)
                Console.WriteLine("Error: " + ex.Message);
            }
        }
    }
}
