/*
 * Fetches follow-up prompt suggestions for the current conversation from the API and shows each
 * one as a button that sends its text back to the parent as a user message. Update starts a
 * background POST of the messages, and a newer Update or a Clear cancels the older request, so
 * only the latest response is applied. The fetched list is copied into the shared DataTransfer
 * service, and OnInitialized restores it from there, so a new instance shows the last suggestions
 * without fetching again.
 */
using System.Net.Http.Json;
using System.Text.Json;
using PeldaTia.Shared.Models.Chat;
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace PeldaTia.UI.Shared.Components.Chat
{
    public class ChatSuggestions : ComponentBase
    {
        private const string ScopeAttribute = "b-xg6n5rknzq";

        /// <summary>
        /// Null renders nothing, while an empty array renders the two wrapper divs with no buttons.
        /// </summary>
        private string[]? suggestions;
        /// <summary>
        /// Source for the request in flight; it is replaced on each Update and cancelled by the
        /// next Update or by Clear.
        /// </summary>
        private CancellationTokenSource? cancellation;

        [Inject]
        private IEngagementTrackingService Engagement { get; set; } = null!;

        [Inject]
        private IApiUrlBuilder ApiUrlBuilder { get; set; } = null!;

        [Inject]
        private DataTransferService DataTransfer { get; set; } = null!;

        [Inject]
        private IHttpClientFactory HttpClientFactory { get; set; } = null!;

        [Inject]
        private AuthService AuthService { get; set; } = null!;

        /// <summary>
        /// A client is created from the named "Authenticated" registration on every access.
        /// </summary>
        private HttpClient authenticatedClient =>
            HttpClientFactory.CreateClient("Authenticated");

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (suggestions == null)
            {
                return;
            }

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "page-width suggestions");
            builder.AddAttribute(2, ScopeAttribute);
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "suggestions-inner");
            builder.AddAttribute(5, ScopeAttribute);

            foreach (var suggestion in suggestions)
            {
                builder.OpenElement(6, "button");
                builder.AddAttribute(7, "class", "btn-subtle");
                builder.AddAttribute(8, "type", "button");
                builder.AddAttribute(9, "disabled", IsSending);
                builder.AddAttribute(10, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => AddSuggestionAsync(suggestion)));
                builder.AddAttribute(11, ScopeAttribute);
                builder.AddContent(12, suggestion);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            // Only a non-null shared value is copied, so an instance with nothing stored renders
            // nothing until an Update completes.
            if (DataTransfer.Suggestions != null)
            {
                suggestions = DataTransfer.Suggestions;
            }
        }

        [Parameter]
        public EventCallback<MessageDTO> OnSelected { get; set; }

        [Parameter]
        public bool IsSending { get; set; }

        public void Clear()
        {
            suggestions = null;
            DataTransfer.Suggestions = null;
            cancellation?.Cancel();
            StateHasChanged();
        }

        public void Update(IReadOnlyList<MessageDTO> messages)
        {
            _ = UpdateSuggestionsAsync(messages);
        }

        private async Task UpdateSuggestionsAsync(IReadOnlyList<MessageDTO> messages)
        {
            // Cancelling the previous source makes its pending POST or read throw
            // OperationCanceledException. The catch filter lets that exception escape, so a
            // superseded request never overwrites the newer result.
            cancellation?.Cancel();
            cancellation = new CancellationTokenSource();
            var token = cancellation.Token;

            try
            {
                var response = await authenticatedClient.PostAsJsonAsync(
                    ApiUrlBuilder.ChatSuggestions(),
                    messages,
                    cancellationToken: token);

                if (response.IsSuccessStatusCode)
                {
                    // A response body of JSON null yields null here, which hides the component
                    // instead of showing an empty list.
                    suggestions = await response.Content.ReadFromJsonAsync<string[]>(token);
                }
                else
                {
                    // A non-success status shows an empty list rather than keeping the previous
                    // suggestions.
                    suggestions = [];
                }

                DataTransfer.Suggestions = suggestions;
                await InvokeAsync(StateHasChanged);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Other failures also empty the list, but unlike the status path they leave the
                // shared DataTransfer copy unchanged.
                suggestions = [];
            }

            await InvokeAsync(StateHasChanged);
        }

        private async Task AddSuggestionAsync(string text)
        {
            // Tracking metadata is capped at 200 characters: a 250-character suggestion is tracked
            // by its first 200 characters, while the full text is still sent.
            _ = Engagement.TrackAsync("suggestion_click", metadata: text.Length > 200 ? text[..200] : text);
            await OnSelected.InvokeAsync(new MessageDTO(MessageRole.User, text));
        }
    }
}
