/*
 * Finds the closest pair of points between two Rhino geometries, or the closest point on one
 * geometry to a given point. Each input is first normalized: extrusions become breps, SubDs become
 * meshes, and block references become world-space definition meshes. Compute seeds the search with
 * A's bounding-box center, projects onto B, projects back onto A, then alternates for four more
 * rounds. Any projection that fails falls back to that geometry's bounding-box center and reports
 * the pair as bbox_center.
 */
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

public static class ClosestPointHelper
{
    public const string MethodClosestPoint = "closest_point";
    public const string MethodBboxCenter = "bbox_center";

    /// <summary>
    /// Event code logged when a block definition yields no mesh to measure against.
    /// </summary>
    internal const string DefinitionMeshUnavailableEventCode = "CLOSEST_POINT_DEFINITION_MESH_UNAVAILABLE";
    /// <summary>
    /// Each round does two projections, so Compute makes 2 + 2*4 = 10 projections in all.
    /// </summary>
    private const int RefinementIterations = 4;

    /// <summary>
    /// Mesh approximation of a SubD at mesh density 2.
    /// </summary>
    public static Mesh? LimitSurfaceMesh(SubD subd)
    {
        return Mesh.CreateFromSubD(subd, 2);
    }

    public static ClosestPair Compute(GeometryBase geomA, GeometryBase geomB, RhinoDoc doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        // The converted copies made here are disposed only when Compute returns, after every
        // projection has used them.
        using var normA = NormalizeWith(geomA, doc, out var geoA);
        using var normB = NormalizeWith(geomB, doc, out var geoB);

        // This flag is shared by all ten projections, so one fallback anywhere marks the whole
        // result as bbox_center.
        var exact = true;
        var bboxCenterA = BoundingBoxCenter(geoA);
        // For a point geometry A at (1,2,3), its bounding-box center is that same point, so the
        // first projection starts from A itself.
        var ptOnB = ResolveClosestPoint(geoB, bboxCenterA, ref exact);
        var ptOnA = ResolveClosestPoint(geoA, ptOnB, ref exact);

        for (var i = 0; i < RefinementIterations; i++)
        {
            ptOnB = ResolveClosestPoint(geoB, ptOnA, ref exact);
            ptOnA = ResolveClosestPoint(geoA, ptOnB, ref exact);
        }

        var dist = RoundTripSafeDistance(ptOnA, ptOnB);
        return new ClosestPair(dist, ptOnA, ptOnB, exact ? MethodClosestPoint : MethodBboxCenter);
    }

    public static double Distance(GeometryBase geomA, GeometryBase geomB, RhinoDoc doc)
    {
        return Compute(geomA, geomB, doc).MinDistance;
    }

    public static Point3d ClosestPointOn(GeometryBase geometry, Point3d point, RhinoDoc doc, out bool exact)
    {
        ArgumentNullException.ThrowIfNull(doc);
        using var norm = NormalizeWith(geometry, doc, out var geo);
        exact = true;
        return ResolveClosestPoint(geo, point, ref exact);
    }

    /// <summary>
    /// Returns the newly created object so the caller's using disposes it, and null when the input
    /// is passed through, so caller-owned geometry is never disposed. When a conversion yields null
    /// the original is kept; SubD and block references have no case in TryClosestPoint, so
    /// unconverted ones reach the bounding-box fallback.
    /// </summary>
    private static IDisposable? NormalizeWith(GeometryBase geometry, RhinoDoc doc, out GeometryBase normalized)
    {
        switch (geometry)
        {
            case Extrusion extrusion:
                var brep = extrusion.ToBrep();
                normalized = brep ?? geometry;
                return brep;
            case SubD subd:
                var subdMesh = LimitSurfaceMesh(subd);
                normalized = subdMesh ?? geometry;
                return subdMesh;
            case InstanceReferenceGeometry instRef:
                var blockMesh = WorldSpaceDefinitionMesh(instRef, doc);
                normalized = blockMesh ?? geometry;
                return blockMesh;
            default:
                normalized = geometry;
                return null;
        }
    }

    /// <summary>
    /// World-space mesh for a block reference: the document's definition geometry
    /// transformed by <c>InstanceReferenceGeometry.Xform</c>. Throws when the
    /// definition is missing or deleted; returns null (after logging a warning) when
    /// the definition yields no mesh or the transform fails.
    /// </summary>
    private static Mesh? WorldSpaceDefinitionMesh(InstanceReferenceGeometry instRef, RhinoDoc doc)
    {
        UiThreadGuard.Assert("ClosestPointHelper block resolution");
        var idef = doc.InstanceDefinitions.FindId(instRef.ParentIdefId);
        if (idef is null || idef.IsDeleted)
        {
            throw new System.InvalidOperationException($"Block definition {instRef.ParentIdefId} not found in the run's document");
        }

        using var lease = DefinitionGeometryCache.Acquire(idef, doc, Log.Warn);
        if (lease is null)
        {
            Log.Warn(new PluginLogEvent(
                DefinitionMeshUnavailableEventCode,
                new Dictionary<string, object?> { ["definition_index"] = idef.Index }));
            return null;
        }

        // The lease is released when this method returns and the result must outlive it, so a
        // duplicate is made; only that duplicate is transformed into world space.
        var worldMesh = lease.Value.Mesh.DuplicateMesh();
        if (!worldMesh.Transform(instRef.Xform))
        {
            // The duplicate is disposed here because the null return gives the caller nothing to
            // dispose.
            worldMesh.Dispose();
            Log.Warn(InstanceGeometryCollector.BuildTransformFailedEvent(idef.Index, 1));
            return null;
        }

        return worldMesh;
    }

    private static Point3d ResolveClosestPoint(GeometryBase geometry, Point3d from, ref bool exact)
    {
        // A null result or an invalid point, such as Point3d.Unset, is treated as a failed
        // projection.
        if (TryClosestPoint(geometry, from) is { IsValid: true } point)
        {
            return point;
        }

        exact = false;
        return BoundingBoxCenter(geometry);
    }

    private static Point3d? TryClosestPoint(GeometryBase geometry, Point3d from)
    {
        switch (geometry)
        {
            // Brep and Mesh calls return a point with no success flag, so their failures are
            // caught only by the validity check in ResolveClosestPoint.
            case Brep brep:
                return brep.ClosestPoint(from);
            case Surface surface:
                return surface.ClosestPoint(from, out var u, out var v)
                    ? surface.PointAt(u, v)
                    : null;
            case Curve curve:
                return curve.ClosestPoint(from, out var t)
                    ? curve.PointAt(t)
                    : null;
            case Mesh mesh:
                return mesh.ClosestPoint(from);
            case Point point:
                return point.Location;
            case PointCloud cloud:
                return ClosestCloudPoint(cloud, from);
            default:
                return null;
        }
    }

    private static Point3d? ClosestCloudPoint(PointCloud cloud, Point3d from)
    {
        if (cloud.Count == 0)
        {
            return null;
        }

        var index = cloud.ClosestPoint(from);
        // A negative index from the cloud search counts as no result.
        return index >= 0 ? cloud[index].Location : null;
    }

    private static Point3d BoundingBoxCenter(GeometryBase geometry)
    {
        var bbox = geometry.GetBoundingBox(accurate: true);
        // An invalid box yields the world origin, so a fallback can report a point at (0,0,0) that
        // does not lie on the geometry.
        return bbox.IsValid ? bbox.Center : Point3d.Origin;
    }

    /// <summary>
    /// For (0,0,0) and (3,4,0) this yields 5. A non-finite result becomes 0.
    /// </summary>
    private static double RoundTripSafeDistance(Point3d ptA, Point3d ptB) => ClosestPointMath.SafeDistance(ptA.X, ptA.Y, ptA.Z, ptB.X, ptB.Y, ptB.Z);

    /// <summary>
    /// Method is closest_point when exact projection succeeded for every geometry in the pair.
    /// It is bbox_center when at least one geometry was handled by the bounding-box fallback.
    /// </summary>
    public sealed record ClosestPair(double MinDistance, Point3d PointA, Point3d PointB, string Method);
}
