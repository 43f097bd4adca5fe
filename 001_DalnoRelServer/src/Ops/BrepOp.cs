/*
 * Runs one of three Brep edits, chosen by the "type" argument, on objects that the targets resolve
 * to through refs. Each branch looks up every id, fails with an error result if an object is
 * missing or not a Brep, then changes the document. Join adds the joined Breps as new objects,
 * deletes the inputs and drops their ids from refs. Cap replaces each target in place with its
 * capped form. Extract_edges adds curves and leaves the source objects alone. The CreatedIds,
 * ConsumedIds and ModifiedIds lists report these changes.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using DalnoRel.Server.Models;

namespace DalnoRel.Server.Ops
{
    /// <summary>
    /// Brep-specific operations: join, cap, extract_edges.
    /// </summary>
    public class BrepOp : IOp
    {
        public string Name => "brep";

        public OpResult Execute(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
        {
            string type = ArgHelper.GetString(args, "type");

            // An unknown type throws ArgumentException instead of returning a failed OpResult,
            // which the per-object failures below do.
            return type switch
            {
                "join" => DoJoin(doc, args, refs),
                "cap" => DoCap(doc, args, refs),
                "extract_edges" => DoExtractEdges(doc, args, refs),
                _ => throw new ArgumentException($"Unknown brep type: '{type}'")
            };
        }

        private static OpResult DoJoin(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
        {
            var targetIds = ArgHelper.ResolveTargets(args, refs, "targets");
            double tol = doc.ModelAbsoluteTolerance;

            // This check runs before any lookup, so a single target leaves the document unchanged.
            if (targetIds.Count < 2)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "BAD_ARGS", Message = "Join requires at least 2 Breps" }
                };

            var breps = new List<Rhino.Geometry.Brep>();
            // Every id is validated before anything is added or deleted, so a missing or non-Brep
            // object fails with the document untouched.
            foreach (var id in targetIds)
            {
                var obj = doc.Objects.FindId(id);
                if (obj == null)
                    return new OpResult
                    {
                        Ok = false,
                        Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {id} not found" }
                    };

                // The "as" cast yields null for any geometry that is not a Brep, which maps to
                // BAD_ARGS rather than an exception.
                var brep = obj.Geometry as Rhino.Geometry.Brep;
                if (brep == null)
                    return new OpResult
                    {
                        Ok = false,
                        Error = new ErrorInfo { Code = "BAD_ARGS", Message = $"Object {id} is {obj.ObjectType}, expected a Brep" }
                    };

                breps.Add(brep);
            }

            // JoinBreps can return more than one Brep, and each element becomes its own document
            // object. For example, two pieces that share no edge would come back separately.
            var result = Rhino.Geometry.Brep.JoinBreps(breps, tol);
            if (result == null || result.Length == 0)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "OP_FAILED", Message = "Join failed — Breps may not share adjacent edges" }
                };

            var createdIds = new List<string>();
            var resultInfo = new List<Dictionary<string, object>>();
            // Every joined result gets the fixed name "joined_brep". The input names are not
            // carried over.
            var attrs = new ObjectAttributes { Name = "joined_brep" };

            foreach (var brep in result)
            {
                Guid id = doc.Objects.AddBrep(brep, attrs);
                // This return happens before the delete loop, so all inputs are still in the
                // document. Results added before the failure also stay.
                if (id == Guid.Empty)
                    return new OpResult
                    {
                        Ok = false,
                        Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add joined Brep to document" }
                    };
                createdIds.Add(id.ToString());
                resultInfo.Add(new Dictionary<string, object>
                {
                    ["id"] = id.ToString(),
                    ["is_solid"] = brep.IsSolid,
                    ["face_count"] = brep.Faces.Count
                });
            }

            // Delete input Breps
            var inputIdsStr = new List<string>();
            // Inputs are deleted only after every result was added, and their ids are removed from
            // refs so they are no longer tracked there.
            foreach (var id in targetIds)
            {
                doc.Objects.Delete(id, quiet: true);
                inputIdsStr.Add(id.ToString());
            }
            refs.RemoveIds(targetIds);

            var data = resultInfo.Count > 0 ? new Dictionary<string, object> { ["results"] = resultInfo } : null;
            return new OpResult
            {
                Ok = true,
                CreatedIds = createdIds,
                ConsumedIds = inputIdsStr,
                Data = data
            };
        }

        private static OpResult DoCap(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
        {
            // Targets are handled in order. A failure partway through returns early, and targets
            // already capped stay replaced.
            var targetIds = ArgHelper.ResolveTarget(args, refs);
            var modifiedIds = new List<string>();
            var resultInfo = new List<Dictionary<string, object>>();

            foreach (var id in targetIds)
            {
                var obj = doc.Objects.FindId(id);
                if (obj == null)
                    return new OpResult
                    {
                        Ok = false,
                        Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {id} not found" }
                    };

                var brep = obj.Geometry as Rhino.Geometry.Brep;
                if (brep == null)
                    return new OpResult
                    {
                        Ok = false,
                        Error = new ErrorInfo { Code = "BAD_ARGS", Message = $"Object {id} is {obj.ObjectType}, expected a Brep" }
                    };

                Rhino.Geometry.Brep? cappedBrep = null;
                // The cap uses the model tolerance. A null result, whether from no planar holes or
                // from a failed cap, becomes OP_FAILED.
                cappedBrep = brep.CapPlanarHoles(doc.ModelAbsoluteTolerance);
                if (cappedBrep == null)
                    return new OpResult
                    {
                        Ok = false,
                        Error = new ErrorInfo { Code = "OP_FAILED", Message = $"Cap failed for object {id} — no planar holes found or cap could not be computed" }
                    };

                // Replace the existing object with the capped brep
                var objRef = new ObjRef(doc, id);
                // Replace keeps the object's id, so the target is reported in ModifiedIds. Nothing
                // is created or consumed, and refs is left as is.
                bool replaced = doc.Objects.Replace(objRef, cappedBrep);
                if (!replaced)
                    return new OpResult
                    {
                        Ok = false,
                        Error = new ErrorInfo { Code = "OP_FAILED", Message = $"Failed to replace object {id} with capped Brep" }
                    };
                modifiedIds.Add(id.ToString());
                resultInfo.Add(new Dictionary<string, object>
                {
                    ["id"] = id.ToString(),
                    ["is_solid"] = cappedBrep.IsSolid,
                    ["face_count"] = cappedBrep.Faces.Count
                });
            }

            var data = resultInfo.Count > 0 ? new Dictionary<string, object> { ["results"] = resultInfo } : null;
            return new OpResult
            {
                Ok = true,
                ModifiedIds = modifiedIds,
                Data = data
            };
        }

        private static OpResult DoExtractEdges(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
        {
            var targetIds = ArgHelper.ResolveTarget(args, refs);
            // The default is "all". Any value other than "naked" or "interior" also falls through
            // to all edges.
            string edgeType = ArgHelper.GetOptionalString(args, "edge_type", "all");
            var createdIds = new List<string>();

            foreach (var id in targetIds)
            {
                var obj = doc.Objects.FindId(id);
                if (obj == null)
                    return new OpResult
                    {
                        Ok = false,
                        Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {id} not found" }
                    };

                var brep = obj.Geometry as Rhino.Geometry.Brep;
                if (brep == null)
                    return new OpResult
                    {
                        Ok = false,
                        Error = new ErrorInfo { Code = "BAD_ARGS", Message = $"Object {id} is {obj.ObjectType}, expected a Brep" }
                    };

                // DuplicateNakedEdgeCurves takes (outer, inner). "naked" asks for outer naked
                // edges only, and "interior" asks for inner naked edges only, the ones bounding
                // holes. DuplicateEdgeCurves(false) returns every edge.
                Rhino.Geometry.Curve[] edges = edgeType switch
                {
                    "naked" => brep.DuplicateNakedEdgeCurves(true, false),
                    "interior" => brep.DuplicateNakedEdgeCurves(false, true),
                    _ => brep.DuplicateEdgeCurves(false),
                };

                // An empty set fails the whole call. For example, a closed solid asked for "naked"
                // edges has none, so it returns OP_FAILED.
                if (edges == null || edges.Length == 0)
                    return new OpResult
                    {
                        Ok = false,
                        Error = new ErrorInfo { Code = "OP_FAILED", Message = $"No {edgeType} edges found on object {id}" }
                    };

                // Join edges into maximal polylines when possible
                var joined = Rhino.Geometry.Curve.JoinCurves(edges, doc.ModelAbsoluteTolerance);
                // When joining yields nothing, the separate edge curves are added unjoined.
                var curvesToAdd = (joined != null && joined.Length > 0) ? joined : edges;

                string baseName = obj.Attributes.Name;
                // For example, an object named "plate" with edge_type "naked" gives curves named
                // "plate_naked_edges". An unnamed object gives "unnamed_naked_edges".
                string name = string.IsNullOrEmpty(baseName) ? $"unnamed_{edgeType}_edges" : $"{baseName}_{edgeType}_edges";
                var attrs = new ObjectAttributes { Name = name };

                foreach (var curve in curvesToAdd)
                {
                    // If adding a curve fails, curves added earlier in this call stay in the
                    // document even though the result reports failure.
                    Guid curveId = doc.Objects.AddCurve(curve, attrs);
                    if (curveId == Guid.Empty)
                        return new OpResult
                        {
                            Ok = false,
                            Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add edge curve to document" }
                        };
                    createdIds.Add(curveId.ToString());
                }
            }

            // Source Breps are not deleted, so only CreatedIds is set and no ids are consumed.
            return new OpResult
            {
                Ok = true,
                CreatedIds = createdIds
            };
        }
    }
}
