/*
 * Builds a Bootstrap modal that describes a subscription and lets the user subscribe, writing its
 * markup directly into the render tree instead of through a Razor template. The body shows either
 * a price-loading spinner or the member and non-member prices, the viewer's own price once
 * membership is known, the included features, and billing text. On initialization the component
 * listens for culture changes so all localized strings re-render, then checks membership once
 * through AuthService. The Subscribe button calls the subscription service, passes the boolean
 * result to the parent, and on success hides the modal through JS interop. Dispose removes the
 * culture handler added in OnInitialized.
 */
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.Localization;
using PeldaTia.UI.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using SubscriptionAction = PeldaTia.Shared.Services.SubscriptionAction;

namespace PeldaTia.UI.Shared.Components;

public class SubscriptionDetailsModal : ComponentBase, IDisposable
{
    [Inject] private ILocalizationService LocalizationService { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;
    
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private AuthService AuthService { get; set; } = default!;
    [Inject] private ISubscriptionService SubscriptionService { get; set; } = default!;

    [Parameter]
    public EventCallback<bool> OnSubscriptionComplete { get; set; }

    /// <summary>
    /// Price strings are shown exactly as given. They are inserted into localized templates with
    /// string.Format, so each template needs a {0} placeholder.
    /// </summary>
    [Parameter]
    public string MemberPrice { get; set; } = "$9.99";

    [Parameter]
    public string NonMemberPrice { get; set; } = "$19.99";

    /// <summary>
    /// While true, the whole body becomes a spinner. The price list, the personal-price alert, the
    /// features and the agreement text are not rendered.
    /// </summary>
    [Parameter]
    public bool IsLoadingPrices { get; set; } = false;

    private bool isProcessing = false;
    /// <summary>
    /// Stays null until OnInitializedAsync finishes. While null, the personal-price alert is
    /// skipped, so the alert appears on a later render once the membership check returns.
    /// </summary>
    private bool? isActiveMember;

    /// <summary>
    /// Sequence numbers are fixed per source position and are not computed at run time. Each branch
    /// uses its own numbers so the diffing algorithm can match elements between renders. Every
    /// OpenElement must be matched by a CloseElement, or the tree nesting breaks.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<style>\n    h6 {\n        text-decoration: underline;\n    }\n    ul {\n        list-style: initial;\n    }\n</style>\n");

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "modal fade");
        builder.AddAttribute(3, "id", "subscriptionDetailsModal");
        builder.AddAttribute(4, "tabindex", "-1");
        builder.AddAttribute(5, "aria-labelledby", "subscriptionDetailsModalLabel");
        builder.AddAttribute(6, "aria-hidden", "true");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "modal-dialog");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "modal-content");

        // Header
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "modal-header");
        builder.OpenElement(13, "h5");
        builder.AddAttribute(14, "class", "modal-title");
        builder.AddAttribute(15, "id", "subscriptionDetailsModalLabel");
        builder.AddContent(16, Loc["SubDetails_Title"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n");
        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "type", "button");
        builder.AddAttribute(20, "class", "btn-close");
        builder.AddAttribute(21, "data-bs-dismiss", "modal");
        builder.AddAttribute(22, "aria-label", Loc["Common_Close"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n");

        // Body
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "modal-body");
        if (IsLoadingPrices)
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "text-center py-3");
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "spinner-border text-primary");
            builder.AddAttribute(30, "role", "status");
            builder.OpenElement(31, "span");
            builder.AddAttribute(32, "class", "visually-hidden");
            builder.AddContent(33, Loc["Common_Loading"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(34, "\n");
            builder.OpenElement(35, "p");
            builder.AddAttribute(36, "class", "mt-2");
            builder.AddContent(37, Loc["SubDetails_LoadingPrices"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(38, "h6");
            builder.AddAttribute(39, "class", "mb-3");
            builder.AddContent(40, Loc["SubDetails_DetailsTitle"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(41, "\n");
            builder.OpenElement(42, "ul");
            builder.OpenElement(43, "li");
            builder.OpenElement(44, "strong");
            builder.AddContent(45, Loc["SubDetails_Length"].Value);
            builder.CloseElement();
            builder.AddContent(46, " ");
            builder.AddContent(47, Loc["SubDetails_LengthValue"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(48, "\n");
            builder.OpenElement(49, "li");
            builder.OpenElement(50, "strong");
            builder.AddContent(51, Loc["SubDetails_Price"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(52, "\n");
            builder.OpenElement(53, "ul");
            builder.OpenElement(54, "li");
            // For example, a template of "Members: {0}" with MemberPrice "$9.99" renders "Members:
            // $9.99".
            builder.AddContent(55, string.Format(Loc["SubDetails_MemberPrice"].Value, MemberPrice));
            builder.CloseElement();
            builder.AddMarkupContent(56, "\n");
            builder.OpenElement(57, "li");
            builder.AddContent(58, string.Format(Loc["SubDetails_NonMemberPrice"].Value, NonMemberPrice));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            if (isActiveMember.HasValue)
            {
                var isMember = isActiveMember.Value;
                builder.OpenElement(59, "div");
                // A member gets the class "alert alert-success mb-3". A non-member gets "alert
                // alert-info mb-3".
                builder.AddAttribute(60, "class", "alert " + (isMember ? "alert-success" : "alert-info") + " mb-3");
                builder.OpenElement(61, "strong");
                // The headline price is chosen from membership. It is MemberPrice when isMember is
                // true and NonMemberPrice otherwise.
                builder.AddContent(62, string.Format(Loc["SubDetails_YourPrice"].Value, isMember ? MemberPrice : NonMemberPrice));
                builder.CloseElement();
                builder.AddMarkupContent(63, "\n");
                builder.OpenElement(64, "div");
                builder.AddAttribute(65, "class", "small mt-1");
                if (isMember)
                {
                    builder.OpenElement(66, "span");
                    builder.AddContent(67, Loc["SubDetails_MemberDiscount"].Value);
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(68, "span");
                    builder.AddContent(69, Loc["SubDetails_NonMemberRate"].Value);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(70, "h6");
            builder.AddAttribute(71, "class", "mb-3");
            builder.AddContent(72, Loc["SubDetails_WhatsIncluded"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(73, "\n");
            builder.OpenElement(74, "ul");
            builder.OpenElement(75, "li");
            builder.AddContent(76, Loc["SubDetails_Feature1"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(77, "\n");
            builder.OpenElement(78, "li");
            builder.AddContent(79, Loc["SubDetails_Feature2"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(80, "\n");
            builder.OpenElement(81, "li");
            builder.AddContent(82, Loc["SubDetails_Feature3"].Value);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(83, "h6");
            builder.AddAttribute(84, "class", "mb-3");
            builder.AddContent(85, Loc["SubDetails_Billing"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(86, "\n");
            builder.OpenElement(87, "p");
            builder.AddContent(88, Loc["SubDetails_BillingDesc"].Value);
            builder.CloseElement();

            builder.OpenElement(89, "h6");
            builder.AddAttribute(90, "class", "mb-3");
            builder.AddContent(91, Loc["SubDetails_ManageSub"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(92, "\n");
            builder.OpenElement(93, "p");
            builder.AddContent(94, Loc["SubDetails_ManageSubDesc"].Value);
            builder.CloseElement();

            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "mt-3 pt-3 border-top");
            builder.OpenElement(97, "small");
            builder.AddAttribute(98, "class", "text-muted");
            // Casting to MarkupString makes the localized value render as raw HTML instead of
            // encoded text, so the resource string can carry markup.
            builder.AddContent(99, (MarkupString)Loc["SubDetails_Agreement"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(100, "\n");

        // Footer
        builder.OpenElement(101, "div");
        builder.AddAttribute(102, "class", "modal-footer");
        builder.OpenElement(103, "button");
        builder.AddAttribute(104, "type", "button");
        builder.AddAttribute(105, "class", "btn btn-secondary");
        builder.AddAttribute(106, "data-bs-dismiss", "modal");
        builder.AddContent(107, Loc["Common_Cancel"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(108, "\n");
        builder.OpenElement(109, "button");
        builder.AddAttribute(110, "type", "button");
        builder.AddAttribute(111, "class", "btn btn-primary");
        // Creating the callback with this as receiver makes Blazor re-render this component after
        // HandleSubscribe completes.
        builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSubscribe));
        // Disabling the button while a request is in flight blocks repeat clicks. Blazor leaves
        // the attribute out entirely when the value is false.
        builder.AddAttribute(113, "disabled", isProcessing);
        if (isProcessing)
        {
            builder.AddMarkupContent(114, "<span class=\"spinner-border spinner-border-sm me-2\" role=\"status\" aria-hidden=\"true\"></span>\n");
            builder.OpenElement(115, "span");
            builder.AddContent(116, Loc["Common_Processing"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(117, "span");
            builder.AddContent(118, Loc["SubDetails_Subscribe"].Value);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
    
    protected override void OnInitialized()
    {
        // OnInitialized runs before OnInitializedAsync, so the handler is attached before the
        // first await.
        LocalizationService.OnCultureChanged += HandleCultureChanged;
    }
    
    private void HandleCultureChanged()
    {
        // The culture event may be raised outside the renderer's synchronization context.
        // InvokeAsync moves StateHasChanged onto it, and the returned task is discarded on
        // purpose.
        _ = InvokeAsync(StateHasChanged);
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Check authentication and membership status once
            if (await AuthService.IsAuthenticatedAsync())
            {
                isActiveMember = await AuthService.IsActiveMemberAsync();
            }
            else
            {
                isActiveMember = false;
            }
        }
        catch (Exception)
        {
            // If there's an error checking status, default to false
            isActiveMember = false;
        }
    }

    private async Task HandleSubscribe()
    {
        // Setting the flag and rendering right away shows the spinner and the disabled button
        // before the service call is awaited.
        isProcessing = true;
        StateHasChanged();

        try
        {
            // The service returns a boolean result. An exception thrown here skips both the parent
            // callback and the close, and it propagates once the finally block has run.
            var success = await SubscriptionService.HandleSubscriptionActionAsync(SubscriptionAction.Subscribe);
            // The parent is notified on both success and failure, so it can react to either
            // outcome.
            await OnSubscriptionComplete.InvokeAsync(success);
            
            if (success)
            {
                // Only a successful subscription hides the modal. A failed one leaves it open for
                // the user to retry or cancel.
                await CloseModal();
            }
        }
        finally
        {
            // Because this runs in finally, the button is re-enabled even when the service throws.
            isProcessing = false;
            StateHasChanged();
        }
    }

    private async Task CloseModal()
    {
        // Calls a page-level JavaScript function by name. The selector must match the id attribute
        // given to the outer div in BuildRenderTree.
        await JS.InvokeVoidAsync("bootstrapInterop.hideModal", "#subscriptionDetailsModal");
    }
    
    public void Dispose()
    {
        // Detaching the handler stops the localization service from keeping this component alive
        // and calling StateHasChanged on it after disposal.
        LocalizationService.OnCultureChanged -= HandleCultureChanged;
    }
}
