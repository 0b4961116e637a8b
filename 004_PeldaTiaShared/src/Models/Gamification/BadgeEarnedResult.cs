/*
 * Holds a badge just earned, with fields telling whether a level change came with it.
 */
namespace PeldaTia.Shared.Models.Gamification
{
    public class BadgeEarnedResult
    {
        public string BadgeKey { get; set; } = null!;
        public string Name { get; set; } = null!;
        public string Description { get; set; } = null!;
        public string Tier { get; set; } = null!;
        public string? IconName { get; set; }
        public int PointsAwarded { get; set; }
        public bool LeveledUp { get; set; }
        /// <summary>
        /// This class does not tie NewLevel and NewLevelTitle to LeveledUp; either may stay null
        /// whatever LeveledUp holds.
        /// </summary>
        public int? NewLevel { get; set; }
        public string? NewLevelTitle { get; set; }
    }
}
