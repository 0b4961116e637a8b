/*
 * Records one behavior classification of a message: a domain and an intent, each referenced by id
 * with its own confidence. It also holds a primary-domain flag, a complexity tier, case-based and
 * specific-value flags, the classifier version and the creation time.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PeldaTia.ClassLibrary.Models;

/// <summary>
/// The behavioral classification recorded for one user message.
/// </summary>
[Table("MessageBehaviorClassifications")]
public partial class MessageBehaviorClassification
{
    [Key]
    public long ClassificationId { get; set; }

    public int MessageId { get; set; }

    public int BehaviorDomainId { get; set; }

    /// <summary>
    /// Stored as decimal(3,2), which allows one digit before the point and two after, so a value
    /// such as 0.87 fits.
    /// </summary>
    [Column(TypeName = "decimal(3,2)")]
    public decimal DomainConfidence { get; set; }

    public bool IsPrimaryDomain { get; set; }

    public int BehaviorIntentId { get; set; }

    [Column(TypeName = "decimal(3,2)")]
    public decimal IntentConfidence { get; set; }

    /// <summary>
    /// A byte, so the tier can only range from 0 to 255.
    /// </summary>
    public byte ComplexityTier { get; set; }

    public bool IsCaseBased { get; set; }

    public bool HasSpecificValues { get; set; }

    [Required]
    [MaxLength(30)]
    public string ClassifierVersion { get; set; } = null!;

    public DateTime DateCreated { get; set; }

    [ForeignKey(nameof(BehaviorDomainId))]
    public virtual BehaviorDomain? BehaviorDomain { get; set; }

    [ForeignKey(nameof(BehaviorIntentId))]
    public virtual BehaviorIntent? BehaviorIntent { get; set; }
}
