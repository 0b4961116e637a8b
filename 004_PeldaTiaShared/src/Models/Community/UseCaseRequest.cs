using System.ComponentModel.DataAnnotations;

namespace PeldaTia.Shared.Models.Community;

/// <summary>
/// Request payload for submitting a use case the system succeeded at.
/// Both Title and Body required.
/// </summary>
public class UseCaseRequest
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
