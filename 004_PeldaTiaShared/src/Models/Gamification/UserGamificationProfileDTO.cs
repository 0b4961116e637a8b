namespace PeldaTia.Shared.Models.Gamification;

/// <summary>
/// Response model for a user's gamification profile.
/// </summary>
public class UserGamificationProfileDTO
{
    public int TotalPoints { get; set => field = value; } = 0;
    public int CurrentLevel { get; set => field = value; } = 1;
    public string LevelTitle { get; set => field = value; } = "Resident";
    /// <summary>
    /// The defaults describe a user with zero points: level 1 "Resident", with 100 points needed to
    /// reach the 100-point "Fellow" threshold.
    /// </summary>
    public int PointsToNextLevel { get; set => field = value; } = 100;
    public int CurrentLevelMinPoints { get; set => field = value; } = 0;
    public int QuestionsThisWeek { get; set => field = value; } = 0;
    public int QuestionsThisMonth { get; set => field = value; } = 0;
    public int TotalBadgesEarned { get; set => field = value; } = 0;
    public int BronzeBadges { get; set => field = value; } = 0;
    public int SilverBadges { get; set => field = value; } = 0;
    public int GoldBadges { get; set => field = value; } = 0;
    public int PlatinumBadges { get; set => field = value; } = 0;
    /// <summary>
    /// Percentile tier is nullable, so null can be told apart from a real zero tier.
    /// </summary>
    public int? PercentileTier { get; set => field = value; }
}
