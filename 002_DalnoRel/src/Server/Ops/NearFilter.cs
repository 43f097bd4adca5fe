/*
 * Turns a 'near' JSON argument into a proximity filter and applies it to candidate objects. Parse
 * checks the radius, then picks an anchor form: a three-number array becomes a fixed point, and
 * anything else is resolved as target objects in the document. Apply measures each candidate
 * against that anchor, keeps those within the radius and returns them nearest first. Describe
 * echoes the filter back. A filter whose anchor id was not found is still returned, carrying that
 * id in MissingAnchorId.
 */
using System.Text.Json;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace DalnoRel.Server.Ops;

internal sealed class NearFilter
{
    private readonly List<RhinoObject> _anchorObjects;
    private readonly Point3d? _anchorPoint;

    private NearFilter(List<RhinoObject> anchorObjects, Point3d? anchorPoint, double radius, Guid? missingAnchorId)
    {
        _anchorObjects = anchorObjects;
        _anchorPoint = anchorPoint;
        Radius = radius;
        MissingAnchorId = missingAnchorId;
        AnchorIds = anchorObjects.Select(o => o.Id).ToList();
    }

    public double Radius { get; }
    public Guid? MissingAnchorId { get; }
    public IReadOnlyCollection<Guid> AnchorIds { get; }

    /// <summary>
    /// Returns null for an absent or JSON-null argument, so no filter applies; every other
    /// malformed shape throws ArgumentException. The radius is checked before the anchor, so input
    /// lacking both reports the radius error.
    /// </summary>
    public static NearFilter? Parse(RhinoDoc doc, RefStore refs, object? raw)
    {
        if (raw == null) return null;
        if (raw is JsonElement nullElement && nullElement.ValueKind == JsonValueKind.Null) return null;

        if (raw is not JsonElement rawJsonObject
            || rawJsonObject.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("Arg 'near' must be an object with 'anchor' and 'radius'");

        var root = rawJsonObject;

        if (!root.TryGetProperty("radius", out var radiusEl)
            || radiusEl.ValueKind != JsonValueKind.Number)
            throw new ArgumentException("Arg 'near.radius' must be a number");

        var radius = radiusEl.GetDouble();
        if (radius <= 0)
            throw new ArgumentException("Arg 'near.radius' must be positive");

        if (!root.TryGetProperty("anchor", out var anchorEl))
            throw new ArgumentException("Arg 'near.anchor' is required");

        return anchorEl.ValueKind == JsonValueKind.Array
            ? ParsePointAnchor(anchorEl, radius)
            : ParseTargetAnchor(doc, refs, anchorEl, radius);
    }

    private static NearFilter ParsePointAnchor(JsonElement anchor, double radius)
    {
        // GetDouble throws on a non-number element before the count check is reached; [1,2,3]
        // becomes Point3d(1,2,3).
        var xs = anchor.EnumerateArray().Select(v => v.GetDouble()).ToList();
        if (xs.Count != 3) throw new ArgumentException("Arg 'near.anchor' must be a [x,y,z] point or a target object");
        return new NearFilter(new List<RhinoObject>(), new Point3d(xs[0], xs[1], xs[2]), radius, null);
    }

    private static NearFilter ParseTargetAnchor(RhinoDoc doc, RefStore refs, JsonElement anchor, double radius)
    {
        // Wraps the anchor under the key 'anchor' so the shared target resolver can read it like a
        // top-level argument.
        var sub = new Dictionary<string, object?> { ["anchor"] = anchor };
        var anchorIds = ArgHelper.ResolveTargetFromKey(sub, refs, "anchor");
        var objects = new List<RhinoObject>();
        foreach (var id in anchorIds)
        {
            var obj = doc.Objects.FindId(id);
            // Stops at the first id not found and returns it as MissingAnchorId, holding only the
            // objects found before it.
            if (obj == null) return new NearFilter(objects, null, radius, id);
            objects.Add(obj);
        }

        if (objects.Count == 0) throw new ArgumentException("Arg 'near.anchor' must reference at least one object");
        return new NearFilter(objects, null, radius, null);
    }

    public List<(RhinoObject Object, double Distance)> Apply(
        IEnumerable<RhinoObject> candidates,
        RhinoDoc doc,
        int lengthDecimals,
        double tol)
    {
        var anchorIds = new HashSet<Guid>(_anchorObjects.Select(o => o.Id));
        var list = new List<(RhinoObject, double)>();

        foreach (var obj in candidates)
        {
            // Skipping anchors keeps an anchor object from matching itself at distance zero.
            if (anchorIds.Contains(obj.Id))
                continue;

            var d = DistanceTo(obj, doc);
            // The radius test uses the unrounded distance; rounding affects only the reported
            // value.
            if (d <= Radius)
                list.Add((obj, WireNumeric.RoundExtent(d, lengthDecimals, tol)));
        }

        // Sorts nearest first by rounded distance; List.Sort is unstable, so tied entries may come
        // out in any order.
        list.Sort((a, b) => a.Item2.CompareTo(b.Item2));
        return list;
    }

    private double DistanceTo(RhinoObject candidate, RhinoDoc doc)
    {
        if (_anchorPoint is { } point)
        {
            var closest = ClosestPointHelper.ClosestPointOn(candidate.Geometry, point, doc, out var ok);
            return point.DistanceTo(closest);
        }

        // With no anchor objects, min stays double.MaxValue and the candidate never passes the
        // radius test.
        var min = double.MaxValue;
        foreach (var anchor in _anchorObjects)
        {
            var d = ClosestPointHelper.Distance(anchor.Geometry, candidate.Geometry, doc);
            if (d < min) min = d;
        }

        return min;
    }

    public Dictionary<string, object?> Describe(int lengthDecimals)
    {
        var d = new Dictionary<string, object?>
        {
            ["radius"] = Radius,
        };
        if (_anchorPoint is { } point)
        {
            d["anchor_point"] = WireNumeric.Round(point, lengthDecimals);
        }
        else
        {
            d["anchor_ids"] = _anchorObjects.Select(o => o.Id.ToString()).ToList();
        }

        return d;
    }
}
