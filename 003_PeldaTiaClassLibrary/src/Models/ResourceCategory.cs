/*
 * Holds one named resource category with its Order value and the relationship rows that link it to
 * resources.
 */
using System.Collections.Generic;

namespace PeldaTia.ClassLibrary.Models;

public partial class ResourceCategory
{
    public int ResourceCategoryId { get; set; }

    public string Category { get; set; } = null!;

    public int Order { get; set; }

    public virtual ICollection<ResourceCategoryRelationship> ResourceCategoryRelationships { get; set; } = new List<ResourceCategoryRelationship>();
}
