using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PeldaTia.ClassLibrary.Models;

/// <summary>
/// Lookup entity for a fine behavior intent — the specific kind of ask within
/// a domain. Retire a value by setting IsActive = false and stamping
/// DateDeactivated.
/// </summary>
[Table("BehaviorIntents")]
public partial class BehaviorIntent
{
    [Key]
    public int BehaviorIntentId { get; set; }

    /// <summary>
    /// IntentKey is limited to 40 characters, shorter than DomainKey's 60.
    /// </summary>
    [Required]
    [MaxLength(40)]
    public string IntentKey { get; set; } = null!;

    [Required]
    [MaxLength(80)]
    public string DisplayName { get; set; } = null!;

    [MaxLength(400)]
    public string? Description { get; set; }

    public DateTime DateCreated { get; set; }

    /// <summary>
    /// New rows default to active; a retired intent stays referenced by past classifications.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Stamp this when setting IsActive to false; null while the intent is active.
    /// </summary>
    public DateTime? DateDeactivated { get; set; }

    public virtual ICollection<MessageBehaviorClassification> MessageBehaviorClassifications { get; set; }
        = new List<MessageBehaviorClassification>();
}
