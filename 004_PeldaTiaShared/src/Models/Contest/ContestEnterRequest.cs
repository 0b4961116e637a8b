namespace PeldaTia.Shared.Models.Contest;

/// <summary>
/// Body for a contest entry request.
/// </summary>
public class ContestEnterRequest
{
    /// <summary>
    /// AppType defaults to an empty string, which receives no validation here.
    /// </summary>
    public string AppType { get; set; } = "";
}
