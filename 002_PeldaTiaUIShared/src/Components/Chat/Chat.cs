using PeldaTia.Shared.Models;
using PeldaTia.Shared.Models.Chat;
using PeldaTia.Shared.Models.Topic;
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.Components.Chat;
using PeldaTia.UI.Shared.FeatureFlags;
using PeldaTia.UI.Shared.Localization;
using PeldaTia.UI.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Sentry;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PeldaTia.UI.Shared.Components.Chat
{
    /// <summary>
    /// The parent component that assembles and arranges the rest of the chat page components.
    /// </summary>
    public class Chat : ComponentBase, IDisposable
    {
        /// <summary>
        /// Gets or sets the thread to load (supplied via query string).
        /// </summary>
        [Parameter]
        [SupplyParameterFromQuery]
        public int? Thread { get; set; }

        [Inject]
        private ChatSession Session { get; set; } = default!;

        [Inject]
        private IFeatureFlags FeatureFlags { get; set; } = default!;

        [Inject]
        private ILocalizationService LocalizationService { get; set; } = default!;

        [Inject]
        private IStringLocalizer<SharedResource> Loc { get; set; } = default!;

        [Inject]
        private IApiUrlBuilder ApiUrlBuilder { get; set; } = default!;

        [Inject]
        private IAuthNavigationService AuthNavigationService { get; set; } = default!;

        [Inject]
        private NavigationManager Nav { get; set; } = default!;

        [Inject]
        private AuthService AuthService { get; set; } = default!;

        [Inject]
        private DataTransferService DataTransfer { get; set; } = default!;

        [Inject]
        private ILogger<Chat> Logger { get; set; } = default!;

        [Inject]
        private IJSRuntime JS { get; set; } = default!;

        [Inject]
        private IHttpClientFactory HttpClientFactory { get; set; } = default!;

        /// <summary>
        /// Gets or sets the previously loaded messages loaded.
        /// </summary>
        [Parameter]
        public IEnumerable<MessageDTO> Messages { get; set; } = [];

        /// <summary>
        /// Gets or sets whether to show a feedback survey prompt on the page.
        /// </summary>
        [Parameter]
        public bool ShowSurvey { get; set; } = true;

        // In-flight placeholder shown while restoring a thread; cancelled if the
        // user sends a new message before the fetch completes.
        private MessageDTO? threadLoadingPlaceholder;

        // Blocks new message submission while a thread is being restored, even
        // though IsSending stays false until real streaming starts.
        private bool isSending => Session.IsSending || threadLoadingPlaceholder != null;

        private ChatInput? chatInput;
        private ChatSuggestions? chatSuggestions;
        private ThreadHistoryModal? historyModal;
        private ChatSettingsModal? chatSettingsModal;
        private string welcomeMessage = "";
        private List<TrendingTopicDTO>? trendingTopics;
        private bool trendingTopicsLoading = true;
        private bool fadeIn = false;
        private string fadeInClass = "fade-in-animate";
        private bool showUsageBanner = false;
        private bool isHistoryLoading = false;
        private List<ThreadHistoryDTO> threadHistory = [];
        private bool hasMoreHistory = false;
        private int historySkip = 0;
        private const int PageSize = 20;
        private bool isProcessingTrendingTopic = false;

        // Tags each thread-restore attempt so a superseded one can bail out
        // (its await may resume after a newer load began).
        private int threadLoadGeneration;

        // JSON options for the /api/chat POST payload. Omit null fields rather than
        // sending a `null` value, so the server falls back to its defaults on a
        // missing key.
        private static readonly JsonSerializerOptions PayloadJsonOptions = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        /// <summary>
        /// Each access asks the factory for a client configured as "Authenticated". The base
        /// address comes from that configuration.
        /// </summary>
        private HttpClient AuthClient => HttpClientFactory.CreateClient("Authenticated");

        /// <inheritdoc />
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed literals tied to their place in the source, which lets
            // the renderer diff frames. Keep each one constant and unique when adding or moving
            // elements, and never compute them in a loop.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "chat-flex-container");
            builder.OpenComponent<EngagementBridge>(2);
            builder.CloseComponent();
            builder.OpenComponent<NativeFileSaveBridge>(3);
            builder.CloseComponent();

            if (FeatureFlags.FdaDrugLookup)
            {
                builder.OpenComponent<DrugSummaryModal>(4);
                builder.CloseComponent();
            }

            if (FeatureFlags.GuidanceWorkflows)
            {
                builder.OpenComponent<GuidanceWorkflowBridge>(5);
                builder.AddComponentParameter(6, "OnSelected", EventCallback.Factory.Create<MessageDTO>(this, AddUserMessageAsync));
                builder.CloseComponent();
            }

            builder.OpenComponent<ChatHeader>(7);
            builder.AddComponentParameter(8, "OnNewChat", EventCallback.Factory.Create(this, ResetConversationAsync));
            builder.AddComponentParameter(9, "OnHistoryClick", EventCallback.Factory.Create(this, LoadHistoryAsync));
            builder.CloseComponent();

            builder.OpenComponent<ThreadHistoryModal>(10);
            builder.AddComponentParameter(11, "History", threadHistory);
            builder.AddComponentParameter(12, "IsLoading", isHistoryLoading);
            builder.AddComponentParameter(13, "HasMoreHistory", hasMoreHistory);
            builder.AddComponentParameter(14, "OnLoadMoreHistory", EventCallback.Factory.Create(this, LoadMoreHistoryAsync));
            builder.AddComponentParameter(15, "OnThreadSelected", EventCallback.Factory.Create<ThreadHistoryDTO>(this, LoadThreadAsync));
            builder.AddComponentParameter(16, "OnRename", EventCallback.Factory.Create<(int, string)>(this, RenameThreadAsync));
            builder.AddComponentParameter(17, "OnDelete", EventCallback.Factory.Create<ThreadHistoryDTO>(this, DeleteThreadAsync));
            builder.AddComponentParameter(18, "OnSearch", new Func<string, int, Task<PaginatedThreadHistory>>(SearchThreadsAsync));
            builder.AddComponentReferenceCapture(19, value => historyModal = (ThreadHistoryModal)value);
            builder.CloseComponent();

            builder.OpenComponent<ChatMessageList>(20);
            builder.AddComponentParameter(21, "Messages", Session.Messages);
            // The session's streaming message wins. While a thread is restored and nothing is
            // streaming, the empty placeholder fills this slot so a loading bubble shows.
            builder.AddComponentParameter(22, "InProgressMessage", Session.InProgressMessage ?? threadLoadingPlaceholder);
            builder.AddComponentParameter(23, "InProgressPhases", Session.InProgressPhases);
            builder.AddComponentParameter(24, "NoMessagesContent", (RenderFragment)(content =>
            {
                content.OpenElement(25, "div");
                content.AddAttribute(26, "class", "ai-introduction");
                content.OpenElement(27, "span");
                content.AddAttribute(28, "class", "ai-greeting");
                content.AddContent(29, welcomeMessage);
                content.CloseElement();
                content.AddMarkupContent(30, "<br>");
                content.OpenElement(31, "span");
                content.AddAttribute(32, "class", "ai-instructions " + (fadeIn ? fadeInClass : "opacity-0"));
                content.AddContent(33, Loc["Chat_Instructions"].Value);
                content.CloseElement();
                content.CloseElement();

                content.OpenElement(34, "div");
                content.AddAttribute(35, "class", "ai-disclaimer " + (fadeIn ? fadeInClass : "opacity-0"));
                content.OpenElement(36, "span");
                content.AddAttribute(37, "class", "ai-disclaimer-message");
                content.AddContent(38, Loc["Chat_Disclaimer"].Value);
                content.CloseElement();
                content.CloseElement();

                content.OpenElement(39, "div");
                content.AddAttribute(40, "class", "trending-topics " + (fadeIn ? fadeInClass : "opacity-0"));
                content.AddMarkupContent(41, "<svg style=\"display: inline-block; margin-bottom: 5px;\" xmlns=\"http://www.w3.org/2000/svg\" width=\"18\" height=\"18\" fill=\"currentColor\" class=\"bi bi-graph-up-arrow\" viewBox=\"0 0 16 16\"><path fill-rule=\"evenodd\" d=\"M0 0h1v15h15v1H0zm10 3.5a.5.5 0 0 1 .5-.5h4a.5.5 0 0 1 .5.5v4a.5.5 0 0 1-1 0V4.9l-3.613 4.417a.5.5 0 0 1-.74.037L7.06 6.767l-3.656 5.027a.5.5 0 0 1-.808-.588l4-5.5a.5.5 0 0 1 .758-.06l2.609 2.61L13.445 4H10.5a.5.5 0 0 1-.5-.5\"></path></svg>");
                content.OpenElement(42, "span");
                content.AddAttribute(43, "class", "trending-topics-title");
                content.AddContent(44, Loc["Chat_TrendingTopics"].Value);
                content.CloseElement();

                if (trendingTopicsLoading)
                {
                    content.OpenComponent<LoadingSpinner>(45);
                    content.CloseComponent();
                }
                else if (trendingTopics?.Any() == true)
                {
                    content.OpenElement(46, "div");
                    content.AddAttribute(47, "class", "trending-topic-items " + (fadeIn ? fadeInClass : "opacity-0"));
                    content.OpenElement(48, "div");
                    content.AddAttribute(49, "class", "d-flex justify-content-center align-items-center");
                    content.OpenElement(50, "div");
                    content.AddAttribute(51, "class", "button-group d-flex");
                    foreach (var topic in trendingTopics)
                    {
                        content.OpenElement(52, "button");
                        content.AddAttribute(53, "class", "btn-light");
                        content.AddAttribute(54, "type", "button");
                        // Topic buttons are disabled while a send or thread restore is under way,
                        // and while a topic is being submitted.
                        content.AddAttribute(55, "disabled", isSending || isProcessingTrendingTopic);
                        // foreach gives each iteration its own `topic`, so each button sends its
                        // own question.
                        content.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => QueryTrendingTopicAsync(topic.Question)));
                        content.AddContent(57, topic.Question);
                        content.CloseElement();
                    }
                    content.CloseElement();
                    content.CloseElement();
                    content.CloseElement();
                }
                else
                {
                    content.OpenElement(58, "div");
                    content.AddAttribute(59, "class", "trending-topic-items " + (fadeIn ? fadeInClass : "opacity-0"));
                    content.OpenElement(60, "span");
                    content.AddAttribute(61, "class", "no-trending-topics");
                    content.AddContent(62, Loc["Chat_NoTrendingTopics"].Value);
                    content.CloseElement();
                    content.CloseElement();
                }

                content.CloseElement();
            }));
            builder.CloseComponent();

            builder.AddMarkupContent(63, "<div id=\"chatScrollArrow\" style=\"display: none;\"><a href=\"javascript:void(0);\"><svg xmlns=\"http://www.w3.org/2000/svg\" width=\"36\" height=\"36\" fill=\"currentColor\" class=\"bi bi-arrow-down-circle\" viewBox=\"0 0 16 16\"><path fill-rule=\"evenodd\" d=\"M1 8a7 7 0 1 0 14 0A7 7 0 0 0 1 8m15 0A8 8 0 1 1 0 8a8 8 0 0 1 16 0M8.5 4.5a.5.5 0 0 0-1 0v5.793L5.354 8.146a.5.5 0 1 0-.708.708l3 3a.5.5 0 0 0 .708 0l3-3a.5.5 0 0 0-.708-.708L8.5 10.293z\"></path></svg></a></div>");

            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "chat-container");
            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "page-width");

            builder.OpenComponent<UsageBanner>(68);
            builder.AddComponentParameter(69, "IsVisible", showUsageBanner);
            builder.AddComponentParameter(70, "OnDismiss", EventCallback.Factory.Create(this, DismissAlert));
            builder.CloseComponent();

            var failedSend = Session.FailedSend;
            if (failedSend is not null)
            {
                builder.OpenElement(71, "div");
                builder.AddAttribute(72, "class", "alert alert-warning d-flex align-items-center justify-content-between gap-2 py-2 mb-2");
                builder.AddAttribute(73, "role", "alert");
                builder.OpenElement(74, "span");
                // A default Reason means the send failed in transport, so it gets the
                // network-error text. Any other reason gets the response-failed text.
                builder.AddContent(75, failedSend.Reason == default ? Loc["Error_NetworkError"].Value : Loc["Chat_ResponseFailed"].Value);
                builder.CloseElement();
                builder.OpenElement(76, "button");
                builder.AddAttribute(77, "type", "button");
                builder.AddAttribute(78, "class", "btn btn-sm btn-outline-secondary text-nowrap");
                builder.AddAttribute(79, "disabled", isSending);
                builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RetryFailedSendAsync));
                builder.AddContent(81, Loc["Chat_TryAgain"].Value);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenComponent<ChatSuggestions>(82);
            builder.AddComponentParameter(83, "OnSelected", EventCallback.Factory.Create<MessageDTO>(this, AddUserMessageAsync));
            builder.AddComponentParameter(84, "IsSending", isSending);
            builder.AddComponentReferenceCapture(85, value => chatSuggestions = (ChatSuggestions)value);
            builder.CloseComponent();

            builder.OpenComponent<ChatInput>(86);
            builder.AddComponentParameter(87, "OnSend", EventCallback.Factory.Create<MessageDTO>(this, AddUserMessageAsync));
            builder.AddComponentParameter(88, "OnSettingsOpenRequest", EventCallback.Factory.Create(this, OpenSettingsModal));
            builder.AddComponentReferenceCapture(89, value => chatInput = (ChatInput)value);
            builder.CloseComponent();

            if (FeatureFlags.GuidanceWorkflows)
            {
                builder.OpenComponent<WorkflowLauncher>(90);
                builder.AddComponentParameter(91, "OnSelected", EventCallback.Factory.Create<MessageDTO>(this, AddUserMessageAsync));
                builder.AddComponentParameter(92, "IsSending", isSending);
                builder.CloseComponent();
            }

            if (ShowSurvey)
            {
                builder.OpenComponent<SurveyPrompt>(93);
                builder.CloseComponent();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenComponent<ChatSettingsModal>(94);
            builder.AddComponentReferenceCapture(95, value => chatSettingsModal = (ChatSettingsModal)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Initializes the component.
        /// </summary>
        /// <inheritdoc />
        /// <returns></returns>
        protected override void OnInitialized()
        {
            // Each subscription here is removed in Dispose. The session and DataTransfer outlive
            // this component, and a handler left attached would keep a disposed instance alive and
            // reacting.
            DataTransfer.OnSubscriptionChanged += HandleSubscriptionChanged;
            LocalizationService.OnCultureChanged += HandleCultureChanged;
            Session.Changed += HandleSessionChanged;
            Session.StreamCompleted += HandleStreamCompleted;
            Session.MessageLimitReached += HandleMessageLimitReached;
        }

        // The session is app-scoped: a response can finish (or the send button
        // toggle) while no Chat instance is alive at all. Reacting here on the
        // thread pool would re-render another page's circuit off its own thread,
        // so hop onto the owning circuit with InvokeAsync instead.
        private void HandleSessionChanged() => InvokeAsync(() =>
        {
            // Set directly rather than through UpdateSendState — this runs on
            // every token during streaming, not just at send boundaries.
            chatInput?.SetSending(isSending);
            // Runs inside InvokeAsync so the render happens on this component's own dispatcher.
            StateHasChanged();
        });

        private void HandleStreamCompleted(int? remainingMessages) => InvokeAsync(async () =>
        {
            // Suggestions are refreshed when the count is unknown (null) or still positive. At
            // zero or below, no follow-ups are offered, but the banner check below still runs.
            if (remainingMessages is null or > 0)
                chatSuggestions?.Update(Session.Messages);
            await ShouldShowUsageBannerAsync();
        });

        private void HandleMessageLimitReached() => InvokeAsync(ShouldShowUsageBannerAsync);

        // Clear the long-lived DataTransfer cache too: trending topics are
        // culture-resolved server-side, so the previously cached list is the
        // wrong language.
        private async void HandleCultureChanged()
        {
            // Trending topics are fetched in the current culture. Clearing the cache forces
            // LoadTrendingTopicsAsync to fetch again instead of reusing the list in the old
            // language.
            DataTransfer.TrendingTopics = null;
            trendingTopicsLoading = true;
            await InvokeAsync(StateHasChanged);
            await LoadTrendingTopicsAsync();
        }

        /// <summary>
        /// Loads trending topics and focuses the chat input.
        /// </summary>
        /// <param name="firstRender"></param>
        /// <inheritdoc />
        /// <returns></returns>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                try
                {
                    // The session keeps sending across page navigation, so the
                    // freshly created input must be told about it.
                    chatInput?.SetSending(isSending);

                    // Check if we have a stored message from before a security token refresh (if the user navigated after starting a new session)
                    await RestoreTemporarilyStoredMessageAsync();

                    // Question from another page (e.g., the journal page) — start a new
                    // conversation with it and immediately submit it. This must run BEFORE
                    // the prompt-chip restore below, which would otherwise pick it up and
                    // pre-fill the input instead of sending it.
                    if (!string.IsNullOrWhiteSpace(DataTransfer.PendingChatQuestion))
                    {
                        // The pending question is read and cleared before sending, so a later
                        // first render cannot submit it a second time.
                        var pendingQuestion = DataTransfer.PendingChatQuestion!;
                        DataTransfer.PendingChatQuestion = null;
                        // The pending question always starts a fresh thread rather than continuing
                        // the remembered one.
                        DataTransfer.ThreadId = null;

                        // Drop any in-flight/previous conversation state — this is a brand-new
                        // chat kicked off from another page (e.g. the journal page).
                        Session.CancelCurrentResponse();
                        Session.Clear();

                        // Scroll handling has to be set up before the send, since the answer
                        // streams in straight away.
                        try { await JS.InvokeVoidAsync("initializeChatScroll"); } catch { }
                        await AddUserMessageAsync(new MessageDTO(MessageRole.User, pendingQuestion));
                        // The return skips the welcome text, usage banner and trending topics for
                        // this render. The page shows the new conversation instead.
                        return;
                    }

                    var suppressSuggestions = false;

                    // A thread id from the query string takes precedence over the one remembered
                    // in DataTransfer. A thread the session already holds is not fetched again.
                    var threadIdToLoad = Thread ?? DataTransfer.ThreadId;
                    if (threadIdToLoad != null && !Session.HasConversation(threadIdToLoad))
                    {
                        await LoadThreadAsync(threadIdToLoad.Value);

                        // do not need more processing to load this page
                        suppressSuggestions = true;
                    }

                    // The server-supplied messages are adopted only into an idle, empty session.
                    // The ReferenceEquals check stops the session's own list from being loaded
                    // back into itself.
                    if (Messages?.Any() == true && !Session.Messages.Any() && !Session.IsSending && !ReferenceEquals(Messages, Session.Messages))
                    {
                        // Adopt the server-supplied messages, but never clobber a
                        // session that is mid-conversation with another page. The
                        // snapshot is copied so the session owns its own list.
                        Session.LoadConversation(DataTransfer.ThreadId, Messages.ToList());
                    }

                    if (!suppressSuggestions && Session.Messages.Any() && !Session.IsSending)
                    {
                        // Suggestions that DataTransfer already holds are kept instead of being
                        // recomputed.
                        if (DataTransfer.Suggestions is not { Length: > 0 })
                        {
                            chatSuggestions?.Update(Session.Messages);
                        }
                    }

                    try
                    {
                        await JS.InvokeVoidAsync("initializeChatScroll");
                    }
                    catch { }

                    await ScrollChatToBottomAsync();
                    await ShowWelcomeAsync();
                    await ShouldShowUsageBannerAsync();

                    await LoadTrendingTopicsAsync();
                }
                catch (JSDisconnectedException)
                {
                    // Circuit disconnected during startup - this is expected normally when a user refreshes or reconnects
                }
                catch (TaskCanceledException)
                {
                    // Task was cancelled because component is being disposed
                }
                catch (ObjectDisposedException)
                {
                    // Component was disposed during initialization
                }
                catch (Exception ex)
                {
                    // Something went wrong, but we don't want to crash the whole thing
                    Console.WriteLine($"Chat initialization error: {ex.Message}");
                }
            }
        }

        private async Task RestoreTemporarilyStoredMessageAsync()
        {
            try
            {
                string? storedMessage = await JS.InvokeAsync<string>("sessionStorage.getItem", "storedMessage");
                // A missing key gives null, TryParse fails on it, and the stored thread id becomes
                // null rather than 0.
                int? storedThreadId = int.TryParse(await JS.InvokeAsync<string>("sessionStorage.getItem", "storedThreadId"), out var tid)
                    ? tid
                    : null;

                // The stored entries are consumed only when there is a message and an input to put
                // it in. Otherwise they stay in sessionStorage for a later render.
                if (!string.IsNullOrEmpty(storedMessage) && chatInput is not null)
                {
                    chatInput.MessageText = storedMessage;
                    DataTransfer.ThreadId = storedThreadId;
                    await JS.InvokeVoidAsync("sessionStorage.removeItem", "storedMessage");
                    await JS.InvokeVoidAsync("sessionStorage.removeItem", "storedThreadId");
                }
            }
            catch (JSDisconnectedException) { }
            catch (TaskCanceledException) { }
        }

        private async Task ScrollChatToBottomAsync()
        {
            if (Session.Messages.Any() || Session.IsSending)
            {
                try
                {
                    await JS.InvokeVoidAsync("scrollChatToBottom");
                }
                catch
                {
                }
            }
        }

        private async Task ShowWelcomeAsync()
        {
            try
            {
                var firstName = await AuthService.GetFirstNameAsync();
                var welcomeName = firstName is null ? "" : string.Format(Loc["Chat_WelcomeName"], firstName);
                var fullWelcomeMsg = string.Format(Loc["Chat_Welcome"], welcomeName);

                if (DataTransfer.ShowFirstRenderChatComponentAnimations)
                {
                    foreach (char c in fullWelcomeMsg)
                    {
                        welcomeMessage += c;

                        // Tell Blazor the UI changed
                        await InvokeAsync(StateHasChanged);

                        // Typing delay
                        await Task.Delay(1500 / fullWelcomeMsg.Length);
                    }

                    fadeIn = true;
                    // The typing animation plays once. DataTransfer keeps this flag beyond this
                    // instance, so later visits show the full text at once.
                    DataTransfer.ShowFirstRenderChatComponentAnimations = false;
                }
                else
                {
                    welcomeMessage = fullWelcomeMsg;
                    fadeIn = true;
                    // An empty class means the elements appear without the fade animation when the
                    // typing was skipped.
                    fadeInClass = "";
                }

                // Final refresh
                await InvokeAsync(StateHasChanged);
            }
            catch (TaskCanceledException)
            {
                // Task was cancelled because component is being disposed
            }
            catch (ObjectDisposedException)
            {
                // Component was disposed during operation
            }
        }

        private async Task ShouldShowUsageBannerAsync()
        {
            try
            {
                var hasActiveSubscription = await AuthService.HasActiveSubscriptionAsync();

                // Paid subscribers never see the usage banner; neither do users
                // with an active in-app-event entitlement.
                if (!hasActiveSubscription)
                {
                    // An in-app-event grant is checked only when there is no subscription. Either
                    // one hides the banner.
                    hasActiveSubscription = await AuthService.HasActiveInAppEventGrantAsync();
                }

                if (hasActiveSubscription)
                {
                    showUsageBanner = false;
                }
                else
                {
                    // Show the banner only while free users are running low (15 or
                    // 5 messages left) or have run out. RemainingMessages stays
                    // null while unknown, so it must not stand in for 0.
                    var remaining = DataTransfer.RemainingMessages;
                    // Only the exact counts 15 and 5 show the banner, so 14 or 6 leave it hidden.
                    // Any count of 0 or below shows it, and null never does.
                    showUsageBanner = remaining is 15 or 5 || remaining is not null and <= 0;
                }

                await InvokeAsync(StateHasChanged);
            }
            catch (ObjectDisposedException)
            {
                // Component was disposed during operation
            }
            catch (TaskCanceledException)
            {
                // Task was cancelled because component is being disposed
            }
            catch (Exception ex) when (SessionExpiredException.IsTokenFailure(ex))
            {
                // Token refresh failed because the session is gone — expected
                // after idle, and error handling already redirects to log-in.
                // Don't capture this as a Sentry issue.
            }
        }

        private async Task AddUserMessageAsync(MessageDTO userMsg)
        {
            // Cancel any ongoing AI response
            Session.CancelCurrentResponse();

            // A new message supersedes any pending failed-send retry.
            Session.ClearFailedSend();

            // prevent answer during authentication transition
            if (!await AuthService.IsAuthenticatedAsync())
            {
                // Nothing is sent. The text and thread are kept in sessionStorage so
                // RestoreTemporarilyStoredMessageAsync can put them back after the token refresh.
                await JS.InvokeVoidAsync("sessionStorage.setItem", "storedMessage", userMsg.Text);
                await JS.InvokeVoidAsync("sessionStorage.setItem", "storedThreadId", DataTransfer.ThreadId);
                return;
            }

            try
            {
                // Check remaining messages using instance variable
                if (!await AuthService.HasActiveSubscriptionAsync() && DataTransfer.RemainingMessages is <= 0)
                    return;
            }
            catch (Exception ex) when (SessionExpiredException.IsTokenFailure(ex))
            {
                // Token refresh failed because the session is gone — expected
                // after idle. The caller's navigation-to-login is already in
                // flight, so there's nothing to send and no reason to report.
                return;
            }
            catch (Exception ex)
            {
                // Unexpected failure reading entitlement state — report it and
                // don't send the message.
                SentrySdk.CaptureException(ex);
                return;
            }

            // drop the lingering follow-up prompts from the previous answer
            chatSuggestions?.Clear();

            // Start loading state immediately (real message drives the bubble area).
            Session.BeginSend(userMsg);

            var payload = JsonSerializer.Serialize(
                new
                {
                    message = userMsg.Text,
                    imageUrls = userMsg.ImageUrls?.Any() == true ? userMsg.ImageUrls : null,
                    answers = userMsg.WorkflowAnswers is { Count: > 0 } ? userMsg.WorkflowAnswers : null
                },
                PayloadJsonOptions);

            // A missing token sends the user to log-in, but BeginSend has already added the
            // message to the session.
            var token = await AuthService.TryGetAccessTokenAsync();

            if (token is null)
            {
                await AuthNavigationService.NavigateToLoginAsync();
                return;
            }

            // The session owns the HTTP streaming (decoupled from this
            // component) and settles the conversation itself when the response
            // ends — so a mid-answer page switch neither kills the response nor
            // can it write into a disposed component instance afterwards.
            var baseUrl = AuthClient.BaseAddress?.ToString();
            // If BaseAddress is null, the URL is just the relative ChatSend path. The ThreadId
            // passed is the one current at send time.
            await Session.StreamAsync(userMsg, baseUrl + ApiUrlBuilder.ChatSend(), payload, DataTransfer.ThreadId, token);
        }

        private Task RetryFailedSendAsync()
        {
            var failed = Session.TakeFailedSend();
            if (failed is null)
            {
                return Task.CompletedTask;
            }

            // A transport error throws before any SSE event reaches the client, so no
            // server turn was persisted — no truncation needed. A message that is still
            // in the session is re-sent as a fresh copy (text, image attachments and
            // workflow answers); any other message is re-sent as-is. TakeFailedSend
            // already cleared FailedSend, so AddUserMessageAsync won't try handling its
            // own retry.
            var retryMessage = !Session.Messages.Contains(failed.Message)
                ? failed.Message
                : new MessageDTO(MessageRole.User, failed.Message.Text ?? string.Empty)
                {
                    ImageUrls = failed.Message.ImageUrls,
                    WorkflowAnswers = failed.Message.WorkflowAnswers,
                };
            return AddUserMessageAsync(retryMessage);
        }

        private async Task LoadTrendingTopicsAsync()
        {
            // A null cache means nothing has been loaded yet. An empty list from an earlier
            // successful load is cached and reused.
            if (DataTransfer.TrendingTopics is null)
            {
                try
                {
                    var topics = await AuthClient.GetFromJsonAsync<List<TrendingTopicDTO>>(ApiUrlBuilder.TopicTrending());
                    trendingTopics = topics ?? [];
                    DataTransfer.TrendingTopics = trendingTopics;
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Failed to load trending topics.");
                    // A failed load leaves the DataTransfer cache null, so the next load tries
                    // again. The page shows the no-topics text in the meantime.
                    trendingTopics = [];
                }
            }
            else
            {
                trendingTopics = DataTransfer.TrendingTopics;
            }

            trendingTopicsLoading = false;

            try
            {
                await InvokeAsync(StateHasChanged);
            }
            catch (ObjectDisposedException)
            {
                // Component was disposed during loading - this is expected behavior
                return;
            }
        }

        private async Task QueryTrendingTopicAsync(string topic)
        {
            // Blocks a second topic click while the first send is awaited. The flag is reset in
            // finally, so a failed send still frees the buttons.
            if (isProcessingTrendingTopic)
                return;

            isProcessingTrendingTopic = true;

            try
            {
                var userMsg = new MessageDTO(MessageRole.User, topic);
                await AddUserMessageAsync(userMsg);
            }
            finally
            {
                isProcessingTrendingTopic = false;
            }
        }

        /// <summary>
        /// Opens the chat settings modal.
        /// </summary>
        private async Task OpenSettingsModal()
        {
            if (chatSettingsModal is not null)
            {
                await chatSettingsModal.ShowAsync();
            }
        }

        private async Task LoadHistoryAsync()
        {
            if (historyModal is null) return;

            isHistoryLoading = true;
            historySkip = 0;
            // The modal opens before the fetch so its loading state shows while the first page
            // loads. Paging restarts at skip 0.
            await historyModal.ShowAsync();

            try
            {
                var page = await AuthClient.GetFromJsonAsync<PaginatedThreadHistory>(ApiUrlBuilder.ChatThreadHistory() + "?skip=0") ?? new();
                threadHistory = page.Items;
                hasMoreHistory = page.HasMore;
            }
            catch (HttpRequestException ex)
            {
                // Only HTTP failures are logged here. The loading flag is cleared in finally
                // either way, and the old history list is left as it was.
                Logger.LogWarning(ex, "Failed to load thread history.");
            }
            finally
            {
                isHistoryLoading = false;
            }

            await InvokeAsync(StateHasChanged);
        }

        private async Task LoadMoreHistoryAsync()
        {
            // The offset moves forward one page before the request. RefreshHistoryAsync relies on
            // historySkip to know how many items are shown.
            historySkip += PageSize;
            var page = await AuthClient.GetFromJsonAsync<PaginatedThreadHistory>($"{ApiUrlBuilder.ChatThreadHistory()}?skip={historySkip}") ?? new();
            threadHistory.AddRange(page.Items);
            hasMoreHistory = page.HasMore;
            await InvokeAsync(StateHasChanged);
        }

        private async Task<PaginatedThreadHistory> SearchThreadsAsync(string query, int skip)
        {
            // The query is escaped so spaces, & and ? in the search text can't break the query
            // string.
            return await AuthClient.GetFromJsonAsync<PaginatedThreadHistory>($"{ApiUrlBuilder.ChatSearchThreads()}?query={Uri.EscapeDataString(query)}&skip={skip}") ?? new();
        }

        private Task LoadThreadAsync(ThreadHistoryDTO dto)
            => LoadThreadAsync(dto.ThreadId);

        private async Task LoadThreadAsync(int threadId)
        {
            // Every load takes a new generation number. After the fetch, a mismatch means a newer
            // load or a reset has taken over, and this one must not touch the session.
            var generation = ++threadLoadGeneration;

            // Drop the live conversation; the selected one is loaded into the
            // session only after the thread fetch succeeds (see below).
            Session.CancelCurrentResponse();
            Session.Clear();
            chatSuggestions?.Clear();

            // Show a placeholder bubble — keeps the send button disabled while the
            // fetch completes.
            threadLoadingPlaceholder = new MessageDTO(MessageRole.Assistant, "");
            // The render happens before the fetch so the placeholder bubble, and with it the
            // disabled send button, appears right away.
            StateHasChanged();

            try
            {
                var messages = await AuthClient.GetFromJsonAsync<List<MessageDTO>>(
                    $"{ApiUrlBuilder.ChatThreadMessages()}?threadId={threadId}") ?? [];

                // Abort if superseded by a newer load (or user started sending) — its
                // messages would be stale or would stomp the in-flight message.
                if (generation != threadLoadGeneration || Session.IsSending)
                    return;

                DataTransfer.ThreadId = threadId;
                // Cleared before the session's change reaches the input, which would otherwise stay in its sending state.
                threadLoadingPlaceholder = null;
                Session.LoadConversation(threadId, messages);
                await DataTransfer.SaveToStorage();
            }
            catch (HttpRequestException ex)
            {
                // A thread that can no longer be fetched (deleted elsewhere) is forgotten rather than retried.
                Logger.LogWarning(ex, "Failed to load thread {ThreadId}.", threadId);
                DataTransfer.ThreadId = null;
                return;
            }
            finally
            {
                // Only clear if still ours — if superseded, a newer load owns the placeholder.
                if (generation == threadLoadGeneration)
                    threadLoadingPlaceholder = null;
            }

            // Reached only when the messages were applied. A superseded or failed load returns early
            // inside try and skips these steps.
            chatSuggestions?.Update(Session.Messages);
            await InvokeAsync(StateHasChanged);
            await ScrollChatToBottomAsync();
        }

        private async Task RenameThreadAsync((int ThreadId, string NewTitle) data)
        {
            (int threadId, var newTitle) = data;
            // A blank or whitespace title is ignored, and no request is sent.
            if (string.IsNullOrWhiteSpace(newTitle)) return;

            var url = ApiUrlBuilder.ChatRenameThread();
            await AuthClient.PostAsJsonAsync(url, new RenameThreadDTO
            {
                ThreadId = threadId,
                NewTitle = newTitle
            });

            await RefreshHistoryAsync();
        }

        private async Task DeleteThreadAsync(ThreadHistoryDTO dto)
        {
            await AuthClient.PostAsync($"{ApiUrlBuilder.ChatDeleteThread()}/{dto.ThreadId}", null);
            // Deleting the thread currently shown also clears the conversation, so nothing keeps
            // pointing at the removed thread.
            if (DataTransfer.ThreadId == dto.ThreadId)
            {
                DataTransfer.ThreadId = null;
                await ResetConversationAsync();
            }

            await RefreshHistoryAsync();
        }

        private async Task RefreshHistoryAsync()
        {
            // Reloads every page the user has already scrolled through in one request. For
            // example, with historySkip 40 it asks for skip 0 and take 60.
            var loadAmount = historySkip + PageSize;
            var page = await AuthClient.GetFromJsonAsync<PaginatedThreadHistory>($"{ApiUrlBuilder.ChatThreadHistory()}?skip=0&take={loadAmount}") ?? new();
            threadHistory = page.Items;
            hasMoreHistory = page.HasMore;
            await InvokeAsync(StateHasChanged);
        }

        private async Task ResetConversationAsync()
        {
            Session.CancelCurrentResponse();
            Session.Clear();
            // Bumping the generation makes any thread load still in flight discard its result when
            // it resumes.
            threadLoadGeneration++;
            threadLoadingPlaceholder = null;
            chatSuggestions?.Clear();
            chatInput?.Clear();
            DataTransfer.ThreadId = null;
            await DataTransfer.SaveToStorage();
            await InvokeAsync(StateHasChanged);
            // Assumes the input reference was captured by an earlier render.
            await chatInput!.FocusAsync();
        }

        private async void HandleSubscriptionChanged()
        {
            await ShouldShowUsageBannerAsync();
            await InvokeAsync(StateHasChanged);
        }

        private async Task DismissAlert()
        {
            showUsageBanner = false;
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Disposes the component.
        /// </summary>
        public void Dispose()
        {
            DataTransfer.OnSubscriptionChanged -= HandleSubscriptionChanged;
            LocalizationService.OnCultureChanged -= HandleCultureChanged;
            Session.Changed -= HandleSessionChanged;
            Session.StreamCompleted -= HandleStreamCompleted;
            Session.MessageLimitReached -= HandleMessageLimitReached;
        }
    }
}
