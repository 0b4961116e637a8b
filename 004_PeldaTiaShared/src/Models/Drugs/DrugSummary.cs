using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PeldaTia.Shared.Models.Drugs;

/// <summary>
/// The snake_case JSON names must match the producer's keys exactly, or the fields deserialise as
/// null.
/// </summary>
public class DrugSummary
{
    /// <summary>
    /// When Matched is false, the label fields can be null and Error may carry the reason.
    /// </summary>
    [JsonPropertyName("matched")] public bool Matched { get; set => field = value; }
    [JsonPropertyName("generic_name")] public string? GenericName { get; set => field = value; }
    [JsonPropertyName("display_name")] public string? DisplayName { get; set => field = value; }
    /// <summary>
    /// List fields are nullable and default to null, not empty, so callers must check for null
    /// before iterating.
    /// </summary>
    [JsonPropertyName("brand_names")] public List<string>? BrandNames { get; set => field = value; }
    [JsonPropertyName("dea_schedule")] public string? DeaSchedule { get; set => field = value; }
    [JsonPropertyName("pharm_class")] public List<string>? PharmClass { get; set => field = value; }
    [JsonPropertyName("product_type")] public string? ProductType { get; set => field = value; }
    [JsonPropertyName("routes")] public List<string>? Routes { get; set => field = value; }
    [JsonPropertyName("boxed_warning")] public string? BoxedWarning { get; set => field = value; }
    [JsonPropertyName("indications")] public string? Indications { get; set => field = value; }
    [JsonPropertyName("contraindications")] public string? Contraindications { get; set => field = value; }
    [JsonPropertyName("warnings")] public string? Warnings { get; set => field = value; }
    [JsonPropertyName("drug_interactions")] public string? DrugInteractions { get; set => field = value; }
    [JsonPropertyName("pregnancy")] public string? Pregnancy { get; set => field = value; }
    [JsonPropertyName("dosage_and_administration")] public string? DosageAndAdministration { get; set => field = value; }
    [JsonPropertyName("adverse_reactions")] public string? AdverseReactions { get; set => field = value; }
    /// <summary>
    /// Effective time is held as raw text; no date parsing happens in this model.
    /// </summary>
    [JsonPropertyName("effective_time")] public string? EffectiveTime { get; set => field = value; }
    [JsonPropertyName("source")] public string? Source { get; set => field = value; }
    [JsonPropertyName("error")] public string? Error { get; set => field = value; }
}
