/*
 * Answers collision queries against objects in the Rhino document, found by id, and returns
 * per-pair or per-curve result dictionaries inside an OpResult. Execute picks one of three modes
 * from the "mode" argument. The pairs and cross modes pass each pair of found objects to
 * CheckPair. CheckPair rejects pairs whose bounding boxes do not overlap, turns each object into a
 * Brep, Mesh, Curve or Point through AdaptGeometry, and hands both to DispatchAdapted, which
 * chooses a type-specific check. Every check method returns a dictionary with "a", "b" and
 * "intersects" plus counts or distances. The self mode only accepts curves and counts their
 * self-intersection events.
 */
using DalnoRel.Server.Models;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Collision and intersection detection.
///
/// Three modes:
///   - "pairs": Check a specific list of object pairs for intersection.
///   - "cross": Check every object in set_a against every object in set_b. Bbox pre-filter.
///   - "self": Check each curve for self-intersection.
///
/// Intersection results returned per pair:
///   - intersects: true/false
///   - intersection_curves: curves where two breps meet (if Brep x Brep)
///   - intersection_points: points where curves meet breps (if Curve x Brep)
///
/// Uses Rhino intersection APIs:
///   - Intersection.BrepBrep
///   - Intersection.CurveCurve
///   - Intersection.CurveBrep
///   - Intersection.MeshRay
///   - Mesh.CreateFromBrep + MeshClash.Search
///
/// Geometry handling:
///   - AdaptGeometry() — one adapter per geometry type → collision-ready geometry
///   - DispatchAdapted() — combinations of Brep, Mesh, Curve and Point
///   - InstanceObject: unwrap via GeometryAnalyzer.GetInstanceGeometry()
/// </summary>
public class CollisionOp : IOp
{
    public string Name => "collision";

    /// <summary>
    /// The mode is switched on exactly as given, so matching is case-sensitive. Any unrecognized
    /// value throws ArgumentException rather than returning an OpResult with Ok = false.
    /// </summary>
    public OpResult Execute(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var mode = ArgHelper.GetString(args, "mode");

        return mode switch
        {
            "pairs" => ExecutePairs(doc, args, refs),
            "cross" => ExecuteCross(doc, args, refs),
            "self" => ExecuteSelfIntersection(doc, args, refs),
            _ => throw new ArgumentException($"Unknown collision mode: '{mode}'")
        };
    }

    // ------------------------------------------------------------------
    // Mode: pairs
    // ------------------------------------------------------------------
    private static OpResult ExecutePairs(
        RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var pairs = ArgHelper.GetPairArray(args, refs, "pairs");
        // The document's absolute tolerance is the single threshold for the whole call. It feeds
        // the intersection routines and the "within tolerance" distance tests for points.
        var tolerance = doc.ModelAbsoluteTolerance;
        var results = new List<Dictionary<string, object>>();

        // Every pair adds exactly one entry to results, including pairs with a missing object, so
        // pairs_checked equals the number of pairs supplied.
        foreach (var (idA, idB) in pairs)
        {
            var objA = doc.Objects.FindId(idA);
            var objB = doc.Objects.FindId(idB);

            if (objA == null || objB == null)
            {
                // A missing object is reported inside its own entry with intersects false and an
                // error text. The call as a whole still returns Ok = true.
                results.Add(new Dictionary<string, object>
                {
                    ["a"] = idA.ToString(),
                    ["b"] = idB.ToString(),
                    ["intersects"] = false,
                    ["error"] = "One or both objects not found"
                });
                continue;
            }

            results.Add(CheckPair(objA, objB, tolerance));
        }

        return new OpResult
        {
            Ok = true,
            Data = new Dictionary<string, object>
            {
                ["results"] = results,
                ["_meta"] = new Dictionary<string, object>
                {
                    ["pairs_checked"] = results.Count
                }
            }
        };
    }

    // ------------------------------------------------------------------
    // Mode: cross
    // ------------------------------------------------------------------
    private static OpResult ExecuteCross(
        RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var setA = ArgHelper.ResolveTargets(args, refs, "set_a");
        var setB = ArgHelper.ResolveTargets(args, refs, "set_b");
        var tolerance = doc.ModelAbsoluteTolerance;
        var results = new List<Dictionary<string, object>>();
        // Counts ordered pairs rejected by the pre-filter below. Those pairs add no entry, so
        // pairs_checked plus bbox_skipped equals the number of distinct-id pairs whose objects
        // were found.
        int skippedBbox = 0;

        // The loops form ordered pairs. An object listed in both sets is checked as (x, y) and
        // again as (y, x). For example, set_a = set_b = {p, q, r} gives 6 checks after the
        // identity skip.
        foreach (var idA in setA)
        {
            var objA = doc.Objects.FindId(idA);
            // Unlike pairs mode, an id that no longer resolves is dropped silently and leaves no
            // trace in the results.
            if (objA == null) continue;

            // Computed once per outer object and reused for every inner object.
            // GetBoundingBox(false) asks Rhino for its fast estimate rather than an accurate box.
            var bboxA = objA.Geometry.GetBoundingBox(false);

            foreach (var idB in setB)
            {
                // Keeps an object that appears in both sets from being tested against itself.
                if (idA == idB) continue;

                var objB = doc.Objects.FindId(idB);
                if (objB == null) continue;

                var bboxB = objB.Geometry.GetBoundingBox(false);

                // Bbox pre-filter
                if (bboxA.IsValid && bboxB.IsValid && !GeometryHelper.BboxOverlaps(bboxA, bboxB))
                {
                    // The skip applies only when both boxes are valid. An invalid box on either
                    // side turns the pre-filter off, and the pair goes on to the full check in
                    // CheckPair.
                    skippedBbox++;
                    continue;
                }

                results.Add(CheckPair(objA, objB, tolerance));
            }
        }

        return new OpResult
        {
            Ok = true,
            Data = new Dictionary<string, object>
            {
                ["results"] = results,
                ["_meta"] = new Dictionary<string, object>
                {
                    ["pairs_checked"] = results.Count,
                    ["bbox_skipped"] = skippedBbox
                }
            }
        };
    }

    // ------------------------------------------------------------------
    // Mode: self
    // ------------------------------------------------------------------
    private static OpResult ExecuteSelfIntersection(
        RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var targets = ArgHelper.ResolveTargets(args, refs, "targets");
        var tolerance = doc.ModelAbsoluteTolerance;
        var results = new List<Dictionary<string, object>>();

        // Produces one entry per resolved target id, so targets_checked counts missing and
        // non-curve targets as well.
        foreach (var id in targets)
        {
            var obj = doc.Objects.FindId(id);
            if (obj == null)
            {
                results.Add(new Dictionary<string, object>
                {
                    ["id"] = id.ToString(),
                    ["self_intersects"] = false,
                    ["error"] = "Object not found"
                });
                continue;
            }

            // Breps, meshes and every other non-curve geometry are reported with an error instead
            // of being tested.
            if (obj.Geometry is not Curve curve)
            {
                results.Add(new Dictionary<string, object>
                {
                    ["id"] = id.ToString(),
                    ["self_intersects"] = false,
                    ["error"] = "Not a curve"
                });
                continue;
            }

            // CurveSelf returns intersection events, and both point events and overlap events
            // count. Any event makes self_intersects true.
            var selfInt = Intersection.CurveSelf(curve, tolerance);
            results.Add(new Dictionary<string, object>
            {
                ["id"] = id.ToString(),
                ["self_intersects"] = selfInt.Count > 0,
                ["intersection_count"] = selfInt.Count
            });
        }

        return new OpResult
        {
            Ok = true,
            Data = new Dictionary<string, object>
            {
                ["results"] = results,
                ["_meta"] = new Dictionary<string, object>
                {
                    ["targets_checked"] = results.Count
                }
            }
        };
    }

    // ------------------------------------------------------------------
    // Core pair checker — adapter pattern dispatch
    // ------------------------------------------------------------------
    private static Dictionary<string, object> CheckPair(
        RhinoObject objA, RhinoObject objB, double tolerance)
    {
        // CheckPair is shared by pairs and cross modes. In cross mode its bounding-box test
        // repeats the one already passed, so it only rejects pairs in pairs mode.
        var idA = objA.Id.ToString();
        var idB = objB.Id.ToString();

        // Bbox quick reject
        var bboxA = objA.Geometry.GetBoundingBox(false);
        var bboxB = objB.Geometry.GetBoundingBox(false);

        // A quick reject returns only the two ids and intersects false, with no pair type or
        // counts.
        if (bboxA.IsValid && bboxB.IsValid && !GeometryHelper.BboxOverlaps(bboxA, bboxB))
        {
            return new Dictionary<string, object>
            {
                ["a"] = idA,
                ["b"] = idB,
                ["intersects"] = false
            };
        }

        // Both objects are adapted before either result is tested, so pair_type can name both
        // source types.
        var (geomA, typeA) = AdaptGeometry(objA);
        var (geomB, typeB) = AdaptGeometry(objB);

        if (geomA == null || geomB == null)
        {
            // When both adaptations fail, the reason names only A's type, because geomA is tested
            // first.
            return new Dictionary<string, object>
            {
                ["a"] = idA,
                ["b"] = idB,
                ["intersects"] = false,
                ["unsupported_pair"] = true,
                ["pair_type"] = $"{typeA} x {typeB}",
                ["reason"] = $"Could not adapt geometry: {(geomA == null ? typeA : typeB)} yielded no collision geometry"
            };
        }

        return DispatchAdapted(idA, geomA, idB, geomB, tolerance);
    }

    // ------------------------------------------------------------------
    // Geometry adapter — converts any Rhino geometry type to collision-ready geometry
    // ------------------------------------------------------------------
    private static (GeometryBase Geometry, string SourceType) AdaptGeometry(RhinoObject obj)
    {
        // Each returned geometry is a Brep, Mesh, Curve or Point, or null. The string keeps the
        // source kind, so a converted Extrusion is still reported as "Extrusion" even though it
        // now travels as a Brep.
        switch (obj.Geometry)
        {
            case Brep brep:
                return (brep, "Brep");

            case Extrusion ext:
                // ToBrep can return null. The pair then ends in CheckPair as an unsupported pair
                // whose reason names Extrusion.
                var extBrep = ext.ToBrep();
                return extBrep != null
                    ? (extBrep, "Extrusion")
                    : (null, "Extrusion");

            case Mesh mesh:
                return (mesh, "Mesh");

            case Curve curve:
                return (curve, "Curve");

            case SubD subd:
                // SubD is converted with default options. From here on it is handled exactly like
                // a native Brep in DispatchAdapted.
                var subdBrep = subd.ToBrep(SubDToBrepOptions.Default);
                return subdBrep != null
                    ? (subdBrep, "SubD")
                    : (null, "SubD");

            case Point point:
                return (point, "Point");

            default:
                // InstanceObject: unwrap definition geometry
                if (obj is InstanceObject instObj)
                {
                    // A brep form of the instance is preferred over a mesh form. A mesh is used
                    // only when no brep comes back.
                    var (instBrep, instMesh) = GeometryAnalyzer.GetInstanceGeometry(instObj);
                    if (instBrep != null) return (instBrep, "InstanceReference");
                    if (instMesh != null) return (instMesh, "InstanceReference");
                    return (null, "InstanceReference");
                }

                // Any other geometry class yields null, with its runtime class name as the source
                // type, so the unsupported message names it.
                return (null, obj.Geometry.GetType().Name);
        }
    }

    // ------------------------------------------------------------------
    // Cartesian dispatch over adapted geometry pairs
    // ------------------------------------------------------------------
    private static Dictionary<string, object> DispatchAdapted(
        string idA, GeometryBase geomA,
        string idB, GeometryBase geomB,
        double tolerance)
    {
        // ToBrepOrNull is a plain cast. After AdaptGeometry, Extrusion and SubD inputs are already
        // Breps, so brepA or brepB is set for them too. Each geometry fills at most one of its
        // four typed variables, and the first matching branch below decides the check.
        var brepA = ToBrepOrNull(geomA);
        var brepB = ToBrepOrNull(geomB);
        var meshA = geomA as Mesh;
        var meshB = geomB as Mesh;
        var curveA = geomA as Curve;
        var curveB = geomB as Curve;
        var ptA = geomA as Point;
        var ptB = geomB as Point;

        // --- Brep x Brep ---
        if (brepA != null && brepB != null)
            return CheckBrepBrep(idA, brepA, idB, brepB, tolerance);

        // --- Curve x Curve ---
        if (curveA != null && curveB != null)
            return CheckCurveCurve(idA, curveA, idB, curveB, tolerance);

        // --- Curve x Brep & Brep x Curve ---
        if (curveA != null && brepB != null)
            return CheckCurveBrep(idA, curveA, idB, brepB, tolerance);
        // The argument order is swapped so the curve goes first, which puts the curve's id in the
        // result's "a". Example: A = Brep id X and B = Curve id Y gives a = Y, b = X. Callers must
        // match by id, not by position. The same holds for the swapped Mesh, Point and Curve
        // branches below.
        if (brepA != null && curveB != null)
            return CheckCurveBrep(idB, curveB, idA, brepA, tolerance);

        // --- Mesh x Mesh ---
        if (meshA != null && meshB != null)
            return CheckMeshMesh(idA, meshA, idB, meshB, tolerance);

        // --- Mesh x Brep & Brep x Mesh ---
        if (brepA != null && meshB != null)
            return CheckBrepMesh(idA, brepA, idB, meshB, tolerance);
        if (meshA != null && brepB != null)
            return CheckBrepMesh(idB, brepB, idA, meshA, tolerance);

        // --- Curve x Mesh & Mesh x Curve ---
        if (curveA != null && meshB != null)
            return CheckCurveMesh(idA, curveA, idB, meshB, tolerance);
        if (meshA != null && curveB != null)
            return CheckCurveMesh(idB, curveB, idA, meshA, tolerance);

        // --- Point x Brep & Brep x Point ---
        if (ptA != null && brepB != null)
            return CheckPointBrep(idA, ptA.Location, idB, brepB, tolerance);
        if (brepA != null && ptB != null)
            return CheckPointBrep(idB, ptB.Location, idA, brepA, tolerance);

        // --- Point x Mesh & Mesh x Point ---
        if (ptA != null && meshB != null)
            return CheckPointMesh(idA, ptA.Location, idB, meshB, tolerance);
        if (meshA != null && ptB != null)
            return CheckPointMesh(idB, ptB.Location, idA, meshA, tolerance);

        // --- Point x Curve & Curve x Point ---
        if (ptA != null && curveB != null)
            return CheckPointCurve(idA, ptA.Location, idB, curveB, tolerance);
        if (curveA != null && ptB != null)
            return CheckPointCurve(idB, ptB.Location, idA, curveA, tolerance);

        // --- Point x Point ---
        if (ptA != null && ptB != null)
            return CheckPointPoint(idA, ptA.Location, idB, ptB.Location, tolerance);

        // --- No match ---
        return new Dictionary<string, object>
        {
            ["a"] = idA,
            ["b"] = idB,
            ["intersects"] = false,
            ["unsupported_pair"] = true,
            ["pair_type"] = $"{geomA.GetType().Name} x {geomB.GetType().Name}",
            ["reason"] = "No collision algorithm available for this geometry pair after adaptation"
        };
    }

    // ------------------------------------------------------------------
    // Check methods for each geometry pair type
    // ------------------------------------------------------------------
    private static Dictionary<string, object> CheckBrepBrep(
        string idA, Brep brepA, string idB, Brep brepB, double tolerance)
    {
        // A false return from BrepBrep is treated the same as no intersection, and no error is
        // reported.
        if (!Intersection.BrepBrep(brepA, brepB, tolerance,
            out var intCurves, out var intPoints))
        {
            return new Dictionary<string, object>
            {
                ["a"] = idA, ["b"] = idB, ["intersects"] = false
            };
        }

        // BrepBrep can succeed while finding nothing. Empty or null output arrays mean the breps
        // are apart.
        bool hasIntersection = (intCurves != null && intCurves.Length > 0) ||
                               (intPoints != null && intPoints.Length > 0);

        if (!hasIntersection)
        {
            return new Dictionary<string, object>
            {
                ["a"] = idA, ["b"] = idB, ["intersects"] = false
            };
        }

        var result = new Dictionary<string, object>
        {
            ["a"] = idA, ["b"] = idB, ["intersects"] = true,
            ["intersection_curves"] = intCurves?.Length ?? 0,
            ["intersection_points"] = intPoints?.Length ?? 0
        };

        // Volume of overlap
        var intResult = Brep.CreateBooleanIntersection(brepA, brepB, tolerance);
        // Overlap volume is computed only after a confirmed intersection. If the boolean yields
        // null or no pieces, or their volumes sum to zero, intersection_volume is left out while
        // intersects stays true.
        if (intResult != null && intResult.Length > 0)
        {
            double totalVol = 0;
            foreach (var brep in intResult)
            {
                var props = VolumeMassProperties.Compute(brep);
                // Each piece's volume is taken as an absolute value before summing. Pieces of
                // 1.234 and 0.5 give 1.734, which is stored rounded to two decimals as 1.73.
                if (props != null) totalVol += Math.Abs(props.Volume);
            }
            if (totalVol > 0)
                result["intersection_volume"] = Math.Round(totalVol, 2);
        }

        return result;
    }

    private static Dictionary<string, object> CheckCurveCurve(
        string idA, Curve curveA, string idB, Curve curveB, double tolerance)
    {
        // The model tolerance serves as both the intersection tolerance and the overlap tolerance.
        var hits = Intersection.CurveCurve(curveA, curveB, tolerance, tolerance);

        if (hits == null || hits.Count == 0)
        {
            return new Dictionary<string, object>
            {
                ["a"] = idA, ["b"] = idB, ["intersects"] = false
            };
        }

        // intersection_count counts every event, and overlap_count counts only the overlap events
        // among them. One crossing plus one shared stretch gives 2 and 1.
        return new Dictionary<string, object>
        {
            ["a"] = idA, ["b"] = idB, ["intersects"] = true,
            ["intersection_count"] = hits.Count,
            ["overlap_count"] = hits.Count(e => e.IsOverlap)
        };
    }

    private static Dictionary<string, object> CheckCurveBrep(
        string curveId, Curve curve, string brepId, Brep brep, double tolerance)
    {
        // overlapCurves are the curve portions lying on the brep, and pointOverlaps are the
        // isolated hit points. A true return with both empty still counts as no intersection.
        bool hit = Intersection.CurveBrep(curve, brep, tolerance,
            out var overlapCurves, out var pointOverlaps);

        bool hasIntersection = hit && ((overlapCurves != null && overlapCurves.Length > 0) ||
                                       (pointOverlaps != null && pointOverlaps.Length > 0));

        if (!hasIntersection)
        {
            return new Dictionary<string, object>
            {
                ["a"] = curveId, ["b"] = brepId, ["intersects"] = false
            };
        }

        return new Dictionary<string, object>
        {
            ["a"] = curveId, ["b"] = brepId, ["intersects"] = true,
            ["overlap_curves"] = overlapCurves?.Length ?? 0,
            ["intersection_points"] = pointOverlaps?.Length ?? 0
        };
    }

    private static Dictionary<string, object> CheckMeshMesh(
        string idA, Mesh meshA, string idB, Mesh meshB, double tolerance)
    {
        // The search is capped at one event, so clash_count is always 0 or 1. Passing tolerance as
        // the distance means meshes closer than tolerance also count as clashing.
        var clashes = MeshClash.Search(meshA, meshB, tolerance, 1);
        return new Dictionary<string, object>
        {
            ["a"] = idA, ["b"] = idB,
            ["intersects"] = clashes != null && clashes.Length > 0,
            ["clash_count"] = clashes?.Length ?? 0
        };
    }

    private static Dictionary<string, object> CheckBrepMesh(
        string brepId, Brep brep, string meshId, Mesh mesh, double tolerance)
    {
        // The brep is meshed with default meshing parameters, so the clash test runs against that
        // approximation, not the exact surface.
        var brepMeshes = Mesh.CreateFromBrep(brep, MeshingParameters.Default);
        if (brepMeshes == null || brepMeshes.Length == 0)
        {
            return new Dictionary<string, object>
            {
                ["a"] = brepId, ["b"] = meshId, ["intersects"] = false,
                ["error"] = "Could not mesh Brep for clash detection"
            };
        }

        // CreateFromBrep can return several meshes. They are appended into one mesh so a single
        // clash search covers the whole brep.
        var tempMesh = new Mesh();
        foreach (var m in brepMeshes)
            tempMesh.Append(m);

        var clashes = MeshClash.Search(tempMesh, mesh, tolerance, 1);
        return new Dictionary<string, object>
        {
            ["a"] = brepId, ["b"] = meshId,
            ["intersects"] = clashes != null && clashes.Length > 0,
            ["clash_count"] = clashes?.Length ?? 0
        };
    }

    private static Dictionary<string, object> CheckCurveMesh(
        string curveId, Curve curve, string meshId, Mesh mesh, double tolerance)
    {
        // The model tolerance is passed as both the chord tolerance and the angle tolerance, with
        // no minimum or maximum segment length. The resulting polyline curve is converted to a
        // plain Polyline.
        var polyline = curve.ToPolyline(tolerance, tolerance, 0, 0)?.ToPolyline();
        // A polyline with fewer than two vertices has no segment to cast, so the pair is reported
        // as non-intersecting with an error.
        if (polyline == null || polyline.Count < 2)
        {
            return new Dictionary<string, object>
            {
                ["a"] = curveId, ["b"] = meshId, ["intersects"] = false,
                ["error"] = "Could not polyline-approximate curve"
            };
        }

        int hitCount = 0;
        // A polyline with n vertices gives n − 1 segments. Each segment becomes a ray from its
        // start point along the unscaled segment vector.
        for (int i = 0; i < polyline.Count - 1; i++)
        {
            var origin = polyline[i];
            var direction = polyline[i + 1] - polyline[i];
            var ray = new Ray3d(origin, direction);
            double paramT = Intersection.MeshRay(mesh, ray);
            // MeshRay returns a negative value on a miss, which fails this test. Only one
            // parameter comes back per ray, so hit_segments counts segments that hit the mesh, not
            // the total number of crossings.
            if (paramT >= 0 && paramT <= 1.0)
                hitCount++;
        }

        return new Dictionary<string, object>
        {
            ["a"] = curveId, ["b"] = meshId,
            ["intersects"] = hitCount > 0, ["hit_segments"] = hitCount
        };
    }

    private static Dictionary<string, object> CheckPointBrep(
        string pointId, Point3d point, string brepId, Brep brep, double tolerance)
    {
        // With strictlyIn false, a point lying on the boundary counts as inside. The result then
        // carries containment and no distance.
        bool inside = brep.IsPointInside(point, tolerance, strictlyIn: false);

        if (inside)
        {
            return new Dictionary<string, object>
            {
                ["a"] = pointId, ["b"] = brepId, ["intersects"] = true,
                ["containment"] = true
            };
        }

        // Any point not reported inside falls back to a distance test, so a point within tolerance
        // of the surface still intersects. Distance is rounded to six decimals.
        var closest = brep.ClosestPoint(point);
        double dist = point.DistanceTo(closest);

        return new Dictionary<string, object>
        {
            ["a"] = pointId, ["b"] = brepId,
            ["intersects"] = dist <= tolerance,
            ["distance"] = Math.Round(dist, 6)
        };
    }

    private static Dictionary<string, object> CheckPointMesh(
        string pointId, Point3d point, string meshId, Mesh mesh, double tolerance)
    {
        // Follows the same inside-then-distance order as CheckPointBrep, using the mesh's own
        // inside test and closest point.
        bool inside = mesh.IsPointInside(point, tolerance, strictlyIn: false);

        if (inside)
        {
            return new Dictionary<string, object>
            {
                ["a"] = pointId, ["b"] = meshId, ["intersects"] = true,
                ["containment"] = true
            };
        }

        var closest = mesh.ClosestPoint(point);
        double dist = point.DistanceTo(closest);

        return new Dictionary<string, object>
        {
            ["a"] = pointId, ["b"] = meshId,
            ["intersects"] = dist <= tolerance,
            ["distance"] = Math.Round(dist, 6)
        };
    }

    private static Dictionary<string, object> CheckPointCurve(
        string pointId, Point3d point, string curveId, Curve curve, double tolerance)
    {
        // The boolean return of ClosestPoint is not checked, and the parameter t it writes is
        // evaluated directly.
        curve.ClosestPoint(point, out double t);
        var closest = curve.PointAt(t);
        var dist = point.DistanceTo(closest);

        return new Dictionary<string, object>
        {
            ["a"] = pointId, ["b"] = curveId,
            ["intersects"] = dist <= tolerance,
            ["distance"] = Math.Round(dist, 6)
        };
    }

    private static Dictionary<string, object> CheckPointPoint(
        string idA, Point3d ptA, string idB, Point3d ptB, double tolerance)
    {
        // Example: points 0.0005 apart with tolerance 0.001 give intersects true and distance
        // 0.0005.
        var dist = ptA.DistanceTo(ptB);
        return new Dictionary<string, object>
        {
            ["a"] = idA, ["b"] = idB,
            ["intersects"] = dist <= tolerance,
            ["distance"] = Math.Round(dist, 6)
        };
    }

    /// <summary>Return the geometry as a Brep, or null if it is not one.</summary>
    private static Brep? ToBrepOrNull(GeometryBase geometry)
    {
        // A Mesh, Curve or Point gives null, which tells DispatchAdapted to try the non-Brep
        // branches.
        return geometry as Brep;
    }
}
