using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PeldaTia.ClassLibrary.Models;

/// <summary>
/// Lookup entity for a coarse behavior domain — the broad topic axis of a
/// clinical exchange. Retire a value by setting IsActive = false and
/// stamping DateDeactivated.
/// </summary>
[Table("BehaviorDomains")]
public partial class BehaviorDomain
{
    [Key]
    public int BehaviorDomainId { get; set; }

    /// <summary>
    /// DomainKey is the stable code referenced by classifications; stay within 60 characters.
    /// </summary>
    [Required]
    [MaxLength(60)]
    public string DomainKey { get; set; } = null!;

    [Required]
    [MaxLength(120)]
    public string DisplayName { get; set; } = null!;

    [MaxLength(600)]
    public string? Description { get; set; }

    public DateTime DateCreated { get; set; }

    /// <summary>
    /// New rows default to active; retiring a domain keeps existing classifications valid because
    /// the row stays in place.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Set this only together with IsActive = false; null means the domain is still active.
    /// </summary>
    public DateTime? DateDeactivated { get; set; }

    public virtual ICollection<MessageBehaviorClassification> MessageBehaviorClassifications { get; set; }
        = new List<MessageBehaviorClassification>();
}
