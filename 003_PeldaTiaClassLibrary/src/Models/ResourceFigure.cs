/*
 * Holds one figure on a page of a resource, with an image URL that defaults to an empty string
 * rather than null. It also has an optional type, description, article title, section heading and
 * caption, and a creation time.
 */
using System;

namespace PeldaTia.ClassLibrary.Models;

public partial class ResourceFigure
{
    public string ImageUrl { get; set; } = string.Empty;

    public int ResourceFigureId { get; set; }
    public int ResourceId { get; set; }
    public int PageNumber { get; set; }

    public string? FigureType { get; set; }

    public string? Description { get; set; }

    public string? ArticleTitle { get; set; }

    public string? SectionHeading { get; set; }

    public string? CaptionText { get; set; }

    public DateTime CreatedAt { get; set; }

    public virtual Resource Resource { get; set; } = null!;
}
