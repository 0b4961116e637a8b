/*
 * Shows a PDF resource in a full-viewport viewer. PDF.js, driven through JavaScript interop
 * functions, draws the document, moves between pages, zooms, searches and loads the outline, while
 * this component builds the toolbar, loading overlay and upgrade alert by hand in the render tree.
 * Each parameter change resolves the resource id, either from the route parameters or from
 * DataTransferService, and checks subscription access. It then finds metadata in a cached or
 * freshly fetched list and either redirects to an external URL or gets PDF bytes from the PDF
 * cache or a streaming download for the "renderPdf" script. Each load has its own cancellation
 * source, which drops stale work when the resource changes. After the first render, a
 * DotNetObjectReference lets script call OnPageInfoChanged and OnOutlineLoaded back.
 */
using System.Globalization;
using System.Net.Http.Json;
using PeldaTia.Shared.Models.Resources;
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared;
using PeldaTia.UI.Shared.Components.Chat;
using PeldaTia.UI.Shared.FeatureFlags;
using PeldaTia.UI.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace PeldaTia.UI.Shared.Components
{
    /// <summary>
    /// Implements IAsyncDisposable so that an in-flight load can be cancelled and the interop
    /// reference released when the component leaves the page.
    /// </summary>
    public class ResourceViewer : ComponentBase, IAsyncDisposable
    {
        [Inject] private IExternalLinkService ExternalLinkService { get; set; } = default!;
        [Inject] private IPdfCacheService PdfCache { get; set; } = default!;
        [Inject] private IApiUrlBuilder ApiUrlBuilder { get; set; } = default!;
        [Inject] private IModalService ModalService { get; set; } = default!;
        [Inject] private ISubscriptionService SubscriptionService { get; set; } = default!;
        [Inject] private IFeatureFlags FeatureFlags { get; set; } = default!;
        /// <summary>
        /// Shared state kept outside this component: the open resource id, page and search phrase,
        /// the cached resource list with its refresh flag, and the upgrade-alert flag. Values
        /// written here can outlive this component instance.
        /// </summary>
        [Inject] private DataTransferService DataTransfer { get; set; } = default!;
        [Inject] private AuthService AuthService { get; set; } = default!;
        [Inject] private NavigationManager Navigation { get; set; } = null!;
        [Inject] private IHttpClientFactory HttpClientFactory { get; set; } = null!;
        /// <summary>
        /// Asks the factory for a new client from the "Authenticated" named configuration on every
        /// access. Each request in a load reads this property separately, so each one gets its own
        /// client instance.
        /// </summary>
        private HttpClient authenticatedClient => HttpClientFactory.CreateClient("Authenticated");

        [Inject] private IJSRuntime JS { get; set; } = null!;

        /// <summary>
        /// Optional route value; when it is null, OnParametersSetAsync fills Id, Page and Search
        /// from DataTransferService instead.
        /// </summary>
        [Parameter] public int? Id { get; set; }
        /// <summary>
        /// A null page becomes 1 both in the viewer parameters and in the subscriber download URL.
        /// </summary>
        [Parameter] public int? Page { get; set; }
        [Parameter] public string? Search { get; set; }
        /// <summary>
        /// Passed through unchanged as the origin query value on every content download URL.
        /// </summary>
        [Parameter] public string? Origin { get; set; }
        /// <summary>
        /// When set, this overrides the resource's current version for the cache lookup, for the
        /// cache key and as an extra resourceVersionId query value on the subscriber download.
        /// </summary>
        [Parameter] public int? ResourceVersionId { get; set; }

        /// <summary>
        /// Starts as true, so the first render shows the loading overlay and keeps the toolbar
        /// hidden before any load has begun.
        /// </summary>
        private bool IsLoading = true;
        /// <summary>
        /// Set only after renderPdf succeeds. While it equals Id for a subscriber, later parameter
        /// sets reposition the rendered document instead of downloading it again.
        /// </summary>
        private int? CurrentLoadedId = null;
        /// <summary>
        /// Bound to the search box. GetViewerParams also overwrites it with the cleaned phrase that
        /// came in with the resource.
        /// </summary>
        private string SearchText = "";
        /// <summary>
        /// Sent to script after the first render and on every change of the Tool select. Its
        /// starting value matches the option marked selected there.
        /// </summary>
        private string SelectedTool = "hand";
        /// <summary>
        /// True for a paid subscription and also for in-app event access, because
        /// OnParametersSetAsync falls back to the second check.
        /// </summary>
        private bool HasActiveSubscription;

        /// <summary>
        /// Created once on the first render and handed to script so it can call the JSInvokable
        /// methods. DisposeAsync releases it.
        /// </summary>
        private DotNetObjectReference<ResourceViewer>? _dotNetRef;
        /// <summary>
        /// Only script sets this, through OnOutlineLoaded. The table-of-contents button is rendered
        /// only while it is true.
        /// </summary>
        private bool HasOutline = false;

        /// <summary>
        /// Controls whether the previous and next match buttons appear.
        /// </summary>
        private bool HasSearched = false;
        /// <summary>
        /// Once set by ToggleToc, later toggles only show or hide the sidebar and do not ask script
        /// to load the outline again.
        /// </summary>
        private bool _tocLoaded = false;
        /// <summary>
        /// Disables the upgrade button and swaps in a spinner while ModalService handles the
        /// request.
        /// </summary>
        private bool isUpgrading = false;
        /// <summary>
        /// Written during a load when the resource lives elsewhere. OnAfterRenderAsync reads it
        /// once, clears it, opens it and sends the user home.
        /// </summary>
        private string? _externalRedirectUrl;

        // Cancellation for cancelling stale loads when the user switches resources.
        private CancellationTokenSource? _loadCts;
        /// <summary>
        /// Combines every parameter that affects a load. An identical key while a load is running
        /// means the parameter set can be ignored.
        /// </summary>
        private string? _activeLoadKey;
        /// <summary>
        /// Whole percent from 0 to 100, written by DownloadWithProgressAsync and truncated again
        /// wherever it is displayed.
        /// </summary>
        private double _downloadProgress;
        /// <summary>
        /// True when the response has no usable Content-Length and during the Preparing phase.
        /// Either way the bar is drawn full and animated instead of showing a percentage.
        /// </summary>
        private bool _progressIndeterminate;
        /// <summary>
        /// Each new load resets this to Downloading. It moves to Preparing just before the bytes go
        /// to renderPdf.
        /// </summary>
        private ResourceLoadPhase _loadPhase = ResourceLoadPhase.Downloading;

        /// <summary>
        /// Downloading covers the metadata lookup, the cache read and the network fetch. Preparing
        /// covers the time renderPdf takes to lay out the document.
        /// </summary>
        private enum ResourceLoadPhase { Downloading, Preparing }

        /// <summary>
        /// CurrentPage and TotalPages come only from script through OnPageInfoChanged. While
        /// TotalPages is 0, the page controls are not rendered.
        /// </summary>
        private int CurrentPage = 0;
        private int TotalPages = 0;
        /// <summary>
        /// Bound to the page number box. GoToPageAsync clamps it, and each page report from script
        /// resets it to the current page.
        /// </summary>
        private int PageInput = 1;

        /// <summary>
        /// Raw markup emitted first on every render. It styles the surrounding layout at phone and
        /// desktop widths, clips the document so #viewerContainer is the only scroll surface,
        /// slides #tocSidebar in with a transform when it has the toc-open class, and makes the
        /// toolbar one horizontally scrolling row. The row's edge fades and scroll buttons appear
        /// only under scroll-left or scroll-right classes, which this component never sets itself.
        /// It also links the PDF.js viewer stylesheet.
        /// </summary>
        private const string ViewerHeadMarkup = """
            <style>
            @media (min-width:768px) {
                .sidebar {
                    z-index: 1001 !important;
                }
            }

            @media (max-width:767px) {
                body {
                    overflow: hidden;
                }

                .chat-header-container {
                    top: 0 !important;
                }

                .sidebar {
                    position: fixed;
                    top: 0;
                    width: 100%;
                    z-index: 1053;
                    min-height: 2.5rem;
                }

                main {
                    top: 3.5rem;
                    position: fixed;
                    bottom: 0;
                    left: 0;
                    right: 0;
                    width: 100%;
                    z-index: 1051;
                }

                article.content {
                    padding-right: 0rem !important;
                    padding-left: 0rem !important;
                    overflow-x: hidden;
                }

                #chatCanvas {
                    top: 3.5rem;
                }

                #historyModal {
                    top: 3.5rem;
                }

                .btn:hover {
                    color: initial;
                    background-color: initial;
                    border-color: initial;
                }
            }

            /* Desktop/web: the resource viewer is a full-viewport takeover and the inner
               #viewerContainer is the only intended scroll surface. Clip the document so
               fractional display scaling (e.g. a 4K laptop at 125/150/175%) can't round
               the 100vh #viewerRoot up by a device pixel and add a phantom second
               scrollbar. Mirrors the max-width:767px body overflow rule above. */
            @media (min-width: 768px) {
                html, body {
                    overflow: hidden;
                }
            }

            article.content {
                padding-top: 0 !important;
                padding-bottom: 0 !important;
            }

            #tocSidebar {
                position: absolute;
                top: 42px;
                bottom: 0;
                width: 100%;
                max-width: 400px;
                background: var(--bg-secondary, #f8f9fa);
                border-right: 1px solid var(--border-default, #ddd);
                overflow-y: auto;
                z-index: 1000;
                transform: translateX(-150%);
                transition: transform 0.25s ease;
            }

            #tocSidebar.toc-open {
                transform: translateX(0);
            }

            #tocSidebar ul {
                list-style: none;
                padding-left: 1rem;
            }

            #tocSidebar ul ul {
                padding-left: 1rem;
            }

            #tocSidebar a {
                display: block;
                padding: 0.25rem 0.5rem;
                cursor: pointer;
                text-decoration: none;
                color: var(--text-primary, #333);
            }

            #tocSidebar a:hover {
                background: var(--bg-hover, #e9ecef);
            }

            .resource-toolbar::-webkit-scrollbar {
                display: none;
            }

            .resource-toolbar {
                margin-top: 4px;
                gap: 0.5rem;
                background: var(--bg-primary, #fff);
                display: flex !important;
                flex-wrap: nowrap !important;
                overflow-x: auto;
                white-space: nowrap;
                height: 38px;
                scrollbar-width: none;
                -ms-overflow-style: none;
            }

            .resource-toolbar > * {
                flex: 0 0 auto;
            }

            .resource-page-input {
                width: 3rem;
                text-align: center;
            }

            .resource-toolbar .input-group-text + .form-select {
                padding-right: 2rem !important;
                background-position: right 0.5rem center;
            }

            .resource-toolbar::before,
            .resource-toolbar::after {
                content: '';
                position: absolute;
                top: 0;
                bottom: 0;
                width: 10px;
                z-index: 1;
                pointer-events: none;
                transition: opacity 0.2s ease;
            }

            .resource-toolbar::before {
                left: 0;
                background: var(--gradient-toolbar-left, linear-gradient(to right, rgba(0, 0, 0, 0.4), transparent));
                opacity: 0;
                position: absolute;
                width: 70px;
                height: 45px;
                content: '';
                z-index: 1;
                pointer-events: none;
                transition: opacity 0.2s ease;
            }

            .resource-toolbar::after {
                right: 0;
                background: var(--gradient-toolbar-right, linear-gradient(to left, rgba(0, 0, 0, 0.4), transparent));
                opacity: 0;
                position: absolute;
                width: 70px;
                height: 45px;
                content: '';
                z-index: 1;
                pointer-events: none;
                transition: opacity 0.2s ease;
            }

            .resource-toolbar.scroll-left::before {
                opacity: 1;
            }

            .resource-toolbar.scroll-right::after {
                opacity: 1;
            }

            .toolbar-scroll-btn {
                position: absolute;
                top: 0;
                background: none;
                border: none;
                color: var(--text-primary, #333) !important;
                z-index: 2;
                display: none;
                cursor: pointer;
                padding: 0;
                width: 55px;
                height: 45px;
                align-items: center;
                justify-content: center;
            }

            .scroll-btn-left {
                left: 10px;
            }

            .scroll-btn-right {
                right: 10px;
            }

            .resource-toolbar.scroll-left .scroll-btn-left {
                display: flex;
                padding-right: 20px;
            }

            .resource-toolbar.scroll-right .scroll-btn-right {
                display: flex;
                padding-left: 20px;
            }

            .page-indicator {
                display: none;
            }

            @media (min-width: 576px) {
                .page-indicator {
                    display: inline;
                }
            }

            /* Fix Bootstrap's box-sizing breaking PDF.js coordinate calculations */
            .pdfViewer *,
            .pdfViewer *::before,
            .pdfViewer *::after {
                box-sizing: content-box !important;
            }

            /* Loading overlay with download progress (replaces the bare spinner) */
            .resource-loading-overlay {
                position: absolute;
                inset: 0;
                display: flex;
                align-items: center;
                justify-content: center;
                z-index: 1100;
                background: var(--bg-primary, #fff);
            }

            .resource-loading-box {
                display: flex;
                flex-direction: column;
                align-items: center;
                width: 100%;
                max-width: 320px;
                padding: 1.5rem;
                text-align: center;
            }

            .resource-loading-logo {
                display: block;
                width: 64px;
                height: 64px;
                object-fit: contain;
                margin-bottom: 1rem;
                opacity: 0.9;
            }

            .resource-loading-label {
                margin-bottom: 0.75rem;
                color: var(--text-secondary, #666);
                font-size: 0.95rem;
            }

            .resource-loading-progress {
                width: 100%;
                height: 0.5rem;
            }
            </style>

            <link rel="stylesheet" href="/_content/PeldaTia.UI.Shared/lib/pdfjs-dist/dist/web/pdf_viewer.css">

            """;

        /// <summary>
        /// Static button with no C# event handler attached. The CSS above displays it only while
        /// the toolbar carries the scroll-left class.
        /// </summary>
        private const string ScrollLeftButtonMarkup =
            "<button class=\"toolbar-scroll-btn scroll-btn-left\" title=\"Scroll Left\">" +
            "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"30\" height=\"30\" fill=\"currentColor\" class=\"bi bi-chevron-left\" viewBox=\"0 0 16 16\">" +
            "<path fill-rule=\"evenodd\" d=\"M11.354 1.646a.5.5 0 0 1 0 .708L5.707 8l5.647 5.646a.5.5 0 0 1-.708.708l-6-6a.5.5 0 0 1 0-.708l6-6a.5.5 0 0 1 .708 0\"></path>" +
            "</svg></button>";

        /// <summary>
        /// Counterpart of the left button, displayed only while the toolbar carries the
        /// scroll-right class.
        /// </summary>
        private const string ScrollRightButtonMarkup =
            "<button class=\"toolbar-scroll-btn scroll-btn-right\" title=\"Scroll Right\">" +
            "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"30\" height=\"30\" fill=\"currentColor\" class=\"bi bi-chevron-right\" viewBox=\"0 0 16 16\">" +
            "<path fill-rule=\"evenodd\" d=\"M4.646 1.646a.5.5 0 0 1 .708 0l6 6a.5.5 0 0 1 0 .708l-6 6a.5.5 0 0 1-.708-.708L10.293 8 4.646 2.354a.5.5 0 0 1 0-.708\"></path>" +
            "</svg></button>";

        /// <summary>
        /// Icon markup placed inside the table-of-contents button.
        /// </summary>
        private const string TocIconMarkup =
            "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"20\" height=\"20\" fill=\"currentColor\" class=\"bi bi-list-ul\" viewBox=\"0 0 16 16\">" +
            "<path fill-rule=\"evenodd\" d=\"M5 11.5a.5.5 0 0 1 .5-.5h9a.5.5 0 0 1 0 1h-9a.5.5 0 0 1-.5-.5m0-4a.5.5 0 0 1 .5-.5h9a.5.5 0 0 1 0 1h-9a.5.5 0 0 1-.5-.5m0-4a.5.5 0 0 1 .5-.5h9a.5.5 0 0 1 0 1h-9a.5.5 0 0 1-.5-.5m-3 1a1 1 0 1 0 0-2 1 1 0 0 0 0 2m0 4a1 1 0 1 0 0-2 1 1 0 0 0 0 2m0 4a1 1 0 1 0 0-2 1 1 0 0 0 0 2\"></path>" +
            "</svg>";

        /// <summary>
        /// Icon markup placed inside the fullscreen toggle button.
        /// </summary>
        private const string FullscreenIconMarkup =
            "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"20\" height=\"20\" fill=\"currentColor\" class=\"bi bi-arrows-fullscreen\" viewBox=\"0 0 16 16\">" +
            "<path fill-rule=\"evenodd\" d=\"M5.828 10.172a.5.5 0 0 0-.707 0l-4.096 4.096V11.5a.5.5 0 0 0-1 0v3.975a.5.5 0 0 0 .5.5H4.5a.5.5 0 0 0 0-1H1.732l4.096-4.096a.5.5 0 0 0 0-.707m4.344 0a.5.5 0 0 1 .707 0l4.096 4.096V11.5a.5.5 0 1 1 1 0v3.975a.5.5 0 0 1-.5.5H11.5a.5.5 0 0 1 0-1h2.768l-4.096-4.096a.5.5 0 0 1 0-.707m0-4.344a.5.5 0 0 0 .707 0l4.096-4.096V4.5a.5.5 0 1 0 1 0V.525a.5.5 0 0 0-.5-.5H11.5a.5.5 0 0 0 0 1h2.768l-4.096 4.096a.5.5 0 0 0 0 .707m-4.344 0a.5.5 0 0 1-.707 0L1.025 1.732V4.5a.5.5 0 0 1-1 0V.525a.5.5 0 0 1 .5-.5H4.5a.5.5 0 0 1 0 1H1.732l4.096 4.096a.5.5 0 0 1 0 .707\"></path>" +
            "</svg>";

        /// <summary>
        /// Preparing takes priority over everything else. Otherwise an unknown size gives a generic
        /// label, and a known size shows the truncated percent, so a progress of 37 reads
        /// "Downloading… 37%".
        /// </summary>
        private string LoadingLabel => _loadPhase == ResourceLoadPhase.Preparing
            ? "Preparing document…"
            : _progressIndeterminate
                ? "Loading resource…"
                : $"Downloading… {(int)_downloadProgress}%";

        /// <summary>
        /// Sequence numbers are fixed per call site so the renderer can match frames between
        /// renders. Each helper runs inside its own region so its numbering can restart at 0. The
        /// elements follow a set order: the style block, the outer row, #viewerRoot with the
        /// optional alert, toolbar, sidebar, viewer container and optional overlay, and then the
        /// chat bubble outside #viewerRoot.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, ViewerHeadMarkup);

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "row");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "id", "viewerRoot");
            builder.AddAttribute(5, "class", "col-12 position-relative");
            builder.AddAttribute(6, "style", "height: 100vh;");

            // Read once per render and passed down, so the alert body and its button agree within
            // a single render.
            var showUpsell = FeatureFlags.ShowUpsell;
            // The alert needs three things: the shared flag is on, loading has finished, and the
            // user has neither a subscription nor event access. While loading is still true,
            // access has not been settled yet.
            if (DataTransfer.ShowViewResourceUpgradeAlert && !IsLoading && !HasActiveSubscription)
            {
                builder.OpenRegion(7);
                RenderUpgradeAlert(builder, showUpsell);
                builder.CloseRegion();
            }

            builder.OpenRegion(8);
            RenderToolbar(builder);
            builder.CloseRegion();

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "id", "tocSidebar");
            // Stops clicks inside the sidebar from bubbling to outer elements. The sidebar's
            // content is not built by this component.
            builder.AddEventStopPropagationAttribute(11, "onclick", true);
            builder.CloseElement();

            // Emitted as a fixed markup string, so the renderer sees the same frame on each render
            // and leaves the DOM under #viewer alone for the script to fill. The 42px top offset
            // matches the sidebar's top in the style block, which keeps both below the toolbar.
            builder.AddMarkupContent(12,
                "<div id=\"viewerContainer\" style=\"position:absolute; left:0; right:0; top:42px; bottom:0;\n                    overflow:auto;\">" +
                "<div id=\"viewer\" class=\"pdfViewer\"></div></div>");

            // The overlay is absolutely positioned over #viewerRoot with a higher z-index. The
            // viewer container therefore already exists in the DOM when renderPdf runs, even
            // though it is covered.
            if (IsLoading)
            {
                builder.OpenRegion(13);
                RenderLoadingOverlay(builder);
                builder.CloseRegion();
            }

            builder.CloseElement();

            // Placed inside the outer row but after #viewerRoot, so the full-height viewer does
            // not contain it.
            builder.OpenComponent<ChatBubble>(14);
            builder.CloseComponent();

            builder.CloseElement();
        }

        /// <summary>
        /// Shows an upgrade button when upsell is enabled and a short notice otherwise. Either way,
        /// the close button clears only the shared flag, and the event callback's automatic
        /// re-render then drops the alert.
        /// </summary>
        private void RenderUpgradeAlert(RenderTreeBuilder builder, bool showUpsell)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "position-absolute top-0 start-50 translate-middle-x z-3");
            builder.AddAttribute(2, "style", "width:100%;max-width:900px;");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "alert alert-warning alert-dismissible fade show border shadow-sm mt-2");
            builder.AddAttribute(5, "role", "alert");

            if (showUpsell)
            {
                builder.AddMarkupContent(6,
                    "<div class=\"me-md-4\"><strong>Unlock full access to this resource.</strong>\n" +
                    "<div class=\"mt-1 text-muted\">\n" +
                    "Upgrade now for unlimited messaging and full access to a curated collection of valuable digital resources.\n" +
                    "</div></div>\n");

                builder.OpenElement(7, "button");
                builder.AddAttribute(8, "class", "btn btn-dark btn-sm mt-3");
                // Binding to this component means the event callback re-renders it after
                // UpgradeClicked finishes, as well as at its explicit StateHasChanged calls.
                builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UpgradeClicked));
                // Disabled while a request is in progress, so a second click cannot start another
                // upgrade flow while the first is still running.
                builder.AddAttribute(10, "disabled", isUpgrading);
                if (isUpgrading)
                {
                    builder.AddMarkupContent(11,
                        "<span class=\"spinner-border spinner-border-sm me-2\" role=\"status\" aria-hidden=\"true\"></span>\n" +
                        "<span>Processing...</span>");
                }
                else
                {
                    builder.AddMarkupContent(12, "<span>Upgrade Now</span>");
                }
                builder.CloseElement();
            }
            else
            {
                // Used when upsell is off: a fixed notice with no action button.
                builder.AddMarkupContent(13,
                    "<div class=\"me-md-4\"><strong>Full access is limited to authorized BELDATIX users.</strong></div>\n");
            }

            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "type", "button");
            builder.AddAttribute(16, "class", "btn-close");
            builder.AddAttribute(17, "aria-label", "Close");
            builder.AddAttribute(18, "style", "position:absolute; top:.75rem; right:.75rem;");
            // The flag lives on the shared service rather than on this component, so the dismissal
            // is visible to anything else that reads it.
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => { DataTransfer.ShowViewResourceUpgradeAlert = false; }));
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Builds the single toolbar row. The page controls appear only after script has reported a
        /// page count, the outline button only after script has reported an outline, and the search
        /// stepping buttons only after a search has run.
        /// </summary>
        private void RenderToolbar(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "resource-toolbar align-items-center ps-2");
            // Uses visibility rather than removing the element, so the toolbar keeps its height
            // while loading. Passing null for the style removes the attribute once loading ends.
            builder.AddAttribute(2, "style", IsLoading ? "visibility: hidden;" : null);

            builder.AddMarkupContent(3, ScrollLeftButtonMarkup);

            if (HasOutline)
            {
                builder.OpenElement(4, "button");
                builder.AddAttribute(5, "class", "btn btn-outline-secondary btn-sm me-2");
                builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleToc));
                builder.AddAttribute(7, "title", "Table of Contents");
                builder.AddMarkupContent(8, TocIconMarkup);
                builder.CloseElement();
            }

            if (TotalPages > 0)
            {
                builder.OpenElement(9, "button");
                builder.AddAttribute(10, "class", "btn btn-outline-secondary btn-sm");
                builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrevPageAsync));
                builder.AddMarkupContent(12, "▲");
                builder.CloseElement();

                builder.OpenElement(13, "input");
                builder.AddAttribute(14, "type", "number");
                builder.AddAttribute(15, "class", "form-control form-control-sm resource-page-input");
                builder.AddAttribute(16, "style", "width:4rem");
                // Enter triggers navigation right away. Blur triggers it again, so pressing Enter
                // and then tabbing away calls goToPage twice with the same clamped value.
                builder.AddAttribute(17, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, async e =>
                {
                    if (e.Key == "Enter")
                        await GoToPageAsync();
                }));
                builder.AddAttribute(18, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, GoToPageAsync));
                // Together with the oninput binder and SetUpdatesAttributeName, this reproduces
                // what Razor emits for @bind with the input event. It uses the invariant culture
                // so the number format does not depend on the user's locale.
                builder.AddAttribute(19, "value", BindConverter.FormatValue(PageInput, CultureInfo.InvariantCulture));
                builder.AddAttribute(20, "oninput", EventCallback.Factory.CreateBinder(this,
                    value => PageInput = value, PageInput, CultureInfo.InvariantCulture));
                // Tells the renderer that the oninput handler updates the value attribute,
                // matching Razor's own binding output.
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();

                builder.OpenElement(21, "button");
                builder.AddAttribute(22, "class", "btn btn-outline-secondary btn-sm");
                builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextPageAsync));
                builder.AddMarkupContent(24, "▼");
                builder.CloseElement();

                // Shown as "(current of total)". The style block hides it below 576px to save
                // toolbar width.
                builder.OpenElement(25, "span");
                builder.AddAttribute(26, "class", "page-indicator");
                builder.AddContent(27, "(");
                builder.AddContent(28, CurrentPage);
                builder.AddContent(29, " of ");
                builder.AddContent(30, TotalPages);
                builder.AddContent(31, ")");
                builder.CloseElement();

                builder.AddMarkupContent(32, "<div class=\"vr mx-3\" style=\"height: 38px;\"></div>");
            }

            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "class", "btn btn-sm btn-outline-secondary");
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ZoomOut));
            builder.AddMarkupContent(36, "−");
            builder.CloseElement();

            builder.OpenElement(37, "button");
            builder.AddAttribute(38, "class", "btn btn-sm btn-outline-secondary");
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ZoomIn));
            builder.AddContent(40, "+");
            builder.CloseElement();

            // Each option value goes to script verbatim, either as a named fit mode or as a scale
            // factor such as 1.5.
            builder.OpenElement(41, "select");
            builder.AddAttribute(42, "id", "zoomSelect");
            builder.AddAttribute(43, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetZoom));
            builder.AddAttribute(44, "class", "form-select form-select-sm");
            builder.AddAttribute(45, "style", "width:auto");
            AddOption(builder, 46, "auto", "Auto", selected: true);
            AddOption(builder, 47, "page-actual", "Actual Size");
            AddOption(builder, 48, "page-fit", "Page Fit");
            AddOption(builder, 49, "page-width", "Page Width", selected: true);
            AddOption(builder, 50, "0.5", "50%");
            AddOption(builder, 51, "1", "100%");
            AddOption(builder, 52, "1.5", "150%");
            builder.CloseElement();

            builder.AddMarkupContent(53, "<div class=\"vr mx-3\" style=\"height: 38px;\"></div>");

            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "input-group input-group-sm me-3");
            builder.AddAttribute(56, "style", "width:auto;");
            builder.AddMarkupContent(57, "<label class=\"input-group-text p-1\">Tool</label>");
            // The option values "hand" and "text" are the same strings OnToolChanged forwards to
            // script.
            builder.OpenElement(58, "select");
            builder.AddAttribute(59, "class", "form-select p-1");
            builder.AddAttribute(60, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnToolChanged));
            builder.AddAttribute(61, "style", "height:auto;");
            AddOption(builder, 62, "hand", "Hand", selected: true);
            AddOption(builder, 63, "text", "Text");
            builder.CloseElement();
            builder.CloseElement();

            // Bound like the page box but as plain text, so SearchText follows every keystroke
            // without searching. Only Enter or the Go button starts a search.
            builder.OpenElement(64, "input");
            builder.AddAttribute(65, "id", "pdfSearchBox");
            builder.AddAttribute(66, "class", "form-control form-control-sm");
            builder.AddAttribute(67, "style", "max-width:200px");
            builder.AddAttribute(68, "placeholder", "Search…");
            builder.AddAttribute(69, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, async e =>
            {
                if (e.Key == "Enter")
                    await PerformSearchAsync();
            }));
            // Leaving the box runs no search. It only clears the existing highlights when the box
            // has been emptied.
            builder.AddAttribute(70, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, OnSearchBlurAsync));
            builder.AddAttribute(71, "value", BindConverter.FormatValue(SearchText));
            builder.AddAttribute(72, "oninput", EventCallback.Factory.CreateBinder(this,
                value => SearchText = value, SearchText));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.OpenElement(73, "button");
            builder.AddAttribute(74, "class", "btn btn-outline-primary btn-sm me-1");
            builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PerformSearchAsync));
            builder.AddContent(76, "Go");
            builder.CloseElement();

            // The stepping buttons step through matches that script already found, so they are
            // shown only after a search has run.
            if (HasSearched)
            {
                builder.OpenElement(77, "button");
                builder.AddAttribute(78, "class", "btn btn-outline-secondary btn-sm me-1");
                builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SearchPrevAsync));
                builder.AddMarkupContent(80, "‹");
                builder.CloseElement();

                builder.OpenElement(81, "button");
                builder.AddAttribute(82, "class", "btn btn-outline-secondary btn-sm me-3");
                builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SearchNextAsync));
                builder.AddMarkupContent(84, "›");
                builder.CloseElement();
            }

            // The "btnFullScreen" id is part of the element's markup. Toggling is done entirely by
            // the "toggleFullscreen" script function.
            builder.OpenElement(85, "button");
            builder.AddAttribute(86, "class", "btn btn-sm btn-outline-secondary me-2");
            builder.AddAttribute(87, "id", "btnFullScreen");
            builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFullscreenAsync));
            builder.AddAttribute(89, "title", "Toggle Fullscreen");
            builder.AddMarkupContent(90, FullscreenIconMarkup);
            builder.CloseElement();

            builder.AddMarkupContent(91, ScrollRightButtonMarkup);

            builder.CloseElement();
        }

        /// <summary>
        /// Wraps each option in a region keyed by the caller's sequence number, so the inner
        /// numbers 0 to 3 can repeat across calls without clashing. The name-only AddAttribute
        /// overload renders a boolean "selected" attribute.
        /// </summary>
        private static void AddOption(RenderTreeBuilder builder, int sequence, string value, string text, bool selected = false)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "option");
            builder.AddAttribute(1, "value", value);
            if (selected)
                builder.AddAttribute(2, "selected");
            builder.AddContent(3, text);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Draws the logo, the phase label and a Bootstrap progress bar. For a known size the bar
        /// width is the truncated percent, so a progress of 62.0 gives 62%. For an unknown size or
        /// the Preparing phase it is a full striped, animated bar.
        /// </summary>
        private void RenderLoadingOverlay(RenderTreeBuilder builder)
        {
            var percent = (int)_downloadProgress;

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "resource-loading-overlay");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "resource-loading-box");
            builder.AddMarkupContent(4,
                "<img src=\"_content/PeldaTia.UI.Shared/img/logo512.webp\" alt=\"\" class=\"resource-loading-logo\">");

            builder.OpenElement(5, "p");
            builder.AddAttribute(6, "class", "resource-loading-label");
            builder.AddContent(7, LoadingLabel);
            builder.CloseElement();

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "progress resource-loading-progress");
            builder.AddAttribute(10, "role", "progressbar");
            builder.AddAttribute(11, "aria-valuenow", percent);
            builder.AddAttribute(12, "aria-valuemin", "0");
            builder.AddAttribute(13, "aria-valuemax", "100");

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", _progressIndeterminate
                ? "progress-bar progress-bar-striped progress-bar-animated"
                : "progress-bar");
            builder.AddAttribute(16, "style", $"width: {(_progressIndeterminate ? 100 : percent)}%;");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// On the first render it registers the .NET reference and the starting tool with script;
        /// both calls need the DOM and the interop runtime, which are only ready after rendering.
        /// On every render it then checks for a pending external redirect set during loading.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                _dotNetRef = DotNetObjectReference.Create(this);
                await JS.InvokeVoidAsync("setBlazorRef", _dotNetRef);
                await JS.InvokeVoidAsync("setTool", SelectedTool);
            }

            if (_externalRedirectUrl != null)
            {
                // The field is copied and cleared before the await, so a render that runs while
                // OpenUrlAsync is pending finds nothing and cannot open the URL a second time.
                var url = _externalRedirectUrl;
                _externalRedirectUrl = null;
                await ExternalLinkService.OpenUrlAsync(url);
                // Once the external link has been handed off, the viewer itself is left for the
                // home page, since it has nothing to show.
                Navigation.NavigateTo("/");
            }
        }

        /// <summary>
        /// Runs on every parameter set. It announces the change, settles access, then either
        /// repositions an already rendered document or starts a new cancellable load. That load
        /// moves through metadata lookup, a possible external redirect, a cache read, a tier-based
        /// download, background caching and finally renderPdf, keeping the overlay state current at
        /// each step.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            // Notify listeners that the viewed resource changed
            DataTransfer.NotifyResourceChanged();
            
            // Read from DataTransferService if nothing was passed from URL
            if (Id == null)
            {
                // All three values come from shared state together, so a persisted page from
                // OnPageInfoChanged and a stored search phrase travel with the stored id.
                Id = DataTransfer.OpenResourceId;
                Page = DataTransfer.OpenResourcePageNumber;
                Search = DataTransfer.OpenResourceSearchPhrase;
            }

            var hasActiveSubscription = await AuthService.HasActiveSubscriptionAsync();
            
            if (!hasActiveSubscription)
            {
                // Event-based access counts the same as a subscription everywhere after this
                // point.
                hasActiveSubscription = await AuthService.HasInAppEventResourceAccessAsync();
            }

            HasActiveSubscription = hasActiveSubscription;

            // Only the subscriber case takes this shortcut. Anyone else reaches the load path
            // again even for the same id, and it is skipped while nothing has been rendered yet,
            // because CurrentLoadedId starts null.
            if (CurrentLoadedId == Id && HasActiveSubscription)
            {
                await JS.InvokeVoidAsync("jumpToPageAndSearch", GetViewerParams());
                return;
            }

            // Don't restart the same in-flight load on transient param changes.
            var loadKey = $"{Id}|{Page}|{Search}|{Origin}|{ResourceVersionId}";
            // For example, id 12 on page 3 with search "grace" and no origin or version gives the
            // key "12|3|grace||". A repeat of that key while loading returns at once, while any
            // different key falls through and cancels the older load.
            if (IsLoading && _activeLoadKey == loadKey) return;
            _activeLoadKey = loadKey;

            // Resets the overlay to a 0% determinate download before the first network call, so a
            // previous load's final state is never shown.
            IsLoading = true;
            _downloadProgress = 0;
            _progressIndeterminate = false;
            _loadPhase = ResourceLoadPhase.Downloading;

            // Cancel any previous load and create a fresh cancellation source for this one.
            _loadCts?.Cancel();
            _loadCts?.Dispose();
            _loadCts = new CancellationTokenSource();
            var loadToken = _loadCts.Token;

            // Pushes the overlay to screen right away, because the first await below may be a slow
            // network request.
            await InvokeAsync(StateHasChanged);

            try
            {
                bool fetchedFreshList = false;
                ResourceDTO? resource;

                // When the shared flag asks for a refresh, the full list is fetched and stored
                // along with its timestamp. If that fetch fails, the lookup falls back to the list
                // already cached.
                if (DataTransfer.ShouldRefreshResources)
                {
                    try
                    {
                        var allResources = await authenticatedClient.GetFromJsonAsync<List<ResourceDTO>>(ApiUrlBuilder.ContentGetAllResources() ?? "", loadToken);
                        resource = allResources?.FirstOrDefault(r => r.ResourceId == Id);
                        if (allResources != null)
                        {
                            DataTransfer.Resources = allResources;
                            DataTransfer.ResourcesLastFetched = DateTime.UtcNow;
                            fetchedFreshList = true;
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        Console.WriteLine($"[PdfCache] Failed to get resource metadata: {ex.Message}");
                        resource = DataTransfer.Resources?.FirstOrDefault(r => r.ResourceId == Id);
                    }
                }
                else
                {
                    resource = DataTransfer.Resources?.FirstOrDefault(r => r.ResourceId == Id);
                }

                // Resolve metadata directly from API when local cache doesn't have this resource yet.
                if (resource == null && !fetchedFreshList)
                {
                    try
                    {
                        var allResources = await authenticatedClient.GetFromJsonAsync<List<ResourceDTO>>(ApiUrlBuilder.ContentGetAllResources() ?? "", loadToken);
                        if (allResources != null)
                        {
                            DataTransfer.Resources = allResources;
                            DataTransfer.ResourcesLastFetched = DateTime.UtcNow;
                            resource = allResources.FirstOrDefault(r => r.ResourceId == Id);
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        Console.WriteLine($"[PdfCache] Failed to resolve resource metadata: {ex.Message}");
                    }
                }

                // With no metadata at all, the server is asked directly for an external URL for
                // this id. A null or empty answer falls through to the content download.
                if (resource == null && Id != null)
                {
                    try
                    {
                        var urlResp = await authenticatedClient.GetFromJsonAsync<ExternalUrlResponse>(
                            ApiUrlBuilder.ContentGetResourceExternalUrl(Id.Value), loadToken);
                        if (!string.IsNullOrEmpty(urlResp?.ExternalUrl))
                        {
                            _externalRedirectUrl = urlResp.ExternalUrl;
                            // Returning here ends the load with the overlay cleared. The render
                            // after this method completes runs OnAfterRenderAsync, which performs
                            // the redirect.
                            IsLoading = false;
                            return;
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        Console.WriteLine($"[ResourceViewer] Failed to resolve external URL for resource {Id}: {ex.Message}");
                    }
                }

                // Metadata that carries its own external URL redirects the same way as the direct
                // lookup above.
                if (!string.IsNullOrEmpty(resource?.ExternalUrl))
                {
                    _externalRedirectUrl = resource.ExternalUrl;
                    IsLoading = false;
                    return;
                }

                byte[]? pdfBytes = null;

                // An explicit version parameter wins. Otherwise the resource's current version is
                // used, and with no metadata this is null, so both the cache read and the later
                // cache write are skipped.
                var versionIdToUse = ResourceVersionId ?? resource?.CurrentResourceVersionId;

                await JS.InvokeVoidAsync("console.log", $"[PdfCache] Resource {Id}: CurrentResourceVersionId={resource?.CurrentResourceVersionId}, versionIdToUse={versionIdToUse}");

                // The local cache is read only for full-access users, matching the write path
                // below, which also stores only for them.
                if (HasActiveSubscription && versionIdToUse.HasValue)
                {
                    pdfBytes = await PdfCache.GetCachedPdfAsync(versionIdToUse.Value);
                    if (pdfBytes != null)
                    {
                        await JS.InvokeVoidAsync("console.log", $"[PdfCache] Cache HIT for ResourceVersionId {versionIdToUse.Value}");
                    }
                }

                if (pdfBytes == null)
                {
                    await JS.InvokeVoidAsync("console.log", $"[PdfCache] Cache MISS for ResourceVersionId {versionIdToUse} - downloading...");
                    
                    string downloadUrl;
                    // There are three access tiers. Full access downloads the whole content, with
                    // the page defaulting to 1. Active members use the per-page endpoint with the
                    // raw Page value. Everyone else is sent home without any download.
                    if (HasActiveSubscription)
                    {
                        downloadUrl = $"{ApiUrlBuilder.ContentGetContent()}?resourceId={Id}&pageNumber={Page ?? 1}&origin={Origin}";
                        if (ResourceVersionId.HasValue)
                            downloadUrl += $"&resourceVersionId={ResourceVersionId.Value}";
                    }
                    else if (await AuthService.IsActiveMemberAsync())
                    {
                        downloadUrl = $"{ApiUrlBuilder.ContentGetContentForPage()}?resourceId={Id}&pageNumber={Page}&origin={Origin}";
                        // After a member download, Page is replaced, so GetViewerParams tells the
                        // viewer to open at page 2.
                        Page = 2;
                    }
                    else
                    {
                        IsLoading = false;
                        Navigation.NavigateTo("/");
                        return;
                    }

                    // Overlay progress updates happen inside this call, and cancellation from a
                    // newer load stops the stream read.
                    pdfBytes = await DownloadWithProgressAsync(downloadUrl, loadToken);

                    // Caching needs full access, metadata (for the id, title and version number)
                    // and a version id to key the entry on.
                    if (HasActiveSubscription && resource != null && versionIdToUse.HasValue)
                    {
                        await JS.InvokeVoidAsync("console.log", $"[PdfCache] Caching PDF for ResourceVersionId {versionIdToUse.Value}...");
                        // The background task works only from these locals, so it never reads
                        // component fields that a later load may overwrite.
                        var versionIdForCache = versionIdToUse.Value;
                        var resourceForCache = resource;
                        var pdfBytesForCache = pdfBytes;

                        // Fire-and-forget: the viewer renders without waiting for the cache write,
                        // and any failure is only logged. The task does not take the load token,
                        // so it still runs if this load is later cancelled.
                        _ = System.Threading.Tasks.Task.Run(async () =>
                        {
                            try
                            {
                                int versionNumberForCache = resourceForCache.VersionNumber;
                                // An entry that is not the current version is stored with version
                                // number 0. For example, if the current version id is 55 (version
                                // 3) and the parameter asked for 50, the bytes are cached under id
                                // 50 with version 0.
                                if (versionIdForCache != resourceForCache.CurrentResourceVersionId)
                                {
                                    versionNumberForCache = 0;
                                }

                                await PdfCache.CachePdfAsync(
                                    versionIdForCache,
                                    resourceForCache.ResourceId,
                                    versionNumberForCache,
                                    pdfBytesForCache,
                                    resourceForCache.Title);
                                Console.WriteLine($"[PdfCache] Cached ResourceVersionId {versionIdForCache} (v{versionNumberForCache})");
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"[PdfCache] Failed to cache: {ex.Message}");
                            }
                        });
                    }
                    else
                    {
                        await JS.InvokeVoidAsync("console.log", $"[PdfCache] Skipping cache: HasActiveSubscription={HasActiveSubscription}, resource!=null={resource != null}, versionIdToUse={versionIdToUse}");
                    }
                }

                // This check also covers cache hits, because the cache read takes no token. A
                // superseded load stops before touching the viewer or the loading flag.
                if (loadToken.IsCancellationRequested) return;

                // Switches the overlay to "Preparing document…" with a full animated bar while
                // script lays out the document, since its progress is not reported.
                _loadPhase = ResourceLoadPhase.Preparing;
                _progressIndeterminate = true;
                await InvokeAsync(StateHasChanged);

                // The bytes and the page and search string go to script in one call. The
                // document's page count then comes back through OnPageInfoChanged.
                await JS.InvokeVoidAsync("renderPdf", pdfBytes, GetViewerParams());
                // Recorded only after a successful render, so a failed or cancelled load never
                // enables the reposition-only shortcut.
                CurrentLoadedId = Id;
                IsLoading = false;
                await InvokeAsync(StateHasChanged);
            }
            catch (OperationCanceledException) when (loadToken.IsCancellationRequested)
            {
                // Cancelled because the user switched resources mid-load.
            }
            catch (Exception ex)
            {
                await JS.InvokeVoidAsync("console.error", $"[ResourceViewer] Load failed: {ex.Message}");
                IsLoading = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        // Downloads via streaming so we can report progress when Content-Length is known,
        // falling back to an indeterminate bar otherwise.
        private async System.Threading.Tasks.Task<byte[]> DownloadWithProgressAsync(string url, CancellationToken token)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // Enables browser response streaming in Blazor WebAssembly. Without it the whole body
            // is buffered before the stream is returned.
            request.Options.Set(new HttpRequestOptionsKey<bool>("WebAssemblyEnableStreamingResponse"), true);

            using var resp = await authenticatedClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);

            var total = resp.Content.Headers.ContentLength;
            // A missing, zero or negative Content-Length counts as unknown, and the overlay
            // switches to the animated bar before the body is read.
            _progressIndeterminate = total is null or <= 0;
            await InvokeAsync(StateHasChanged);

            using var stream = await resp.Content.ReadAsStreamAsync(token);
            // When the length is known and fits in an int, the memory stream is sized up front so
            // it does not regrow while filling.
            using var ms = total is > 0 and <= int.MaxValue
                ? new MemoryStream((int)total.Value)
                : new MemoryStream();

            // Reads in 81,920-byte chunks. Each chunk is copied into the memory stream before the
            // next read reuses the buffer.
            var buffer = new byte[81920];
            long received = 0;
            int lastPct = -1;
            int read;
            while ((read = await stream.ReadAsync(buffer.AsMemory(), token)) > 0)
            {
                ms.Write(buffer, 0, read);
                received += read;
                if (total is > 0)
                {
                    // For example, 40,960 bytes received of 163,840 gives 25. The Math.Min cap
                    // holds the value at 100 if the body runs past the declared length.
                    var pct = (int)Math.Min(100, (received * 100) / total.Value);
                    // Re-renders only when the whole percent changes, so a large file causes at
                    // most about a hundred progress renders rather than one per chunk.
                    if (pct != lastPct)
                    {
                        lastPct = pct;
                        _downloadProgress = pct;
                        await InvokeAsync(StateHasChanged);
                    }
                }
            }

            // Copies the written bytes into a new array of exactly the received length.
            return ms.ToArray();
        }

        /// <summary>
        /// Builds the query-style string that script reads for the starting page and search. With
        /// Page null and Search "“grace abounds…”" it returns
        /// "page=1&amp;search=grace%20abounds&amp;phrase=true". It also fills the search box and
        /// shows the stepping buttons so the toolbar reflects that search.
        /// </summary>
        private string GetViewerParams()
        {
            var p = $"page={Page ?? 1}";
            var s = CleanSearchPhrase(Search);
            if (!string.IsNullOrEmpty(s))
            {
                p += "&search=" + Uri.EscapeDataString(s) + "&phrase=true";
                SearchText = s;
                HasSearched = true;
            }
            return p;
        }

        // Search phrases may end with an ellipsis marker and may be wrapped in quotes.
        // PDF.js would try to match those literally and fail, so strip them here.
        private static string? CleanSearchPhrase(string? s)
        {
            // Blank input gives null, so no search is sent. For example, "love is patient.. and
            // kind" becomes "love is patient" once the text from the dots on is dropped.
            if (string.IsNullOrWhiteSpace(s)) return null;

            // Drop everything from the first ellipsis ("…" or "..") onward.
            var cleaned = System.Text.RegularExpressions.Regex
                .Split(s, @"…|\.{2,}")[0]
                .Trim();

            // Strip surrounding quotes/punctuation.
            cleaned = cleaned.Trim('"', '\'', '“', '”', '‘', '’', '.', ',', ';', ':', ' ', '\n', '\r', '\t')
                             .Trim();

            // Guard against trying to search huge/slow term sets in PDF.js.
            if (cleaned.Length > 240)
            {
                // Break at the last whitespace within the first 240 chars to keep it a phrase.
                cleaned = cleaned.Substring(0, 240);
                // Only spaces are looked for here, not other whitespace.
                var lastSpace = cleaned.LastIndexOf(' ');
                // For example, if the last space within the first 240 characters is at index 231,
                // the phrase becomes those 231 characters. If that space sits at index 16 or
                // earlier, or there is none, the full 240-character cut is kept.
                if (lastSpace > 16) cleaned = cleaned.Substring(0, lastSpace);
            }

            // A phrase made only of quotes or punctuation trims to empty and returns null, which
            // means no search.
            return string.IsNullOrWhiteSpace(cleaned) ? null : cleaned;
        }

        /// <summary>
        /// A missing select value falls back to "hand". The tool is stored before being sent, so
        /// the next first-render registration would reuse it.
        /// </summary>
        private async Task OnToolChanged(ChangeEventArgs e)
        {
            SelectedTool = e.Value?.ToString() ?? "hand";
            await JS.InvokeVoidAsync("setTool",
                SelectedTool);
        }

        private async Task ZoomIn() =>
            await JS.InvokeVoidAsync("zoomIn");

        private async Task ZoomOut() =>
            await JS.InvokeVoidAsync("zoomOut");

        /// <summary>
        /// A missing select value falls back to the "page-width" mode.
        /// </summary>
        private async Task SetZoom(ChangeEventArgs e) =>
            await JS.InvokeVoidAsync("setZoom", e.Value?.ToString() ?? "page-width");

        /// <summary>
        /// The sidebar is toggled first. The outline is then requested only on the first call, and
        /// script reports whether one exists through OnOutlineLoaded.
        /// </summary>
        private async Task ToggleToc()
        {
            await JS.InvokeVoidAsync("toggleToc");
            if (!_tocLoaded)
            {
                await JS.InvokeVoidAsync("loadOutline");
                _tocLoaded = true;
            }
        }

        /// <summary>
        /// Called from script through the registered reference. It re-renders immediately, because
        /// the outline button depends on the flag.
        /// </summary>
        [JSInvokable]
        public Task OnOutlineLoaded(bool hasOutline)
        {
            HasOutline = hasOutline;
            StateHasChanged();
            return Task.CompletedTask;
        }

        /// <summary>
        /// A non-blank box searches the current document. A blank one clears the highlights and
        /// hides the stepping buttons, so Go on an empty box resets the search.
        /// </summary>
        private async Task PerformSearchAsync()
        {
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                HasSearched = true;
                await JS.InvokeVoidAsync("performSearch", SearchText);
            }
            else
            {
                HasSearched = false;
                await JS.InvokeVoidAsync("clearSearch");
            }
        }

        /// <summary>
        /// Mirrors the blank branch of PerformSearchAsync but never starts a search.
        /// </summary>
        private async Task OnSearchBlurAsync(FocusEventArgs _)
        {
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                HasSearched = false;
                await JS.InvokeVoidAsync("clearSearch");
            }
        }

        private async Task SearchNextAsync() =>
            await JS.InvokeVoidAsync("searchNext");

        private async Task SearchPrevAsync() =>
            await JS.InvokeVoidAsync("searchPrev");

        private async Task ToggleFullscreenAsync() =>
            await JS.InvokeVoidAsync("toggleFullscreen");

        private async Task PrevPageAsync() =>
            await JS.InvokeVoidAsync("prevPage");

        private async Task NextPageAsync() =>
            await JS.InvokeVoidAsync("nextPage");

        /// <summary>
        /// The value is clamped before it is sent. With 120 pages, 500 becomes 120 and 0 becomes 1.
        /// While no page count is known, only the lower bound applies.
        /// </summary>
        private async Task GoToPageAsync()
        {
            if (PageInput < 1) PageInput = 1;
            if (TotalPages > 0 && PageInput > TotalPages) PageInput = TotalPages;
            await JS.InvokeVoidAsync("goToPage", PageInput);
        }

        /// <summary>
        /// Called from script whenever the visible page or the page count changes. It syncs the
        /// counters and the page box, and full-access users also have the page persisted, so
        /// reopening without an id resumes on that page.
        /// </summary>
        [JSInvokable]
        public async Task OnPageInfoChanged(int pageNumber, int totalPages)
        {
            CurrentPage = pageNumber;
            TotalPages = totalPages;
            PageInput = pageNumber;

            if (HasActiveSubscription)
            {
                DataTransfer.OpenResourcePageNumber = pageNumber;
                await DataTransfer.SaveToStorage();
            }
            StateHasChanged();
        }

        /// <summary>
        /// The finally block re-enables the button even if the upgrade flow throws. The explicit
        /// StateHasChanged calls update the spinner before and after the await.
        /// </summary>
        private async Task UpgradeClicked()
        {
            isUpgrading = true;
            StateHasChanged();

            try
            {
                await ModalService.HandleUpgradeRequestAsync();
            }
            finally
            {
                isUpgrading = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Releasing the reference stops script from calling back into this disposed component. The
        /// background cache task is not tied to the load token and is left to finish on its own.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            // Cancel/dispose the in-flight load token so a late-firing download can't render
            // after navigation away.
            if (_loadCts is not null)
            {
                // Any exception from Cancel is ignored, so disposal always goes on to dispose the
                // source and release the interop reference.
                try { _loadCts.Cancel(); } catch { }
                _loadCts.Dispose();
                _loadCts = null;
            }

            _dotNetRef?.Dispose();
            await Task.CompletedTask;
        }
    }
}
