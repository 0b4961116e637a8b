/*
 * Batches engagement events into one request, each with an optional message ID, event type, target
 * key and JSON payload text.
 */
using System.Collections.Generic;

namespace PeldaTia.Shared.Models.Engagement;

public class TrackEngagementRequest
{
    public List<EngagementEventDto> Events { get; set; } = new();
}

public class EngagementEventDto
{
    public int? MessageId { get; set; }
    public string EventType { get; set; } = string.Empty;
    public string TargetKey { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to an empty JSON object, so an unset payload is still valid JSON.
    /// </summary>
    public string PayloadJson { get; set; } = "{}";
}
