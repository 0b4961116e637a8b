using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace PeldaTia.UI.Shared.Components.Chat;

public partial class EngagementBridge : ComponentBase, IAsyncDisposable
{
    [Inject] private DataTransferService DataTransfer { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IApiUrlBuilder ApiUrlBuilder { get; set; } = null!;
    [Inject] private IHttpClientFactory HttpClientFactory { get; set; } = null!;
    [Inject] private IEngagementTrackingService Engagement { get; set; } = null!;

    private DotNetObjectReference<EngagementBridge>? _dotNetRef;

    /// <summary>
    /// Renders nothing; the component exists only for its interop lifecycle.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Registration happens once, after the first render, because JS interop is not available
        // before the component has rendered.
        if (!firstRender)
        {
            return;
        }

        try
        {
            _dotNetRef = DotNetObjectReference.Create(this);
            await JS.InvokeVoidAsync("chatRenderer.engagement.init", _dotNetRef);
        }
        catch
        {
            // Engagement tracking is best-effort; the chat must keep working
            // even if the client-side handler can't initialize.
        }
    }

    /// <summary>
    /// Invoked from the client-side engagement handler to record an engagement event.
    /// </summary>
    [JSInvokable]
    public Task TrackEngagement(string eventType, int? messageId, string? targetKey, string? payloadJson)
    {
        return Engagement.TrackRawAsync(eventType, messageId, targetKey, payloadJson);
    }

    /// <summary>
    /// Fetches the figure annotations for a resource page. Returns the raw response
    /// JSON, or null when there is nothing to load.
    /// </summary>
    [JSInvokable]
    public async Task<string?> FetchFigureAnnotations(int resourceId, int pageNumber)
    {
        // Non-positive ids or page numbers can't address a page, so skip the request and let the
        // script treat it as "nothing to load".
        if (resourceId <= 0 || pageNumber <= 0)
        {
            return null;
        }

        try
        {
            // Uses the "Authenticated" named client so the request carries the member's
            // credentials.
            var httpClient = HttpClientFactory.CreateClient("Authenticated");
            var url = ApiUrlBuilder.FigureAnnotationsByLocation(resourceId, pageNumber);
            var response = await httpClient.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            // The body is passed through unparsed; the client script owns its shape.
            return await response.Content.ReadAsStringAsync();
        }
        catch
        {
            // Annotations are an enhancement; a failed fetch must never
            // surface as an error to the learner.
            return null;
        }
    }

    /// <summary>
    /// Opens a citation's source resource in the viewer. Normalizes the quote
    /// into a search phrase, stages it on <see cref="DataTransfer"/>, and
    /// navigates to the viewer with an origin marker.
    /// </summary>
    [JSInvokable]
    public async Task<bool> OpenCitationInViewer(int resourceId, int? versionId, int? pageNumber, string? quote, string? title)
    {
        if (resourceId <= 0)
        {
            return false;
        }

        try
        {
            // Strips surrounding punctuation, quotes and whitespace so the viewer searches for the
            // quoted words themselves, then caps the phrase length.
            var searchPhrase = Services.CitationSearchPhrase.Cap(quote?.Trim('.', ',', ' ', '\n', '\r', '\t', '"', '\''));

            // A null pageNumber renders as an empty "page=" value. The origin marker tells the
            // viewer it was opened from a citation.
            var query = $"?id={resourceId}&page={pageNumber}&search={System.Web.HttpUtility.UrlEncode(searchPhrase)}&origin=citation";
            if (versionId is > 0)
            {
                query += $"&versionId={versionId}";
            }

            DataTransfer.OpenResourceId = resourceId;
            DataTransfer.OpenResourceTitle = title;

            // Hand the viewer the resource's cover image; null when the resource
            // isn't among the loaded resources.
            DataTransfer.OpenResourceCoverImageUrl = DataTransfer.Resources?.FirstOrDefault(x => x.ResourceId == resourceId)?.CoverImageUrl;

            DataTransfer.OpenResourcePageNumber = pageNumber;
            DataTransfer.OpenResourceSearchPhrase = searchPhrase;
            // State is staged and persisted before navigating so the viewer page can read it back
            // after the route change.
            await DataTransfer.SaveToStorage();

            // The chat canvas is hidden first so it doesn't cover the viewer.
            await JS.InvokeVoidAsync("beldatixChat.hide", "#chatCanvas");
            Navigation.NavigateTo($"/viewresource{query}", forceLoad: false, replace: false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Tells the script to drop its handler before the reference is disposed, so no later call
    /// reaches a released object.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            await JS.InvokeVoidAsync("chatRenderer.engagement.dispose");
        }
        catch
        {
            // No-op during teardown when the JS interop is unavailable.
        }

        _dotNetRef?.Dispose();
    }
}
