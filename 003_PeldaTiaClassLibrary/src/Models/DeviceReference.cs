/*
 * Holds one device reference that pairs a required brand name with a required therapy name. It
 * also carries optional manufacturer, search terms, aliases and description, each capped by
 * MaxLength, along with creation and modification times.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PeldaTia.ClassLibrary.Models;

/// <summary>
/// Standalone device-therapy reference row.
/// </summary>
[Table("DeviceReferences")]
public partial class DeviceReference
{
    [Key]
    public int DeviceReferenceId { get; set; }

    [Required]
    [MaxLength(200)]
    public string BrandName { get; set; } = null!;

    [MaxLength(200)]
    public string? Manufacturer { get; set; }

    [Required]
    [MaxLength(300)]
    public string TherapyName { get; set; } = null!;

    [MaxLength(600)]
    public string? TherapySearchTerms { get; set; }

    [MaxLength(400)]
    public string? Aliases { get; set; }

    [MaxLength(1000)]
    public string? Description { get; set; }

    public DateTime DateCreated { get; set; }

    public DateTime? DateModified { get; set; }

    /// <summary>
    /// Starts true, so a newly built row is active unless the caller clears it.
    /// </summary>
    public bool IsActive { get; set; } = true;
}
