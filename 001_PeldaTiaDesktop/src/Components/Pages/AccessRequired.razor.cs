/*
 * Renders the page that offers ways to gain access: a membership link and a subscribe button when
 * the ShowUpsell flag is on, and in every case a field for an institutional code and a sign-out
 * link. After the first render, a two-second timer calls CheckSubscriptionStatus. If the
 * subscription service or the auth service reports access, it stops the timer, raises the
 * authentication-changed notice and navigates to the root route. RedeemCode posts the typed code
 * and either shows an alert or refreshes the token and navigates home. The boolean fields decide
 * both what BuildRenderTree draws and which handlers return early.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using PeldaTia.UI.Shared;
using PeldaTia.UI.Shared.Components;
using PeldaTia.UI.Shared.FeatureFlags;
using PeldaTia.UI.Shared.Localization;
using PeldaTia.UI.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Microsoft.Maui.ApplicationModel;

namespace PeldaTia.Desktop.Components.Pages;

[Microsoft.AspNetCore.Components.Route("/access-required")]
public class AccessRequired : ComponentBase, IDisposable
{
    /// <summary>
    /// Attribute name added to the style block and to every element this component builds, so all
    /// of them carry the same one.
    /// </summary>
    private const string ScopeAttribute = "b-u9j1ime7d0";

    /// <summary>
    /// When true, a LogoSpinner is rendered ahead of the card. SignOut sets it and nothing here
    /// sets it back.
    /// </summary>
    private bool isLoggingOut = false;
    /// <summary>
    /// When true, the subscribe button is disabled and shows a spinner, and CheckSubscriptionStatus
    /// returns at once so polling pauses.
    /// </summary>
    private bool isSubscribing = false;
    /// <summary>
    /// Stops a second redeem request from the button or the Enter key while one is running, and
    /// disables the input and button.
    /// </summary>
    private bool isRedeeming = false;
    /// <summary>
    /// Once true, the success block replaces the code input row. Nothing here clears it, so the
    /// page stays in that state until it navigates away.
    /// </summary>
    private bool redeemSuccess = false;
    private string? redeemedOrgName = null;
    /// <summary>
    /// Raw text bound to the code input on each keystroke. It is trimmed only when the request is
    /// built.
    /// </summary>
    private string redeemCode = string.Empty;
    /// <summary>
    /// A null or empty value hides the alert. RedeemCode sets it to null before each attempt.
    /// </summary>
    private string? redeemAlertMessage = null;
    /// <summary>
    /// Appended after "alert " in the class list. Every assignment in this class sets the danger
    /// class.
    /// </summary>
    private string redeemAlertClass = "alert-danger";
    /// <summary>
    /// Created on first render, stopped when access is found, and stopped and disposed in Dispose.
    /// </summary>
    private System.Timers.Timer? subscriptionCheckTimer;

    [Inject] private ILocalizationService LocalizationService { get; set; } = null!;
    [Inject] private Microsoft.Extensions.Localization.IStringLocalizer<SharedResource> Loc { get; set; } = null!;
    [Inject] private PeldaTia.Shared.Services.IApiUrlBuilder ApiUrlBuilder { get; set; } = null!;
    [Inject] private System.Net.Http.IHttpClientFactory HttpClientFactory { get; set; } = null!;
    [Inject] private PeldaTia.Shared.Services.IModalService ModalService { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private PeldaTia.Shared.Services.ISubscriptionService SubscriptionService { get; set; } = null!;
    [Inject] private IFeatureFlags FeatureFlags { get; set; } = null!;
    [Inject] private DataTransferService DataTransfer { get; set; } = null!;
    [Inject] private PeldaTia.Shared.Services.AuthService AuthService { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private HttpClient Http { get; set; } = null!;

    /// <summary>
    /// Each sequence number stays fixed to its place in the markup so Blazor can match frames
    /// between renders. Every OpenElement or OpenComponent needs its matching Close call.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<style b-u9j1ime7d0>\r\n    html::after {\r\n        background: #007cb2 !important;\r\n    }\r\n    html[data-theme=\"dark\"]::after {\r\n        background: #0a1628 !important;\r\n    }\r\n    main {\r\n        top: 0px !important;\r\n        position: relative;\r\n        background: linear-gradient(135deg, #0d5384, #007cb2);\r\n    }\r\n    [data-theme=\"dark\"] main {\r\n        background: linear-gradient(135deg, #0a1628, #122240);\r\n    }\r\n\r\n    .card-title {\r\n        font-size: 18px;\r\n        font-weight: bold;\r\n    }\r\n\r\n    .card {\r\n        background: var(--bg-secondary, #fff);\r\n        border-color: var(--border-default, #dee2e6);\r\n        color: var(--text-primary, #313131);\r\n    }\r\n\r\n    .text-center a {\r\n        color: var(--brand-link, #009bde);\r\n    }\r\n\r\n    .sidebar {\r\n        display: none !important;\r\n    }\r\n</style>");

        // The spinner is added before the card rather than in place of it, so the card stays in
        // the tree while logging out.
        if (isLoggingOut)
        {
            builder.OpenComponent<LogoSpinner>(1);
            builder.AddComponentParameter(2, "Message", Loc["Settings_LoggingOut"].Value);
            builder.CloseComponent();
        }

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "login-surface");
        builder.AddAttribute(5, ScopeAttribute);
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "login-card");
        builder.AddAttribute(8, ScopeAttribute);
        builder.AddMarkupContent(9, "<div class=\"logo-wrap\" b-u9j1ime7d0><img src=\"img/link_title_logo.svg\" alt=\"BELDATIX Link logo\" class=\"brand-logo\" b-u9j1ime7d0></div>");

        // With ShowUpsell on, the membership card, the subscription card and an "or" divider are
        // drawn. With it off, a members-only notice and a spacer are drawn. The institutional code
        // card below appears in both cases.
        if (FeatureFlags.ShowUpsell)
        {
            builder.OpenElement(10, "p");
            builder.AddAttribute(11, ScopeAttribute);
            builder.AddContent(12, Loc["AccessRequired_SelectOption"].Value);
            builder.CloseElement();

            // Membership card
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "card mb-3");
            builder.AddAttribute(15, ScopeAttribute);
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "card-body");
            builder.AddAttribute(18, ScopeAttribute);
            builder.OpenElement(19, "h5");
            builder.AddAttribute(20, "class", "card-title");
            builder.AddAttribute(21, ScopeAttribute);
            builder.AddContent(22, Loc["AccessRequired_MembershipTitle"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(23, "\r\n                    ");
            builder.OpenElement(24, "p");
            builder.AddAttribute(25, "class", "card-text");
            builder.AddAttribute(26, ScopeAttribute);
            builder.AddContent(27, Loc["AccessRequired_MembershipDesc"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(28, "\r\n                    ");
            builder.OpenElement(29, "button");
            builder.AddAttribute(30, "class", "btn btn-primary");
            // OpenMembershipLink hands the address to the system through the MAUI Launcher instead
            // of navigating inside the app.
            builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenMembershipLink));
            builder.AddAttribute(32, ScopeAttribute);
            builder.AddContent(33, Loc["AccessRequired_BecomeAMember"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Subscription card
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "card mb-4");
            builder.AddAttribute(36, ScopeAttribute);
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "card-body");
            builder.AddAttribute(39, ScopeAttribute);
            builder.OpenElement(40, "h5");
            builder.AddAttribute(41, "class", "card-title");
            builder.AddAttribute(42, ScopeAttribute);
            builder.AddContent(43, Loc["AccessRequired_SubscriptionTitle"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(44, "\r\n                    ");
            builder.OpenElement(45, "p");
            builder.AddAttribute(46, "class", "card-text");
            builder.AddAttribute(47, ScopeAttribute);
            builder.AddContent(48, Loc["AccessRequired_SubscriptionDesc"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(49, "\r\n                    ");
            builder.OpenElement(50, "button");
            builder.AddAttribute(51, "class", "btn btn-primary");
            // HandleSubscribeClick only passes the request to the modal service. It does not set
            // isSubscribing itself.
            builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSubscribeClick));
            builder.AddAttribute(53, "disabled", isSubscribing);
            builder.AddAttribute(54, ScopeAttribute);
            // While isSubscribing is true, the label becomes a spinner plus the processing text.
            if (isSubscribing)
            {
                builder.AddMarkupContent(55, "<span class=\"spinner-border spinner-border-sm me-2\" role=\"status\" aria-hidden=\"true\" b-u9j1ime7d0></span>\r\n                            ");
                builder.OpenElement(56, "span");
                builder.AddAttribute(57, ScopeAttribute);
                builder.AddContent(58, Loc["Common_Processing"].Value);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(59, "span");
                builder.AddAttribute(60, ScopeAttribute);
                builder.AddContent(61, Loc["Subscribe_SubscribeButton"].Value);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // "Or" divider
            builder.AddMarkupContent(62, "\r\n            \r\n            ");
            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "style", "display: flex; align-items: center; text-align: center; color: var(--text-muted, #adb5bd); font-size: 0.85rem; margin: 1rem 0;");
            builder.AddAttribute(65, ScopeAttribute);
            builder.AddMarkupContent(66, "<span style=\"flex: 1; border-bottom: 1px solid var(--border-default, #dee2e6);\" b-u9j1ime7d0></span>\r\n                ");
            builder.OpenElement(67, "span");
            builder.AddAttribute(68, "style", "padding: 0 1rem;");
            builder.AddAttribute(69, ScopeAttribute);
            builder.AddContent(70, Loc["Subscribe_Or"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(71, "\r\n                <span style=\"flex: 1; border-bottom: 1px solid var(--border-default, #dee2e6);\" b-u9j1ime7d0></span>");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(72, "strong");
            builder.AddAttribute(73, ScopeAttribute);
            builder.AddContent(74, Loc["AccessRequired_MembersOnly"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(75, "\r\n            <div class=\"mb-3\" b-u9j1ime7d0></div>");
        }

        // Institutional code card
        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "card mb-3");
        builder.AddAttribute(78, ScopeAttribute);
        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "class", "card-body");
        builder.AddAttribute(81, ScopeAttribute);
        builder.OpenElement(82, "h5");
        builder.AddAttribute(83, "class", "card-title");
        builder.AddAttribute(84, ScopeAttribute);
        builder.AddContent(85, Loc["Subscribe_InstitutionalTitle"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(86, "\r\n                ");
        builder.OpenElement(87, "p");
        builder.AddAttribute(88, "class", "card-text");
        builder.AddAttribute(89, ScopeAttribute);
        builder.AddContent(90, Loc["Subscribe_InstitutionalDesc"].Value);
        builder.CloseElement();

        // For example, the class list becomes "alert alert-danger mb-2 py-2" whenever a message is
        // set.
        if (!string.IsNullOrEmpty(redeemAlertMessage))
        {
            builder.OpenElement(91, "div");
            builder.AddAttribute(92, "class", "alert " + redeemAlertClass + " mb-2 py-2");
            builder.AddAttribute(93, "role", "alert");
            builder.AddAttribute(94, "style", "font-size: 0.9rem;");
            builder.AddAttribute(95, ScopeAttribute);
            builder.AddContent(96, redeemAlertMessage);
            builder.CloseElement();
        }

        // On success the input row is swapped for the success text and a redirect notice. The
        // organisation line appears only when the response gave a non-empty name.
        if (redeemSuccess)
        {
            builder.OpenElement(97, "div");
            builder.AddAttribute(98, "class", "alert alert-success mb-0");
            builder.AddAttribute(99, "role", "alert");
            builder.AddAttribute(100, ScopeAttribute);
            builder.OpenElement(101, "strong");
            builder.AddAttribute(102, ScopeAttribute);
            builder.AddContent(103, Loc["Subscribe_RedeemSuccess"].Value);
            builder.CloseElement();
            if (!string.IsNullOrEmpty(redeemedOrgName))
            {
                builder.AddMarkupContent(104, "<br b-u9j1ime7d0>");
                builder.OpenElement(105, "span");
                builder.AddAttribute(106, ScopeAttribute);
                // The organisation name is formatted into the localized template.
                builder.AddContent(107, string.Format(Loc["Subscribe_RedeemSuccessOrg"].Value, redeemedOrgName));
                builder.CloseElement();
            }
            builder.OpenElement(108, "div");
            builder.AddAttribute(109, "class", "mt-2");
            builder.AddAttribute(110, ScopeAttribute);
            builder.OpenElement(111, "span");
            builder.AddAttribute(112, ScopeAttribute);
            builder.AddContent(113, Loc["Subscribe_Redirecting"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(114, "\r\n                            <span class=\"spinner-border spinner-border-sm ms-2\" role=\"status\" b-u9j1ime7d0></span>");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(115, "div");
            builder.AddAttribute(116, "style", "display: flex; gap: 0.5rem;");
            builder.AddAttribute(117, ScopeAttribute);
            builder.OpenElement(118, "input");
            builder.AddAttribute(119, "type", "text");
            builder.AddAttribute(120, "class", "form-control");
            builder.AddAttribute(121, "placeholder", Loc["Subscribe_CodePlaceholder"].Value);
            builder.AddAttribute(122, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleCodeKeyDown));
            builder.AddAttribute(123, "style", "flex: 1; text-transform: uppercase; letter-spacing: 0.1em; font-family: monospace; font-size: 1.1rem;");
            // maxlength limits typing to 20 characters. The uppercase style only changes how the
            // text looks, so redeemCode keeps the case the user typed.
            builder.AddAttribute(124, "maxlength", "20");
            builder.AddAttribute(125, "disabled", isRedeeming);
            builder.AddAttribute(126, "value", BindConverter.FormatValue(redeemCode));
            // Binding on oninput rather than onchange updates redeemCode on every keystroke. This
            // lets the button's disabled state and the Enter handler see the current text without
            // waiting for blur.
            builder.AddAttribute(127, "oninput", EventCallback.Factory.CreateBinder(this, value => redeemCode = value, redeemCode));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(128, ScopeAttribute);
            builder.CloseElement();
            builder.AddMarkupContent(129, "\r\n                        ");
            builder.OpenElement(130, "button");
            builder.AddAttribute(131, "class", "btn btn-primary");
            builder.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RedeemCode));
            // Disabled while a request runs or while the code is blank or only spaces, such as "
            // ".
            builder.AddAttribute(133, "disabled", isRedeeming || string.IsNullOrWhiteSpace(redeemCode));
            builder.AddAttribute(134, ScopeAttribute);
            if (isRedeeming)
            {
                builder.AddMarkupContent(135, "<span class=\"spinner-border spinner-border-sm\" role=\"status\" b-u9j1ime7d0></span>");
            }
            else
            {
                builder.OpenElement(136, "span");
                builder.AddAttribute(137, ScopeAttribute);
                builder.AddContent(138, Loc["Subscribe_RedeemButton"].Value);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Sign-out link
        builder.AddMarkupContent(139, "\r\n\r\n        ");
        builder.OpenElement(140, "div");
        builder.AddAttribute(141, "class", "text-center");
        builder.AddAttribute(142, ScopeAttribute);
        builder.OpenElement(143, "a");
        // The void href keeps the link from navigating, so only the SignOut handler runs.
        builder.AddAttribute(144, "href", "javascript:void(0);");
        builder.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SignOut));
        builder.AddAttribute(146, ScopeAttribute);
        builder.AddContent(147, Loc["Subscribe_SignOut"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The first check runs before the first render, so a user who already has access is redirected
    /// without waiting for the timer.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        LocalizationService.OnCultureChanged += HandleCultureChanged;
        
        // Check if user already has valid subscription (e.g., wasn't refreshed after subscribing)
        await CheckSubscriptionStatus();
    }

    private void HandleCultureChanged()
    {
        // The culture event may fire off the renderer's context. InvokeAsync moves StateHasChanged
        // onto it, and the task is discarded because the handler is void.
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The timer starts only on the first render, so repeated renders do not create more timers.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Start polling for subscription status changes
            subscriptionCheckTimer = new System.Timers.Timer(2000); // Check every 2 seconds
            // System.Timers.Timer raises Elapsed on a thread-pool thread and repeats by default.
            // InvokeAsync runs each check on the renderer's context.
            subscriptionCheckTimer.Elapsed += async (sender, e) => await InvokeAsync(CheckSubscriptionStatus);
            subscriptionCheckTimer.Start();
        }
    }

    /// <summary>
    /// Both services are awaited one after the other on every call, and either one reporting true
    /// is enough to redirect.
    /// </summary>
    private async Task CheckSubscriptionStatus()
    {
        // Skip if user is actively subscribing
        if (isSubscribing) return;
        
        try
        {
            bool hasActiveSubscription = await SubscriptionService.HasActiveSubscriptionAsync();
            bool isInstitutionalMember = await AuthService.IsActiveMemberAsync();

            if (hasActiveSubscription || isInstitutionalMember)
            {
                // User has access now! Redirect them
                subscriptionCheckTimer?.Stop();
                DataTransfer.NotifyAuthenticationChanged();
                
                // A 100 ms pause sits between the notification and the navigation.
                await Task.Delay(100);
                Navigation.NavigateTo("/", forceLoad: false, replace: false);
            }
        }
        catch (Exception)
        {
            // Silently ignore polling errors to avoid spamming logs on every 2-second interval
        }
    }

    private async Task OpenMembershipLink()
    {
        await Launcher.OpenAsync(new Uri("https://members.example/site/Members/Membership/Joins/Step1/SelectMembership.aspx"));
    }

    private async Task HandleSubscribeClick()
    {
        // Opens the subscription modal via centralized handler
        await ModalService.HandleUpgradeRequestAsync();
    }

    /// <summary>
    /// On success, refreshes the token and redirects. Otherwise it refreshes the token and
    /// rechecks, which redirects only if a service now reports access.
    /// </summary>
    private async Task HandleSubscriptionComplete(bool success)
    {
        if (success)
        {
            // Subscription succeeded - refresh token to get updated claims
            await AuthService.RefreshTokenAsync();
            
            // Redirect to home page after successful subscription
            DataTransfer.NotifyAuthenticationChanged();
            
            // Small delay before navigation
            await Task.Delay(100);
            Navigation.NavigateTo("/", forceLoad: false, replace: false);
        }
        else
        {
            // Canceled or error - check if we can proceed
            await AuthService.RefreshTokenAsync();
            
            // Check subscription status directly instead of relying on in-memory state
            // which might be stale after the subscription process
            await CheckSubscriptionStatus();
        }
    }

    /// <summary>
    /// Sets isSubscribing to pause polling and show the spinner. The finally block resets it even
    /// if the subscription call throws, and that exception still propagates afterwards. The finally
    /// block also runs after a successful navigation.
    /// </summary>
    private async Task OpenSubscriptionLink()
    {
        isSubscribing = true;
        StateHasChanged();
        
        try
        {
            bool success = await SubscriptionService.HandleSubscriptionActionAsync(PeldaTia.Shared.Services.SubscriptionAction.Subscribe);
            
            if (success)
            {
                // Subscription completed successfully - refresh token
                await AuthService.RefreshTokenAsync();
                DataTransfer.NotifyAuthenticationChanged();
                
                // Redirect to home page
                await Task.Delay(100);
                Navigation.NavigateTo("/", forceLoad: false, replace: false);
            }
        }
        finally
        {
            // Always reset isSubscribing after the subscription attempt completes
            isSubscribing = false;
            StateHasChanged();
            
            // Refresh token and check status to see if user now has access
            await AuthService.RefreshTokenAsync();
            await CheckSubscriptionStatus();
        }
    }

    /// <summary>
    /// Enter uses the same guards as the button. RedeemCode checks them again, so a bypassed guard
    /// still does nothing.
    /// </summary>
    private async Task HandleCodeKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter" && !string.IsNullOrWhiteSpace(redeemCode) && !isRedeeming)
        {
            await RedeemCode();
        }
    }

    /// <summary>
    /// Posts the trimmed code and then handles one of three outcomes: success, a success status
    /// whose body reports failure, or an error status. Every path ends by clearing isRedeeming and
    /// re-rendering.
    /// </summary>
    private async Task RedeemCode()
    {
        if (string.IsNullOrWhiteSpace(redeemCode) || isRedeeming)
            return;

        isRedeeming = true;
        redeemAlertMessage = null;
        StateHasChanged();

        try
        {
            // The request is sent through the client registered under the name "Authenticated".
            var client = HttpClientFactory.CreateClient("Authenticated");
            var request = new PeldaTia.Shared.Models.GroupLicense.RedeemCodeRequest
            {
                Code = redeemCode.Trim()
            };

            var response = await client.PostAsJsonAsync(ApiUrlBuilder.GroupLicenseRedeemCode(), request);

            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<PeldaTia.Shared.Models.GroupLicense.RedeemCodeResponse>();

                // Comparing to true treats both a null body and Success == false as failure.
                if (result?.Success == true)
                {
                    redeemSuccess = true;
                    redeemedOrgName = result.OrganizationName;
                    StateHasChanged();

                    // Refresh token — claims now include group license
                    await AuthService.RefreshTokenAsync();
                    DataTransfer.NotifyAuthenticationChanged();

                    // Brief pause so the success message is visible, then navigate
                    await Task.Delay(2000);
                    Navigation.NavigateTo("/", forceLoad: false, replace: false);
                }
                else
                {
                    // The server's ErrorMessage is shown when present, otherwise the localized
                    // fallback.
                    redeemAlertMessage = result?.ErrorMessage ?? Loc["Subscribe_RedeemError"];
                    redeemAlertClass = "alert-danger";
                }
            }
            else
            {
                // The fallback text is set first. If the body holds a non-blank string
                // errorMessage property, for example {"errorMessage":"Code expired"}, that text
                // replaces it.
                var errorContent = await response.Content.ReadAsStringAsync();
                redeemAlertMessage = Loc["Subscribe_RedeemError"];
                if (!string.IsNullOrWhiteSpace(errorContent))
                {
                    // Try to extract errorMessage from JSON body
                    try
                    {
                        using var doc = System.Text.Json.JsonDocument.Parse(errorContent);
                        if (doc.RootElement.TryGetProperty("errorMessage", out var msg) &&
                            msg.GetString() is string errMsg && !string.IsNullOrWhiteSpace(errMsg))
                        {
                            redeemAlertMessage = errMsg;
                        }
                    }
                    catch { }
                }
                redeemAlertClass = "alert-danger";
            }
        }
        catch (Exception)
        {
            redeemAlertMessage = Loc["Subscribe_RedeemError"];
            redeemAlertClass = "alert-danger";
        }
        finally
        {
            isRedeeming = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Unhooking the culture event stops the localization service from calling into a disposed
    /// component. The timer is stopped before it is disposed.
    /// </summary>
    public void Dispose()
    {
        LocalizationService.OnCultureChanged -= HandleCultureChanged;
        subscriptionCheckTimer?.Stop();
        subscriptionCheckTimer?.Dispose();
    }

    /// <summary>
    /// Shows the spinner, revokes the token, clears storage, waits 100 ms so the spinner can
    /// render, raises the notice and goes to the login route. An exception at any step skips the
    /// steps after it and goes straight to login.
    /// </summary>
    private async Task SignOut()
    {
        try
        {
            isLoggingOut = true;
            StateHasChanged();

            await AuthService.RevokeTokenAsync();

            // Local storage is cleared whether or not the server confirmed the revocation.
            await DataTransfer.ClearStorageAndResetState();
            
            // Brief delay to allow spinner to render
            await Task.Delay(100);
            
            DataTransfer.NotifyAuthenticationChanged();
            Navigation.NavigateTo("login", forceLoad: false, replace: false);
        }
        catch (Exception)
        {
            Navigation.NavigateTo("login", forceLoad: false, replace: false);
        }
    }
}
