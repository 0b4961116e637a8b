/*
 * Defines one badge that UserBadge rows reference, with its key, display text, category, tier and
 * tier order, criteria type, optional target, numeric threshold, points awarded, hidden,
 * subscription and active flags, and sort order.
 */
using System;
using System.Collections.Generic;

namespace PeldaTia.ClassLibrary.Models;

public partial class BadgeDefinition
{
    public int BadgeDefinitionId { get; set; }

    public string BadgeKey { get; set; } = null!;

    public string Name { get; set; } = null!;

    public string? Description { get; set; }

    public string Category { get; set; } = null!;

    public string Tier { get; set; } = null!;

    public int TierOrder { get; set; }

    public string? IconName { get; set; }

    public string CriteriaType { get; set; } = null!;

    public string? CriteriaTarget { get; set; }

    public int Threshold { get; set; }

    public int PointsAwarded { get; set; }

    public bool IsHidden { get; set; }

    public bool RequiresSubscription { get; set; }

    public int SortOrder { get; set; }

    public bool IsActive { get; set; }

    public DateTime DateCreated { get; set; }

    public virtual ICollection<UserBadge> UserBadges { get; set; } = new List<UserBadge>();
}
