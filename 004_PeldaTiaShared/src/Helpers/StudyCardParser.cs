namespace PeldaTia.Shared.Helpers;

/// <summary>
/// Reads study cards from an answer's markdown. Cards sit inside a <c>:::study</c> block closed by
/// <c>:::</c> (or, without a block, anywhere in the text); each card is a line starting with
/// <c>Q:</c> or <c>Question:</c> followed by a line starting with <c>A:</c> or <c>Answer:</c>.
/// Further lines belong to the part above them; markdown bold around the label is allowed.
/// A question without an answer is dropped.
/// </summary>
public static class StudyCardParser
{
    public sealed record StudyCard(string Question, string Answer);

    public static IReadOnlyList<StudyCard> Parse(string markdown)
    {
        var cards = new List<StudyCard>();
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return cards;
        }

        var lines = markdown.Replace("\r\n", "\n").Split('\n');
        var hasBlock = lines.Any(l => l.Trim().StartsWith(":::study", StringComparison.OrdinalIgnoreCase));
        var inBlock = !hasBlock;
        string? question = null;
        string? answer = null;

        void Flush()
        {
            if (!string.IsNullOrWhiteSpace(question) && !string.IsNullOrWhiteSpace(answer))
            {
                cards.Add(new StudyCard(question.Trim(), answer.Trim()));
            }
            question = answer = null;
        }

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (hasBlock && line.StartsWith(":::", StringComparison.Ordinal))
            {
                Flush();
                inBlock = line.StartsWith(":::study", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!inBlock)
            {
                continue;
            }
            if (TryLabel(line, out var text, "Q", "Question"))
            {
                Flush();
                question = text;
            }
            else if (question is not null && answer is null && TryLabel(line, out text, "A", "Answer"))
            {
                answer = text;
            }
            else if (answer is not null)
            {
                answer += "\n" + raw;
            }
            else if (question is not null)
            {
                question += "\n" + raw;
            }
        }
        Flush();
        return cards;
    }

    private static bool TryLabel(string line, out string text, params string[] labels)
    {
        var bare = line.TrimStart('*', ' ');
        foreach (var label in labels)
        {
            if (bare.StartsWith(label + ":", StringComparison.OrdinalIgnoreCase))
            {
                text = bare[(label.Length + 1)..].TrimStart('*', ' ').Trim();
                return true;
            }
        }
        text = string.Empty;
        return false;
    }
}
