// Stand-in for the product's backend API (not in the files): badges, points and levels from the recorded activity.
using System.Security.Claims;
using PeldaTia.Shared.Models.Chat;
using PeldaTia.Shared.Models.Engagement;
using PeldaTia.Shared.Models.Gamification;

namespace PeldaTia.Stubs.ApiServer.Routes;

/// <summary>
/// Each badge counts one kind of recorded activity (sign-ins by app type, questions asked in chat,
/// visits of the progress page, contest entries) and is earned when the count reaches its threshold.
/// Badges are awarded, for a user with game features on, where the answer reports them: at sign-in
/// (<see cref="TokenIssuer.SignIn"/>, LoginResponse.NewBadges), on contest entry, on a visit of the
/// progress page (its own badge), and by the retroactive catch-up (reported nowhere). Points are the
/// sum of the earned badges' points; levels come from <see cref="GamificationConstants.Levels"/>.
/// </summary>
public static class GamificationRoutes
{
    public const string ProgressPageVisit = "progress_page_visit";

    public sealed record BadgeRule(BadgeDefinitionDTO Definition, Func<StandInUser, StandInState, int> Progress);

    public static readonly IReadOnlyList<BadgeRule> Badges =
    [
        Rule(1, "platform_desktop", "Desktop", "Signed in with the desktop app.", GamificationConstants.CategoryPlatform, GamificationConstants.TierBronze, 1, 25, false,
            (u, _) => u.SignInAppTypes.Count(t => t.Contains("windows") || t.Contains("mac"))),
        Rule(2, "platform_mobile", "Mobile", "Signed in with the mobile app.", GamificationConstants.CategoryPlatform, GamificationConstants.TierBronze, 1, 25, false,
            (u, _) => u.SignInAppTypes.Count(t => t == EventRoutes.MobileAppType)),
        Rule(3, "first_question", "First question", "Asked your first question.", GamificationConstants.CategoryFrequency, GamificationConstants.TierBronze, 1, 10, false, Questions),
        Rule(4, "curious_mind", "Curious mind", "Asked 25 questions.", GamificationConstants.CategoryFrequency, GamificationConstants.TierSilver, 25, 50, false, Questions),
        Rule(5, "progress_checker", "Progress checker", "Looked at your badges and level.", GamificationConstants.CategoryExploration, GamificationConstants.TierBronze, 1, 10, true,
            (u, s) => s.EngagementEvents.Count(e => e.UserId == u.Id && e.Event.EventType == ProgressPageVisit)),
        Rule(6, "sleep2026_contestant", "SLEEP 2026 contestant", "Entered the SLEEP 2026 contest.", GamificationConstants.CategoryEngagement, GamificationConstants.TierPlatinum, 1, 100, false,
            (u, s) => s.Events.ContestEntries.Count(c => c.UserId == u.Id))
    ];

    public static void MapGamificationRoutes(this WebApplication app)
    {
        var api = app.MapGroup(ApiStandIn.ApiBase + "/gamification").RequireAuthorization();

        api.MapGet("profile", (ClaimsPrincipal principal, StandInState state) => AsUser(principal, state, user => Results.Ok(Profile(user, state))));

        api.MapGet("badges", (ClaimsPrincipal principal, StandInState state) => AsUser(principal, state, user => Results.Ok(Badges.Select(b =>
        {
            var d = b.Definition;
            var earned = user.EarnedBadges.TryGetValue(d.BadgeKey, out var date);
            return new BadgeProgressDTO
            {
                BadgeDefinitionId = d.BadgeDefinitionId, BadgeKey = d.BadgeKey, Name = d.Name, Description = d.Description, Category = d.Category,
                Tier = d.Tier, TierOrder = d.TierOrder, IconName = d.IconName, Threshold = d.Threshold, PointsAwarded = d.PointsAwarded, IsHidden = d.IsHidden,
                CurrentProgress = Math.Min(b.Progress(user, state), d.Threshold), IsEarned = earned, DateEarned = earned ? date : null
            };
        }).ToList())));

        api.MapPost("retroactive", (ClaimsPrincipal principal, StandInState state) => AsUser(principal, state, user => Results.Ok(Award(user, state))));

        api.MapPost("visit-progress-page", (ClaimsPrincipal principal, StandInState state) => AsUser(principal, state, user =>
        {
            state.EngagementEvents.Add((user.Id, new EngagementEventDto { EventType = ProgressPageVisit, TargetKey = string.Empty, PayloadJson = "{}" }));
            return Results.Ok(Award(user, state, "progress_checker").FirstOrDefault() ?? new BadgeEarnedResult());
        }));
    }

    /// <summary>
    /// Earns every badge (or only <paramref name="onlyKey"/>) whose count has reached its threshold;
    /// returns them, the one that crosses a level marked. Call inside <c>lock (state)</c>.
    /// </summary>
    public static List<BadgeEarnedResult> Award(StandInUser user, StandInState state, string? onlyKey = null)
    {
        var results = new List<BadgeEarnedResult>();
        if (!user.GamificationEnabled)
        {
            return results;
        }
        foreach (var (d, progress) in Badges)
        {
            if ((onlyKey is not null && d.BadgeKey != onlyKey) || user.EarnedBadges.ContainsKey(d.BadgeKey) || progress(user, state) < d.Threshold)
            {
                continue;
            }
            var before = LevelOf(Points(user));
            user.EarnedBadges[d.BadgeKey] = DateTime.UtcNow;
            var after = LevelOf(Points(user));
            results.Add(new BadgeEarnedResult
            {
                BadgeKey = d.BadgeKey, Name = d.Name, Description = d.Description, Tier = d.Tier, IconName = d.IconName, PointsAwarded = d.PointsAwarded,
                LeveledUp = after.Level > before.Level, NewLevel = after.Level > before.Level ? after.Level : null, NewLevelTitle = after.Level > before.Level ? after.Title : null
            });
        }
        return results;
    }

    private static UserGamificationProfileDTO Profile(StandInUser user, StandInState state)
    {
        var points = Points(user);
        var level = LevelOf(points);
        var next = GamificationConstants.Levels.FirstOrDefault(l => l.Level == level.Level + 1);
        var earned = Badges.Select(b => b.Definition).Where(d => user.EarnedBadges.ContainsKey(d.BadgeKey)).ToList();
        var asked = state.Chat.ThreadsOf(user).Select(t => (t.LastUpdated, Count: t.Messages.Count(m => m.Role == MessageRole.User))).ToList();
        return new UserGamificationProfileDTO
        {
            TotalPoints = points,
            CurrentLevel = level.Level,
            LevelTitle = level.Title,
            CurrentLevelMinPoints = level.MinPoints,
            PointsToNextLevel = next.Level == 0 ? 0 : next.MinPoints - points,
            QuestionsThisWeek = asked.Where(t => t.LastUpdated >= DateTime.UtcNow.AddDays(-7)).Sum(t => t.Count),
            QuestionsThisMonth = asked.Where(t => t.LastUpdated >= DateTime.UtcNow.AddMonths(-1)).Sum(t => t.Count),
            TotalBadgesEarned = earned.Count,
            BronzeBadges = earned.Count(d => d.Tier == GamificationConstants.TierBronze),
            SilverBadges = earned.Count(d => d.Tier == GamificationConstants.TierSilver),
            GoldBadges = earned.Count(d => d.Tier == GamificationConstants.TierGold),
            PlatinumBadges = earned.Count(d => d.Tier == GamificationConstants.TierPlatinum),
            // The smallest of the top 5/10/20/50 % that holds the user (share of users with at least as many points).
            PercentileTier = new[] { 5, 10, 20, 50 }.Cast<int?>().FirstOrDefault(t => 100.0 * state.Users.Count(u => Points(u) >= points) / state.Users.Count <= t)
        };
    }

    private static int Questions(StandInUser user, StandInState state) =>
        state.Chat.ThreadsOf(user).SelectMany(t => t.Messages).Count(m => m.Role == MessageRole.User);

    private static int Points(StandInUser user) =>
        Badges.Where(b => user.EarnedBadges.ContainsKey(b.Definition.BadgeKey)).Sum(b => b.Definition.PointsAwarded);

    private static (int MinPoints, int Level, string Title) LevelOf(int points) =>
        GamificationConstants.Levels.Last(l => l.MinPoints <= points);

    private static IResult AsUser(ClaimsPrincipal principal, StandInState state, Func<StandInUser, IResult> answer)
    {
        lock (state)
        {
            return state.FindUser(principal) is { } user ? answer(user) : Results.Unauthorized();
        }
    }

    private static BadgeRule Rule(int id, string key, string name, string description, string category, string tier, int threshold, int points, bool hidden, Func<StandInUser, StandInState, int> progress) =>
        new(new BadgeDefinitionDTO
        {
            BadgeDefinitionId = id, BadgeKey = key, Name = name, Description = description, Category = category, Tier = tier,
            TierOrder = Array.IndexOf(new[] { GamificationConstants.TierBronze, GamificationConstants.TierSilver, GamificationConstants.TierGold, GamificationConstants.TierPlatinum }, tier) + 1,
            IconName = key, Threshold = threshold, PointsAwarded = points, IsHidden = hidden, SortOrder = id
        }, progress);
}
