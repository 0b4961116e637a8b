/*
 * Carries a user's gamification profile. Its defaults describe a new user: 0 points, level 1
 * titled Resident, and 100 points to the next level. These match the first two rows of
 * GamificationConstants.Levels.
 */
namespace PeldaTia.Shared.Models.Gamification;

/// <summary>
/// Response model for a user's gamification profile.
/// </summary>
public class UserGamificationProfileDTO
{
    public int TotalPoints { get; set; } = 0;
    public int CurrentLevel { get; set; } = 1;
    public string LevelTitle { get; set; } = "Resident";
    public int PointsToNextLevel { get; set; } = 100;
    public int CurrentLevelMinPoints { get; set; } = 0;
    public int QuestionsThisWeek { get; set; } = 0;
    public int QuestionsThisMonth { get; set; } = 0;
    public int TotalBadgesEarned { get; set; } = 0;
    public int BronzeBadges { get; set; } = 0;
    public int SilverBadges { get; set; } = 0;
    public int GoldBadges { get; set; } = 0;
    public int PlatinumBadges { get; set; } = 0;
    /// <summary>
    /// The only nullable member, so it can be absent while every count defaults to zero.
    /// </summary>
    public int? PercentileTier { get; set; }
}
