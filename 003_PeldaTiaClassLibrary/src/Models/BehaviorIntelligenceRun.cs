using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PeldaTia.ClassLibrary.Models;

/// <summary>
/// Progress row for behavior-intelligence batch runs, keyed by RunKey.
/// </summary>
[Table("BehaviorIntelligenceRuns")]
public partial class BehaviorIntelligenceRun
{
    /// <summary>
    /// RunKey is the primary key, so each run kind has a single progress row.
    /// </summary>
    [Key]
    [MaxLength(50)]
    public string RunKey { get; set; } = null!;

    /// <summary>
    /// Null means no message has been processed yet, and processing resumes after this id.
    /// </summary>
    public int? LastProcessedMessageId { get; set; }

    public DateTime LastProcessedAt { get; set; }
}
