using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using DalnoRel.Server.Models;

namespace DalnoRel.Server.Ops;

/// <summary>Brep boolean operations: union, difference, intersection.</summary>
public class BooleanOp : IOp
{
    public string Name => "boolean";

    public OpResult Execute(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var type = ArgHelper.GetString(args, "type");
        return type switch
        {
            "union" => DoUnion(doc, args, refs),
            "difference" => DoDifference(doc, args, refs),
            "intersection" => DoIntersection(doc, args, refs),
            _ => throw new ArgumentException($"Unknown boolean type: '{type}'")
        };
    }

    private static OpResult DoUnion(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var targetIds = ArgHelper.ResolveTargets(args, refs, "targets");
        var keepInputs = ArgHelper.GetOptionalBool(args, "keep_inputs", false);

        var breps = ResolveBreps(doc, targetIds);
        var tol = doc.ModelAbsoluteTolerance;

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

        // Union has no retry or diagnostics; an empty result fails with a fixed message.
        return FinishBoolean(doc, targetIds, results, keepInputs, "union", refs);
    }

    private static OpResult DoDifference(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var targetIds = ArgHelper.ResolveTarget(args, refs); // single target
        var cutterIds = ArgHelper.ResolveTargets(args, refs, "cutters");
        var keepInputs = ArgHelper.GetOptionalBool(args, "keep_inputs", false);

        var targetBreps = ResolveBreps(doc, targetIds);
        var cutterBreps = ResolveBreps(doc, cutterIds);
        var tol = doc.ModelAbsoluteTolerance;
        var decimals = DisplayDecimals.LengthFor(tol);

        // Fail loud if any two cutters overlap each other — Rhino silently
        // "succeeds" with a result that mangles the whole target.
        var overlapError = CheckCutterOverlap(cutterBreps, cutterIds, tol, decimals);
        if (overlapError != null) return overlapError;

        var results = Brep.CreateBooleanDifference(targetBreps, cutterBreps, tol);

        // Rhino sometimes refuses geometrically valid inputs outright (a common case: a
        // cutter whose faces are coplanar with the target). Stretching a cutter contained
        // in the targets' bounding box past that box is a safe way to retry. Only applied
        // when all inputs are valid closed solids.
        var autoExtended = new List<int>();
        // The retry runs only when the first difference gave nothing; a nonempty result is never
        // replaced by one built from stretched cutters.
        if ((results == null || results.Length == 0) && AllInputsValid(targetBreps, cutterBreps))
        {
            var extendedCutters = TryExtendContainedCutters(targetBreps, cutterBreps, tol, autoExtended);
            if (extendedCutters != null)
                results = Brep.CreateBooleanDifference(targetBreps, extendedCutters, tol);
        }

        if (results == null || results.Length == 0)
        {
            // The message lists each input's validity and bounding box, so a caller can tell
            // broken geometry apart from inputs that simply do not touch.
            var diag = DiagnoseBreps("difference", targetBreps, cutterBreps, tol);
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo
                {
                    Code = "BOOLEAN_FAILED",
                    Message = diag
                }
            };
        }

        var consumedIds = new List<Guid>(targetIds);
        consumedIds.AddRange(cutterIds);
        // Indices recorded in autoExtended refer to positions in cutterIds, because cutterBreps
        // was resolved from cutterIds in the same order.
        return FinishBoolean(doc, consumedIds, results, keepInputs, "difference", refs, NameExtendedCutters(cutterIds, autoExtended));
    }

    private static List<string>? NameExtendedCutters(List<Guid> cutterIds, List<int> extendedIndices)
    {
        if (extendedIndices.Count == 0) return null;
        var names = new List<string>(extendedIndices.Count);
        foreach (var i in extendedIndices) names.Add(cutterIds[i].ToString());
        return names;
    }

    private static OpResult DoIntersection(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var targetIds = ArgHelper.ResolveTargets(args, refs, "targets");
        var keepInputs = ArgHelper.GetOptionalBool(args, "keep_inputs", false);

        if (targetIds.Count < 2)
            throw new ArgumentException("Boolean intersection requires at least 2 targets");

        var breps = ResolveBreps(doc, targetIds);
        var tol = doc.ModelAbsoluteTolerance;

        // First target intersected with all others
        var firstSet = new[] { breps[0] };
        // Order matters: the first target is the left operand, and each other target in turn is
        // intersected with what the ones before it share, so the result is the region common to all.
        var restSet = breps.Skip(1).ToArray();
        Brep[]? results = firstSet;
        foreach (var other in restSet)
            if (results is { Length: > 0 }) results = Brep.CreateBooleanIntersection(results, new[] { other }, tol);

        if (results == null || results.Length == 0)
        {
            var diag = DiagnoseBreps("intersection", firstSet, restSet, tol);
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo
                {
                    Code = "BOOLEAN_FAILED",
                    Message = diag
                }
            };
        }

        return FinishBoolean(doc, targetIds, results, keepInputs, "intersection", refs);
    }

    // ── Helpers ──

    /// <summary>All inputs valid closed solids — the gate for the containment-extend retry.</summary>
    private static bool AllInputsValid(Brep[] firstSet, Brep[] secondSet)
    {
        foreach (var b in firstSet)
            if (!b.IsValid || !b.IsSolid) return false;
        foreach (var b in secondSet)
            if (!b.IsValid || !b.IsSolid) return false;
        return true;
    }

    /// <summary>
    /// Rebuilds any cutter fully contained within the targets' bounding box as a copy
    /// stretched along <em>one</em> axis — the axis of the bounding-box face the cutter sits
    /// nearest to — so that it reaches past that face by a tenth of its own size on that
    /// axis. Cutters that don't pass the containment test, or are thinner than the
    /// tolerance on that axis, are returned untouched. Appends the index of each extended
    /// cutter to <paramref name="extendedIndices"/>; returns null if none qualified.
    /// </summary>
    private static Brep[]? TryExtendContainedCutters(Brep[] targets, Brep[] cutters, double tolerance, List<int> extendedIndices)
    {
        var targetBox = BoundingBox.Empty;
        foreach (var t in targets) targetBox.Union(t.GetBoundingBox(accurate: true));

        var extended = new Brep[cutters.Length];
        for (var ci = 0; ci < cutters.Length; ci++)
        {
            var cutBox = cutters[ci].GetBoundingBox(accurate: true);
            if (!IsContained(targetBox, cutBox, tolerance))
            {
                // Cutters that are not contained keep their original reference; only extended ones
                // are duplicated, so the array mixes the inputs with new copies.
                extended[ci] = cutters[ci];
                continue;
            }

            // Gaps from each cutter face to the matching box face, ordered minX, maxX, minY, maxY,
            // minZ, maxZ, so index / 2 picks the axis used below.
            var faceGaps = new[]
            {
                cutBox.Min.X - targetBox.Min.X, targetBox.Max.X - cutBox.Max.X,
                cutBox.Min.Y - targetBox.Min.Y, targetBox.Max.Y - cutBox.Max.Y,
                cutBox.Min.Z - targetBox.Min.Z, targetBox.Max.Z - cutBox.Max.Z
            };
            var nearestFace = 0;
            for (var fi = 1; fi < faceGaps.Length; fi++)
                if (faceGaps[fi] < faceGaps[nearestFace]) nearestFace = fi;

            var center = cutBox.Center;
            var dims = cutBox.Max - cutBox.Min;
            var nearestDim = nearestFace < 2 ? dims.X : (nearestFace < 4 ? dims.Y : dims.Z);
            // A cutter flatter than tolerance on that axis would give a huge or infinite factor
            // when divided by its size, so it is left as is.
            if (nearestDim < tolerance)
            {
                extended[ci] = cutters[ci];
                continue;
            }

            var clearance = faceGaps[nearestFace] + nearestDim * 0.1;
            // A blind cut, whose far end lies inside the box, is scaled about that far end, so only
            // the near end grows, by clearance, and the cut gets no deeper. A cut flush with the box
            // at both ends is scaled about its centre, so each end grows by clearance. Example: a
            // cutter from 8 to 18 on X, box from 6 to 30, gives clearance 2 + 1 = 3 and factor
            // (10 + 3) / 10 = 1.3 about 18, so it becomes 5 to 18 and pokes 1 past the box edge at 6.
            var blind = faceGaps[nearestFace ^ 1] > tolerance;
            var factor = (nearestDim + (blind ? 1.0 : 2.0) * clearance) / nearestDim;
            var anchor = !blind ? center : nearestFace % 2 == 0 ? cutBox.Max : cutBox.Min;
            var axisIndex = nearestFace / 2; // 0=X, 1=Y, 2=Z
            var sx = axisIndex == 0 ? factor : 1.0;
            var sy = axisIndex == 1 ? factor : 1.0;
            var sz = axisIndex == 2 ? factor : 1.0;
            var xform = Transform.Scale(new Plane(anchor, Vector3d.XAxis, Vector3d.YAxis), sx, sy, sz);
            var scaled = cutters[ci].DuplicateBrep();
            scaled.Transform(xform);
            extended[ci] = scaled;
            extendedIndices.Add(ci);
        }

        // Null tells the caller a retry would repeat the same inputs, so the second boolean is
        // skipped.
        return extendedIndices.Count > 0 ? extended : null;
    }

    /// <summary>
    /// Limits are padded by tolerance, so a cutter flush with a box face, or slightly past it
    /// within tolerance, still counts as contained.
    /// </summary>
    private static bool IsContained(BoundingBox outer, BoundingBox inner, double tol) =>
        inner.Min.X > outer.Min.X - tol && inner.Max.X < outer.Max.X + tol &&
        inner.Min.Y > outer.Min.Y - tol && inner.Max.Y < outer.Max.Y + tol &&
        inner.Min.Z > outer.Min.Z - tol && inner.Max.Z < outer.Max.Z + tol;

    /// <summary>
    /// Builds a detailed diagnostic string from input breps and tolerance.
    /// Always includes per-brep validity info so the caller can tell if geometry is broken.
    /// </summary>
    private static string DiagnoseBreps(string opName, Brep[] setA, Brep[] setB, double tolerance)
    {
        var parts = new List<string>();
        parts.Add($"Boolean {opName} produced no result.");

        for (int i = 0; i < setA.Length; i++)
        {
            var b = setA[i];
            parts.Add($"setA[{i}]: valid={b.IsValid}, solid={b.IsSolid}, manifold={b.IsManifold}, orient={b.SolidOrientation}, faces={b.Faces.Count}, bbox={b.GetBoundingBox(accurate: true)}");
        }
        for (int i = 0; i < setB.Length; i++)
        {
            var b = setB[i];
            parts.Add($"setB[{i}]: valid={b.IsValid}, solid={b.IsSolid}, manifold={b.IsManifold}, orient={b.SolidOrientation}, faces={b.Faces.Count}, bbox={b.GetBoundingBox(accurate: true)}");
        }
        parts.Add($"tolerance={tolerance}");

        return string.Join(" | ", parts);
    }

    /// <summary>
    /// Measures each pair of cutters directly (Brep.CreateBooleanIntersection plus the
    /// overlap volume of the intersection regions) and returns an error result naming every
    /// overlapping pair. Returns null when every pair is clean.
    /// </summary>
    private static OpResult? CheckCutterOverlap(Brep[] cutters, List<Guid> cutterIds, double tolerance, int lengthDecimals)
    {
        // With fewer than two cutters there are no pairs, so no overlap can be reported.
        if (cutters.Length < 2) return null;

        var pairs = new List<Dictionary<string, object?>>();
        for (var i = 0; i < cutters.Length; i++)
            for (var j = i + 1; j < cutters.Length; j++)
            {
                var pair = MeasureCutterPairOverlap(cutters[i], cutters[j], cutterIds[i].ToString(), cutterIds[j].ToString(), tolerance, lengthDecimals);
                if (pair != null) pairs.Add(pair);
            }

        if (pairs.Count == 0) return null;

        return new OpResult
        {
            Ok = false,
            Error = new ErrorInfo
            {
                Code = "CUTTER_OVERLAP",
                Message = "Boolean difference rejected: overlapping cutters detected"
            },
            Data = new Dictionary<string, object?>
            {
                ["pair_count"] = pairs.Count,
                ["pairs"] = pairs,
                ["required_action"] = "fix_layout"
            }
        };
    }

    private static Dictionary<string, object?>? MeasureCutterPairOverlap(Brep cutterA, Brep cutterB,
        string idA, string idB, double tolerance, int lengthDecimals)
    {
        // Cheap AABB pre-filter — spares a Brep boolean intersect per pair when the
        // two cutters' bounding boxes don't even touch.
        var bboxA = cutterA.GetBoundingBox(accurate: false);
        var bboxB = cutterB.GetBoundingBox(accurate: false);
        // Invalid boxes skip the filter and fall through to the full intersection instead of being
        // treated as disjoint.
        if (bboxA.IsValid && bboxB.IsValid && !GeometryHelper.BboxOverlaps(bboxA, bboxB)) return null;

        var overlaps = Brep.CreateBooleanIntersection(cutterA, cutterB, tolerance);
        if (overlaps == null || overlaps.Length == 0) return null;

        // Region entries may be null when measuring fails; the volume call gets nulls as they are,
        // and a null total counts as no overlap.
        var regions = new CollisionEngineCore.BooleanRegion?[overlaps.Length];
        double totalOverlapVol;
        try
        {
            for (var i = 0; i < overlaps.Length; i++)
                regions[i] = CollisionEngine.MeasureRegion(overlaps[i])?.Region;
            totalOverlapVol = CollisionEngineCore.CutterOverlapVolume(regions, tolerance, Log.Warn) ?? 0.0;
        }
        finally
        {
            // The intersection breps are only needed for measuring and are disposed even if
            // measuring throws.
            foreach (var ov in overlaps) ov?.Dispose();
        }

        if (totalOverlapVol <= 0.0) return null;

        using var massA = VolumeMassProperties.Compute(cutterA);
        var volA = WireNumeric.FiniteOr(massA?.Volume, 0.0);
        // The percentage is relative to cutter A only, so swapping the pair changes it. A zero or
        // non-finite volume gives 0 rather than dividing by zero.
        var overlapPct = volA > 0.0 ? (int)Math.Round(100.0 * totalOverlapVol / Math.Abs(volA)) : 0;
        return new Dictionary<string, object?>
        {
            ["cutter_a"] = idA,
            ["cutter_b"] = idB,
            ["overlap_pct"] = overlapPct,
            ["overlap_volume"] = WireNumeric.RoundMeasure(totalOverlapVol, lengthDecimals)
        };
    }

    private static Brep[] ResolveBreps(RhinoDoc doc, List<Guid> ids)
    {
        var breps = new List<Brep>();
        foreach (var id in ids)
        {
            var obj = doc.Objects.FindId(id) ?? throw new ArgumentException($"Object {id} not found");
            if (obj is not Rhino.DocObjects.BrepObject bo)
                throw new ArgumentException($"Object {id} is {obj.ObjectType}, expected a Brep (solid). Boolean operations only work on closed polysurfaces.");

            // Works on a copy, so splitting, flipping and compacting never change the objects in
            // the document.
            var b = bo.BrepGeometry.DuplicateBrep();

            // Split kinky faces before the boolean.
            b.Faces.SplitKinkyFaces(RhinoMath.ToRadians(1.0), joinIdenticalAdjacentSrfs: true);

            // An inward-facing solid is flipped so every input points outward before the boolean,
            // since a reversed solid would swap inside and outside.
            if (b.SolidOrientation == BrepSolidOrientation.Inward)
                b.Flip();

            b.Compact();
            breps.Add(b);
        }
        return breps.ToArray();
    }

    private static OpResult FinishBoolean(RhinoDoc doc, List<Guid> inputIds, Brep[] results,
        bool keepInputs, string opType, RefStore refs,
        List<string>? autoExtendedCutters = null)
    {
        // Get attributes from first input before deleting.
        var firstAttrs = GeometryHelper.DescendantAttributes(doc.Objects.FindId(inputIds[0]), opType);

        // Delete inputs
        List<string>? consumedIds = null;
        if (!keepInputs)
        {
            consumedIds = new List<string>(inputIds.Count);
            foreach (var id in inputIds)
            {
                doc.Objects.Delete(id, quiet: true);
                consumedIds.Add(id.ToString());
            }
            // Ref entries are removed together with the deleted objects, so later commands cannot
            // resolve stale ids.
            refs.RemoveIds(inputIds);
        }

        // Add results
        var resultIds = new List<string>();
        var resultDetails = new List<Dictionary<string, object?>>();
        foreach (var r in results)
        {
            var newId = doc.Objects.AddBrep(r, firstAttrs);
            // A failure here returns after the inputs may already be deleted and earlier results
            // added; nothing is rolled back.
            if (newId == Guid.Empty)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo
                    {
                        Code = "ADD_FAILED",
                        Message = "Failed to add boolean result to document"
                    }
                };

            resultIds.Add(newId.ToString());
            var info = new Dictionary<string, object?>
            {
                ["id"] = newId.ToString(),
                ["is_solid"] = r.IsSolid,
                ["is_manifold"] = r.IsManifold,
                ["face_count"] = r.Faces.Count
            };
            resultDetails.Add(info);
        }

        var data = new Dictionary<string, object?>
        {
            ["results"] = resultDetails
        };
        if (autoExtendedCutters != null)
            data["auto_extended_cutters"] = autoExtendedCutters;

        return new OpResult
        {
            Ok = true,
            CreatedIds = resultIds,
            ConsumedIds = consumedIds,
            Data = data
        };
    }
}
