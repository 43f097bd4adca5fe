/*
 * Turns curve objects into new Brep objects by one of three extrusions chosen by "type": straight
 * along a vector, swept along a path curve, or drawn to a point. For each target, a method checks
 * the geometry, builds the Brep, adds it under a name derived from the source, and deletes the
 * source. The first failure returns an error result at once, while objects handled in earlier
 * iterations stay added and deleted. On success, SuccessWithDiagnostics reports created and
 * consumed ids with per-Brep solidity and face counts.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using DalnoRel.Server.Models;

namespace DalnoRel.Server.Ops;

public class ExtrudeOp : IOp
{
    public string Name => "extrude";

    public OpResult Execute(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var extrudeType = ArgHelper.GetString(args, "type");
        // An unknown type throws ArgumentException rather than returning an error result.
        return extrudeType switch
        {
            "straight" => DoStraight(doc, args, refs),
            "along_curve" => DoAlongCurve(doc, args, refs),
            "to_point" => DoToPoint(doc, args, refs),
            _ => throw new ArgumentException($"Unknown extrude type: '{extrudeType}'")
        };
    }

    private static OpResult DoStraight(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        // Targets resolve through the reference store. An empty list yields success with an empty
        // created list and no consumed ids.
        var objectIds = ArgHelper.ResolveTarget(args, refs);
        var direction = ArgHelper.GetVector3d(args, "direction");
        // The direction is normalised so that distance alone sets the length; for example,
        // direction (0,0,5) with distance 2 gives translation (0,0,2).
        direction.Unitize();
        var distance = ArgHelper.GetDouble(args, "distance");
        // cap defaults to true when the argument is absent.
        var cap = ArgHelper.GetOptionalBool(args, "cap", true);

        var translationVector = direction * distance;
        var createdIds = new List<string>();
        var consumedIds = new List<string>();

        foreach (var objectId in objectIds)
        {
            var rhinoObj = doc.Objects.FindId(objectId);
            if (rhinoObj is null)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {objectId} not found" }
                };

            // Only curves can be extruded straight
            if (rhinoObj.Geometry is not Curve curve)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo
                    {
                        Code = "BAD_ARGS",
                        Message = $"Object {objectId} is {rhinoObj.ObjectType}, expected a Curve for straight extrusion"
                    }
                };

            var extrusion = Surface.CreateExtrusion(curve, translationVector);
            if (extrusion is null)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "OP_FAILED", Message = $"Extrusion failed for object {objectId}" }
                };

            var brep = extrusion.ToBrep();
            // Cap if requested and curve is closed
            if (cap && curve.IsClosed)
            {
                // A capping failure is an error here, unlike in DoToPoint, which keeps the
                // uncapped Brep. An open curve is never capped and yields an open surface.
                brep = brep.CapPlanarHoles(doc.ModelAbsoluteTolerance);
                if (brep is null)
                    return new OpResult
                    {
                        Ok = false,
                        Error = new ErrorInfo { Code = "OP_FAILED", Message = $"Failed to cap extrusion for object {objectId}" }
                    };
            }

            // Only the derived name is passed on; no other source attributes are copied to the new
            // object.
            var descendantAttrs = DescendantAttrs(rhinoObj, "extrude");
            var newId = doc.Objects.AddBrep(brep, descendantAttrs);
            // AddBrep returns Guid.Empty on failure, and that is reported as ADD_FAILED.
            if (newId == Guid.Empty)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add extruded object to document" }
                };

            createdIds.Add(newId.ToString());

            // The source is deleted only after its replacement was added, so a failed add leaves
            // the source in the document.
            doc.Objects.Delete(objectId, true);
            consumedIds.Add(objectId.ToString());
        }

        return SuccessWithDiagnostics(doc, createdIds, consumedIds);
    }

    private static OpResult DoAlongCurve(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var profileIds = ArgHelper.ResolveTarget(args, refs);
        // Resolve the path curve — may be a ref ID
        var pathRefIds = ArgHelper.ResolveTargetFromKey(args, refs, "path");
        // The path key must resolve to exactly one id, which is deleted after the sweep. Zero or
        // several ids are rejected before any profile is touched.
        if (pathRefIds.Count != 1)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "BAD_ARGS", Message = $"'path' must reference exactly one object, got {pathRefIds.Count}" }
            };

        var pathId = pathRefIds[0];
        // The curve geometry is fetched separately through GeometryHelper.ResolveCurve with the
        // same "path" key.
        var pathCurve = GeometryHelper.ResolveCurve(doc, args, refs, "path");

        var createdIds = new List<string>();
        var consumedIds = new List<string>();

        foreach (var profileId in profileIds)
        {
            var rhinoObj = doc.Objects.FindId(profileId);
            if (rhinoObj is null)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {profileId} not found" }
                };

            if (rhinoObj.Geometry is not Curve profileCurve)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo
                    {
                        Code = "BAD_ARGS",
                        Message = $"Object {profileId} is {rhinoObj.ObjectType}, expected a Curve profile"
                    }
                };

            // A sweep can return several Breps for one profile. Each is added as its own object,
            // and all share the source-derived name ending in "_sweep".
            var brepRegions = Brep.CreateFromSweep(pathCurve, profileCurve, false, doc.ModelAbsoluteTolerance);
            if (brepRegions is null || brepRegions.Length == 0)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "OP_FAILED", Message = $"Sweep along curve failed for object {profileId}" }
                };

            var attrs = DescendantAttrs(rhinoObj, "sweep");
            foreach (var brep in brepRegions)
            {
                var newId = doc.Objects.AddBrep(brep, attrs);
                if (newId == Guid.Empty)
                    return new OpResult
                    {
                        Ok = false,
                        Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add swept object to document" }
                    };
                createdIds.Add(newId.ToString());
            }

            doc.Objects.Delete(profileId, true);
            consumedIds.Add(profileId.ToString());
        }

        // Also consume the path if it was a ref
        doc.Objects.Delete(pathId, true);
        consumedIds.Add(pathId.ToString());

        return SuccessWithDiagnostics(doc, createdIds, consumedIds);
    }

    private static OpResult DoToPoint(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var targetIds = ArgHelper.ResolveTarget(args, refs);
        var point = ArgHelper.GetPoint3d(args, "point");

        var createdIds = new List<string>();
        var consumedIds = new List<string>();

        foreach (var id in targetIds)
        {
            var rhinoObj = doc.Objects.FindId(id);
            if (rhinoObj is null)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {id} not found" }
                };

            if (rhinoObj.Geometry is not Curve curve)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo
                    {
                        Code = "BAD_ARGS",
                        Message = $"Object {id} is {rhinoObj.ObjectType}, expected a Curve"
                    }
                };

            // Every target is drawn to the same single point, so all results share one apex.
            var extrusion = Surface.CreateExtrusionToPoint(curve, point);
            if (extrusion is null)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "OP_FAILED", Message = $"Extrusion to point failed for object {id}" }
                };

            var brep = extrusion.ToBrep();
            if (curve.IsClosed)
            {
                // Only closed curves are capped, and a failed cap is tolerated: the uncapped Brep
                // is kept.
                var capped = brep.CapPlanarHoles(doc.ModelAbsoluteTolerance);
                if (capped is not null) brep = capped;
            }

            var descAttrs = DescendantAttrs(rhinoObj, "extrude_to_point");
            var newId = doc.Objects.AddBrep(brep, descAttrs);
            if (newId == Guid.Empty)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add extruded object to document" }
                };
            createdIds.Add(newId.ToString());

            doc.Objects.Delete(id, true);
            consumedIds.Add(id.ToString());
        }

        return SuccessWithDiagnostics(doc, createdIds, consumedIds);
    }

    // ─── Build result with diagnostics for created breps ───────────────────
    private static OpResult SuccessWithDiagnostics(RhinoDoc doc, List<string> createdIds, List<string> consumedIds)
    {
        // Collect diagnostics for created brep objects
        var results = new List<Dictionary<string, object?>>();
        // Created ids are parsed again and looked up in the document. Ids that fail to parse, or
        // whose object is not a Brep, are left out of the diagnostics.
        foreach (var idStr in createdIds)
        {
            if (!Guid.TryParse(idStr, out var id)) continue;
            var obj = doc.Objects.FindId(id);
            if (obj?.Geometry is not Brep brep) continue;
            results.Add(new Dictionary<string, object?>
            {
                ["id"] = idStr,
                ["is_solid"] = brep.IsSolid,
                ["is_capped"] = brep.IsSolid,
                ["face_count"] = brep.Faces.Count
            });
        }

        // ConsumedIds and Data are null rather than empty when there is nothing to report.
        return new OpResult
        {
            Ok = true,
            CreatedIds = createdIds,
            ConsumedIds = consumedIds.Count > 0 ? consumedIds : null,
            Data = results.Count > 0 ? new Dictionary<string, object?> { ["results"] = results } : null
        };
    }

    /// <summary>
    /// Builds fresh attributes that carry only a name. For example, a source named "rail" gives
    /// "rail_extrude", and an unnamed source gives "unnamed_extrude".
    /// </summary>
    private static ObjectAttributes DescendantAttrs(RhinoObject source, string opType)
    {
        var sourceName = source.Attributes.Name;
        var attrs = new ObjectAttributes
        {
            Name = string.IsNullOrEmpty(sourceName) ? $"unnamed_{opType}" : $"{sourceName}_{opType}"
        };
        return attrs;
    }
}
