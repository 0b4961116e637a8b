namespace PeldaTia.Shared.Models.Contest;

/// <summary>
/// Stage of a contest entry; stored by the server as a byte.
/// </summary>
public enum ContestEntryStatus : byte
{
    Entered = 0,
    MobileSignInDetected = 1,
    Eligible = 2
}
