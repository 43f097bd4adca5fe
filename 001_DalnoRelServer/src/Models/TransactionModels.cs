using System.Text.Json.Serialization;

namespace DalnoRel.Server.Models;

/// <summary>
/// Object snapshot for the change-log diff.
/// </summary>
public class RawObjectDiff
{
    /// <summary>
    /// Id, Layer and the Bbox fields describe the object after the change.
    /// </summary>
    public Guid Id { get; set; }
    public string ObjectType { get; set; } = "Unknown";
    public string? CommandInstanceTag { get; set; }
    public bool IsUndo { get; set; }
    public bool IsRedo { get; set; }
    public string Name { get; set; } = "";
    public string Layer { get; set; } = "";
    /// <summary>
    /// Empty arrays, not null, mean no bounding box was recorded.
    /// </summary>
    public double[] BboxMin { get; set; } = Array.Empty<double>();
    public double[] BboxMax { get; set; } = Array.Empty<double>();

    // Per-curve / per-surface metrics for AI verification.
    public Dictionary<string, object?>? Metrics { get; set; }

    // Previous state of the object, when known.
    public string? OldObjectType { get; set; }
    /// <summary>
    /// Null means the prior state was unknown, which is different from empty.
    /// </summary>
    public double[]? OldBboxMin { get; set; }
    public double[]? OldBboxMax { get; set; }
    public Dictionary<string, object?>? OldMetrics { get; set; }
}

/// <summary>
/// Record of one transform applied to a set of objects.
/// </summary>
public class RawTransformRecord
{
    public Guid[] ObjectIds { get; set; } = Array.Empty<Guid>();
    /// <summary>
    /// A 4x4 matrix flattened row by row, so index 3 holds the X translation.
    /// </summary>
    public double[] MatrixElements { get; set; } = Array.Empty<double>(); // 16, row-major
    /// <summary>
    /// Pre-transform bbox per affected object.
    /// </summary>
    public Dictionary<Guid, (double[] min, double[] max)> PreBboxes { get; set; } = new();

    /// <summary>
    /// True when this transform record was emitted for a copy.
    /// </summary>
    public bool IsCopy { get; set; }

    /// <summary>
    /// True when the transform came from a grip (control-point) drag rather
    /// than a whole-object move.
    /// </summary>
    public bool IsGripEdit { get; set; }

    /// <summary>
    /// Tag of the command currently active when the transform was recorded.
    /// </summary>
    public string? CommandInstanceTag { get; set; }
}

/// <summary>
/// Per-property attribute diff for objects whose layer / name / color /
/// visibility / material / lock / plot weight changed.
/// </summary>
public class RawAttributeDiff
{
    public Guid Id { get; set; }
    public string ObjectType { get; set; } = "Unknown";
    public string? CommandInstanceTag { get; set; }
    public string Name { get; set; } = "";
    public string Layer { get; set; } = "";
    public double[] BboxMin { get; set; } = Array.Empty<double>();
    public double[] BboxMax { get; set; } = Array.Empty<double>();

    /// <summary>
    /// An Old/New pair is set only for properties that changed; null on both sides means unchanged
    /// or not recorded.
    /// </summary>
    public string? OldLayerName { get; set; }
    public string? NewLayerName { get; set; }
    public string? OldName { get; set; }
    public string? NewName { get; set; }
    public string? OldColor { get; set; }
    public string? NewColor { get; set; }
    public string? OldColorSource { get; set; }
    public string? NewColorSource { get; set; }
    public string? OldMaterial { get; set; }
    public string? NewMaterial { get; set; }
    public bool? OldVisible { get; set; }
    public bool? NewVisible { get; set; }
    public bool? OldLocked { get; set; }
    public bool? NewLocked { get; set; }
    public double? OldPlotWeight { get; set; }
    public double? NewPlotWeight { get; set; }
}

/// <summary>
/// Change to a block definition.
/// </summary>
public class RawBlockDefinitionDiff
{
    /// <summary>
    /// A free-form string that defaults to "added" when unset.
    /// </summary>
    public string Event { get; set; } = "added";
    public string Name { get; set; } = "";

    /// <summary>
    /// Number of instances that reference this definition after the change.
    /// </summary>
    public int InstanceCountAfter { get; set; }
}
