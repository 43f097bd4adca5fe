using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace DalnoRel.Server;

/// <summary>
/// Normalized scene entry owned by <c>scene.index</c>. <para/>
/// Contains only the fields the plugin tracks incrementally — no raw
/// <c>RhinoObject</c> references are stored.
/// </summary>
/// <param name="Id">Rhino object ID.</param>
/// <param name="BboxMin">World bbox minimum X/Y/Z in document units.</param>
/// <param name="BboxMax">World bbox maximum X/Y/Z in document units.</param>
/// <param name="LayerId">Immediate containing layer ID.</param>
/// <param name="ObjectType">Rhino object type enum label (e.g. <c>"Brep"</c>), not the runtime CLR type.</param>
/// <param name="Name">Object name attribute (never <c>null</c> — empty string if absent).</param>
/// <param name="Visible">Visibility flag from the RhinoObject.</param>

[StructLayout(LayoutKind.Auto)]
public readonly struct SceneIndexEntry(
    Guid id,
    double[] bboxMin,
    double[] bboxMax,
    Guid layerId,
    string objectType,
    string name,
    bool visible)
{
    public Guid Id { get; } = id;
    public double[] BboxMin { get; } = bboxMin;
    public double[] BboxMax { get; } = bboxMax;
    public Guid LayerId { get; } = layerId;
    public string ObjectType { get; } = objectType;
    public string Name { get; } = name;
    public bool Visible { get; } = visible;
}

/// <summary>
/// Normalized layer entry owned by <c>scene.index</c>. The full path is precomputed
/// (e.g. <c>"Architecture::Walls"</c>) so consumers don't have to walk the layer tree at cache-read time.
/// </summary>
[StructLayout(LayoutKind.Auto)]
public readonly struct SceneIndexLayer(Guid id, string path, bool visible)
{
    public Guid Id { get; } = id;
    public string Path { get; } = path;
    public bool Visible { get; } = visible;
}

/// <summary>
/// One incremental change event applied to a <see cref="SceneIndex"/>. The plugin's event
/// handlers translate concrete <c>RhinoObject</c> events (<c>AddRhinoObject</c>,
/// <c>ModifyRhinoObject</c>, <c>ReplaceRhinoObject</c>, <c>DeleteRhinoObject</c>,
/// <c>PurgeRhinoObject</c>, <c>UndeleteRhinoObject</c>, <see cref="Rhino.DocObjects.Layer"/> mutations)
/// into one or more of these and feed them to <see cref="SceneIndex.ApplyBatchDelta"/>.
/// </summary>
[StructLayout(LayoutKind.Auto)]
public readonly struct SceneIndexDelta(
    Guid id,
    double[] bboxMin,
    double[] bboxMax,
    Guid layerId,
    string objectType,
    string name,
    bool visible,
    bool isRemoval)
{
    public Guid Id { get; } = id;
    public double[] BboxMin { get; } = bboxMin;
    public double[] BboxMax { get; } = bboxMax;
    public Guid LayerId { get; } = layerId;
    public string ObjectType { get; } = objectType;
    public string Name { get; } = name;
    public bool Visible { get; } = visible;
    /// <summary>
    /// Removed-id deltas carry the target id only; all other fields are ignored.
    /// Keeping this in the same record type (rather than a separate removal type)
    /// lets <see cref="SceneIndex.ApplyBatchDelta"/> iterate one delta stream.
    /// </summary>
    public bool IsRemoval { get; } = isRemoval;

    public static SceneIndexDelta Removal(Guid id) => new(id, Array.Empty<double>(), Array.Empty<double>(), Guid.Empty, "", "", false, true);
}

/// <summary>
/// Immutable snapshot entry produced by <see cref="SceneIndex.CreateSnapshot"/>. All fields
/// are plain data — consumers can read them on the main Rhino thread or pass them to a background
/// task without touching the live scene index.
/// </summary>
[StructLayout(LayoutKind.Auto)]
public readonly struct SceneIndexSnapshotEntry(
    Guid id,
    double[] bboxMin,
    double[] bboxMax,
    Guid layerId,
    string layerPath,
    string objectType,
    string name)
{
    public Guid Id { get; } = id;
    public double[] BboxMin { get; } = bboxMin;
    public double[] BboxMax { get; } = bboxMax;
    public Guid LayerId { get; } = layerId;
    public string LayerPath { get; } = layerPath;
    public string ObjectType { get; } = objectType;
    public string Name { get; } = name;
}

/// <summary>
/// A readable snapshot of the scene cache. Consumers receive this and convert it into their
/// own domain model rather than reaching back into the live index.
/// </summary>
public sealed class SceneIndexSnapshot(IReadOnlyList<SceneIndexSnapshotEntry> entries)
{
    public IReadOnlyList<SceneIndexSnapshotEntry> Entries { get; } = entries;
}

/// <summary>
/// Cache of the objects and layers in the Rhino document. The cache holds no
/// <c>RhinoCommon</c> types so its logic can be unit-tested without loading Rhino.
///
/// <para>
/// Threading: live writer thread is the Rhino main thread — all mutation entry points
/// (<see cref="Upsert"/>, <see cref="Remove"/>, <see cref="UpsertLayer(Guid, string, bool)"/>, <see cref="RemoveLayer"/>,
/// <see cref="Clear"/>, <see cref="ReplaceAll"/>, <see cref="ApplyBatchDelta"/>) must run on that
/// thread. <see cref="CreateSnapshot"/> hands a copy off to other threads.
/// </para>
/// </summary>
public sealed class SceneIndex
{
    private readonly struct LayerVisibilityState(string path, bool visible)
    {
        public string Path { get; } = path;
        public bool Visible { get; } = visible;
    }

    /// <summary>
    /// Decides whether hidden objects are included in snapshots and visible comparisons.
    /// Defaults to <see langword="false"/>.
    /// </summary>
    public Func<bool> IncludeHiddenObjects { get; set; } = () => false;

    /// <summary>
    /// Replaced wholesale by ReplaceAll rather than mutated, so a failure while building the new
    /// maps leaves the old state intact.
    /// </summary>
    private Dictionary<Guid, SceneIndexEntry> _entries = new();
    private Dictionary<Guid, LayerVisibilityState> _layers = new();

    /// <summary>
    /// Number of entries currently in the index.
    /// </summary>
    public int Count => _entries.Count;

    /// <summary>
    /// Inserts or replaces the entry for <paramref name="entry"/>.Id with <paramref name="entry"/>.
    /// </summary>
    public void Upsert(SceneIndexEntry entry)
    {
        _entries[entry.Id] = entry;
    }

    /// <summary>
    /// Removes the entry with <paramref name="id"/>. No-op if the id is not in the index.
    /// </summary>
    /// <returns><see langword="true"/> if the id was present.</returns>
    public bool Remove(Guid id) => _entries.Remove(id);

    /// <summary>
    /// Records a layer's full path and visibility. Empty layer ids are silently dropped.
    /// </summary>
    public void UpsertLayer(Guid layerId, string path, bool visible)
    {
        if (layerId == Guid.Empty) return;
        _layers[layerId] = new LayerVisibilityState(path, visible);
    }

    /// <summary>
    /// Convenience overload taking a <see cref="SceneIndexLayer"/>.
    /// </summary>
    public void UpsertLayer(SceneIndexLayer layer) => UpsertLayer(layer.Id, layer.Path, layer.Visible);

    /// <summary>
    /// Deletes the cached visibility state for <paramref name="layerId"/>. No-op if unknown.
    /// </summary>
    public bool RemoveLayer(Guid layerId) => _layers.Remove(layerId);

    /// <summary>
    /// Routes through ReplaceAll so clearing resets layers and objects together; an object cache
    /// never outlives the layer visibility it was filtered with.
    /// </summary>
    public void Clear() => ReplaceAll(Array.Empty<SceneIndexLayer>(), Array.Empty<SceneIndexEntry>());

    /// <summary>
    /// Replaces all layer and object state in one step. Layers with an empty id are skipped.
    /// </summary>
    public void ReplaceAll(IReadOnlyList<SceneIndexLayer> layers, IReadOnlyList<SceneIndexEntry> entries)
    {
        // Both maps are built fully before either field is assigned, so readers on the writer
        // thread never see new layers paired with old entries.
        var nextLayers = new Dictionary<Guid, LayerVisibilityState>(layers.Count);
        foreach (var layer in layers)
        {
            if (layer.Id == Guid.Empty) continue;
            nextLayers[layer.Id] = new LayerVisibilityState(layer.Path, layer.Visible);
        }
        var nextEntries = new Dictionary<Guid, SceneIndexEntry>(entries.Count);
        // A duplicate id keeps the last entry in the list; earlier ones are overwritten without
        // error.
        foreach (var entry in entries)
            nextEntries[entry.Id] = entry;
        _layers = nextLayers;
        _entries = nextEntries;
    }

    /// <summary>
    /// Applies a batch of incremental events. The order of events inside the batch is preserved
    /// so e.g. a delete followed by an undelete-style upsert keeps the carried state. Deltas marked
    /// as removals delete their id; all others insert or replace the entry.
    /// </summary>
    public void ApplyBatchDelta(IReadOnlyList<SceneIndexDelta> deltas)
    {
        foreach (var d in deltas)
        {
            // A removal ignores every other field, so its empty bbox arrays and empty layer id
            // never reach the cache.
            if (d.IsRemoval)
            {
                _entries.Remove(d.Id);
                continue;
            }
            // Later deltas for the same id overwrite earlier ones, so a remove then upsert in one
            // batch leaves the object present with the upserted fields.
            _entries[d.Id] = new SceneIndexEntry(
                id: d.Id,
                bboxMin: d.BboxMin,
                bboxMax: d.BboxMax,
                layerId: d.LayerId,
                objectType: d.ObjectType,
                name: d.Name,
                visible: d.Visible);
        }
    }

    /// <summary>
    /// Produces an immutable snapshot of every visible entry currently in the cache. By default
    /// this includes only objects whose own visibility flag is true and whose containing layer
    /// is not marked hidden; <see cref="IncludeHiddenObjects"/> returning true includes every entry.
    /// </summary>
    public SceneIndexSnapshot CreateSnapshot()
    {
        // Read once per snapshot so every entry is filtered against the same setting even if the
        // delegate's answer changes mid-loop.
        var includeHidden = IncludeHiddenObjects();
        var snapshotEntries = new List<SceneIndexSnapshotEntry>(_entries.Count);

        foreach (var entry in _entries.Values)
        {
            if (!IsEffectivelyVisible(entry, includeHidden)) continue;
            // Objects whose layer is not cached get an empty path rather than being dropped.
            var layerPath = _layers.TryGetValue(entry.LayerId, out var lvs) ? lvs.Path : "";
            snapshotEntries.Add(new SceneIndexSnapshotEntry(
                id: entry.Id,
                bboxMin: entry.BboxMin,
                bboxMax: entry.BboxMax,
                layerId: entry.LayerId,
                layerPath: layerPath,
                objectType: entry.ObjectType,
                name: entry.Name));
        }

        return new SceneIndexSnapshot(snapshotEntries);
    }

    /// <summary>
    /// Effective visibility check shared by <see cref="CreateSnapshot()"/> and
    /// <see cref="CompareVisible(IReadOnlyList{SceneIndexEntry}, int)"/>. An entry is treated as
    /// hidden if the object flag is false OR the immediate layer is currently marked hidden.
    /// </summary>
    private bool IsEffectivelyVisible(SceneIndexEntry entry, bool includeHidden)
    {
        if (includeHidden) return true;
        if (!entry.Visible) return false;
        // An unknown layer counts as visible; only a cached layer marked hidden hides the object.
        return !_layers.TryGetValue(entry.LayerId, out var lvs) || lvs.Visible;
    }

    /// <summary>
    /// Compares the full cached scene against a cold rescan baseline. This does not replace the
    /// live cache; the caller decides what to do with the comparison.
    /// </summary>
    public SceneIndexComparison CompareAll(
        IReadOnlyList<SceneIndexEntry> fullRescanEntries,
        int maxSampleIds)
    {
        return CompareEntries(_entries.Values, fullRescanEntries, maxSampleIds);
    }

    /// <summary>
    /// Compares only cached objects that are effectively visible against a cold visible rescan.
    /// This intentionally ignores hidden cached objects so docs with hidden geometry do not look
    /// out of sync with a visible-only rescan.
    /// </summary>
    public SceneIndexComparison CompareVisible(
        IReadOnlyList<SceneIndexEntry> visibleRescanEntries,
        int maxSampleIds)
    {
        // Uses the same visibility rule as CreateSnapshot, so a visible comparison checks exactly
        // what snapshots would expose.
        var includeHidden = IncludeHiddenObjects();
        var cachedEligible = new List<SceneIndexEntry>(_entries.Count);
        foreach (var entry in _entries.Values)
            if (IsEffectivelyVisible(entry, includeHidden)) cachedEligible.Add(entry);

        return CompareEntries(cachedEligible, visibleRescanEntries, maxSampleIds);
    }

    private static SceneIndexComparison CompareEntries(
        IEnumerable<SceneIndexEntry> indexEntries,
        IReadOnlyList<SceneIndexEntry> rescanEntries,
        int maxSampleIds)
    {
        var index = new Dictionary<Guid, SceneIndexEntry>();
        // Copied into a dictionary so rescan ids can be matched in constant time; duplicate cached
        // ids keep the last one.
        foreach (var e in indexEntries) index[e.Id] = e;
        var changedByType = new Dictionary<string, int>(StringComparer.Ordinal);
        var sampleIds = new List<Guid>(Math.Max(0, maxSampleIds));
        int added = 0, modified = 0;
        double maxBboxDelta = 0.0;
        // Counts distinct rescan ids, so a duplicated rescan id is counted once in rescanCount but
        // still compared twice.
        var rescanSeen = new HashSet<Guid>();

        void recordChange(Guid id, string objectType)
        {
            var key = objectType;
            changedByType[key] = changedByType.TryGetValue(key, out var c) ? c + 1 : 1;
            // Sample ids follow detection order: added and modified in rescan order, then removed.
            // A zero or negative maxSampleIds records none.
            if (sampleIds.Count < maxSampleIds) sampleIds.Add(id);
        }

        foreach (var live in rescanEntries)
        {
            rescanSeen.Add(live.Id);
            if (!index.TryGetValue(live.Id, out var cached))
            {
                added++;
                recordChange(live.Id, live.ObjectType);
                continue;
            }
            // Exact comparison: any floating-point difference, however small, counts as modified.
            var bboxChanged = !BboxEquals(live.BboxMin, cached.BboxMin)
                || !BboxEquals(live.BboxMax, cached.BboxMax);
            var attrsChanged = !IsSameAttributes(live, cached);
            if (bboxChanged)
            {
                // Only the largest single-coordinate gap is kept, e.g. min (0,0,0) vs (0,0.5,0)
                // and max (1,1,1) vs (1,1,3) gives 2.
                maxBboxDelta = Math.Max(maxBboxDelta, BboxDelta(live.BboxMin, cached.BboxMin));
                maxBboxDelta = Math.Max(maxBboxDelta, BboxDelta(live.BboxMax, cached.BboxMax));
            }
            if (bboxChanged || attrsChanged)
            {
                modified++;
                recordChange(live.Id, live.ObjectType);
            }
        }

        var removed = 0;
        foreach (var (cachedId, cached) in index)
        {
            if (rescanSeen.Contains(cachedId)) continue;
            removed++;
            recordChange(cachedId, cached.ObjectType);
        }

        return new SceneIndexComparison(
            indexCount: index.Count,
            rescanCount: rescanSeen.Count,
            added: added,
            removed: removed,
            modified: modified,
            changedByType: changedByType,
            maxBboxDelta: maxBboxDelta,
            sampleIds: sampleIds);
    }

    /// <summary>
    /// Visibility is deliberately not compared; only layer, type and name count as attribute drift.
    /// </summary>
    private static bool IsSameAttributes(SceneIndexEntry a, SceneIndexEntry b) =>
        a.LayerId == b.LayerId
        && string.Equals(a.ObjectType, b.ObjectType, StringComparison.Ordinal)
        && string.Equals(a.Name, b.Name, StringComparison.Ordinal);

    private static double BboxDelta(double[] a, double[] b)
    {
        // Arrays of different lengths still count as changed in BboxEquals but contribute no
        // distance here.
        if (a.Length != b.Length) return 0.0;
        var max = 0.0;
        for (var i = 0; i < a.Length; i++)
        {
            var d = Math.Abs(a[i] - b[i]);
            // NaN or infinite gaps are skipped so one degenerate bbox cannot turn the reported
            // maximum into NaN or infinity.
            if (double.IsFinite(d) && d > max) max = d;
        }
        return max;
    }

    /// <summary>
    /// Whether the index currently contains an entry for <paramref name="id"/>. No diff against
    /// any object metadata - purely a membership check.
    /// </summary>
    public bool ContainsId(Guid id) => _entries.ContainsKey(id);

    /// <summary>
    /// Looks up the cached <see cref="SceneIndexEntry"/> for <paramref name="id"/>. Returns
    /// <see langword="false"/> and a default entry if unknown.
    /// </summary>
    public bool TryGetEntry(Guid id, out SceneIndexEntry entry) => _entries.TryGetValue(id, out entry);

    private static bool BboxEquals(double[] a, double[] b)
    {
        // Two empty arrays compare equal, and any NaN coordinate makes them unequal.
        if (a.Length != b.Length) return false;
        for (var i = 0; i < a.Length; i++)
            if (a[i] != b[i]) return false;
        return true;
    }
}
