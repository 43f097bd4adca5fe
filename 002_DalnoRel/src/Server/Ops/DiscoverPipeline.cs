using System.Diagnostics;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace DalnoRel.Server.Ops;

/// <summary>
/// The three discover phases - snapshot on the RhinoCommon thread
/// (`SnapshotDiscover`), compute on a worker thread (`ComputeDiscover`),
/// salvage or format on the RhinoCommon thread (`BuildSalvageResult`,
/// `BuildNormalResult`) - as free functions of an explicit
/// snapshot/context.
/// </summary>
internal static class DiscoverPipeline
{
    /// <summary>
    /// The meshing parameters of the collision mesher.
    /// </summary>
    internal static MeshingParameters CollisionMeshParameters
        => MeshingParameters.FastRenderMesh;

    /// <summary>
    /// Discover's RhinoCommon-bound half - a one-pass document enumeration
    /// plus per-pair rhino adapting. Everything that reads the live document
    /// lives here; the result owns every adapted geometry copy, so the compute
    /// phase runs detached from the Rhino command thread.
    /// </summary>
    internal static DiscoverSnapshot SnapshotDiscover(RhinoDoc doc, DiscoverArgs args,
        bool includeHidden, Action<PluginLogEvent> warnLogger, Stopwatch clock)
    {
        var waitMs = clock.ElapsedMilliseconds;
        var unsupportedGeometry = new UnsupportedGeometryReporter(null, warnLogger);

        // When the lock wait alone has used up the whole timeout, no document work is done. The
        // returned snapshot has no pairs and no leases, and it is flagged `Busy`.
        if (waitMs >= args.TimeoutMs)
        {
            warnLogger(new PluginLogEvent("DISCOVER_BUSY", new Dictionary<string, object>
            {
                ["wait_ms"] = waitMs, ["candidate_count"] = 0
            }));
            var abort = new DiscoverResponseBuilder();
            abort.MarkBusy();
            return new DiscoverSnapshot
            {
                Args = args, Tolerance = doc.ModelAbsoluteTolerance,
                ResponseBuilder = abort, Clock = clock, WaitMs = waitMs, Busy = true,
                UnsupportedGeometry = unsupportedGeometry,
            };
        }

        // The lease map is created here so this method can dispose it on a throw. On success,
        // ownership passes to the returned snapshot through `DefinitionLeases`.
        var leases = new DefinitionLeaseMap<CachedDefinitionGeometry>();
        try
        {
            return SnapshotCandidates(doc, args, includeHidden, warnLogger, clock, waitMs,
                unsupportedGeometry, leases);
        }
        catch
        {
            // Any throw between the lease take and the transfer would leak the
            // taken leases.
            leases.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The RhinoCommon-bound half of Discover: document gating, candidate
    /// pairing, rank, cache lookup, OBB refinement, and the per-side rhino
    /// adapting - everything that reads the live document. Any throw between
    /// the lease take and `SnapshotDiscover`'s transfer would leak the taken
    /// leases, so the caller guards this method.
    /// </summary>
    private static DiscoverSnapshot SnapshotCandidates(RhinoDoc doc, DiscoverArgs args,
        bool includeHidden, Action<PluginLogEvent> warnLogger, Stopwatch clock,
        long waitMs, UnsupportedGeometryReporter unsupportedGeometry,
        DefinitionLeaseMap<CachedDefinitionGeometry> leases)
    {
        var snapshotStart = clock.ElapsedMilliseconds;
        // Drains any counter values left over from earlier work so that the counts read after the
        // pair snapshot cover this run alone.
        DefinitionGeometryCache.TakeCounters();
        var tolerance = doc.ModelAbsoluteTolerance;
        var builder = new DiscoverResponseBuilder();
        var blockContent = NewBlockContentScanner(doc);

        var (gated, gatedById, filteredType, filteredVis) = GateDocumentObjects(doc, includeHidden);
        builder.FilteredTypeCount = filteredType;
        builder.FilteredVisibilityCount = filteredVis;
        var seeds = ResolveSeedsFromGated(args.SeedIds, gatedById, doc, builder);

        // Only objects with a valid box are inserted, so pair building can never pair against an
        // object that has no bounds. The R-tree id is the gated index, not the Guid.
        using var tree = new RTree();
        for (var i = 0; i < gated.Count; i++)
            if (gated[i].Box.IsValid) tree.Insert(gated[i].Box, i);

        var pairs = BuildCandidatePairs(seeds, gated, tree, tolerance, blockContent);
        builder.CandidatesTotal = pairs.Count;

        // Self-intersection runs on every resolved seed. It happens before the cache and cap
        // stages, so a seed still reports even when all of its pairs are served from the cache or
        // dropped.
        RunSeedSelfIntersections(seeds, gated, tolerance, builder);
        // The stage order matters: cache, then OBB, then rank/cap. Cached and OBB-clear pairs
        // never take up a `MaxPairs` slot, and only the remainder is adapted.
        var afterCache = LookupVerdictCache(pairs, gated, tolerance, doc, builder);
        var afterObb = RefineWithObb(afterCache, gated, leases, warnLogger, builder);
        var (capped, capDropped) = RankAndCap(afterObb, gated, args.MaxPairs);
        // Pairs dropped by the cap still appear in the response as `pair_cap` unchecked, so every
        // candidate pair gets an outcome.
        foreach (var (a, b) in capDropped)
            builder.AddUnchecked(UncheckedReason.PairCap, gated[a].Id, gated[b].Id);

        var snapshots = SnapshotPairsForCompute(capped, gated, doc, tolerance, warnLogger,
            unsupportedGeometry, leases, builder);

        var (defHits, defMisses, defEvictions) = DefinitionGeometryCache.TakeCounters();
        builder.DefinitionCacheHits = defHits;
        builder.DefinitionCacheMisses = defMisses;
        builder.DefinitionCacheEvictions = defEvictions;

        // `StoredEmpty` is filled while leases are taken, by both the OBB stage and the pair
        // snapshot. That is why it is read only after both stages have run.
        var emptyReasons = new List<string>(leases.StoredEmpty.Count);
        foreach (var defId in leases.StoredEmpty)
            emptyReasons.Add(blockContent.Scan(defId).EmptyReason);
        EmptyDefinitionWarnings.Report(emptyReasons, warnLogger);

        var snapshotMs = clock.ElapsedMilliseconds - snapshotStart;
        return new DiscoverSnapshot
        {
            Args = args, Tolerance = tolerance, Pairs = snapshots, DefinitionLeases = leases,
            ResponseBuilder = builder, Clock = clock, WaitMs = waitMs, SnapshotMs = snapshotMs,
            UnsupportedGeometry = unsupportedGeometry,
        };
    }

    /// <summary>
    /// The detached compute phase - the narrow-phase loop over the snapshotted
    /// pairs. Every query reads immutable owned data, so this runs on a worker
    /// thread with no Rhino document access; each settled verdict is handed to
    /// the main thread via the context queue, the unvisited tail is the
    /// wall-clock salvage set.
    /// </summary>
    internal static void ComputeDiscover(DiscoverSnapshot snapshot, DiscoverComputeContext ctx)
    {
        var clock = snapshot.Clock;
        var args = snapshot.Args;
        var unsupportedGeometry = snapshot.UnsupportedGeometry;
        using var brepMeshes = new BrepMeshResolver(unsupportedGeometry);

        for (var i = 0; i < snapshot.Pairs.Count; i++)
        {
            // The index is set before the budget gate. When the gate breaks the loop,
            // `CurrentPairIndex` names a pair that has no verdict, and salvage books that pair as
            // a timeout.
            ctx.CurrentPairIndex = i;
            if (!SpatialCheckOp.BudgetGatePasses(clock.ElapsedMilliseconds, args.PerPairBudgetMs,
                    args.TimeoutMs))
                break;

            var pair = snapshot.Pairs[i];
            var computeStart = Stopwatch.GetTimestamp();
            var verdict = RunNarrowPhase(pair, brepMeshes, unsupportedGeometry) with
            {
                ComputeTicks = Stopwatch.GetTimestamp() - computeStart,
            };
            // The verdict is enqueued before it is cached. A cache store that throws therefore
            // still leaves the verdict visible to the main thread's drain.
            ctx.CompletedVerdicts.Enqueue(verdict);

            // Only settled statuses are cached. A `timeout` or `failed` verdict is retried on a
            // later run instead of being replayed.
            if (verdict.Status is "clear" or "intersects" or "unsupported")
            {
                CollisionVerdictCache.Store(pair.CacheKey,
                    new CachedVerdict(verdict.Status, verdict.PairType, verdict.ContactType,
                        verdict.UnsupportedReason));
            }
        }
    }

    /// <summary>
    /// The salvage format, called on the main thread once the compute thread
    /// has been abandoned. Drains every verdict the worker completed before
    /// the abandonment, books the in-flight pair as `timeout`, and reports the
    /// never-started tail as `abandoned`.
    /// </summary>
    internal static void BuildSalvageResult(DiscoverSnapshot snapshot,
        DiscoverComputeContext ctx, Action<PluginLogEvent> warnLogger)
    {
        var builder = snapshot.ResponseBuilder;
        var completedCount = DrainCompletedVerdicts(builder, ctx, warnLogger);

        var totalCount = snapshot.Pairs.Count;
        var inFlightIndex = ctx.CurrentPairIndex;

        // The in-flight index is booked as a timeout only when no verdict for it was drained. Once
        // it is below `completedCount`, the worker finished that pair before it was abandoned.
        if (inFlightIndex >= 0 && inFlightIndex < totalCount &&
            inFlightIndex >= completedCount)
        {
            var inFlight = snapshot.Pairs[inFlightIndex];
            builder.AddTimeout(inFlight.SideA.Id, inFlight.SideB.Id,
                FormatPairType(inFlight));
        }

        // Every pair before `completedCount` already has a published verdict, and the in-flight
        // pair (if any) got a timeout above. Abandoned reporting therefore starts after the later
        // of the two, so no pair is booked twice.
        var firstAbandonedIndex = Math.Max(completedCount, inFlightIndex + 1);
        for (var i = firstAbandonedIndex; i < totalCount; i++)
            builder.AddUnchecked(UncheckedReason.Abandoned, snapshot.Pairs[i].SideA.Id,
                snapshot.Pairs[i].SideB.Id);

        var inFlightPairType = inFlightIndex >= 0 && inFlightIndex < totalCount
            ? FormatPairType(snapshot.Pairs[inFlightIndex])
            : "";
        warnLogger(new PluginLogEvent("COLLISION_BATCH_ABANDONED", new Dictionary<string, object>
        {
            ["completed_count"] = completedCount,
            ["in_flight_pair_type"] = inFlightPairType,
            ["unchecked_count"] = builder.UncheckedAbandoned,
            ["elapsed_ms"] = snapshot.Clock.ElapsedMilliseconds,
        }));
    }

    /// <summary>
    /// The normal-completion format, called on the main thread once the
    /// compute thread has been joined without an abandonment. Drains every
    /// verdict the worker completed; the pairs the budget gate stopped before
    /// are reported as `budget` unchecked.
    /// </summary>
    internal static void BuildNormalResult(DiscoverSnapshot snapshot,
        DiscoverComputeContext ctx)
    {
        var builder = snapshot.ResponseBuilder;
        var processedCount = DrainCompletedVerdicts(builder, ctx, Log.Warn);
        // The queue is FIFO, and the worker enqueues in pair order. So the drained count is
        // exactly the index of the first pair the budget gate never reached.
        for (var i = processedCount; i < snapshot.Pairs.Count; i++)
            builder.AddUnchecked(UncheckedReason.Budget, snapshot.Pairs[i].SideA.Id,
                snapshot.Pairs[i].SideB.Id);
    }

    /// <summary>
    /// Publishes every verdict the worker completed, in queue order, and
    /// returns how many there were - the count is the first unpublished
    /// pair's index.
    /// </summary>
    private static int DrainCompletedVerdicts(DiscoverResponseBuilder builder,
        DiscoverComputeContext ctx, Action<PluginLogEvent> warn)
    {
        var completedCount = 0;
        var failedPairTypes = new List<string>();
        while (ctx.CompletedVerdicts.TryDequeue(out var verdict))
        {
            AddPublishedVerdictToBuilder(builder, verdict);
            builder.AddPairTypeTime(verdict.PairType, verdict.ComputeTicks);
            if (verdict.Status == "failed")
                failedPairTypes.Add(verdict.PairType);
            completedCount++;
        }
        FailedPairWarnings.Report(failedPairTypes, null, warn);
        return completedCount;
    }

    // --- Snapshot callouts ---

    /// <summary>
    /// The spatial-candidacy gate pass over every RhinoCommon document object,
    /// in the document's enumeration order - a type filter plus an
    /// effective-visibility check per object, so the R-tree that pair
    /// building runs over holds the gated set only. Returns the gated objects,
    /// the id-to-gated-index map, and the per-reason filtered-out counts.
    /// </summary>
    private static (
        List<(Guid Id, RhinoObject Obj, BoundingBox Box)> Gated,
        Dictionary<Guid, int> GatedById, int FilteredType, int FilteredVisibility)
        GateDocumentObjects(RhinoDoc doc, bool includeHidden)
    {
        var gated = new List<(Guid Id, RhinoObject Obj, BoundingBox Box)>();
        var gatedById = new Dictionary<Guid, int>();
        var filteredType = 0;
        var filteredVis = 0;
        // Hidden objects are always enumerated so that `IsEffectivelyVisible` decides visibility,
        // counting each rejection in `filteredVis`. Reference objects are excluded outright and
        // are not counted.
        var enumSettings = new ObjectEnumeratorSettings
        {
            HiddenObjects = true, IncludeLights = true, ReferenceObjects = false,
        };

        foreach (var obj in doc.Objects.GetObjectList(enumSettings))
        {
            if (SpatialCheckOp.IsExcludedType(obj.ObjectType)) { filteredType++; continue; }
            if (!IsEffectivelyVisible(obj, includeHidden, doc)) { filteredVis++; continue; }
            // Only objects that pass both gates get an index, so gated indices are dense,
            // 0..Count-1, and match the R-tree ids.
            gatedById[obj.Id] = gated.Count;
            gated.Add((obj.Id, obj, ObjectBounds.Of(obj)));
        }

        return (gated, gatedById, filteredType, filteredVis);
    }

    private static List<int> ResolveSeedsFromGated(IReadOnlyList<Guid> seedIds,
        Dictionary<Guid, int> gatedById, RhinoDoc doc, DiscoverResponseBuilder builder)
    {
        var seeds = new List<int>();
        foreach (var seedId in seedIds)
        {
            if (gatedById.TryGetValue(seedId, out var gatedIdx))
            {
                // Seed passed the type / visibility gate - resolved against
                // the gated, visibility-applied set.
                seeds.Add(gatedIdx);
                continue;
            }

            // A seed that exists in the document but failed a gate is dropped silently. Only ids
            // absent from the document are reported as missing.
            if (doc.Objects.FindId(seedId) is null)
            {
                builder.AddMissingId(seedId);
            }
        }
        return seeds;
    }

    private static List<(int A, int B)> BuildCandidatePairs(List<int> seeds,
        List<(Guid Id, RhinoObject Obj, BoundingBox Box)> gated, RTree tree, double tolerance,
        BlockContentScanner blockContent)
    {
        var seen = new HashSet<(int, int)>();
        var pairs = new List<(int A, int B)>();
        var pairsByObject = new Dictionary<int, bool>();
        // Pairability is memoized per gated index, so each block definition scan happens at most
        // once per object. The same map later feeds the unpaired count.
        bool Pairable(int idx)
        {
            if (!pairsByObject.TryGetValue(idx, out var pairable))
            {
                pairable = PairsInDiscover(gated[idx].Obj, blockContent);
                pairsByObject[idx] = pairable;
            }
            return pairable;
        }

        foreach (var seedIdx in seeds)
        {
            var bb = gated[seedIdx].Box;
            if (!bb.IsValid) continue;
            if (!Pairable(seedIdx)) continue;
            // The query box is grown by the tolerance on every axis, so objects that are within
            // tolerance but not overlapping are still paired. For example, with tolerance 0.01, a
            // box spanning x 0..1 searches x -0.01..1.01.
            var queryArea = new BoundingBox(
                bb.Min - new Vector3d(tolerance, tolerance, tolerance),
                bb.Max + new Vector3d(tolerance, tolerance, tolerance));

            var hits = new List<int>();
            tree.Search(queryArea, (_, e) => hits.Add(e.Id));

            foreach (var otherIdx in hits)
            {
                if (otherIdx == seedIdx) continue;
                if (!Pairable(otherIdx)) continue;
                // The key is order-free, built as (min, max). Two seeds that hit each other
                // therefore produce a single pair, kept in the orientation of whichever seed came
                // first.
                if (!seen.Add((Math.Min(seedIdx, otherIdx), Math.Max(seedIdx, otherIdx)))) continue;
                pairs.Add((seedIdx, otherIdx));
            }
        }
        LogUnpairedObjects(pairsByObject);
        return pairs;
    }

    private static bool PairsInDiscover(RhinoObject obj, BlockContentScanner blockContent)
    {
        if (SpatialCheckOp.IsCheckInterferenceOnlyType(obj.ObjectType))
            return false;
        if (obj is not InstanceObject instanceObject)
            return true;
        var content =
            blockContent.Scan(instanceObject.InstanceDefinition.Id);
        return content.PairsInDiscover;
    }

    /// <summary>
    /// One debug event when the candidate pass filtered any unique object out,
    /// carrying the count so a zero-pair result explains itself.
    /// </summary>
    private static void LogUnpairedObjects(Dictionary<int, bool> pairsByObject)
    {
        var filteredCount = 0;
        // Every entry is an object that was asked about, seed or hit. A `false` value means the
        // candidate pass excluded it from pairing.
        foreach (var unique in pairsByObject.Values)
            if (!unique) filteredCount++;
        if (filteredCount == 0) return;

        Log.Debug(new PluginLogEvent("DISCOVER_OBJECTS_NOT_PAIRED",
            new Dictionary<string, object>
        {
            ["object_count"] = filteredCount,
        }));
    }

    private static BlockContentScanner NewBlockContentScanner(RhinoDoc doc) => new(defId =>
    {
        var definition = doc.InstanceDefinitions.FindId(defId);
        // A definition that is missing or deleted yields null items, and the scanner decides how
        // that shows up.
        return definition is not null && !definition.IsDeleted
            ? BlockContentItems(definition)
            : null;
    });

    private static IEnumerable<BlockContentItem> BlockContentItems(
        InstanceDefinition definition)
    {
        foreach (var obj in definition.GetObjects())
        {
            // Geometry of any other kind in a block produces no item, so it does not count toward
            // the block's content.
            switch (obj.Geometry)
            {
                case Brep or Extrusion or Mesh or SubD:
                    yield return BlockContentItem.Meshable;
                    break;
                case Curve:
                    yield return BlockContentItem.Curve;
                    break;
                case InstanceReferenceGeometry nested:
                    yield return BlockContentItem.Nested(nested.ParentIdefId);
                    break;
            }
        }
    }

    // --- Per-check callouts ---

    private static void RunSeedSelfIntersections(List<int> seeds,
        List<(Guid Id, RhinoObject Obj, BoundingBox Box)> gated, double tolerance,
        DiscoverResponseBuilder builder)
    {
        foreach (var seedIdx in seeds)
        {
            // Self-intersect only applies to curve objects. Run it
            // against the seed's pre-adapt geometry directly - no
            // copy needed because the call doesn't mutate.
            if (gated[seedIdx].Obj.Geometry is not Curve curve) continue;
            using var x = Intersection.CurveSelf(curve, tolerance);
            builder.AddSelfIntersection(gated[seedIdx].Id, x is not null && x.Count > 0);
        }
    }

    private static List<(int A, int B)> LookupVerdictCache(List<(int A, int B)> pairs,
        List<(Guid Id, RhinoObject Obj, BoundingBox Box)> gated, double tolerance,
        RhinoDoc doc, DiscoverResponseBuilder builder)
    {
        var afterCache = new List<(int A, int B)>();
        foreach (var (a, b) in pairs)
        {
            // Tokens include the runtime serial number and the definition revision. An edited
            // object or an edited block definition therefore misses the cache instead of reusing a
            // stale verdict.
            var tokenA = BuildGeometryToken(gated[a].Obj, doc);
            var tokenB = BuildGeometryToken(gated[b].Obj, doc);
            var key = new PairKey(tokenA, tokenB, tolerance);
            if (CollisionVerdictCache.TryGet(key, out var cachedVerdict))
            {
                builder.CacheHits++;
                AddCachedVerdictToBuilder(builder, gated[a].Id, gated[b].Id, cachedVerdict);
                continue;
            }
            afterCache.Add((a, b));
        }
        return afterCache;
    }

    /// <summary>
    /// Filters pairs the OBB cheap-reject can resolve to "clear" without
    /// running the narrow phase. Uses the per-definition OBB of the run's
    /// definition leases.
    /// </summary>
    private static List<(int A, int B)> RefineWithObb(List<(int A, int B)> pairs,
        List<(Guid Id, RhinoObject Obj, BoundingBox Box)> gated,
        DefinitionLeaseMap<CachedDefinitionGeometry> leases, Action<PluginLogEvent> warnLogger,
        DiscoverResponseBuilder builder)
    {
        var afterObb = new List<(int A, int B)>();
        foreach (var (a, b) in pairs)
        {
            var objA = gated[a].Obj;
            var objB = gated[b].Obj;
            if (TryObbSeparation(objA, objB, leases, warnLogger, out var pairType))
            {
                // An OBB separation proves clear only for two instance sides. In that case both
                // are Mesh kind, so the pair type is always non-null here.
                builder.AddClear(gated[a].Id, gated[b].Id, pairType!);
                continue;
            }
            afterObb.Add((a, b));
        }
        return afterObb;
    }

    /// <summary>
    /// Ranks the surviving pairs by cheap geometry signals and keeps the first
    /// `maxPairs`. Returns the kept pairs in rank order plus the rank-tail
    /// pairs past the cap - the caller records those as the `pair_cap`
    /// default-unchecked bucket.
    /// </summary>
    private static (List<(int A, int B)> Kept, List<(int A, int B)> CapDropped)
        RankAndCap(List<(int A, int B)> pairs,
            List<(Guid Id, RhinoObject Obj, BoundingBox Box)> gated, int maxPairs)
    {
        var ranked = new List<(DiscoverPairRank Rank, (int A, int B) Pair)>(pairs.Count);
        foreach (var (a, b) in pairs)
        {
            var rank = SpatialCheckOp.RankFromBoxes(ToAxisBox(gated[a].Box),
                ToAxisBox(gated[b].Box), gated[a].Id, gated[b].Id);
            ranked.Add((rank, (a, b)));
        }
        return SpatialCheckOp.SortAndCap(ranked, maxPairs);
    }

    /// <summary>
    /// An invalid box ranks as null instead of as a degenerate box.
    /// </summary>
    private static AxisBox? ToAxisBox(BoundingBox bb)
        => bb.IsValid ? new AxisBox(bb.Min.X, bb.Min.Y, bb.Min.Z,
                                    bb.Max.X, bb.Max.Y, bb.Max.Z) : null;

    // --- Snapshot pair building ---

    /// <summary>
    /// Adapts every kept pair's two sides and builds the owned pair-snapshot
    /// records. The non-instance geometry of all kept pairs is prepared as ONE
    /// batch, and each side takes a deep copy of its adapted part. The
    /// snapshot then owns every adapted side - the compute phase runs detached
    /// from the Rhino command thread. A pair whose adaptation fails is dropped
    /// into `builder` as an `unsupported` verdict, its already-built sides
    /// disposed.
    /// </summary>
    private static List<DiscoverPairSnapshot> SnapshotPairsForCompute(
        List<(int A, int B)> pairs,
        List<(Guid Id, RhinoObject Obj, BoundingBox Box)> gated, RhinoDoc doc,
        double tolerance, Action<PluginLogEvent> warnLogger,
        UnsupportedGeometryReporter unsupportedGeometry,
        DefinitionLeaseMap<CachedDefinitionGeometry> leases, DiscoverResponseBuilder builder)
    {
        using var nonInstanceCtx = new CollisionRunContext(unsupportedGeometry);
        // The decimals come from the tolerance once per run and are shared by all pair snapshots.
        var lengthDecimals = DisplayDecimals.LengthFor(tolerance);
        var nonInstanceIds = CollectNonInstanceIds(pairs, gated);
        // The batch prepares geometry only for non-instance ids. `SnapshotSide` assumes every
        // non-instance side of a kept pair has an entry in it.
        if (nonInstanceIds.Count > 0)
            nonInstanceCtx.PopulateFromIds(nonInstanceIds, doc);

        var snapshots = new List<DiscoverPairSnapshot>(pairs.Count);
        DiscoverPairSide? sideA = null;
        DiscoverPairSide? sideB = null;
        try
        {
            foreach (var (a, b) in pairs)
            {
                var objA = gated[a].Obj;
                var objB = gated[b].Obj;
                sideA = SnapshotSide(objA, doc, warnLogger, nonInstanceCtx, leases,
                    out var reasonA);
                sideB = SnapshotSide(objB, doc, warnLogger, nonInstanceCtx, leases,
                    out var reasonB);
                if (sideA is null || sideB is null)
                {
                    builder.AddUnsupported(gated[a].Id, gated[b].Id,
                        UnsupportedReasons.PairReason(reasonA, reasonB));
                    // Dispose whichever side was built.
                    sideA?.Dispose();
                    sideB?.Dispose();
                }
                else
                {
                    snapshots.Add(new DiscoverPairSnapshot
                    {
                        SideA = sideA,
                        SideB = sideB,
                        Tolerance = tolerance,
                        LengthDecimals = lengthDecimals,
                        CacheKey = new PairKey(sideA.Token, sideB.Token, tolerance),
                    });
                }

                // Once a side has been handed to a snapshot or disposed, the locals are cleared.
                // This stops the catch block from disposing a side twice, or disposing one a
                // committed snapshot already owns.
                sideA = null;
                sideB = null;
            }
        }
        catch
        {
            // An exception escaping the pair loop would orphan both the
            // in-hand sides and every side already transferred into a
            // committed snapshot.
            sideA?.Dispose();
            sideB?.Dispose();
            // Committed snapshots are disposed here because a throw means no list is returned to
            // take ownership of them.
            foreach (var pair in snapshots)
                pair.Dispose();
            throw;
        }

        return snapshots;
    }

    /// <summary>
    /// The distinct ids of the pairs' non-instance sides - the ids the single
    /// batch prepares geometry for; instance sides are leased per definition
    /// instead.
    /// </summary>
    private static HashSet<Guid> CollectNonInstanceIds(List<(int A, int B)> pairs,
        List<(Guid Id, RhinoObject Obj, BoundingBox Box)> gated)
    {
        var ids = new HashSet<Guid>();
        foreach (var (a, b) in pairs)
        {
            if (gated[a].Obj is not InstanceObject) ids.Add(gated[a].Id);
            if (gated[b].Obj is not InstanceObject) ids.Add(gated[b].Id);
        }
        return ids;
    }

    // --- Narrow phase ---

    /// <summary>
    /// Runs the narrow phase for one pair from the snapshotted data (sides,
    /// tolerance, lengthDecimals, cacheKey). A failed instance transform is
    /// logged and yields `unsupported: adapt_failed`.
    /// </summary>
    private static PublishedVerdict RunNarrowPhase(DiscoverPairSnapshot pair,
        BrepMeshResolver brepMeshes, UnsupportedGeometryReporter reporter)
    {
        var sideA = pair.SideA;
        var sideB = pair.SideB;
        // For a non-instance side both of these are null. `using` disposes only the world meshes
        // made here, never the snapshot's owned part.
        using var meshA = WorldMeshPart(sideA);
        using var meshB = WorldMeshPart(sideB);
        // Both sides are checked before returning so that each failed side logs its own warning.
        var failedA = WarnIfTransformFailed(sideA, meshA);
        var failedB = WarnIfTransformFailed(sideB, meshB);
        if (failedA || failedB)
            return AdaptFailedVerdict(pair, FormatPairType(pair));

        return RunPartPair(pair, SidePart(meshA, sideA), SidePart(meshB, sideB),
            brepMeshes, reporter);
    }

    /// <summary>
    /// The transformed world mesh of an instance side, from its leased
    /// definition-local geometry and the stored instance transform. Returns
    /// null for a non-instance side or when the transformed copy cannot be
    /// made.
    /// </summary>
    private static CollisionPart? WorldMeshPart(DiscoverPairSide side)
    {
        if (side.DefinitionGeometry is null) return null;
        var world = DefinitionToWorld.Duplicate(side.DefinitionGeometry.Value.Mesh,
            side.InstanceXform);
        return world is null
            ? null
            : new CollisionPart(world, CollisionKind.Mesh, true);
    }

    /// <summary>
    /// The narrow-phase part of a side: its transformed world mesh when it has
    /// one, else the snapshot's owned adapted part. The throw is unreachable -
    /// every non-failed side carries one of the two.
    /// </summary>
    private static CollisionPart SidePart(CollisionPart? meshPart, DiscoverPairSide side)
        => meshPart ?? side.Part ?? throw new UnreachableException(
            "A discover side has no collision part.");

    /// <summary>
    /// The transform-failure branch: logs the transform-failed event for an
    /// instance side whose world mesh could not be made.
    /// </summary>
    private static bool WarnIfTransformFailed(DiscoverPairSide side,
        CollisionPart? meshPart)
    {
        if (side.DefinitionGeometry is null || meshPart is not null) return false;
        Log.Warn(InstanceGeometryCollector.BuildTransformFailedEvent(
            side.DefinitionIndex, 1));
        return true;
    }

    private static PublishedVerdict RunPartPair(
        DiscoverPairSnapshot pair, CollisionPart partA, CollisionPart partB,
        BrepMeshResolver brepMeshes,
        UnsupportedGeometryReporter reporter)
    {
        // The pair type comes from the original part kinds, before any Brep is remeshed. A Brep ×
        // Mesh pair keeps that label even though it is checked as Mesh × Mesh.
        var pairType = CollisionShaping.PairTypeFor(partA.Kind, partB.Kind);
        var (geomA, kindA, exactA) =
            ResolvePartGeometry(pair.SideA.Id, partA, partB.Kind, brepMeshes, reporter);
        var (geomB, kindB, exactB) =
            ResolvePartGeometry(pair.SideB.Id, partB, partA.Kind, brepMeshes, reporter);
        // A null geometry comes from a part that could not yield narrow-phase geometry, or from a
        // Brep that failed meshing. Either case settles as cacheable `unsupported: adapt_failed`.
        if (geomA is null || geomB is null)
            return AdaptFailedVerdict(pair, pairType);

        return DispatchNarrowPhase(pair.SideA.Id, geomA, kindA, exactA,
            pair.SideB.Id, geomB, kindB, exactB, pair.Tolerance, pair.LengthDecimals,
            pairType, pair.CacheKey);
    }

    /// <summary>
    /// The narrow-phase adapt-failed verdict: a debug event, then a cacheable
    /// `unsupported: adapt_failed`.
    /// </summary>
    private static PublishedVerdict AdaptFailedVerdict(DiscoverPairSnapshot pair,
        string pairType)
    {
        Log.Debug(new PluginLogEvent("DISCOVER_NARROW_PHASE_ADAPT_FAILED",
            new Dictionary<string, object> { ["pair_type"] = pairType }));
        return MakeVerdict(pair.SideA.Id, pair.SideB.Id,
            pairType, "unsupported", unsupportedReason: "adapt_failed",
            cacheKey: pair.CacheKey);
    }

    /// <summary>
    /// One side's narrow-phase geometry: the side part's geometry handed to
    /// the dispatch (Brep or Mesh), plus - when a Brep side pairs with a Mesh
    /// side - the side's exact Brep, kept alongside its mesh.
    /// </summary>
    private static (GeometryBase? Narrow, CollisionKind Kind, Brep? Exact)
        ResolvePartGeometry(Guid id, CollisionPart part, CollisionKind otherKind,
            BrepMeshResolver brepMeshes, UnsupportedGeometryReporter reporter)
    {
        var geomType = part.Source.GetType().Name;
        var narrow = part.NarrowPhaseGeometry(geomType, out var failedSide);
        if (failedSide is not null) reporter.Report(failedSide);
        // The exact Brep goes along with its mesh so the mesh check can use the exact surface.
        if (narrow is Brep exactBrep && part.Kind == CollisionKind.Brep &&
            otherKind == CollisionKind.Mesh)
        {
            // A Brep × Mesh pair meshes the Brep side through the resolver
            // and checks it as Mesh × Mesh.
            var mesh = brepMeshes.Resolve(id.ToString(), exactBrep, geomType,
                out var meshFailure);
            return (mesh, CollisionKind.Mesh, exactBrep);
        }
        return (narrow, part.Kind, null);
    }

    /// <summary>
    /// Routes the pair's narrow-phase geometry to `CollisionEngine`, with the
    /// kind pair normalized to Brep-before-Mesh first (a Brep can never land
    /// in a Mesh parameter).
    /// </summary>
    private static PublishedVerdict DispatchNarrowPhase(
        Guid idA, GeometryBase geomA, CollisionKind kindA, Brep? exactA,
        Guid idB, GeometryBase geomB, CollisionKind kindB, Brep? exactB,
        double tolerance, int lengthDecimals, string pairType, PairKey cacheKey)
    {
        // Misordered kinds swap the two sides.
        if (!CollisionShaping.IsLoFirst(kindA, kindB))
        {
            (idA, geomA, kindA, exactB, idB, geomB, kindB, exactA) =
                (idB, geomB, kindB, exactA, idA, geomA, kindA, exactB);
        }

        var outcome = (kindA, kindB) switch
        {
            (CollisionKind.Brep, CollisionKind.Brep) => CollisionEngine.CheckBrepBrep(
                (Brep)geomA, (Brep)geomB, tolerance, lengthDecimals, DetailMode.Verdict, default),
            (CollisionKind.Mesh, CollisionKind.Mesh) => CollisionEngine.CheckMeshMesh(
                (Mesh)geomA, (Mesh)geomB, tolerance, lengthDecimals, DetailMode.Verdict,
                default, exactA, exactB),
            _ => throw new UnreachableException(
                $"No discover dispatch for the kind pair ({kindA}, {kindB}).")
        };
        return CollisionEngine.ToVerdict(idA, idB, pairType, outcome, cacheKey);
    }

    /// <summary>
    /// Whether `obj` counts as visible. `IsHidden` covers explicit per-object
    /// hiding; the layer flag covers the object's layer. A missing layer
    /// counts as not visible; `includeHidden` bypasses the gate entirely.
    /// </summary>
    private static bool IsEffectivelyVisible(RhinoObject obj, bool includeHidden,
        RhinoDoc doc)
    {
        if (includeHidden) return true;
        if (obj.IsHidden) return false;
        // A layer index with no layer gives null, and that object counts as not visible.
        var layer = doc.Layers[obj.Attributes.LayerIndex];
        return layer != null && layer.IsVisible;
    }

    // --- Discover-specific callouts ---

    /// <summary>
    /// A discover side's `GeometryToken`, with the instance revision the
    /// snapshot and the cache key both read. Two helpers would have to stay
    /// identical to produce the same key.
    /// </summary>
    private static GeometryToken BuildGeometryToken(RhinoObject obj, RhinoDoc doc)
    {
        // Non-instance objects use revision 0. Their changes show up through the runtime serial
        // number alone.
        var defRevision = 0;
        if (obj is InstanceObject inst)
        {
            defRevision = DefinitionRevisionTracker.GetRevision(inst.InstanceDefinition.Index);
        }

        return new GeometryToken(obj.Id, obj.RuntimeSerialNumber, defRevision);
    }

    /// <summary>
    /// Captures a side into an owned snapshot instance - the cache key and all
    /// adaptation happen against this snapshot, never against the live
    /// `RhinoObject`. An instance leases the run's definition geometry; a
    /// failed adaptation returns null with `failureReason` set.
    /// </summary>
    private static DiscoverPairSide? SnapshotSide(RhinoObject obj, RhinoDoc doc,
        Action<PluginLogEvent>? warnLogger, CollisionRunContext nonInstanceCtx,
        DefinitionLeaseMap<CachedDefinitionGeometry> leases, out string? failureReason)
    {
        var token = BuildGeometryToken(obj, doc);
        failureReason = null;

        if (obj is InstanceObject instanceObject)
        {
            var side = SnapshotInstanceSide(instanceObject, token, leases, warnLogger);
            if (side is null)
                failureReason = "adapt_failed";
            return side;
        }

        // Non-instance sides were adapted as part of the run's single batch
        // preparation; a missing entry is unreachable for a kept pair.
        if (!nonInstanceCtx.TryGet(obj.Id, out var entry))
            throw new UnreachableException(
                "A discover side has no run-context entry.");
        var parts = entry.AdaptedGeometry;
        if (parts is null)
        {
            var reason = entry.Failure?.ReasonCode
                ?? throw new UnreachableException(
                    "A failed adaptation has no failure description.");
            failureReason = reason;
            return null;
        }

        // A top-level object is single-item by definition.
        var soleItem = parts.Items is [var onlyItem] ? onlyItem : null;
        if (soleItem is null)
            throw new UnreachableException(
                "A loose discover side has more than one collision part.");

        // The snapshot owns a deep copy of the batch's part.
        var snapshotPart = OffThreadCompute.DeepCopyPart(soleItem);
        if (snapshotPart is null)
        {
            failureReason = "copy_failed";
            nonInstanceCtx.UnsupportedGeometry.Report(new UnsupportedSide
            {
                GeometryType = entry.GeometryType, ReasonCode = "copy_failed",
            });
            return null;
        }

        // A non-instance side carries no definition geometry. `WorldMeshPart` uses that null to
        // pick `Part` instead.
        return new DiscoverPairSide
        {
            Id = obj.Id,
            Token = token,
            Kind = entry.Kind,
            Part = snapshotPart,
        };
    }

    /// <summary>
    /// Snapshot an instance side: lease its definition geometry from the
    /// run's lease map and capture it plus the instance transform. The narrow
    /// phase transforms the definition mesh to world space.
    /// </summary>
    private static DiscoverPairSide? SnapshotInstanceSide(InstanceObject inst,
        GeometryToken token, DefinitionLeaseMap<CachedDefinitionGeometry> leases,
        Action<PluginLogEvent>? warnLogger)
    {
        var definition = inst.InstanceDefinition;
        var lease = LeaseDefinition(inst, leases, warnLogger);
        if (lease is null) return null;

        return new DiscoverPairSide
        {
            Id = inst.Id,
            Token = token,
            Kind = CollisionKind.Mesh,
            DefinitionGeometry = lease,
            DefinitionIndex = definition.Index,
            InstanceXform = inst.InstanceXform,
        };
    }

    /// <summary>
    /// Lease an instance's definition geometry from the run's shared lease map,
    /// whose stored empties later feed the block-content scan. The build
    /// delegate resolves the definition through `DefinitionGeometryCache`.
    /// </summary>
    private static DefinitionMeshLease<CachedDefinitionGeometry>? LeaseDefinition(
        InstanceObject inst, DefinitionLeaseMap<CachedDefinitionGeometry> leases,
        Action<PluginLogEvent>? warnLogger)
    {
        var definition = inst.InstanceDefinition;
        // Leases are keyed by definition id, so every instance of one definition shares one lease
        // and one resolve per run.
        return leases.Get(definition.Id,
            () => DefinitionGeometryCache.Resolve(definition, inst.Document, warnLogger));
    }

    // --- Instance OBB ---

    /// <summary>
    /// OBB separation check for a pair whose two sides are instance
    /// references. Uses the per-definition OBB of the leased geometry; the
    /// per-instance transform is applied via `Obb.Transformed`. Returns false
    /// (caller falls through to the narrow phase) when either side is not
    /// instance-backed, a lease fails, or a definition has no OBB.
    /// </summary>
    private static bool TryObbSeparation(RhinoObject objA, RhinoObject objB,
        DefinitionLeaseMap<CachedDefinitionGeometry> leases, Action<PluginLogEvent>? warnLogger,
        out string? pairType)
    {
        pairType = null;
        // Only instance × instance pairs have definition OBBs. Every other pair goes on to the
        // narrow phase.
        if (objA is not InstanceObject instA || objB is not InstanceObject instB)
            return false;

        var leaseA = LeaseDefinition(instA, leases, warnLogger);
        var leaseB = LeaseDefinition(instB, leases, warnLogger);
        if (leaseA is null || leaseB is null) return false;

        var obbOptA = leaseA.Value.DefinitionObb;
        var obbOptB = leaseB.Value.DefinitionObb;
        if (obbOptA is not Obb obbA || obbOptB is not Obb obbB) return false;

        var obbWorldA = obbA.Transformed(instA.InstanceXform);
        var obbWorldB = obbB.Transformed(instB.InstanceXform);
        // Boxes that overlap or touch are not proof of contact. They fall through, and only a
        // proven separation is settled as clear here.
        if (!obbWorldA.SeparatedFrom(obbWorldB)) return false;

        pairType = "Mesh x Mesh";
        return true;
    }

    // --- Verdict records and response-builder bridges ---

    /// <summary>
    /// Adds a verdict served from the verdict cache - always `clear`,
    /// `intersects`, or `unsupported` (the unsettled statuses are never cached).
    /// </summary>
    private static void AddCachedVerdictToBuilder(DiscoverResponseBuilder builder,
        Guid idA, Guid idB, CachedVerdict cached)
    {
        switch (cached.Status)
        {
            case "clear":
                builder.AddClear(idA, idB, RequirePairType(cached.PairType));
                break;
            case "intersects":
                builder.AddIntersects(idA, idB, RequirePairType(cached.PairType),
                    cached.ContactType);
                break;
            case "unsupported":
                builder.AddUnsupported(idA, idB, RequireReason(cached.UnsupportedReason));
                break;
            default:
                throw new UnreachableException(
                    $"The verdict cache holds the unsettled status '{cached.Status}'.");
        }
    }

    /// <summary>
    /// Forwards a worker-computed verdict to the matching
    /// `DiscoverResponseBuilder.Add*` method.
    /// </summary>
    private static void AddPublishedVerdictToBuilder(DiscoverResponseBuilder builder,
        PublishedVerdict v)
    {
        switch (v.Status)
        {
            case "clear":
                builder.AddClear(v.A, v.B, v.PairType);
                break;
            case "intersects":
                builder.AddIntersects(v.A, v.B, v.PairType, v.ContactType);
                break;
            case "unsupported":
                builder.AddUnsupported(v.A, v.B,
                    RequireReason(v.UnsupportedReason));
                break;
            case "timeout":
                builder.AddTimeout(v.A, v.B, v.PairType);
                break;
            case "failed":
                builder.AddFailed(v.A, v.B, v.PairType);
                break;
            default:
                throw new UnreachableException(
                    $"A discover verdict has the unknown status '{v.Status}'.");
        }
    }

    private static string RequirePairType(string? pairType)
        => pairType ?? throw new UnreachableException(
            "A settled discover verdict has no pair type.");

    private static string RequireReason(string? reason)
        => reason ?? throw new UnreachableException(
            "An unsupported discover verdict has no reason.");

    private static string FormatPairType(DiscoverPairSnapshot pair)
        => CollisionShaping.PairTypeFor(pair.SideA.Kind, pair.SideB.Kind);

    private static PublishedVerdict MakeVerdict(Guid a, Guid b, string pairType,
        string status, string? unsupportedReason = null,
        PairKey cacheKey = default)
    {
        return new PublishedVerdict
        {
            A = a, B = b, PairType = pairType, Status = status,
            UnsupportedReason = unsupportedReason,
            CacheKey = cacheKey,
        };
    }
}
