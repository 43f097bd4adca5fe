// Measurement queries (read-only).
//
// Sub-operations:
//   min_distance        Minimum gap between two objects.
//   point_to_object     Gap from a point to one object via its closest point, with a
//                       bbox-center fallback when the geometry offers no closest point.
//   curve_intersections Where curves cross, via Rhino.Geometry.Intersect.Intersection.CurveCurve.
//
// Every length-valued field is rounded against the document tolerance.

using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry.Intersect;
using DalnoRel.Server.Models;

namespace DalnoRel.Server.Ops;

public class MeasureOp : IOp
{
    public string Name => "measure";

    public OpResult Execute(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var type = ArgHelper.GetString(args, "type");
        // The type is matched case-sensitively, so "Min_Distance" falls to the unknown-type error.
        return type switch
        {
            "min_distance" => MinDistance(doc, args, refs),
            "point_to_object" => PointToObject(doc, args, refs),
            "curve_intersections" => CurveIntersections(doc, args, refs),
            _ => throw new ArgumentException($"Unknown measure type: '{type}'")
        };
    }

    // Minimum gap between two objects. Both are single-object scope parameters: a ref that
    // expands to more than one object is rejected, not silently truncated to its first.
    private static OpResult MinDistance(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var from = ArgHelper.ResolveTargetFromKey(args, refs, "from");
        var to = ArgHelper.ResolveTargetFromKey(args, refs, "to");

        // Counts are checked only after both refs resolve, so a bad 'to' ref can fail before the
        // 'from' count is reported.
        if (from.Count != 1)
            throw new ArgumentException($"'from' must reference exactly one object, got {from.Count}");

        if (to.Count != 1)
            throw new ArgumentException($"'to' must reference exactly one object, got {to.Count}");

        var objA = doc.Objects.FindId(from[0]);
        // A resolved id that no longer exists in the document is a NOT_FOUND result, not an
        // exception.
        if (objA == null) return NotFound(from[0]);

        var objB = doc.Objects.FindId(to[0]);
        if (objB == null) return NotFound(to[0]);

        var pair = ClosestPointHelper.Compute(objA.Geometry, objB.Geometry, doc);

        var tol = doc.ModelAbsoluteTolerance;
        var lengthDecimals = DisplayDecimals.LengthFor(doc.ModelAbsoluteTolerance);

        var data = new Dictionary<string, object>
        {
            ["distance"] = WireNumeric.RoundExtent(pair.MinDistance, lengthDecimals, tol),
            ["point_on_from"] = WireNumeric.Round(pair.PointA, lengthDecimals),
            ["point_on_to"] = WireNumeric.Round(pair.PointB, lengthDecimals),
            ["method"] = pair.Method,
            ["from_name"] = objA.Attributes.Name ?? "",
            ["to_name"] = objB.Attributes.Name ?? ""
        };

        return new OpResult { Ok = true, Data = data };
    }

    // Gap from a world-space point to one object's surface or curve.
    private static OpResult PointToObject(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var point = ArgHelper.GetPoint3d(args, "point");

        var target = ArgHelper.ResolveTargetFromKey(args, refs, "target");
        if (target.Count != 1)
            throw new ArgumentException($"'target' must reference exactly one object, got {target.Count}");

        var obj = doc.Objects.FindId(target[0]);
        if (obj == null) return NotFound(target[0]);

        // When found is false the closest point is a fallback rather than a true closest point, so
        // the distance is approximate; method reports which one was used.
        var closest = ClosestPointHelper.ClosestPointOn(obj.Geometry, point, doc, out bool found);

        var tol = doc.ModelAbsoluteTolerance;
        var lengthDecimals = DisplayDecimals.LengthFor(doc.ModelAbsoluteTolerance);

        var data = new Dictionary<string, object>
        {
            ["distance"] = WireNumeric.RoundExtent(point.DistanceTo(closest), lengthDecimals, tol),
            ["closest_point"] = WireNumeric.Round(closest, lengthDecimals),
            ["method"] = found ? "closest_point" : "bbox_center",
            ["target_name"] = obj.Attributes.Name ?? ""
        };

        return new OpResult { Ok = true, Data = data };
    }

    // Where curves cross, pairwise across the referents, each pair gated by a document-
    // tolerance bbox overlap. A pair with no bbox overlap or an empty intersection result
    // contributes no entry to `pairs`. pairs_checked / pairs_intersecting / point_count
    // report how much was examined even when nothing intersects.
    private static OpResult CurveIntersections(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var ids = ArgHelper.ResolveTargets(args, refs, "targets");
        // With fewer than two ids there is no pair to test, so the call is rejected rather than
        // returning an empty result.
        if (ids.Count < 2)
            throw new ArgumentException($"'targets' must resolve to at least two curves, got {ids.Count}");

        var curves = ResolveCurves(doc, ids, out OpResult failure);
        // Any unknown id or non-curve aborts the whole call; a partial curve list is never
        // intersected.
        if (failure != null) return failure;

        var tol = doc.ModelAbsoluteTolerance;
        var lengthDecimals = DisplayDecimals.LengthFor(doc.ModelAbsoluteTolerance);

        var pairs = new List<Dictionary<string, object>>();
        int pairsChecked = 0;
        int pairPointTotal = 0;

        for (int i = 0; i < curves.Count; i++)
        {
            // Starting j at i + 1 visits each unordered pair once and skips self-pairs: n curves
            // give n(n-1)/2 checks, e.g. 4 curves give 6.
            for (int j = i + 1; j < curves.Count; j++)
            {
                // The count includes pairs later rejected by the bbox gate, so pairs_checked can
                // exceed pairs_intersecting.
                pairsChecked++;

                var pair = IntersectPair(curves[i], curves[j], tol, lengthDecimals);
                if (pair == null) continue;

                pairs.Add(pair);
                // Overlap segments are not counted in point_count; only the discrete crossing
                // points are.
                pairPointTotal += ((List<double[]>)pair["points"]).Count;
            }
        }

        var data = new Dictionary<string, object>
        {
            ["pairs"] = pairs,
            ["pairs_checked"] = pairsChecked,
            ["pairs_intersecting"] = pairs.Count,
            ["point_count"] = pairPointTotal
        };

        return new OpResult { Ok = true, Data = data };
    }

    // Resolves every referent id to its curve, carrying the id and display name through.
    // Non-curve geometry is rejected fail-fast (BAD_ARGS).
    private static List<(Guid Id, string Name, Rhino.Geometry.Curve Curve)> ResolveCurves(
        RhinoDoc doc, List<Guid> ids, out OpResult failure)
    {
        var curves = new List<(Guid Id, string Name, Rhino.Geometry.Curve Curve)>(ids.Count);

        foreach (var id in ids)
        {
            var obj = doc.Objects.FindId(id);

            if (obj == null)
            {
                failure = NotFound(id);
                // The partial list is returned only to satisfy the signature; callers must check
                // failure first.
                return curves;
            }

            if (obj.Geometry is not Rhino.Geometry.Curve curve)
            {
                failure = new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo
                    {
                        Code = "BAD_ARGS",
                        Message = $"Object {id} is {obj.ObjectType}, expected a Curve — curve_intersections works on curves only"
                    }
                };
                return curves;
            }

            curves.Add((id, obj.Attributes.Name ?? "", curve));
        }

        failure = null;
        return curves;
    }

    // One pair's intersection, or null when the bboxes miss outright or the intersection
    // result is empty.
    private static Dictionary<string, object> IntersectPair(
        (Guid Id, string Name, Rhino.Geometry.Curve Curve) a,
        (Guid Id, string Name, Rhino.Geometry.Curve Curve) b,
        double tolerance, int lengthDecimals)
    {
        // The cheap bbox test skips the intersector for pairs that cannot touch within tolerance.
        if (!GeometryHelper.BboxOverlaps(InflatedBox(a.Curve, tolerance), InflatedBox(b.Curve, tolerance)))
            return null;

        // The document tolerance is used for both the intersection and the overlap tolerance.
        using var result = Intersection.CurveCurve(a.Curve, b.Curve, tolerance, tolerance);

        // A non-null result with no events is treated like a miss, so the pair produces no entry.
        if (result == null || result.Count == 0) return null;

        var points = new List<double[]>();
        var overlapSegments = new List<double[][]>();

        foreach (var ev in result)
        {
            if (ev.IsOverlap)
                overlapSegments.Add(new[] { WireNumeric.Round(ev.PointA, lengthDecimals), WireNumeric.Round(ev.PointA2, lengthDecimals) });
            else
                points.Add(WireNumeric.Round(ev.PointA, lengthDecimals));
        }

        var pair = new Dictionary<string, object>
        {
            ["a"] = a.Id.ToString(),
            ["b"] = b.Id.ToString(),
            ["a_name"] = a.Name,
            ["b_name"] = b.Name,
            ["points"] = points
        };

        // The overlap_segments key is present only when overlaps exist, so consumers must treat it
        // as optional.
        if (overlapSegments.Count > 0)
            pair["overlap_segments"] = overlapSegments;

        return pair;
    }

    // The bbox gate is widened by the document tolerance so near-miss pairs still reach the
    // intersector.
    private static Rhino.Geometry.BoundingBox InflatedBox(Rhino.Geometry.Curve curve, double tolerance)
    {
        // The non-accurate box may be looser than the curve, which only lets more pairs through
        // the gate, never fewer.
        var box = curve.GetBoundingBox(accurate: false);
        // Inflating each box by the tolerance lets curves up to twice that apart pass the gate,
        // e.g. 0.002 apart at tolerance 0.001.
        box.Inflate(tolerance);
        return box;
    }

    private static OpResult NotFound(Guid id) => new()
    {
        Ok = false,
        Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {id} not found" }
    };
}
