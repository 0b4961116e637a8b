using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PeldaTia.ClassLibrary.Identity;

/// <summary>
/// Per-event content, keyed by (EventKey, Locale).
/// </summary>
[Table("InAppEventContents")]
public class InAppEventContent
{
    /// <summary>
    /// Rows are looked up by EventKey and Locale; Id is only the surrogate key.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Event key. Indexed with Locale.
    /// </summary>
    [Required]
    [MaxLength(64)]
    public string EventKey { get; set; } = string.Empty;

    /// <summary>
    /// Locale tag. Examples: "", "en", "es", "pt-BR", "zh-Hans".
    /// </summary>
    [Required]
    [MaxLength(10)]
    public string Locale { get; set; } = string.Empty;

    /// <summary>
    /// Content stored as raw JSON.
    /// </summary>
    [Required]
    public string ContentJson { get; set; } = string.Empty;

    /// <summary>
    /// The database default applies only on insert; updates have to set this value in code.
    /// </summary>
    public DateTime UpdatedUtc { get; set; }

    [MaxLength(256)]
    public string? UpdatedBy { get; set; }
}
