/*
 * Shows a grid of resources on a page that requires authorization. On initialization it works out
 * access from the subscription check, falling back to in-app event access, and fetches the
 * resource list from the API only when the shared transfer service asks for a refresh; otherwise
 * it shows the list the service already holds. The transfer service is shared state: it holds the
 * list, receives the chosen resource's details on a click, and raises subscription-change events
 * that re-run the access check. Dispose detaches that event and cancels any pending fetch.
 */
#pragma warning disable CS0105
using PeldaTia.Shared;
using PeldaTia.Shared.Models.Resources;
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.Components;
using PeldaTia.UI.Shared.Services;
using PeldaTia.UI.Shared.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
#pragma warning restore CS0105

namespace PeldaTia.Desktop.Components.Pages;

[Authorize]
[Route("/resources")]
public class Resources : ComponentBase, IDisposable
{
    [Inject] private IExternalLinkService ExternalLinkService { get; set; } = null!;
    [Inject] private IApiUrlBuilder ApiUrlBuilder { get; set; } = null!;
    [Inject] private ISubscriptionService SubscriptionService { get; set; } = null!;
    [Inject] private AuthService AuthService { get; set; } = default!;
    [Inject] private DataTransferService DataTransfer { get; set; } = default!;
    [Inject] private IHttpClientFactory HttpClientFactory { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// Starts true so the grid shows its loading state until OnInitializedAsync finishes, whether
    /// the fetch succeeded or failed.
    /// </summary>
    private bool isLoading = true;
    private CancellationTokenSource? cancellation;
    private bool hasActiveSubscription;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder =>
        {
            titleBuilder.AddContent(2, "Resources - BELDATIX Link");
        }));
        builder.CloseComponent();

        builder.OpenComponent<ResourceGrid>(3);
        builder.AddComponentParameter(4, "IsLoading", isLoading);
        builder.AddComponentParameter(5, "HasActiveSubscription", hasActiveSubscription);
        // A null list in the transfer service is passed as an empty list, so the grid never
        // receives null.
        builder.AddComponentParameter(6, "Resources", DataTransfer.Resources ?? new List<ResourceDTO>());
        // The tuple carries resource id, title and cover image URL, in that order, as
        // HandleResourceClick reads them.
        builder.AddComponentParameter(7, "OnResourceClicked",
            EventCallback.Factory.Create<(int, string, string)>(this, HandleResourceClick));
        builder.CloseComponent();
    }

    /// <summary>
    /// Each access asks the factory for the named "Authenticated" client rather than reusing a
    /// stored one.
    /// </summary>
    private HttpClient authenticatedClient => HttpClientFactory.CreateClient("Authenticated");

    protected override void OnInitialized()
    {
        // Subscribe to subscription changes to update UI in real-time
        DataTransfer.OnSubscriptionChanged += HandleSubscriptionChanged;
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            var hasAccess = await AuthService.HasActiveSubscriptionAsync();
            if (!hasAccess)
            {
                hasAccess = await AuthService.HasInAppEventResourceAccessAsync();
            }
            // If either check throws, the catch below leaves access false, and loading still ends.
            hasActiveSubscription = hasAccess;

            if (DataTransfer.ShouldRefreshResources)
            {
                cancellation?.Cancel();
                cancellation = new CancellationTokenSource();
                var allResources = (await authenticatedClient.GetFromJsonAsync<List<ResourceDTO>>(
                    ApiUrlBuilder.ContentGetAllResources(), cancellation.Token))!;
                DataTransfer.Resources = allResources;
                // The UTC fetch time is stored next to the list in the shared service.
                DataTransfer.ResourcesLastFetched = DateTime.UtcNow;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Failed to load resources: {ex.Message}");
        }
        
        isLoading = false;
        // InvokeAsync runs the re-render on the component's dispatcher.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Async void because it handles an event. It repeats the two-step access check and re-renders
    /// through InvokeAsync, since the event can be raised outside the renderer's context.
    /// </summary>
    private async void HandleSubscriptionChanged()
    {
        try
        {
            var hasAccess = await AuthService.HasActiveSubscriptionAsync();
            if (!hasAccess)
            {
                hasAccess = await AuthService.HasInAppEventResourceAccessAsync();
            }
            hasActiveSubscription = hasAccess;
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex) when (Shared.Services.SessionExpiredException.IsTokenFailure(ex))
        {
            // Session expired; swallow to avoid an unhandled async-void exception.
        }
    }

    private async Task HandleResourceClick((int, string, string) args)
    {
        // Clicks do nothing without access.
        if (!hasActiveSubscription) return;

        var resource = DataTransfer.Resources?.FirstOrDefault(r => r.ResourceId == args.Item1);
        // A resource with an external URL opens outside the app and skips the viewer. An id that
        // is not in the list falls through to the viewer.
        if (!string.IsNullOrEmpty(resource?.ExternalUrl))
        {
            await ExternalLinkService.OpenUrlAsync(resource.ExternalUrl);
            return;
        }

        DataTransfer.OpenResourceId = args.Item1;
        DataTransfer.OpenResourceTitle = args.Item2;
        // Page 1 and a cleared search phrase mean the viewer does not carry over the previous
        // resource's page or search.
        DataTransfer.OpenResourcePageNumber = 1;
        DataTransfer.OpenResourceSearchPhrase = null;
        DataTransfer.OpenResourceCoverImageUrl = args.Item3;

        // Save settings before navigation for cross-platform persistence
        await DataTransfer.SaveToStorage();

        DataTransfer.NotifyResourceChanged();
        // For id 42 this navigates to /viewresource?id=42&origin=resources.
        Navigation.NavigateTo($"/viewresource?id={args.Item1}&origin=resources");
    }

    private async Task UpgradeClicked()
    {
        StateHasChanged();
        try
        {
            await SubscriptionService.HandleSubscriptionActionAsync(SubscriptionAction.Subscribe);
        }
        finally
        {
            StateHasChanged();
        }
    }

    public void Dispose()
    {
        // Unhooking keeps the shared service from calling back into a disposed page, because the
        // event's delegate would otherwise keep referencing it.
        DataTransfer.OnSubscriptionChanged -= HandleSubscriptionChanged;
        // A fetch still running when the user leaves is cancelled with its token source.
        cancellation?.Cancel();
        cancellation?.Dispose();
    }
}
