namespace PeldaTia.UI.Shared.Services;

/// <summary>
/// Caps a citation `phrase` to a bounded length, stepping back to a word boundary where possible.
/// </summary>
public static class CitationSearchPhrase
{
    /// <summary>Generous upper bound on a real statute phrase.</summary>
    public const int MaxLength = 200;

    public static string? Cap(string? phrase)
    {
        if (string.IsNullOrEmpty(phrase) || phrase.Length <= MaxLength)
        {
            return phrase;
        }
        // The cut keeps at most MaxLength characters.
        var cut = phrase[..MaxLength];
        // Step back to a word boundary.
        var lastSpace = cut.LastIndexOf(' ');
        // Falls back to the hard cut when the last space is at or before index 50, e.g. a space at
        // index 30 would leave only 30 characters.
        return lastSpace > MaxLength / 4 ? cut[..lastSpace] : cut;
    }
}
