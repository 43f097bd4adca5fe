/*
 * Turns the buffers drained from the accumulator into the nested dictionaries and anonymous
 * objects of the scene diff payload. Partition runs first: it routes each added, removed, modified
 * and attribute-only record into a CommandBucket keyed by its command instance tag, or into the
 * ungrouped lists when the tag is null. It formats each object as it goes, using the transform,
 * copy and attribute lookups. BuildCommandEntries then turns each bucket into a command entry
 * using the completed-command metadata. BuildPayload wraps those entries with the ungrouped items,
 * layer and group changes and an optional scene index delta. The methods keep no static state;
 * each call builds new collections from its arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalnoRel.Server.Models;

namespace DalnoRel.Server;

/// <summary>
/// Internal phase helpers for <see cref="SceneDiffFormatter.Format"/>.
/// </summary>
internal static class SceneDiffFormatterPhases
{
    /// <summary>
    /// Builds a per-object attribute-change lookup keyed by object ID.
    /// </summary>
    public static Dictionary<Guid, RawAttributeDiff> BuildAttrLookup(
        List<RawAttributeDiff> attributes)
    {
        // A later diff for the same object ID overwrites an earlier one. If an object got two
        // attribute diffs before a drain, only the last one reaches FormatModified.
        var lookup = new Dictionary<Guid, RawAttributeDiff>();
        foreach (var attr in attributes)
            lookup[attr.Id] = attr;
        return lookup;
    }

    /// <summary>
    /// Partitions raw observer output into per-command buckets or ungrouped containers,
    /// formats objects, and routes attribute-only changes for objects not already changed.
    /// </summary>
    public static DiffPartition Partition(
        List<RawObjectDiff> added,
        List<(string Id, string? CommandInstanceTag)> removed,
        List<RawObjectDiff> modified,
        List<RawAttributeDiff> attributes,
        DiffLookups lookups)
    {
        var partition = new DiffPartition();

        // Buckets are created on demand by whichever record first names a tag. A command that only
        // removed objects still gets a bucket, with empty added and modified lists.
        foreach (var diff in added)
            AddAddedObject(partition, diff);

        foreach (var (id, tag) in removed)
            AddRemovedObject(partition, id, tag);

        foreach (var diff in modified)
            AddModifiedObject(partition, diff, lookups);

        // Each attribute diff is checked against the whole modified list, not against the buckets.
        // The order of these loops therefore does not change which attribute diffs are routed
        // here.
        foreach (var attr in attributes)
            AddAttributeOnlyChange(partition, attr, modified);

        return partition;
    }

    private static void AddAddedObject(DiffPartition partition, RawObjectDiff diff)
    {
        var formatted = FormatAdded(diff);
        // A null tag means the change is not attributed to any command and goes to the ungrouped
        // lists.
        string? tag = diff.CommandInstanceTag;
        if (tag != null)
        {
            var bucket = EnsureBucket(partition.CommandDiffs, tag);
            bucket.Added.Add(formatted);
            // Only added and modified object diffs raise the bucket's undo and redo flags.
            // Removals and attribute-only changes never set them.
            ApplyBucketFlags(bucket, diff);
        }
        else
        {
            partition.UngroupedAdded.Add(formatted);
        }
    }

    private static void AddRemovedObject(
        DiffPartition partition,
        string id,
        string? tag)
    {
        // Removed items are kept as bare ID strings, since the removal record carries nothing
        // else.
        if (tag is { } t)
            EnsureBucket(partition.CommandDiffs, t).Removed.Add(id);
        else
            partition.UngroupedRemoved.Add(id);
    }

    private static void AddModifiedObject(
        DiffPartition partition,
        RawObjectDiff diff,
        DiffLookups lookups)
    {
        // The formatted entry carries the transform, copy flag and attribute block found for this
        // object's ID, so no separate attribute-only entry is needed for it.
        var formatted = FormatModified(
            diff,
            lookups.TransformLookup,
            lookups.CopyLookup,
            lookups.AttrLookup);
        string? tag = diff.CommandInstanceTag;
        if (tag != null)
        {
            var bucket = EnsureBucket(partition.CommandDiffs, tag);
            bucket.Modified.Add(formatted);
            ApplyBucketFlags(bucket, diff);
        }
        else
        {
            partition.UngroupedModified.Add(formatted);
        }
    }

    private static void AddAttributeOnlyChange(
        DiffPartition partition,
        RawAttributeDiff attr,
        List<RawObjectDiff> modified)
    {
        // Objects with geometry changes already include attribute data in the modified entry.
        if (modified.Any(m => m.Id == attr.Id)) return;

        // FormatAttributeOnly returns null when no attribute has a before or after value, and such
        // a diff is dropped entirely.
        var formatted = FormatAttributeOnly(attr);
        if (formatted == null) return;

        string? tag = attr.CommandInstanceTag;
        if (tag != null)
        {
            var bucket = EnsureBucket(partition.CommandDiffs, tag);
            bucket.Modified.Add(formatted);
        }
        else
        {
            partition.UngroupedModified.Add(formatted);
        }
    }

    /// <summary>
    /// Builds the wire-ready list of per-command entries from the partition buckets.
    /// </summary>
    public static List<object?> BuildCommandEntries(
        Dictionary<string, CommandBucket> commandDiffs,
        Dictionary<string, TransformDiffResult> commandTransformLookup,
        Dictionary<string, (string Command, string Result, bool HasUndo, bool HasRedo)> completedCommands)
    {
        var commands = new List<object?>();
        foreach (var (tag, bucket) in commandDiffs)
        {
            // A tag with no completed-command metadata is reported as "Unknown" with both flags
            // false, so its undo and redo come only from the bucket.
            if (!completedCommands.TryGetValue(tag, out var meta))
            {
                meta = ("Unknown", "Unknown", false, false);
            }

            // Undo is true when either the command metadata or any added or modified diff in the
            // bucket says so. Redo works the same way.
            var cmd = new Dictionary<string, object?>
            {
                ["command"] = meta.Command,
                ["result"] = meta.Result,
                ["undo"] = meta.HasUndo || bucket.HasUndo,
                ["redo"] = meta.HasRedo || bucket.HasRedo,
                ["diffs"] = new
                {
                    added = bucket.Added,
                    removed = bucket.Removed,
                    modified = bucket.Modified,
                },
            };

            // The command-level lookup holds at most one transform per tag: the first non-null
            // decomposed transform of a copy record with that tag. Other commands get no
            // "transform" key.
            if (commandTransformLookup.TryGetValue(tag, out var xfResult))
            {
                cmd["transform"] = FormatTransform(xfResult);
            }

            commands.Add(cmd);
        }
        return commands;
    }

    /// <summary>
    /// Builds the final delta payload. Returns <c>null</c> when every bucket and
    /// collection is empty so the caller can emit the "no changes" message path.
    /// </summary>
    public static object? BuildPayload(
        List<object?> commands,
        DiffPartition partition,
        List<RawLayerDiff> layerChanges,
        List<RawGroupDiff> groupChanges,
        List<RawBlockDefinitionDiff> blockDefinitionChanges)
    {
        // Block definition changes count toward hasChanges even though they appear only inside
        // scene_index_delta. A drain holding a single block definition change still yields a
        // payload whose commands, ungrouped, layer and group lists are all empty.
        bool hasChanges = commands.Count > 0 ||
                          partition.UngroupedAdded.Count > 0 ||
                          partition.UngroupedRemoved.Count > 0 ||
                          partition.UngroupedModified.Count > 0 ||
                          layerChanges.Count > 0 ||
                          groupChanges.Count > 0 ||
                          blockDefinitionChanges.Count > 0;
        // A null return is the signal for the caller's no-changes path.
        if (!hasChanges) return null;

        var payload = new Dictionary<string, object?>
        {
            ["commands"] = commands,
            ["ungrouped"] = new
            {
                added = partition.UngroupedAdded,
                removed = partition.UngroupedRemoved,
                modified = partition.UngroupedModified,
            },
            ["layer_changes"] = layerChanges.Select(FormatLayer).ToList(),
            ["group_changes"] = groupChanges.Select(FormatGroup).ToList(),
        };

        // The delta key is omitted rather than sent empty when nothing qualifies.
        var sceneIndexDelta = BuildSceneIndexDelta(layerChanges, groupChanges, blockDefinitionChanges);
        if (sceneIndexDelta != null)
        {
            payload["scene_index_delta"] = sceneIndexDelta;
        }

        return payload;
    }

    private static object? BuildSceneIndexDelta(
        List<RawLayerDiff> layerChanges,
        List<RawGroupDiff> groupChanges,
        List<RawBlockDefinitionDiff> blockDefinitionChanges)
    {
        // Only the "added", "deleted" and "modified" events enter the index delta. Layer and group
        // changes with any other event still appear in layer_changes and group_changes.
        var relevantLayers = layerChanges
            .Where(lc => lc.Event is "added" or "deleted" or "modified")
            .Select(FormatLayerDelta)
            .ToList();
        var relevantGroups = groupChanges
            .Where(gc => gc.Event is "added" or "deleted" or "modified")
            .Select(FormatGroupDelta)
            .ToList();
        // Block definition changes are not filtered by event, so every one of them enters the
        // delta.
        var relevantBlockDefinitions = blockDefinitionChanges
            .Select(bd => new { event_type = bd.Event, name = bd.Name, instance_count_after = bd.InstanceCountAfter })
            .ToList();

        // Returns null only when all three filtered lists are empty.
        if (relevantLayers.Count == 0 && relevantGroups.Count == 0 && relevantBlockDefinitions.Count == 0)
            return null;

        return new
        {
            layers = relevantLayers,
            groups = relevantGroups,
            block_definitions = relevantBlockDefinitions,
        };
    }

    private static object FormatLayerDelta(RawLayerDiff lc)
    {
        var entry = new Dictionary<string, object?>
        {
            ["event"] = lc.Event,
            ["layer_id"] = lc.LayerId.ToString(),
            ["layer_path"] = lc.LayerPath,
        };
        // A negative count marks the value as absent. A layer with ObjectCountAfter 3 and
        // ObjectCountBefore -1 gets only object_count_after = 3.
        if (lc.ObjectCountAfter >= 0) entry["object_count_after"] = lc.ObjectCountAfter;
        if (lc.ObjectCountBefore >= 0) entry["object_count_before"] = lc.ObjectCountBefore;
        return entry;
    }

    private static object FormatGroupDelta(RawGroupDiff gc)
    {
        // The group delta reports the member count after the change, not the member IDs.
        return new { event_type = gc.Event, name = gc.Name, new_member_count = gc.Members.Count };
    }

    // -------------------------------------------------------------------------
    // Formatting helpers (shared wire-shape builders)
    // -------------------------------------------------------------------------

    private static object FormatAdded(RawObjectDiff diff)
    {
        // Added objects have no prior state, so only current values are emitted.
        return new
        {
            id = diff.Id.ToString(),
            type = diff.ObjectType,
            name = diff.Name,
            layer_id = diff.LayerId.ToString(),
            layer_path = diff.LayerPath,
            bbox = new
            {
                min = Ops.WireNumeric.RoundBox(
                    diff.BboxMin[0], diff.BboxMin[1], diff.BboxMin[2],
                    diff.BboxMax[0], diff.BboxMax[1], diff.BboxMax[2], 6),
            },
            metrics = diff.Metrics,
        };
    }

    private static object FormatModified(
        RawObjectDiff diff,
        Dictionary<Guid, TransformDiffResult> transformLookup,
        Dictionary<Guid, bool> copyLookup,
        Dictionary<Guid, RawAttributeDiff> attrLookup)
    {
        var entry = new Dictionary<string, object?>
        {
            ["id"] = diff.Id.ToString(),
            ["type"] = diff.ObjectType,
            ["name"] = diff.Name,
            ["layer_id"] = diff.LayerId.ToString(),
            ["layer_path"] = diff.LayerPath,
        };

        // prev_type appears only when the object's type actually changed. A missing old type or an
        // unchanged one leaves it out.
        if (diff.OldObjectType is not null && diff.OldObjectType != diff.ObjectType)
        {
            entry["prev_type"] = diff.OldObjectType;
        }

        // Attach transform if this object had one detected
        if (transformLookup.TryGetValue(diff.Id, out var xf))
        {
            entry["transform"] = FormatTransform(xf);
            // The copy flag is attached only together with a transform. A copy record whose matrix
            // did not decompose leaves no trace on the entry.
            if (copyLookup.TryGetValue(diff.Id, out var isCopy) && isCopy)
            {
                entry["copy"] = true;
            }
        }

        var bboxBlock = new Dictionary<string, object?>
        {
            ["after"] = Ops.WireNumeric.RoundBox(
                diff.BboxMin[0], diff.BboxMin[1], diff.BboxMin[2],
                diff.BboxMax[0], diff.BboxMax[1], diff.BboxMax[2], 6),
        };
        // The "before" box needs both old corners. If either is null, only "after" is sent.
        if (diff.OldBboxMin != null && diff.OldBboxMax != null)
        {
            bboxBlock["before"] = Ops.WireNumeric.RoundBox(
                diff.OldBboxMin[0], diff.OldBboxMin[1], diff.OldBboxMin[2],
                diff.OldBboxMax[0], diff.OldBboxMax[1], diff.OldBboxMax[2], 6);
        }
        entry["bbox"] = bboxBlock;

        // Metrics are emitted only when the current metrics are non-empty. An object whose metrics
        // became empty gets no metrics key, even if it had old values.
        if (diff.Metrics != null && diff.Metrics.Count > 0)
        {
            entry["metrics"] = BuildModifiedMetricsWire(diff.OldMetrics, diff.Metrics);
        }

        // Attach attribute changes if this object also had metadata changes
        if (attrLookup.TryGetValue(diff.Id, out var attr))
        {
            var attrBlock = BuildAttributeWire(attr);
            if (attrBlock != null) entry["attributes"] = attrBlock;
        }

        return entry;
    }

    private static object? BuildModifiedMetricsWire(
        Dictionary<string, object?>? beforeMetrics,
        Dictionary<string, object?> afterMetrics)
    {
        var wire = new Dictionary<string, object?>();
        // Keys from both sides are merged. With before {area: 2} and after {length: 5}, the wire
        // holds area {before 2, after null} and length {before null, after 5}.
        var allKeys = new HashSet<string>(afterMetrics.Keys);
        if (beforeMetrics != null)
        {
            foreach (var k in beforeMetrics.Keys) allKeys.Add(k);
        }

        foreach (var key in allKeys)
        {
            object? before = null;
            beforeMetrics?.TryGetValue(key, out before);
            // A key missing from the current metrics leaves after at its default null.
            afterMetrics.TryGetValue(key, out var after);
            wire[key] = new { before, after };
        }

        return wire;
    }

    private static object? FormatAttributeOnly(RawAttributeDiff attr)
    {
        var attrBlock = BuildAttributeWire(attr);
        if (attrBlock == null) return null;

        return new
        {
            id = attr.Id.ToString(),
            type = attr.ObjectType,
            name = attr.Name,
            layer_id = attr.LayerId.ToString(),
            layer_path = attr.LayerPath,
            bbox = new
            {
                min = Ops.WireNumeric.RoundBox(
                    attr.BboxMin[0], attr.BboxMin[1], attr.BboxMin[2],
                    attr.BboxMax[0], attr.BboxMax[1], attr.BboxMax[2], 6),
            },
            attributes = attrBlock,
        };
    }

    private static object? BuildAttributeWire(RawAttributeDiff attr)
    {
        var attrBlock = new Dictionary<string, object?>();

        // The layer block is sent when either side has an ID. Each side is null unless both its ID
        // and its path are present.
        if (attr.OldLayerId.HasValue || attr.NewLayerId.HasValue)
        {
            attrBlock["layer"] = new
            {
                before = attr.OldLayerId != null && attr.OldLayerPath != null
                    ? new { id = attr.OldLayerId.Value.ToString(), path = attr.OldLayerPath }
                    : null,
                after = attr.NewLayerId != null && attr.NewLayerPath != null
                    ? new { id = attr.NewLayerId.Value.ToString(), path = attr.NewLayerPath }
                    : null,
            };
        }

        // Each pair is sent whenever either side is non-null, even if the two values are equal.
        AddBeforeAfter(attrBlock, "name", attr.OldName, attr.NewName);
        AddBeforeAfter(attrBlock, "color", attr.OldColor, attr.NewColor);
        AddBeforeAfter(attrBlock, "color_src", attr.OldColorSource, attr.NewColorSource);
        AddBeforeAfter(attrBlock, "material", attr.OldMaterial, attr.NewMaterial);
        AddBeforeAfter(attrBlock, "visible", attr.OldVisible, attr.NewVisible);
        AddBeforeAfter(attrBlock, "locked", attr.OldLocked, attr.NewLocked);
        AddBeforeAfter(attrBlock, "plot_wt", attr.OldPlotWeight, attr.NewPlotWeight);

        var userTextChanges = attr.UserTextChanges;
        // A null or empty user-text list adds nothing. Otherwise each change becomes a key with
        // its old and new value.
        if (userTextChanges != null && userTextChanges.Count > 0)
        {
            attrBlock["user_text"] = userTextChanges.Select(c => new
            {
                key = c.Key,
                before = c.OldValue,
                after = c.NewValue,
            }).ToList();
        }

        // Returning null instead of an empty dictionary lets callers omit the attributes key, or
        // drop the attribute-only entry.
        return attrBlock.Count > 0 ? attrBlock : null;
    }

    private static void AddBeforeAfter(
        Dictionary<string, object?> dict,
        string key,
        object? before,
        object? after)
    {
        // Both values null means the field was not reported, so the key is left out.
        if (before == null && after == null) return;
        dict[key] = new { before, after };
    }

    private static object FormatTransform(TransformDiffResult xf)
    {
        // Only "kind" is always present. Each other part is added when the decomposer filled it,
        // with 6 passed as the rounding argument, or 4 for the angle.
        var t = new Dictionary<string, object?> { ["kind"] = xf.Kind };
        if (xf.Delta != null) t["delta"] = Ops.WireNumeric.RoundArray(xf.Delta, 6);
        if (xf.Axis != null) t["axis"] = Ops.WireNumeric.RoundArray(xf.Axis, 6);
        if (xf.AngleDeg.HasValue) t["angle_deg"] = Ops.WireNumeric.Round(xf.AngleDeg.Value, 4);
        if (xf.Factors != null) t["factors"] = Ops.WireNumeric.RoundArray(xf.Factors, 6);
        if (xf.Center != null) t["center"] = Ops.WireNumeric.RoundArray(xf.Center, 6);
        return t;
    }

    private static object FormatLayer(RawLayerDiff layer)
    {
        var entry = new Dictionary<string, object?>
        {
            ["event"] = layer.Event,
            ["layer_id"] = layer.LayerId.ToString(),
            ["layer_path"] = layer.LayerPath,
        };

        // A null or empty change set is left out rather than sent as an empty collection.
        if (layer.Changes != null && layer.Changes.Count > 0)
        {
            entry["changes"] = layer.Changes;
        }

        return entry;
    }

    private static object FormatGroup(RawGroupDiff group)
    {
        return new
        {
            @event = group.Event,
            index = group.Index,
            name = group.Name,
            members = group.Members,
        };
    }

    private static CommandBucket EnsureBucket(
        Dictionary<string, CommandBucket> dict,
        string tag)
    {
        // Gets the bucket for a tag or creates it, so each tag maps to exactly one bucket.
        if (!dict.TryGetValue(tag, out var bucket))
        {
            bucket = new CommandBucket();
            dict[tag] = bucket;
        }
        return bucket;
    }

    private static void ApplyBucketFlags(CommandBucket bucket, RawObjectDiff diff)
    {
        // The flags are only ever set to true, never reset. One undo diff marks the whole bucket.
        if (diff.IsUndo) bucket.HasUndo = true;
        if (diff.IsRedo) bucket.HasRedo = true;
    }
}
