using DalnoRel.Server.Models;

namespace DalnoRel.Server;

/// <summary>
/// Pure-data transform of a <see cref="SceneDiffAccumulator.DrainResult"/>
/// into the JSON-serializable object the wire format wants.
/// </summary>
/// <remarks>
/// <para>
/// No Rhino references: every output value is a number, string, bool, or
/// list or dictionary of those. The returned object can therefore be
/// marshaled off the Rhino main thread without touching RhinoCommon.
/// </para>
/// <para>
/// The structured <see cref="TransformDiffResult"/> on each
/// <see cref="RawTransformRecord"/> is decomposed server-side. Ambiguous
/// matrices yield no <c>transform</c> field, and Claude falls back on the
/// bbox deltas.
/// </para>
/// </remarks>
internal static class SceneDiffFormatter
{
    /// <summary>
    /// Per-command accumulator. The undo and redo flags are sticky: any single diff marked undo or
    /// redo sets them for the whole command.
    /// </summary>
    private sealed class CommandBucket
    {
        public List<object> Added { get; } = new();
        public List<string> Removed { get; } = new();
        public List<object> Modified { get; } = new();
        public bool HasUndo { get; set; }
        public bool HasRedo { get; set; }
    }

    /// <remarks>
    /// <para>
    /// <paramref name="completedCommands"/> maps
    /// {cmdInstanceTag → (echo, result, undo, redo)} so each bucket can be
    /// decorated with the command name and status.
    /// </para>
    /// <para>
    /// For ambiguous matrices <see cref="TransformDecomposer.Decompose"/>
    /// returns null and the per-object <c>transform</c> field is omitted.
    /// Claude then falls back on the bbox deltas already in the entry.
    /// </para>
    /// <para>
    /// Attributes are joined onto modified objects server-side. Attribute
    /// updates whose GUID has no modification entry produce an orphan
    /// attribute-only entry in the same <c>cmdInstanceTag</c> bucket.
    /// </para>
    /// </remarks>
    public static object? Format(
        SceneDiffAccumulator.DrainResult drain,
        Dictionary<string, (string echo, string result, bool undo, bool redo)> completedCommands)
    {
        // Decompose transforms first, because the modified-object formatter
        // looks them up.
        var transformLookup = new Dictionary<Guid, TransformDiffResult>();
        // Recorded for every transform, including ones that decompose to null, but it is only
        // consulted when a decomposed transform exists for the same id.
        var copyLookup = new Dictionary<Guid, bool>();
        // Commit-level transform index for copy entries: the first
        // transform seen for each copy commit is emitted with that command.
        var copyTransformLookup = new Dictionary<string, TransformDiffResult>();
        // Declared outside the loop so the condition below can assign it inline. It is stale
        // between iterations and only meaningful inside that if-block.
        string? cmdTag;

        foreach (var (transformId, rec) in drain.Transforms)
        {
            // A null result means the matrix was ambiguous. That object then gets no transform
            // field and is not eligible as the copy commit's representative transform.
            var xr = TransformDecomposer.Decompose(rec.MatrixElements, rec.IsGripEdit);
            if (xr != null)
            {
                transformLookup[transformId] = xr;
                // Pin the FIRST transform for a copy commit. Subsequent
                // same-commit transforms must not overwrite it.
                if (rec.IsCopy
                    && (cmdTag = rec.CommandInstanceTag) != null
                    && !copyTransformLookup.ContainsKey(cmdTag))
                {
                    copyTransformLookup[cmdTag] = xr;
                }
            }
            // Last write wins if the same id appears twice in the drain.
            copyLookup[transformId] = rec.IsCopy;
        }

        // Attribute lookup keyed on object Guid.
        var attrLookup = new Dictionary<Guid, RawAttributeDiff>();
        // Duplicate ids keep the last attribute diff, so only one attribute entry can ever join a
        // modified object.
        foreach (var attr in drain.Attributes)
            attrLookup[attr.Id] = attr;

        // Command-instance bucketing.
        var buckets = new Dictionary<string, CommandBucket>();

        // Ungrouped collections.
        var addedUngrouped    = new List<object>();
        var removedUngrouped  = new List<string>();
        var modifiedUngrouped = new List<object>();

        // --- Added ---
        foreach (var diff in drain.Added)
        {
            // Formatting happens before bucketing, so a tagged and an untagged diff produce the
            // same wire shape.
            var wire = FormatAdded(diff);
            if (diff.CommandInstanceTag != null)
            {
                // EnsureBucket must run before EnsureBucketFlags, which indexes the dictionary
                // directly and would throw on a missing tag.
                var bucket = EnsureBucket(buckets, diff.CommandInstanceTag);
                bucket.Added.Add(wire);
                EnsureBucketFlags(buckets, diff.CommandInstanceTag, diff);
            }
            else
            {
                addedUngrouped.Add(wire);
            }
        }

        // --- Removed ---
        foreach (var (id, cmd) in drain.Removed)
        {
            if (cmd != null)
            {
                // Removed entries carry only the id string and never touch the undo/redo flags, so
                // a command that only deletes reports undo/redo purely from completedCommands.
                EnsureBucket(buckets, cmd).Removed.Add(id);
            }
            else
            {
                removedUngrouped.Add(id);
            }
        }

        // --- Modified ---
        foreach (var diff in drain.Modified)
        {
            // Uses the transform and attribute lookups built above, which is why they must be
            // filled before this loop runs.
            var wire = FormatModified(diff, transformLookup, copyLookup, attrLookup);
            if (diff.CommandInstanceTag != null)
            {
                var bucket = EnsureBucket(buckets, diff.CommandInstanceTag);
                bucket.Modified.Add(wire);
                EnsureBucketFlags(buckets, diff.CommandInstanceTag, diff);
            }
            else
            {
                modifiedUngrouped.Add(wire);
            }
        }

        // --- Attribute-only (orphan attrs without a modification entry) ---
        foreach (var attr in drain.Attributes)
        {
            // Linear scan of Modified for each attribute, giving O(attributes × modified).
            // Attributes matching a modified id were already merged in FormatModified, so this
            // skip prevents a duplicate entry.
            if (drain.Modified.Any(m => m.Id == attr.Id)) continue;

            var wire = FormatAttributeOnly(attr);
            // An attribute diff whose every before/after pair is null produces nothing rather than
            // an empty entry.
            if (wire == null) continue;

            if (attr.CommandInstanceTag != null)
            {
                // Orphan attribute entries do not set bucket flags, because EnsureBucketFlags
                // needs a RawObjectDiff.
                EnsureBucket(buckets, attr.CommandInstanceTag).Modified.Add(wire);
            }
            else
            {
                modifiedUngrouped.Add(wire);
            }
        }

        // --- Build commands list ---
        var commands = new List<object>();
        // Command order follows Dictionary enumeration order, which is insertion order here only
        // because entries are never removed.
        foreach (var (tag, bucket) in buckets)
        {
            // A tag with diffs but no completion record still yields a command, labelled "Unknown"
            // with both flags false unless the bucket's own flags set them.
            if (!completedCommands.TryGetValue(tag, out var info))
                info = ("Unknown", "Unknown", false, false);

            // Undo/redo is the OR of the command record and the per-diff flags, so either source
            // can mark it.
            var commandDict = new Dictionary<string, object>
            {
                ["command"] = info.echo,
                ["result"]  = info.result,
                ["undo"]    = info.undo || bucket.HasUndo,
                ["redo"]    = info.redo || bucket.HasRedo,
                ["diffs"]   = new
                {
                    added    = bucket.Added,
                    removed  = bucket.Removed,
                    modified = bucket.Modified,
                },
            };

            // Only copy commits carry a command-level transform. It is the first decomposable
            // transform seen for that tag in drain order.
            if (copyTransformLookup.TryGetValue(tag, out var tlp))
                commandDict["transform"] = FormatTransform(tlp);

            commands.Add(commandDict);
        }

        // --- Check if anything changed ---
        var hasChanges = commands.Count > 0
            || addedUngrouped.Count > 0
            || removedUngrouped.Count > 0
            || modifiedUngrouped.Count > 0
            || drain.LayerChanges.Count > 0
            || drain.GroupChanges.Count > 0
            || drain.BlockDefinitionChanges.Count > 0;

        // Block-definition changes alone count as a change even though they appear only under
        // scene_index_delta.
        if (!hasChanges) return null;

        // --- Assemble final entry ---
        var entry = new Dictionary<string, object>
        {
            ["commands"]       = commands,
            ["ungrouped"]      = new
            {
                added    = addedUngrouped,
                removed  = removedUngrouped,
                modified = modifiedUngrouped,
            },
            ["layer_changes"]  = drain.LayerChanges
                .Select(FormatLayer)
                .ToList(),
            ["group_changes"]  = drain.GroupChanges
                .Select(FormatGroup)
                .ToList(),
        };

        // Scene-index deltas (layers / groups / blocks) are nested under
        // `scene_index_delta` and only present when something changed.
        var sceneIndexDelta = BuildSceneIndexDelta(drain);
        // Layer and group changes appear twice when present: in full under
        // layer_changes/group_changes, and filtered under scene_index_delta.
        if (sceneIndexDelta != null)
        {
            entry["scene_index_delta"] = sceneIndexDelta;
        }

        return entry;
    }

    /// <summary>
    /// Projects the per-cycle Layer/Group/Block diff lists into a compact
    /// payload. Returns null when none of the three lists has an entry —
    /// the caller then drops the <c>scene_index_delta</c> key entirely.
    /// </summary>
    /// <remarks>
    /// Only layer and group events of kind added, deleted or modified are
    /// included; every block definition change is included.
    /// </remarks>
    private static object? BuildSceneIndexDelta(SceneDiffAccumulator.DrainResult drain)
    {
        // Layer events other than these three strings are dropped here but still reported in
        // layer_changes.
        var layers = drain.LayerChanges
            .Where(lc => lc.Event is "added" or "deleted" or "modified")
            .Select(FormatLayerDelta)
            .ToList();

        var groups = drain.GroupChanges
            .Where(gc => gc.Event is "added" or "deleted" or "modified")
            .Select(FormatGroupDelta)
            .ToList();

        var blocks = drain.BlockDefinitionChanges
            .Select(bd => new { @event = bd.Event, name = bd.Name, instanceCountAfter = bd.InstanceCountAfter })
            .ToList();

        // All three empty means null, so the key is absent rather than holding empty lists.
        if (layers.Count == 0 && groups.Count == 0 && blocks.Count == 0) return null;

        return new { layers, groups, blocks };
    }

    /// <summary>
    /// Layer-row delta payload: identity + event type. Object counts are
    /// added when known (non-negative).
    /// </summary>
    private static object FormatLayerDelta(RawLayerDiff lc)
    {
        var dict = new Dictionary<string, object>
        {
            ["event"] = lc.Event,
            ["name"]  = lc.Name,
        };
        // Negative counts mean unknown and omit the key, so 0 is still emitted as a real count.
        if (lc.ObjectCountAfter >= 0)  dict["object_count_after"]  = lc.ObjectCountAfter;
        if (lc.ObjectCountBefore >= 0) dict["object_count_before"] = lc.ObjectCountBefore;

        return dict;
    }

    /// <summary>
    /// Group-row delta payload: identity + event type + member count.
    /// </summary>
    private static object FormatGroupDelta(RawGroupDiff gc)
    {
        return new
        {
            @event   = gc.Event,
            name     = gc.Name,
            memberCount = gc.Members.Count,
        };
    }

    // ---- per-type formatters -----------------------------------------

    private static object FormatAdded(RawObjectDiff diff)
    {
        return new
        {
            id         = diff.Id.ToString(),
            objectType = diff.ObjectType,
            name       = diff.Name,
            layer      = diff.Layer,
            bbox       = new
            {
                min = RoundArray(diff.BboxMin),
                max = RoundArray(diff.BboxMax),
            },
            metrics    = diff.Metrics,
        };
    }

    /// <summary>
    /// Emits whatever it finds for the id in the three lookups. Each optional field is independent,
    /// so any combination can appear.
    /// </summary>
    private static object FormatModified(
        RawObjectDiff diff,
        Dictionary<Guid, TransformDiffResult> transformLookup,
        Dictionary<Guid, bool> copyLookup,
        Dictionary<Guid, RawAttributeDiff> attrLookup)
    {
        var dict = new Dictionary<string, object>
        {
            ["id"]         = diff.Id.ToString(),
            ["type"]       = diff.ObjectType,
            ["name"]       = diff.Name,
            ["layer"]      = diff.Layer,
        };

        // prev_type covers ObjectType changes in a single entry rather
        // than a destroy+create pair.
        if (diff.OldObjectType != null && diff.OldObjectType != diff.ObjectType)
        {
            // Emitted only when the old type is known and differs; an unchanged type produces no
            // prev_type key.
            dict["prev_type"] = diff.OldObjectType;
        }

        // --- Transform: structured op field ---
        if (transformLookup.TryGetValue(diff.Id, out var xr))
        {
            dict["transform"] = FormatTransform(xr);

            // copy is emitted only alongside a transform. A copy flag on an id whose matrix was
            // ambiguous is dropped.
            if (copyLookup.TryGetValue(diff.Id, out var isCopy) && isCopy)
            {
                dict["copy"] = true;
            }
        }

        // --- Bbox: always the after side, the before side when known ---
        var bbox = new Dictionary<string, object>
        {
            ["after"] = new
            {
                min = RoundArray(diff.BboxMin),
                max = RoundArray(diff.BboxMax),
            },
        };
        // Both old corners must be present. A half-known before box is omitted entirely.
        if (diff.OldBboxMin != null && diff.OldBboxMax != null)
        {
            bbox["before"] = new
            {
                min = RoundArray(diff.OldBboxMin),
                max = RoundArray(diff.OldBboxMax),
            };
        }
        dict["bbox"] = bbox;

        // metrics on modified: per-key before+after so the consumer can
        // compute a delta locally without scene-state lookups.
        if (diff.Metrics != null && diff.Metrics.Count > 0)
        {
            // Null OldMetrics is allowed; every key then renders with before = null.
            dict["metrics"] = BuildModifiedMetricsWire(diff.OldMetrics, diff.Metrics);
        }

        // --- Attributes colocated with modification ---
        if (attrLookup.TryGetValue(diff.Id, out var attr))
        {
            var attrWire = BuildAttributeWire(attr);
            if (attrWire != null) dict["attributes"] = attrWire;
        }

        return dict;
    }

    /// <summary>
    /// Joins per-key before and after metric values into the wire shape.
    /// The key set is the union of both sides; a missing side is rendered
    /// as JSON null so the consumer can distinguish "added" (before null)
    /// from "removed" (after null).
    /// </summary>
    private static object BuildModifiedMetricsWire(
        Dictionary<string, object>? beforeMetrics,
        Dictionary<string, object> afterMetrics)
    {
        var dict = new Dictionary<string, object>();
        var keys = new HashSet<string>(afterMetrics.Keys);
        if (beforeMetrics != null)
        {
            foreach (var k in beforeMetrics.Keys) keys.Add(k);
        }
        foreach (var key in keys)
        {
            object? before = null;
            // Leaves before null when beforeMetrics is null or lacks the key. after is null when
            // only the before side has the key.
            beforeMetrics?.TryGetValue(key, out before);
            afterMetrics.TryGetValue(key, out var after);
            dict[key] = new { before, after };
        }
        return dict;
    }

    /// <summary>
    /// Attribute-only entries carry only the after bbox, because no geometry change was recorded
    /// for them.
    /// </summary>
    private static object? FormatAttributeOnly(RawAttributeDiff attr)
    {
        var wire = BuildAttributeWire(attr);
        if (wire == null) return null;

        return new
        {
            id         = attr.Id.ToString(),
            type       = attr.ObjectType,
            name       = attr.Name,
            layer      = attr.Layer,
            bbox       = new
            {
                after = new
                {
                    min = RoundArray(attr.BboxMin),
                    max = RoundArray(attr.BboxMax),
                },
            },
            attributes  = wire,
        };
    }

    private static object? BuildAttributeWire(RawAttributeDiff attr)
    {
        var dict = new Dictionary<string, object>();

        AddBeforeAfter(dict, "layer",      attr.OldLayerName,   attr.NewLayerName);
        AddBeforeAfter(dict, "name",       attr.OldName,       attr.NewName);
        AddBeforeAfter(dict, "color",      attr.OldColor,      attr.NewColor);
        AddBeforeAfter(dict, "color_src",  attr.OldColorSource, attr.NewColorSource);
        AddBeforeAfter(dict, "material",   attr.OldMaterial,    attr.NewMaterial);
        AddBeforeAfter(dict, "visible",    attr.OldVisible,     attr.NewVisible);
        AddBeforeAfter(dict, "locked",     attr.OldLocked,      attr.NewLocked);
        AddBeforeAfter(dict, "plot_wt",    attr.OldPlotWeight,  attr.NewPlotWeight);

        // Returning null instead of an empty dictionary lets callers omit the attributes key.
        return dict.Count > 0 ? dict : null;
    }

    private static void AddBeforeAfter(Dictionary<string, object> dict, string key, object? before, object? after)
    {
        // A pair is kept if either side is set, so a value being cleared (after null) or first set
        // (before null) still shows.
        if (before == null && after == null) return;
        dict[key] = new { before, after };
    }

    /// <summary>
    /// Serializes a decomposed transform. <c>kind</c> is always present;
    /// the other fields are emitted only when the decomposition set them.
    /// </summary>
    private static object FormatTransform(TransformDiffResult xf)
    {
        var dict = new Dictionary<string, object>
        {
            ["kind"] = xf.Kind,
        };

        if (xf.Delta       != null) dict["delta"]       = RoundArray(xf.Delta);
        if (xf.Axis        != null) dict["axis"]        = RoundArray(xf.Axis);
        // Angles round to 4 decimals, while coordinates and factors round to 6 in RoundArray.
        if (xf.AngleDeg.HasValue)   dict["angle_deg"]   = Math.Round(xf.AngleDeg.Value, 4);
        if (xf.Factors     != null) dict["factors"]     = RoundArray(xf.Factors);
        if (xf.Center      != null) dict["center"]      = RoundArray(xf.Center);

        return dict;
    }

    private static object FormatLayer(RawLayerDiff layer)
    {
        var dict = new Dictionary<string, object>
        {
            ["event"] = layer.Event,
            ["name"]  = layer.Name,
        };

        // A null or empty Changes collection leaves no changes key.
        if (layer.Changes != null && layer.Changes.Count > 0)
        {
            dict["changes"] = layer.Changes;
        }

        return dict;
    }

    private static object FormatGroup(RawGroupDiff group)
    {
        return new
        {
            @event  = group.Event,
            index   = group.Index,
            name    = group.Name,
            members = group.Members,
        };
    }

    // ---- helpers -----------------------------------------------------

    private static double[] RoundArray(double[] arr)
    {
        // Returns a new array, so the input array is not mutated. An empty input gives an empty
        // array.
        var result = new double[arr.Length];
        for (int i = 0; i < arr.Length; i++)
            result[i] = Math.Round(arr[i], 6);
        return result;
    }

    private static CommandBucket EnsureBucket(
        Dictionary<string, CommandBucket> dict, string tag)
    {
        if (!dict.TryGetValue(tag, out var bucket))
        {
            bucket = new CommandBucket();
            dict[tag] = bucket;
        }
        return bucket;
    }

    private static void EnsureBucketFlags(
        Dictionary<string, CommandBucket> dict, string tag, RawObjectDiff diff)
    {
        // Throws KeyNotFoundException if called for a tag that EnsureBucket has not created yet.
        var bucket = dict[tag]; // guaranteed exists after EnsureBucket
        if (diff.IsUndo) bucket.HasUndo = true;
        if (diff.IsRedo) bucket.HasRedo = true;
    }
}
