/*
 * Holds generated callouts for one figure as JSON text that defaults to an empty array, with a
 * model version defaulting to callouts_v1.
 */
using System;

namespace PeldaTia.ClassLibrary.Models;

public partial class ResourceFigureAnnotation
{
    public int ResourceFigureAnnotationId { get; set; }
    public int ResourceFigureId { get; set; }

    public string CalloutsJson { get; set; } = "[]";

    public string ModelVersion { get; set; } = "callouts_v1";

    public DateTime GeneratedAt { get; set; }

    public virtual ResourceFigure ResourceFigure { get; set; } = null!;
}
