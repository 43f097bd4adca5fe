using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using DalnoRel.Server.Models;

namespace DalnoRel.Server.Ops
{
    /// <summary>
    /// Boolean operations: union, difference, intersection.
    /// Sets CreatedIds/ConsumedIds on OpResult for dependency-aware execution.
    /// </summary>
    public class BooleanOp : IOp
    {
        public string Name => "boolean";

        public OpResult Execute(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
        {
            string type = ArgHelper.GetString(args, "type");

            return type switch
            {
                "union" => DoUnion(doc, args, refs),
                "difference" => DoDifference(doc, args, refs),
                "intersection" => DoIntersection(doc, args, refs),
                _ => throw new ArgumentException($"Unknown boolean type: '{type}'")
            };
        }

        private static OpResult DoUnion(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
        {
            var targetIds = ArgHelper.ResolveTargets(args, refs, "targets");
            bool keepInputs = ArgHelper.GetOptionalBool(args, "keep_inputs", false);

            var breps = ResolveBreps(doc, targetIds);
            double tol = doc.ModelAbsoluteTolerance;
            var results = Rhino.Geometry.Brep.CreateBooleanUnion(breps, tol);

            if (results == null || results.Length == 0)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo
                    {
                        Code = "BOOLEAN_FAILED",
                        Message = "Boolean union produced no result — check that inputs are valid closed solids that overlap"
                    }
                };

            return FinishBoolean(doc, targetIds, results, keepInputs, "union", refs);
        }

        private static OpResult DoDifference(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
        {
            var targetIds = ArgHelper.ResolveTarget(args, refs);
            var toolIds = ArgHelper.ResolveTargets(args, refs, "tools");
            bool keepInputs = ArgHelper.GetOptionalBool(args, "keep_inputs", false);

            var targetBreps = ResolveBreps(doc, targetIds);
            var toolBreps = ResolveBreps(doc, toolIds);
            double tol = doc.ModelAbsoluteTolerance;

            // Reject overlapping cutters — they silently vanish in the first pass
            var overlapError = CheckCutterOverlap(toolBreps, toolIds, tol);
            // Overlap is checked before any geometry is computed, so no document change happens
            // when cutters overlap.
            if (overlapError != null) return overlapError;

            var results = Rhino.Geometry.Brep.CreateBooleanDifference(targetBreps, toolBreps, tol);

            // First pass failed. If all inputs are valid solids, the likely cause
            // is near-boundary coplanar faces (a "top cut" or "side cut" that is
            // exactly coplanar with a target face). Extend contained cutters along
            // their smallest-extent axis and retry once.
            if ((results == null || results.Length == 0)
                && AllInputsValid(targetBreps, toolBreps))
            {
                var extended = TryExtendContainedCutters(targetBreps, toolBreps, tol);
                if (extended != null)
                {
                    results = Rhino.Geometry.Brep.CreateBooleanDifference(targetBreps, extended, tol);
                }
            }

            if (results == null || results.Length == 0)
            {
                var diagnostic = DiagnoseBreps("difference", targetBreps, toolBreps, tol);
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo
                    {
                        Code = "BOOLEAN_FAILED",
                        Message = diagnostic
                    }
                };
            }

            // Targets come first so that FinishBoolean names the result after the first target,
            // not after a tool.
            var allInputIds = new List<Guid>(targetIds);
            allInputIds.AddRange(toolIds);
            return FinishBoolean(doc, allInputIds, results, keepInputs, "difference", refs);
        }

        private static OpResult DoIntersection(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
        {
            var targetIds = ArgHelper.ResolveTargets(args, refs, "targets");
            bool keepInputs = ArgHelper.GetOptionalBool(args, "keep_inputs", false);

            if (targetIds.Count < 2)
                throw new ArgumentException("Boolean intersection requires at least 2 targets");

            var breps = ResolveBreps(doc, targetIds);
            double tol = doc.ModelAbsoluteTolerance;

            // The first target is the base solid and each other target in turn is intersected with
            // what the ones before it share, so the result is the region shared by all of them.
            var first = new[] { breps[0] };
            var rest = breps.Skip(1).ToArray();
            Brep[] results = first;
            foreach (var other in rest)
                if (results != null && results.Length > 0)
                    results = Rhino.Geometry.Brep.CreateBooleanIntersection(results, new[] { other }, tol);

            if (results == null || results.Length == 0)
            {
                var diagnostic = DiagnoseBreps("intersection", first, rest, tol);
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo
                    {
                        Code = "BOOLEAN_FAILED",
                        Message = diagnostic
                    }
                };
            }

            return FinishBoolean(doc, targetIds, results, keepInputs, "intersection", refs);
        }

        /// <summary>All inputs pass Rhino's standard validity checks (closed,
        /// solid, non-null). Used to gate the fallback path that catches
        /// near-boundary coplanar cutters.</summary>
        private static bool AllInputsValid(Brep[] firstSet, Brep[] secondSet)
        {
            foreach (var b in firstSet)
                if (!b.IsValid || !b.IsSolid) return false;
            foreach (var b in secondSet)
                if (!b.IsValid || !b.IsSolid) return false;
            return true;
        }

        /// <summary>Extend cutters that fit entirely within the target's bounding
        /// box along their smallest-extent axis so their end faces no longer sit
        /// exactly coplanar with target faces — the historic BOOLEAN_FAILED
        /// trap for precise top/side cuts.
        ///
        /// Returns null when no cutter qualifies (caller leaves results empty and
        /// emits its normal diagnostic). A cutter qualifies when its bounding
        /// box is strictly inside the target's, which is the unambiguous
        /// signature of a through-cut or blind cut into that target.</summary>
        private static Brep[] TryExtendContainedCutters(Brep[] targets, Brep[] cutters, double tolerance)
        {
            var targetBox = BoundingBox.Empty;
            // The container box is the union of all target boxes, so with several targets a cutter
            // only needs to fit inside their combined extent.
            foreach (var b in targets) targetBox.Union(b.GetBoundingBox(accurate: true));

            bool anyExtended = false;
            var extended = new Brep[cutters.Length];
            for (int i = 0; i < cutters.Length; i++)
            {
                var cb = cutters[i];
                var cutterBox = cb.GetBoundingBox(accurate: true);
                if (!IsContained(targetBox, cutterBox, tolerance))
                {
                    extended[i] = cb;
                    continue;
                }

                // Compute overshoot on each of the 6 bbox faces, pick the axis
                // whose overshoot is smallest. We extend only along that axis.
                var overshoots = new[]
                {
                    cutterBox.Min.X - targetBox.Min.X, // -X
                    targetBox.Max.X - cutterBox.Max.X, // +X
                    cutterBox.Min.Y - targetBox.Min.Y, // -Y
                    targetBox.Max.Y - cutterBox.Max.Y, // +Y
                    cutterBox.Min.Z - targetBox.Min.Z, // -Z
                    targetBox.Max.Z - cutterBox.Max.Z, // +Z
                };
                int axis = 0;
                // Ties keep the lowest index, so with equal overshoots -X wins over +X and X wins
                // over Y and Z.
                for (int k = 1; k < overshoots.Length; k++)
                    if (overshoots[k] < overshoots[axis]) axis = k;

                var center = cutterBox.Center;
                var extent = cutterBox.Max - cutterBox.Min;
                // Axes 0 and 1 are the -X and +X faces, 2 and 3 are Y, 4 and 5 are Z; axis / 2
                // gives 0, 1 or 2 for X, Y or Z.
                double extentAlong = axis == 0 || axis == 1 ? extent.X
                                   : axis == 2 || axis == 3 ? extent.Y
                                                            : extent.Z;
                // A cutter thinner than tolerance along the chosen axis would give a near-infinite
                // scale factor, so it is passed through unchanged.
                if (extentAlong < tolerance)
                {
                    extended[i] = cutters[i];
                    continue;
                }

                // Pad 10% of extent on the tight side, beyond the overshoot.
                double pad = overshoots[axis] + extentAlong * 0.10;
                // A blind cut, whose far end lies inside the box, is scaled about that far end, so
                // only the tight end moves out by the pad and the cut gets no deeper; a cut flush at
                // both ends is scaled about its centre, so each end moves out by the pad.
                // Example: extent 10, overshoot 0 gives pad 1, new extent 11 (blind) or 12.
                bool blind = overshoots[axis ^ 1] > tolerance;
                double newExtent = extentAlong + (blind ? 1 : 2) * pad;
                double factor = newExtent / extentAlong;

                double sx = axis / 2 == 0 ? factor : 1.0;
                double sy = axis / 2 == 1 ? factor : 1.0;
                double sz = axis / 2 == 2 ? factor : 1.0;

                // A world-aligned plane keeps the stretch on one world axis and leaves the other
                // two extents unchanged.
                var origin = !blind ? center : axis % 2 == 0 ? cutterBox.Max : cutterBox.Min;
                var xform = Transform.Scale(new Plane(origin, Vector3d.XAxis, Vector3d.YAxis), sx, sy, sz);
                // The scaled copy goes into the retry only; the cutter resolved from the document
                // is left untouched.
                var copy = cutters[i].DuplicateBrep();
                copy.Transform(xform);
                extended[i] = copy;
                anyExtended = true;
            }

            // Null tells the caller no retry is worth making; a non-null array keeps unqualified
            // cutters at their original indices.
            return anyExtended ? extended : null;
        }

        private static bool IsContained(BoundingBox outer, BoundingBox inner, double tol)
        {
            // The comparisons are strict but loosened by tol, so a cutter whose face sits flush
            // with a target face within tolerance still counts as contained.
            return inner.Min.X > outer.Min.X - tol
                && inner.Max.X < outer.Max.X + tol
                && inner.Min.Y > outer.Min.Y - tol
                && inner.Max.Y < outer.Max.Y + tol
                && inner.Min.Z > outer.Min.Z - tol
                && inner.Max.Z < outer.Max.Z + tol;
        }

        /// <summary>Build a diagnostic message for a failed boolean operation.</summary>
        private static string DiagnoseBreps(string opName, Brep[] setA, Brep[] setB, double tolerance)
        {
            var details = new List<string>();
            details.Add($"Boolean {opName} produced no result.");

            for (int i = 0; i < setA.Length; i++)
            {
                var b = setA[i];
                details.Add($"setA[{i}]: valid={b.IsValid}, solid={b.IsSolid}, manifold={b.IsManifold}, orient={b.SolidOrientation}, faces={b.Faces.Count}, bbox={b.GetBoundingBox(accurate:true)}");
            }
            for (int i = 0; i < setB.Length; i++)
            {
                var b = setB[i];
                details.Add($"setB[{i}]: valid={b.IsValid}, solid={b.IsSolid}, manifold={b.IsManifold}, orient={b.SolidOrientation}, faces={b.Faces.Count}, bbox={b.GetBoundingBox(accurate:true)}");
            }

            details.Add($"tolerance={tolerance}");

            return string.Join(" | ", details);
        }

        /// <summary>Check if any cutters overlap with each other. Returns an error
        /// OpResult if overlap is detected, null otherwise.</summary>
        private static OpResult CheckCutterOverlap(Brep[] cutters, List<Guid> cutterIds, double tolerance)
        {
            if (cutters.Length < 2) return null;

            var overlappingPairs = new List<Dictionary<string, object>>();

            for (int i = 0; i < cutters.Length; i++)
            {
                for (int j = i + 1; j < cutters.Length; j++)
                {
                    // Quick bbox pre-check
                    var bbI = cutters[i].GetBoundingBox(accurate: false);
                    var bbJ = cutters[j].GetBoundingBox(accurate: false);
                    // An invalid box skips this shortcut and falls through to the full
                    // intersection test rather than being treated as non-overlapping.
                    if (bbI.IsValid && bbJ.IsValid && !GeometryHelper.BboxOverlaps(bbI, bbJ))
                        continue;

                    var inter = Rhino.Geometry.Brep.CreateBooleanIntersection(cutters[i], cutters[j], tolerance);
                    if (inter == null || inter.Length == 0) continue;

                    double interVol = 0;
                    foreach (var b in inter)
                    {
                        var mass = Rhino.Geometry.VolumeMassProperties.Compute(b);
                        if (mass != null) interVol += Math.Abs(mass.Volume);
                    }
                    // Touching cutters can yield a sliver intersection; volumes at or below the
                    // model tolerance are ignored.
                    if (interVol <= tolerance) continue;

                    // Overlap as a percentage of the first cutter's volume
                    double volI = Rhino.Geometry.VolumeMassProperties.Compute(cutters[i])?.Volume ?? 0;
                    // The percentage is relative to cutter i only, so the same pair would report a
                    // different value measured against cutter j. A zero or missing volume reports
                    // 0.
                    int pct = volI > 0 ? (int)Math.Round(100.0 * interVol / Math.Abs(volI)) : 0;

                    overlappingPairs.Add(new Dictionary<string, object>
                    {
                        ["cutter_a"] = cutterIds[i].ToString(),
                        ["cutter_b"] = cutterIds[j].ToString(),
                        ["overlap_pct"] = pct,
                        ["overlap_volume"] = Math.Round(interVol, 2),
                    });
                }
            }

            if (overlappingPairs.Count == 0) return null;

            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo
                {
                    Code = "CUTTER_OVERLAP",
                    Message = "Boolean difference rejected: overlapping cutters detected"
                },
                Data = new Dictionary<string, object>
                {
                    ["pair_count"] = overlappingPairs.Count,
                    ["pairs"] = overlappingPairs,
                    ["required_action"] = "fix_layout",
                }
            };
        }

        /// <summary>Resolve a list of GUIDs to Brep geometry, validating that each
        /// object is a Brep. Duplicates and orients each Brep.</summary>
        private static Brep[] ResolveBreps(RhinoDoc doc, List<Guid> ids)
        {
            var breps = new List<Brep>();
            foreach (var id in ids)
            {
                var obj = doc.Objects.FindId(id);
                if (obj == null) throw new ArgumentException($"Object {id} not found");
                if (obj is not BrepObject bobj)
                    throw new ArgumentException($"Object {id} is {obj.ObjectType}, expected a Brep (solid). Boolean operations only work on closed polysurfaces.");
                // The duplicate is modified below, so the document object's geometry stays
                // unchanged even if the boolean later fails.
                var b = bobj.BrepGeometry.DuplicateBrep();
                // Splitting faces at kinks of one degree or more and flipping inward-oriented
                // solids prepares each input for the boolean call.
                b.Faces.SplitKinkyFaces(Math.PI / 180.0, true);
                if (b.SolidOrientation == BrepSolidOrientation.Inward)
                    b.Flip();
                b.Compact();
                breps.Add(b);
            }
            return breps.ToArray();
        }

        /// <summary>Add boolean result Breps to the document, optionally delete inputs.
        /// CreatedIds and ConsumedIds are populated so the dependency-aware executor
        /// can track ownership correctly.</summary>
        private static OpResult FinishBoolean(
            RhinoDoc doc, List<Guid> inputIds,
            Brep[] results, bool keepInputs, string opType, RefStore refs)
        {
            // Use the first input's name, appended with the boolean op type
            var firstObj = doc.Objects.FindId(inputIds[0]);
            var firstName = firstObj?.Attributes.Name;
            string baseName = string.IsNullOrEmpty(firstName) ? $"unnamed_{opType}" : $"{firstName}_{opType}";

            List<string>? consumedIds = null;
            // Inputs are deleted before results are added, so if AddBrep fails below the inputs
            // are already gone and ConsumedIds is not returned.
            if (!keepInputs)
            {
                consumedIds = new List<string>(inputIds.Count);
                foreach (var id in inputIds)
                {
                    doc.Objects.Delete(id, quiet: true);
                    consumedIds.Add(id.ToString());
                }
                // Removing the ids from refs keeps later commands from resolving a deleted object.
                refs.RemoveIds(inputIds);
            }

            // All result pieces share one attribute set and therefore the same name.
            var attrs = new ObjectAttributes { Name = baseName };
            var createdIds = new List<string>();
            var resultInfo = new List<Dictionary<string, object>>();

            foreach (var result in results)
            {
                var id = doc.Objects.AddBrep(result, attrs);
                if (id == Guid.Empty)
                    return new OpResult
                    {
                        Ok = false,
                        Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add boolean result to document" }
                    };
                createdIds.Add(id.ToString());
                resultInfo.Add(new Dictionary<string, object>
                {
                    ["id"] = id.ToString(),
                    ["is_solid"] = result.IsSolid,
                    ["is_manifold"] = result.IsManifold,
                    ["face_count"] = result.Faces.Count,
                });
            }

            return new OpResult
            {
                Ok = true,
                CreatedIds = createdIds,
                ConsumedIds = consumedIds,
                Data = new Dictionary<string, object> { ["results"] = resultInfo }
            };
        }
    }
}
