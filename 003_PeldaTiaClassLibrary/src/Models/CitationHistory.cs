/*
 * Records one citation from a message to a page of a resource, with an optional phrase.
 * ResourceVersionId is nullable, so a citation can exist without naming a specific version.
 */
using System;

namespace PeldaTia.ClassLibrary.Models;

public partial class CitationHistory
{
    public int CitationHistoryId { get; set; }

    public int MessageId { get; set; }

    public int ResourceId { get; set; }

    public int PageNumber { get; set; }

    public string? Phrase { get; set; }

    public DateTime DateCreated { get; set; }

    public int? ResourceVersionId { get; set; }

    public virtual Message Message { get; set; } = null!;

    public virtual Resource Resource { get; set; } = null!;

    public virtual ResourceVersion? ResourceVersion { get; set; }
}
