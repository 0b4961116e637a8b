/*
 * One resource as listed: title, optional description, cover and category, a sort order, a new
 * flag and its current version.
 */
namespace PeldaTia.Shared.Models.Resources;

public class ResourceDTO
{
    public int ResourceId { get; set; }
    public string Title { get; set; } = null!;
    public string? Description { get; set; }
    public string? CoverImageUrl { get; set; }
    public string? Category { get; set; }
    public int Order { get; set; }
    public bool IsNew { get; set; }
    /// <summary>
    /// The version id may be null while VersionNumber cannot, so a resource with no version still
    /// reports zero.
    /// </summary>
    public int? CurrentResourceVersionId { get; set; }
    public int VersionNumber { get; set; }
    public DateTime? VersionDate { get; set; }
    public string? ExternalUrl { get; set; }
}
