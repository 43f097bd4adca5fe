/*
 * Builds one transform from the "type" argument and applies it to every target object, so geometry
 * set relative to a source frame ends up relative to a destination frame. Execute picks a builder,
 * then resolves the targets and transforms each one in turn. Each target is replaced by a new
 * object, and the RefStore is told the new id so later references follow it. The two-point builder
 * translates and may also scale. The other builders map one plane onto another with PlaneToPlane,
 * and the curve and surface variants use the world XY plane as the source.
 */
using System.Text.Json;
using DalnoRel.Server.Models;
using Rhino;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Transforms one or more objects so a source frame (origin + optional x/y/z axes)
/// maps onto a destination frame. The two-point variant translates (and optionally scales);
/// the other variants use Transform.PlaneToPlane.
/// </summary>
public class OrientOp : IOp
{
    public string Name => "orient";

    public OpResult Execute(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var type = ArgHelper.GetString(args, "type");

        // The transform is built before the targets are resolved, so an unknown type or a bad
        // argument throws before any object is touched.
        var xform = type switch
        {
            "two_point"      => BuildTwoPoint(args),
            "three_point"    => BuildThreePoint(args),
            "on_curve"       => BuildOnCurve(doc, args, refs),
            "on_surface"     => BuildOnSurface(doc, args, refs),
            "remap_cplane"   => BuildRemapCplane(args),
            _ => throw new ArgumentException($"Unknown orient type: '{type}'"),
        };

        var targetIds = ArgHelper.ResolveTarget(args, refs);
        var modifiedIds = new List<string>();

        foreach (var objId in targetIds)
        {
            var rhinoObj = doc.Objects.FindId(objId);
            if (rhinoObj is null)
                return new OpResult { Ok = false, Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {objId} not found" } };

            // Passing true deletes the original, so the object gets a new id, and Guid.Empty
            // signals failure. Objects transformed before a failing one stay transformed, because
            // the loop returns at once.
            var newId = doc.Objects.Transform(objId, xform, true);
            if (newId == Guid.Empty)
                return new OpResult { Ok = false, Error = new ErrorInfo { Code = "TRANSFORM_FAILED", Message = $"Orient failed on object {objId}" } };
            // Keeps stored references pointing at the replacement object rather than the deleted
            // one.
            refs.ReplaceId(objId, newId);
            modifiedIds.Add(newId.ToString());
        }

        return new OpResult { Ok = true, ModifiedIds = modifiedIds };
    }

    private static Transform BuildTwoPoint(Dictionary<string, object> args)
    {
        var from = ArgHelper.GetPoint3d(args, "from_pt");
        var to = ArgHelper.GetPoint3d(args, "to_pt");

        bool scale = ArgHelper.GetOptionalBool(args, "scale", false);
        if (!scale)
        {
            return Transform.Translation(to - from);
        }

        // With scale: translate, then uniform-scale about the destination point
        var translation = Transform.Translation(to - from);
        // The scale factor is the ratio of the two points' distances from the world origin. For
        // example, going from (1,0,0) to (3,0,0) translates by (2,0,0) and then scales by 3/1 = 3
        // about (3,0,0).
        double distSource = from.DistanceTo(Point3d.Origin);
        double distDest = to.DistanceTo(Point3d.Origin);
        // A source at the origin would divide by zero, so only the translation is returned.
        if (distSource < 1e-10)
            return translation;

        double scaleFactor = distDest / distSource;
        var scaleXform = Transform.Scale(to, scaleFactor);
        // The right-hand transform applies first, so the object is moved before it is scaled about
        // the destination.
        return scaleXform * translation;
    }

    private static Transform BuildThreePoint(Dictionary<string, object> args)
    {
        var fromPts = ArgHelper.GetPointArray(args, "from_pts");
        var toPts = ArgHelper.GetPointArray(args, "to_pts");

        if (fromPts.Count != 3 || toPts.Count != 3)
            throw new ArgumentException("three_point requires exactly 3 source and 3 destination points");

        // The first point becomes the origin and the x axis aims at the second point. The y axis
        // is made perpendicular within the plane through the third point, so the three points fix
        // a whole frame.
        var srcPlane = new Plane(fromPts[0], fromPts[1] - fromPts[0], fromPts[2] - fromPts[0]);
        var dstPlane = new Plane(toPts[0], toPts[1] - toPts[0], toPts[2] - toPts[0]);
        if (!srcPlane.IsValid || !dstPlane.IsValid)
            throw new ArgumentException("three_point source and destination points must not be collinear");

        return Transform.PlaneToPlane(srcPlane, dstPlane);
    }

    private static Transform BuildOnCurve(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var crv = GeometryHelper.ResolveCurve(doc, args, refs, "curve");
        var param = ArgHelper.GetDouble(args, "parameter");

        var domain = crv.Domain;
        // The parameter is normalized: 0 and 1 map to the ends of the domain. With a domain of [2,
        // 6], a value of 0.5 gives t = 4, and values outside 0..1 extend linearly past the ends.
        double t = domain.ParameterAt(param);

        if (!crv.FrameAt(t, out var dstPlane))
            throw new ArgumentException($"Could not evaluate curve frame at parameter {param}");

        // Mapping world XY onto the curve frame carries anything modeled at the world origin to
        // the curve point, with world x following the frame's x axis.
        return Transform.PlaneToPlane(Plane.WorldXY, dstPlane);
    }

    private static Transform BuildOnSurface(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var srf = GeometryHelper.ResolveSurface(doc, args, refs, "surface");
        double u = ArgHelper.GetDouble(args, "u");
        double v = ArgHelper.GetDouble(args, "v");

        var uDom = srf.Domain(0);
        var vDom = srf.Domain(1);
        // As in the curve variant, u and v are normalized 0..1 positions within each direction's
        // domain.
        double uParam = uDom.ParameterAt(u);
        double vParam = vDom.ParameterAt(v);

        if (!srf.FrameAt(uParam, vParam, out var dstPlane))
            throw new ArgumentException($"Could not evaluate surface frame at ({u}, {v})");

        return Transform.PlaneToPlane(Plane.WorldXY, dstPlane);
    }

    private static Transform BuildRemapCplane(Dictionary<string, object> args)
    {
        var srcPlane = ParsePlaneSpec(args, "source_plane");
        var dstPlane = ParsePlaneSpec(args, "dest_plane");
        return Transform.PlaneToPlane(srcPlane, dstPlane);
    }

    /// <summary>
    /// Parses a plane spec serialized as a JSON object:
    ///   { "origin": [x,y,z], "x_axis": [x,y,z], "y_axis": [x,y,z] }
    /// </summary>
    private static Plane ParsePlaneSpec(Dictionary<string, object> args, string key)
    {
        if (!args.TryGetValue(key, out var val))
            throw new ArgumentException($"Missing required arg '{key}'");

        if (val is not JsonElement planeJson || planeJson.ValueKind != JsonValueKind.Object)
            throw new ArgumentException($"Arg '{key}' must be a plane object");

        // Copying the properties into a plain dictionary lets the shared ArgHelper readers parse
        // the nested origin and axes.
        var dict = new Dictionary<string, object>();
        foreach (var prop in planeJson.EnumerateObject())
            dict[prop.Name] = prop.Value;

        var origin = ArgHelper.GetPoint3d(dict, "origin");
        var x = ArgHelper.GetVector3d(dict, "x_axis");
        var y = ArgHelper.GetVector3d(dict, "y_axis");

        var plane = new Plane(origin, x, y);
        if (!plane.IsValid)
            throw new ArgumentException($"Arg '{key}' axes must be non-zero and not parallel");
        return plane;
    }
}
