/*
 * Builds relative route strings for the server endpoints from an API version read from
 * configuration. The constructor reads ApiConfiguration.Version once and normalizes it into
 * _apiVersion. ApiBasePath puts "api/" in front of that value, and every route method appends a
 * fixed path beneath it, with any route parameters added at the end. String parameters pass
 * through Escape so each stays a single path segment, while integer parameters are interpolated as
 * numbers. The only state is the read-only field set in the constructor, so the methods can be
 * called in any order.
 */
using PeldaTia.Shared.Models.Configuration;
using Microsoft.Extensions.Options;

namespace PeldaTia.Shared.Services
{
    /// <summary>
    /// Provides methods to construct API URLs based on configuration settings.
    /// </summary>
    public class ApiUrlBuilder : IApiUrlBuilder
    {
        /// <summary>
        /// Normalized version segment, which always starts with "v" or "V". It is fixed at
        /// construction, so a configuration value changed later is not seen by this instance.
        /// </summary>
        private readonly string _apiVersion;

        /// <summary>
        /// Reads options.Value once. The version is trimmed before the prefix check, so surrounding
        /// whitespace such as " 2.1 " neither ends up in URLs nor hides an existing "v".
        /// </summary>
        public ApiUrlBuilder(IOptions<ApiConfiguration> options)
        {
            // Normalize configured API version (e.g., "1.0" -> "v1.0", "v1.0" -> "v1.0").
            var apiVersion = options.Value.Version.Trim();
            // The check ignores case, so "V2" is kept as typed rather than becoming "vV2". Only
            // the first character is tested, and its casing is passed through unchanged.
            if (!apiVersion.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            {
                // Example: a configured "2" becomes "v2", so ApiBasePath is "api/v2".
                _apiVersion = $"v{apiVersion}";
            }
            else
            {
                // An already prefixed value such as "v1.0" is kept as is.
                _apiVersion = apiVersion;
            }
        }

        /// <summary>
        /// Has no leading slash, so every route returned here is relative, for example
        /// "api/v1.0/auth/login" when the version is "1.0".
        /// </summary>
        public string ApiBasePath => $"api/{_apiVersion}";

        /// <summary>
        /// Route methods return paths only and add no host, query string or HTTP method.
        /// </summary>
        public string AuthLogin() => $"{ApiBasePath}/auth/login";
        public string AuthLoginWithImisRefreshToken() => $"{ApiBasePath}/auth/login-with-imis-refresh-token";
        public string AuthDomainLogin() => $"{ApiBasePath}/auth/domain-login";
        public string AuthCreateAccount() => $"{ApiBasePath}/auth/create-account";
        public string AuthRefresh() => $"{ApiBasePath}/auth/refresh";
        public string AuthRevoke() => $"{ApiBasePath}/auth/revoke";
        public string AuthRequestAccountDeletion() => $"{ApiBasePath}/auth/request-account-deletion";

        public string GetChatSettings() => $"{ApiBasePath}/chat/settings";
        public string UpdateChatSettings() => $"{ApiBasePath}/chat/settings/update";
        public string ChatSend() => $"{ApiBasePath}/chat/send";
        public string ChatSuggestions() => $"{ApiBasePath}/chat/suggestions";
        public string ChatTrendingTopics() => $"{ApiBasePath}/chat/trending-topics";
        public string ChatThreadHistory() => $"{ApiBasePath}/chat/thread-history";
        public string ChatThreadMessages() => $"{ApiBasePath}/chat/thread-messages";
        public string ChatRenameThread() => $"{ApiBasePath}/chat/rename-thread";
        public string ChatDeleteThread() => $"{ApiBasePath}/chat/delete-thread";
        public string ChatSearchThreads() => $"{ApiBasePath}/chat/search-threads";
        public string ChatSubmitFeedback() => $"{ApiBasePath}/chat/feedback";
        public string ChatShareCreate() => $"{ApiBasePath}/chat/share";
        public string ChatRefine() => $"{ApiBasePath}/chat/refine";
        /// <summary>
        /// Integer parameters are interpolated directly without Escape, so a messageId of 42 yields
        /// "api/v1.0/chat/transform/42".
        /// </summary>
        public string ResponseTransform(int messageId) => $"{ApiBasePath}/chat/transform/{messageId}";

        public string ImageUpload() => $"{ApiBasePath}/image/upload";
        public string TranscriptionTranscribe() => $"{ApiBasePath}/transcription/transcribe";
        public string VersionCheck() => $"{ApiBasePath}/version/check";
        public string SubscriptionAppleVerifyReceipt() => $"{ApiBasePath}/subscription/apple/verify-receipt";
        public string SubscriptionAppleStatus() => $"{ApiBasePath}/subscription/apple/status";
        public string TopicTrending() => $"{ApiBasePath}/topic/trending";

        public string ContentGetAllResources() => $"{ApiBasePath}/content/get-all-resources";
        public string ContentGetContent() => $"{ApiBasePath}/content/get-content";
        public string ContentGetContentForPage() => $"{ApiBasePath}/content/get-content-for-page";
        public string ContentGetResourceExternalUrl(int resourceId) => $"{ApiBasePath}/content/external-url/{resourceId}";
        public string FigureAnnotations(int figureId) => $"{ApiBasePath}/figure/annotations/{figureId}";
        /// <summary>
        /// The two integer segments come in order, resource first and then page: resource 7 and
        /// page 12 give ".../figure/annotations/7/12".
        /// </summary>
        public string FigureAnnotationsByLocation(int resourceId, int pageNumber) => $"{ApiBasePath}/figure/annotations/{resourceId}/{pageNumber}";
        /// <summary>
        /// The generic name is escaped, so a value such as "a b/c" becomes "a%20b%2Fc" and cannot
        /// add extra path segments.
        /// </summary>
        public string DrugSummary(string genericName) => $"{ApiBasePath}/drug/summary/{Escape(genericName)}";

        public string AgreementRequired() => $"{ApiBasePath}/agreement/required";
        public string AgreementAccept(int agreementId) => $"{ApiBasePath}/agreement/accept/{agreementId}";
        public string AnnouncementLatest() => $"{ApiBasePath}/announcement/latest";
        public string AnnouncementMarkAllAsRead() => $"{ApiBasePath}/announcement/mark-all-as-read";

        public string GroupLicenseUsers() => $"{ApiBasePath}/group-license/users";
        public string GroupLicenseStats() => $"{ApiBasePath}/group-license/stats";
        public string GroupLicenseInvite() => $"{ApiBasePath}/group-license/invite";
        public string GroupLicenseRemove() => $"{ApiBasePath}/group-license/remove";
        public string GroupLicenseRedeemCode() => $"{ApiBasePath}/group-license/redeem-code";
        public string GroupLicenseRegenerateCode() => $"{ApiBasePath}/group-license/regenerate-code";
        public string GroupLicenseUpdateOrgName() => $"{ApiBasePath}/group-license/update-org-name";
        public string GroupLicenseSendEmailInvites() => $"{ApiBasePath}/group-license/send-email-invites";
        /// <summary>
        /// The language is escaped the same way, and a plain code such as "en" passes through
        /// unchanged.
        /// </summary>
        public string GroupLicensePreviewEmail(string lang) => $"{ApiBasePath}/group-license/preview-email/{Escape(lang)}";

        public string AnalyticsDownloadClick() => $"{ApiBasePath}/analytics/download-click";
        public string GamificationProfile() => $"{ApiBasePath}/gamification/profile";
        public string GamificationBadges() => $"{ApiBasePath}/gamification/badges";
        public string GamificationRetroactive() => $"{ApiBasePath}/gamification/retroactive";
        public string GamificationVisitProgressPage() => $"{ApiBasePath}/gamification/visit-progress-page";
        public string GamificationEnabledSetting() => $"{ApiBasePath}/gamification/enabled-setting";
        public string PersonaPromptingEnabledSetting() => $"{ApiBasePath}/persona/prompting-enabled-setting";
        public string EngagementTrack() => $"{ApiBasePath}/engagement/track";

        public string CommunityErrorReport() => $"{ApiBasePath}/community/error-report";
        public string CommunitySuggestResource() => $"{ApiBasePath}/community/suggest-resource";
        public string CommunityShareUseCase() => $"{ApiBasePath}/community/share-use-case";
        public string CommunityFeedback() => $"{ApiBasePath}/community/feedback";
        public string CommunityStakeholderFeedback() => $"{ApiBasePath}/community/stakeholder-feedback";

        public string DevicesRegister() => $"{ApiBasePath}/devices/register";
        public string DevicesUnregister() => $"{ApiBasePath}/devices/unregister";
        public string DevicesToggleEnabled() => $"{ApiBasePath}/devices/toggle-enabled";
        public string DevicesState() => $"{ApiBasePath}/devices/state";

        public string InAppEventRedeem(string eventKey) => $"{ApiBasePath}/in-app-events/redeem/{Escape(eventKey)}";
        public string InAppEventsVisible() => $"{ApiBasePath}/in-app-events/visible";
        /// <summary>
        /// Enter and status escape the key in the same way, so for a given key both routes address
        /// the same contest segment.
        /// </summary>
        public string ContestEnter(string contestKey) => $"{ApiBasePath}/contest/enter/{Escape(contestKey)}";
        public string ContestStatus(string contestKey) => $"{ApiBasePath}/contest/status/{Escape(contestKey)}";

        /// <summary>
        /// A null locale leaves the language segment off.
        /// </summary>
        public string InAppEventContent(string eventKey, string? locale = null) =>
            locale is null
                ? $"{ApiBasePath}/in-app-events/content/{Escape(eventKey)}"
                : $"{ApiBasePath}/in-app-events/content/{Escape(eventKey)}/{Escape(locale)}";

        /// <summary>
        /// Covers routes that have no dedicated method. All leading slashes are trimmed, so
        /// "/chat/x", "//chat/x" and "chat/x" all give "api/v1.0/chat/x". The rest of the string,
        /// including any query string, is not escaped, so callers must encode their own values.
        /// </summary>
        public string BuildEndpoint(string endpoint) => $"{ApiBasePath}/{endpoint.TrimStart('/')}";

        /// <summary>
        /// Uri.EscapeDataString percent-encodes every character outside the unreserved set,
        /// including '/', '?' and '#', so each escaped value stays one path segment and cannot
        /// start a query or fragment.
        /// </summary>
        private static string Escape(string value) => Uri.EscapeDataString(value);
    }
}
