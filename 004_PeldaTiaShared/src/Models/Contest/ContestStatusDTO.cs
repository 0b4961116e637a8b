namespace PeldaTia.Shared.Models.Contest;

/// <summary>
/// Response describing a user's contest status.
/// </summary>
public class ContestStatusDTO
{
    public bool HasEntered { get; set; }
    /// <summary>
    /// Status is null until the user has entered; HasEntered tells that state apart.
    /// </summary>
    public ContestEntryStatus? Status { get; set; }
    public bool IsEligible { get; set; }
    public bool IsOpen { get; set; }
}
