/*
 * Flattens target curves and points onto a plane given by an origin and a normal, editing each
 * object in place so its id does not change. Execute reads the plane once and then walks the
 * targets. Curves are replaced by their projection onto the plane, and points by the nearest point
 * on the plane. Any other object type stops the run with a BAD_ARGS error. The two private helpers
 * read the plane's nested JSON arrays directly.
 */
using System.Text.Json;
using DalnoRel.Server.Models;
using Rhino;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Projects one or more curves or points onto a plane.
/// </summary>
public class ProjectOp : IOp
{
    public string Name => "project";

    public OpResult Execute(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var targetIds = ArgHelper.ResolveTarget(args, refs);

        // Parse plane from args: { plane: { origin: [x,y,z], normal: [x,y,z] } }
        var origin = GetNestedPoint3d(args, "plane", "origin");
        var normal = GetNestedVector3d(args, "plane", "normal");
        // This constructor derives the x and y axes from the normal, so only the origin and the
        // normal matter for the projection.
        var projPlane = new Plane(origin, normal);

        var modifiedIds = new List<string>();

        foreach (var objId in targetIds)
        {
            var rhinoObj = doc.Objects.FindId(objId);
            if (rhinoObj is null)
                return new OpResult { Ok = false, Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {objId} not found" } };

            // Curve projection
            if (rhinoObj.Geometry is Curve crv)
            {
                // A null result means Rhino could not produce the flattened curve.
                var projected = Curve.ProjectToPlane(crv, projPlane);
                if (projected is null)
                    return new OpResult { Ok = false, Error = new ErrorInfo { Code = "OP_FAILED", Message = $"Projection failed for curve {objId}" } };

                // Replace keeps the object's id, so the original id is the one reported. Any
                // failure returns at once and leaves already replaced objects in their projected
                // state.
                if (!doc.Objects.Replace(objId, projected))
                    return new OpResult { Ok = false, Error = new ErrorInfo { Code = "OP_FAILED", Message = $"Failed to replace object {objId}" } };
                modifiedIds.Add(objId.ToString());
                continue;
            }

            // Point projection
            if (rhinoObj.Geometry is Point pt)
            {
                var ptLoc = pt.Location;
                // The closest point on a plane is the point dropped perpendicularly onto it. For
                // example, (1,2,5) projected onto the world XY plane through the origin gives
                // (1,2,0).
                var closest = projPlane.ClosestPoint(ptLoc);
                var newPt = new Point(closest);

                if (!doc.Objects.Replace(objId, newPt))
                    return new OpResult { Ok = false, Error = new ErrorInfo { Code = "OP_FAILED", Message = $"Failed to replace point {objId}" } };
                modifiedIds.Add(objId.ToString());
                continue;
            }

            // Reaching here means the geometry was neither a curve nor a point.
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo
                {
                    Code = "BAD_ARGS",
                    Message = $"Object {objId} is {rhinoObj.ObjectType} — project currently supports Curves and Points",
                },
            };
        }

        return new OpResult { Ok = true, ModifiedIds = modifiedIds };
    }

    /// <summary>
    /// Extracts a nested point [x,y,z] from a JSON object arg: { outerKey: { innerKey: [x,y,z] } }.
    /// </summary>
    private static Point3d GetNestedPoint3d(Dictionary<string, object> args, string outerKey, string innerKey)
    {
        if (!args.TryGetValue(outerKey, out var val))
            throw new ArgumentException($"Missing required arg '{outerKey}'");

        if (val is not JsonElement outerJson || outerJson.ValueKind != JsonValueKind.Object)
            throw new ArgumentException($"Arg '{outerKey}' must be an object");

        // Try to access inner key directly on JsonElement
        if (!outerJson.TryGetProperty(innerKey, out var innerJson))
            throw new ArgumentException($"Arg '{outerKey}.{innerKey}' must be a [x,y,z] array");

        if (innerJson.ValueKind != JsonValueKind.Array)
            throw new ArgumentException($"Arg '{outerKey}.{innerKey}' must be a [x,y,z] array");

        // GetDouble expects numeric elements, so a string or a nested array in the list fails here
        // rather than at the length check.
        var arr = innerJson.EnumerateArray().Select(e => e.GetDouble()).ToArray();
        if (arr.Length != 3)
            throw new ArgumentException($"Arg '{outerKey}.{innerKey}' must have 3 elements");
        return new Point3d(arr[0], arr[1], arr[2]);
    }

    /// <summary>
    /// Extracts a nested vector [x,y,z] from a JSON object arg: { outerKey: { innerKey: [x,y,z] } }.
    /// </summary>
    private static Vector3d GetNestedVector3d(Dictionary<string, object> args, string outerKey, string innerKey)
    {
        // A vector is read with the same [x,y,z] parser, so its error messages describe the same
        // array shape.
        var pt = GetNestedPoint3d(args, outerKey, innerKey);
        return new Vector3d(pt.X, pt.Y, pt.Z);
    }
}
