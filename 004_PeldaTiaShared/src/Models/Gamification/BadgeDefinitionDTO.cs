/*
 * Holds one badge's fixed definition as settable properties, with no logic or checks of its own.
 */
namespace PeldaTia.Shared.Models.Gamification
{
    public class BadgeDefinitionDTO
    {
        public int BadgeDefinitionId { get; set; }
        /// <summary>
        /// Non-nullable strings start as null! and hold null until set; IconName is the only
        /// optional string.
        /// </summary>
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
        public int SortOrder { get; set; }
    }
}
