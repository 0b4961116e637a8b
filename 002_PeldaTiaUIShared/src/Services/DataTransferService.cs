using PeldaTia.Shared.Models.Announcements;
using PeldaTia.Shared.Models.Chat;
using PeldaTia.Shared.Models.Gamification;
using PeldaTia.Shared.Models.Resources;
using PeldaTia.Shared.Models.Topic;
using PeldaTia.Shared.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace PeldaTia.UI.Shared.Services
{
    /// <summary>
    /// Data container that transfers content across all user interactions.
    /// Uses the Observer Pattern to notify subscribers of state changes.
    /// Persists to localStorage to survive page refreshes.
    /// </summary>
    public class DataTransferService : IDisposable
    {
        /// <summary>
        /// Persistence goes through this abstraction under StorageKey; only the fields copied into
        /// PersistentState survive a reload.
        /// </summary>
        private readonly IAppStorage _storage;
        private readonly ILocalizationService _localizationService;

        public string DiagnosticInstanceId { get; } = Guid.NewGuid().ToString("n");
        public List<MessageDTO> Messages { get; set; } = new();
        public bool ShowFirstRenderChatComponentAnimations { get; set; } = true;
        public bool HasRefreshedRemainingMessages { get; set; } = true;

        /// <summary>
        /// Set to true when a resource upgrade message is detected in page content
        /// or a tool call lookup result, triggering the resource upgrade alert modal.
        /// </summary>
        public bool ShowViewResourceUpgradeAlert { get; set; } = true;

        private const string StorageKey = "PeldaTia_DataTransfer";

        public DataTransferService(
            IAppStorage storage,
            ILocalizationService localizationService)
        {
            _storage = storage;
            _localizationService = localizationService;
            // Subscribed for the lifetime of the service and removed in Dispose, so the
            // localization service does not keep calling into a disposed instance.
            _localizationService.OnCultureChanged += HandleCultureChanged;
        }

        public void Dispose()
        {
            _localizationService.OnCultureChanged -= HandleCultureChanged;
        }

        private void HandleCultureChanged()
        {
            // Trending topics are culture-specific, so a culture change drops them and forces a
            // refetch in the new language.
            TrendingTopics = null;
            // NOTE: Resources are tenant-scoped and NOT culture-specific, so we don't clear them
        }

        /// <summary>
        /// When set by the chatbot, auto-fills the text input on the chat page
        /// so the user can review the suggested query before sending.
        /// </summary>
        public string? PendingChatQuestion { get; set; }

        /// <summary>
        /// Unique User ID.
        /// </summary>
        public string? UserId { get; set; }

        /// <summary>
        /// ID of the resource currently being viewed/studied.
        /// </summary>
        public int? OpenResourceId { get; set; }

        /// <summary>
        /// Title of the resource currently being viewed.
        /// </summary>
        public string? OpenResourceTitle { get; set; }

        /// <summary>
        /// Search phrase from tool call — when set, ResourceViewer should highlight and scroll 
        /// to this text when opening the resource (contextual grounding via XHTML).
        /// </summary>
        public string? OpenResourceSearchPhrase { get; set; }

        /// <summary>
        /// Page number the AI believes contains the relevant content.
        /// Used with search phrase or for grounding context in the prompt.
        /// </summary>
        public int? OpenResourcePageNumber { get; set; }

        /// <summary>
        /// Cover image URL of the resource (empty string if none).
        /// </summary>
        public string? OpenResourceCoverImageUrl { get; set; }

        /// <summary>
        /// UTC datetime when the resource was last accessed.
        /// </summary>
        public DateTime? OpenResourceLastAccessed { get; set; }

        /// <summary>
        /// Suggestion IDs for pre-populated question suggestions.
        /// </summary>
        public string[]? Suggestions { get; set; }

        /// <summary>
        /// Thread ID for Q&A thread management.
        /// </summary>
        public int? ThreadId { get; set; }



        private string? _pendingDeepLinkUrl;

        /// <summary>
        /// When set by a native deep link (e.g. peldatia:// URL), Index.razor reads it
        /// and navigates the Blazor router to the corresponding view on startup.
        /// Cleared by the consumer after navigation.
        /// </summary>
        public string? PendingDeepLinkUrl
        {
            get => _pendingDeepLinkUrl;
            set
            {
                _pendingDeepLinkUrl = value;
                // The event fires on every non-empty assignment, even when the same URL is set
                // twice; setting null or empty only clears the value without notifying.
                if (!string.IsNullOrEmpty(value))
                    OnDeepLinkReceived?.Invoke(value);
            }
        }

        private const string ReturnUrlStorageKey = "PeldaTia_PostLoginReturnUrl";

        /// <summary>
        /// Blazor route to navigate to after successful login (SPA path without leading "/").
        /// Cleared by Login.razor after the redirect completes.
        /// </summary>
        public string? PostLoginReturnUrl { get; set; }

        /// <summary>
        /// Persists <see cref="PostLoginReturnUrl"/> so the post-login navigation survives
        /// page reloads triggered by the OS-level credential save sheet (mobile).
        /// </summary>
        public async Task SetPersistentReturnUrlAsync(string? url)
        {
            // A null url is passed through to storage as is; what the storage does with null
            // depends on the IAppStorage implementation.
            await _storage.SetItemAsync(ReturnUrlStorageKey, url!);
        }

        /// <summary>
        /// Retrieves the persistent return URL and removes it from storage.
        /// Returns <c>null</c> when nothing is stored.
        /// </summary>
        public async Task<string?> ConsumePersistentReturnUrlAsync()
        {
            var url = await _storage.GetItemAsync(ReturnUrlStorageKey);
            // Removal happens only when a value was found, so the URL is handed out once and a
            // second call returns nothing.
            if (!string.IsNullOrEmpty(url))
                await _storage.RemoveItemAsync(ReturnUrlStorageKey);
            return url;
        }

        private bool _hasUnreadAnnouncements;
        public bool HasUnreadAnnouncements
        {
            get => _hasUnreadAnnouncements;
            set
            {
                // The equality guard keeps the same value from raising the event again, and so
                // from re-rendering subscribers.
                if (_hasUnreadAnnouncements != value)
                {
                    _hasUnreadAnnouncements = value;
                    NotifyUnreadAnnouncementsChanged();
                }
            }
        }

        // Backing field for RemainingMessages
        private int? _remainingMessages;

        /// <summary>
        /// Cached remaining messages for the authenticated user.
        /// </summary>
        public int? RemainingMessages
        {
            get => _remainingMessages;
            set
            {
                // The event fires only on an actual change; use NotifyRemainingMessagesChanged to
                // force a notification with an unchanged value.
                if (_remainingMessages != value)
                {
                    _remainingMessages = value;
                    OnRemainingMessagesChanged?.Invoke(value);
                }
            }
        }

        /// <summary>
        /// Cached trending topics. Cleared when culture changes.
        /// </summary>
        public List<TrendingTopicDTO>? TrendingTopics { get; set; }

        /// <summary>
        /// Cached announcements. NOT cleared when culture changes since they're tenant-only.
        /// </summary>
        public List<AnnouncementDTO>? Announcements { get; set; }

        /// <summary>
        /// Cached resources list - only needs to be fetched once per session (or when the cache expires).
        /// </summary>
        public List<ResourceDTO>? Resources { get; set; }

        /// <summary>
        /// Timestamp when resources were last fetched.
        /// Used to implement 2-hour cache duration.
        /// </summary>
        public DateTime? ResourcesLastFetched { get; set; }

        /// <summary>
        /// With ResourcesLastFetched at 10:00 UTC, ShouldRefreshResources turns true after 12:00
        /// UTC.
        /// </summary>
        private static readonly TimeSpan ResourcesCacheDuration = TimeSpan.FromHours(2);

        /// <summary>
        /// Determines if resources should be refreshed based on cache age.
        /// Returns true if cached data is null, empty, never timestamped, or older than the cache duration.
        /// </summary>
        public bool ShouldRefreshResources =>
            Resources == null ||
            Resources.Count == 0 ||
            ResourcesLastFetched == null ||
            DateTime.UtcNow - ResourcesLastFetched.Value > ResourcesCacheDuration;

        /// <summary>
        /// Notifies subscribers that resource content has changed.
        /// Use this instead of Resources?.Clear() to properly trigger updates.
        /// </summary>
        public event Action? OnResourceChanged;
        public event Action<int?>? OnRemainingMessagesChanged;
        public event Action? OnSubscriptionChanged;
        public event Action? OnUnreadAnnouncementsChanged;
        public event Action? OnAuthenticationChanged;

        /// <summary>
        /// Fires when a native deep link (e.g. peldatia://callback?code=...) is received.
        /// Index.razor subscribes and navigates to the corresponding page.
        /// </summary>
        public event Action<string>? OnDeepLinkReceived;

        // Gamification events
        /// <summary>
        /// Fires when a badge is earned that needs to be displayed to the user.
        /// Subscribers should collect pending badges and show notifications.
        /// </summary>
        public event Action? OnBadgeEarned;

        /// <summary>
        /// Fires when the chat bot starts streaming a response.
        /// Components like LibraryAccess can subscribe to track chat streaming state.
        /// </summary>
        public event Action? OnChatStreamStarted;

        /// <summary>
        /// Raised when the chat bot finishes streaming its response.
        /// Components like LibraryAccess can subscribe to track chat streaming state.
        /// </summary>
        public event Action? OnChatStreamEnded;

        /// <summary>
        /// Fires when an unearned badge is clicked (Progress page, Profile, etc.)
        /// and a preview notification should be shown.
        /// </summary>
        public event Action<BadgeProgressDTO>? OnBadgePreviewRequested;

        /// <summary>
        /// Triggers a gamification preview notification for the sidebar-fixed notification panel.
        /// Called from Library.razor (via OnBadgePreview) when an unearned badge is clicked.
        /// </summary>
        public void RequestBadgePreview(BadgeProgressDTO badge)
        {
            OnBadgePreviewRequested?.Invoke(badge);
        }

        /// <summary>
        /// Whether the chat bot is currently streaming a response.
        /// Used by LibraryAccess to avoid rendering stale TrendingTopics suggestions.
        /// </summary>
        public bool IsChatStreaming { get; private set; }

        /// <summary>
        /// Pending earned badges queued for notification display.
        /// Badges are collected throughout the session and signaled via OnBadgeEarned.
        /// </summary>
        private readonly Queue<BadgeEarnedResult> _badgeNotificationQueue = new();

        /// <summary>
        /// Raises the chat stream started event.
        /// </summary>
        public void RaiseChatStreamStarted()
        {
            // The flag is set before the event fires, so handlers that read IsChatStreaming see
            // the new state.
            IsChatStreaming = true;
            OnChatStreamStarted?.Invoke();
        }

        /// <summary>
        /// Raises the chat stream ended event.
        /// </summary>
        public void RaiseChatStreamEnded()
        {
            IsChatStreaming = false;
            OnChatStreamEnded?.Invoke();
        }



        /// <summary>
        /// Adds badges to the notification queue and signals that they are ready for display.
        /// Subscribers will pick these up on next evaluation cycle.
        /// </summary>
        public void EnqueueBadgeNotifications(List<BadgeEarnedResult> badges)
        {
            // The whole batch is queued before one event fires, so a subscriber can drain every
            // badge in a single pass with TryDequeueBadgeNotification.
            foreach (var badge in badges)
            {
                _badgeNotificationQueue.Enqueue(badge);
            }

            // The event fires even when the list is empty; a null list throws before anything is
            // queued.
            OnBadgeEarned?.Invoke();
        }

        /// <summary>
        /// Returns and removes the next pending badge from the queue, or null if empty.
        /// </summary>
        public bool TryDequeueBadgeNotification(out BadgeEarnedResult? badge)
        {
            // The queue is not synchronized, so it relies on single-threaded callers as in Blazor
            // rendering.
            if (_badgeNotificationQueue.Count > 0)
            {
                badge = _badgeNotificationQueue.Dequeue();
                return true;
            }

            badge = null;
            return false;
        }

        public void NotifyAuthenticationChanged()
        {
            OnAuthenticationChanged?.Invoke();
        }

        public void NotifySubscriptionChanged()
        {
            OnSubscriptionChanged?.Invoke();
        }

        public void NotifyResourceChanged()
        {
            OnResourceChanged?.Invoke();
        }

        public void NotifyUnreadAnnouncementsChanged()
        {
            OnUnreadAnnouncementsChanged?.Invoke();
        }

        /// <summary>
        /// Notifies subscribers that RemainingMessages has changed.
        /// </summary>
        public void NotifyRemainingMessagesChanged()
        {
            OnRemainingMessagesChanged?.Invoke(RemainingMessages);
        }

        /// <summary>
        /// Saves critical state to localStorage to survive page refreshes.
        /// </summary>
        public async Task SaveToStorage()
        {
            // Only these fields are persisted; Messages, caches, Suggestions and the pending URLs
            // live in memory only and are lost on reload.
            var state = new PersistentState()
            {
                UserId = UserId,
                OpenResourceId = OpenResourceId,
                OpenResourceTitle = OpenResourceTitle,
                OpenResourceSearchPhrase = OpenResourceSearchPhrase,
                OpenResourcePageNumber = OpenResourcePageNumber,
                OpenResourceCoverImageUrl = OpenResourceCoverImageUrl,
                OpenResourceLastAccessed = OpenResourceLastAccessed,
                ThreadId = ThreadId,
                RemainingMessages = RemainingMessages,
                HasUnreadAnnouncements = HasUnreadAnnouncements,
            };

            var json = JsonSerializer.Serialize(state);
            await _storage.SetItemAsync(StorageKey, json);
        }

        /// <summary>
        /// Loads critical state from localStorage after page refresh.
        /// Called in OnInitializedAsync to restore state.
        /// </summary>
        public async Task LoadFromStorage()
        {
            var json = await _storage.GetItemAsync(StorageKey);

            // A missing or blank entry leaves the current in-memory state untouched.
            if (string.IsNullOrWhiteSpace(json)) return;

            // Malformed JSON throws JsonException here and is not caught.
            var state = JsonSerializer.Deserialize<PersistentState>(json);
            if (state == null) return;

            UserId = state.UserId;
            OpenResourceId = state.OpenResourceId;
            OpenResourceTitle = state.OpenResourceTitle;
            OpenResourceSearchPhrase = state.OpenResourceSearchPhrase;
            OpenResourcePageNumber = state.OpenResourcePageNumber;
            OpenResourceCoverImageUrl = state.OpenResourceCoverImageUrl;
            OpenResourceLastAccessed = state.OpenResourceLastAccessed;
            ThreadId = state.ThreadId;
            // Assigning through the setters raises OnRemainingMessagesChanged and
            // OnUnreadAnnouncementsChanged when the loaded values differ.
            RemainingMessages = state.RemainingMessages;
            // State saved without this field defaults to true, so the unread indicator shows until
            // it is cleared.
            HasUnreadAnnouncements = state.HasUnreadAnnouncements ?? true;
        }

        /// <summary>
        /// Clears only the OpenResource* properties when viewing a resource.
        /// Used when navigating back from ResourceViewer to preserve chat history.
        /// </summary>
        public async Task ClearOpenResource()
        {
            OpenResourceId = null;
            OpenResourceTitle = null;
            OpenResourcePageNumber = null;
            OpenResourceSearchPhrase = null;
            OpenResourceCoverImageUrl = null;
            OpenResourceLastAccessed = null;
            // Saving right away keeps a reload from reopening the cleared resource.
            await SaveToStorage();
        }

        /// <summary>
        /// Clears persisted state and resets <c>DataTransferService</c> to a fresh state.
        /// </summary>
        public async Task ClearStorageAndResetState()
        {
            // Remove persisted state
            await _storage.RemoveItemAsync(StorageKey);
            // Reset in-memory state to initial values
            Messages = [];
            // Reset goes through the setters, so change events fire for RemainingMessages and
            // HasUnreadAnnouncements.
            UserId = null;
            OpenResourceId = null;
            OpenResourceTitle = null;
            OpenResourceSearchPhrase = null;
            OpenResourcePageNumber = null;
            OpenResourceCoverImageUrl = null;
            OpenResourceLastAccessed = null;
            TrendingTopics = null;
            Announcements = null;
            Suggestions = null;
            ThreadId = null;
            ShowFirstRenderChatComponentAnimations = true;
            RemainingMessages = null;
            Resources = null;
            ResourcesLastFetched = null;
            HasUnreadAnnouncements = false;
            // Saving after the reset writes the cleared state back under StorageKey, so the key
            // exists again, holding null fields and HasUnreadAnnouncements false.
            await SaveToStorage();
            NotifyResourceChanged();
            // This is raised last, after the state is reset and saved, so handlers see the cleared
            // values.
            OnStateReset?.Invoke();
        }

        /// <summary>
        /// Fires after ClearStorageAndResetState to let injected AuthService reset HTTP client headers.
        /// </summary>
        public event Action? OnStateReset;

        /// <summary>
        /// Partialize critical state for persistence.
        /// </summary>
        private class PersistentState()
        {
            public string? UserId { get; set; }
            public int? OpenResourceId { get; set; }
            public string? OpenResourceTitle { get; set; }
            public string? OpenResourceSearchPhrase { get; set; }
            public int? OpenResourcePageNumber { get; set; }
            public string? OpenResourceCoverImageUrl { get; set; }
            public DateTime? OpenResourceLastAccessed { get; set; }
            public int? ThreadId { get; set; }
            public int? RemainingMessages { get; set; }
            public bool? HasUnreadAnnouncements { get; set; }
        }

    }
}
