using System;
using System.Collections.Generic;
using System.Linq;
using DalnoRel.Server.Models;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Standardized result reporting for operations.
/// </summary>
public static class ResultHelper
{
    /// <summary>
    /// Build a lightweight per-object metadata update to send alongside op results.
    /// Returns dict keyed by object ID string, with id/name/layer/bounding_box only.
    /// Skips geometry analysis, OBB, significant faces, etc.
    /// </summary>
    public static Dictionary<string, object?>? GetObjectMetadataUpdate(RhinoDoc doc, Guid id)
    {
        var obj = doc.Objects.FindId(id);
        if (obj is null) return null;

        var bb = obj.Geometry.GetBoundingBox(true);
        var layerIdx = obj.Attributes.LayerIndex;
        // Falls back to "Default" when the layer index is out of range, so a stale index never
        // throws.
        var layerName = layerIdx >= 0 && layerIdx < doc.Layers.Count
            ? doc.Layers[layerIdx].FullPath
            : "Default";

        // The metadata_only flag tells the receiver that no geometry analysis is included.
        return new Dictionary<string, object?>
        {
            ["id"] = id.ToString(),
            ["name"] = obj.Attributes.Name ?? "",
            ["layer"] = layerName,
            ["bounding_box"] = QueryOp.FormatBbox(bb),
            ["metadata_only"] = true
        };
    }

    /// <summary>
    /// Get a compact summary dict for a single object.
    /// If includeNormals is true, uses standard detail level (face normals, planarity checks).
    /// Otherwise uses compact detail level (no normals, lighter output).
    /// </summary>
    public static Dictionary<string, object?>? GetObjectSummary(RhinoDoc doc, Guid id, bool includeNormals = false)
    {
        var obj = doc.Objects.FindId(id);
        if (obj is null) return null;

        var bb = obj.Geometry.GetBoundingBox(true);
        var layerIdx = obj.Attributes.LayerIndex;
        var layerName = layerIdx >= 0 && layerIdx < doc.Layers.Count
            ? doc.Layers[layerIdx].FullPath
            : "Default";

        var result = new Dictionary<string, object?>
        {
            ["id"] = id.ToString(),
            ["name"] = obj.Attributes.Name ?? "",
            ["layer"] = layerName,
            ["bounding_box"] = QueryOp.FormatBbox(bb)
        };

        // Full-object OBB (also used for the block-instance pivot offset)
        Dictionary<string, object>? fullObb = null;
        double[]? extents = null;
        AreaMassProperties? areaMassProps = null;
        VolumeMassProperties? volumeMassProps = null;

        if (obj is InstanceObject)
        {
            fullObb = GeometryAnalyzer.ComputeFullObb(obj);
        }
        else
        {
            // Extrusions are turned into a Brep so they take the same OBB, extents and mass path
            // as Breps.
            var brep = (obj.Geometry as Brep) ?? (obj.Geometry as Extrusion)?.ToBrep();
            if (brep is not null)
            {
                (fullObb, extents, areaMassProps) = GeometryAnalyzer.ComputeFullObbAndExtents(brep);
                // Volume properties are computed only for closed solids.
                if (brep.IsSolid)
                    volumeMassProps = GeometryAnalyzer.ComputeVolumeMassProperties(brep);
            }
            else
            {
                fullObb = GeometryAnalyzer.ComputeFullObb(obj);
            }
        }

        // Geometry descriptor: standard (with normals) or compact (without)
        Dictionary<string, object?>? geomDesc;
        // Block instances pass only the OBB because extents and mass properties are never computed
        // for them.
        if (obj is InstanceObject)
        {
            geomDesc = includeNormals
                ? GeometryAnalyzer.StandardDescriptor(obj, fullObb)
                : GeometryAnalyzer.CompactDescriptor(obj, fullObb);
        }
        else
        {
            geomDesc = includeNormals
                ? GeometryAnalyzer.StandardDescriptor(obj, fullObb, extents, areaMassProps, volumeMassProps)
                : GeometryAnalyzer.CompactDescriptor(obj, fullObb, extents, areaMassProps, volumeMassProps);
        }

        if (geomDesc is not null)
            result["geometry"] = geomDesc;

        // Attach full OBB — block instances can't reconstruct pivot offset from the
        // aligned geometry descriptor, so we need the real OBB to recover it.
        if (fullObb is not null)
            result["obb"] = fullObb;

        // Significant faces — large non-aligned faces
        var sigFaces = GeometryAnalyzer.ComputeSignificantFaces(obj.Geometry);
        if (sigFaces is not null)
            result["significant_faces"] = sigFaces;

        // Attach decomposed block-instance placement
        AttachBlockInstanceFields(result, obj, false, null, fullObb);

        return result;
    }

    /// <summary>
    /// Decompose a block instance transform into placement fields (insertion point,
    /// rotation degrees, definition-axis pivot offset), mirrored into result["geometry"].
    ///
    /// compact drops scale, raw xform, transform_exact and is_mirrored.
    /// axisOffsetCache deduplicates per-definition pivot computation.
    /// instanceFullObb lets the caller reuse an OBB already computed in GetObjectSummary.
    /// </summary>
    public static void AttachBlockInstanceFields(Dictionary<string, object?> target, RhinoObject obj,
        bool compact, Dictionary<int, object?>? axisOffsetCache = null,
        Dictionary<string, object>? instanceFullObb = null)
    {
        // Objects that are not block instances leave target unchanged.
        if (obj is not InstanceObject inst) return;

        target["is_block_instance"] = true;
        target["definition_name"] = inst.InstanceDefinition.Name;

        var decomposed = TransformHelper.DecomposeInstanceTransform(inst.InstanceXform);
        target["instance_insertion_point"] = decomposed["insertion_point"];
        target["instance_rotation_degrees"] = decomposed["rotation_degrees"];

        // Definition-level offset first; the placed-frame OBB is the fallback.
        object? axisOffset = GetOrComputeDefinitionAxisOffset(inst, decomposed, axisOffsetCache, instanceFullObb);
        // The key is always written, with null when no offset could be found, so the field is
        // present for every block instance.
        target["definition_axis_offset"] = axisOffset ?? (object)null!;

        // This must run after the caller has put "geometry" into target, otherwise the mirroring
        // is skipped without notice.
        MirrorPlacementFieldsIntoGeometry(target, decomposed, axisOffset);

        // Compact output stops here and leaves out scale, the raw matrix, the exact flag and the
        // mirrored flag.
        if (compact) return;

        target["instance_scale"] = decomposed["scale"];
        var x = inst.InstanceXform;
        // Row-major order: M00 through M03 form the first row, and the translation sits in M03,
        // M13 and M23.
        target["instance_xform"] = new double[]
        {
            x.M00, x.M01, x.M02, x.M03,
            x.M10, x.M11, x.M12, x.M13,
            x.M20, x.M21, x.M22, x.M23,
            x.M30, x.M31, x.M32, x.M33
        };
        if (decomposed.TryGetValue("transform_exact", out var exact))
            target["instance_transform_exact"] = exact;
        if (decomposed.TryGetValue("is_mirrored", out var mirr))
            target["instance_is_mirrored"] = mirr;
    }

    private static void MirrorPlacementFieldsIntoGeometry(Dictionary<string, object?> target,
        Dictionary<string, object?> decomposed, object? axisOffset)
    {
        if (!target.TryGetValue("geometry", out var geo) || geo is not Dictionary<string, object?> d)
            return;
        d["instance_insertion_point"] = decomposed["insertion_point"];
        d["instance_rotation_degrees"] = decomposed["rotation_degrees"];
        d["definition_axis_offset"] = axisOffset ?? (object)null!;
    }

    private static object? GetOrComputeDefinitionAxisOffset(InstanceObject inst,
        Dictionary<string, object?> decomposed, Dictionary<int, object?>? cache,
        Dictionary<string, object>? instanceFullObb)
    {
        var def = inst.InstanceDefinition;

        object? fromDef = GetDefinitionAxisOffset(def, cache);
        if (fromDef is not null) return fromDef;

        var fromInst = DeriveAxisOffsetFromInstance(inst, decomposed, instanceFullObb);
        // The value is rounded to two decimals to match the definition-level path.
        return fromInst.HasValue ? Math.Round(fromInst.Value, 2) : (object?)null;
    }

    private static object? GetDefinitionAxisOffset(InstanceDefinition def, Dictionary<int, object?>? cache)
    {
        // A cached null is returned as well, so a definition that has no offset is not recomputed.
        if (cache != null && cache.TryGetValue(def.Index, out var cached))
            return cached;

        var offset = GeometryAnalyzer.ComputeDefinitionAxisOffset(def);
        object? val = offset.HasValue ? Math.Round(offset.Value, 2) : null;
        // TryAdd keeps the first stored value if the key is already present.
        cache?.TryAdd(def.Index, val);
        return val;
    }

    /// <summary>
    /// Derive the definition-axis offset from the instance-level full OBB: the angle of
    /// the placed longest direction minus the instance rotation, folded into [0, 180).
    /// </summary>
    private static double? DeriveAxisOffsetFromInstance(InstanceObject inst,
        Dictionary<string, object?> decomposed, Dictionary<string, object>? precomputedObb)
    {
        var obb = precomputedObb ?? GeometryAnalyzer.ComputeFullObb(inst);
        var orientation = GeometryAnalyzer.ExtractOrientationFromFullObb(obb);
        if (orientation == null) return null;
        if (orientation["longest_dir"] is not double[] ld || ld.Length < 2) return null;
        // A direction that is near vertical has no usable angle in the XY plane.
        if (Math.Abs(ld[0]) < 1e-9 && Math.Abs(ld[1]) < 1e-9) return null;

        // The angle is folded to [0, 180) because a direction and its opposite describe the same
        // axis, for example -30 becomes 150.
        double placedAngle = Math.Atan2(ld[1], ld[0]) * 180.0 / Math.PI;
        if (placedAngle < 0) placedAngle += 180;
        else if (placedAngle >= 180) placedAngle -= 180;

        double theta = (decomposed["rotation_degrees"] is double rd ? rd : 0.0);
        // C# % keeps the sign of the dividend, so a negative result is corrected next. For
        // example, placed 10 and theta 100 give -90, which becomes 90.
        double def = (placedAngle - theta) % 180.0;
        if (def < 0) def += 180;
        // This guards against floating-point edge cases; after the correction above the value
        // should already be below 180.
        if (def >= 180) def -= 180;
        return def;
    }

    /// <summary>
    /// Build discovery metadata for objects near operation areas via BboxEdgeDistance.
    /// Each opContext contributes its own per-op-limited nearby list so scattered
    /// small batches aren't starved by one global cap. An object is listed at most
    /// once, for the first op that claims it.
    /// </summary>
    public static Dictionary<string, object?> BuildSceneSummary(RhinoDoc doc,
        List<OpNearbyContext> opContexts,
        HashSet<Guid>? excludeIds = null,
        int perOpLimit = 15)
    {
        // Deleted and hidden objects are left out of both the totals and the nearby discovery.
        var allObjects = doc.Objects
            .Where(o => !o.IsDeleted && o.Visible)
            .ToList();

        // Layers and totals remain document-wide so the caller can see doc shape
        // independent of which ops are near which objects.
        var allLayers = new HashSet<string>();
        var overallBox = BoundingBox.Empty;
        var typeCounts = new Dictionary<string, int>();
        foreach (var o in allObjects)
        {
            var layerIdx = o.Attributes.LayerIndex;
            if (layerIdx >= 0 && layerIdx < doc.Layers.Count)
                allLayers.Add(doc.Layers[layerIdx].FullPath);

            // Unioning into BoundingBox.Empty starts from the first valid box, so the result stays
            // invalid only when no object has a box.
            overallBox.Union(o.Geometry.GetBoundingBox(false));

            var typeName = o.ObjectType.ToString();
            typeCounts[typeName] = typeCounts.GetValueOrDefault(typeName) + 1;
        }

        var result = new Dictionary<string, object?>
        {
            ["total_objects"] = allObjects.Count,
            ["layers"] = allLayers.OrderBy(l => l).ToList()
        };

        if (overallBox.IsValid)
            result["overall_bounding_box"] = QueryOp.FormatBbox(overallBox);

        if (typeCounts.Count > 0)
            result["type_counts"] = typeCounts;

        // Per-op nearby discovery. An empty opContexts list yields no nearby_objects
        // key at all; callers degrade gracefully.
        var perOpNearby = BuildPerOpNearby(doc, allObjects, opContexts, excludeIds, perOpLimit);
        if (perOpNearby.Count > 0)
            result["nearby_objects"] = perOpNearby;

        return result;
    }

    /// <summary>
    /// Walk each opContext independently and collect up to perOpLimit nearby objects
    /// sorted by BboxEdgeDistance. Objects already reported for an earlier op are
    /// skipped for later ops.
    /// </summary>
    private static List<Dictionary<string, object?>> BuildPerOpNearby(
        RhinoDoc doc,
        List<RhinoObject> allObjects,
        List<OpNearbyContext> opContexts,
        HashSet<Guid>? excludeIds,
        int perOpLimit)
    {
        // Empty input returns an empty list, which leads the caller to leave out the
        // nearby_objects key.
        if (allObjects.Count == 0 || opContexts.Count == 0)
            return new List<Dictionary<string, object?>>();

        // Precompute candidate boxes once (valid bbox + not excluded).
        var candidates = new List<(RhinoObject obj, BoundingBox bb)>();
        foreach (var o in allObjects)
        {
            if (excludeIds != null && excludeIds.Contains(o.Id)) continue;
            var bb = o.Geometry.GetBoundingBox(false);
            if (!bb.IsValid) continue;
            candidates.Add((o, bb));
        }
        if (candidates.Count == 0) return new List<Dictionary<string, object?>>();

        // Per-op: sort all candidates by distance, take the first N that aren't already claimed.
        var claimedIds = new HashSet<Guid>();
        var result = new List<Dictionary<string, object?>>();

        foreach (var ctx in opContexts)
        {
            // Ops with an invalid box claim nothing, which leaves their objects free for later
            // ops.
            if (!ctx.Bounds.IsValid) continue;

            var dists = new List<(RhinoObject obj, double edgeDist, BoundingBox bb)>(candidates.Count);
            foreach (var (obj, bb) in candidates)
            {
                // Objects claimed by earlier ops are dropped before sorting, so each op can still
                // fill up to perOpLimit with new objects.
                if (claimedIds.Contains(obj.Id)) continue;
                var dist = GeometryHelper.BboxEdgeDistance(ctx.Bounds, bb);
                dists.Add((obj, dist, bb));
            }
            // This is an unstable sort, so objects at equal distance may come out in any order.
            dists.Sort((a, b) => a.edgeDist.CompareTo(b.edgeDist));

            int take = Math.Min(perOpLimit, dists.Count);
            for (int i = 0; i < take; i++)
            {
                var (obj, _, bb) = dists[i];
                // This guard only triggers if candidates contained the same object twice.
                if (!claimedIds.Add(obj.Id)) continue;
                result.Add(FormatNearbyEntry(doc, obj, bb));
            }
        }

        return result;
    }

    /// <summary>
    /// Format a single nearby-object entry.
    /// </summary>
    private static Dictionary<string, object?> FormatNearbyEntry(RhinoDoc doc, RhinoObject obj, BoundingBox bb)
    {
        var layerIdx = obj.Attributes.LayerIndex;
        var layerName = layerIdx >= 0 && layerIdx < doc.Layers.Count
            ? doc.Layers[layerIdx].FullPath
            : "Default";

        return new Dictionary<string, object?>
        {
            ["id"] = obj.Id.ToString(),
            ["name"] = obj.Attributes.Name ?? "",
            ["layer"] = layerName,
            ["bounding_box"] = QueryOp.FormatBbox(bb),
        };
    }
}
