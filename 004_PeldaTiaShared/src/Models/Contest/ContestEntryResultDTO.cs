/*
 * Reports one contest entry attempt: contest key, status, eligibility, whether already entered,
 * and newly earned badges, which start as an empty list.
 */
using System.Collections.Generic;
using PeldaTia.Shared.Models.Gamification;

namespace PeldaTia.Shared.Models.Contest;

/// <summary>
/// Response for a contest entry attempt.
/// </summary>
public class ContestEntryResultDTO
{
    public string ContestKey { get; set; } = "";
    public ContestEntryStatus Status { get; set; }
    public bool IsEligible { get; set; }
    public bool AlreadyEntered { get; set; }
    public List<BadgeEarnedResult> NewBadges { get; set; } = new();
}
