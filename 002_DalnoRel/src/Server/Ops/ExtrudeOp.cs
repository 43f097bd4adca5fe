/*
 * Turns curve objects into breps, either swept along a vector or drawn to a single point, and
 * replaces each source curve in the document with its result. Execute picks the builder from the
 * type argument. Both builders check and build a brep for every target and collect them without
 * touching the document, so a missing object, a non-curve or a failed extrusion returns an error
 * before anything changes. CommitExtrusions then adds each brep, deletes its source and swaps the
 * id in refs. SuccessWithDiagnostics reports solidity and face counts for the added objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using DalnoRel.Server.Models;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Messages of the extrusion op, which extrudes straight along a vector or out to a point.
/// Source objects are replaced in Rhino.
/// </summary>
internal static class ExtrudeMessages
{
    /// <summary>
    /// The BAD_ARGS for a target that is not a curve.
    /// </summary>
    internal static string NotACurve(Guid id, string objectType) =>
        $"Object {id} is of type {objectType}, but extrude takes curves only. " +
        "For the boundary of a surface, run modify_breps type:\"extract_edges\" " +
        "and extrude the edge curves. For a ring, extrude the outer and the inner " +
        "closed curve, then run boolean_operation type:\"difference\" to cut the " +
        "inner solid from the outer one.";
}

public class ExtrudeOp : IOp
{
    public string Name => "extrude";

    public OpResult Execute(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var type = ArgHelper.GetString(args, "type");
        // Any type other than the two listed throws ArgumentException rather than returning a
        // failed OpResult.
        return type switch
        {
            "straight" => DoStraight(doc, args, refs),
            "to_point" => DoToPoint(doc, args, refs),
            _ => throw new ArgumentException($"Unknown extrude type: '{type}'")
        };
    }

    private static OpResult DoStraight(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var targets = ArgHelper.ResolveTarget(args, refs);
        var direction = ArgHelper.GetVector3d(args, "direction");
        // Unitizing first makes the length come from distance alone: a direction of (0, 0, 5) with
        // distance 2 becomes (0, 0, 1) and then the vector (0, 0, 2).
        direction.Unitize();
        var distance = ArgHelper.GetDouble(args, "distance");
        var capMode = ArgHelper.GetOptionalEnum(args, "cap_mode", OpArgEnums.CapMode, "flat");
        var vector = direction * distance;
        // Only cap_mode "flat" asks for caps; any other accepted value leaves the extrusion open.
        var capClosed = capMode == "flat";

        var prepared = new List<PreparedExtrusion>();
        // Every target is checked and built before anything is added or deleted, so an early
        // return inside this loop leaves the document unchanged.
        foreach (var id in targets)
        {
            var obj = doc.Objects.FindId(id);
            if (obj == null)
                return new OpResult { Ok = false, Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {id} not found" } };
            if (obj.Geometry is not Curve curve)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo
                    {
                        Code = "BAD_ARGS",
                        Message = ExtrudeMessages.NotACurve(id, obj.ObjectType.ToString())
                    }
                };

            var extrusion = Surface.CreateExtrusion(curve, vector);
            if (extrusion == null)
                return new OpResult { Ok = false, Error = new ErrorInfo { Code = "OP_FAILED", Message = $"Extrusion failed for object {id}" } };

            try
            {
                var brep = extrusion.ToBrep();
                // Caps are tried only on closed profiles, so an open curve gives an open brep
                // whatever cap_mode says. Unlike the to_point path, a failed cap here ends the
                // whole op with OP_FAILED.
                if (capClosed && curve.IsClosed)
                {
                    brep = brep.CapPlanarHoles(doc.ModelAbsoluteTolerance);
                    if (brep == null)
                        return new OpResult { Ok = false, Error = new ErrorInfo { Code = "OP_FAILED", Message = $"Failed to cap extrusion for object {id}" } };
                }
                // DescendantAttributes carries forward the source's attributes so the
                // generated brep stays with its source's lineage.
                prepared.Add(new PreparedExtrusion(id, brep, GeometryHelper.DescendantAttributes(obj, "extrude")));
            }
            finally
            {
                // Disposal runs on every path out of the try, including the early return for a
                // failed cap.
                extrusion.Dispose();
            }
        }

        return CommitExtrusions(doc, prepared, refs);
    }

    private static OpResult DoToPoint(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var targets = ArgHelper.ResolveTarget(args, refs);
        var point = ArgHelper.GetPoint3d(args, "point");

        var prepared = new List<PreparedExtrusion>();
        foreach (var id in targets)
        {
            var obj = doc.Objects.FindId(id);
            if (obj == null)
                return new OpResult { Ok = false, Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {id} not found" } };
            if (obj.Geometry is not Curve curve)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo
                    {
                        Code = "BAD_ARGS",
                        Message = ExtrudeMessages.NotACurve(id, obj.ObjectType.ToString())
                    }
                };

            var extrusion = Surface.CreateExtrusionToPoint(curve, point);
            if (extrusion == null)
                return new OpResult { Ok = false, Error = new ErrorInfo { Code = "OP_FAILED", Message = $"Extrusion to point failed for object {id}" } };

            try
            {
                var brep = extrusion.ToBrep();
                // Closed profiles are capped when capping succeeds; otherwise the open brep is kept.
                if (curve.IsClosed)
                {
                    var capped = brep.CapPlanarHoles(doc.ModelAbsoluteTolerance);
                    if (capped != null) brep = capped;
                }
                prepared.Add(new PreparedExtrusion(id, brep, GeometryHelper.DescendantAttributes(obj, "extrude_to_point")));
            }
            finally
            {
                extrusion.Dispose();
            }
        }

        return CommitExtrusions(doc, prepared, refs);
    }

    /// <summary>
    /// Holds one built result until commit: the source id to replace, the brep to add, and the
    /// attributes carried over from the source.
    /// </summary>
    private readonly struct PreparedExtrusion
    {
        public PreparedExtrusion(Guid sourceId, Brep brep, ObjectAttributes attrs)
        {
            SourceId = sourceId;
            Brep = brep;
            Attrs = attrs;
        }

        public Guid SourceId { get; }
        public Brep Brep { get; }
        public ObjectAttributes Attrs { get; }
    }

    private static OpResult CommitExtrusions(RhinoDoc doc, List<PreparedExtrusion> prepared, RefStore refs)
    {
        var createdIds = new List<string>();
        var consumedIds = new List<string>();
        foreach (var entry in prepared)
        {
            // Entries are committed in target order, and each brep is added before its source is
            // deleted, so a failed add never deletes a source that has no replacement.
            var newId = doc.Objects.AddBrep(entry.Brep, entry.Attrs);
            // A failed add stops the loop and reports only the work already done. If the second of
            // three entries fails, the first result is already in the document and its source
            // deleted, so the result carries one created id, one consumed id and TouchedDocument
            // true, and the third entry is never added.
            if (newId == Guid.Empty)
                return new OpResult
                {
                    Ok = false,
                    TouchedDocument = createdIds.Count > 0 || consumedIds.Count > 0,
                    CreatedIds = createdIds.Count > 0 ? createdIds : null,
                    ConsumedIds = consumedIds.Count > 0 ? consumedIds : null,
                    Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add extruded object to document" }
                };

            createdIds.Add(newId.ToString());
            doc.Objects.Delete(entry.SourceId, true);
            consumedIds.Add(entry.SourceId.ToString());
            // Runs only after a successful add, so refs never receive an id that was not added.
            refs.ReplaceId(entry.SourceId, newId);
        }

        return SuccessWithDiagnostics(doc, createdIds, consumedIds);
    }

    private static OpResult SuccessWithDiagnostics(RhinoDoc doc, List<string> createdIds, List<string> consumedIds)
    {
        var results = new List<Dictionary<string, object?>>();
        foreach (var createdIdText in createdIds)
        {
            // Ids are read back from the strings just stored and looked up again; any that fails
            // to parse or no longer holds a brep is left out of results rather than failing the
            // op.
            if (!Guid.TryParse(createdIdText, out var createdId)) continue;
            var createdObj = doc.Objects.FindId(createdId);
            if (createdObj?.Geometry is not Brep cb) continue;
            results.Add(new Dictionary<string, object?>
            {
                ["id"] = createdIdText,
                ["is_solid"] = cb.IsSolid,
                ["face_count"] = cb.Faces.Count
            });
        }

        // CreatedIds is always a list here, empty when there were no targets, while ConsumedIds
        // and Data become null when empty.
        return new OpResult
        {
            Ok = true,
            TouchedDocument = createdIds.Count > 0 || consumedIds.Count > 0,
            CreatedIds = createdIds,
            ConsumedIds = consumedIds.Count > 0 ? consumedIds : null,
            Data = results.Count > 0 ? new Dictionary<string, object?> { ["results"] = results } : null,
        };
    }
}
