/*
 * Links one user session to one workflow pattern, together with a confidence value and the
 * inferrer version string. Both foreign keys are named through ForeignKey attributes on their
 * navigations.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PeldaTia.ClassLibrary.Models;

/// <summary>
/// One inferred workflow pattern observed within a user session, with the
/// confidence of that inference.
/// </summary>
[Table("SessionWorkflows")]
public partial class SessionWorkflow
{
    [Key]
    public long SessionWorkflowId { get; set; }

    public long UserSessionId { get; set; }

    public int WorkflowPatternId { get; set; }

    /// <summary>
    /// decimal(3,2) allows one digit before the point and two after, so a confidence such as 0.87
    /// fits.
    /// </summary>
    [Column(TypeName = "decimal(3,2)")]
    public decimal Confidence { get; set; }

    [Required]
    [MaxLength(30)]
    public string InferrerVersion { get; set; } = null!;

    public DateTime DateCreated { get; set; }

    [ForeignKey(nameof(UserSessionId))]
    public virtual UserSession UserSession { get; set; } = null!;

    [ForeignKey(nameof(WorkflowPatternId))]
    public virtual WorkflowPattern WorkflowPattern { get; set; } = null!;
}
