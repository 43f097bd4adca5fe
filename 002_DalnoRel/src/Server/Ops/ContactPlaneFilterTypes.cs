using System.Collections.Generic;

namespace DalnoRel.Server.Ops;

/// <summary>
/// A contact plane given by its normal and offset, together with the
/// overlap area found on it.
/// </summary>
internal readonly record struct ContactPlane(
    double NormalX, double NormalY, double NormalZ,
    double Offset, double OverlapArea);

/// <summary>
/// Planar face polygon: a plane given by its normal and offset, plus the
/// loop's 3D vertex coordinates as a flat XYZ array.
/// </summary>
internal readonly record struct PlanarFacePolygon(
    double NormalX, double NormalY, double NormalZ,
    double Offset, double[] LoopXyz);

/// <summary>Sample-index range from a start sample to an end sample.</summary>
internal readonly record struct SampleRun(int StartSample, int EndSample);

/// <summary>
/// Result of the contact-plane filter.
/// </summary>
internal sealed class ContactPlaneFilterResult
{
    /// <summary>Original sample indices retained by the filter.</summary>
    public required IReadOnlyList<int> KeptIndices { get; init; }

    /// <summary>Per-kept-row runs of original sample indices (parallel to <see cref="KeptIndices"/>).</summary>
    public required IReadOnlyList<IReadOnlyList<SampleRun>> KeptRuns { get; init; }

    /// <summary>
    /// True for kept rows that lie on a shared, zero-area contact plane.
    /// Parallel to <see cref="KeptIndices"/>.
    /// </summary>
    public required IReadOnlyList<bool> KeptInZeroAreaSharedPlane { get; init; }

    /// <summary>Detected contact planes.</summary>
    public required IReadOnlyList<ContactPlane> ContactPlanes { get; init; }

    /// <summary>
    /// World-XYZ bounding box <c>[xmin, ymin, zmin, xmax, ymax, zmax]</c>
    /// of the dropped (filtered-out) rows.
    /// </summary>
    public required double[] DroppedBbox { get; init; }
}
