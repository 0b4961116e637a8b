/*
 * Shows an in-app notice when a newer application version is available, and lets the user start
 * the download from it. On initialization the component asks the update service for a result and
 * then re-checks on a timer. CheckForUpdates decides whether the notice is visible, using the
 * result, the user's update-check setting and a stored dismissed version. BuildRenderTree reads
 * the shared fields to draw either a blocking modal for mandatory updates or a corner toast for
 * optional ones, always followed by an embedded style block. The download and cancel handlers
 * change the same fields, and progress reports arrive through a callback that requests a
 * re-render.
 */
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.Localization;
using PeldaTia.UI.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Microsoft.Extensions.Logging;

namespace PeldaTia.UI.Shared.Components;

/// <summary>
/// Blazor component that builds its tree by hand in BuildRenderTree and gets its services through
/// [Inject] properties. Because it implements IDisposable, the renderer calls Dispose when the
/// component leaves the tree, and that is where the timer and the culture-change subscription are
/// released.
/// </summary>
public class UpdateNotification : ComponentBase, IDisposable
{
    /* ========== Parameters ========== */

    [Parameter] public bool Enabled { get; set; }

    /// <summary>
    /// Force show notification for testing (bypasses server check and dismissed status)
    /// </summary>
    [Parameter] public bool ForceShow { get; set; }

    /// <summary>
    /// Force mandatory mode for testing
    /// </summary>
    [Parameter] public bool ForceMandatory { get; set; }

    /* ========== State ========== */

    private bool _showUpdateNotification;
    /// <summary>
    /// Latest result that reported an available update. Only such a result replaces it, so an
    /// earlier result stays in place when a later check finds nothing or fails.
    /// </summary>
    private UpdateCheckResult? _updateResult;
    /// <summary>
    /// True from the start of a download until DownloadUpdate's finally block. It disables the
    /// download and Later buttons and selects the in-progress labels.
    /// </summary>
    private bool _isDownloading;
    /// <summary>
    /// Localized error text shown above the buttons. Its × button clears it, and so does the start
    /// of a new download.
    /// </summary>
    private string? _errorMessage;
    /// <summary>
    /// Periodic re-check timer. OnInitializedAsync starts it, RemindLater disposes and replaces it,
    /// and Dispose stops it, so at most one schedule is held at a time.
    /// </summary>
    private Timer? _updateCheckTimer;
    /// <summary>
    /// Set in Dispose and read after the initial check, so a component removed during that await
    /// does not start a timer.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Last progress report from the in-app download. It is null before the first download and
    /// after a download that threw. Its State drives the button label and whether the progress
    /// panel appears.
    /// </summary>
    private DownloadProgress? _downloadProgress;
    /// <summary>
    /// Exists only while the in-app download call is running, so Cancel has an effect only during
    /// that window.
    /// </summary>
    private CancellationTokenSource? _downloadCts;

    /* ========== Rendering ========== */

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Until a check or ForceShow has set both the visibility flag and a result, nothing but
        // the style block is rendered.
        if (_showUpdateNotification && _updateResult != null)
        {
            // State is read once per render so that every branch below agrees. It is null when no
            // download has run or the last one threw, and that case falls through to the spinner
            // label.
            var state = _downloadProgress?.State;

            // A mandatory result gets a full-screen modal with no close or Later button, so
            // downloading is the only action offered. An optional result gets the dismissible
            // toast in the else branch.
            if (_updateResult.IsMandatory)
            {
                // The integer in each builder call is a fixed sequence number for that call site.
                // Blazor diffs successive renders by these numbers, so they must stay unique
                // constant literals and not be computed at runtime.
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "mandatory-overlay");
                // The backdrop sits behind the modal inside the same overlay, and the embedded CSS
                // darkens and blurs the page under it.
                builder.AddMarkupContent(2, "<div class=\"mandatory-backdrop\"></div>\r\n            ");
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "mandatory-modal");
                builder.AddMarkupContent(5, "<div class=\"modal-icon\"><svg xmlns=\"http://www.w3.org/2000/svg\" width=\"48\" height=\"48\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><circle cx=\"12\" cy=\"12\" r=\"10\"></circle>\r\n                        <line x1=\"12\" y1=\"8\" x2=\"12\" y2=\"12\"></line>\r\n                        <line x1=\"12\" y1=\"16\" x2=\"12.01\" y2=\"16\"></line></svg></div>\r\n                ");

                builder.OpenElement(6, "h2");
                builder.AddContent(7, Loc["Update_Required"]);
                builder.CloseElement();
                builder.AddMarkupContent(8, "\r\n                ");

                builder.OpenElement(9, "p");
                builder.AddAttribute(10, "class", "version-info");
                builder.AddContent(11, string.Format(Loc["Update_VersionAvailable"], FormatVersion(_updateResult.LatestVersion)));
                builder.AddMarkupContent(12, "\r\n                    ");
                builder.OpenElement(13, "span");
                builder.AddAttribute(14, "class", "current-version");
                builder.AddContent(15, string.Format(Loc["Update_CurrentVersionLabel"], FormatVersion(_updateResult.CurrentVersion)));
                builder.CloseElement();
                builder.CloseElement();

                // Release notes go through AddContent, so they are rendered as encoded text and
                // any markup in them appears literally.
                if (!string.IsNullOrEmpty(_updateResult.ReleaseNotes))
                {
                    builder.OpenElement(16, "p");
                    builder.AddAttribute(17, "class", "release-notes");
                    builder.AddContent(18, _updateResult.ReleaseNotes);
                    builder.CloseElement();
                }

                builder.OpenElement(19, "p");
                builder.AddAttribute(20, "class", "mandatory-notice");
                builder.AddContent(21, Loc["Update_RequiredDesc"]);
                builder.CloseElement();

                // Shown after a download failed or threw. The download button below becomes usable
                // for another attempt once _isDownloading is false again.
                if (!string.IsNullOrEmpty(_errorMessage))
                {
                    builder.OpenElement(22, "div");
                    builder.AddAttribute(23, "class", "error-message");
                    builder.OpenElement(24, "span");
                    builder.AddContent(25, _errorMessage);
                    builder.CloseElement();
                    builder.AddMarkupContent(26, "\r\n                        ");
                    builder.OpenElement(27, "button");
                    builder.AddAttribute(28, "class", "error-dismiss");
                    // The callback is created with this component as receiver, so ComponentBase
                    // re-renders after the lambda clears the message and the box disappears.
                    builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _errorMessage = null; }));
                    builder.AddMarkupContent(30, "×");
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(31, "button");
                builder.AddAttribute(32, "class", "btn-update");
                // Starts DownloadUpdate. Blazor omits the disabled attribute when its value is
                // false, so the button is clickable again as soon as _isDownloading drops.
                builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadUpdate));
                builder.AddAttribute(34, "disabled", _isDownloading);
                if (_isDownloading)
                {
                    // The label follows the last reported state: Downloading, OpeningBrowser and
                    // Launching have their own texts, while Preparing or no state shows a spinner
                    // with the starting text.
                    if (state == DownloadState.Downloading)
                    {
                        builder.OpenElement(35, "span");
                        builder.AddContent(36, Loc["Update_Downloading"]);
                        builder.CloseElement();
                    }
                    else if (state == DownloadState.OpeningBrowser)
                    {
                        builder.OpenElement(37, "span");
                        builder.AddContent(38, Loc["Update_OpeningBrowser"]);
                        builder.CloseElement();
                    }
                    else if (state == DownloadState.Launching)
                    {
                        builder.OpenElement(39, "span");
                        builder.AddContent(40, Loc["Update_LaunchingInstaller"]);
                        builder.CloseElement();
                    }
                    else
                    {
                        // The spinner comes before the label, so the button shows activity during
                        // Preparing, before any progress report has arrived.
                        builder.AddMarkupContent(41, "<span class=\"spinner\"></span>\r\n                            ");
                        builder.OpenElement(42, "span");
                        builder.AddContent(43, Loc["Update_StartingDownload"]);
                        builder.CloseElement();
                    }
                }
                else
                {
                    builder.OpenElement(44, "span");
                    builder.AddContent(45, Loc["Update_DownloadUpdate"]);
                    builder.CloseElement();
                }
                builder.CloseElement();

                // The progress panel and its Cancel button appear only while the last report says
                // Downloading. This includes the case where DownloadUpdate has returned but its
                // finally block kept _isDownloading true.
                if (_isDownloading && state == DownloadState.Downloading)
                {
                    // A Downloading state can only come from a non-null _downloadProgress, so the
                    // null-forgiving operator cannot hide a null here.
                    var progress = _downloadProgress!;

                    builder.OpenElement(46, "div");
                    builder.AddAttribute(47, "class", "download-progress-container");
                    builder.OpenElement(48, "div");
                    builder.AddAttribute(49, "class", "download-progress");
                    builder.OpenElement(50, "div");
                    builder.AddAttribute(51, "class", "download-progress-bar");
                    // The bar width is the percentage as reported; for example, PercentComplete 42
                    // gives width: 42%.
                    builder.AddAttribute(52, "style", $"width: {progress.PercentComplete}%");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(53, "\r\n                        ");
                    builder.OpenElement(54, "div");
                    builder.AddAttribute(55, "class", "download-info");
                    // With a known total the text reads like 12.0 MB / 48.0 MB. Without one, only
                    // the downloaded amount is shown, through a localized format string.
                    if (progress.TotalBytes.HasValue)
                    {
                        builder.OpenElement(56, "span");
                        builder.AddContent(57, FormatBytes(progress.BytesDownloaded));
                        builder.AddContent(58, " / ");
                        builder.AddContent(59, FormatBytes(progress.TotalBytes.Value));
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(60, "span");
                        builder.AddContent(61, string.Format(Loc["Update_Downloaded"], FormatBytes(progress.BytesDownloaded)));
                        builder.CloseElement();
                    }
                    builder.OpenElement(62, "button");
                    builder.AddAttribute(63, "class", "btn-cancel");
                    // Cancel only signals the token. The download call itself reports the
                    // Cancelled state, and that state suppresses the error message in
                    // DownloadUpdate.
                    builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDownload));
                    builder.AddContent(65, Loc["Common_Cancel"]);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // Closes the modal element, then the overlay opened at the top of this branch.
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // Optional toast, which the embedded CSS fixes near the top right of the viewport.
                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "class", "optional-notification");
                builder.OpenElement(68, "div");
                builder.AddAttribute(69, "class", "notification-content");

                builder.OpenElement(70, "div");
                builder.AddAttribute(71, "class", "notification-header");
                builder.OpenElement(72, "div");
                builder.AddAttribute(73, "class", "notification-title");
                builder.AddMarkupContent(74, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4\"></path>\r\n                            <polyline points=\"7 10 12 15 17 10\"></polyline>\r\n                            <line x1=\"12\" y1=\"15\" x2=\"12\" y2=\"3\"></line></svg>\r\n                        ");
                builder.OpenElement(75, "span");
                builder.AddContent(76, Loc["Update_Available"]);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(77, "\r\n                    ");
                builder.OpenElement(78, "button");
                builder.AddAttribute(79, "class", "btn-close");
                // Closing the toast stores the current LatestVersion as dismissed, so later checks
                // stay quiet for that exact version only.
                builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissNotification));
                // The explicit cast turns the LocalizedString into its text, so the attribute
                // receives the translation itself.
                builder.AddAttribute(81, "aria-label", (string)Loc["Common_Close"]);
                builder.AddMarkupContent(82, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"18\" height=\"18\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><line x1=\"18\" y1=\"6\" x2=\"6\" y2=\"18\"></line>\r\n                            <line x1=\"6\" y1=\"6\" x2=\"18\" y2=\"18\"></line></svg>");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(83, "\r\n                ");

                builder.OpenElement(84, "div");
                builder.AddAttribute(85, "class", "notification-body");
                builder.OpenElement(86, "p");
                builder.AddContent(87, string.Format(Loc["Update_VersionIsNow"], FormatVersion(_updateResult.LatestVersion)));
                builder.CloseElement();
                builder.AddMarkupContent(88, "\r\n                    ");
                builder.OpenElement(89, "p");
                builder.AddAttribute(90, "class", "current-version");
                builder.AddContent(91, string.Format(Loc["Update_YouHaveVersion"], FormatVersion(_updateResult.CurrentVersion)));
                builder.CloseElement();
                if (!string.IsNullOrEmpty(_updateResult.ReleaseNotes))
                {
                    builder.OpenElement(92, "p");
                    builder.AddAttribute(93, "class", "release-notes");
                    builder.AddContent(94, _updateResult.ReleaseNotes);
                    builder.CloseElement();
                }
                builder.CloseElement();

                if (!string.IsNullOrEmpty(_errorMessage))
                {
                    builder.OpenElement(95, "div");
                    builder.AddAttribute(96, "class", "error-message");
                    builder.OpenElement(97, "span");
                    builder.AddContent(98, _errorMessage);
                    builder.CloseElement();
                    builder.AddMarkupContent(99, "\r\n                        ");
                    builder.OpenElement(100, "button");
                    builder.AddAttribute(101, "class", "error-dismiss");
                    builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _errorMessage = null; }));
                    builder.AddMarkupContent(103, "×");
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // The same progress panel as in the modal, with an added percentage label and the
                // optional class for tighter spacing.
                if (_isDownloading && state == DownloadState.Downloading)
                {
                    var progress = _downloadProgress!;

                    builder.OpenElement(104, "div");
                    builder.AddAttribute(105, "class", "download-progress-container optional");
                    builder.OpenElement(106, "div");
                    builder.AddAttribute(107, "class", "download-progress");
                    builder.OpenElement(108, "div");
                    builder.AddAttribute(109, "class", "download-progress-bar");
                    builder.AddAttribute(110, "style", $"width: {progress.PercentComplete}%");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(111, "\r\n                        ");
                    builder.OpenElement(112, "div");
                    builder.AddAttribute(113, "class", "download-info");
                    builder.OpenElement(114, "span");
                    // PercentComplete is written as content, followed by a literal percent sign.
                    builder.AddContent(115, progress.PercentComplete);
                    builder.AddContent(116, "%");
                    builder.CloseElement();
                    // Unlike the modal, the toast shows nothing after the percentage when the
                    // total is unknown.
                    if (progress.TotalBytes.HasValue)
                    {
                        builder.OpenElement(117, "span");
                        builder.AddContent(118, FormatBytes(progress.BytesDownloaded));
                        builder.AddContent(119, " / ");
                        builder.AddContent(120, FormatBytes(progress.TotalBytes.Value));
                        builder.CloseElement();
                    }
                    builder.OpenElement(121, "button");
                    builder.AddAttribute(122, "class", "btn-cancel");
                    builder.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDownload));
                    builder.AddContent(124, Loc["Common_Cancel"]);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(125, "div");
                builder.AddAttribute(126, "class", "notification-actions");
                builder.OpenElement(127, "button");
                builder.AddAttribute(128, "class", "btn-primary");
                // Uses the same handler and disabled binding as the modal button. Only the labels
                // and localization keys differ, for example Update_Launching instead of
                // Update_LaunchingInstaller.
                builder.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadUpdate));
                builder.AddAttribute(130, "disabled", _isDownloading);
                if (_isDownloading)
                {
                    if (state == DownloadState.Downloading)
                    {
                        builder.OpenElement(131, "span");
                        builder.AddContent(132, Loc["Update_Downloading"]);
                        builder.CloseElement();
                    }
                    else if (state == DownloadState.OpeningBrowser)
                    {
                        builder.OpenElement(133, "span");
                        builder.AddContent(134, Loc["Update_OpeningBrowser"]);
                        builder.CloseElement();
                    }
                    else if (state == DownloadState.Launching)
                    {
                        builder.OpenElement(135, "span");
                        builder.AddContent(136, Loc["Update_Launching"]);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(137, "<span class=\"spinner\"></span>\r\n                                ");
                        builder.OpenElement(138, "span");
                        builder.AddContent(139, Loc["Update_Starting"]);
                        builder.CloseElement();
                    }
                }
                else
                {
                    builder.OpenElement(140, "span");
                    builder.AddContent(141, Loc["Update_Now"]);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(142, "\r\n                    ");
                builder.OpenElement(143, "button");
                builder.AddAttribute(144, "class", "btn-secondary");
                // Later is disabled during a download, while the header's close button is not.
                builder.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemindLater));
                builder.AddAttribute(146, "disabled", _isDownloading);
                builder.AddContent(147, Loc["Update_Later"]);
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }
        }

        // The style block is emitted on every render, including when no notice is visible, and its
        // fixed sequence number keeps it stable across renders.
        builder.AddMarkupContent(148, Styles);
    }

    /// <summary>
    /// Component-local CSS embedded as a raw string literal. Its class names match the ones set in
    /// BuildRenderTree, and a prefers-color-scheme media query supplies the dark variant.
    /// </summary>
    private const string Styles = """
<style>
    /* ========== Mandatory Update Overlay ========== */
    .mandatory-overlay {
        position: fixed;
        inset: 0;
        z-index: 10000;
        display: flex;
        align-items: center;
        justify-content: center;
        padding: 20px;
    }

    .mandatory-backdrop {
        position: absolute;
        inset: 0;
        background: rgba(0, 0, 0, 0.6);
        backdrop-filter: blur(8px);
        -webkit-backdrop-filter: blur(8px);
    }

    .mandatory-modal {
        position: relative;
        background: white;
        border-radius: 16px;
        padding: 40px;
        max-width: 420px;
        width: 100%;
        text-align: center;
        box-shadow: 0 25px 50px -12px rgba(0, 0, 0, 0.25);
        animation: modalIn 0.3s ease-out;
    }

    .modal-icon {
        display: inline-flex;
        align-items: center;
        justify-content: center;
        width: 80px;
        height: 80px;
        background: #fef3c7;
        border-radius: 50%;
        margin-bottom: 24px;
        color: #d97706;
    }

    .mandatory-modal h2 {
        margin: 0 0 16px 0;
        font-size: 24px;
        font-weight: 600;
        color: #111827;
    }

    .mandatory-modal .version-info {
        margin: 0 0 8px 0;
        font-size: 16px;
        color: #374151;
    }

    .mandatory-modal .current-version {
        display: block;
        font-size: 14px;
        color: #6b7280;
        margin-top: 4px;
    }

    .mandatory-modal .release-notes {
        margin: 16px 0;
        padding: 12px 16px;
        background: #f9fafb;
        border-radius: 8px;
        font-size: 14px;
        color: #4b5563;
        text-align: left;
    }

    .mandatory-modal .mandatory-notice {
        margin: 20px 0 24px 0;
        font-size: 14px;
        color: #dc2626;
        font-weight: 500;
    }

    .btn-update {
        display: inline-flex;
        align-items: center;
        justify-content: center;
        gap: 8px;
        width: 100%;
        padding: 14px 24px;
        background: #2563eb;
        color: white;
        border: none;
        border-radius: 10px;
        font-size: 16px;
        font-weight: 600;
        cursor: pointer;
        transition: background 0.2s;
    }

    .btn-update:hover:not(:disabled) {
        background: #1d4ed8;
    }

    .btn-update:disabled {
        opacity: 0.7;
        cursor: not-allowed;
    }

    /* ========== Optional Update Notification ========== */
    .optional-notification {
        position: fixed;
        top: 20px;
        right: 20px;
        z-index: 1000;
        max-width: 360px;
        width: calc(100% - 40px);
        animation: slideIn 0.3s ease-out;
    }

    .notification-content {
        background: white;
        border-radius: 12px;
        box-shadow: 0 10px 40px rgba(0, 0, 0, 0.15), 0 2px 10px rgba(0, 0, 0, 0.1);
        overflow: hidden;
    }

    .notification-header {
        display: flex;
        justify-content: space-between;
        align-items: center;
        padding: 16px 16px 12px 16px;
        border-bottom: 1px solid #f3f4f6;
    }

    .notification-title {
        display: flex;
        align-items: center;
        gap: 10px;
        font-weight: 600;
        font-size: 15px;
        color: #111827;
    }

    .notification-title svg {
        color: #2563eb;
    }

    .notification-header .btn-close {
        display: flex;
        align-items: center;
        justify-content: center;
        width: 28px;
        height: 28px;
        background: transparent;
        border: none;
        border-radius: 6px;
        cursor: pointer;
        color: #9ca3af;
        transition: all 0.15s;
    }

    .notification-header .btn-close:hover {
        background: #f3f4f6;
        color: #6b7280;
    }

    .notification-body {
        padding: 12px 16px 16px 16px;
    }

    .notification-body p {
        margin: 0;
        font-size: 14px;
        color: #374151;
    }

    .notification-body .current-version {
        margin-top: 4px;
        font-size: 13px;
        color: #9ca3af;
    }

    .notification-body .release-notes {
        margin-top: 12px;
        padding: 10px 12px;
        background: #f9fafb;
        border-radius: 6px;
        font-size: 13px;
        color: #6b7280;
    }

    .notification-actions {
        display: flex;
        gap: 8px;
        padding: 0 16px 16px 16px;
    }

    .notification-actions .btn-primary,
    .notification-actions .btn-secondary {
        flex: 1;
        display: inline-flex;
        align-items: center;
        justify-content: center;
        gap: 6px;
        padding: 10px 16px;
        border: none;
        border-radius: 8px;
        font-size: 14px;
        font-weight: 500;
        cursor: pointer;
        transition: all 0.15s;
    }

    .notification-actions .btn-primary {
        background: #2563eb;
        color: white;
    }

    .notification-actions .btn-primary:hover:not(:disabled) {
        background: #1d4ed8;
    }

    .notification-actions .btn-primary:disabled {
        opacity: 0.7;
        cursor: not-allowed;
    }

    .notification-actions .btn-secondary {
        background: #f3f4f6;
        color: #374151;
    }

    .notification-actions .btn-secondary:hover {
        background: #e5e7eb;
    }

    /* ========== Download Progress Styles ========== */
    .download-progress-container {
        margin-top: 16px;
        padding: 16px;
        background: #f9fafb;
        border-radius: 8px;
    }

    .download-progress-container.optional {
        margin: 12px 16px;
        padding: 12px;
    }

    .download-progress {
        width: 100%;
        height: 8px;
        background: #e5e7eb;
        border-radius: 4px;
        overflow: hidden;
    }

    .download-progress-bar {
        height: 100%;
        background: linear-gradient(90deg, #2563eb, #3b82f6);
        border-radius: 4px;
        transition: width 0.3s ease;
    }

    .download-info {
        display: flex;
        justify-content: space-between;
        align-items: center;
        margin-top: 8px;
        font-size: 13px;
        color: #6b7280;
        gap: 12px;
    }

    .btn-cancel {
        padding: 6px 12px;
        background: transparent;
        border: 1px solid #d1d5db;
        border-radius: 6px;
        font-size: 13px;
        color: #6b7280;
        cursor: pointer;
        transition: all 0.15s;
        flex-shrink: 0;
    }

    .btn-cancel:hover {
        background: #f3f4f6;
        border-color: #9ca3af;
        color: #374151;
    }

    /* ========== Shared Styles ========== */
    .error-message {
        display: flex;
        align-items: center;
        justify-content: space-between;
        gap: 8px;
        margin: 12px 0;
        padding: 10px 12px;
        background: #fef2f2;
        border: 1px solid #fecaca;
        border-radius: 8px;
        font-size: 13px;
        color: #dc2626;
    }

    .optional-notification .error-message {
        margin: 0 16px 12px 16px;
    }

    .error-dismiss {
        background: transparent;
        border: none;
        font-size: 18px;
        color: #dc2626;
        cursor: pointer;
        padding: 0;
        line-height: 1;
    }

    .spinner {
        width: 16px;
        height: 16px;
        border: 2px solid transparent;
        border-top-color: currentColor;
        border-radius: 50%;
        animation: spin 0.8s linear infinite;
    }

    @keyframes modalIn {
        from {
            opacity: 0;
            transform: scale(0.95) translateY(-10px);
        }
        to {
            opacity: 1;
            transform: scale(1) translateY(0);
        }
    }

    @keyframes slideIn {
        from {
            opacity: 0;
            transform: translateX(20px);
        }
        to {
            opacity: 1;
            transform: translateX(0);
        }
    }

    @keyframes spin {
        to {
            transform: rotate(360deg);
        }
    }

    /* Dark mode support */
    @media (prefers-color-scheme: dark) {
        .mandatory-modal,
        .notification-content {
            background: #1f2937;
        }

        .mandatory-modal h2,
        .notification-title {
            color: #f9fafb;
        }

        .mandatory-modal .version-info,
        .notification-body p {
            color: #d1d5db;
        }

        .mandatory-modal .current-version,
        .notification-body .current-version {
            color: #9ca3af;
        }

        .mandatory-modal .release-notes,
        .notification-body .release-notes {
            background: #374151;
            color: #d1d5db;
        }

        .notification-header {
            border-bottom-color: #374151;
        }

        .notification-header .btn-close:hover {
            background: #374151;
        }

        .notification-actions .btn-secondary {
            background: #374151;
            color: #d1d5db;
        }

        .notification-actions .btn-secondary:hover {
            background: #4b5563;
        }

        .download-progress-container {
            background: #374151;
        }

        .download-progress {
            background: #4b5563;
        }

        .download-info {
            color: #9ca3af;
        }

        .btn-cancel {
            border-color: #4b5563;
            color: #9ca3af;
        }

        .btn-cancel:hover {
            background: #4b5563;
            border-color: #6b7280;
            color: #d1d5db;
        }
    }
</style>
""";

    /* ========== Lifecycle ========== */

    protected override async Task OnInitializedAsync()
    {
        // With neither flag set, the component runs no check and starts no timer, so it renders
        // only its styles for its whole life.
        if (!Enabled && !ForceShow) return;

        // No periodic timer is started on this path, and ForceMandatory has an effect only through
        // the result built here.
        if (ForceShow)
        {
            // Testing mode: Force show fake notification
            _updateResult = new UpdateCheckResult
            {
                UpdateAvailable = true,
                LatestVersion = "99.0.0",
                CurrentVersion = UpdateService.GetCurrentVersion(),
                DownloadUrl = "https://downloads.example/installer/win-x64/Setup_Latest.exe",
                ReleaseNotes = "TEST MODE: This is a fake update notification for testing purposes.",
                IsMandatory = ForceMandatory
            };
            // Set directly because CheckForUpdates never runs on this path, so the first render
            // after initialization shows the notice.
            _showUpdateNotification = true;
            Logger.LogWarning("Update notification forced for testing (Mandatory: {IsMandatory})", ForceMandatory);
        }
        else
        {
            // Normal mode: Check for updates
            await CheckForUpdates();
            // Disposed while the check ran: no timer is started.
            if (_disposed) return;

            // Check periodically (every 4 hours)
            _updateCheckTimer = new Timer(async _ =>
            {
                // System.Threading.Timer fires on a thread-pool thread, so the check is moved onto
                // the component's dispatcher before it touches fields or calls StateHasChanged.
                // The first tick comes 4 hours after creation.
                await InvokeAsync(async () =>
                {
                    await CheckForUpdates();
                });
            }, null, TimeSpan.FromHours(4), TimeSpan.FromHours(4));
        }
    }

    /// <summary>
    /// Runs one update check and decides visibility. A mandatory result is shown regardless of the
    /// update-check setting and the dismissed version. An optional one needs the setting enabled
    /// and a LatestVersion different from the stored dismissed one. Any exception, including one
    /// from the settings calls, is logged and leaves the fields as they were when it was thrown.
    /// </summary>
    private async Task CheckForUpdates()
    {
        try
        {
            Logger.LogInformation("Checking for updates...");
            var result = await UpdateService.CheckForUpdatesAsync();

            // A null result or no available update leaves the current result and visibility
            // untouched. A notice already on screen stays until it is dismissed or postponed.
            if (result?.UpdateAvailable == true)
            {
                // The result is stored before the optional checks. So even when the setting turns
                // out to be off, a notice already on screen shows this newer result on its next
                // render.
                _updateResult = result;
                // Mandatory update - always show, ignore dismiss
                if (_updateResult.IsMandatory)
                {
                    _showUpdateNotification = true;
                    // Called explicitly because timer-driven checks run outside any event handler,
                    // and nothing else would trigger a render.
                    StateHasChanged();
                    // Returning early skips the setting and dismissed-version checks below.
                    return;
                }

                // Optional update - check settings and dismissed status
                var enabled = await UpdateService.IsUpdateCheckEnabled();
                if (!enabled)
                {
                    // Returning here skips StateHasChanged; a disabled setting does not change
                    // visibility.
                    return;
                }

                var dismissedVersion = await UpdateService.GetDismissedVersion();
                // Plain string comparison: a stored 2.6.396 hides 2.6.396 but not 2.6.397. A null
                // stored value differs from any version, so the notice shows. A match does not
                // hide a notice that is already visible.
                if (dismissedVersion != _updateResult.LatestVersion)
                {
                    _showUpdateNotification = true;
                }
                // Renders even when the dismissed version matched, so the display uses the freshly
                // stored result either way.
                StateHasChanged();
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged. The user sees nothing, and the next timer tick tries
            // again.
            Logger.LogError(ex, "Error checking for updates");
        }
    }

    /// <summary>
    /// Starts the download for the stored result. With in-app support it streams progress through
    /// OnDownloadProgressChanged and can be cancelled. Otherwise it hands the URL to the service
    /// and, for an optional update, hides the toast on success. Errors become a localized message,
    /// and the finally block always clears the token source and re-renders.
    /// </summary>
    private async Task DownloadUpdate()
    {
        // Without a result or a URL the click does nothing, and no state changes.
        if (string.IsNullOrEmpty(_updateResult?.DownloadUrl)) return;

        try
        {
            _isDownloading = true;
            _errorMessage = null;
            // A fresh Preparing report replaces any earlier one, so the button shows the spinner
            // rather than a state left over from a previous attempt.
            _downloadProgress = new DownloadProgress { State = DownloadState.Preparing };
            // Renders the disabled button and spinner before the service call starts.
            StateHasChanged();

            // Use in-app download with progress if supported
            if (UpdateService.SupportsInAppDownload)
            {
                // A new token source for each attempt: CancelDownload cancels it and the finally
                // block disposes it.
                _downloadCts = new CancellationTokenSource();
                // Progress<T> passes each report to OnDownloadProgressChanged, which stores it and
                // schedules a re-render.
                var progress = new Progress<DownloadProgress>(OnDownloadProgressChanged);

                var success = await UpdateService.DownloadUpdateWithProgressAsync(
                    _updateResult.DownloadUrl, progress, _downloadCts.Token);

                // Failed without the user cancelling
                if (!success && _downloadProgress?.State != DownloadState.Cancelled)
                {
                    // Error text carried by the last report takes precedence over the generic
                    // localized failure text.
                    _errorMessage = _downloadProgress?.ErrorMessage ?? Loc["Update_DownloadFailed"];
                }
            }
            else
            {
                // Use browser download (in-app download not supported)
                var success = await UpdateService.DownloadUpdateAsync(_updateResult.DownloadUrl);

                // A mandatory modal stays up after the browser download starts; only the optional
                // toast is hidden.
                if (success && !_updateResult.IsMandatory)
                {
                    _showUpdateNotification = false;
                }
                else if (!success)
                {
                    _errorMessage = Loc["Update_FailedToOpen"];
                }
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error downloading update");
            // The user sees a generic localized message, while the exception details go only to
            // the log.
            _errorMessage = Loc["Update_ErrorOccurred"];
            // The download has ended, whatever state its last progress report gave.
            _downloadProgress = null;
        }
        finally
        {
            // Stays true only if the last progress report left the state at Downloading. That
            // happens when the download call returns while the installer is still being fetched,
            // which keeps the progress bar and Cancel button on screen. For any other state
            // (Launching, Cancelled, failed, or a download that threw) the button is enabled
            // again. The token source is disposed and cleared either way, so a later Cancel click
            // does nothing.
            _isDownloading = _downloadProgress?.State == DownloadState.Downloading;
            _downloadCts?.Dispose();
            _downloadCts = null;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Progress callback. It stores the report for BuildRenderTree and requests a render through
    /// InvokeAsync, which runs StateHasChanged on the component's dispatcher whichever thread
    /// delivered the report.
    /// </summary>
    private void OnDownloadProgressChanged(DownloadProgress progress)
    {
        _downloadProgress = progress;
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Asks the running in-app download to stop. When no token source exists it does nothing.
    /// </summary>
    private void CancelDownload()
    {
        _downloadCts?.Cancel();
    }

    /// <summary>
    /// Hides the toast and stores LatestVersion as dismissed, which CheckForUpdates compares on
    /// later checks. The timer keeps running, so a different version can still bring the notice
    /// back.
    /// </summary>
    private async Task DismissNotification()
    {
        _showUpdateNotification = false;

        // Without a result there is nothing to record, but the toast is still hidden.
        if (_updateResult != null)
        {
            await UpdateService.SetDismissedVersion(_updateResult.LatestVersion);
        }

        StateHasChanged();
    }

    /// <summary>
    /// Hides the toast for now without recording a dismissal. The old timer is disposed before the
    /// new one is created, so only one schedule runs. The replacement first checks after 24 hours
    /// and then every 4 hours, since its period argument is 4 hours. The same version shows again
    /// if it is still available then.
    /// </summary>
    private void RemindLater()
    {
        _showUpdateNotification = false;
        StateHasChanged();

        // Will check again in 24 hours
        _updateCheckTimer?.Dispose();
        _updateCheckTimer = new Timer(async _ =>
        {
            await InvokeAsync(async () =>
            {
                await CheckForUpdates();
            });
        }, null, TimeSpan.FromHours(24), TimeSpan.FromHours(4));
    }

    /* ========== Formatting ========== */

    private static string FormatVersion(string? version)
    {
        // A null or empty version yields the fixed text Unknown, not a localized string.
        if (string.IsNullOrEmpty(version)) return "Unknown";

        // Version is already in semantic format (e.g., "2.6.396")
        var parts = version.Split('.');
        if (parts.Length >= 3)
        {
            return $"{parts[0]}.{parts[1]}.{parts[2]}";
        }

        return version;
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the largest unit is reached, then formats
    /// with one decimal. For example, 1536 gives 1.5 KB and 5242880 gives 5.0 MB, while 500 stays
    /// 500.0 B. Anything from 1024 GB upward stays in GB, and negative input skips the loop and
    /// prints in B. F1 formats with the current culture, so the decimal separator can differ.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB" };
        int order = 0;
        double size = bytes;

        while (size >= 1024 && order < sizes.Length - 1)
        {
            order++;
            size /= 1024;
        }

        return $"{size:F1} {sizes[order]}";
    }

    /* ========== Localization ========== */

    [Inject] private ILocalizationService LocalizationService { get; set; } = default!;
    /// <summary>
    /// String localizer behind every visible text in the render tree. Each render looks the keys up
    /// again, so a new culture takes effect on the next render.
    /// </summary>
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;
    [Inject] private ILogger<UpdateNotification> Logger { get; set; } = default!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
    /// <summary>
    /// Provides the update checks, the update-check setting, the dismissed version and both
    /// download paths.
    /// </summary>
    [Inject] private IUpdateService UpdateService { get; set; } = default!;

    /// <summary>
    /// Blazor runs this synchronous hook before OnInitializedAsync, so the culture subscription
    /// exists before the first check. Dispose removes it.
    /// </summary>
    protected override void OnInitialized()
    {
        LocalizationService.OnCultureChanged += HandleCultureChanged;
    }

    private void HandleCultureChanged()
    {
        // InvokeAsync runs StateHasChanged on the component's dispatcher whichever thread raised
        // the event, and the re-render picks up the new culture's texts.
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Unsubscribes from culture changes, marks the component as disposed for OnInitializedAsync,
    /// and stops the current timer.
    /// </summary>
    public void Dispose()
    {
        LocalizationService.OnCultureChanged -= HandleCultureChanged;
        _disposed = true;
        _updateCheckTimer?.Dispose();
    }
}
