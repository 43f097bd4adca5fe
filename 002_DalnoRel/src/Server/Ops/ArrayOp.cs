/*
 * Copies document objects into patterns chosen by the 'type' argument: one offset copy, evenly
 * spaced copies along a line, rotated copies about an axis, or a 2D or 3D grid. Each mode reads
 * its arguments through ArgHelper and builds one Transform per copy position, leaving out the
 * original position. CopyWithTransforms then checks that every target exists and copies each
 * target under each transform through ListApply.CommitAll, reporting the new object ids as
 * created.
 */
using DalnoRel.Server.Models;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

public class ArrayOp : IOp
{
    public string Name => "array";

    public OpResult Execute(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var type = ArgHelper.GetString(args, "type");
        return type switch
        {
            "copy" => DoCopy(doc, args, refs),
            "linear" => DoLinear(doc, args, refs),
            "polar" => DoPolar(doc, args, refs),
            "rectangular" => DoRectangular(doc, args, refs),
            _ => throw new ArgumentException($"Unknown array type: '{type}'")
        };
    }

    private static OpResult DoCopy(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var targets = ArgHelper.ResolveTarget(args, refs);
        var delta = ArgHelper.GetVector3d(args, "delta");
        var xform = Transform.Translation(delta);
        return CopyWithTransforms(doc, targets, new[] { xform });
    }

    private static OpResult DoLinear(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var targets = ArgHelper.ResolveTarget(args, refs);
        var direction = ArgHelper.GetVector3d(args, "direction");
        direction.Unitize();
        var count = ArgHelper.GetInt(args, "count");
        var spacing = ArgHelper.GetDouble(args, "spacing");

        // The count includes the original: count 4 with spacing 10 along (2,0,0), unitized to
        // (1,0,0), gives offsets 10, 20 and 30; a count of 1 or less gives no transforms.
        var copyCount = Math.Max(count - 1, 0);
        var xforms = new Transform[copyCount];
        for (var i = 0; i < copyCount; i++)
            xforms[i] = Transform.Translation(direction * spacing * (i + 1));

        return CopyWithTransforms(doc, targets, xforms);
    }

    private static OpResult DoPolar(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var targets = ArgHelper.ResolveTarget(args, refs);
        var center = ArgHelper.GetPoint3d(args, "center");
        var axis = ArgHelper.GetVector3d(args, "axis");
        var count = ArgHelper.GetInt(args, "count");
        var angleDeg = ArgHelper.GetOptionalDouble(args, "angle_degrees", 360.0);

        var angles = PlacementMath.PolarCopyAnglesDegrees(angleDeg, count);
        var xforms = new Transform[angles.Length];
        for (var i = 0; i < angles.Length; i++)
        {
            // Angles arrive in degrees and are converted to radians; each copy is rotated about
            // the line through center along axis.
            var radians = angles[i] * System.Math.PI / 180.0;
            xforms[i] = Transform.Rotation(radians, axis, center);
        }

        return CopyWithTransforms(doc, targets, xforms);
    }

    private static OpResult DoRectangular(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var targets = ArgHelper.ResolveTarget(args, refs);
        var xCount = ArgHelper.GetInt(args, "x_count");
        var xSpacing = ArgHelper.GetDouble(args, "x_spacing");
        var yCount = ArgHelper.GetInt(args, "y_count");
        var ySpacing = ArgHelper.GetDouble(args, "y_spacing");
        var zCount = ArgHelper.GetOptionalInt(args, "z_count", 1);
        var zSpacing = ArgHelper.GetOptionalDouble(args, "z_spacing", 0.0);

        var xDir = ReadGridDirection(args, "x_dir", Vector3d.XAxis);
        var yDir = ReadGridDirection(args, "y_dir", Vector3d.YAxis);
        var zDir = ReadGridDirection(args, "z_dir", Vector3d.ZAxis);
        RejectDependentAxes(xDir, yDir, zDir, zCount > 1);

        var xform = new List<Transform>();
        for (var z = 0; z < zCount; z++)
            for (var y = 0; y < yCount; y++)
                for (var x = 0; x < xCount; x++)
                {
                    // Loops run z outermost and x innermost and skip the (0,0,0) cell where the
                    // originals sit; x_count 3 and y_count 2 give 5 copies.
                    if (x == 0 && y == 0 && z == 0) continue;
                    var offset = xDir * (x * xSpacing) + yDir * (y * ySpacing) + zDir * (z * zSpacing);
                    xform.Add(Transform.Translation(offset));
                }

        return CopyWithTransforms(doc, targets, xform.ToArray());
    }

    private static Vector3d ReadGridDirection(Dictionary<string, object?> args, string key, Vector3d fallback)
    {
        var direction = ArgHelper.GetOptionalVector3d(args, key, fallback);
        // Unitize returns false for a zero-length vector, which is rejected here, so each spacing
        // is an exact distance along its direction.
        if (!direction.Unitize())
            throw new ArgumentException($"Arg '{key}' must be a non-zero direction vector");
        return direction;
    }

    private static void RejectDependentAxes(Vector3d xDir, Vector3d yDir, Vector3d zDir, bool usesZ)
    {
        // On unit vectors, the cross product length is the sine of the angle between them, so
        // values below 1e-6 count as parallel. The z axis is checked only when z_count exceeds 1,
        // because otherwise its offset is always zero.
        if (Vector3d.CrossProduct(xDir, yDir).Length < 1e-6)
            throw new ArgumentException("x_dir and y_dir must not be parallel");
        if (!usesZ) return;
        if (Vector3d.CrossProduct(xDir, zDir).Length < 1e-6)
            throw new ArgumentException("x_dir and z_dir must not be parallel");
        if (Vector3d.CrossProduct(yDir, zDir).Length < 1e-6)
            throw new ArgumentException("y_dir and z_dir must not be parallel");
    }

    private static OpResult CopyWithTransforms(RhinoDoc doc, List<Guid> targets, Transform[] xforms)
    {
        foreach (var id in targets)
        {
            // Every target is checked before any copy is made, so one missing id returns NOT_FOUND
            // and nothing is created.
            if (doc.Objects.FindId(id) == null)
                return new OpResult { Ok = false, Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {id} not found" } };
        }

        if (xforms.Length == 0)
        {
            // An empty transform list, such as linear with count 1, is only logged as a warning
            // and still goes through CommitAll.
            Log.Warn(new PluginLogEvent("ARRAY_NO_OP", new()
            {
                ["target_count"] = targets.Count,
                ["copy_count"] = 0,
            }));
        }

        // Pairs are transform-major: targets A and B with transforms T1 and T2 give T1·A, T1·B,
        // T2·A, T2·B, which sets the order of the created ids.
        var pairs = new List<(Transform Transform, Guid Id)>(xforms.Length * targets.Count);
        foreach (var xform in xforms)
            foreach (var id in targets)
                pairs.Add((xform, id));

        return ListApply.CommitAll(pairs, ListApplyIdKind.Created, pair =>
        {
            // Passing false keeps the original and adds a transformed copy; Guid.Empty marks the
            // pair as failed.
            var newId = doc.Objects.Transform(pair.Id, pair.Transform, false);
            return newId == Guid.Empty
                ? ListApplyCommit.Failed("OP_FAILED", $"Failed to copy object {pair.Id}")
                : ListApplyCommit.Committed(newId.ToString());
        });
    }
}
