namespace PeldaTia.Shared.Models.InAppEvents;

/// <summary>
/// Where an in-app event stands in its schedule.
/// </summary>
public enum InAppEventState
{
    Upcoming,
    Active,
    Ended
}
