using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Per-run collision context.
///
/// Resolves each input object once into the checker's boundary type, so the adapted
/// geometry can be reused across tasks instead of rebuilt.
///
/// Instances are resolved through the definition-keyed cache; everything else is
/// adapted directly. Deep copies are materialized lazily on request.
/// </summary>
internal sealed class CollisionRunContext : IDisposable
{
    private readonly CollisionRunContextCore<ObjectEntry, CollisionParts> _core = new();

    /// <summary>
    /// The clock starts at construction, so the logged duration covers population as well as later
    /// use.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    // Lazy so callers that never touch a single Brep do not pay for an idle BRep worker.
    private BrepMeshResolver? _brepMeshes;

    // Lazy-resolved definition-mesh leases, owned for the run and disposed at end.
    private readonly List<DefinitionMeshLease<CachedDefinitionGeometry>> _definitionMeshLeases = new();

    // Definitions that finished meshing to a genuinely empty mesh this run - not a
    // resolve miss, which is logged distinctly by the cache.
    private int _emptyDefinitionMeshCount;

    /// <summary>
    /// With this constructor, unsupported shapes are reported with this step's id and sent to the
    /// warning log.
    /// </summary>
    internal CollisionRunContext(string? toolCallStepId = null)
        : this(toolCallStepId, new UnsupportedGeometryReporter(
                   toolCallStepId, Log.Warn)) { }

    // The operation supplies its own sink (with tool-context fields) for the whole
    // parent operation; a step context of its own would then be a dead object.
    internal CollisionRunContext(
        UnsupportedGeometryReporter unsupportedGeometry)
        : this(toolCallStepId: null, unsupportedGeometry) { }

    private CollisionRunContext(
        string? toolCallStepId, UnsupportedGeometryReporter unsupportedGeometry)
    {
        ToolCallStepId = toolCallStepId;
        UnsupportedGeometry = unsupportedGeometry;
    }

    /// <summary>
    /// The counters are a struct, so this returns a snapshot copy. Changing it does not change the
    /// context.
    /// </summary>
    internal CollisionRunCounters Counters => _core.Counters;

    internal string? ToolCallStepId { get; }

    internal UnsupportedGeometryReporter UnsupportedGeometry { get; }

    /// <summary>Shared Brep mesh resolver, created on first use.</summary>
    internal BrepMeshResolver BrepMeshes => _brepMeshes ??= new BrepMeshResolver(UnsupportedGeometry);

    internal CollisionWireOptions WireOptions { get; set; }

    /// <summary>
    /// Resolves every id once. Unknown ids are skipped.
    /// Returns the number of objects held by the context.
    /// </summary>
    internal int PopulateFromIds(IEnumerable<Guid> objectIds, Rhino.RhinoDoc doc)
    {
        using var definitionParts = new DefinitionPartsMemo();
        foreach (var id in objectIds)
        {
            // Ids already held, including ids from an earlier populate call on this context, are
            // skipped without counting.
            if (_core.Contains(id)) continue; // defensive dedup; caller should already deduplicate

            var obj = doc.Objects.FindId(id);
            if (obj == null) continue;

            PopulateEntry(obj, definitionParts);
        }

        LogBuilt();
        ReportEmptyDefinitionMeshes();
        // This is the running total for the context, not the number added by this call.
        return _core.Counters.ObjectCount;
    }

    /// <summary>
    /// Resolves object references in caller order. This keeps overlap "first" separate
    /// from grounding scope order, which intentionally sorts the normalized ID set.
    /// </summary>
    internal int PopulateFromObjects(IReadOnlyList<Rhino.DocObjects.RhinoObject> objects)
    {
        using var definitionParts = new DefinitionPartsMemo();
        foreach (var obj in objects)
        {
            // A duplicate object in the list is adapted only once. Its first position wins.
            if (_core.Contains(obj.Id)) continue;
            // No per-object try/catch: a throw must propagate to the caller as a
            // clear error rather than being swallowed into a partial run.
            PopulateEntry(obj, definitionParts);
        }

        LogBuilt();
        ReportEmptyDefinitionMeshes();
        return _core.Counters.ObjectCount;
    }

    private void PopulateEntry(Rhino.DocObjects.RhinoObject obj, DefinitionPartsMemo definitionParts)
    {
        // Validate Rhino's cached bbox before any adapter can use it.
        var objBbox = ObjectBounds.Of(obj);

        // Compute before any use; reused by the adapt failure and the entry.
        var geometryType = obj.Geometry.GetType().Name;

        // Instances route to the definition-keyed cache rather than the
        // generic adapter; see BuildInstanceParts for the cache contract.
        if (obj is Rhino.DocObjects.InstanceObject inst)
        {
            PopulateInstanceEntry(inst, objBbox, geometryType, definitionParts);
            return;
        }

        var (adaptedGeometry, kind, failure) = AdaptNonInstance(
            obj.Geometry, geometryType);
        if (failure != null) UnsupportedGeometry.Report(failure);
        _core.RecordFreshAdapt(obj.Id, new ObjectEntry
        {
            Id = obj.Id,
            Object = obj,
            Bbox = objBbox,
            AdaptedGeometry = adaptedGeometry,
            GeometryType = geometryType,
            Kind = kind,
            Failure = failure
        });
    }

    private void PopulateInstanceEntry(
        Rhino.DocObjects.InstanceObject inst,
        Rhino.Geometry.BoundingBox bbox,
        string typeName,
        DefinitionPartsMemo definitionParts)
    {
        var definition = inst.InstanceDefinition;
        // A null definition skips the parts lookup and falls through to the failure path with a
        // null object count.
        var parts = definition == null ? null : BuildInstanceParts(inst, definition, definitionParts);
        if (parts == null)
        {
            // Instances without usable definition parts use the dedicated
            // definition_mesh envelope so they remain distinctly debuggable.
            var failure = new UnsupportedSide
            {
                GeometryType = typeName,
                ReasonCode = "adapt_failed",
                Conversion = "definition_mesh",
                IsValid = inst.Geometry.IsValid,
                DefinitionObjectCount = definition?.ObjectCount,
            };
            UnsupportedGeometry.Report(failure);
            _core.RecordCacheAdapt(inst.Id, new ObjectEntry
            {
                Id = inst.Id,
                Object = inst,
                Bbox = bbox,
                AdaptedGeometry = null,
                GeometryType = typeName,
                Kind = CollisionKind.Unsupported,
                Failure = failure
            });
            return;
        }

        _core.RecordCacheAdapt(inst.Id, new ObjectEntry
        {
            Id = inst.Id,
            Object = inst,
            Bbox = bbox,
            AdaptedGeometry = parts,
            GeometryType = typeName,
            Kind = parts.PrimaryKind
        });
    }

    private CollisionParts? BuildInstanceParts(
        Rhino.DocObjects.InstanceObject inst,
        Rhino.DocObjects.InstanceDefinition definition,
        DefinitionPartsMemo definitionParts)
    {
        var defParts = definitionParts.Get(definition, inst.Document);
        // A missing or empty definition returns null, and the caller then records the instance as
        // an Unsupported definition_mesh failure.
        if (defParts == null || defParts.IsEmpty) return null;

        DefinitionMeshForm? definitionMesh = null;
        // A definition mesh is resolved only when the definition has Brep parts and no mesh of its
        // own.
        if (defParts.Brep != null && defParts.Mesh == null)
        {
            var resolution =
                DefinitionGeometryCache.Resolve(
                    definition, inst.Document, Log.Warn);

            // A stored-empty marker ("no renderable mesh geometry") is a real, reportable
            // condition distinct from a resolve miss - account it here so the
            // end-of-run warning can explain it.
            if (resolution.Outcome == DefinitionMeshOutcome.StoredEmpty) _emptyDefinitionMeshCount++;

            if (resolution.Lease is { } lease)
            {
                // The lease is kept before its mesh is used, so it is released in Dispose even if
                // ToWorld later returns null.
                _definitionMeshLeases.Add(lease);
                definitionMesh = new DefinitionMeshForm(lease.Value.Mesh, inst.InstanceXform);
            }
        }

        var parts = CollisionParts.ToWorld(defParts, inst.InstanceXform, definitionMesh);
        if (parts == null)
            Log.Warn(InstanceGeometryCollector.BuildTransformFailedEvent(definition.Index, 1));
        return parts;
    }

    private static (CollisionParts? Adapted, CollisionKind Kind, UnsupportedSide? Failure) AdaptNonInstance(
        Rhino.Geometry.GeometryBase geometry,
        string typeName)
    {
        switch (geometry)
        {
            case Rhino.Geometry.Brep existingBrep:
                return Borrowed(existingBrep, CollisionKind.Brep);
            // In RhinoCommon, Extrusion derives from Surface, so this case must stay above the
            // Surface case to keep its own failure details.
            case Rhino.Geometry.Extrusion extrusion:
            {
                var converted = extrusion.ToBrep();
                return OwnedBrep(converted, () => BrepConversionFailure(
                    typeName,
                    extrusion.IsValid,
                    extrusion.IsSolid,
                    default));
            }
            case Rhino.Geometry.Mesh existingMesh:
                return Borrowed(existingMesh, CollisionKind.Mesh);
            case Rhino.Geometry.Curve existingCurve:
                return Borrowed(existingCurve, CollisionKind.Curve);
            // SubD is recorded with the Brep kind, but it is borrowed as it is and not converted.
            case Rhino.Geometry.SubD existingSubD:
                return Borrowed(existingSubD, CollisionKind.Brep);
            case Rhino.Geometry.Point existingPoint:
                return Borrowed(existingPoint, CollisionKind.Point);
            // These two cases must stay above the Surface case, because ClippingPlaneSurface is a
            // Surface and would otherwise be sent to ToBrep.
            case Rhino.Geometry.ClippingPlaneSurface:
            case Rhino.Geometry.Hatch:
                // Presentation hosts noteworthy enough to report: zero collision
                // coverage either way.
                return (null, CollisionKind.Unsupported,
                    new UnsupportedSide { GeometryType = typeName, ReasonCode = "non_physical", IsValid = geometry.IsValid });
            case Rhino.Geometry.Surface surface:
            {
                var converted = surface.ToBrep();
                return OwnedBrep(converted, () => BrepConversionFailure(
                    typeName,
                    surface.IsValid,
                    surface.IsSolid,
                    default));
            }
            default:
                return (null, CollisionKind.Unsupported,
                    new UnsupportedSide { GeometryType = typeName, ReasonCode = "unsupported_kind", IsValid = geometry.IsValid });
        }
    }

    private static (CollisionParts? Adapted, CollisionKind Kind, UnsupportedSide? Failure) Borrowed(
        Rhino.Geometry.GeometryBase geometry,
        CollisionKind kind) =>
        (CollisionParts.Single(geometry, kind, ownsSource: false), kind, null);

    /// <summary>
    /// On a failed conversion the kind stays Brep, not Unsupported, so the entry keeps the kind of
    /// its source. The failure factory runs only on that path.
    /// </summary>
    private static (CollisionParts? Adapted, CollisionKind Kind, UnsupportedSide? Failure) OwnedBrep(
        Rhino.Geometry.Brep? converted,
        Func<UnsupportedSide> failure) =>
        converted != null
            ? (CollisionParts.Single(converted, CollisionKind.Brep, ownsSource: true), CollisionKind.Brep, null)
            : (null, CollisionKind.Brep, failure());

    internal static UnsupportedSide BrepConversionFailure(
        string typeName,
        bool isValid,
        bool isSolid,
        int? faceCount) => new()
    {
        GeometryType = typeName,
        ReasonCode = "adapt_failed",
        Conversion = "to_brep",
        IsValid = isValid,
        IsSolid = isSolid,
        FaceCount = faceCount,
    };

    internal ObjectEntry? Get(Guid id) => _core.Get(id);

    internal bool TryGet(Guid id, [NotNullWhen(true)] out ObjectEntry? entry) =>
        _core.TryGet(id, out entry);

    /// <summary>
    /// Lazy per-object deep copy. Shared by ground generation and collision runs.
    /// The copy is owned by this context and released on dispose.
    /// </summary>
    internal CollisionParts? GetDeepCopy(Guid id)
    {
        try
        {
            // A copy is made at most once per object. Later calls return the stored copy.
            return _core.GetOrCreateDeepCopy(id, static parts => parts.Duplicate());
        }
        catch (Exception ex)
        {
            var fields = new Dictionary<string, object>
            {
                ["object_id"] = id.ToString(),
                ["error_type"] = ex.GetType().Name,
            };
            if (!string.IsNullOrEmpty(ToolCallStepId)) fields["tool_call_step_id"] = ToolCallStepId;
            // Callers treat null as a failed copy for this object.
            Log.Error(new PluginLogEvent("CONTEXT_DEEP_COPY_FAILED", fields));
            // Null here also covers unknown ids and objects that failed to adapt, because the core
            // returns null for both.
            return null;
        }
    }

    private void LogBuilt()
    {
        Log.Debug(new PluginLogEvent("COLLISION_CONTEXT_BUILT", _core.Counters.ToLogFields()));
    }

    // A single bounded warning whenever this run met genuinely empty definition meshes,
    // without per-task noise. Resolve misses are logged by the definition cache
    // separately; collision proceeds with empties.
    private void ReportEmptyDefinitionMeshes()
    {
        // With a count of zero the array is empty. The count is reset afterwards so a later
        // populate call does not report the same empties again.
        var reasons = new string[_emptyDefinitionMeshCount];
        Array.Fill(reasons, "mesh_build_failed");
        EmptyDefinitionWarnings.Report(reasons, Log.Warn);
        _emptyDefinitionMeshCount = 0;
    }

    public void Dispose()
    {
        var plan = _core.BeginDispose();
        if (plan == null) return;

        // Span of the whole context, measured before teardown starts.
        var durationMs = _clock.ElapsedMilliseconds;
        // Deep copies are released before the adapted geometry they were duplicated from. Each
        // Dispose call is wrapped, so one failure does not stop the rest.
        foreach (var (id, geometry) in plan.DeepCopies) DisposeGeometry(geometry, id, "deep_copy");
        foreach (var (id, geometry) in plan.OwnedAdapted) DisposeGeometry(geometry, id, "adapted_geometry");
        _brepMeshes?.Dispose();
        // Leases are released only after all adapted geometry built from their meshes has been
        // disposed.
        foreach (var lease in _definitionMeshLeases) lease.Dispose();
        _definitionMeshLeases.Clear();

        Log.Debug(new PluginLogEvent("COLLISION_CONTEXT_DISPOSED", new Dictionary<string, object>
        {
            ["objects_released"] = plan.ReleasedObjectCount,
            ["run_duration_ms"] = durationMs
        }));
    }

    // Each geometry is disposed independently. One bad copy must not leak the rest.
    private static void DisposeGeometry(IDisposable geometry, Guid id, string phase)
    {
        try
        {
            // Exceptions are logged with the object id and the phase, and are not rethrown.
            geometry.Dispose();
        }
        catch (Exception ex)
        {
            Log.Error(new PluginLogEvent("CONTEXT_DISPOSE_FAILED", new Dictionary<string, object>
            {
                ["object_id"] = id.ToString(),
                ["phase"] = phase,
                ["error_type"] = ex.GetType().Name,
            }));
        }
    }

    internal sealed class ObjectEntry : ICollisionContextEntry<CollisionParts>
    {
        public Guid Id { get; init; }

        public Rhino.DocObjects.RhinoObject Object { get; init; } = null!;

        public Rhino.Geometry.BoundingBox Bbox { get; init; }

        public CollisionParts? AdaptedGeometry { get; init; }

        // Immutable source-geometry kind.
        public CollisionKind Kind { get; init; }

        public string GeometryType { get; init; } = "";

        // Why this object has no AdaptedGeometry; null when adaptation succeeded.
        public UnsupportedSide? Failure { get; init; }

        // Lazy deep copy; owned and disposed by this context.
        public CollisionParts? DeepCopy { get; set; }

        public bool OwnsAdapted => AdaptedGeometry != null;
    }
}

internal sealed class CollisionRunContextCore<TEntry, TGeometry>
    where TEntry : class, ICollisionContextEntry<TGeometry>
    where TGeometry : class
{
    private readonly Dictionary<Guid, TEntry> _entries = new();
    private CollisionRunCounters _counters;
    private bool _disposed;

    internal CollisionRunCounters Counters => _counters;

    internal bool Contains(Guid id) => _entries.ContainsKey(id);

    internal void RecordFreshAdapt(Guid id, TEntry entry) =>
        Record(id, entry, cacheSourced: false);

    internal void RecordCacheAdapt(Guid id, TEntry entry) =>
        Record(id, entry, cacheSourced: true);

    /// <summary>
    /// Each entry adds one to ObjectCount and to exactly one of the failure, cache or fresh counts.
    /// For example, an adapted instance, a Brep and a Hatch give cache 1, fresh 1, failure 1 and
    /// object 3.
    /// </summary>
    private void Record(Guid id, TEntry entry, bool cacheSourced)
    {
        // Dictionary.Add throws on a duplicate id, so every populate path checks Contains before
        // recording.
        _entries.Add(id, entry);
        // A null geometry counts as a failure even when it came through RecordCacheAdapt, so an
        // instance with no usable parts is never counted as a cache adapt.
        if (entry.AdaptedGeometry == null)
            _counters.AdaptFailureCount++;
        else if (cacheSourced)
            _counters.CacheAdaptCount++;
        else
            _counters.FreshAdaptCount++;
        _counters.ObjectCount++;
    }

    internal TEntry? Get(Guid id) => _entries.TryGetValue(id, out var entry) ? entry : null;

    internal bool TryGet(Guid id, [MaybeNullWhen(false)] out TEntry entry) =>
        _entries.TryGetValue(id, out entry);

    internal TGeometry? GetOrCreateDeepCopy(Guid id, Func<TGeometry, TGeometry> createCopy)
    {
        // Unknown ids and failed adaptations give null, and no copy is attempted.
        if (!_entries.TryGetValue(id, out var entry)) return null;
        var source = entry.AdaptedGeometry;
        if (source == null) return null;
        if (entry.DeepCopy != null) return entry.DeepCopy;

        var copy = createCopy(source);
        entry.DeepCopy = copy;
        // The copy counter goes up only when a new copy is created, never for cached hits.
        _counters.DeepCopyCount++;
        return copy;
    }

    internal DisposePlan? BeginDispose()
    {
        // A second Dispose returns null, so geometry and leases are never released twice.
        if (_disposed) return null;
        _disposed = true;

        var deepCopies = new List<(Guid Id, TGeometry Geometry)>();
        var ownedAdapted = new List<(Guid Id, TGeometry Geometry)>();
        foreach (var (id, entry) in _entries)
        {
            if (entry.DeepCopy is { } copy)
                deepCopies.Add((id, copy));

            if (entry.OwnsAdapted && entry.AdaptedGeometry is { } adapted)
                ownedAdapted.Add((id, adapted));
        }

        // After disposal Get and TryGet find nothing, but Counters still hold the run's totals.
        _entries.Clear();
        // The released count is the total of everything recorded, failed entries included.
        return new DisposePlan(deepCopies, ownedAdapted, _counters.ObjectCount);
    }

    internal sealed class DisposePlan
    {
        internal DisposePlan(
            IReadOnlyList<(Guid Id, TGeometry Geometry)> deepCopies,
            IReadOnlyList<(Guid Id, TGeometry Geometry)> ownedAdapted,
            int releasedObjectCount)
        {
            DeepCopies = deepCopies;
            OwnedAdapted = ownedAdapted;
            ReleasedObjectCount = releasedObjectCount;
        }

        internal IReadOnlyList<(Guid Id, TGeometry Geometry)> DeepCopies { get; }
        internal IReadOnlyList<(Guid Id, TGeometry Geometry)> OwnedAdapted { get; }
        internal int ReleasedObjectCount { get; }
    }
}

/// <summary>
/// Auto layout is allowed because the struct is only read through its fields and is never
/// marshalled.
/// </summary>
[StructLayout(LayoutKind.Auto)]
internal struct CollisionRunCounters
{
    public int ObjectCount;
    public int CacheAdaptCount;
    public int FreshAdaptCount;
    public int AdaptFailureCount;
    public int DeepCopyCount;

    public readonly Dictionary<string, object> ToLogFields() => new()
    {
        ["object_count"] = ObjectCount,
        ["cache_adapt_count"] = CacheAdaptCount,
        ["fresh_adapt_count"] = FreshAdaptCount,
        ["adapt_failure_count"] = AdaptFailureCount,
        ["deep_copy_count"] = DeepCopyCount,
    };
}

internal readonly struct CollisionWireOptions
{
    internal bool Full { get; init; }
    internal bool Debug { get; init; }
    internal bool IncludeCheckedIds { get; init; }
}
