using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

/// <summary>
/// The area an operation touched, used to discover nearby objects.
/// </summary>
public class OpNearbyContext
{
    /// <summary>
    /// Position of the operation in the batch.
    /// </summary>
    public int OpIndex { get; init; }

    /// <summary>
    /// The nearby search skips a context whose box is invalid.
    /// </summary>
    public BoundingBox Bounds { get; init; }
}
