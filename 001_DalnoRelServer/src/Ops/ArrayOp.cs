/*
 * Copies existing Rhino document objects in one of six layouts chosen by the 'type' arg. Each
 * layout builds transforms measured from the original position and leaves that position itself
 * out. CopyWithTransforms then applies every transform to every target and keeps the originals.
 * The result lists the new ids ordered by transform, then by target.
 */
using DalnoRel.Server.Models;
using Rhino;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Array operations: copy, linear array, polar array, rectangular array,
/// along curve, on surface. Creates copies of geometry in the RhinoDoc.
/// </summary>
public class ArrayOp : IOp
{
    public string Name => "array";

    public OpResult Execute(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var type = ArgHelper.GetString(args, "type");
        // An unknown type, like any bad arg read through ArgHelper, throws ArgumentException. A
        // missing object or a failed copy comes back as an OpResult with Ok false.
        return type switch
        {
            "copy" => DoCopy(doc, args, refs),
            "linear" => DoLinear(doc, args, refs),
            "polar" => DoPolar(doc, args, refs),
            "rectangular" => DoRectangular(doc, args, refs),
            "along_curve" => DoAlongCurve(doc, args, refs),
            "on_surface" => DoOnSurface(doc, args, refs),
            _ => throw new ArgumentException($"Unknown array type: '{type}'")
        };
    }

    private static OpResult DoCopy(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var target = ArgHelper.ResolveTarget(args, refs);
        // delta defaults to zero, so omitting it places one copy exactly over each original.
        var delta = ArgHelper.GetOptionalVector3d(args, "delta", Vector3d.Zero);

        var xform = Transform.Translation(delta);
        return CopyWithTransforms(doc, target, new[] { xform });
    }

    private static OpResult DoLinear(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var target = ArgHelper.ResolveTarget(args, refs);
        var direction = ArgHelper.GetVector3d(args, "direction");
        // Unitizing makes spacing a distance. For example, direction [2,0,0], spacing 10 and count
        // 4 give 3 copies at x offsets 10, 20 and 30, and a count of 1 or less gives none.
        direction.Unitize();
        var count = ArgHelper.GetInt(args, "count");
        var spacing = ArgHelper.GetDouble(args, "spacing");

        var copies = Math.Max(count - 1, 0);
        var xforms = new Transform[copies];
        for (int i = 0; i < copies; i++)
            xforms[i] = Transform.Translation(direction * spacing * (i + 1));

        return CopyWithTransforms(doc, target, xforms);
    }

    private static OpResult DoPolar(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var target = ArgHelper.ResolveTarget(args, refs);
        var center = ArgHelper.GetPoint3d(args, "center");
        var axis = ArgHelper.GetVector3d(args, "axis");
        var count = ArgHelper.GetInt(args, "count");
        var angle = ArgHelper.GetOptionalDouble(args, "angle", 360.0);

        // count includes the original and the step is angle / count. The default 360 with count 6
        // gives copies at 60 through 300 degrees, while angle 180 with count 3 gives copies at 60
        // and 120.
        var angleStep = angle / count;
        var xforms = new Transform[count - 1];
        for (int i = 0; i < count - 1; i++)
        {
            var radians = (angleStep * (i + 1)) * Math.PI / 180.0;
            xforms[i] = Transform.Rotation(radians, axis, center);
        }

        return CopyWithTransforms(doc, target, xforms);
    }

    private static OpResult DoRectangular(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var target = ArgHelper.ResolveTarget(args, refs);
        var xCount = ArgHelper.GetInt(args, "x_count");
        var xSpacing = ArgHelper.GetDouble(args, "x_spacing");
        var yCount = ArgHelper.GetInt(args, "y_count");
        var ySpacing = ArgHelper.GetDouble(args, "y_spacing");
        var zCount = ArgHelper.GetOptionalInt(args, "z_count", 1);
        var zSpacing = ArgHelper.GetOptionalDouble(args, "z_spacing", 0.0);

        var xforms = new List<Transform>();
        // x varies fastest; x_count 3, y_count 2 and the default z_count 1 give 5 copies once the
        // origin cell is skipped.
        for (int z = 0; z < zCount; z++)
        for (int y = 0; y < yCount; y++)
        for (int x = 0; x < xCount; x++)
        {
            if (x == 0 && y == 0 && z == 0) continue; // original position
            var v = new Vector3d(x * xSpacing, y * ySpacing, z * zSpacing);
            xforms.Add(Transform.Translation(v));
        }

        return CopyWithTransforms(doc, target, xforms.ToArray());
    }

    private static OpResult DoAlongCurve(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var target = ArgHelper.ResolveTarget(args, refs);
        var curve = GeometryHelper.ResolveCurve(doc, args, refs, "curve");
        var count = ArgHelper.GetInt(args, "count");

        // Dividing into count - 1 segments with both ends included yields count parameters, so
        // count 5 gives 5 points and 4 copies.
        var parameters = curve.DivideByCount(count - 1, true);
        if (parameters == null || parameters.Length < 2)
            throw new ArgumentException("Could not divide curve into the requested number of segments");

        var firstPoint = curve.PointAt(parameters[0]);
        var xforms = new List<Transform>();

        for (int i = 1; i < parameters.Length; i++)
        {
            var pt = curve.PointAt(parameters[i]);
            // Copies are only translated by each division point minus the first one, not rotated
            // to follow the curve.
            xforms.Add(Transform.Translation(pt - firstPoint));
        }

        return CopyWithTransforms(doc, target, xforms.ToArray());
    }

    private static OpResult DoOnSurface(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var target = ArgHelper.ResolveTarget(args, refs);
        var surface = GeometryHelper.ResolveSurface(doc, args, refs, "surface");
        var uCount = ArgHelper.GetInt(args, "u_count");
        var vCount = ArgHelper.GetInt(args, "v_count");

        var uDom = surface.Domain(0);
        var vDom = surface.Domain(1);
        var firstPoint = surface.PointAt(uDom.Min, vDom.Min);
        var xforms = new List<Transform>();

        for (int vi = 0; vi < vCount; vi++)
        for (int ui = 0; ui < uCount; ui++)
        {
            if (ui == 0 && vi == 0) continue; // original position
            // Normalized steps ui / (uCount - 1) run from 0 to 1, so uCount 3 gives 0, 0.5 and 1.
            // Math.Max turns a count of 1 into a divisor of 1, avoiding division by zero.
            var u = uDom.ParameterAt(ui / (double)Math.Max(uCount - 1, 1));
            var v = vDom.ParameterAt(vi / (double)Math.Max(vCount - 1, 1));
            var pt = surface.PointAt(u, v);
            // Offsets are measured from the point at the domain's minimum corner and carry no
            // orientation from the surface.
            xforms.Add(Transform.Translation(pt - firstPoint));
        }

        return CopyWithTransforms(doc, target, xforms.ToArray());
    }

    private static OpResult CopyWithTransforms(RhinoDoc doc, List<Guid> targets, Transform[] xforms)
    {
        var created = new List<string>();

        foreach (var xform in xforms)
        {
            foreach (var id in targets)
            {
                var existing = doc.Objects.FindId(id);
                // An early return leaves any copies already made in the document, and the failure
                // result does not list them.
                if (existing == null)
                    return new OpResult { Ok = false, Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {id} not found" } };

                // With false the original is kept, so Transform adds a transformed copy and
                // returns its id, or Guid.Empty on failure.
                var newId = doc.Objects.Transform(id, xform, false);
                if (newId == Guid.Empty)
                    return new OpResult { Ok = false, Error = new ErrorInfo { Code = "OP_FAILED", Message = $"Failed to copy object {id}" } };

                created.Add(newId.ToString());
            }
        }

        return new OpResult { Ok = true, CreatedIds = created };
    }
}
