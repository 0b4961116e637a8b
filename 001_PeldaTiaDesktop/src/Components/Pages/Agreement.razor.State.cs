/*
 * Holds the agreement page's shared state: the required agreement's details as loaded from the
 * server, the reading and tick-box progress that gates submission, a guard against double
 * submission, and the injected services the page logic uses.
 */
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.Localization;
using PeldaTia.UI.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace PeldaTia.Desktop.Components.Pages;

public partial class Agreement
{
    private string? Title;
    private DateTime? EffectiveDate;
    private string? HtmlContent;
    private int? AgreementId;
    private DateTime? DateAgreed;
    private bool HasAcceptedRequiredAgreements;
    private bool HasScrolledToBottom;
    private bool IsChecked;
    /// <summary>
    /// Set while an acceptance request is in flight, so SubmitAgreement ignores repeat calls until
    /// it finishes.
    /// </summary>
    private bool isSubmitting;

    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private AuthService AuthService { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IHttpClientFactory HttpClientFactory { get; set; } = null!;

    /// <summary>
    /// Receives the script's answer in CheckScroll: whether the content is scrolled to its end, and
    /// how far as a percentage for the progress bar.
    /// </summary>
    private record ScrollInfo(bool bottom, double percent);
}
