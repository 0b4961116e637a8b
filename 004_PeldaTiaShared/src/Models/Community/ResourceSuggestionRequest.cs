using System.ComponentModel.DataAnnotations;

namespace PeldaTia.Shared.Models.Community;

/// <summary>
/// Request payload for suggesting a resource the AI search didn't surface.
/// </summary>
public class ResourceSuggestionRequest
{
    /// <summary>Title or name of the suggested resource. Required.</summary>
    [Required]
    [MaxLength(200)]
    public string Title { get; set; } = string.Empty;

    /// <summary>Topic or subject area. Required.</summary>
    [Required]
    [MaxLength(200)]
    public string Topic { get; set; } = string.Empty;

    /// <summary>URL of the resource. Required.</summary>
    [Required]
    [MaxLength(2048)]
    public string ResourceUrl { get; set; } = string.Empty;

    /// <summary>Why this resource is relevant. Required.</summary>
    [Required]
    [MaxLength(5000)]
    public string Body { get; set; } = string.Empty;
}
