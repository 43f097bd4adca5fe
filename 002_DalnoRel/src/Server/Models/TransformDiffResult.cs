namespace DalnoRel.Server.Models;

/// <summary>
/// Typed result of transform classification: the transform kind plus the
/// payload fields relevant to that kind. Fields not used by a kind stay null.
/// </summary>
public class TransformDiffResult
{
    /// <summary>
    /// Defaults to "compound", so a result whose kind was never set reads as the catch-all kind.
    /// </summary>
    public string Kind { get; set; } = "compound";
    /// <summary>Translation displacement [dx, dy, dz].</summary>
    public double[]? Delta { get; set; }
    /// <summary>Rotation/mirror axis [dx, dy, dz].</summary>
    public double[]? Axis { get; set; }
    /// <summary>Rotation angle in degrees.</summary>
    public double? AngleDeg { get; set; }
    /// <summary>Per-axis scale factors [fx, fy, fz].</summary>
    public double[]? Factors { get; set; }
    /// <summary>Scale pivot / mirror plane point [x, y, z].</summary>
    public double[]? Center { get; set; }
}
