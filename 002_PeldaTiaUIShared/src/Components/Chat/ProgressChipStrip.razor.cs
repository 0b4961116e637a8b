/*
 * Renders a horizontal strip of chips, one for each progress phase in the Phases list.
 * BuildRenderTree first collapses repeated phases with DeduplicateByLabel. Unless ShowAll is set,
 * it then keeps the last four and puts a "+N" chip in front for the rest. GetChipLabel builds each
 * chip's text from optional fields in the phase's JSON payload. While IsActive, every render is
 * followed by a JS call that scrolls the captured strip element to its end, and only the last chip
 * in view gets the active style.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace PeldaTia.UI.Shared.Components.Chat;

public partial class ProgressChipStrip : ComponentBase
{
    /// <summary>
    /// Cap on chips in the collapsed view; the overflow chip comes on top of this, so up to five
    /// spans can show.
    /// </summary>
    private const int MaxVisible = 4;

    /// <summary>
    /// Captured during rendering and handed to the scroll call in OnAfterRenderAsync; it only
    /// points at a real element once a render has happened.
    /// </summary>
    private ElementReference stripRef;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        var all = Phases;
        // Null or empty Phases renders nothing at all, not even the wrapping div.
        if (all == null || all.Count == 0) return;

        // Deduplication runs in both views, so the collapsed view shows the last four distinct
        // chips and counts only deduplicated phases as hidden.
        var deduped = DeduplicateByLabel(all);
        // TakeLast keeps the tail, so the newest phases stay in view: of seven deduplicated
        // phases, those at indices 3 to 6 show.
        var visible = ShowAll ? deduped : deduped.TakeLast(MaxVisible).ToList();
        // Counts chips left out of view. It is always zero under ShowAll, and for seven phases
        // left after deduplication, collapsed, it is 7 - 4 = 3, shown as "+3".
        var hidden = deduped.Count - visible.Count;
        var lastIdx = visible.Count - 1;

        // Sequence numbers are fixed literals per call site, including inside the loop, which
        // Blazor's diffing relies on to match frames across renders.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "progress-chip-strip");
        builder.AddElementReferenceCapture(3, reference => stripRef = reference);
        if (hidden > 0)
        {
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "progress-chip overflow-chip");
            builder.AddAttribute(6, "title", "" + hidden + " earlier phases");
            builder.AddContent(8, "+");
            builder.AddContent(9, hidden);
            builder.CloseElement();

        }
        for (var i = 0; i < visible.Count; i++)
        {
            var p = visible[i];
            var isLast = i == lastIdx;
            // Only the final chip in view is marked active, and only while IsActive; once IsActive
            // turns false every chip renders plain.
            var css = isLast && IsActive ? "progress-chip active" : "progress-chip";
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", css);
            builder.AddAttribute(12, "title", p.Phase);
            builder.AddMarkupContent(14, @"<span class=""progress-chip-dot""></span>
                ");
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "progress-chip-text");
            builder.AddContent(18, GetChipLabel(p));
            builder.CloseElement();
            builder.CloseElement();

        }
        builder.CloseElement();

    }

    [Parameter] public List<ProgressPhase>? Phases { get; set; }
    [Parameter] public bool IsActive { get; set; } = true;

    [Parameter] public bool ShowAll { get; set; }

    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Runs after every render, not only the first, so each newly added phase scrolls the strip to
    /// its newest chip; an inactive or empty strip skips the call.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!IsActive) return;
        var phases = Phases;
        if (phases == null || phases.Count == 0) return;

        try
        {
            await JS.InvokeVoidAsync("chatRenderer.scrollStripToEnd", stripRef);
        }
        catch
        {
            // Ignore — JS interop may be unavailable.
        }

    }

    /// <summary>
    /// Keeps only the last "assembling" and the last "generating" phase, and
    /// only the first "understanding" and "accreditation-mode" phase. Other
    /// phases pass through unchanged.
    /// </summary>
    private static List<ProgressPhase> DeduplicateByLabel(List<ProgressPhase> phases)
    {
        // The first pass records the last index of each kept-last phase, where -1 means absent and
        // matches no index. For [processing, understanding, searching, understanding, assembling,
        // generating, assembling, generating] these end as 6 and 7, and the second pass yields
        // processing, understanding, searching, assembling, generating.
        var revealAssemblingIdx = -1;
        var revealGeneratingIdx = -1;
        for (var i = 0; i < phases.Count; i++)
        {
            switch (phases[i].Phase)
            {
                case "assembling": revealAssemblingIdx = i; break;
                case "generating": revealGeneratingIdx = i; break;
            }
        }

        // Ordinal comparison, so phase names must match exactly, case included.
        var seenOccurrence = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<ProgressPhase>(phases.Count);
        for (var i = 0; i < phases.Count; i++)
        {
            var p = phases[i];
            switch (p.Phase)
            {
                case "assembling":
                    if (i != revealAssemblingIdx) continue;
                    result.Add(p);
                    break;
                case "generating":
                    if (i != revealGeneratingIdx) continue;
                    result.Add(p);
                    break;
                case "understanding":
                case "accreditation-mode":
                    // Keep only the first occurrence.
                    if (!seenOccurrence.Add(p.Phase)) continue;
                    result.Add(p);
                    break;
                default:
                    result.Add(p);
                    break;
            }
        }
        return result;
    }

    /// <summary>
    /// Maps a phase name to display text, using payload fields where present and a fixed fallback
    /// when they are missing or of the wrong JSON type; an unknown phase shows its raw name. A
    /// "retrieved" count of 0 gives "No results found", 1 gives "Found 1 result", 3 gives "Found 3
    /// results". For "preparing", a tool value containing "drug" in any case picks the drug-lookup
    /// text.
    /// </summary>
    private static string GetChipLabel(ProgressPhase phase) => phase.Phase switch
    {
        "processing" => "Processing question",
        "preparing" => TryGetString(phase.Payload, "tool")?.Contains("Drug", StringComparison.OrdinalIgnoreCase) == true
            ? "Preparing drug lookup"
            : "Preparing search",
        "understanding" => "Understanding question",
        "searching" => TryGetShortQuery(phase.Payload) is { } q ? $"Searching: {q}" : "Searching resources",
        "retrieved" => TryGetInt(phase.Payload, "count") is { } n
            ? (n == 0 ? "No results found" : $"Found {n} result{(n == 1 ? "" : "s")}")
            : "Found results",
        "assembling" => "Assembling response",
        "figures-found" => TryGetInt(phase.Payload, "count") is { } fc ? $"{fc} figure{(fc == 1 ? "" : "s")}" : "Figures",
        "tables-found" => TryGetInt(phase.Payload, "count") is { } tc ? $"{tc} table{(tc == 1 ? "" : "s")}" : "Tables",
        "accreditation-mode" => "Accreditation mode",
        "generating" => "Generating response",
        "drug-lookup" => TryGetString(phase.Payload, "name") is { } drugName ? $"Looking up {drugName}" : "Looking up drug",
        "drug-matched" => BuildDrugMatchedLabel(phase.Payload),
        "drug-unmatched" => TryGetString(phase.Payload, "name") is { } unmatchedName ? $"{unmatchedName} not found" : "Drug not found",
        _ => phase.Phase
    };

    /// <summary>
    /// A brand and a generic that differ other than by case give "brand → generic"; otherwise the
    /// generic wins, then the brand, then the fixed text. TryGetString turns empty strings into
    /// null, so an empty field counts as missing.
    /// </summary>
    private static string BuildDrugMatchedLabel(JsonElement? payload)
    {
        var brand = TryGetString(payload, "brand");
        var generic = TryGetString(payload, "generic");
        if (!string.IsNullOrEmpty(brand) && !string.IsNullOrEmpty(generic)
            && !string.Equals(brand, generic, StringComparison.OrdinalIgnoreCase))
        {
            return $"{brand} → {generic}";
        }
        return generic ?? brand ?? "Drug matched";
    }

    /// <summary>
    /// Returns null for a null or non-object payload, a missing property, a non-string value or an
    /// empty string, so callers need only one null check.
    /// </summary>
    private static string? TryGetString(JsonElement? payload, string name)
    {
        if (payload is null || payload.Value.ValueKind != JsonValueKind.Object) return null;
        if (!payload.Value.TryGetProperty(name, out var prop)) return null;
        if (prop.ValueKind != JsonValueKind.String) return null;
        var s = prop.GetString();
        return string.IsNullOrEmpty(s) ? null : s;
    }

    private static string? TryGetShortQuery(JsonElement? payload)
    {
        if (payload is null || payload.Value.ValueKind != JsonValueKind.Object) return null;
        if (!payload.Value.TryGetProperty("query", out var prop)) return null;
        if (prop.ValueKind != JsonValueKind.String) return null;
        // As in TryGetString, an empty query counts as missing, so the label falls back to
        // "Searching resources" instead of "Searching: ".
        var s = prop.GetString();
        if (string.IsNullOrEmpty(s)) return null;
        // A query of 40 characters or fewer shows whole; a 41-character one becomes its first 37
        // characters plus "...", 40 characters in all.
        return s.Length <= 40 ? s : s.Substring(0, 37) + "...";
    }

    private static int? TryGetInt(JsonElement? payload, string name)
    {
        if (payload is null || payload.Value.ValueKind != JsonValueKind.Object) return null;
        if (!payload.Value.TryGetProperty(name, out var prop)) return null;
        if (prop.ValueKind != JsonValueKind.Number) return null;
        return prop.GetInt32();
    }

    /// <summary>
    /// The payload is optional; every reader treats a non-object payload the same as no payload.
    /// </summary>
    public record ProgressPhase(string Phase, JsonElement? Payload);
}
