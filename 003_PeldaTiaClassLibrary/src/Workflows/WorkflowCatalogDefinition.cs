using System.Text.Json;
using System.Text.Json.Serialization;
namespace PeldaTia.ClassLibrary.Workflows;

/// <summary>
/// Serialised with web defaults: camelCase names and case-insensitive reading.
/// </summary>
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
 /// Shared options instance; reusing it avoids rebuilding serializer metadata on each call.
 /// </summary>
 public static JsonSerializerOptions JsonOptions {get;} = new(JsonSerializerDefaults.Web){WriteIndented=true};
}
public sealed class WorkflowCatalogVariable
{
 public string Key {get;set;}="";
 public string Question {get;set;}="";
 public string ShortLabel {get;set;}="";
 public string Hint {get;set;}="";
 /// <summary>
 /// A variable with no explicit Kind defaults to "single" and is required.
 /// </summary>
 public string Kind {get;set;}="single";
 public bool Required {get;set;}=true;
 /// <summary>
 /// Unless overridden, the value "unknown" stands for an answer the user could not give.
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
 /// When no rule applies, the candidate reports DefaultStatus and DefaultRationale.
 /// </summary>
 public string DefaultStatus {get;set;}="needs_info";
 public string DefaultRationale {get;set;}="More information is needed to match this recommendation's population.";
 public string? Strength {get;set;}
}
public sealed class WorkflowCatalogRule
{
 public List<WorkflowCatalogCondition> Conditions {get;set;}=[];
 /// <summary>
 /// A rule with no Status given reports "needs_info", the same as the candidate default.
 /// </summary>
 public string Status {get;set;}="needs_info";
 public string Rationale {get;set;}="";
}
public sealed record WorkflowCatalogCondition(string Key,string Operator,string Value);
public sealed class WorkflowCatalogAction
{
 public string Key {get;set;}="";
 public string Label {get;set;}="";
 public string Message {get;set;}="";
 public string Instructions {get;set;}="";
}
public sealed class WorkflowCatalogEntry
{
 public string Key {get;set;}="";
 /// <summary>
 /// DraftRevision is the concurrency token and grows on every write, including publish and
 /// enable/disable.
 /// </summary>
 public int DraftRevision {get;set;}
 public string DraftJson {get;set;}="";
 /// <summary>
 /// Null until the first publish; enabling and disabling require a non-null value.
 /// </summary>
 public int? PublishedRevision {get;set;}
 public string? PublishedJson {get;set;}
 public bool IsEnabled {get;set;}
 public DateTime UpdatedAt {get;set;}
 public string UpdatedBy {get;set;}="";
 public string? ReviewNote {get;set;}
}
public sealed record WorkflowCatalogRevision(string Key,int Revision,string DefinitionJson,string Actor,DateTime CreatedAt,string? ReviewNote);
