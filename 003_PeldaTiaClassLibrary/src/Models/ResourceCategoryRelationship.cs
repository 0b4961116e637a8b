/*
 * Links one resource to one category, and carries ResourceCategoryOrder as a per-link ordering
 * value that is separate from the category's own Order.
 */
namespace PeldaTia.ClassLibrary.Models;

public partial class ResourceCategoryRelationship
{
    public int ResourceCategoryRelationshipId { get; set; }

    public int ResourceId { get; set; }

    public int ResourceCategoryId { get; set; }

    public int ResourceCategoryOrder { get; set; }

    public virtual Resource Resource { get; set; } = null!;

    public virtual ResourceCategory ResourceCategory { get; set; } = null!;
}
