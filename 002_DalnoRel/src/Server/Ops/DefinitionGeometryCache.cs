using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

/// <summary>
/// The solve-time view of one definition's mesh build: the definition-space mesh plus
/// facts taken from it once at construction — its vertex count and its definition-space
/// OBB. The value owns the mesh, and <see cref="Dispose"/> releases it.
/// </summary>
internal sealed class CachedDefinitionGeometry : IDisposable
{
    /// <summary>Definition-local space, origin at the local origin (wire unit).</summary>
    internal Mesh Mesh { get; }

    /// <summary>Render-vertex count of <see cref="Mesh"/>, as a value.</summary>
    internal int VertexCount { get; }

    /// <summary>
    /// Definition-space OBB of <see cref="Mesh"/>: definition identity, shared by every
    /// population of it regardless of instance transform.
    /// </summary>
    internal Obb? DefinitionObb { get; }

    /// <param name="mesh">Definition-space mesh; ownership passes to this value.</param>
    /// <param name="warn">Warning sink for the OBB solve.</param>
    internal CachedDefinitionGeometry(Mesh mesh, Action<PluginLogEvent> warn)
    {
        // From here the value owns the mesh; the caller must not dispose it after successful
        // construction.
        Mesh = mesh;
        VertexCount = mesh.Vertices.Count;
        // The OBB is solved once here, so every later reader shares it without re-solving.
        DefinitionObb = ObbComputer.ComputeObbFromMesh(mesh, warn);
    }

    public void Dispose() => Mesh.Dispose();
}

/// <summary>
/// SOLVE-TIME cache: a definition's mesh geometry, keyed by definition index + revision.
/// A new revision makes the next read rebuild.
/// </summary>
/// <remarks>
/// Thin wrapper over <see cref="DefinitionMeshLruCore{TValue}"/>, which owns recency and
/// eviction.
/// </remarks>
internal static class DefinitionGeometryCache
{
    /// <summary>LRU vertex budget across the solve-time mesh cache.</summary>
    internal const int DefinitionMeshCacheVertexBudget = 1_000_000;

    /// <summary>Per-entry tripwire: a single entry above this many vertices is reported as oversized.</summary>
    internal const int DefinitionMeshCacheMaxEntryVertices = 300_000;

    /// <summary>Event code for the per-entry tripwire.</summary>
    internal const string OversizedEventCode = "DEFINITION_MESH_OVERSIZED";

    private static readonly DefinitionMeshLruCore<CachedDefinitionGeometry> _core =
        new(DefinitionMeshCacheVertexBudget, DefinitionMeshCacheMaxEntryVertices);

    /// <summary>
    /// Resolves the definition's geometry through the core, building it on a miss, and
    /// reports an oversized build through <paramref name="warn"/>.
    /// </summary>
    internal static DefinitionMeshResolution<CachedDefinitionGeometry> Resolve(InstanceDefinition def, RhinoDoc doc, Action<PluginLogEvent> warn)
    {
        UiThreadGuard.Assert("DefinitionGeometryCache.Resolve");

        // Including the revision in the key means an edited definition misses the cache and gets
        // rebuilt, without explicit invalidation.
        var key = new DefinitionMeshCacheKey(def.Index, DefinitionRevisionTracker.GetRevision(def.Index));
        var resolution = _core.Resolve(key, () => Build(def, doc, warn));

        // The cache alone knows which definition was oversized, so it names it here.
        if (resolution.Outcome == DefinitionMeshOutcome.Oversized && resolution.Lease is { } oversized)
        {
            warn(new PluginLogEvent(
                OversizedEventCode,
                new Dictionary<string, object>
                {
                    ["definition_index"] = def.Index,
                    ["vertex_count"] = oversized.Value.VertexCount,
                    ["max_entry_vertex_count"] = DefinitionMeshCacheMaxEntryVertices,
                }));
        }

        return resolution;
    }

    /// <summary>
    /// Convenience over <see cref="Resolve"/>: the lease on success, <see langword="null"/>
    /// when nothing was built.
    /// </summary>
    internal static DefinitionMeshLease<CachedDefinitionGeometry>? Acquire(
        InstanceDefinition def, RhinoDoc doc, Action<PluginLogEvent> warn)
    {
        return Resolve(def, doc, warn).Lease;
    }

    /// <summary>
    /// Null means nothing was built because there was no mesh; the returned vertex count is what
    /// the core charges against its budget.
    /// </summary>
    private static (CachedDefinitionGeometry Value, int VertexCount)? Build(
        InstanceDefinition def, RhinoDoc doc, Action<PluginLogEvent> warn)
    {
        var mesh = InstanceGeometryCollector.BuildDefinitionSpaceMesh(def, doc, warn);
        if (mesh is null) return null;

        // The value takes ownership of the mesh; if its construction throws, the mesh is
        // disposed here and the exception propagates.
        CachedDefinitionGeometry fresh;
        // Without this catch, a throw while solving the OBB would leave a mesh that nothing owns.
        try
        {
            fresh = new CachedDefinitionGeometry(mesh, warn);
        }
        catch
        {
            mesh.Dispose();
            throw;
        }

        return (fresh, fresh.VertexCount);
    }

    /// <summary>Cumulative lookup counters of the underlying core, as one snapshot.</summary>
    internal static (int Hits, int Misses, int Evictions) TakeCounters() => _core.TakeCounters();

    internal static void Clear()
    {
        UiThreadGuard.Assert("DefinitionGeometryCache.Clear");
        _core.Clear();
    }
}

/// <summary>
/// A task-scoped collection of per-definition geometry <see cref="DefinitionMeshLease{TValue}"/>s,
/// keyed by definition id. Each lease is resolved at most once per scope and disposed
/// exactly once, by this map's own <see cref="Dispose"/>.
/// </summary>
internal sealed class DefinitionLeaseMap<TValue> : IDisposable where TValue : class
{
    private readonly Dictionary<Guid, DefinitionMeshLease<TValue>?> _leases =
        new();
    private readonly List<Guid> _storedEmpty = new();
    private int _disposed;

    /// <summary>
    /// Definition ids whose resolution was a stored empty outcome, in first-resolution order.
    /// </summary>
    internal IReadOnlyList<Guid> StoredEmpty => _storedEmpty;

    /// <summary>
    /// Resolves a definition's geometry, transferring ownership of a fresh resolution to
    /// this map. Every distinct id resolves (and is counted) at most once per scope;
    /// subsequent calls return the cached value — including a cached empty outcome, which
    /// still counts as resolved.
    /// </summary>
    internal DefinitionMeshLease<TValue> Get(Guid definitionId, Func<DefinitionMeshResolution<TValue>> resolve)
    {
        // Reading the flag with Volatile pairs with the Interlocked write in Dispose.
        ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);

        DefinitionMeshLease<TValue> current;

        // A cached null lease also hits here, so an empty result is not resolved again.
        if (_leases.TryGetValue(definitionId, out current!))
        {
            return current;
        }

        var resolution = resolve();

        if (resolution.Outcome == DefinitionMeshOutcome.StoredEmpty)
        {
            // Only the first resolution of an id reaches here, so each id appears in StoredEmpty
            // at most once.
            _storedEmpty.Add(definitionId);
        }

        // Null leases are stored too, so a failed or empty outcome also counts as resolved for
        // this scope.
        _leases.Add(definitionId, resolution.Lease);

        return resolution.Lease;
    }

    public void Dispose()
    {
        // The exchange lets only the first caller release the leases, so a second Dispose is a
        // no-op.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        foreach (var lease in _leases.Values)
        {
            lease?.Dispose();
        }

        _leases.Clear();
    }
}

/// <summary>
/// Cache key: definition index plus the definition's revision — what
/// <see cref="DefinitionMeshLruCore{TValue}"/> keys on.
/// </summary>
internal readonly record struct DefinitionMeshCacheKey(int DefinitionIndex, int Revision);

/// <summary>
/// One resolution's full truth: the live lease when one exists, plus what it meant.
/// </summary>
internal readonly record struct DefinitionMeshResolution<TValue>(
    DefinitionMeshOutcome Outcome,
    DefinitionMeshLease<TValue>? Lease) where TValue : class;
