/*
 * Holds per-message statistics: nullable input and output token counts, model name, sentiment type
 * id, unanswerable and no-citation flags, language, and client version, build, platform and chat
 * API version strings.
 */
namespace PeldaTia.ClassLibrary.Models;

public partial class MessageStatistic
{
    public int MessageStatisticId { get; set; }

    public int MessageId { get; set; }

    public long? InputTokens { get; set; }

    public long? OutputTokens { get; set; }

    public string? Model { get; set; }

    public int? UserSentimentTypeId { get; set; }

    public bool? IsUnanswerable { get; set; }

    public bool? HasNoCitations { get; set; }

    public string? Language { get; set; }

    public string? ClientAppVersion { get; set; }

    public string? ClientAppBuild { get; set; }

    public string? Platform { get; set; }

    public string? ChatApiVersion { get; set; }

    public virtual Message Message { get; set; } = null!;
}
