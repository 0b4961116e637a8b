/*
 * Renders the sign-in page as a hand-built render tree and offers three ways to sign in: an
 * automatic Windows domain sign-in during initialization, a saved-credential prompt, and the typed
 * username/password form. The flags isCheckingDomain and isLoggingIn decide whether a spinner or
 * the form is drawn, and they also gate the saved-password prompt and repeated submits. Every
 * successful path ends in HandleSuccessfulLogin, which reconciles stored per-user state in
 * DataTransferService and then navigates to a return URL or the root. The recovery and
 * registration links push native MAUI pages onto the current window's navigation stack rather than
 * routing inside the web view.
 */
using PeldaTia.Desktop.Pages;
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.Components;
using PeldaTia.UI.Shared.FeatureFlags;
using PeldaTia.UI.Shared.Services;
using PeldaTia.UI.Shared.Utilities;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Security.Principal;

namespace PeldaTia.Desktop.Components.Pages
{
    /// <summary>
    /// Purpose:
    /// - Implements the logic for handling user login functionality, including UI state management
    ///   and navigation to account recovery and account creation pages.
    /// </summary>
    [Route("/login")]
    [Layout(typeof(PeldaTia.Desktop.Components.Layout.LoginLayout))]
    public class Login : ComponentBase
    {
        /// <summary>
        /// Form model checked by DataAnnotationsValidator; an empty string in either property fails
        /// its Required rule, so the form does not raise OnValidSubmit until both are filled.
        /// </summary>
        private sealed class Credentials
        {
            [Required(ErrorMessage = "Username is required")]
            public string Username { get; set; } = string.Empty;

            [Required(ErrorMessage = "Password is required")]
            public string Password { get; set; } = string.Empty;
        }

        /// <summary>
        /// Starts true so the first render shows the spinner instead of the form while
        /// TryDomainLoginAsync runs; that method's finally block clears it.
        /// </summary>
        private bool isCheckingDomain = true;
        /// <summary>
        /// Set for the whole of SubmitLogin; it swaps the submit button for a spinner and makes
        /// SubmitLogin and TryUseSavedPasswordAsync return early, so a second attempt cannot start
        /// while one is in flight.
        /// </summary>
        private bool isLoggingIn;
        /// <summary>
        /// Single instance bound to the EditForm; the saved-credential path writes into it directly
        /// before submitting.
        /// </summary>
        private readonly Credentials credentials = new();
        /// <summary>
        /// Shown below the card whenever it is non-empty; SubmitLogin clears it at the start of
        /// each attempt.
        /// </summary>
        private string? errorMessage;
        /// <summary>
        /// Static, so every instance of this page in the process shares it: once the automatic
        /// saved-password prompt has run, coming back to the login page does not prompt again.
        /// </summary>
        private static bool autoPromptAttempted;

        /// <summary>
        /// IsSupported on this service decides both whether the saved-password link is drawn and
        /// whether the automatic prompt runs.
        /// </summary>
        [Inject] private ICredentialPickerService CredentialPicker { get; set; } = default!;
        [Inject] private IFeatureFlags FeatureFlags { get; set; } = default!;
        [Inject] private DataTransferService DataTransfer { get; set; } = default!;
        [Inject] private PeldaTia.Shared.Services.AuthService AuthService { get; set; } = default!;
        [Inject] private NavigationManager Navigation { get; set; } = default!;
        [Inject] private System.Net.Http.HttpClient Http { get; set; } = default!;

        [Inject] private Microsoft.Extensions.Configuration.IConfiguration Configuration { get; set; } = default!;

        // The domain sign-in key is the deployment's setting (DomainAuth:Key), not built into the program.
        private string DomainKey => Configuration["DomainAuth:Key"] ?? string.Empty;

        /// <summary>
        /// Style block emitted at the top of the page's render tree; its rules override the
        /// background and position of main for light and dark themes while this component is
        /// rendered.
        /// </summary>
        private const string PageStyles = @"<style>
    html::after {
        background: #007cb2 !important;
    }
    html[data-theme=""dark""]::after {
        background: #0a1628 !important;
    }
    main {
        top: 0px !important;
        position: relative;
        background: linear-gradient(135deg, #0d5384, #007cb2);
    }
    [data-theme=""dark""] main {
        background: linear-gradient(135deg, #0a1628, #122240);
    }
</style>
";

        /// <summary>
        /// The spinner (sequence 6–7) and the EditForm (8–11) sit in opposite branches with
        /// distinct sequence numbers, so switching states replaces one subtree with the other.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, PageStyles);

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "login-surface");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "login-card");
            builder.AddMarkupContent(5, "<div class=\"logo-wrap\"><img src=\"img/link_title_logo.svg\" alt=\"BELDATIX Link logo\" class=\"brand-logo\"></div>");

            // While the domain check runs only the spinner is drawn, so nothing can be typed or
            // submitted before TryDomainLoginAsync finishes.
            if (isCheckingDomain)
            {
                builder.OpenComponent<LogoSpinner>(6);
                builder.AddComponentParameter(7, "Message", "Checking credentials...");
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<EditForm>(8);
                builder.AddComponentParameter(9, "Model", credentials);
                builder.AddComponentParameter(10, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SubmitLogin));
                // The form body ignores its EditContext and reuses BuildLoginForm, which reads the
                // current fields and flags each time it renders.
                builder.AddAttribute(11, "ChildContent", (RenderFragment<EditContext>)(_ => BuildLoginForm));
                builder.CloseComponent();
            }

            // Drawn outside both branches, so an error from the domain attempt stays visible after
            // the form appears.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                builder.OpenElement(12, "p");
                builder.AddAttribute(13, "class", "error");
                builder.AddContent(14, errorMessage);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Builds the form contents: validators, the two bound inputs, the submit control, and a
        /// link row whose entries depend on the feature flag and on picker support.
        /// </summary>
        private void BuildLoginForm(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DataAnnotationsValidator>(0);
            builder.CloseComponent();
            builder.OpenComponent<ValidationSummary>(1);
            builder.CloseComponent();

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "mb-2");
            builder.AddMarkupContent(4, "<label for=\"username\">Username</label>");
            builder.OpenComponent<InputText>(5);
            builder.AddComponentParameter(6, "id", "username");
            builder.AddComponentParameter(7, "name", "username");
            builder.AddComponentParameter(8, "autocomplete", "username");
            builder.AddComponentParameter(9, "class", "form-control");
            builder.AddComponentParameter(10, "tabindex", "0");
            // Value, ValueChanged and ValueExpression together make the two-way binding; the
            // expression is what lets validation messages attach to the Username field.
            builder.AddComponentParameter(11, "Value", credentials.Username);
            builder.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<string>(this, value => credentials.Username = value));
            builder.AddComponentParameter(13, "ValueExpression", (Expression<Func<string>>)(() => credentials.Username));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "mb-4");
            builder.AddMarkupContent(16, "<label for=\"password\">Password</label>");
            builder.OpenComponent<InputText>(17);
            builder.AddComponentParameter(18, "id", "password");
            builder.AddComponentParameter(19, "name", "password");
            builder.AddComponentParameter(20, "type", "password");
            builder.AddComponentParameter(21, "autocomplete", "current-password");
            builder.AddComponentParameter(22, "class", "form-control");
            builder.AddComponentParameter(23, "tabindex", "1");
            builder.AddComponentParameter(24, "Value", credentials.Password);
            builder.AddComponentParameter(25, "ValueChanged", EventCallback.Factory.Create<string>(this, value => credentials.Password = value));
            builder.AddComponentParameter(26, "ValueExpression", (Expression<Func<string>>)(() => credentials.Password));
            builder.CloseComponent();
            builder.CloseElement();

            // During a submit the button is removed, so neither Enter nor a click can raise a
            // second OnValidSubmit.
            if (isLoggingIn)
            {
                builder.OpenComponent<LogoSpinner>(27);
                builder.AddComponentParameter(28, "Message", "Logging in...");
                builder.CloseComponent();
            }
            else
            {
                builder.AddMarkupContent(29, "<button type=\"submit\" class=\"btn-primary w-100\" tabindex=\"2\">Log In</button>");
            }

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "login-links text-center mt-3 small");

            // The authorized-users notice and the create-account link further down are mutually
            // exclusive on AllowAccountCreation.
            if (!FeatureFlags.AllowAccountCreation)
            {
                builder.AddMarkupContent(32, "<p style=\"font-weight: bold; color: var(--text-secondary, #6a6a6a)\">This app is for authorized Contoso Society (BELDATIX) users. Please sign in with your BELDATIX credentials.</p>");
            }

            // Manual trigger for the same picker flow the automatic prompt uses; it is not limited
            // by autoPromptAttempted.
            if (CredentialPicker.IsSupported)
            {
                builder.OpenElement(33, "a");
                builder.AddAttribute(34, "href", "javascript:void(0);");
                builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TryUseSavedPasswordAsync));
                builder.AddContent(36, "Use a saved password");
                builder.CloseElement();
                builder.AddMarkupContent(37, "<br>");
            }

            // Links carry no real href; their click handlers push native pages instead.
            builder.OpenElement(38, "a");
            builder.AddAttribute(39, "href", "javascript:void(0);");
            builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenForgotUsername));
            builder.AddContent(41, "Forgot username?");
            builder.CloseElement();

            builder.AddMarkupContent(42, "<span> | </span>");

            builder.OpenElement(43, "a");
            builder.AddAttribute(44, "href", "javascript:void(0);");
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenForgotPassword));
            builder.AddContent(46, "Forgot password?");
            builder.CloseElement();

            if (FeatureFlags.AllowAccountCreation)
            {
                builder.AddMarkupContent(47, "<br>");
                builder.OpenElement(48, "a");
                builder.AddAttribute(49, "href", "javascript:void(0);");
                builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenRegister));
                builder.AddContent(51, "Create a new account");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // Returns the page of the first MAUI window, if any.
        private static Microsoft.Maui.Controls.Page? GetCurrentPage()
        {
            var app = Microsoft.Maui.Controls.Application.Current;
            if (app == null)
            {
                return null;
            }

            // Only the first window is considered; no application, no windows, or a window without
            // a page yields null, and callers then report that navigation is not available.
            return app.Windows.FirstOrDefault()?.Page;
        }

        private void OnInput() => StateHasChanged();

        /// <summary>
        /// Initializes the login page by checking login status and domain authentication.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // An already-authenticated user goes straight to the root; the domain check is skipped
            // and isCheckingDomain stays true, so the spinner shows until navigation leaves the
            // page.
            if (await AuthService.IsAuthenticatedAsync())
            {
                Navigation.NavigateTo("/", forceLoad: false, replace: false);
                return;
            }

            // Awaited during initialization, so the form first appears only after this attempt
            // returns.
            await TryDomainLoginAsync();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Runs after every render but prompts only when the form is visible, the picker is
            // supported and no prompt has happened yet in this process. Example: the first render
            // shows the spinner, so it returns; the render requested from TryDomainLoginAsync's
            // finally block has both flags false and the prompt fires.
            if (isCheckingDomain || isLoggingIn || autoPromptAttempted || !CredentialPicker.IsSupported)
            {
                return;
            }

            // Set before awaiting the picker, so renders that happen during the prompt cannot
            // start a second one.
            autoPromptAttempted = true;
            await TryUseSavedPasswordAsync();
        }

        /// <summary>
        /// Shared by the automatic prompt and the link. Any exception from the picker is swallowed
        /// and the form stays as it was; SubmitLogin catches and reports its own failures.
        /// </summary>
        private async Task TryUseSavedPasswordAsync()
        {
            if (isLoggingIn)
            {
                return;
            }

            try
            {
                var saved = await CredentialPicker.PickSavedCredentialAsync();
                // isLoggingIn is checked again after the await because a typed submit may have
                // started while the picker was open.
                if (saved is null || isLoggingIn)
                {
                    return;
                }

                credentials.Username = saved.Username;
                credentials.Password = saved.Password;
                // Re-renders so the chosen values show in the inputs before the request starts;
                // SubmitLogin is called directly, so the form's Required validation is not applied
                // on this path.
                StateHasChanged();
                await SubmitLogin();
            }
            catch
            {
                // Autofill is best-effort; the typed form remains available.
            }
        }

        /// <summary>
        /// Attempts a password-less sign-in for the current Windows account. A request is sent only
        /// when a principal name with the expected domain suffix is found; otherwise, or on any
        /// exception, it falls through and the finally block reveals the form.
        /// </summary>
        private async Task TryDomainLoginAsync()
        {
            isCheckingDomain = true;
            StateHasChanged();

            try
            {
                // Disposed when the try block ends; GetWindowsUserInfo opens its own identity
                // separately.
                using var identity = WindowsIdentity.GetCurrent();
                var email = identity?.User != null ? GetUserPrincipalName(identity) : null;

                if (!string.IsNullOrEmpty(email) &&
                    email.EndsWith("@beldatix.example", StringComparison.OrdinalIgnoreCase))
                {
                    // The email element of this tuple is always null, so DomainLoginAsync gets the
                    // principal name as its first argument and null for the Windows email.
                    var (username, emailFromWindows, displayName) = GetWindowsUserInfo();
                    var (success, error) = await AuthService.DomainLoginAsync(
                        email,
                        DomainKey,
                        username,
                        emailFromWindows,
                        displayName
                    );

                    // Exceptions from HandleSuccessfulLogin are caught here and shown, not
                    // swallowed by the outer catch; the return still passes through finally, which
                    // clears isCheckingDomain.
                    if (success)
                    {
                        try
                        {
                            await HandleSuccessfulLogin();
                        }
                        catch (Exception ex)
                        {
                            errorMessage = $"Login failed: {ex.Message}";
                        }
                        return;
                    }

                    // A failure with no error text leaves errorMessage unchanged, so the form
                    // appears without a message.
                    if (!string.IsNullOrEmpty(error))
                    {
                        errorMessage = error;
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail, show username/password form
            }
            finally
            {
                isCheckingDomain = false;
                StateHasChanged();
            }
        }

        private string? GetUserPrincipalName(WindowsIdentity identity)
        {
            try
            {
                // Try UPN claim first
                var upnClaim = identity.Claims.FirstOrDefault(c =>
                    c.Type == ClaimTypes.Upn ||
                    c.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn");

                if (upnClaim != null)
                {
                    return upnClaim.Value;
                }

                // Fallback: try to construct from DOMAIN\username
                var name = identity.Name;
                if (!string.IsNullOrEmpty(name) && name.Contains('\\'))
                {
                    // Example: a matching prefix with user jsmith gives jsmith followed by the
                    // domain suffix; a name with two backslashes splits into three parts and is
                    // rejected.
                    var parts = name.Split('\\');
                    if (parts.Length == 2 && parts[0].Equals("BELDATIX", StringComparison.OrdinalIgnoreCase))
                    {
                        return $"{parts[1]}@beldatix.example";
                    }
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Example: DOMAIN\jsmith gives ("jsmith", null, "Jsmith"), taking the second
        /// backslash-separated segment. A name without a backslash, or an empty user part
        /// (username[0] throws and is caught), returns three nulls.
        /// </summary>
        private (string? Username, string? Email, string? DisplayName) GetWindowsUserInfo()
        {
            try
            {
                using var identity = WindowsIdentity.GetCurrent();

                if (identity?.Name != null && identity.Name.Contains('\\'))
                {
                    var username = identity.Name.Split('\\')[1];
                    var displayName = char.ToUpper(username[0]) + username.Substring(1);

                    return (username, null, displayName);
                }
            }
            catch (Exception)
            {
                // Silently fail
            }

            return (null, null, null);
        }

        /// <summary>Completes a successful login: loads data and navigates.</summary>
        private async Task HandleSuccessfulLogin()
        {
            // Load data transfer first
            await DataTransfer.LoadFromStorage();

            // After successful authentication, fetch the user ID from the token
            var authenticatedUserId = await AuthService.GetUserIdAsync();

            // Compare the authenticated user ID with the one from DataTransferService
            if (authenticatedUserId != DataTransfer.UserId)
            {
                // When the stored user id differs from the authenticated one, the stored state is
                // wiped before the new id and counters are written, so the previous user's data
                // does not carry over; a returning user keeps the loaded state.
                await DataTransfer.ClearStorageAndResetState();
                DataTransfer.UserId = authenticatedUserId;

                // Hydrate counters for the newly authenticated user
                DataTransfer.RemainingMessages = await AuthService.GetRemainingMessagesAsync();
                DataTransfer.HasUnreadAnnouncements = await AuthService.HasUnreadAnnouncementsAsync();

                // Saved only in the changed-user branch; for the same user the loaded state is
                // already what is stored.
                await DataTransfer.SaveToStorage();
            }

            // Notify all listeners about authentication change
            DataTransfer.NotifyAuthenticationChanged();

            // Use the pending return URL, falling back to the persisted one, which is consumed either way.
            var persistedReturnUrl = await DataTransfer.ConsumePersistentReturnUrlAsync();
            // The in-memory return URL wins over the persisted one, but the persisted one has
            // already been consumed either way.
            var returnUrl = DataTransfer.PostLoginReturnUrl ?? persistedReturnUrl;
            if (!string.IsNullOrEmpty(returnUrl))
            {
                // Cleared before navigating so a later login does not reuse it.
                DataTransfer.PostLoginReturnUrl = null;
                Navigation.NavigateTo(returnUrl, forceLoad: false, replace: false);
            }
            else
            {
                Navigation.NavigateTo("/", forceLoad: false, replace: false);
            }
        }

        /// <summary>
        /// Bound as a click handler and awaited by no caller, so every failure is caught here and
        /// shown. EventCallback treats this void method as done at its first await, so later
        /// changes to errorMessage call StateHasChanged themselves.
        /// </summary>
        private async void OpenForgotPassword()
        {
            try
            {
                var currentPage = GetCurrentPage();
                var navigation = currentPage?.Navigation;
                if (navigation != null)
                {
                    await navigation.PushAsync(new ForgotPasswordPage());
                }
                else
                {
                    errorMessage = "Navigation not available";
                    StateHasChanged();
                }
            }
            catch (Exception ex)
            {
                errorMessage = $"Navigation error: {ex.Message}";
                StateHasChanged();
            }
        }

        /// <summary>
        /// Same pattern as OpenForgotPassword, pushing the username-recovery page.
        /// </summary>
        private async void OpenForgotUsername()
        {
            try
            {
                var currentPage = GetCurrentPage();
                var navigation = currentPage?.Navigation;

                if (navigation != null)
                {
                    await navigation.PushAsync(new ForgotUsernamePage());
                }
                else
                {
                    errorMessage = "Navigation not available";
                    StateHasChanged();
                }
            }
            catch (Exception ex)
            {
                errorMessage = $"Navigation error: {ex.Message}";
                StateHasChanged();
            }
        }

        /// <summary>
        /// Same pattern; reachable only when AllowAccountCreation is set and the link is drawn.
        /// </summary>
        private async void OpenRegister()
        {
            try
            {
                var currentPage = GetCurrentPage();
                var navigation = currentPage?.Navigation;
                if (navigation != null)
                {
                    await navigation.PushAsync(new RegisterPage());
                }
                else
                {
                    errorMessage = "Navigation not available";
                    StateHasChanged();
                }
            }
            catch (Exception ex)
            {
                errorMessage = $"Navigation error: {ex.Message}";
                StateHasChanged();
            }
        }

        /// <summary>
        /// Shared submit path for the form and the saved-credential flow. The isLoggingIn guard
        /// drops re-entrant calls, and the credentials are copied before the render so later edits
        /// do not change this request.
        /// </summary>
        private async Task SubmitLogin()
        {
            if (isLoggingIn)
            {
                return;
            }

            var username = credentials.Username;
            var password = credentials.Password;

            isLoggingIn = true;
            errorMessage = null;
            StateHasChanged();

            try
            {
                var (success, error) = await AuthService.LoginAsync(username, password);

                if (success)
                {
                    await HandleSuccessfulLogin();
                }
                else
                {
                    // An empty or whitespace error text falls back to a generic message.
                    errorMessage = string.IsNullOrWhiteSpace(error)
                        ? "Incorrect username or password."
                        : error;
                }
            }
            catch (Exception ex)
            {
                errorMessage = $"Login failed: {ex.Message}";
            }
            finally
            {
                // Reset in every outcome, success and exception included, so the button comes back
                // if the page is still shown.
                isLoggingIn = false;
                StateHasChanged();
            }
        }
    }
}
