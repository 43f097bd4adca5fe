/*
 * Provides thread-independent helpers and the snapshot types used to hand geometry work to a
 * worker and results back. The deep-copy helpers wrap Duplicate and turn any exception into a
 * logged warning and a null return. ComputeObjectSummary turns an ObjectComputeSnapshot into a
 * descriptor dictionary. The snapshots own copied geometry, and Dispose cascades down the tree:
 * FinalizeSnapshot to its object snapshots, DiscoverSnapshot to its pairs and then its lease map,
 * and each pair to its two sides. DiscoverComputeContext carries a concurrent queue of
 * PublishedVerdict records and a volatile pair index that both sides read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;
using DalnoRel.Server.Models;
using Diag = System.Diagnostics;
using ModelOpResult = DalnoRel.Server.Models.OpResult;

namespace DalnoRel.Server.Ops;

/// <summary>Pure static helpers usable from any thread, no RhinoDoc needed.</summary>
internal static class OffThreadCompute
{
    internal const int OffThreadObjectCountLimit = 100;

    internal const int FinalizeChunkSize = 15;

    /// <summary>
    /// The test is strictly greater-than, so 100 objects stay within the limit and 101 exceed it.
    /// </summary>
    internal static bool ExceedsOffThreadLimit(int count)
        => count > OffThreadObjectCountLimit;

    /// <summary>
    /// On any exception only the exception's type name is logged and null is returned, so callers
    /// must handle a missing copy.
    /// </summary>
    internal static GeometryBase? DeepCopyGeometry(GeometryBase source)
    {
        try { return source.Duplicate(); }
        catch (System.Exception ex)
        {
            Log.Warn(new PluginLogEvent("DEEP_COPY_EXCEPTION",
                new Dictionary<string, object?>
                {
                    ["error_type"] = ex.GetType().Name,
                }));
            return null;
        }
    }

    /// <summary>
    /// This logs the same event name as the geometry copy, so the log alone does not show whether a
    /// geometry or a part failed.
    /// </summary>
    internal static CollisionPart? DeepCopyPart(CollisionPart source)
    {
        try { return source.Duplicate(); }
        catch (System.Exception ex)
        {
            Log.Warn(new PluginLogEvent("DEEP_COPY_EXCEPTION",
                new Dictionary<string, object?>
                {
                    ["error_type"] = ex.GetType().Name,
                }));
            return null;
        }
    }

    /// <summary>Shape-classify, bbox, normals, attributes-only object descriptor.</summary>
    internal static Dictionary<string, object?> ComputeObjectSummary(
        ObjectComputeSnapshot snapshot, int lengthDecimals, double tol)
    {
        // Attributes-only rows pass the pre-snapshotted bounding box through unchanged and carry
        // metadata_only, with no geometry descriptor and no face analysis.
        if (snapshot.IsAttributesOnly)
        {
            return new Dictionary<string, object?>
            {
                ["id"] = snapshot.Id.ToString(),
                ["name"] = snapshot.Name,
                ["layer_id"] = snapshot.LayerId,
                ["layer_path"] = snapshot.LayerPath,
                ["bounding_box"] = snapshot.BoundingBox,
                ["metadata_only"] = true,
            };
        }

        var geometry = snapshot.Geometry;
        // A snapshot that is not attributes-only but has no geometry yields null instead of a
        // summary.
        if (geometry == null) return null;

        // The accurate bounding box is tighter than the quick estimate, but it costs more to
        // compute.
        var bbox = geometry.GetBoundingBox(accurate: true);
        var summary = new Dictionary<string, object?>
        {
            ["id"] = snapshot.Id.ToString(),
            ["name"] = snapshot.Name,
            ["layer_id"] = snapshot.LayerId,
            ["layer_path"] = snapshot.LayerPath,
            ["bounding_box"] = WireNumeric.RoundBox(bbox, lengthDecimals),
        };

        // IncludeNormals chooses the standard descriptor; otherwise the smaller compact descriptor
        // is used, with the same precision, tolerance and hatch pattern name.
        var descriptor = snapshot.IncludeNormals
            ? DescriptorBuilder.StandardDescriptor(geometry, lengthDecimals, tol, snapshot.HatchPatternName)
            : DescriptorBuilder.CompactDescriptor(geometry, lengthDecimals, tol, snapshot.HatchPatternName);
        if (descriptor != null) summary["geometry"] = descriptor;

        // Significant faces are attached only when the analyzer returns a non-null result.
        var faces = FaceAnalyzer.ComputeSignificantFaces(geometry, lengthDecimals);
        if (faces != null) summary["significant_faces"] = faces;

        return summary;
    }
}

/// <summary>
/// Snapshot of batch results and per-object geometry for the off-thread
/// finalize worker.
/// </summary>
internal sealed class FinalizeSnapshot : System.IDisposable
{
    public string RunId { get; init; } = "";
    public string? BatchId { get; init; }
    public List<ModelOpResult> Results { get; init; } = new();
    public bool HasMutations { get; init; }
    public Dictionary<string, List<string>> Refs { get; init; } = new();
    public List<ObjectComputeSnapshot> ObjectSnapshots { get; init; } = new();
    public List<Dictionary<string, object?>> InstanceSummaries { get; init; } = new();
    public List<SceneBboxSnapshot> SceneBboxes { get; init; } = new();
    /// <summary>
    /// LengthDecimals and Tolerance are required, so every finalize snapshot states its precision
    /// and tolerance explicitly.
    /// </summary>
    public required int LengthDecimals { get; init; }
    public required double Tolerance { get; init; }
    public long RedrawMs { get; init; }
    public long SnapshotMs { get; init; }

    /// <summary>Disposes per-object geometry.</summary>
    public void Dispose()
    {
        // Only the object snapshots are disposed; Results, Refs, InstanceSummaries and SceneBboxes
        // are plain data and are left to the garbage collector.
        foreach (var s in ObjectSnapshots) s.Dispose();
    }
}

internal sealed class CollisionPairSnapshot
{
    public double Tolerance { get; init; }
    public required int LengthDecimals { get; init; }
    public string IdA { get; init; } = "";
    public string IdB { get; init; } = "";
    public CollisionKind KindA { get; init; }
    public CollisionKind KindB { get; init; }
    public CollisionParts? PartsA { get; init; }
    public CollisionParts? PartsB { get; init; }
    public string GeometryTypeA { get; init; } = "";
    public string GeometryTypeB { get; init; } = "";
}

/// <summary>
/// Dispose releases only Context; the parts held by DeferredPairs are not disposed here.
/// </summary>
internal sealed class CollisionSnapshot : System.IDisposable
{
    public List<Dictionary<string, object>> ImmediateResults { get; init; } = new();
    public List<CollisionPairSnapshot> DeferredPairs { get; init; } = new();
    public int BboxSkipped { get; init; }
    public CollisionRunContext? Context { get; init; }

    /// <summary>Disposes the run context.</summary>
    public void Dispose()
    {
        Context?.Dispose();
    }
}

/// <summary>
/// Per-object compute snapshot. Owns <see cref="Geometry"/> deep-copies that
/// must be disposed; the caller (<see cref="FinalizeSnapshot.Dispose"/>) drives
/// that.
/// </summary>
internal sealed class ObjectComputeSnapshot : System.IDisposable
{
    public Guid Id { get; init; }
    public GeometryBase? Geometry { get; init; }
    public string Name { get; init; } = "";
    public string LayerId { get; init; } = "";
    public string LayerPath { get; init; } = "";
    /// <summary>
    /// HatchPatternName is required and is passed unchanged to whichever descriptor builder
    /// ComputeObjectSummary picks.
    /// </summary>
    public required string HatchPatternName { get; init; }
    public bool IncludeNormals { get; init; }
    /// <summary>True when the row carries attributes only.</summary>
    public bool IsAttributesOnly { get; init; }
    /// <summary>Pre-snapshotted bbox for attributes-only rows.</summary>
    public double[]? BoundingBox { get; init; }

    /// <summary>Disposes the owned <see cref="Geometry"/> deep-copy.</summary>
    public void Dispose()
    {
        Geometry?.Dispose();
    }
}

/// <summary>
/// Context shared between the worker pipeline and the main-thread pump
/// that consumes published compute results.
/// </summary>
internal sealed class DiscoverComputeContext
{
    public ConcurrentQueue<PublishedVerdict> CompletedVerdicts { get; } = new();
    /// <summary>
    /// The index starts at -1, and volatile makes each read across threads see the latest written
    /// value.
    /// </summary>
    public volatile int CurrentPairIndex = -1;
}

/// <summary>Compute-completion record queued for the main thread.</summary>
internal readonly struct PublishedVerdict
{
    /// <summary>
    /// Being a readonly struct with init-only members, a verdict cannot change after it is
    /// enqueued.
    /// </summary>
    public Guid A { get; init; }
    public Guid B { get; init; }
    public string PairType { get; init; }
    public string Status { get; init; }
    public string? ContactType { get; init; }
    public string? UnsupportedReason { get; init; }
    public PairKey CacheKey { get; init; }
    public long ComputeTicks { get; init; }
}

internal sealed class DiscoverPairSnapshot : System.IDisposable
{
    public double Tolerance { get; init; }
    public required int LengthDecimals { get; init; }
    public PairKey CacheKey { get; init; }
    public DiscoverPairSide? SideA { get; init; }
    public DiscoverPairSide? SideB { get; init; }

    /// <summary>Disposes owned geometry per side.</summary>
    public void Dispose()
    {
        SideA?.Dispose();
        SideB?.Dispose();
    }
}

internal sealed class DiscoverPairSide : System.IDisposable
{
    public Guid Id { get; init; }
    public GeometryToken Token { get; init; }
    public CollisionKind Kind { get; init; }
    public CollisionPart? Part { get; init; }
    public DefinitionMeshLease<CachedDefinitionGeometry>? DefinitionGeometry { get; init; }
    public Transform InstanceXform { get; init; }
    public int DefinitionIndex { get; init; }

    /// <summary>Disposes owned part geometry.</summary>
    public void Dispose()
    {
        // Only Part is disposed; the DefinitionGeometry lease is left alone and the owning
        // DiscoverSnapshot disposes its lease map separately.
        Part?.Dispose();
    }
}

internal sealed class DiscoverSnapshot : System.IDisposable
{
    /// <summary>
    /// Args, Clock and UnsupportedGeometry default to null-forgiven nulls, so an object initializer
    /// must set them before use.
    /// </summary>
    public DiscoverArgs Args { get; init; } = null!;
    public double Tolerance { get; init; }
    public List<DiscoverPairSnapshot> Pairs { get; init; } = new();
    /// <summary>
    /// WaitMs and SnapshotMs have setters rather than init, so timings can be filled in after the
    /// snapshot is built.
    /// </summary>
    public long WaitMs { get; set; }
    public long SnapshotMs { get; set; }
    public DiscoverResponseBuilder ResponseBuilder { get; init; } = new();
    public Stopwatch Clock { get; init; } = null!;
    public bool Busy { get; init; }
    public UnsupportedGeometryReporter UnsupportedGeometry { get; init; } = null!;
    public DefinitionLeaseMap<CachedDefinitionGeometry>? DefinitionLeases { get; init; }

    /// <summary>Disposes per-pair geometry and the lease map.</summary>
    public void Dispose()
    {
        // Pairs, and with them their sides' parts, are disposed before the lease map.
        foreach (var pair in Pairs) pair.Dispose();
        DefinitionLeases?.Dispose();
    }
}
