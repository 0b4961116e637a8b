/*
 * Holds one resource file with title, description, cover image, active, new and library-inclusion
 * flags, priority, publish date and external URL, and links to its versions, citations, access
 * logs and categories.
 */
using System;
using System.Collections.Generic;

namespace PeldaTia.ClassLibrary.Models;

public partial class Resource
{
    public int ResourceId { get; set; }

    public string? Title { get; set; }

    public string FileName { get; set; } = null!;

    public string? Description { get; set; }

    public string? CoverImageUrl { get; set; }

    public bool IsActive { get; set; }

    public bool IsNew { get; set; }

    public DateTime DateCreated { get; set; }

    /// <summary>
    /// Nullable id of the version treated as current, reached through CurrentResourceVersion. This
    /// link is separate from the ResourceVersions collection, and null means no current version is
    /// set.
    /// </summary>
    public int? CurrentResourceVersionId { get; set; }

    public virtual ICollection<CitationHistory> CitationHistories { get; set; } = new List<CitationHistory>();

    public virtual ResourceVersion? CurrentResourceVersion { get; set; }

    public virtual ICollection<ResourceAccessLog> ResourceAccessLogs { get; set; } = new List<ResourceAccessLog>();

    public virtual ICollection<ResourceCategoryRelationship> ResourceCategoryRelationships { get; set; } = new List<ResourceCategoryRelationship>();

    public virtual ICollection<ResourceVersion> ResourceVersions { get; set; } = new List<ResourceVersion>();

    public int Priority { get; set; }

    public DateTime? PublishDate { get; set; }

    public string? ExternalUrl { get; set; }

    public bool IncludeInResourceLibrary { get; set; }
}
