using System;
using System.Collections.Generic;
using DalnoRel.Server.Models;

namespace DalnoRel.Server;

/// <summary>
/// Accumulates all object mutations that occur outside of a batch execution.
/// Drained atomically so that consecutive interactive edits (including
/// multiple user actions between batches) appear as a single coherent diff.
/// </summary>
internal sealed class SceneDiffAccumulator
{
    private readonly object _lock = new();

    private List<RawObjectDiff> _pendingAdded = new();
    private List<(string Id, string CommandInstanceTag)> _pendingRemoved = new();
    private List<RawObjectDiff> _pendingModified = new();
    private List<RawAttributeDiff> _pendingAttributes = new();
    private readonly Dictionary<Guid, RawTransformRecord> _pendingTransforms = new();
    private List<RawLayerDiff> _pendingLayerChanges = new();
    private List<RawGroupDiff> _pendingGroupChanges = new();
    private List<RawBlockDefinitionDiff> _pendingBlockDefinitionChanges = new();

    /// <summary>Returns true if the accumulator is empty (no pending changes).</summary>
    public bool IsEmpty
    {
        get
        {
            // This check and Drain lock separately, so changes can arrive between an IsEmpty false
            // and the later Drain.
            lock (_lock)
            {
                return _pendingAdded.Count == 0
                    && _pendingRemoved.Count == 0
                    && _pendingModified.Count == 0
                    && _pendingAttributes.Count == 0
                    && _pendingTransforms.Count == 0
                    && _pendingLayerChanges.Count == 0
                    && _pendingGroupChanges.Count == 0
                    && _pendingBlockDefinitionChanges.Count == 0;
            }
        }
    }

    /// <summary>Atomically accumulates a single object-add diff.</summary>
    public void AccumulateAdd(RawObjectDiff diff)
    {
        // Adds are kept as separate entries in arrival order. An object added and then removed
        // between batches appears in both lists.
        lock (_lock) { _pendingAdded.Add(diff); }
    }

    /// <summary>Atomically accumulates a single object-remove diff.</summary>
    public void AccumulateRemove(string id, string commandInstanceTag)
    {
        lock (_lock) { _pendingRemoved.Add((id, commandInstanceTag)); }
    }

    /// <summary>Atomically accumulates a single object-modify diff.</summary>
    public void AccumulateModified(RawObjectDiff diff)
    {
        lock (_lock) { _pendingModified.Add(diff); }
    }

    /// <summary>
    /// Atomically accumulates a transform record. Later records for the same IDs
    /// override earlier ones — this naturally collapses drag flurries.
    /// </summary>
    public void AccumulateTransform(RawTransformRecord record)
    {
        lock (_lock)
        {
            foreach (var id in record.ObjectIds)
            {
                // Keyed per object: an object moved by several records keeps only the last one,
                // and a record covering many objects is shared by each entry.
                _pendingTransforms[id] = record;
            }
        }
    }

    /// <summary>Atomically accumulates an attribute-change diff.</summary>
    public void AccumulateAttribute(RawAttributeDiff diff)
    {
        lock (_lock) { _pendingAttributes.Add(diff); }
    }

    /// <summary>Atomically accumulates a layer-change diff.</summary>
    public void AccumulateLayerChange(RawLayerDiff diff)
    {
        lock (_lock) { _pendingLayerChanges.Add(diff); }
    }

    /// <summary>Atomically accumulates a group-change diff.</summary>
    public void AccumulateGroupChange(RawGroupDiff diff)
    {
        lock (_lock) { _pendingGroupChanges.Add(diff); }
    }

    /// <summary>Atomically accumulates a block-definition-change diff.</summary>
    public void AccumulateBlockDefinitionChange(RawBlockDefinitionDiff diff)
    {
        lock (_lock) { _pendingBlockDefinitionChanges.Add(diff); }
    }

    /// <summary>
    /// Atomically drains all pending changes and resets the accumulator.
    /// </summary>
    public DrainResult Drain()
    {
        lock (_lock)
        {
            // The lists are handed out by reference and then replaced rather than cleared, so the
            // caller owns them outright. Transforms is copied because its field is readonly and
            // has to be cleared in place.
            var result = new DrainResult
            {
                Added = _pendingAdded,
                Removed = _pendingRemoved,
                Modified = _pendingModified,
                Attributes = _pendingAttributes,
                Transforms = new Dictionary<Guid, RawTransformRecord>(_pendingTransforms),
                LayerChanges = _pendingLayerChanges,
                GroupChanges = _pendingGroupChanges,
                BlockDefinitionChanges = _pendingBlockDefinitionChanges
            };

            _pendingAdded = new();
            _pendingRemoved = new();
            _pendingModified = new();
            _pendingAttributes = new();
            _pendingTransforms.Clear();
            _pendingLayerChanges = new();
            _pendingGroupChanges = new();
            _pendingBlockDefinitionChanges = new();

            return result;
        }
    }

    /// <summary>Pending changes drained from the accumulator.</summary>
    internal sealed class DrainResult
    {
        public List<RawObjectDiff>       Added                  { get; set; } = new();
        public List<(string Id, string CommandInstanceTag)> Removed { get; set; } = new();
        public List<RawObjectDiff>       Modified               { get; set; } = new();
        public List<RawAttributeDiff>    Attributes             { get; set; } = new();
        public Dictionary<Guid, RawTransformRecord> Transforms      { get; set; } = new();
        public List<RawLayerDiff>        LayerChanges           { get; set; } = new();
        public List<RawGroupDiff>        GroupChanges           { get; set; } = new();
        public List<RawBlockDefinitionDiff> BlockDefinitionChanges { get; set; } = new();
    }
}
