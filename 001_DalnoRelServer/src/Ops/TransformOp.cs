/*
 * Implements the "transform" operation. It resolves target ids from the arguments and the
 * RefStore, then builds one Rhino Transform from the "type" argument using one of five builders.
 * It applies that transform to each object in turn, replacing the original, and records each
 * replacement id in the RefStore. The new ids are returned as strings. Processing stops at the
 * first missing or failed object, so objects earlier in the list stay transformed.
 */
using DalnoRel.Server.Models;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

public class TransformOp : IOp
{
    public string Name => "transform";

    public OpResult Execute(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var ids = ArgHelper.ResolveTarget(args, refs);
        var transformType = ArgHelper.GetString(args, "type");
        // An unknown type, or an exception from a builder, throws here before any object is
        // touched, so bad arguments never cause a partial change.
        var xform = transformType switch
        {
            "translate" => BuildTranslate(args),
            "rotate"    => BuildRotate(args),
            "scale"     => BuildScale(args),
            "mirror"    => BuildMirror(args),
            "shear"     => BuildShear(args),
            _ => throw new ArgumentException($"Unknown transform type: '{transformType}'")
        };

        // Snapshot ids before mutating — doc.Objects.Transform returns a new
        // Guid per object, after which the old id no longer resolves.
        var idsList = new List<Guid>(ids);
        var modifiedIds = new List<string>();

        foreach (var id in idsList)
        {
            var rhinoObj = doc.Objects.FindId(id);
            // A missing id aborts with NOT_FOUND, but objects earlier in the list have already
            // been replaced and their refs updated.
            if (rhinoObj == null)
                return new OpResult { Ok = false, Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {id} not found" } };

            var newId = doc.Objects.Transform(id, xform, deleteOriginal: true);
            // An empty Guid is the failure signal; the op reports TRANSFORM_FAILED for that object
            // and skips the rest.
            if (newId == Guid.Empty)
                return new OpResult { Ok = false, Error = new ErrorInfo { Code = "TRANSFORM_FAILED", Message = $"Failed to transform object {id}" } };

            // Refs are updated per object rather than after the loop, so an early return still
            // leaves refs matching the objects already replaced.
            refs.ReplaceId(id, newId);
            modifiedIds.Add(newId.ToString());
        }

        return new OpResult { Ok = true, ModifiedIds = modifiedIds };
    }

    private static Transform BuildTranslate(Dictionary<string, object?> args)
    {
        var delta = ArgHelper.GetVector3d(args, "delta");
        return Transform.Translation(delta);
    }

    private static Transform BuildRotate(Dictionary<string, object?> args)
    {
        var center = ArgHelper.GetPoint3d(args, "center");
        var axis = ArgHelper.GetVector3d(args, "axis");
        var angleDeg = ArgHelper.GetDouble(args, "angle_degrees");
        // The input is degrees and Rotation takes radians: for example, 90 becomes 90·π/180 ≈
        // 1.5708.
        double angleRad = angleDeg * Math.PI / 180.0;
        var xform = Transform.Rotation(angleRad, axis, center);
        if (!xform.IsValid)
            throw new ArgumentException("Failed to build rotation transform — check axis is non-zero");
        return xform;
    }

    private static Transform BuildScale(Dictionary<string, object?> args)
    {
        var center = ArgHelper.GetPoint3d(args, "center");
        // A "factor" key selects uniform scaling even if "factors" is also present; otherwise the
        // three "factors" values are used.
        if (args.ContainsKey("factor"))
        {
            var factor = ArgHelper.GetDouble(args, "factor");
            return Transform.Scale(center, factor);
        }
        else
        {
            var factors = ArgHelper.GetVec3(args, "factors");
            // The plane sits at the center and is aligned with world X and Y, so factors[0..2]
            // scale along world X, Y and Z. For example, [2,1,1] doubles X distances from the
            // center.
            var plane = new Plane(center, Vector3d.XAxis, Vector3d.YAxis);
            return Transform.Scale(plane, factors[0], factors[1], factors[2]);
        }
    }

    private static Transform BuildMirror(Dictionary<string, object?> args)
    {
        var origin = ArgHelper.GetPoint3d(args, "origin");
        var normal = ArgHelper.GetVector3d(args, "normal");
        // The plane comes from origin and normal; a normal of (1,0,0) at the world origin reflects
        // x to -x.
        var plane = new Plane(origin, normal);
        return Transform.Mirror(plane);
    }

    private static Transform BuildShear(Dictionary<string, object?> args)
    {
        var origin = ArgHelper.GetPoint3d(args, "origin");
        var xAxis = ArgHelper.GetVector3d(args, "x_axis");
        var yAxis = ArgHelper.GetVector3d(args, "y_axis");
        var plane = new Plane(origin, xAxis, yAxis);
        var shearX = ArgHelper.GetVector3d(args, "shear_x");
        var shearY = ArgHelper.GetVector3d(args, "shear_y");
        var shearZ = ArgHelper.GetVector3d(args, "shear_z");
        return Transform.Shear(plane, shearX, shearY, shearZ);
    }
}
