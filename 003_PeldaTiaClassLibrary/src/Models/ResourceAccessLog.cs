/*
 * Logs one user's access to a resource with an optional origin string and an optional starting
 * page number, linking both the user and the resource by id and by navigation.
 */
using System;

namespace PeldaTia.ClassLibrary.Models;

public partial class ResourceAccessLog
{
    public int ResourceAccessLogId { get; set; }

    public int ResourceId { get; set; }

    public string AspNetUserId { get; set; } = null!;

    public string? Origin { get; set; }

    public int? StartingPageNumber { get; set; }

    public DateTime DateCreated { get; set; }

    public virtual AspNetUser AspNetUser { get; set; } = null!;

    public virtual Resource Resource { get; set; } = null!;
}
