using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PeldaTia.ClassLibrary.Models;

/// <summary>
/// A brand/generic name pair managed by admins.
/// </summary>
[Table("DrugReferences")]
public partial class DrugReference
{
    [Key]
    public int DrugReferenceId { get; set; }

    /// <summary>
    /// BrandName and GenericName form the required pair; all other fields are optional.
    /// </summary>
    [Required]
    [MaxLength(200)]
    public string BrandName { get; set; } = null!;

    /// <summary>Optional — not always available from source data.</summary>
    [MaxLength(200)]
    public string? Manufacturer { get; set; }

    [Required]
    [MaxLength(300)]
    public string GenericName { get; set; } = null!;

    /// <summary>Optional — not always available from source data.</summary>
    [MaxLength(400)]
    public string? ActiveIngredients { get; set; }

    /// <summary>
    /// SearchTerms and Aliases hold extra match terms in one capped string each, at 600 and 400
    /// characters.
    /// </summary>
    [MaxLength(600)]
    public string? SearchTerms { get; set; }

    [MaxLength(400)]
    public string? Aliases { get; set; }

    /// <summary>
    /// PharmClass is stored as text of up to 300 characters.
    /// </summary>
    [MaxLength(300)]
    public string? PharmClass { get; set; }

    [MaxLength(1000)]
    public string? Description { get; set; }

    /// <summary>
    /// DateModified stays null until the row is first edited.
    /// </summary>
    public DateTime DateCreated { get; set; }

    public DateTime? DateModified { get; set; }

    /// <summary>
    /// Defaults to active, so new rows appear in lookups unless they are switched off.
    /// </summary>
    public bool IsActive { get; set; } = true;
}
