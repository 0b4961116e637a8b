/*
 * Maps one row of the Sleep2026ContestEntries table, tying a user id of up to 450 characters to a
 * contest key with an entry status and timestamps.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PeldaTia.ClassLibrary.Identity;

/// <summary>
/// Tracks a user's entry in the 2026 sleep contest.
/// </summary>
[Table("Sleep2026ContestEntries")]
public class Sleep2026ContestEntry
{
    public int Id { get; set; }

    /// <summary>
    /// FK to AspNetUsers.Id.
    /// </summary>
    [Required]
    [MaxLength(450)]
    public string AspNetUserId { get; set; } = string.Empty;

    [Required]
    [MaxLength(64)]
    public string ContestKey { get; set; } = string.Empty;

    /// <summary>
    /// Stored as a byte, so its values lie between 0 and 255.
    /// </summary>
    public byte Status { get; set; }

    public DateTime EnteredUtc { get; set; }

    [MaxLength(50)]
    public string? EnteredAppType { get; set; }

    /// <summary>
    /// Both timestamps are nullable and stay empty until set.
    /// </summary>
    public DateTime? MobileSignInDetectedUtc { get; set; }

    public DateTime? EligibleUtc { get; set; }
}
