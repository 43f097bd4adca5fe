/*
 * Hollows one closed solid brep into a shell of the given wall thickness and replaces it in the
 * document. Execute checks the single target, then tries three strategies in a fixed order on a
 * duplicate of the geometry: subtracting an inward offset of the solid, RhinoCommon's CreateShell,
 * and subtracting a shrunken bounding box. The first two are accepted only when IsValidShellResult
 * passes. The third is taken as it comes and checked afterwards. The original is deleted and
 * passed to refs.RemoveIds only after a result passes, and each result is added with the
 * original's attributes and the name of the strategy that produced it.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using DalnoRel.Server.Models;

namespace DalnoRel.Server.Ops
{
    public class ShellOp : IOp
    {
        public string Name => "shell";

        public OpResult Execute(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
        {
            var targets = ArgHelper.ResolveTarget(args, refs);
            if (targets.Count != 1)
                throw new ArgumentException("shell requires exactly one target solid");

            double thickness = ArgHelper.GetDouble(args, "thickness");
            if (thickness <= 0)
                throw new ArgumentException("thickness must be positive");

            // remove_top defaults to true, which gives an open-topped shell; with false the result
            // must stay a closed solid (see IsValidShellResult).
            bool removeTop = ArgHelper.GetOptionalBool(args, "remove_top", true);

            var obj = doc.Objects.FindId(targets[0]);
            if (obj == null)
                throw new ArgumentException($"Object {targets[0]} not found");

            if (obj is not BrepObject brepObj)
                throw new ArgumentException($"Object {targets[0]} is {obj.ObjectType}, expected a Brep (solid). Shell only works on closed solids.");

            // Open breps are rejected here because the offset and boolean strategies subtract an
            // inner body from the outer volume.
            if (!brepObj.BrepGeometry.IsSolid)
                throw new ArgumentException($"Object {targets[0]} is not a closed solid. Shell only works on closed solids.");

            // The strategies run on this copy, so the document object stays untouched until a
            // result has been validated.
            var brepCopy = brepObj.BrepGeometry.DuplicateBrep();
            double tolerance = doc.ModelAbsoluteTolerance;

            Brep[] hollowedResults;
            string method;

            // Try offset + boolean difference
            hollowedResults = ShellViaOffset(brepCopy, thickness, removeTop, tolerance);
            // A strategy is accepted only when it returns exactly one valid, non-flat brep;
            // otherwise the next one is tried.
            if (hollowedResults != null && IsValidShellResult(hollowedResults, removeTop))
            {
                method = "offset";
            }
            else
            {
                // Fallback: RhinoCommon CreateShell
                hollowedResults = ShellViaCreateShell(brepCopy, thickness, removeTop, tolerance);
                if (hollowedResults != null && IsValidShellResult(hollowedResults, removeTop))
                {
                    method = "create_shell";
                }
                else
                {
                    // Last resort: boolean difference with cutting box
                    hollowedResults = ShellViaBoolean(brepCopy, thickness, removeTop, tolerance);
                    // The boolean result is not checked here; the checks below catch null, empty
                    // or fragmented output from it.
                    method = "boolean_fallback";
                }
            }

            if (hollowedResults == null || hollowedResults.Length == 0)
            {
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo
                    {
                        Code = "SHELL_FAILED",
                        Message = $"Shell failed for all strategies. faces={brepCopy.Faces.Count}, thickness={thickness}, tolerance={tolerance}. For curved/organic geometry, consider offsetting profile curves and lofting an inner surface instead."
                    }
                };
            }

            // This can fail only for a non-empty boolean_fallback result, since the first two
            // strategies are taken only after passing this same check.
            if (!IsValidShellResult(hollowedResults, removeTop))
            {
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo
                    {
                        Code = "SHELL_FRAGMENTED",
                        Message = "Shell produced fragmented or degenerate geometry — the shape may be too complex for automatic shelling. Consider modeling inner/outer surfaces separately and using boolean difference."
                    }
                };
            }

            // Attributes are copied before the delete so every added result carries the original's
            // name, layer and other settings.
            var outerAttrs = obj.Attributes.Duplicate();
            doc.Objects.Delete(targets[0], true);
            refs.RemoveIds(targets);

            var createdIds = new List<string>();
            var results = new List<Dictionary<string, object>>();

            foreach (var result in hollowedResults)
            {
                var id = doc.Objects.AddBrep(result, outerAttrs);
                if (id == Guid.Empty)
                    return new OpResult
                    {
                        Ok = false,
                        Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add shell result to document" }
                    };

                createdIds.Add(id.ToString());
                results.Add(new Dictionary<string, object>
                {
                    ["id"] = id.ToString(),
                    ["is_solid"] = result.IsSolid,
                    ["face_count"] = result.Faces.Count,
                    ["strategy"] = method
                });
            }

            // ConsumedIds names the deleted original, and each results entry records which
            // strategy produced that brep.
            return new OpResult
            {
                Ok = true,
                CreatedIds = createdIds,
                ConsumedIds = new List<string> { targets[0].ToString() },
                Data = new Dictionary<string, object>
                {
                    ["results"] = results
                }
            };
        }

        /// <summary>
        /// Offsets the solid inward by the thickness and subtracts the result. With removeTop a
        /// copy of the inner body raised by twice the thickness is also subtracted, so it pokes
        /// through the top and the difference leaves an open top. For example, thickness 2 raises
        /// the copy by 4.
        /// </summary>
        private static Brep[] ShellViaOffset(Brep outerBrep, double thickness, bool removeTop, double tolerance)
        {
            try
            {
                // The negative distance gives the inward offset described above, and both flags
                // are passed as true. Only the first returned brep is used as the inner body. Any
                // exception becomes a null result, so the caller moves on to the next strategy.
                Brep[] innerResult = Brep.CreateOffsetBrep(
                    outerBrep, -thickness, true, true, tolerance,
                    out Brep[] innerSolids, out _);

                if (innerResult == null || innerResult.Length == 0)
                    return null;

                Brep inner = innerResult[0];
                if (inner == null || !inner.IsValid)
                    return null;

                var cutters = new List<Brep> { inner };
                if (removeTop)
                {
                    var raised = inner.DuplicateBrep();
                    raised.Translate(new Vector3d(0, 0, thickness * 2));
                    cutters.Add(raised);
                }

                // All cutters are subtracted in one call; if this yields several breps,
                // IsValidShellResult rejects them.
                var boolResult = Brep.CreateBooleanDifference(new[] { outerBrep }, cutters, tolerance);
                return boolResult;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Uses CreateShell with a list of faces to remove. With removeTop that list holds only the
        /// highest face; if no face is found, the list stays empty. Exceptions are turned into null
        /// so the boolean fallback still runs.
        /// </summary>
        private static Brep[] ShellViaCreateShell(Brep brep, double thickness, bool removeTop, double tolerance)
        {
            try
            {
                var faceIndices = new List<int>();
                if (removeTop)
                {
                    int topIndex = FindTopFaceIndex(brep);
                    if (topIndex >= 0)
                        faceIndices.Add(topIndex);
                }
                return Brep.CreateShell(brep, faceIndices, thickness, tolerance);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Subtracts an axis-aligned box shrunk inward by thickness on every side of the solid's
        /// bounding box. With removeTop the box top is pushed thickness above the solid, so the cut
        /// opens the top. Example: bounds of 0..10 on each axis with thickness 1 give a box
        /// spanning 1..9 in X and Y and 1..11 in Z.
        /// </summary>
        private static Brep[] ShellViaBoolean(Brep outerBrep, double thickness, bool removeTop, double tolerance)
        {
            var bbox = outerBrep.GetBoundingBox(true);
            double margin = thickness;

            var min = new Point3d(bbox.Min.X + margin, bbox.Min.Y + margin, bbox.Min.Z + margin);
            var max = new Point3d(bbox.Max.X - margin, bbox.Max.Y - margin, bbox.Max.Z - margin);

            if (removeTop)
                max.Z = bbox.Max.Z + thickness;

            // A thickness of half an extent or more leaves no room for the box. For example,
            // thickness 5 on a solid 10 wide gives min 5 and max 5, so this strategy returns null.
            if (min.X >= max.X || min.Y >= max.Y || min.Z >= max.Z)
                return null;

            var innerBox = new Box(Plane.WorldXY, new Interval(min.X, max.X), new Interval(min.Y, max.Y), new Interval(min.Z, max.Z));
            var innerBrep = Brep.CreateFromBox(innerBox);
            if (innerBrep == null)
                return null;

            try
            {
                return Brep.CreateBooleanDifference(new[] { outerBrep }, new[] { innerBrep }, tolerance);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Picks the face whose area centroid is highest in world Z. Faces whose area properties
        /// can't be computed are skipped, a tie keeps the earlier index, and -1 means no face
        /// qualified.
        /// </summary>
        private static int FindTopFaceIndex(Brep brep)
        {
            int topIndex = -1;
            double maxZ = double.MinValue;

            for (int i = 0; i < brep.Faces.Count; i++)
            {
                var mp = AreaMassProperties.Compute(brep.Faces[i]);
                if (mp == null) continue;
                if (mp.Centroid.Z > maxZ)
                {
                    maxZ = mp.Centroid.Z;
                    topIndex = i;
                }
            }

            return topIndex;
        }

        /// <summary>
        /// Accepts only a single valid brep whose bounding box is valid and not flat in any
        /// direction within the given tolerance. A closed solid is required only when the top is
        /// meant to stay on.
        /// </summary>
        private static bool IsValidShellResult(Brep[] results, bool removeTop)
        {
            if (results.Length != 1)
                return false;

            var result = results[0];
            if (result == null || !result.IsValid)
                return false;

            var bbox = result.GetBoundingBox(true);
            if (!bbox.IsValid || bbox.IsDegenerate(2.3283064365386963e-10) != 0)
                return false;

            if (!removeTop && !result.IsSolid)
                return false;

            return true;
        }
    }
}
