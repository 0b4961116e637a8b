namespace PeldaTia.Shared.Services;

/// <summary>
/// Builds endpoint paths inside service code without hard-coding
/// scheme/host/port: the HttpClient's base address supplies those.
///
/// Use this interface anywhere code needs a URL.
/// </summary>
public interface IApiUrlBuilder
{
    /// <summary>API base path, e.g. "api" or "v1/staging".</summary>
    string ApiBasePath { get; }

    /// <summary>
    /// Every member returns the path of one endpoint under ApiBasePath, relative to the
    /// HttpClient's base address (no leading slash, no query string).
    /// </summary>
    string AuthLogin();
    /// <summary>
    /// Signs in with an IMIS refresh token instead of a username and password.
    /// </summary>
    string AuthLoginWithImisRefreshToken();
    string AuthDomainLogin();
    string AuthCreateAccount();
    /// <summary>
    /// Used to get a new access token from the refresh token kept by ITokenStorage.
    /// </summary>
    string AuthRefresh();
    string AuthRevoke();
    string AuthRequestAccountDeletion();

    /// <summary>
    /// Chat settings are read and written through two separate endpoints.
    /// </summary>
    string GetChatSettings();
    string UpdateChatSettings();

    /// <summary>
    /// The chat endpoints here take no arguments, so thread and message ids travel in the request,
    /// not in the path.
    /// </summary>
    string ChatSend();
    string ChatSuggestions();
    string ChatTrendingTopics();
    string ChatThreadHistory();
    string ChatThreadMessages();
    string ChatRenameThread();
    string ChatDeleteThread();
    string ChatSearchThreads();
    string ChatSubmitFeedback();
    string ChatShareCreate();
    string ChatRefine();

    string ImageUpload();
    string TranscriptionTranscribe();

    /// <summary>
    /// Used by IUpdateService.CheckForUpdatesAsync to compare against the running version.
    /// </summary>
    string VersionCheck();

    /// <summary>
    /// Sends a base64 Apple receipt, like the one kept by ITokenStorage, to be checked on the
    /// server.
    /// </summary>
    string SubscriptionAppleVerifyReceipt();
    string SubscriptionAppleStatus();

    string TopicTrending();

    string ContentGetAllResources();
    string ContentGetContent();
    string ContentGetContentForPage();
    /// <summary>
    /// The resource id is part of the returned URL, so each resource has its own URL.
    /// </summary>
    string ContentGetResourceExternalUrl(int resourceId);

    string AgreementRequired();
    /// <summary>
    /// The agreement id is part of the URL, so one call accepts one agreement.
    /// </summary>
    string AgreementAccept(int agreementId);

    string AnnouncementLatest();
    string AnnouncementMarkAllAsRead();

    string GroupLicenseUsers();
    string GroupLicenseStats();
    string GroupLicenseInvite();
    string GroupLicenseRemove();
    string GroupLicenseRedeemCode();
    string GroupLicenseRegenerateCode();
    string GroupLicenseUpdateOrgName();
    string GroupLicenseSendEmailInvites();
    /// <summary>
    /// lang picks the language of the invitation email being previewed.
    /// </summary>
    string GroupLicensePreviewEmail(string lang);

    string AnalyticsDownloadClick();

    string GamificationProfile();
    string GamificationBadges();
    string GamificationRetroactive();
    string GamificationVisitProgressPage();
    string GamificationEnabledSetting();

    string PersonaPromptingEnabledSetting();

    string EngagementTrack();

    /// <summary>
    /// Only these members take ids, and each id becomes part of the URL.
    /// </summary>
    string ResponseTransform(int messageId);

    string FigureAnnotations(int figureId);
    string FigureAnnotationsByLocation(int resourceId, int pageNumber);

    /// <summary>
    /// genericName is free text and goes into the URL, so it may need escaping.
    /// </summary>
    string DrugSummary(string genericName);

    string CommunityErrorReport();
    string CommunitySuggestResource();
    string CommunityShareUseCase();
    string CommunityFeedback();
    string CommunityStakeholderFeedback();

    /// <summary>
    /// Used again after IPushNotificationService.TokenChanged so the server holds the current
    /// device token.
    /// </summary>
    string DevicesRegister();
    string DevicesUnregister();
    string DevicesToggleEnabled();
    string DevicesState();

    /// <summary>
    /// eventKey and contestKey pick one event or contest within the URL.
    /// </summary>
    string InAppEventRedeem(string eventKey);
    string InAppEventsVisible();
    /// <summary>
    /// If locale is null, the content comes without a language set in the URL.
    /// </summary>
    string InAppEventContent(string eventKey, string? locale = null);

    string ContestEnter(string contestKey);
    string ContestStatus(string contestKey);

    /// <summary>Generic catch-all for endpoints not yet typed above.</summary>
    string BuildEndpoint(string endpoint);
}
