/*
 * Maps a drug lookup result from snake_case JSON names onto properties through System.Text.Json
 * attributes. Apart from Matched, every property is nullable, including the brand name,
 * pharmacologic class and route lists, so each stays null when the JSON omits it. Error carries a
 * failure message as data in the same object.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PeldaTia.Shared.Models.Drugs;

public class DrugSummary
{
    /// <summary>
    /// Non-nullable, so it deserializes to false when the JSON omits it.
    /// </summary>
    [JsonPropertyName("matched")] public bool Matched { get; set; }
    [JsonPropertyName("generic_name")] public string? GenericName { get; set; }
    [JsonPropertyName("display_name")] public string? DisplayName { get; set; }
    [JsonPropertyName("brand_names")] public List<string>? BrandNames { get; set; }
    [JsonPropertyName("dea_schedule")] public string? DeaSchedule { get; set; }
    [JsonPropertyName("pharm_class")] public List<string>? PharmClass { get; set; }
    [JsonPropertyName("product_type")] public string? ProductType { get; set; }
    [JsonPropertyName("routes")] public List<string>? Routes { get; set; }
    [JsonPropertyName("boxed_warning")] public string? BoxedWarning { get; set; }
    [JsonPropertyName("indications")] public string? Indications { get; set; }
    [JsonPropertyName("contraindications")] public string? Contraindications { get; set; }
    [JsonPropertyName("warnings")] public string? Warnings { get; set; }
    [JsonPropertyName("drug_interactions")] public string? DrugInteractions { get; set; }
    [JsonPropertyName("pregnancy")] public string? Pregnancy { get; set; }
    [JsonPropertyName("dosage_and_administration")] public string? DosageAndAdministration { get; set; }
    [JsonPropertyName("adverse_reactions")] public string? AdverseReactions { get; set; }
    /// <summary>
    /// Kept as raw text; no date parsing happens here.
    /// </summary>
    [JsonPropertyName("effective_time")] public string? EffectiveTime { get; set; }
    [JsonPropertyName("source")] public string? Source { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
}
