using System.ComponentModel.DataAnnotations;

namespace PeldaTia.Shared.Models.Community;

/// <summary>
/// Request payload for submitting non-resource, non-error feedback.
/// Title and Body both required.
/// </summary>
public class GeneralFeedbackRequest
{
    /// <summary>
    /// An empty string fails Required, because empty strings are rejected by default.
    /// </summary>
    [Required]
    [MaxLength(200)]
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Limits are 200 characters for the title and 5000 for the body, checked only when annotation
    /// validation runs.
    /// </summary>
    [Required]
    [MaxLength(5000)]
    public string Body { get; set; } = string.Empty;
}
