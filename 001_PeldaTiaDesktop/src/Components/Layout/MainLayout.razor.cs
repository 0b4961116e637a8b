using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.FeatureFlags;
using PeldaTia.UI.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using System.Net.Http.Json;

namespace PeldaTia.Desktop.Components.Layout;

/// <summary>
/// Purpose:
/// - Acts as the primary application layout for the desktop app.
/// - Shows the sidebar for signed-in users, keeps session data fresh and registers for tab focus
///   notifications from JavaScript.
/// </summary>
public class MainLayout : LayoutComponentBase, IAsyncDisposable
{
    [Inject] private IFeatureFlags FeatureFlags { get; set; } = default!;
    [Inject] private IApiUrlBuilder ApiUrlBuilder { get; set; } = default!;
    [Inject] private IHttpClientFactory HttpClientFactory { get; set; } = default!;
    [Inject] private ILocalizationService LocalizationService { get; set; } = default!;
    [Inject] private IModalService ModalService { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private DataTransferService DataTransfer { get; set; } = default!;
    [Inject] private AuthService AuthService { get; set; } = default!;

    private DotNetObjectReference<MainLayout>? _dotNetRef;
    private bool isAuthenticated;
    private string? articleCss = "content px-1";
    private bool hasCompletedInitialAfterRender = false;
    private UI.Shared.Components.InAppEvents.UnlimitedAccessModal? unlimitedAccessModal;
    private bool _forceShowUpdate;
    private Action? _authenticationChanged;

    /// <summary>
    /// Every frame keeps its own sequence number, including those inside conditional branches. This
    /// lets the diff match the sidebar and the gamification modal correctly when they appear or
    /// disappear.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (LocalizationService.IsRightToLeft)
        {
            // This stylesheet is emitted only while the current culture is right-to-left.
            // HandleCultureChanged re-renders the layout so it is added or dropped when the
            // language changes.
            builder.AddMarkupContent(0, "<link href=\"_content/PeldaTia.UI.Shared/css/rtl.css\" rel=\"stylesheet\">");
        }

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "page");
        builder.AddAttribute(3, "dir", LocalizationService.IsRightToLeft ? "rtl" : "ltr");

        if (isAuthenticated)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "sidebar");
            builder.OpenComponent<PeldaTia.UI.Shared.Layout.NavMenu>(6);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(7, "main");
        builder.OpenElement(8, "article");
        builder.AddAttribute(9, "class", articleCss);
        builder.AddContent(10, Body);

        builder.OpenComponent<PeldaTia.UI.Shared.Components.ConfettiUpgradeModal>(11);
        builder.CloseComponent();

        builder.OpenComponent<PeldaTia.UI.Shared.Components.InAppEvents.UnlimitedAccessModal>(12);
        // The captured instance is null until this frame has rendered. OnAfterRenderAsync checks
        // for null before calling MaybeShowAsync.
        builder.AddComponentReferenceCapture(13, modal => unlimitedAccessModal = (PeldaTia.UI.Shared.Components.InAppEvents.UnlimitedAccessModal)modal);
        builder.CloseComponent();

        if (FeatureFlags.ShowGamification)
        {
            builder.OpenComponent<PeldaTia.UI.Shared.Components.Gamification.BadgeEarnedModal>(14);
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Placed after main closes, so the update notice renders whether or not the user is signed
        // in.
        builder.OpenComponent<PeldaTia.UI.Shared.Components.UpdateNotification>(15);
        builder.AddComponentParameter(16, "Enabled", true);
        builder.AddComponentParameter(17, "ForceShow", _forceShowUpdate);
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // Every handler subscribed here is removed in DisposeAsync. Without that, the long-lived
        // services would keep this layout alive.
        Navigation.LocationChanged += HandleLocationChanged;
        // A chosen language re-renders the layout: its direction and the right-to-left stylesheet
        LocalizationService.OnCultureChanged += HandleCultureChanged;

        // Subscribe to authentication changes
        DataTransfer.OnAuthenticationChanged += _authenticationChanged = async () =>
        {
            // The lambda is stored in _authenticationChanged so DisposeAsync can unsubscribe the
            // same delegate instance.
            try
            {
                isAuthenticated = await AuthService.IsAuthenticatedAsync();
                if (isAuthenticated)
                {
                    await LoadSessionInfo();
                }
                // Raised by the service outside the render cycle, hence InvokeAsync.
                await InvokeAsync(StateHasChanged);
            }
            catch (Exception ex) when (SessionExpiredException.IsTokenFailure(ex))
            {
                // Invalid or stale tokens leave the app unauthenticated
                // instead of turning into an unobserved background fault.
            }
        };

        // Set before the first render so the article class already matches the starting route.
        SetArticleCss();
    }

    /// <summary>
    /// Hydrates the authentication state and the stored session data before the first render.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        isAuthenticated = await AuthService.IsAuthenticatedAsync();

        // Load session data from storage first
        await DataTransfer.LoadFromStorage();

        // This runs after LoadFromStorage so the server values replace the stored ones and are
        // then saved back. Otherwise older stored data would overwrite them.
        if (isAuthenticated)
        {
            await LoadSessionInfo();
        }
    }

    protected override async Task OnParametersSetAsync()
    {
        // Check authentication state whenever parameters change
        bool currentAuthState = await AuthService.IsAuthenticatedAsync();

        // Session data reloads only when sign-in state actually flips. Repeated parameter sets
        // with no change do no network work.
        if (currentAuthState != isAuthenticated)
        {
            isAuthenticated = currentAuthState;
            if (isAuthenticated)
            {
                await LoadSessionInfo();
            }
            StateHasChanged();
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // While signed out, nothing is done and the flag stays false. The one-time work then runs
        // on the first render after sign-in, which need not be firstRender.
        if (!isAuthenticated)
        {
            return;
        }

        // Only run once per session (not per tab focus)
        if (hasCompletedInitialAfterRender)
        {
            return;
        }

        // Set before any await so renders that happen during the awaits below cannot repeat this
        // block.
        hasCompletedInitialAfterRender = true;

        // Notify tab focus on first render
        await NotifyTabFocus();

        // Register for tab focus events
        try
        {
            // The reference lets script call NotifyTabFocus on this instance. It is disposed in
            // DisposeAsync.
            _dotNetRef = DotNetObjectReference.Create(this);
            await JS.InvokeVoidAsync("registerTabFocus", _dotNetRef);
        }
        catch (JSException)
        {
            // Registration is optional; script failures are ignored.
        }

        // Trigger any modals that need to show on app entry
        await Task.Delay(1000);
        
        // Notify DataTransferService about subscription status (this triggers AutoSubscriptionModal)
        DataTransfer.NotifySubscriptionChanged();
        
        // Null if the modal has not been rendered yet; the entry prompt is then skipped.
        if (unlimitedAccessModal != null)
        {
            await unlimitedAccessModal.MaybeShowAsync();
        }
    }

    // Navigation location changed
    private void HandleLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        // The layout persists across pages, so the class is recomputed on every navigation.
        SetArticleCss();
        StateHasChanged();
    }

    /// <summary>
    /// The culture event may come from outside the renderer's context; InvokeAsync marshals the
    /// re-render.
    /// </summary>
    private void HandleCultureChanged() => InvokeAsync(StateHasChanged);

    private void SetArticleCss()
    {
        // Example: ".../Login" gives "login", so the article gets no padding class.
        // "login?returnUrl=x" keeps its query string, does not match, and gets "content px-1".
        var relative = Navigation.ToBaseRelativePath(Navigation.Uri).TrimStart('/').ToLowerInvariant();
        articleCss = relative == "login" ? string.Empty : "content px-1";
    }

    private async Task LoadSessionInfo()
    {
        // Tab focus can call this through NotifyTabFocus after sign-out, so the flag is checked
        // again here.
        if (!isAuthenticated)
        {
            return;
        }

        try
        {
            // The token is refreshed first so the calls below see the current subscription state.
            await AuthService.RefreshTokenAsync();

            // Notify DataTransferService about changes
            DataTransfer.NotifySubscriptionChanged();
            DataTransfer.RemainingMessages = await AuthService.GetRemainingMessagesAsync();
            DataTransfer.HasUnreadAnnouncements = await AuthService.HasUnreadAnnouncementsAsync();
            DataTransfer.NotifyUnreadAnnouncementsChanged();

            // Saved only after both counters are set, so storage never holds a half-updated pair.
            await DataTransfer.SaveToStorage();

            // Not awaited, so a language lookup never delays session refresh. The method catches
            // all of its own exceptions.
            _ = SyncLanguageFromServerAsync();
        }
        catch (Exception ex) when (SessionExpiredException.IsTokenFailure(ex))
        {
            // Background session hydration should not produce top-level
            // unhandled exceptions when a device still holds a stale token.
        }
    }

    /// <summary>
    /// Applies the language preference stored on the server to the UI.
    /// </summary>
    private async Task SyncLanguageFromServerAsync()
    {
        try
        {
            // "Authenticated" names the configured client registration used for this call.
            var http = HttpClientFactory.CreateClient("Authenticated");
            var response = await http.GetAsync(ApiUrlBuilder.GetChatSettings());
            if (!response.IsSuccessStatusCode)
            {
                return;
            }

            // Null when the body is JSON null; the cached language is then kept.
            var result = await response.Content.ReadFromJsonAsync<ChatSettingsResponse>();
            if (result == null)
            {
                return;
            }

            // Re-render only when applying the server preference reports a change.
            if (await LocalizationService.ApplyServerPreferenceAsync(result.PreferredLanguage))
            {
                await InvokeAsync(StateHasChanged);
            }
        }
        catch
        {
            // Non-fatal — the locally-cached language is used as-is.
        }
    }

    private sealed class ChatSettingsResponse
    {
        /// <summary>
        /// Only this property is bound; any other fields in the response are ignored.
        /// </summary>
        public string? PreferredLanguage { get; set; }
    }

    // This method is called from JavaScript when window/tab comes into focus
    [JSInvokable]
    public async Task NotifyTabFocus()
    {
        // Reload session info
        await LoadSessionInfo();

        // Force re-render to ensure components update
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Handle subscription completion from the shared modal.
    /// </summary>
    private async Task HandleSubscriptionComplete(bool success)
    {
        if (success)
        {
            // Refresh the token to get updated subscription status
            await AuthService.RefreshTokenAsync();

            // Update DataTransferService with new authentication state
            DataTransfer.NotifyAuthenticationChanged();
            await LoadSessionInfo();
        }
    }

    /// <summary>
    /// This removes the same handlers added in OnInitialized. _dotNetRef is null if registration
    /// never ran, and the null-conditional skips it.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _dotNetRef?.Dispose();
        Navigation.LocationChanged -= HandleLocationChanged;
        LocalizationService.OnCultureChanged -= HandleCultureChanged;
        DataTransfer.OnAuthenticationChanged -= _authenticationChanged;
        return ValueTask.CompletedTask;
    }
}
