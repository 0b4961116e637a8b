/*
 * Holds one numbered file version of a resource with optional notes. Resource is its owning
 * resource, Resources is a separate collection of resources linked to this version, and citations
 * can reference it.
 */
using System;
using System.Collections.Generic;

namespace PeldaTia.ClassLibrary.Models;

public partial class ResourceVersion
{
    public int ResourceVersionId { get; set; }

    public int ResourceId { get; set; }

    public int VersionNumber { get; set; }

    public string FileName { get; set; } = null!;

    public DateTime DateCreated { get; set; }

    public string? VersionNotes { get; set; }

    public virtual ICollection<CitationHistory> CitationHistories { get; set; } = new List<CitationHistory>();

    public virtual ICollection<Resource> Resources { get; set; } = new List<Resource>();

    public virtual Resource Resource { get; set; } = null!;
}
