// Stand-in for the product's backend API (not in the files): its in-memory state, seeded from seed.json.
using System.Security.Claims;
using System.Text.Json;
using PeldaTia.Shared.Models.Announcements;
using PeldaTia.Shared.Models.Auth;
using PeldaTia.Shared.Models.Engagement;
using PeldaTia.Shared.Models.Gamification;

namespace PeldaTia.Stubs.ApiServer;

/// <summary>
/// Everything the stand-in knows. One instance per stand-in (a singleton in its services);
/// route files take it as a parameter and change it inside <c>lock (state)</c>. Later routes add
/// their own collections here.
/// </summary>
public class StandInState
{
    public List<StandInUser> Users { get; } = [];
    public List<DomainKeyEntry> DomainKeys { get; } = [];
    public Dictionary<string, RefreshTokenEntry> RefreshTokens { get; } = [];
    public List<GroupLicenseEntry> GroupLicenses { get; } = [];
    /// <summary>Engagement events as posted, with the id of the user who sent them.</summary>
    public List<(string UserId, EngagementEventDto Event)> EngagementEvents { get; } = [];
    public List<AnnouncementDTO> Announcements { get; } = [];
    /// <summary>The resource library (Routes/ContentRoutes.cs): versions with page texts, external links.</summary>
    public List<Routes.StandInResource> Resources { get; } = [];
    /// <summary>Community forms as posted (Routes/CommunityRoutes.cs).</summary>
    public List<Routes.CommunitySubmission> CommunitySubmissions { get; } = [];
    /// <summary>Invitation e-mails recorded instead of sent (Routes/GroupLicenseRoutes.cs).</summary>
    public List<Routes.EmailInvite> EmailInvites { get; } = [];
    /// <summary>Account mails recorded instead of sent (Routes/WebsiteRoutes.cs).</summary>
    public List<Routes.SentMail> Mails { get; } = [];
    /// <summary>Chat threads, chat settings and id counters (Routes/ChatRoutes.cs).</summary>
    public Routes.ChatStore Chat { get; } = new();
    /// <summary>In-app events and contest entries (Routes/EventRoutes.cs).</summary>
    public Routes.EventStore Events { get; } = new();

    public StandInUser? FindByUsername(string? username) =>
        Users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));

    public StandInUser? FindByEmail(string? email) =>
        Users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));

    public StandInUser? FindById(string? id) => Users.FirstOrDefault(u => u.Id == id);

    /// <summary>The user of a validated bearer token.</summary>
    public StandInUser? FindUser(ClaimsPrincipal principal) => FindById(principal.FindFirstValue(AuthClaimTypes.UserId));

    public GroupLicenseEntry? LicenseOf(StandInUser user) => GroupLicenses.FirstOrDefault(l => l.MemberUserIds.Contains(user.Id));

    /// <summary>The user's in-app event grant is in force while an event's access runs (the token's claim, unlimited chat).</summary>
    public bool EventGrantInForce(StandInUser user) => user.HasInAppEventGrant && Events.Events.Any(e => DateTime.UtcNow < e.AccessEndsUtc);

    /// <summary>The user's questions and refines are not counted off the allowance.</summary>
    public bool HasUnlimitedChat(StandInUser user) => user.HasSubscription || user.HasAppleSubscription || EventGrantInForce(user);

    public static StandInState FromSeed(Stream json)
    {
        var seed = JsonSerializer.Deserialize<Seed>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        var state = new StandInState();
        state.Users.AddRange(seed.Users.Select(u => new StandInUser
        {
            Id = u.Id,
            Username = u.Username,
            Password = u.Password,
            Email = u.Email,
            FirstName = u.FirstName,
            Persona = u.Persona,
            RemainingMessages = u.RemainingMessages
        }));
        state.DomainKeys.AddRange(seed.DomainKeys);
        state.Announcements.AddRange(seed.Announcements ?? []);
        state.Resources.AddRange(seed.Resources ?? []);
        return state;
    }

    private sealed record Seed(List<SeedUser> Users, List<DomainKeyEntry> DomainKeys, List<AnnouncementDTO>? Announcements, List<Routes.StandInResource>? Resources);

    private sealed record SeedUser(string Id, string Username, string? Password, string Email, string? FirstName, string? Persona, int? RemainingMessages);
}

/// <summary>
/// A user; every access flag starts false and only the testing routes set them.
/// </summary>
public class StandInUser
{
    public string Id { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    /// <summary>Null for domain users, who cannot sign in with a password.</summary>
    public string? Password { get; set; }
    public string Email { get; set; } = string.Empty;
    public string? FirstName { get; set; }
    public string? Persona { get; set; }
    public int? RemainingMessages { get; set; }
    public bool IsMember { get; set; }
    public bool HasSubscription { get; set; }
    public bool HasAppleSubscription { get; set; }
    public bool HasInAppEventGrant { get; set; }
    public bool HasInAppEventResourceAccess { get; set; }
    public bool AcceptedRequiredAgreements { get; set; }
    /// <summary>When the user accepted the required agreement through its route (not through a testing grant).</summary>
    public DateTime? AgreementAcceptedUtc { get; set; }
    public bool GroupLicenseAdmin { get; set; }
    public bool GamificationEnabled { get; set; } = true;
    public bool PersonaPromptingEnabled { get; set; }
    public bool UnreadAnnouncements { get; set; }
    /// <summary>App types of this user's sign-ins, oldest first.</summary>
    public List<string> SignInAppTypes { get; } = [];
    /// <summary>Badges earned but not yet reported; the next sign-in answer carries and clears them.</summary>
    public List<BadgeEarnedResult> PendingBadges { get; } = [];
    /// <summary>Keys of the badges earned, with when (Routes/GamificationRoutes.cs).</summary>
    public Dictionary<string, DateTime> EarnedBadges { get; } = [];
}

public record DomainKeyEntry(string Key, string Domain);

public class RefreshTokenEntry
{
    public string UserId { get; set; } = string.Empty;
    public DateTimeOffset ExpiresUtc { get; set; }
    public bool Revoked { get; set; }
}

public class GroupLicenseEntry
{
    public int Id { get; set; }
    public string OrganizationName { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public int Seats { get; set; }
    public string? AdminUserId { get; set; }
    public HashSet<string> MemberUserIds { get; } = [];
    public DateTime CreatedUtc { get; } = DateTime.UtcNow;
}
