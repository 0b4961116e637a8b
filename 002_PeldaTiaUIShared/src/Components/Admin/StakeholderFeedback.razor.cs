/*
 * Posts a chosen topic and trimmed free-text feedback through an authenticated HTTP client,
 * tracking busy, success and error state so the form can render each stage.
 */
using PeldaTia.Shared.Models.Community;
using PeldaTia.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System.Net.Http.Json;

namespace PeldaTia.UI.Shared.Components.Admin
{
    /// <summary>
    /// "Tell us what you think" form for the stakeholder preview page.
    /// Collects a topic and free-text feedback from preview testers and
    /// posts it to the community stakeholder feedback endpoint.
    /// </summary>
    public partial class StakeholderFeedback
    {
        [Inject] private NavigationManager Nav { get; set; }
        [Inject] private IApiUrlBuilder ApiUrlBuilder { get; set; }
        [Inject] private IHttpClientFactory HttpClientFactory { get; set; }

        /// <summary>
        /// This default must match the value Reset restores, or a reset form would show a different
        /// topic than a fresh one.
        /// </summary>
        private string topic = "progress_theater";
        private string body = string.Empty;
        private bool isSubmitting;
        private bool submitSuccess;
        private string errorMessage;

        private async Task SubmitAsync()
        {
            // A blank or whitespace-only body sends nothing and leaves every flag unchanged.
            if (string.IsNullOrWhiteSpace(body))
                return;

            isSubmitting = true;
            errorMessage = null;
            // Rendering before the await lets the busy state show while the request is in flight.
            StateHasChanged();

            try
            {
                var http = HttpClientFactory.CreateClient("Authenticated");

                var request = new StakeholderFeedbackRequest
                {
                    Topic = topic,
                    Body = body.Trim()
                };

                var response = await http.PostAsJsonAsync(
                    ApiUrlBuilder.CommunityStakeholderFeedback(),
                    request);

                if (response.IsSuccessStatusCode)
                {
                    submitSuccess = true;
                    // The topic is kept after success, and submitSuccess stays true until
                    // ResetForNewSubmission clears it.
                    body = string.Empty;
                }
                else
                {
                    errorMessage = "Something went wrong. Please try again.";
                }
            }
            catch
            {
                // The catch has no filter, so any exception from building the URL or sending the
                // request lands here.
                errorMessage = "We couldn't reach the server. Please try again.";
            }
            finally
            {
                isSubmitting = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// This leaves submitSuccess as it is, so a success view stays shown after a plain reset.
        /// </summary>
        private void Reset()
        {
            body = string.Empty;
            topic = "progress_theater";
            errorMessage = null;
        }

        private void ResetForNewSubmission()
        {
            Reset();
            submitSuccess = false;
        }
    }
}
