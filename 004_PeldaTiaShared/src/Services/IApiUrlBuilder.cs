using System.Runtime.CompilerServices;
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
    string ApiBasePath { [MethodImpl(MethodImplOptions.NoInlining)] get; }

    /// <summary>
    /// Every member returns the path of one endpoint under ApiBasePath, relative to the
    /// HttpClient's base address (no leading slash, no query string).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] string AuthLogin();
    /// <summary>
    /// Signs in with an IMIS refresh token instead of a username and password.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] string AuthLoginWithImisRefreshToken();
    [MethodImpl(MethodImplOptions.NoInlining)] string AuthDomainLogin();
    [MethodImpl(MethodImplOptions.NoInlining)] string AuthCreateAccount();
    /// <summary>
    /// Used to get a new access token from the refresh token kept by ITokenStorage.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] string AuthRefresh();
    [MethodImpl(MethodImplOptions.NoInlining)] string AuthRevoke();
    [MethodImpl(MethodImplOptions.NoInlining)] string AuthRequestAccountDeletion();

    /// <summary>
    /// Chat settings are read and written through two separate endpoints.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] string GetChatSettings();
    [MethodImpl(MethodImplOptions.NoInlining)] string UpdateChatSettings();

    /// <summary>
    /// The chat endpoints here take no arguments, so thread and message ids travel in the request,
    /// not in the path.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] string ChatSend();
    [MethodImpl(MethodImplOptions.NoInlining)] string ChatSuggestions();
    [MethodImpl(MethodImplOptions.NoInlining)] string ChatTrendingTopics();
    [MethodImpl(MethodImplOptions.NoInlining)] string ChatThreadHistory();
    [MethodImpl(MethodImplOptions.NoInlining)] string ChatThreadMessages();
    [MethodImpl(MethodImplOptions.NoInlining)] string ChatRenameThread();
    [MethodImpl(MethodImplOptions.NoInlining)] string ChatDeleteThread();
    [MethodImpl(MethodImplOptions.NoInlining)] string ChatSearchThreads();
    [MethodImpl(MethodImplOptions.NoInlining)] string ChatSubmitFeedback();
    [MethodImpl(MethodImplOptions.NoInlining)] string ChatShareCreate();
    [MethodImpl(MethodImplOptions.NoInlining)] string ChatRefine();

    [MethodImpl(MethodImplOptions.NoInlining)] string ImageUpload();
    [MethodImpl(MethodImplOptions.NoInlining)] string TranscriptionTranscribe();

    /// <summary>
    /// Used by IUpdateService.CheckForUpdatesAsync to compare against the running version.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] string VersionCheck();

    /// <summary>
    /// Sends a base64 Apple receipt, like the one kept by ITokenStorage, to be checked on the
    /// server.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] string SubscriptionAppleVerifyReceipt();
    [MethodImpl(MethodImplOptions.NoInlining)] string SubscriptionAppleStatus();

    [MethodImpl(MethodImplOptions.NoInlining)] string TopicTrending();

    [MethodImpl(MethodImplOptions.NoInlining)] string ContentGetAllResources();
    [MethodImpl(MethodImplOptions.NoInlining)] string ContentGetContent();
    [MethodImpl(MethodImplOptions.NoInlining)] string ContentGetContentForPage();
    /// <summary>
    /// The resource id is part of the returned URL, so each resource has its own URL.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] string ContentGetResourceExternalUrl(int resourceId);

    [MethodImpl(MethodImplOptions.NoInlining)] string AgreementRequired();
    /// <summary>
    /// The agreement id is part of the URL, so one call accepts one agreement.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] string AgreementAccept(int agreementId);

    [MethodImpl(MethodImplOptions.NoInlining)] string AnnouncementLatest();
    [MethodImpl(MethodImplOptions.NoInlining)] string AnnouncementMarkAllAsRead();

    [MethodImpl(MethodImplOptions.NoInlining)] string GroupLicenseUsers();
    [MethodImpl(MethodImplOptions.NoInlining)] string GroupLicenseStats();
    [MethodImpl(MethodImplOptions.NoInlining)] string GroupLicenseInvite();
    [MethodImpl(MethodImplOptions.NoInlining)] string GroupLicenseRemove();
    [MethodImpl(MethodImplOptions.NoInlining)] string GroupLicenseRedeemCode();
    [MethodImpl(MethodImplOptions.NoInlining)] string GroupLicenseRegenerateCode();
    [MethodImpl(MethodImplOptions.NoInlining)] string GroupLicenseUpdateOrgName();
    [MethodImpl(MethodImplOptions.NoInlining)] string GroupLicenseSendEmailInvites();
    /// <summary>
    /// lang picks the language of the invitation email being previewed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] string GroupLicensePreviewEmail(string lang);

    [MethodImpl(MethodImplOptions.NoInlining)] string AnalyticsDownloadClick();

    [MethodImpl(MethodImplOptions.NoInlining)] string GamificationProfile();
    [MethodImpl(MethodImplOptions.NoInlining)] string GamificationBadges();
    [MethodImpl(MethodImplOptions.NoInlining)] string GamificationRetroactive();
    [MethodImpl(MethodImplOptions.NoInlining)] string GamificationVisitProgressPage();
    [MethodImpl(MethodImplOptions.NoInlining)] string GamificationEnabledSetting();

    [MethodImpl(MethodImplOptions.NoInlining)] string PersonaPromptingEnabledSetting();

    [MethodImpl(MethodImplOptions.NoInlining)] string EngagementTrack();

    /// <summary>
    /// Only these members take ids, and each id becomes part of the URL.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] string ResponseTransform(int messageId);

    [MethodImpl(MethodImplOptions.NoInlining)] string FigureAnnotations(int figureId);
    [MethodImpl(MethodImplOptions.NoInlining)] string FigureAnnotationsByLocation(int resourceId, int pageNumber);

    /// <summary>
    /// genericName is free text and goes into the URL, so it may need escaping.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] string DrugSummary(string genericName);

    [MethodImpl(MethodImplOptions.NoInlining)] string CommunityErrorReport();
    [MethodImpl(MethodImplOptions.NoInlining)] string CommunitySuggestResource();
    [MethodImpl(MethodImplOptions.NoInlining)] string CommunityShareUseCase();
    [MethodImpl(MethodImplOptions.NoInlining)] string CommunityFeedback();
    [MethodImpl(MethodImplOptions.NoInlining)] string CommunityStakeholderFeedback();

    /// <summary>
    /// Used again after IPushNotificationService.TokenChanged so the server holds the current
    /// device token.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] string DevicesRegister();
    [MethodImpl(MethodImplOptions.NoInlining)] string DevicesUnregister();
    [MethodImpl(MethodImplOptions.NoInlining)] string DevicesToggleEnabled();
    [MethodImpl(MethodImplOptions.NoInlining)] string DevicesState();

    /// <summary>
    /// eventKey and contestKey pick one event or contest within the URL.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] string InAppEventRedeem(string eventKey);
    [MethodImpl(MethodImplOptions.NoInlining)] string InAppEventsVisible();
    /// <summary>
    /// If locale is null, the content comes without a language set in the URL.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] string InAppEventContent(string eventKey, string? locale = null);

    [MethodImpl(MethodImplOptions.NoInlining)] string ContestEnter(string contestKey);
    [MethodImpl(MethodImplOptions.NoInlining)] string ContestStatus(string contestKey);

    /// <summary>Generic catch-all for endpoints not yet typed above.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] string BuildEndpoint(string endpoint);
}
