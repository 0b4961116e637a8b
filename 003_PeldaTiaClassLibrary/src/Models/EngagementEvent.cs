/*
 * Logs one user engagement event with a type string, optional target key, optional JSON payload
 * text and event time. MessageId is nullable, so an event need not refer to a message.
 */
using System;

namespace PeldaTia.ClassLibrary.Models;

public partial class EngagementEvent
{
    public int EngagementEventId { get; set; }

    public string AspNetUserId { get; set; } = null!;

    public int? MessageId { get; set; }

    public string EventType { get; set; } = null!;

    public string? TargetKey { get; set; }

    public string? PayloadJson { get; set; }

    public DateTime EventTime { get; set; }

    public virtual AspNetUser AspNetUser { get; set; } = null!;
}
