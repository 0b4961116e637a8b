/*
 * Defines the JSON shape of a clinical workflow (variables the user answers, candidate
 * recommendations with rule conditions over those variables, and optional actions), plus the
 * catalog row and revision types the store returns. WorkflowCatalogValidator checks a deserialized
 * definition and gathers every problem as a message instead of stopping at the first one. It
 * checks counts and text lengths, key formats, and case-insensitive uniqueness, then cross-checks
 * each rule condition against the declared variables and their options. Rules that would mark a
 * recommendation as applicable must rest on a positive criterion and not on a missing fact.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
namespace PeldaTia.ClassLibrary.Workflows;

public sealed class WorkflowCatalogDefinition
{
 public int SchemaVersion {get;set;}=1;
 public string Key {get;set;}="";
 public string Title {get;set;}="";
 public string Objective {get;set;}="";
 public string DetectionDescription {get;set;}="";
 public List<string> RoutingTerms {get;set;}=[];
 public List<string> EntryExamples {get;set;}=[];
 public string Exclusions {get;set;}="";
 public List<WorkflowCatalogVariable> Variables {get;set;}=[];
 public List<string> RetrievalQueries {get;set;}=[];
 public List<WorkflowCatalogCandidate> Candidates {get;set;}=[];
 public List<WorkflowCatalogAction> Actions {get;set;}=[];
 /// <summary>
 /// Web defaults give camelCase property names and case-insensitive matching when reading; nulls
 /// such as Strength or Minimum are left out when writing.
 /// </summary>
 public static JsonSerializerOptions JsonOptions {get;} = new(JsonSerializerDefaults.Web){WriteIndented=true,DefaultIgnoreCondition=JsonIgnoreCondition.WhenWritingNull};
}
public sealed class WorkflowCatalogVariable
{
 public string Key {get;set;}="";
 public string Question {get;set;}="";
 public string ShortLabel {get;set;}="";
 public string Hint {get;set;}="";
 /// <summary>
 /// The validator accepts only "single", "multi" or "number".
 /// </summary>
 public string Kind {get;set;}="single";
 public bool Required {get;set;}=true;
 /// <summary>
 /// Must also appear among Options and must not be "none", "no" or "false".
 /// </summary>
 public string UnknownValue {get;set;}="unknown";
 public List<WorkflowCatalogOption> Options {get;set;}=[];
 public double? Minimum {get;set;}
 public double? Maximum {get;set;}
}
public sealed record WorkflowCatalogOption(string Value,string Label);
public sealed class WorkflowCatalogCandidate
{
 public string Id {get;set;}="";
 public string Title {get;set;}="";
 public string SourceLabel {get;set;}="";
 public string SourceUrl {get;set;}="";
 public string AnchorPhrase {get;set;}="";
 public List<WorkflowCatalogRule> Rules {get;set;}=[];
 /// <summary>
 /// The validator rejects any value other than "needs_info".
 /// </summary>
 public string DefaultStatus {get;set;}="needs_info";
 public string DefaultRationale {get;set;}="More information is needed to match this recommendation's population.";
 public string? Strength {get;set;}
}
public sealed class WorkflowCatalogRule
{
 public List<WorkflowCatalogCondition> Conditions {get;set;}=[];
 public string Status {get;set;}="needs_info";
 public string Rationale {get;set;}="";
}
/// <summary>
/// Operator is one of eq, neq, contains, missing, known, gte, gt, lte or lt. Value is empty for
/// known and missing.
/// </summary>
public sealed record WorkflowCatalogCondition(string Key,string Operator,string Value);
public sealed class WorkflowCatalogAction
{
 public string Key {get;set;}="";
 public string Label {get;set;}="";
 public string Message {get;set;}="";
 public string Instructions {get;set;}="";
}
/// <summary>
/// One catalog row as read by SqlWorkflowCatalogStore; the Published fields are null until the
/// first publish.
/// </summary>
public sealed class WorkflowCatalogEntry
{
 public string Key {get;set;}="";
 public int DraftRevision {get;set;}
 public string DraftJson {get;set;}="";
 public int? PublishedRevision {get;set;}
 public string? PublishedJson {get;set;}
 public bool IsEnabled {get;set;}
 public DateTime UpdatedAt {get;set;}
 public string UpdatedBy {get;set;}="";
 public string? ReviewNote {get;set;}
}
public sealed record WorkflowCatalogRevision(string Key,int Revision,string DefinitionJson,string Actor,DateTime CreatedAt,string? ReviewNote);
public sealed class WorkflowCatalogConflictException() : Exception("This workflow changed since you opened it. Reload before saving.");
public static class WorkflowCatalogValidator {
    public const int MaximumJsonLength = 250_000;
    /// <summary>
    /// Requires a lowercase letter first, then up to 79 lowercase letters, digits, underscores or
    /// hyphens; "sepsis_v2" passes, while "2fast" and "Sepsis" fail. \z also rejects a trailing
    /// newline.
    /// </summary>
    private static readonly Regex KeyPattern = new("^[a-z][a-z0-9_-]{0,79}\\z", RegexOptions.CultureInvariant);
    private static readonly HashSet<string> Statuses = new(["applies", "potentially_applies", "needs_info", "not_applicable"], StringComparer.Ordinal);
    private static readonly HashSet<string> Operators = new(["eq", "neq", "contains", "missing", "known", "gte", "gt", "lte", "lt"], StringComparer.Ordinal);
    /// <summary>
    /// Returns an empty list when the definition is valid. A null definition returns its single
    /// message at once, and otherwise every check runs so the caller sees all errors together.
    /// </summary>
    public static IReadOnlyList<string> Validate(WorkflowCatalogDefinition? definition) {
        var errors = new List<string>();
        if (definition is null) return ["A workflow definition is required."];
        if (definition.SchemaVersion != 1) errors.Add("Only schemaVersion 1 is supported.");
        Key(definition.Key, "key", errors);
        Text(definition.Title, "title", 160, errors); Text(definition.Objective, "objective", 1000, errors);
        Text(definition.DetectionDescription, "detectionDescription", 4000, errors); Text(definition.Exclusions, "exclusions", 2000, errors);
        Strings(definition.RoutingTerms, "routingTerms", 1, 30, 100, errors);
        Strings(definition.EntryExamples, "entryExamples", 1, 8, 600, errors);
        Strings(definition.RetrievalQueries, "retrievalQueries", 1, 12, 600, errors);
        var variables = Items(definition.Variables, "variables", 1, 20, errors);
        Unique(variables.Select(v => v.Key), "variable keys", errors);
        foreach (var variable in variables) ValidateVariable(variable, errors);
        // Blank keys are dropped, and GroupBy keeps the first of any duplicated key so
        // ToDictionary cannot throw; the duplicate itself is already reported by Unique.
        var variableMap = variables.Where(v => !string.IsNullOrWhiteSpace(v.Key)).GroupBy(v => v.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var candidates = Items(definition.Candidates, "candidates", 1, 20, errors);
        Unique(candidates.Select(c => c.Id), "candidate ids", errors);
        foreach (var c in candidates) ValidateCandidate(c, variableMap, errors);
        var actions = Items(definition.Actions, "actions", 0, 8, errors);
        Unique(actions.Select(a => a.Key), "action keys", errors);
        foreach (var a in actions) { Key(a.Key, "action key", errors); Text(a.Label, "action label", 120, errors); Text(a.Message, "action message", 1000, errors); Text(a.Instructions, "action instructions", 4000, errors); }
        // The serialized size is measured only once everything else passes, using the same options
        // as storage, so the check counts indented output.
        if (errors.Count == 0 && JsonSerializer.Serialize(definition, WorkflowCatalogDefinition.JsonOptions).Length > MaximumJsonLength) errors.Add($"The complete definition exceeds {MaximumJsonLength} JSON characters.");
        return errors;
    }
    private static void ValidateVariable(WorkflowCatalogVariable v, List<string> errors) {
        // The hint is optional and only its length is checked.
        Key(v.Key, "variable key", errors); Text(v.Question, v.Key + ": question", 600, errors); Text(v.ShortLabel, v.Key + ": shortLabel", 100, errors); Text(v.Hint, v.Key + ": hint", 1200, errors, false);
        if (v.Kind is not ("single" or "multi" or "number")) errors.Add(v.Key + ": invalid variable kind.");
        Key(v.UnknownValue, v.Key + ": unknownValue", errors); if (v.UnknownValue is "none" or "no" or "false") errors.Add(v.Key + ": unknownValue cannot mean absence.");
        var options = Items(v.Options, v.Key + ": options", 1, 30, errors);
        Unique(options.Select(o => o.Value), v.Key + ": option values", errors);
        foreach (var o in options) {
            // Matches the key alphabet, but a value may start with a digit or symbol, e.g. "0" or
            // "_other".
            if (string.IsNullOrEmpty(o.Value) || o.Value.Length > 80 || o.Value.Any(c => !(c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-'))) errors.Add(v.Key + ": option values use 1–80 lowercase letters, digits, underscores or hyphens.");
            Text(o.Label, v.Key + ": option label", 240, errors);
        }
        // Conditions are barred from comparing to unknownValue, so it has to exist as an option
        // that a user can pick.
        if (!options.Any(o => o.Value == v.UnknownValue)) errors.Add(v.Key + ": options must include unknownValue.");
        // Number variables need both bounds and a strict order, so Minimum 0 with Maximum 0 fails;
        // the other kinds must leave both bounds null.
        if (v.Kind == "number") { if (v.Minimum is null || v.Maximum is null || !double.IsFinite(v.Minimum.Value) || !double.IsFinite(v.Maximum.Value) || v.Minimum.Value >= v.Maximum.Value) errors.Add(v.Key + ": number variables need finite minimum < maximum."); }
        else if (v.Minimum is not null || v.Maximum is not null) errors.Add(v.Key + ": only number variables have bounds.");
    }
    private static void ValidateCandidate(WorkflowCatalogCandidate c, Dictionary<string, WorkflowCatalogVariable> variables, List<string> errors) {
        Key(c.Id, "candidate id", errors); Text(c.Title, c.Id + ": title", 240, errors); Text(c.SourceLabel, c.Id + ": sourceLabel", 300, errors);
        Text(c.SourceUrl, c.Id + ": sourceUrl", 2000, errors);
        if (!Uri.TryCreate(c.SourceUrl, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(url.UserInfo)) errors.Add(c.Id + ": sourceUrl must be an absolute HTTPS URL without credentials.");
        Text(c.AnchorPhrase, c.Id + ": anchorPhrase", 800, errors); Text(c.Strength, c.Id + ": strength", 100, errors, false);
        if (c.DefaultStatus != "needs_info") errors.Add(c.Id + ": defaultStatus must be needs_info; unmatched facts cannot imply applicability or absence.");
        Text(c.DefaultRationale, c.Id + ": defaultRationale", 2000, errors);
        // Items yields only non-null rules and at most 40, so the loops below never see a null.
        foreach (var rule in Items(c.Rules, c.Id + ": rules", 1, 40, errors)) {
            if (rule.Status is null || !Statuses.Contains(rule.Status)) errors.Add(c.Id + ": invalid rule status.");
            Text(rule.Rationale, c.Id + ": rationale", 2000, errors);
            var conditions = Items(rule.Conditions, c.Id + ": conditions", 1, 20, errors);
            foreach (var condition in conditions) ValidateCondition(c.Id, condition, variables, errors);
            // An "applies" or "potentially_applies" rule may not test "missing" and needs at least
            // one of eq, contains, gte, gt, lte or lt. A rule built only from neq or known
            // conditions is therefore rejected.
            if (rule.Status is "applies" or "potentially_applies") {
                if (conditions.Any(x => x.Operator == "missing")) errors.Add(c.Id + ": a missing fact cannot make a rule actionable.");
                if (!conditions.Any(x => x.Operator is "eq" or "contains" or "gte" or "gt" or "lte" or "lt")) errors.Add(c.Id + ": actionable rules require a positive population criterion.");
            }
        }
    }
    private static void ValidateCondition(string id, WorkflowCatalogCondition c, Dictionary<string, WorkflowCatalogVariable> variables, List<string> errors) {
        // Each structural failure returns early, so later checks can rely on a defined variable
        // and a known operator.
        if (c.Key is null || !variables.TryGetValue(c.Key, out var variable)) { errors.Add(id + ": condition references an undefined variable."); return; }
        if (c.Operator is null || !Operators.Contains(c.Operator)) { errors.Add(id + ": unsupported condition operator."); return; }
        if (c.Operator is "known" or "missing") { if (!string.IsNullOrEmpty(c.Value)) errors.Add(id + ": known/missing conditions use an empty value."); return; }
        Text(c.Value, id + ": condition value", 100, errors);
        // Example: "gte" with "65" on a number variable passes, while "sixty" or "Infinity" fails.
        // Numeric operators skip the option checks below.
        if (c.Operator is "gte" or "gt" or "lte" or "lt") { if (variable.Kind != "number" || !double.TryParse(c.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) || !double.IsFinite(n)) errors.Add(id + ": numeric comparisons need a number variable and finite numeric value."); return; }
        if (c.Operator == "contains" && variable.Kind != "multi") errors.Add(id + ": contains requires a multi variable.");
        // Multi variables take only contains, so eq and neq remain for single and number
        // variables.
        if (variable.Kind == "multi" && c.Operator != "contains") errors.Add(id + ": multi variables support contains, known, or missing.");
        // Unknown answers are tested with "missing", never by comparing to the unknown option.
        if (c.Value == variable.UnknownValue) errors.Add(id + ": use missing to check unknown facts.");
        // eq, neq and contains must name a declared option, even on a number variable.
        if (variable.Options is null || !variable.Options.Any(o => o is not null && o.Value == c.Value)) errors.Add(id + ": comparison value must be a declared option.");
    }
    /// <summary>
    /// Checks the count is between min and max, reports null entries, and returns at most max
    /// non-null items, so later checks never see nulls or the overflow; a null list counts as empty,
    /// so it gets a count error only where entries are required.
    /// </summary>
    private static List<T> Items<T>(List<T>? items, string label, int min, int max, List<string> errors) where T : class {
        if ((items?.Count ?? 0) < min || items?.Count > max) errors.Add($"{label}: requires {min}–{max} entries.");
        if (items is null) return [];
        if (items.Take(max).Any(x => x is null)) errors.Add(label + ": entries cannot be null.");
        return items.Take(max).Where(x => x is not null).ToList();
    }
    /// <summary>
    /// Each string is checked for length, and the first max entries are checked for
    /// case-insensitive duplicates.
    /// </summary>
    private static void Strings(List<string>? items, string label, int min, int max, int length, List<string> errors) { foreach (var s in Items(items, label, min, max, errors)) Text(s, label, length, errors); Unique(items?.Take(max) ?? [], label, errors); }
    /// <summary>
    /// Comparison ignores case, so "Sepsis" and "sepsis" count as a duplicate; a single message is
    /// added however many repeats there are.
    /// </summary>
    private static void Unique(IEnumerable<string> values, string label, List<string> errors) { var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); if (values.Any(v => !seen.Add(v))) errors.Add(label + " must be unique (case insensitive)."); }
    private static void Key(string? value, string label, List<string> errors) { if (value is null || value.Length > 80 || !KeyPattern.IsMatch(value)) errors.Add(label + ": use 1–80 lowercase letters, digits, underscores or hyphens; begin with a letter."); }
    /// <summary>
    /// Required text fails when null, empty or whitespace; optional text is checked only for
    /// length, and a null is accepted.
    /// </summary>
    private static void Text(string? value, string label, int max, List<string> errors, bool required = true) { if ((required && string.IsNullOrWhiteSpace(value)) || value?.Length > max) errors.Add($"{label}: {(required ? "required, " : "")}maximum {max} characters."); }
}
