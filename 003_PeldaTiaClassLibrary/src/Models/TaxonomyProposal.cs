/*
 * Holds one proposed taxonomy value with its type, suggested key, display name and optional
 * description, required sample-id text, an estimated volume, a status string, and creation and
 * resolution times.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PeldaTia.ClassLibrary.Models;

/// <summary>
/// One proposed-new taxonomy value, surfaced as a suggested addition for
/// admin review.
/// </summary>
[Table("TaxonomyProposals")]
public partial class TaxonomyProposal
{
    [Key]
    public int ProposalId { get; set; }

    [Required]
    [MaxLength(20)]
    public string TaxonomyType { get; set; } = null!;

    [Required]
    [MaxLength(60)]
    public string SuggestedKey { get; set; } = null!;

    [Required]
    [MaxLength(120)]
    public string DisplayName { get; set; } = null!;

    [MaxLength(600)]
    public string? Description { get; set; }

    [Required]
    public string SampleEntityIds { get; set; } = null!;

    public int EstimatedVolume { get; set; }

    [Required]
    [MaxLength(20)]
    public string Status { get; set; } = null!;

    public DateTime DateCreated { get; set; }

    /// <summary>
    /// Nullable; it stays null until a resolution time is set.
    /// </summary>
    public DateTime? DateResolved { get; set; }
}
