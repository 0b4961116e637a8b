/*
 * Pairs a badge definition's fields with one user's progress toward that badge, as plain settable
 * properties.
 */
namespace PeldaTia.Shared.Models.Gamification
{
    public class BadgeProgressDTO
    {
        public int BadgeDefinitionId { get; set; }
        public string BadgeKey { get; set; } = null!;
        public string Name { get; set; } = null!;
        public string Description { get; set; } = null!;
        public string Category { get; set; } = null!;
        public string Tier { get; set; } = null!;
        public int TierOrder { get; set; }
        public string? IconName { get; set; }
        public int Threshold { get; set; }
        public int PointsAwarded { get; set; }
        public bool IsHidden { get; set; }
        /// <summary>
        /// RequiresSubscription is on this class but not on BadgeDefinitionDTO.
        /// </summary>
        public bool RequiresSubscription { get; set; }
        /// <summary>
        /// Nothing here caps CurrentProgress at Threshold or links it to IsEarned.
        /// </summary>
        public int CurrentProgress { get; set; }
        public bool IsEarned { get; set; }
        /// <summary>
        /// DateEarned is nullable, so an unearned badge can carry no date, though nothing enforces
        /// that.
        /// </summary>
        public DateTime? DateEarned { get; set; }
    }
}
