using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PeldaTia.ClassLibrary.Identity;

/// <summary>
/// One row per (user, eventKey) redemption, enforced by the unique index on
/// (AspNetUserId, EventKey).
/// </summary>
[Table("InAppEventGrants")]
public class InAppEventGrant
{
    /// <summary>
    /// Declared as long, so the key range is larger than the int keys on the other tables.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// FK by value to AspNetUsers.Id.
    /// </summary>
    [Required]
    [MaxLength(450)]
    public string AspNetUserId { get; set; } = string.Empty;

    /// <summary>
    /// Stable string key of the event.
    /// </summary>
    [Required]
    [MaxLength(64)]
    public string EventKey { get; set; } = string.Empty;

    /// <summary>
    /// Expiry is kept apart from the redemption time; the index on user and ExpiresAtUtc serves
    /// lookups of live grants.
    /// </summary>
    public DateTime RedeemedAtUtc { get; set; }

    public DateTime ExpiresAtUtc { get; set; }

    /// <summary>
    /// Defaults to SYSUTCDATETIME() in the database.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; }
}
