/*
 * Loads the agreement the server marks as required, tracks reading progress through script calls
 * and posts the acceptance. OnInitialized subscribes to culture changes so each one rerenders the
 * page, and Dispose removes that subscription. OnInitializedAsync then fetches the agreement and
 * the user's acceptance status. SubmitAgreement needs the box ticked and a loaded agreement id;
 * after a successful post it forces a token refresh and navigates to the root page.
 */
using System.Net.Http.Json;
using PeldaTia.Shared.Models.Agreement;
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.Localization;
using PeldaTia.UI.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace PeldaTia.Desktop.Components.Pages;

public partial class Agreement : ComponentBase, IDisposable
{
    [Inject] private ILocalizationService LocalizationService { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = null!;
    [Inject] private IApiUrlBuilder ApiUrlBuilder { get; set; } = null!;

    /// <summary>
    /// Each access asks the factory for a new client configured under the name "Authenticated".
    /// </summary>
    private HttpClient authenticatedClient =>
        HttpClientFactory.CreateClient("Authenticated");

    protected override void OnInitialized()
    {
        LocalizationService.OnCultureChanged += HandleCultureChanged;
    }

    protected override async Task OnInitializedAsync()
    {
        // A non-success status makes GetFromJsonAsync throw; a null body leaves every agreement
        // field unset.
        var response = await authenticatedClient.GetFromJsonAsync<AgreementDTO>(ApiUrlBuilder.AgreementRequired());
        if (response is not null)
        {
            Title = response.Title;
            EffectiveDate = response.EffectiveDate;
            AgreementId = response.AgreementId;
            DateAgreed = response.DateAgreed;
            HtmlContent = response.HtmlContent;
        }

        HasAcceptedRequiredAgreements = await AuthService.HasAcceptedRequiredAgreementsAsync();

        // Marshalled through InvokeAsync so the rerender runs on the renderer's context after the
        // awaited calls.
        await InvokeAsync(StateHasChanged);
    }

    private void HandleCultureChanged()
    {
        // Culture events can be raised outside the renderer's context, so the rerender goes
        // through InvokeAsync; the returned task is not awaited.
        InvokeAsync(StateHasChanged);
    }

    private async Task CheckScroll()
    {
        // Asks the script about the element with id agreementContent, then passes the percentage
        // on to the termProgress bar.
        var jsInfo = await JS.InvokeAsync<ScrollInfo>
            ("agreementScrollInfo","agreementContent");
        HasScrolledToBottom = jsInfo.bottom;
        await JS.InvokeVoidAsync
            ("updateProgressBar","termProgress",jsInfo.percent);
    }

    private async Task SubmitAgreement()
    {
        if (!IsChecked || isSubmitting) return;
        isSubmitting = true;

        try
        {
            // Posts with no body; the agreement id is carried in the URL.
            var result = await authenticatedClient.PostAsync(ApiUrlBuilder.AgreementAccept((int)AgreementId!), null);
            // On a failed status nothing changes and the user stays on the page to try again.
            if (result.IsSuccessStatusCode)
            {
                await AuthService.RefreshTokenAsync(forceRefresh: true);
                Nav.NavigateTo("/", forceLoad: false);
            }
        }
        finally
        {
            // Cleared even when the request throws, so another attempt is possible.
            isSubmitting = false;
        }
    }

    public void Dispose()
    {
        LocalizationService.OnCultureChanged -= HandleCultureChanged;
    }
}
