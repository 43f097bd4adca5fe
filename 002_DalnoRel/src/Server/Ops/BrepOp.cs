using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using DalnoRel.Server.Models;

namespace DalnoRel.Server.Ops
{
    /// <summary>
    /// High-level Brep operations: joining, planar capping, edge extraction and
    /// edge fillet/chamfer. Every input must be a Brep.
    ///
    /// Ops:
    ///   brep(type="join", targets=[...])
    ///     Join a set of Breps with Rhino.Brep.JoinBreps at the document's
    ///     absolute tolerance. Needs at least two inputs; the inputs are always
    ///     consumed and the joined results are added as new objects.
    ///
    ///   brep(type="cap", target="first")
    ///     Close the planar holes of each target Brep with Rhino.Brep.CapPlanarHoles.
    ///     The object is replaced in place.
    ///
    ///   brep(type="extract_edges", target="first", edge_type="all"|"naked"|"interior")
    ///     Extract edge curves from a Brep. "naked" returns the outer naked edges,
    ///     "interior" returns the naked edges of inner loops, "all" returns all edge
    ///     curves. Results are joined to merge connected segments. The source
    ///     object is preserved.
    ///
    ///   brep(type="fillet_edges", radius=...) / brep(type="chamfer_edges", distance=...)
    ///     Fillet or chamfer the interior edges of each target Brep, optionally
    ///     skipping edges shorter than `min_edge_length`. The object is replaced
    ///     in place.
    /// </summary>
    public class BrepOp : IOp
    {
        public string Name => "brep";

        /// <summary>
        /// Dispatches on `type`. An unknown type throws rather than returning a failed OpResult, so
        /// the caller's exception handling decides what the client sees.
        /// </summary>
        public OpResult Execute(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
        {
            var type = ArgHelper.GetString(args, "type");

            return type switch
            {
                "join" => DoJoin(doc, args, refs),
                "cap" => DoCap(doc, args, refs),
                "extract_edges" => DoExtractEdges(doc, args, refs),
                "fillet_edges" => DoEdgeBlend(doc, args, refs, BlendType.Fillet),
                "chamfer_edges" => DoEdgeBlend(doc, args, refs, BlendType.Chamfer),
                _ => throw new ArgumentException($"Unknown brep type: '{type}'"),
            };
        }

        // --- Fillet / chamfer edges ---------------------------------------
        //
        // Replace each target Brep with a version whose interior edges are
        // filleted or chamfered, using Rhino.Geometry.Brep.CreateFilletEdges with
        // a constant radius/distance.
        private static OpResult DoEdgeBlend(RhinoDoc doc, Dictionary<string, object> args, RefStore refs, BlendType blend)
        {
            // One or more target ids. Each id is handled independently, and any single failure
            // aborts the whole batch.
            var targetIds = ArgHelper.ResolveTarget(args, refs);

            // Fillet takes `radius`; chamfer takes `distance`. Both are constant-size.
            var amount = blend == BlendType.Chamfer
                ? ArgHelper.GetDouble(args, "distance")
                : ArgHelper.GetDouble(args, "radius");
            var minEdgeLength = ArgHelper.GetOptionalDouble(args, "min_edge_length", 0.0);

            // The same model tolerance is used for every target in the batch.
            var tolerance = doc.ModelAbsoluteTolerance;

            // Blend everything up front so a failure partway through never leaves
            // the document partially modified.
            var prepared = new List<(Guid Id, Brep Brep, Dictionary<string, object> Data)>();
            // Every target is checked and blended before anything is committed. The first failure
            // returns here, while the document is still untouched.
            foreach (var id in targetIds)
            {
                var (failure, brep, resultData) = BlendOneBrep(doc, id, blend, amount, minEdgeLength, tolerance);
                if (failure is not null) return failure;
                // The `!` is sound because BlendOneBrep returns a null failure only together with
                // a non-null brep and data.
                prepared.Add((id, brep!, resultData!));
            }

            // The commit stage reports each id as Modified, because the object keeps its id and
            // only its geometry changes.
            return ListApply.CommitAll(
                prepared,
                ListApplyIdKind.Modified,
                item =>
                {
                    // The ObjRef is disposed as soon as Replace returns.
                    using var objRef = new ObjRef(doc, item.Id);
                    return doc.Objects.Replace(objRef, item.Brep)
                        ? ListApplyCommit.Committed(item.Id.ToString(), item.Data)
                        : ListApplyCommit.Failed("OP_FAILED", $"Failed to replace object {item.Id} with the blended Brep");
                },
                diagnostics => new Dictionary<string, object> { ["results"] = diagnostics });
        }

        // Blend one target Brep without modifying the document.
        // Returns (failure, brep, resultData): on failure `failure` is a
        // ready-to-return OpResult with brep/resultData null, otherwise `failure`
        // is null and `brep` is the blended Brep.
        private static (OpResult?Failure, Brep? Brep, Dictionary<string, object>? ResultData) BlendOneBrep(
            RhinoDoc doc, Guid id, BlendType blend, double amount, double minEdgeLength, double tolerance)
        {
            var rhinoObj = doc.Objects.FindId(id);
            if (rhinoObj is null)
                return (Fail("NOT_FOUND", $"Object {id} not found"), null, null);

            if (rhinoObj.Geometry is not Brep brep)
                return (Fail("BAD_ARGS", $"Object {id} is {rhinoObj.ObjectType}, expected a Brep"), null, null);

            // A non-empty list is required, because blending an empty edge set has nothing to
            // change.
            var edgeIndices = SelectBlendableEdges(brep, minEdgeLength);
            if (edgeIndices.Count == 0)
                return (Fail("BAD_ARGS",
                    $"Object {id} has no interior edges to treat (min_edge_length may exclude them all)"), null, null);

            // There is one entry per selected edge. The same list is passed as both start and end
            // size, so every blend is constant along its edge. For example, 4 edges at radius 2
            // give [2, 2, 2, 2].
            var distances = new List<double>(edgeIndices.Count);
            for (var i = 0; i < edgeIndices.Count; i++)
                distances.Add(amount);

            var results = Brep.CreateFilletEdges(brep, edgeIndices, distances, distances,
                blend, RailType.RollingBall, tolerance);

            // A null or empty result means Rhino could not build the blend, most often because the
            // size is too large for the adjacent faces.
            if (results == null || results.Length == 0)
                return (Fail("OP_FAILED",
                    $"Edge blend failed for object {id} — {DescribeAmount(blend, amount)} is likely too large for the adjoining faces"), null, null);

            // A blend can split a Brep; a split is reported as a failure so a
            // partially treated object is never committed.
            if (results.Length > 1)
                return (Fail("OP_FAILED",
                    $"Edge blend on object {id} split it into {results.Length} Breps; reduce {DescribeAmount(blend, amount)} or treat fewer edges"), null, null);

            // Exactly one Brep remains at this point, because the empty and split cases have
            // already returned.
            var resultBrep = results[0];
            return (null, resultBrep, new Dictionary<string, object>
            {
                ["id"] = id.ToString(),
                ["edges_treated"] = edgeIndices.Count,
                ["is_solid"] = resultBrep.IsSolid,
                ["face_count"] = resultBrep.Faces.Count,
            });
        }

        /// <summary>Edge indices of the shared (interior) edges of `brep` that are
        /// long enough to blend.</summary>
        private static List<int> SelectBlendableEdges(Brep brep, double minEdgeLength)
        {
            var indices = new List<int>();
            foreach (var edge in brep.Edges)
            {
                // Only edges shared by exactly two faces are kept. Naked and non-manifold edges
                // are skipped.
                if (edge.Valence != EdgeAdjacency.Interior)
                    continue;
                // A minEdgeLength of zero or less disables the length filter. With 0.5, for
                // example, an edge of length 0.3 is skipped.
                if (minEdgeLength > 0 && edge.GetLength() < minEdgeLength)
                    continue;
                indices.Add(edge.EdgeIndex);
            }
            return indices;
        }

        /// <summary>
        /// This wording is used in error messages, e.g. "radius 2" or "distance 0.5".
        /// </summary>
        private static string DescribeAmount(BlendType blend, double amount) =>
            $"{(blend == BlendType.Chamfer ? "distance" : "radius")} {amount}";

        private static OpResult Fail(string code, string message) => new()
        {
            Ok = false,
            Error = new ErrorInfo { Code = code, Message = message },
        };

        // --- Join ----------------------------------------------------------

        private static OpResult DoJoin(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
        {
            // Accept explicit targets list (one or more ids/refs)
            var resolvedIds = ArgHelper.ResolveTargets(args, refs, "targets");

            var tolerance = doc.ModelAbsoluteTolerance;

            // The count is checked before any lookup, so a single-target join fails without
            // touching the document.
            if (resolvedIds.Count < 2)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo
                    {
                        Code = "BAD_ARGS",
                        Message = "Join requires at least 2 Breps",
                    },
                };

            // Resolve and validate all inputs — each must be a Brep
            var breps = new List<Brep>();
            // Every input is validated before JoinBreps runs, so a missing or non-Brep id leaves
            // the document unchanged.
            foreach (var id in resolvedIds)
            {
                var rhinoObj = doc.Objects.FindId(id);
                if (rhinoObj is null)
                    return new OpResult
                    {
                        Ok = false,
                        Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {id} not found" },
                    };

                if (rhinoObj.Geometry is not Brep brep)
                    return new OpResult
                    {
                        Ok = false,
                        Error = new ErrorInfo
                        {
                            Code = "BAD_ARGS",
                            Message = $"Object {id} is {rhinoObj.ObjectType}, expected a Brep",
                        },
                    };

                breps.Add(brep);
            }

            // JoinBreps can return several Breps when not all inputs connect. For example, 3
            // inputs where only two touch give 2 results, and each one is added below.
            var joined = Brep.JoinBreps(breps, tolerance);
            if (joined == null || joined.Length == 0)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo
                    {
                        Code = "OP_FAILED",
                        Message = "Join failed — Breps may not share adjacent edges",
                    },
                };

            // Add joined results with attributes derived from the first input
            var createdIds = new List<string>();
            var resultData = new List<Dictionary<string, object>>();
            // This lookup cannot be null, because the validation loop above already found this id.
            // The new objects inherit attributes from the first input.
            var firstRhinoObj = doc.Objects.FindId(resolvedIds[0])!;
            var joinAttrs = GeometryHelper.DescendantAttributes(firstRhinoObj, "join");

            foreach (var b in joined)
            {
                // The inputs are still present at this point, because deletion only happens after
                // every joined result has been added.
                var resultId = doc.Objects.AddBrep(b, joinAttrs);
                if (resultId == Guid.Empty)
                    return new OpResult
                    {
                        Ok = false,
                        Error = new ErrorInfo
                        {
                            Code = "ADD_FAILED",
                            Message = "Failed to add joined Brep to document",
                        },
                    };

                createdIds.Add(resultId.ToString());
                resultData.Add(new Dictionary<string, object>
                {
                    ["id"] = resultId.ToString(),
                    ["is_solid"] = b.IsSolid,
                    ["face_count"] = b.Faces.Count,
                });
            }

            // Consume inputs (always — joining is inherently destructive)
            var consumedIds = new List<string>();
            // Inputs are deleted only after all results are in the document. Deletion return
            // values are not checked, and each id is reported as consumed.
            foreach (var id in resolvedIds)
            {
                doc.Objects.Delete(id, quiet: true);
                consumedIds.Add(id.ToString());
            }
            // Refs to the deleted inputs are dropped so they no longer resolve to removed objects.
            refs.RemoveIds(resolvedIds);

            return new OpResult
            {
                Ok = true,
                CreatedIds = createdIds,
                ConsumedIds = consumedIds,
                Data = resultData.Count > 0 ? new Dictionary<string, object> { ["results"] = resultData } : null,
            };
        }

        // --- Cap -----------------------------------------------------------

        private static OpResult DoCap(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
        {
            var resolvedIds = ArgHelper.ResolveTarget(args, refs);

            // Run CapPlanarHoles on every target up front so a mid-batch failure
            // can never leave the document partially modified.
            var prepared = new List<(Guid Id, Brep Brep)>();
            // CapPlanarHoles returns a new Brep and leaves the stored geometry as it is. Any
            // failure therefore returns before the document changes.
            foreach (var id in resolvedIds)
            {
                var rhinoObj = doc.Objects.FindId(id);
                if (rhinoObj is null)
                    return new OpResult
                    {
                        Ok = false,
                        Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {id} not found" },
                    };

                if (rhinoObj.Geometry is not Brep brep)
                    return new OpResult
                    {
                        Ok = false,
                        Error = new ErrorInfo
                        {
                            Code = "BAD_ARGS",
                            Message = $"Object {id} is {rhinoObj.ObjectType}, expected a Brep",
                        },
                    };

                // A null result is treated as failure. This covers both "no planar holes" and "cap
                // could not be built".
                var capped = brep.CapPlanarHoles(doc.ModelAbsoluteTolerance);
                if (capped is null)
                    return new OpResult
                    {
                        Ok = false,
                        Error = new ErrorInfo
                        {
                            Code = "OP_FAILED",
                            Message = $"Cap failed for object {id} — no planar holes found or cap could not be computed",
                        },
                    };

                prepared.Add((id, capped));
            }

            return ListApply.CommitAll(
                prepared,
                ListApplyIdKind.Modified,
                item =>
                {
                    // Replace in place — preserves layer, color, name. The returned item
                    // data carries the capped-brep properties so the commit does not
                    // reach back into `prepared` to recompute them.
                    using var objRef = new ObjRef(doc, item.Id);
                    // Replace keeps the object id, so the commit reports the same id as modified.
                    if (!doc.Objects.Replace(objRef, item.Brep))
                        return ListApplyCommit.Failed("OP_FAILED", $"Failed to replace object {item.Id} with capped Brep");
                    return ListApplyCommit.Committed(item.Id.ToString(),
                        new Dictionary<string, object>
                        {
                            ["id"] = item.Id.ToString(),
                            ["is_solid"] = item.Brep.IsSolid,
                            ["face_count"] = item.Brep.Faces.Count,
                        });
                },
                diagnostics => diagnostics.Count > 0
                    ? new Dictionary<string, object> { ["results"] = diagnostics }
                    : null);
        }

        // --- Extract Edges -------------------------------------------------

        private static OpResult DoExtractEdges(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
        {
            var resolvedIds = ArgHelper.ResolveTarget(args, refs);

            // Only the values listed in OpArgEnums.BrepEdgeType are accepted. When the argument is
            // absent, "all" is used.
            var edgeType = ArgHelper.GetOptionalEnum(args, "edge_type", OpArgEnums.BrepEdgeType, "all");

            var createdIds = new List<string>();

            // Targets are processed in order. If one fails, curves already added for earlier
            // targets stay in the document, and only the failure is returned.
            foreach (var id in resolvedIds)
            {
                var (failure, edgeIds) = ExtractEdgesFromObject(doc, id, edgeType);
                if (failure is not null) return failure;
                createdIds.AddRange(edgeIds!);
            }

            // No ConsumedIds — edge extraction reads topology only, the source is preserved.
            return new OpResult { Ok = true, CreatedIds = createdIds };
        }

        /// <summary>
        /// Extract and join the edges of a Brep and add the resulting curves to
        /// the document. Returns the ids of the added curves.
        /// </summary>
        private static (OpResult? Failure, List<string>? CreatedIds) ExtractEdgesFromObject(
            RhinoDoc doc, Guid id, string edgeType)
        {
            var rhinoObj = doc.Objects.FindId(id);
            if (rhinoObj is null)
                return (new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {id} not found" },
                }, new List<string>());

            if (rhinoObj.Geometry is not Brep brep)
                return (new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo
                    {
                        Code = "BAD_ARGS",
                        Message = $"Object {id} is {rhinoObj.ObjectType}, expected a Brep",
                    },
                }, new List<string>());

            // "naked" keeps outer-loop naked edges and "interior" keeps inner-loop naked edges.
            // Any other value, which means "all", duplicates every edge.
            Curve[]? rawEdges = edgeType switch
            {
                "naked" => brep.DuplicateNakedEdgeCurves(true, false),
                "interior" => brep.DuplicateNakedEdgeCurves(false, true),
                _ => brep.DuplicateEdgeCurves(false),
            };

            if (rawEdges is null || rawEdges.Length == 0)
                return (new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo
                    {
                        Code = "OP_FAILED",
                        Message = $"No {edgeType} edges found on object {id}",
                    },
                }, new List<string>());

            // JoinCurve merges connected edge segments into longer, cleaner curves.
            var joined = Curve.JoinCurves(rawEdges, doc.ModelAbsoluteTolerance);
            // If joining yields nothing, the unjoined edges are added instead, so a successful
            // extraction never returns an empty list.
            var result = joined is { Length: > 0 } ? joined : rawEdges;

            // The tag follows the edge type, e.g. "naked_edges" or "all_edges".
            var layerAttributes = GeometryHelper.DescendantAttributes(rhinoObj, $"{edgeType}_edges");

            var createdIds = new List<string>();
            foreach (var curve in result)
            {
                var resultId = doc.Objects.AddCurve(curve, layerAttributes);
                // On an add failure, the ids of curves already added for this object are returned
                // alongside the failure.
                if (resultId == Guid.Empty)
                    return (new OpResult
                    {
                        Ok = false,
                        Error = new ErrorInfo
                        {
                            Code = "ADD_FAILED",
                            Message = "Failed to add edge curve to document",
                        },
                    }, createdIds);

                createdIds.Add(resultId.ToString());
            }

            return (null, createdIds);
        }
    }
}
