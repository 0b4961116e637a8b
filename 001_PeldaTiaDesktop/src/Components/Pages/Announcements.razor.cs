/*
 * Shows the signed-in user's announcements at /announcements as a list of cards, each with a date
 * badge, a title and an HTML body. On initialization the list is taken from the shared
 * DataTransferService cache, or fetched from the API when that cache is empty. The stored unread
 * flag decides whether confetti plays, and a mark-all-read request then clears that flag on
 * success. Rendering switches between a spinner, an empty message and the cards, based on the
 * isLoading field and the list. Clicking the heading plays confetti again through JS interop.
 */
using PeldaTia.UI.Shared.Components;
using PeldaTia.Shared.Models.Announcements;
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.Localization;
using PeldaTia.UI.Shared.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace PeldaTia.Desktop.Components.Pages
{
    [Authorize]
    [Route("/announcements")]
    public class Announcements : ComponentBase
    {
        /// <summary>
        /// Scoped CSS emitted as raw markup at the top of every render; the var() fallbacks supply
        /// colors when the theme's custom properties are not defined.
        /// </summary>
        private const string PageStyles = "<style>\r\n    .update-card {\r\n        border: none;\r\n        border-radius: 8px;\r\n        transition: box-shadow 0.3s ease;\r\n        background-color: var(--bg-secondary, #fff);\r\n    }\r\n\r\n        .update-card:hover {\r\n            box-shadow: rgba(0, 0, 0, 0.15) 0px 8px 16px 0px;\r\n        }\r\n\r\n    .update-date {\r\n        font-size: 0.9rem;\r\n        font-weight: 500;\r\n        background-color: #007cb2;\r\n        color: #fff;\r\n        padding: 0.25rem 0.75rem;\r\n        border-radius: 12px;\r\n    }\r\n\r\n    .update-title {\r\n        font-family: 'Poppins', sans-serif;\r\n        font-size: 1.25rem;\r\n        font-weight: 600;\r\n        color: var(--text-primary, #333333);\r\n    }\r\n\r\n    .update-content {\r\n        font-size: 1rem;\r\n        color: var(--text-secondary, #555555);\r\n        line-height: 1.6;\r\n    }\r\n\r\n    .update-card li {\r\n        list-style-type: disc;\r\n    }\r\n\r\n    .announcement-subheading {\r\n        font-size: 0.95rem;\r\n        color: var(--text-muted, #7B8A96);\r\n        margin-bottom: 2rem;\r\n    }\r\n\r\n    .announcement-header {\r\n        color: var(--brand-primary, #007cb2);\r\n        user-select: none;\r\n        cursor: pointer;\r\n    }\r\n</style>\r\n";

        [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = null!;
        [Inject] private IApiUrlBuilder ApiUrlBuilder { get; set; } = null!;
        [Inject] private IJSRuntime JS { get; set; } = null!;
        [Inject] private IHttpClientFactory HttpClientFactory { get; set; } = null!;
        /// <summary>
        /// Shared service holding the announcement list and the unread flag across page visits, so
        /// returning here reuses an already fetched list instead of calling the API again.
        /// </summary>
        [Inject] private DataTransferService DataTransfer { get; set; } = null!;

        private List<AnnouncementDTO> AnnouncementItems { get; set; } = new();
        /// <summary>
        /// Starts true so the render that happens while OnInitializedAsync is awaiting shows the
        /// spinner; both the success path and the error path clear it.
        /// </summary>
        private bool isLoading = true;

        /// <summary>
        /// Each access asks the factory for a client under the "Authenticated" name, so the fetch
        /// and the POST below each obtain their own instance.
        /// </summary>
        private HttpClient authenticatedClient => HttpClientFactory.CreateClient("Authenticated");

        /// <summary>
        /// Sequence numbers are fixed literals tied to source position so Blazor's diff can match
        /// nodes between renders; the loop reuses 22 to 38 for every card.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", new RenderFragment(titleBuilder =>
                titleBuilder.AddContent(2, Loc["Announcements_PageTitle"].Value)));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n\r\n");
            builder.AddMarkupContent(4, PageStyles);

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "container my-4");

            builder.OpenElement(7, "h1");
            builder.AddAttribute(8, "class", "announcement-header");
            // Clicking the heading runs LaunchConfetti; the callback is bound to this component,
            // so it re-renders after the handler finishes.
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LaunchConfetti));
            builder.AddContent(10, Loc["Announcements_Title"].Value);
            builder.AddMarkupContent(11, " 🎉");
            builder.CloseElement();
            builder.AddMarkupContent(12, "\r\n    ");

            builder.OpenElement(13, "p");
            builder.AddAttribute(14, "class", "announcement-subheading");
            builder.AddContent(15, Loc["Announcements_Subtitle"].Value);
            builder.CloseElement();

            // Three states: a spinner while loading, a message when the list is null (the fetch
            // can yield null) or empty, and otherwise one card per item in list order.
            if (isLoading)
            {
                builder.OpenComponent<LogoSpinner>(16);
                builder.AddComponentParameter(17, "Message", Loc["Announcements_Loading"].Value);
                builder.CloseComponent();
            }
            else if (AnnouncementItems == null || !AnnouncementItems.Any())
            {
                builder.OpenElement(18, "p");
                builder.AddContent(19, Loc["Announcements_NoAnnouncements"].Value);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "row g-4");
                foreach (var announcement in AnnouncementItems)
                {
                    builder.OpenElement(22, "div");
                    builder.AddAttribute(23, "class", "col-12");

                    builder.OpenElement(24, "div");
                    builder.AddAttribute(25, "class", "card update-card shadow-sm p-4");

                    builder.OpenElement(26, "div");
                    builder.AddAttribute(27, "class", "d-flex align-items-center mb-3");
                    builder.OpenElement(28, "span");
                    builder.AddAttribute(29, "class", "update-date me-3");
                    // The month name comes from the current culture, since no format provider is
                    // passed.
                    builder.AddContent(30, announcement.Date.ToString("MMMM dd, yyyy"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(31, "\r\n                        ");

                    builder.OpenElement(32, "h2");
                    builder.AddAttribute(33, "class", "update-title mb-3");
                    builder.AddContent(34, announcement.Title);
                    builder.CloseElement();
                    builder.AddMarkupContent(35, "\r\n                        ");

                    builder.OpenElement(36, "div");
                    builder.AddAttribute(37, "class", "update-content");
                    // Wrapping the content in MarkupString inserts it as HTML rather than escaped
                    // text, which is why the styles include bullets for list items inside a card.
                    builder.AddContent(38, new MarkupString(announcement.Content));
                    builder.CloseElement();

                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        protected override async Task OnInitializedAsync()
        {
            try
            {
                // Fetches only when the cache is null or empty; an empty cached list therefore
                // triggers a new request on every visit.
                if (DataTransfer.Announcements == null || DataTransfer.Announcements.Count == 0)
                {
                    DataTransfer.Announcements = await authenticatedClient.GetFromJsonAsync<List<AnnouncementDTO>>(ApiUrlBuilder.AnnouncementLatest());
                }
                // The result can still be null when the response body is JSON null; rendering
                // treats that the same as no announcements.
                AnnouncementItems = DataTransfer.Announcements!;

                isLoading = false;

                // The flag is read before the mark-all-read request below clears it, so confetti
                // plays on this visit only when unread items existed.
                if (DataTransfer.HasUnreadAnnouncements)
                {
                    await JS.InvokeVoidAsync("confettiInterop.basicDisplay", 1500);
                }

                // POST with no body; only a success status clears the flag, so after a failure the
                // next visit plays confetti again and retries the request.
                var response = await authenticatedClient.PostAsync(ApiUrlBuilder.AnnouncementMarkAllAsRead(), null);
                if (response.IsSuccessStatusCode)
                {
                    DataTransfer.HasUnreadAnnouncements = false;
                }
                else
                {
                    Console.WriteLine($"Failed to mark all announcements as read: {response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                // An exception from the fetch, the interop call or the POST lands here; it is only
                // logged and the spinner cleared, leaving whatever list was assigned before the
                // failure.
                Console.WriteLine("Error loading announcements: " + ex.Message);
                isLoading = false;
            }
        }

        /// <summary>
        /// Each of the three calls is awaited, so each burst is requested only after the previous
        /// interop call has returned.
        /// </summary>
        private async Task LaunchConfetti()
        {
            await JS.InvokeVoidAsync("confettiInterop.basicDisplay", 800);
            await JS.InvokeVoidAsync("confettiInterop.basicDisplay", 800);
            await JS.InvokeVoidAsync("confettiInterop.basicDisplay", 800);
        }
    }
}
