namespace PeldaTia.Shared.Models.Auth;

/// <summary>
/// Names of the access-token claims that AuthService reads. Flags are JSON booleans (a missing
/// flag means false); remaining_messages is a number (missing: no limit known).
/// </summary>
public static class AuthClaimTypes
{
    public const string UserId = "sub";
    public const string Username = "name";
    public const string FirstName = "given_name";
    public const string Email = "email";
    public const string IsMember = "is_member";
    public const string HasSubscription = "has_subscription";
    public const string HasAppleSubscription = "has_apple_subscription";
    public const string HasInAppEventGrant = "has_event_grant";
    public const string HasInAppEventResourceAccess = "has_event_resource_access";
    public const string AcceptedRequiredAgreements = "agreements_accepted";
    public const string GroupLicenseAdmin = "group_license_admin";
    public const string InstitutionalAccessOrg = "institutional_org";
    public const string Persona = "persona";
    public const string GamificationEnabled = "gamification_enabled";
    public const string PersonaPromptingEnabled = "persona_prompting_enabled";
    public const string RemainingMessages = "remaining_messages";
    public const string UnreadAnnouncements = "unread_announcements";
}
