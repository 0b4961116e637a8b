/*
 * Shows a card for redeeming an institutional access code. It is visible only to users who have no
 * institutional organisation and are not group license admins, and it is hidden whenever that
 * check throws. The code box is bound on each keystroke, and Enter or the button calls RedeemCode,
 * which posts the trimmed code as a RedeemCodeRequest through the HTTP client named Authenticated.
 * A successful redemption replaces the form with a success alert, then forces a token refresh and
 * raises a subscription-changed notification. Any failure leaves the form in place with an error
 * taken from the server response or a localized fallback.
 */
using System.Net.Http.Json;
using PeldaTia.Shared.Models.GroupLicense;
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.Localization;
using PeldaTia.UI.Shared.Services;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Components;

namespace PeldaTia.UI.Shared.Components.Settings;

public class OrganizationAccessCard : Microsoft.AspNetCore.Components.ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (isVisible)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card shadow-sm mb-4");
            builder.AddAttribute(2, "style", "max-width: 600px;");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "card-body");
            builder.OpenElement(5, "label");
            builder.AddAttribute(6, "class", "form-label fw-semibold");
            builder.AddContent(7, Loc["Subscribe_InstitutionalTitle"]);
            builder.CloseElement();
            builder.AddMarkupContent(8, "\r\n            ");
            builder.OpenElement(9, "p");
            builder.AddAttribute(10, "class", "text-muted small mb-2");
            builder.AddContent(11, Loc["Subscribe_InstitutionalDesc"]);
            builder.CloseElement();
            // redeemSuccess is only ever set to true, so after one successful redemption the form
            // and any error stay hidden for the life of the component.
            if (redeemSuccess)
            {
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "alert alert-success mb-0");
                builder.AddAttribute(14, "role", "alert");
                builder.OpenElement(15, "strong");
                builder.AddContent(16, Loc["Subscribe_RedeemSuccess"]);
                builder.CloseElement();
                // The organisation line is skipped when the response gave no name; redeemedOrgName
                // stays null until a success.
                if (!string.IsNullOrEmpty(redeemedOrgName))
                {
                    builder.AddMarkupContent(17, "<br>\r\n                        ");
                    builder.OpenElement(18, "span");
                    builder.AddContent(19, string.Format((string)Loc["Subscribe_RedeemSuccessOrg"], redeemedOrgName));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                if (!string.IsNullOrEmpty(alertMessage))
                {
                    builder.OpenElement(20, "div");
                    builder.AddAttribute(21, "class", "alert alert-danger mb-2 py-2");
                    builder.AddAttribute(22, "role", "alert");
                    builder.AddAttribute(23, "style", "font-size: 0.9rem;");
                    builder.AddContent(24, alertMessage);
                    builder.CloseElement();
                }
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "style", "display: flex; gap: 0.5rem;");
                builder.OpenElement(27, "input");
                builder.AddAttribute(28, "type", "text");
                builder.AddAttribute(29, "class", "form-control");
                builder.AddAttribute(30, "placeholder", (string)Loc["Subscribe_CodePlaceholder"]);
                builder.AddAttribute(31, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, HandleCodeKeyDown));
                // text-transform only changes how the code looks. The value sent is the text as
                // typed, trimmed but not upper-cased.
                builder.AddAttribute(32, "style", "flex: 1; text-transform: uppercase; letter-spacing: 0.1em; font-family: monospace; font-size: 1.1rem;");
                builder.AddAttribute(33, "maxlength", "20");
                builder.AddAttribute(34, "disabled", isRedeeming);
                builder.AddAttribute(35, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(redeemCode));
                // Binding on oninput updates redeemCode on every keystroke. This lets the button's
                // disabled state follow the text and lets HandleCodeKeyDown see the current code.
                builder.AddAttribute(36, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, value => redeemCode = value, redeemCode));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(37, "\r\n                    ");
                builder.OpenElement(38, "button");
                builder.AddAttribute(39, "class", "btn btn-primary");
                builder.AddAttribute(40, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RedeemCode));
                // Blocked for blank or whitespace-only codes as well as during a request.
                builder.AddAttribute(41, "disabled", isRedeeming || string.IsNullOrWhiteSpace(redeemCode));
                if (isRedeeming)
                {
                    builder.AddMarkupContent(42, "<span class=\"spinner-border spinner-border-sm\" role=\"status\"></span>");
                }
                else
                {
                    builder.OpenElement(43, "span");
                    builder.AddContent(44, Loc["Subscribe_RedeemButton"]);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;
    [Inject] private DataTransferService DataTransfer { get; set; } = default!;
    [Inject] private IApiUrlBuilder ApiUrlBuilder { get; set; } = default!;
    [Inject] private IHttpClientFactory HttpClientFactory { get; set; } = default!;
    [Inject] private AuthService AuthService { get; set; } = default!;

    private bool isVisible;
    private bool isRedeeming;
    private bool redeemSuccess;
    private string redeemedOrgName;
    private string redeemCode = string.Empty;
    private string? alertMessage;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            var orgCode = await AuthService.GetInstitutionalAccessOrgAsync();
            var isGroupAdmin = await AuthService.IsGroupLicenseAdminAsync();

            // Ascunde cardul pentru utilizatori cu acces instituțional sau care sunt GroupLicenseAdmin
            // (managerii de licențe grup nu ar trebui să vadă opțiunea de resuscrie pentru ei înșiși)
            isVisible = string.IsNullOrEmpty(orgCode) && !isGroupAdmin;
        }
        catch
        {
            // Any exception from either AuthService call hides the card rather than failing the
            // page.
            isVisible = false;
        }
    }

    private async Task HandleCodeKeyDown(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs e)
    {
        // Enter adds no text, so redeemCode already holds the typed code when this runs.
        if (e.Key == "Enter" && !string.IsNullOrWhiteSpace(redeemCode) && !isRedeeming)
        {
            await RedeemCode();
        }
    }

    private async Task RedeemCode()
    {
        // Checked again here because the button calls this directly, and a second request does not
        // start while one is pending.
        if (string.IsNullOrWhiteSpace(redeemCode) || isRedeeming)
            return;

        isRedeeming = true;
        alertMessage = null;
        // Renders before the first await so the spinner shows and the input is disabled while the
        // request runs.
        StateHasChanged();

        try
        {
            var httpClient = HttpClientFactory.CreateClient("Authenticated");
            var request = new RedeemCodeRequest { Code = redeemCode.Trim() };

            var response = await httpClient.PostAsJsonAsync(ApiUrlBuilder.GroupLicenseRedeemCode(), request);

            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<RedeemCodeResponse>();
                // A success status with a null body, or with Success false, counts as failure. The
                // server's ErrorMessage is shown if present, otherwise the localized error.
                if (result?.Success == true)
                {
                    redeemSuccess = true;
                    redeemedOrgName = result.OrganizationName;
                    // Renders the success alert before awaiting the token refresh.
                    StateHasChanged();

                    // Refresh the token after redeeming
                    await AuthService.RefreshTokenAsync(forceRefresh: true);
                    // Runs only after the refresh completes. If the refresh throws, the catch
                    // below sets alertMessage, but because redeemSuccess is already true the alert
                    // is not rendered, and this notification is skipped.
                    DataTransfer.NotifySubscriptionChanged();
                }
                else
                {
                    alertMessage = result?.ErrorMessage ?? (string)Loc["Subscribe_RedeemError"];
                }
            }
            else
            {
                alertMessage = await ExtractErrorMessageAsync(response);
            }
        }
        catch (Exception ex)
        {
            // Covers network failures and unreadable success bodies alike. Only the exception
            // message goes to the console, and the user sees the generic localized error.
            Console.WriteLine("Error redeeming access code: " + ex.Message);
            alertMessage = (string)Loc["Subscribe_RedeemError"];
        }
        finally
        {
            isRedeeming = false;
            StateHasChanged();
        }
    }

    private async Task<string> ExtractErrorMessageAsync(HttpResponseMessage response)
    {
        // The body is read as text first, so an empty or non-JSON body still falls through to the
        // localized message.
        var rawBody = await response.Content.ReadAsStringAsync();
        if (!string.IsNullOrWhiteSpace(rawBody))
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(rawBody);
                // The property match is case-sensitive, so only a top-level errorMessage is found.
                // A root that is not an object, or a value that is neither a string nor null,
                // throws and is caught below.
                if (doc.RootElement.TryGetProperty("errorMessage", out var errorMessageProp))
                {
                    var errorMessage = errorMessageProp.GetString();
                    if (!string.IsNullOrWhiteSpace(errorMessage))
                    {
                        return errorMessage;
                    }
                }
            }
            catch
            {
                // Ignore JSON parse errors and return localized fallback.
            }
        }

        return (string)Loc["Subscribe_RedeemError"];
    }
}
