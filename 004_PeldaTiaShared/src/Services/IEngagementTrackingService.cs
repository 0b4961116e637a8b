namespace PeldaTia.Shared.Services;

/// <summary>
/// Client-side engagement tracking. Called from the UI (button clicks,
/// download handlers, etc.) to record events.
/// </summary>
public interface IEngagementTrackingService
{
    /// <summary>
    /// Track a typed event with optional payload object.
    /// </summary>
    Task TrackAsync(
        string eventType,
        int? messageId = null,
        string? targetKey = null,
        object? metadata = null);

    /// <summary>Track a typed event with a pre-serialized JSON payload string (or null).</summary>
    Task TrackRawAsync(
        string eventType,
        int? messageId = null,
        string? targetKey = null,
        string? payloadJson = null);
}
