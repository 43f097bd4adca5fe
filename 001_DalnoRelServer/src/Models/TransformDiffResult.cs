using System.Text.Json.Serialization;

namespace DalnoRel.Server.Models;

/// <summary>
/// Decomposed transform diff. Null fields stay null if the corresponding
/// decomposition is not available.
/// </summary>
public class TransformDiffResult
{
    /// <summary>Kind of transform; defaults to <c>compound</c>.</summary>
    public string Kind { get; set; } = "compound";

    /// <summary>Translation vector, length 3 or null.</summary>
    public double[]? Delta { get; set; }

    /// <summary>Rotation axis as [x,y,z], length 3 or null.</summary>
    public double[]? Axis { get; set; }

    /// <summary>Rotation angle in degrees, or null.</summary>
    public double? AngleDeg { get; set; }

    /// <summary>Per-axis scale factors, length 3 or null.</summary>
    public double[]? Factors { get; set; }

    /// <summary>Center of transform, length 3 or null.</summary>
    public double[]? Center { get; set; }
}
