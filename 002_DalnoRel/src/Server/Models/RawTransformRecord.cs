namespace DalnoRel.Server.Models;

/// <summary>
/// Raw data from a transform / grip / copy event.
/// <see cref="PreBboxes"/> holds the per-object pre-transform bounding boxes
/// keyed by object ID.
/// </summary>
public class RawTransformRecord
{
    /// <summary>Command instance tag.</summary>
    public string? CommandInstanceTag { get; set; }
    /// <summary>Transformed object IDs.</summary>
    public Guid[] ObjectIds { get; set; } = Array.Empty<Guid>();
    /// <summary>4x4 transformation matrix elements.</summary>
    public double[] MatrixElements { get; set; } = Array.Empty<double>();
    /// <summary>Transform made copies.</summary>
    public bool IsCopy { get; set; }
    /// <summary>Transform was a grip edit.</summary>
    public bool IsGripEdit { get; set; }
    /// <summary>
    /// Per-object pre-transform bounding box (min/max).
    /// </summary>
    public Dictionary<Guid, (double[] min, double[] max)> PreBboxes { get; set; } = new();
}
