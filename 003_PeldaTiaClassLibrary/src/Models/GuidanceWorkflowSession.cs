/*
 * Holds one guidance flow for a thread and a user, identified by a workflow key and a status
 * string. Its state is stored as required JSON text, alongside optional evidence XML and creation
 * and update times.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PeldaTia.ClassLibrary.Models;

/// <summary>
/// Durable state for a clinical guidance flow.
/// </summary>
[Table("GuidanceWorkflowSessions")]
public partial class GuidanceWorkflowSession
{
    [Key]
    public int GuidanceWorkflowSessionId { get; set; }

    public int ThreadId { get; set; }

    [Required]
    [MaxLength(450)]
    public string AspNetUserId { get; set; } = null!;

    [Required]
    [MaxLength(100)]
    public string WorkflowKey { get; set; } = null!;

    [Required]
    [MaxLength(30)]
    public string Status { get; set; } = null!;

    [Required]
    public string StateJson { get; set; } = null!;

    public string? EvidenceXml { get; set; }

    /// <summary>
    /// Starts true for a newly built session until a caller clears it.
    /// </summary>
    public bool IsActive { get; set; } = true;

    public DateTime DateCreated { get; set; }

    public DateTime LastUpdated { get; set; }
}
