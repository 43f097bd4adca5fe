using DalnoRel.Server.Models;

namespace DalnoRel.Server;

/// <summary>
/// Buffers pending scene diffs. Decouples RhinoCommon event collection from
/// JSON serialization and WebSocket send.
///
/// Producers write to this buffer via the Accumulate* methods. A consumer
/// drains it and formats + sends grouped results.
///
/// Thread-safe via a single lock around the buffer swap.
/// </summary>
internal sealed class SceneDiffAccumulator
{
    /// <summary>
    /// Guards every pending collection, including the field swaps in Drain; a producer that touched
    /// a list outside this lock could add to a buffer already handed to the consumer.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// These lists are reassigned in Drain rather than cleared, so the old instances can pass to
    /// the consumer without copying.
    /// </summary>
    private List<RawObjectDiff> _pendingAdded = new();
    private List<(string Id, string? CommandInstanceTag)> _pendingRemoved = new();
    private List<RawObjectDiff> _pendingModified = new();
    private List<RawAttributeDiff> _pendingAttributes = new();
    /// <summary>
    /// Keyed by object GUID. Between drains, each object's transform is
    /// represented by exactly one record — the latest one seen.
    /// </summary>
    private readonly Dictionary<Guid, RawTransformRecord> _pendingTransforms = new();
    private List<RawLayerDiff> _pendingLayerChanges = new();
    private List<RawGroupDiff> _pendingGroupChanges = new();
    /// <summary>
    /// Pending instance-definition changes. These are non-object entities,
    /// analogous to layer and group changes, so they have their own list.
    /// </summary>
    private List<RawBlockDefinitionDiff> _pendingBlockDefinitionChanges = new();

    /// <summary>
    /// Takes a snapshot under the lock; a producer may add an item right after this returns, so
    /// true here is no promise that a following Drain is empty.
    /// </summary>
    public bool IsEmpty
    {
        get
        {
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

    // ────────────────────────────────────────────────────────────
    // Accumulate
    // ────────────────────────────────────────────────────────────

    public void AccumulateAdd(RawObjectDiff diff)
    {
        lock (_lock)
        {
            _pendingAdded.Add(diff);
        }
    }

    public void AccumulateRemove(string id, string? commandInstanceTag)
    {
        lock (_lock)
        {
            _pendingRemoved.Add((id, commandInstanceTag));
        }
    }

    public void AccumulateModified(RawObjectDiff diff)
    {
        lock (_lock)
        {
            _pendingModified.Add(diff);
        }
    }

    /// <summary>
    /// A record naming several objects is stored once per object, so moving two of three objects
    /// again replaces only those two entries. Example: a record for A, B, C followed by one for B
    /// leaves A→first, B→second, C→first.
    /// </summary>
    public void AccumulateTransform(RawTransformRecord record)
    {
        lock (_lock)
        {
            // Key by each object's own GUID so Format can look up the
            // transform for each object independently; a later record
            // for the same object replaces the earlier one.
            foreach (var id in record.ObjectIds)
            {
                _pendingTransforms[id] = record;
            }
        }
    }

    public void AccumulateAttribute(RawAttributeDiff diff)
    {
        lock (_lock)
        {
            _pendingAttributes.Add(diff);
        }
    }

    public void AccumulateLayerChange(RawLayerDiff diff)
    {
        lock (_lock)
        {
            _pendingLayerChanges.Add(diff);
        }
    }

    public void AccumulateGroupChange(RawGroupDiff diff)
    {
        lock (_lock)
        {
            _pendingGroupChanges.Add(diff);
        }
    }

    public void AccumulateBlockDefinitionChange(RawBlockDefinitionDiff diff)
    {
        lock (_lock)
        {
            _pendingBlockDefinitionChanges.Add(diff);
        }
    }

    // ────────────────────────────────────────────────────────────
    // Drain
    // ────────────────────────────────────────────────────────────

    internal sealed class DrainResult
    {
        public List<RawObjectDiff> Added { get; set; } = new();
        public List<(string Id, string? CommandInstanceTag)> Removed { get; set; } = new();
        public List<RawObjectDiff> Modified { get; set; } = new();
        public List<RawAttributeDiff> Attributes { get; set; } = new();
        public Dictionary<Guid, RawTransformRecord> Transforms { get; set; } = new();
        public List<RawLayerDiff> LayerChanges { get; set; } = new();
        public List<RawGroupDiff> GroupChanges { get; set; } = new();
        public List<RawBlockDefinitionDiff> BlockDefinitionChanges { get; set; } = new();
    }

    /// <summary>
    /// Atomically swap the pending buffer, returning the old buffer
    /// and creating a fresh one. Producers continue appending to the
    /// new buffer while the caller works with the old one.
    /// </summary>
    public DrainResult Drain()
    {
        lock (_lock)
        {
            // The transform dictionary is copied, not swapped, because the field is readonly; it
            // is then cleared in place, so the copy must be taken first or the result would be
            // empty.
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

            // New lists are created instead of calling Clear, because the old ones now belong to
            // the returned result.
            _pendingAdded = new();
            _pendingRemoved = new();
            _pendingModified = new();
            _pendingAttributes = new();
            _pendingTransforms.Clear();
            _pendingLayerChanges = new();
            _pendingGroupChanges = new();
            _pendingBlockDefinitionChanges = new();

            // Everything accumulated before this point is in the result and nothing is in both;
            // each diff is handed over exactly once.
            return result;
        }
    }
}
