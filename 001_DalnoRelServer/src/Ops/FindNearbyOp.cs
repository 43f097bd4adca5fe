/*
 * Lists visible, undeleted document objects that lie within a radius of either a set of target
 * objects or a single point, and returns them sorted by distance. Execute dispatches on the "type"
 * argument. Both search paths gather candidates through the shared filter chain in GetCandidates
 * and score each one with FindClosestPointOnGeometry. They then sort by distance in ascending
 * order and pass the list to BuildResults, which caps the output at max_count. Each response
 * carries a _meta block with the match total, a truncation flag, the filters that were applied,
 * and per-type counts taken from every match, not only the returned ones.
 */
using System.Text.RegularExpressions;
using DalnoRel.Server.Models;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Collections;

namespace DalnoRel.Server.Ops;

public class FindNearbyOp : IOp
{
    public string Name => "find_nearby";

    public OpResult Execute(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var findType = ArgHelper.GetString(args, "type");
        // Type strings are matched case-sensitively; any other value throws an ArgumentException
        // instead of returning an error result.
        return findType switch
        {
            "by_target" => ByTargets(doc, args, refs),
            "by_point" => ByPoint(doc, args, refs),
            _ => throw new ArgumentException($"Unknown find_nearby type: '{findType}'"),
        };
    }

    // --- By Targets ---

    private static OpResult ByTargets(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var targetIds = ArgHelper.ResolveTargets(args, refs, "targets");
        // An empty target list is rejected before any search work is done.
        if (targetIds.Count == 0)
            throw new ArgumentException("'targets' must reference at least one object");

        var radius = ArgHelper.GetDouble(args, "radius");

        // Optional filters
        var objectType = ArgHelper.GetOptionalString(args, "object_type");
        var layerFilter = ArgHelper.GetOptionalString(args, "layer");
        var nameRegex = BuildRegex(args, "name_regex");
        var layerRegex = BuildRegex(args, "layer_regex");
        // max_count defaults to 20 when the argument is absent.
        var maxCount = ArgHelper.GetOptionalInt(args, "max_count", 20);

        // Every target is excluded from the candidates, so no target is ever reported as near
        // itself or near another target.
        var excludeIds = new HashSet<Guid>(targetIds);
        // Keyed by candidate id, so an object that is close to several targets appears once, with
        // its smallest distance.
        var seenResults = new Dictionary<Guid, (RhinoObject obj, double distance)>();

        // Collect target names
        var originNames = new List<string>();
        foreach (var targetId in targetIds)
        {
            var target = doc.Objects.FindId(targetId);
            // A missing target aborts the whole operation with NOT_FOUND and discards any matches
            // already collected for earlier targets.
            if (target == null)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo
                    {
                        Code = "NOT_FOUND",
                        Message = $"Object {targetId} not found",
                    },
                };
            // Unnamed targets add an empty string, which keeps origin_names in the same order as
            // the resolved targets.
            originNames.Add(target.Attributes.Name ?? "");

            // Candidates are gathered again for each target. Guid.Empty excludes nothing here; the
            // Where clause below removes the targets instead.
            var candidates = GetCandidates(
                    doc,
                    Guid.Empty,
                    objectType,
                    layerFilter,
                    nameRegex,
                    layerRegex
                )
                .Where(c => !excludeIds.Contains(c.Id))
                .ToList();

            foreach (var candidate in candidates)
            {
                // This is an approximate geometry-to-geometry distance from the alternating
                // refinement in ComputeClosestDistance.
                var closestDist = ComputeClosestDistance(target.Geometry, candidate.Geometry);
                // The radius is inclusive: a candidate exactly at the radius is kept.
                if (closestDist > radius)
                    continue;

                // A candidate at 3.0 from the first target and 1.5 from the second ends up stored
                // with 1.5; a later larger distance never replaces a smaller one.
                if (!seenResults.TryGetValue(candidate.Id, out var existing))
                    seenResults[candidate.Id] = (candidate, closestDist);
                else if (closestDist < existing.distance)
                    seenResults[candidate.Id] = (candidate, closestDist);
            }
        }

        // Sort by distance
        var sorted = seenResults.Values.OrderBy(x => x.distance).ToList();
        // The total is taken before capping, so truncated becomes true whenever max_count drops
        // matches.
        var totalMatching = sorted.Count;
        var results = BuildResults(
            doc,
            sorted.Select(x => (x.obj, x.distance)).ToList(),
            maxCount
        );

        return new OpResult
        {
            Ok = true,
            Data = new Dictionary<string, object>
            {
                ["origin_names"] = originNames,
                ["radius"] = radius,
                ["objects"] = results,
                ["_meta"] = new Dictionary<string, object>
                {
                    ["target_count"] = targetIds.Count,
                    ["total_matching"] = totalMatching,
                    ["returned"] = results.Count,
                    ["truncated"] = totalMatching > results.Count,
                    ["filter_applied"] = BuildFilterApplied(
                        objectType,
                        layerFilter,
                        nameRegex,
                        layerRegex
                    ),
                    ["type_counts"] = CountTypes(sorted.Select(x => (x.obj, x.distance)).ToList()),
                },
            },
        };
    }

    // --- By Point ---

    private static OpResult ByPoint(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var point = ArgHelper.GetPoint3d(args, "point");
        var radius = ArgHelper.GetDouble(args, "radius");

        var objectType = ArgHelper.GetOptionalString(args, "object_type");
        var layerFilter = ArgHelper.GetOptionalString(args, "layer");
        var nameRegex = BuildRegex(args, "name_regex");
        var layerRegex = BuildRegex(args, "layer_regex");
        var maxCount = ArgHelper.GetOptionalInt(args, "max_count", 20);

        var (results, totalMatching, typeCounts) = FindNearPoint(
            doc,
            point,
            radius,
            objectType,
            layerFilter,
            nameRegex,
            layerRegex,
            maxCount
        );

        // The point is rounded to two decimals for output only; the search used the unrounded
        // coordinates.
        return new OpResult
        {
            Ok = true,
            Data = new Dictionary<string, object>
            {
                ["origin_point"] = new[]
                {
                    Math.Round(point.X, 2),
                    Math.Round(point.Y, 2),
                    Math.Round(point.Z, 2),
                },
                ["radius"] = radius,
                ["objects"] = results,
                ["_meta"] = new Dictionary<string, object>
                {
                    ["total_matching"] = totalMatching,
                    ["returned"] = results.Count,
                    ["truncated"] = totalMatching > results.Count,
                    ["filter_applied"] = BuildFilterApplied(
                        objectType,
                        layerFilter,
                        nameRegex,
                        layerRegex
                    ),
                    ["type_counts"] = typeCounts,
                },
            },
        };
    }

    // --- Core search: find objects near a point ---

    private static (
        List<Dictionary<string, object>> results,
        int totalMatching,
        Dictionary<string, int> typeCounts
    ) FindNearPoint(
        RhinoDoc doc,
        Point3d point,
        double radius,
        string? objectType,
        string? layerFilter,
        Regex? nameRegex,
        Regex? layerRegex,
        int maxCount
    )
    {
        // Gather candidates
        var candidates = GetCandidates(
            doc,
            Guid.Empty,
            objectType,
            layerFilter,
            nameRegex,
            layerRegex
        );

        // Compute distances and filter
        var scored = new List<(RhinoObject obj, double distance)>();
        foreach (var candidate in candidates)
        {
            // The distance is measured from the query point to the nearest point that the helper
            // finds on the candidate.
            var closestOnCandidate = FindClosestPointOnGeometry(candidate.Geometry, point);
            var dist = point.DistanceTo(closestOnCandidate);

            if (dist <= radius)
                scored.Add((candidate, dist));
        }

        // Sort by distance, take top N
        scored.Sort((a, b) => a.distance.CompareTo(b.distance));

        var totalMatching = scored.Count;
        var results = BuildResults(doc, scored, maxCount);

        // Type counts use the full scored list rather than the capped results.
        return (results, totalMatching, CountTypes(scored));
    }

    // --- Candidate gathering (reuses QueryOp pattern) ---

    private static List<RhinoObject> GetCandidates(
        RhinoDoc doc,
        Guid excludeId,
        string? objectType,
        string? layerFilter,
        Regex? nameRegex,
        Regex? layerRegex
    )
    {
        // Hidden and deleted objects never become candidates.
        var candidates = doc
            .Objects.Where(o => !o.IsDeleted && o.Visible && o.Id != excludeId)
            .ToList();

        // The filters narrow the list in turn: object type, layer prefix, layer regex, then name
        // regex. Each one is skipped when it is not set.
        if (!string.IsNullOrEmpty(objectType))
            candidates = candidates
                .Where(o => QueryOp.MatchesObjectType(o, objectType))
                .ToList();

        if (!string.IsNullOrEmpty(layerFilter))
        {
            // This is a case-insensitive prefix test on the full layer path, so "Walls" matches
            // "Walls", "Walls::Interior" and also "Walls2".
            candidates = candidates
                .Where(o =>
                    doc.Layers[o.Attributes.LayerIndex]
                        .FullPath.StartsWith(layerFilter, StringComparison.OrdinalIgnoreCase)
                )
                .ToList();
        }

        if (layerRegex is not null)
        {
            candidates = candidates
                .Where(o => layerRegex.IsMatch(doc.Layers[o.Attributes.LayerIndex].FullPath))
                .ToList();
        }

        if (nameRegex is not null)
        {
            // Unnamed objects are tested as the empty string, so a pattern like "^$" selects only
            // unnamed objects.
            candidates = candidates
                .Where(o => nameRegex.IsMatch(o.Attributes.Name ?? ""))
                .ToList();
        }

        return candidates;
    }

    // --- Geometry distance and closest point helpers ---

    private static double ComputeClosestDistance(GeometryBase geomA, GeometryBase geomB)
    {
        // Alternating closest-point refinement for arbitrary geometry types
        var a = FindClosestPointOnGeometry(geomB, geomA.GetBoundingBox(false).Center);
        // The search starts from A's bounding-box center, projects it onto B, then projects back
        // onto A. After four more rounds, ten closest-point queries have run in total. The pair it
        // settles on depends on that starting center.
        var b = FindClosestPointOnGeometry(geomA, a);

        // Iterate a few times to converge
        for (int iter = 0; iter < 4; iter++)
        {
            a = FindClosestPointOnGeometry(geomB, b);
            b = FindClosestPointOnGeometry(geomA, a);
        }

        // The result is the gap between the final pair, not a guaranteed global minimum over both
        // geometries.
        return b.DistanceTo(a);
    }

    /// <summary>
    /// Finds the closest point on a geometry object to a given point.
    /// For surfaces (Brep, Extrusion), uses Brep.ClosestPoint.
    /// For curves, uses Curve.ClosestPoint. For meshes, uses Mesh.ClosestPoint.
    /// For others, uses bounding-box center.
    /// </summary>
    private static Point3d FindClosestPointOnGeometry(GeometryBase geometry, Point3d point)
    {
        // Convert extrusions to Brep first — ClosestPoint(out argument) is not available on GeometryBase
        var brep = ToBrepOrNull(geometry);
        // Breps and extrusions are checked first; extrusions go through ToBrepOrNull.
        if (brep is not null)
            return brep.ClosestPoint(point);

        if (geometry is Curve curve)
        {
            // The returned parameter t is evaluated with PointAt to turn it into a 3D point.
            curve.ClosestPoint(point, out var t);
            return curve.PointAt(t);
        }

        // Meshes use their own closest-point query. Any other geometry type falls to the
        // bounding-box center below, so its distance does not depend on where the query point lies
        // relative to the shape.
        if (geometry is Mesh mesh)
            return mesh.ClosestPoint(point);

        // Fallback: bounding-box center
        return geometry.GetBoundingBox(accurate: true).Center;
    }

    // --- Result building (reuses QueryOp.BuildResults pattern) ---

    private static List<Dictionary<string, object>> BuildResults(
        RhinoDoc doc,
        List<(RhinoObject obj, double distance)> scored,
        int maxCount
    )
    {
        // The group lookup is built once per call and shared by every entry.
        var groupLookup = QueryOp.BuildGroupLookup(doc);
        // This cache is shared across all entries of one BuildResults call and handed to
        // AttachBlockInstanceFields.
        var blockCache = new Dictionary<int, object>();
        var results = new List<Dictionary<string, object>>();
        // When maxCount is zero or negative, cap is not positive, the loop does not run, and an
        // empty list is returned.
        var cap = Math.Min(maxCount, scored.Count);

        for (int i = 0; i < cap; i++)
        {
            var (obj, dist) = scored[i];
            // This uses the fast, non-accurate bounding box, which may be looser than the true
            // extent.
            var bbox = obj.Geometry.GetBoundingBox(false);
            var entry = new Dictionary<string, object>
            {
                ["id"] = obj.Id.ToString(),
                ["name"] = obj.Attributes.Name ?? "",
                ["layer"] = doc.Layers[obj.Attributes.LayerIndex].FullPath,
                ["type"] = obj.ObjectType.ToString(),
                ["distance"] = Math.Round(dist, 2),
                ["bounding_box"] = QueryOp.FormatBbox(bbox),
            };

            // The groups key is added only when the object belongs to at least one group.
            if (groupLookup.TryGetValue(obj.Id, out var groups) && groups.Count > 0)
                entry["groups"] = groups;

            var userStrings = obj.Attributes.GetUserStrings();
            // Only a flag is reported; the user strings themselves are not included in the result.
            entry["has_user_data"] = userStrings is not null && userStrings.Count > 0;

            // The geometry key is omitted when the analyzer returns no descriptor.
            var geoDesc = GeometryAnalyzer.CompactDescriptor(obj);
            if (geoDesc is not null)
                entry["geometry"] = geoDesc;

            // Block instance fields, with detail
            ResultHelper.AttachBlockInstanceFields(entry, obj, compact: false, DisplayDecimals.LengthFor(doc.ModelAbsoluteTolerance), blockCache);

            results.Add(entry);
        }

        return results;
    }

    // --- Helpers ---

    private static Brep? ToBrepOrNull(GeometryBase geometry) =>
        geometry switch
        {
            Brep b => b,
            Extrusion e => e.ToBrep(),
            _ => null,
        };

    /// <summary>
    /// A missing or empty pattern yields null, which every caller treats as no filter. Matching is
    /// case-insensitive and non-backtracking, which keeps match time linear in the input.
    /// Constructs that this engine rejects, such as backreferences or lookarounds, fail at
    /// construction time.
    /// </summary>
    private static Regex? BuildRegex(Dictionary<string, object> args, string key)
    {
        var pattern = ArgHelper.GetOptionalString(args, key);
        if (string.IsNullOrEmpty(pattern))
            return null;

        try
        {
            return new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.NonBacktracking);
        }
        catch (Exception ex)
        {
            // Construction errors are rethrown as ArgumentException with the original message in
            // the text; the original exception is not attached as an inner exception.
            throw new ArgumentException($"Invalid regex for '{key}': {ex.Message}");
        }
    }

    private static Dictionary<string, object> BuildFilterApplied(
        string? objectType,
        string? layerFilter,
        Regex? nameRegex,
        Regex? layerRegex
    )
    {
        // Only filters that were actually set appear, so an unfiltered search reports an empty
        // dictionary.
        var filter = new Dictionary<string, object>();
        if (!string.IsNullOrEmpty(objectType))
            filter["object_type"] = objectType;
        if (!string.IsNullOrEmpty(layerFilter))
            filter["layer"] = layerFilter;
        if (nameRegex is not null)
            filter["name_regex"] = nameRegex.ToString();
        if (layerRegex is not null)
            filter["layer_regex"] = layerRegex.ToString();
        return filter;
    }

    private static Dictionary<string, int> CountTypes(
        List<(RhinoObject obj, double distance)> scored
    )
    {
        var counts = new Dictionary<string, int>();
        foreach (var (obj, _) in scored)
        {
            var typeName = obj.ObjectType.ToString();
            // Counts are keyed by the ObjectType enum name; for example, three curves and one brep
            // give Curve=3 and Brep=1.
            counts[typeName] = counts.GetValueOrDefault(typeName, 0) + 1;
        }
        return counts;
    }
}
