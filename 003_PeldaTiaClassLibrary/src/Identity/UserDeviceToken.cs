using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PeldaTia.ClassLibrary.Identity;

/// <summary>
/// FCM push registration for a signed-in user.
///
/// One row per (AspNetUserId, FcmToken).
/// </summary>
[Table("UserDeviceTokens")]
public class UserDeviceToken
{
    /// <summary>
    /// Rows are identified by user and FcmToken through the unique index; Id is only the surrogate
    /// key.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// FK by value to AspNetUsers.Id.
    /// </summary>
    [Required]
    [MaxLength(450)]
    public string AspNetUserId { get; set; } = string.Empty;

    /// <summary>
    /// FCM registration token.
    /// </summary>
    [Required]
    [MaxLength(512)]
    public string FcmToken { get; set; } = string.Empty;

    /// <summary>
    /// "ios", "android", or "web".
    /// </summary>
    [Required]
    [MaxLength(20)]
    public string Platform { get; set; } = string.Empty;

    [MaxLength(40)]
    public string? AppVersion { get; set; }

    [MaxLength(100)]
    public string? DeviceModel { get; set; }

    /// <summary>
    /// Per-install identifier.
    /// </summary>
    [MaxLength(100)]
    public string? InstallId { get; set; }

    [MaxLength(80)]
    public string? Timezone { get; set; }

    [MaxLength(16)]
    public string? Locale { get; set; }

    /// <summary>
    /// Both timestamps default to SYSUTCDATETIME() on insert; later visits must set LastSeenUtc in
    /// code.
    /// </summary>
    public DateTime CreatedUtc { get; set; }

    public DateTime LastSeenUtc { get; set; }

    /// <summary>
    /// Both flags start as true; a row counts only when both are set, and DisabledReason can record
    /// why it is not.
    /// </summary>
    public bool IsActive { get; set; } = true;

    public bool IsEnabled { get; set; } = true;

    [MaxLength(60)]
    public string? DisabledReason { get; set; }
}
