/*
 * Answers a "measure" request by reading the "type" argument and running one of two distance
 * queries against objects in the Rhino document. Both queries resolve their reference arguments
 * through RefStore to single object ids, look the objects up, and return an OpResult whose
 * distances and points are rounded to two decimals. A pair of objects goes through
 * ComputeMinDistance, which projects back and forth between the two geometries. A point and an
 * object go through FindClosestPointOnGeometry. Both paths treat an Extrusion as a Brep via
 * ToBrepOrNull.
 */
using System;
using System.Collections.Generic;
using DalnoRel.Server.Models;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace DalnoRel.Server.Ops;

public class MeasureOp : IOp
{
    public string Name => "measure";

    public OpResult Execute(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var type = ArgHelper.GetString(args, "type");
        // Any type other than the two listed throws instead of returning a failed OpResult, so the
        // caller's exception handling decides how it is reported.
        return type switch
        {
            "min_distance" => MinDistance(doc, args, refs),
            "point_to_object" => PointToObject(doc, args, refs),
            _ => throw new ArgumentException($"Unknown measure type: '{type}'"),
        };
    }

    private static OpResult MinDistance(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var refsA = ArgHelper.ResolveTargetFromKey(args, refs, "from");
        var refsB = ArgHelper.ResolveTargetFromKey(args, refs, "to");
        // Each side must resolve to exactly one id, so a reference matching zero or several
        // objects throws before any document lookup.
        if (refsA.Count != 1) throw new ArgumentException($"'from' must reference exactly one object, got {refsA.Count}");
        if (refsB.Count != 1) throw new ArgumentException($"'to' must reference exactly one object, got {refsB.Count}");

        // An id with no document object gives a failed NOT_FOUND result rather than an exception,
        // unlike the count checks above.
        var objA = doc.Objects.FindId(refsA[0]);
        if (objA == null) return NotFound(refsA[0]);
        var objB = doc.Objects.FindId(refsB[0]);
        if (objB == null) return NotFound(refsB[0]);

        var geomA = objA.Geometry;
        var geomB = objB.Geometry;

        // Use Brep-specific closest point if possible (handles planar surfaces)
        var (distance, ptA, ptB) = ComputeMinDistance(geomA, geomB);

        var data = new Dictionary<string, object>
        {
            ["distance"] = Math.Round(distance, 2),
            ["point_on_from"] = RoundPoint(ptA),
            ["point_on_to"] = RoundPoint(ptB),
            ["from_name"] = objA.Attributes.Name ?? "",
            ["to_name"] = objB.Attributes.Name ?? "",
        };

        return new OpResult { Ok = true, Data = data };
    }

    private static OpResult PointToObject(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var point = ArgHelper.GetPoint3d(args, "point");
        var refsT = ArgHelper.ResolveTargetFromKey(args, refs, "target");
        if (refsT.Count != 1) throw new ArgumentException($"'target' must reference exactly one object, got {refsT.Count}");

        var obj = doc.Objects.FindId(refsT[0]);
        if (obj == null) return NotFound(refsT[0]);

        var geom = obj.Geometry;
        // The distance below is measured from the given point to this single projected point, with
        // no iteration.
        var closest = FindClosestPointOnGeometry(geom, point);

        var data = new Dictionary<string, object>
        {
            ["distance"] = Math.Round(point.DistanceTo(closest), 2),
            ["closest_point"] = RoundPoint(closest),
            ["target_name"] = obj.Attributes.Name ?? "",
        };

        return new OpResult { Ok = true, Data = data };
    }

    /// <summary>
    /// Compute the minimum distance between two geometries.
    /// Uses Brep method when possible for accurate planar surface results.
    /// Falls back to alternating closest-point projections for non-Brep geometry.
    /// </summary>
    private static (double distance, Point3d ptA, Point3d ptB) ComputeMinDistance(
        GeometryBase geomA, GeometryBase geomB)
    {
        var brepA = ToBrepOrNull(geomA);
        var brepB = ToBrepOrNull(geomB);

        if (brepA != null && brepB != null)
        {
            // Alternate closest-point projections between the two Breps,
            // starting from the center of B, to converge on the nearest pair.
            var ptA = brepA.ClosestPoint(brepB.GetBoundingBox(false).Center);
            var ptB = brepB.ClosestPoint(ptA);
            ptA = brepA.ClosestPoint(ptB);
            // The loop runs a fixed three extra rounds with no convergence test. Counting the
            // setup lines, A is projected onto five times and B four times, and the pair left
            // after the last round is returned.
            for (int i = 0; i < 3; i++)
            {
                ptB = brepB.ClosestPoint(ptA);
                ptA = brepA.ClosestPoint(ptB);
            }
            return (ptA.DistanceTo(ptB), ptA, ptB);
        }

        // Fallback: alternating closest-point projections (for points, meshes, curves, etc.)
        var pA = FindClosestPointOnGeometry(geomA, geomB.GetBoundingBox(true).Center);
        var pB = FindClosestPointOnGeometry(geomB, pA);
        pA = FindClosestPointOnGeometry(geomA, pB);
        for (int i = 0; i < 3; i++)
        {
            pB = FindClosestPointOnGeometry(geomB, pA);
            pA = FindClosestPointOnGeometry(geomA, pB);
        }
        return (pA.DistanceTo(pB), pA, pB);
    }

    /// <summary>
    /// Projects a point onto the geometry by type: Brep or Extrusion first, then Curve, then Mesh,
    /// with a bounding-box fallback.
    /// </summary>
    private static Point3d FindClosestPointOnGeometry(GeometryBase geometry, Point3d point)
    {
        var brep = ToBrepOrNull(geometry);
        if (brep != null)
            return brep.ClosestPoint(point);

        if (geometry is Curve curve)
        {
            // ClosestPoint gives a curve parameter t, and PointAt turns it into the 3D point that
            // is returned.
            curve.ClosestPoint(point, out double t);
            return curve.PointAt(t);
        }

        if (geometry is Mesh mesh)
            return mesh.ClosestPoint(point);

        // Any other geometry, such as a point object, yields its bounding-box center. For a single
        // point, that center is the point itself.
        return geometry.GetBoundingBox(true).Center;
    }

    /// <summary>
    /// Convert Brep or Extrusion to Brep, or return null if not applicable.
    /// </summary>
    private static Brep? ToBrepOrNull(GeometryBase geometry)
    {
        if (geometry is Brep brep) return brep;
        // An Extrusion is converted with ToBrep so it can use the same Brep closest-point query as
        // a Brep.
        if (geometry is Extrusion ext) return ext.ToBrep();
        return null;
    }

    /// <summary>
    /// Produces an [x, y, z] array, e.g. (1.234, 5.678, 9.1) becomes [1.23, 5.68, 9.1].
    /// </summary>
    private static double[] RoundPoint(Point3d pt) =>
        new[] { Math.Round(pt.X, 2), Math.Round(pt.Y, 2), Math.Round(pt.Z, 2) };

    /// <summary>
    /// Shared by both queries; the message carries the id that failed lookup.
    /// </summary>
    private static OpResult NotFound(Guid id) =>
        new()
        {
            Ok = false,
            Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {id} not found" },
        };
}
