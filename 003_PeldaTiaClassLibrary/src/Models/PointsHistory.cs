/*
 * Records one points entry for a user with its activity type, an optional description and related
 * entity id, a decimal quality multiplier, and the creation time.
 */
using System;

namespace PeldaTia.ClassLibrary.Models;

public partial class PointsHistory
{
    public int PointsHistoryId { get; set; }

    public string AspNetUserId { get; set; } = null!;

    public int Points { get; set; }

    public string ActivityType { get; set; } = null!;

    public string? Description { get; set; }

    public int? RelatedEntityId { get; set; }

    public decimal QualityMultiplier { get; set; }

    public DateTime DateCreated { get; set; }

    public virtual AspNetUser AspNetUser { get; set; } = null!;
}
