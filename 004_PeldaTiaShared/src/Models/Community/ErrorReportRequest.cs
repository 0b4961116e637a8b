using System.ComponentModel.DataAnnotations;

namespace PeldaTia.Shared.Models.Community;

/// <summary>
/// Request payload for submitting a data error report.
/// </summary>
public class ErrorReportRequest
{
    /// <summary>Message the report is about, or null for a general report.</summary>
    public int? MessageId { get; set; }

    /// <summary>Category of error being reported.</summary>
    [Required]
    public string ErrorCategory { get; set; } = string.Empty;

    /// <summary>Reporter's description of the issue.</summary>
    [Required]
    [MaxLength(5000)]
    public string Body { get; set; } = string.Empty;

    /// <summary>Optional suggested correction text.</summary>
    [MaxLength(5000)]
    public string? SuggestedCorrection { get; set; }
}
