using System.ComponentModel.DataAnnotations;

namespace PeldaTia.Shared.Models.Community;

/// <summary>
/// Request payload for submitting stakeholder feedback. Message ID is optional
/// (feedback can be tied to a specific response or left general).
/// </summary>
public class StakeholderFeedbackRequest
{
    /// <summary>Optional message the feedback is about.</summary>
    public int? MessageId { get; set; }

    /// <summary>Feedback topic, user-supplied free text. Required.</summary>
    [Required]
    [MaxLength(200)]
    public string Topic { get; set; } = string.Empty;

    /// <summary>Feedback details. Required.</summary>
    [Required]
    [MaxLength(5000)]
    public string Body { get; set; } = string.Empty;
}
