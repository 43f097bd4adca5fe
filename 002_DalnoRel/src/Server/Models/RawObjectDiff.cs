namespace DalnoRel.Server.Models;

/// <summary>
/// Raw data for an object event (add, delete, replace) for transform history.
/// </summary>
public class RawObjectDiff
{
    /// <summary>Object ID.</summary>
    public Guid Id { get; set; }
    /// <summary>Object type.</summary>
    public string ObjectType { get; set; } = "Unknown";
    /// <summary>Command instance tag.</summary>
    public string? CommandInstanceTag { get; set; }
    /// <summary>Layer ID.</summary>
    public Guid LayerId { get; set; }
    /// <summary>Event is an undo.</summary>
    public bool IsUndo { get; set; }
    /// <summary>Event is a redo.</summary>
    public bool IsRedo { get; set; }
    /// <summary>Object name.</summary>
    public string Name { get; set; } = "";
    /// <summary>Layer path.</summary>
    public string LayerPath { get; set; } = "";
    /// <summary>Bounding box min [x, y, z].</summary>
    public double[] BboxMin { get; set; } = Array.Empty<double>();
    /// <summary>Bounding box max [x, y, z].</summary>
    public double[] BboxMax { get; set; } = Array.Empty<double>();
    /// <summary>Type-specific metrics.</summary>
    public Dictionary<string, object>? Metrics { get; set; }

    /// <summary>For replace/delete: the object's type
    /// before this event, or null when not captured.</summary>
    public string? OldObjectType { get; set; }

    /// <summary>For replace/delete: old bbox min
    /// [x, y, z], or null when not captured.</summary>
    public double[]? OldBboxMin { get; set; }

    /// <summary>For replace/delete: old bbox max
    /// [x, y, z], or null when not captured.</summary>
    public double[]? OldBboxMax { get; set; }

    /// <summary>For replace/delete: old type metrics,
    /// or null when not captured.</summary>
    public Dictionary<string, object>? OldMetrics { get; set; }
}
