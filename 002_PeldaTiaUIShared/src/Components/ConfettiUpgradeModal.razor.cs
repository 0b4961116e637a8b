/*
 * Shows a one-time congratulation modal with confetti after a purchase, once the user is
 * authenticated. Initialization copies a purchased=1 query flag into sessionStorage under
 * purchasedModal, so the marker survives until an authenticated load reads and removes it. That
 * load sets showBanner, which makes the modal markup render, and pendingShowModal, which
 * OnAfterRenderAsync consumes once to trigger the confetti interop after the markup exists and
 * then strip the query string. Close hides the modal through its Bootstrap instance, and culture
 * changes trigger a re-render until disposal.
 */
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.Localization;
using PeldaTia.UI.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using System;
using System.Linq;
using System.Threading.Tasks;
using static System.Runtime.InteropServices.JavaScript.JSType;

namespace PeldaTia.UI.Shared.Components
{
    public class ConfettiUpgradeModal : ComponentBase, IDisposable
    {
        private bool showBanner = false;
        /// <summary>
        /// Cleared before the interop call, so only the first render after it is set shows the
        /// modal.
        /// </summary>
        private bool pendingShowModal = false;
        private bool hasPurchasedParam = false;

        [Inject]
        private ILocalizationService LocalizationService { get; set; }

        [Inject]
        private IStringLocalizer<SharedResource> Loc { get; set; }

        [Inject]
        private AuthService AuthService { get; set; }

        [Inject]
        private NavigationManager Nav { get; set; }

        [Inject]
        private IJSRuntime JS { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (showBanner)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "modal fade");
                builder.AddAttribute(2, "id", "upgradeCongratsModal");
                builder.AddAttribute(3, "tabindex", "-1");
                builder.AddAttribute(4, "aria-labelledby", "upgradeCongratsLabel");
                builder.AddAttribute(5, "aria-hidden", "true");
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "modal-dialog modal-dialog-centered");
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "modal-content text-center p-4");
                builder.OpenElement(10, "h5");
                builder.AddAttribute(11, "class", "modal-title mb-3 fw-bold");
                builder.AddAttribute(12, "id", "upgradeCongratsLabel");
                builder.AddAttribute(13, "style", "font-size: 22px;");
                builder.AddContent(14, Loc["Confetti_Title"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(15, "\r\n                ");
                builder.OpenElement(16, "p");
                builder.AddContent(17, Loc["Confetti_Message"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(18, "\r\n                ");
                builder.OpenElement(19, "button");
                builder.AddAttribute(20, "type", "button");
                builder.AddAttribute(21, "class", "btn btn-primary mt-3");
                builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
                builder.AddContent(23, Loc["Confetti_Continue"].Value);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        protected override void OnInitialized()
        {
            LocalizationService.OnCultureChanged += HandleCultureChanged;
        }

        private void HandleCultureChanged()
        {
            InvokeAsync(StateHasChanged);
        }

        protected override async Task OnInitializedAsync()
        {
            var uri = new Uri(Nav.Uri);
            // This is a substring test on the raw query, so both "?purchased=1" and
            // "?a=2&purchased=1" match.
            hasPurchasedParam = uri.Query.Contains("purchased=1");

            if (hasPurchasedParam)
            {
                // Storing the flag lets a visit made before sign-in keep the marker, so a later
                // authenticated load in the same browser session shows the modal without the query
                // parameter.
                await JS.InvokeVoidAsync("sessionStorage.setItem", "purchasedModal", "1");
            }

            var isAuthenticated = await AuthService.IsAuthenticatedAsync();

            if (isAuthenticated)
            {
                var postUpgrade = await JS.InvokeAsync<string>("sessionStorage.getItem", "purchasedModal");

                // Either source is enough, and the stored key is removed at once so each marker
                // produces the modal only once.
                if (postUpgrade == "1" || hasPurchasedParam)
                {
                    showBanner = true;
                    pendingShowModal = true;
                    await JS.InvokeVoidAsync("sessionStorage.removeItem", "purchasedModal");
                }
            }
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (pendingShowModal)
            {
                pendingShowModal = false;
                // This runs after render because the selector targets the element BuildRenderTree
                // emits only while showBanner is true.
                await JS.InvokeVoidAsync("confettiInterop.triggerAndShow", "#upgradeCongratsModal");

                if (hasPurchasedParam)
                {
                    // Remove query param without reloading
                    var currentUrl = Nav.Uri;
                    var cleanUrl = currentUrl.Split('?')[0];
                    // replace: true overwrites the history entry so Back does not return to the
                    // flagged URL, and forceLoad: false keeps the navigation client-side.
                    Nav.NavigateTo(cleanUrl, replace: true, forceLoad: false); } } }

        
        private async Task Close()
        {
            // Uses the Bootstrap instance the interop script created for the same selector as in
            // OnAfterRenderAsync. The reference is released when the method ends.
            await using var modal = await JS.InvokeAsync<IJSObjectReference>("bootstrap.Modal.getInstance", "#upgradeCongratsModal");
            // This only hides the dialog; showBanner stays true, so the markup remains rendered
            // but hidden.
            await modal.InvokeVoidAsync("hide");
        }

        public void Dispose()
        {
            LocalizationService.OnCultureChanged -= HandleCultureChanged;
        }
    }
}
