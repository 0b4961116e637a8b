using System.Text.Json.Serialization;

namespace PeldaTia.Shared.Models.Chat;

/// <summary>
/// A callout within a captioned figure — a point of interest expressed as
/// fractional coordinates into the source image, with a label and
/// explanatory text.
/// </summary>
public class FigureCallout
{
    /// <summary>
    /// Coordinates are fractions of the image size, so 0.5, 0.25 points to the middle column a
    /// quarter down, independent of pixel dimensions.
    /// </summary>
    [JsonPropertyName("x_pct")]
    public double XPct { get; set; }

    [JsonPropertyName("y_pct")]
    public double YPct { get; set; }

    [JsonPropertyName("label")]
    public string Label { get; set; } = null!;

    [JsonPropertyName("explanation")]
    public string Explanation { get; set; } = null!;
}
