/*
 * Runs collision checks on Rhino document objects for three request kinds: explicit id pairs, a
 * cross check of two target sets pruned by an R-tree of bounding boxes, and curve
 * self-intersection. A "discover" request is handed to SpatialCheckOp. Each pair run loads every
 * involved object once into a CollisionRunContext. It then settles cheap outcomes (not found,
 * unsupported geometry, boxes apart) before walking part pairs, putting each part pair in
 * canonical order and routing it to the CollisionEngine check for its kind combination. A split
 * path snapshots the same pairs with deep-copied parts, computes them later into indexed result
 * slots that cancellation can leave unfilled, and merges immediate and deferred rows into the same
 * shaped wire result.
 */
using System.Diagnostics;
using DalnoRel.Server.Models;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace DalnoRel.Server.Ops;

public class CollisionOp : IOp
{
    /// <summary>
    /// Allowed values for the "detail" argument, given to ArgHelper.GetOptionalEnum with "compact"
    /// as the default; only "full" turns on full wire output.
    /// </summary>
    private static readonly string[] DetailValues = ["compact", "full"];

    /// <summary>
    /// Cap on how many checked ids AttachCheckedIds puts in the result; when there are more
    /// distinct ids, the list is cut and a warning logs the true count.
    /// </summary>
    private const int MaxCheckedIds = 1100;

    /// <summary>
    /// One whole object as a pair side: its id string, its adapted collision parts and its geometry
    /// type name, in the form DispatchParts and ConfirmBuriedSide consume.
    /// </summary>
    private readonly record struct PairSide(
            string Id,
            CollisionParts Parts,
            string GeometryType)
    {
        /// <summary>
        /// The null-forgiving operators rely on callers having already returned an unsupported row
        /// when AdaptedGeometry is null, as CheckPairFromContext does first.
        /// </summary>
        internal static PairSide From(
                string id,
                CollisionRunContext.ObjectEntry entry) =>
            new(id, entry.AdaptedGeometry!, entry.GeometryType!);
    }

    /// <summary>
    /// One part of a side after narrow-phase adaptation: the concrete geometry and kind that
    /// DispatchToEngine switches and casts on, plus the source part so BrepMeshFor can reach its
    /// mesh form.
    /// </summary>
    private readonly record struct AdaptedSide(
            string Id,
            GeometryBase Geometry,
            string GeometryType,
            CollisionKind Kind,
            CollisionPart Part);

    /// <summary>
    /// A part-pair row plus the unrounded distance the roll-up rule weighs; rows that never reached
    /// an engine carry no distance.
    /// </summary>
    private readonly record struct PartPairRow(
            Dictionary<string, object> Row,
            double? RawDistance)
    {
        internal static PartPairRow Of(Dictionary<string, object> row) =>
            new(row, null);
    }

    public string Name => "collision";

    /// <summary>
    /// Static and settable, so its value is shared across calls; Execute reads it at dispatch time
    /// and passes it only to the pairs and cross runs.
    /// </summary>
    internal static CancellationToken OnThreadToken { get; set; }

    /// <summary>
    /// Routes on the "type" argument; the self and discover runs take no cancellation token.
    /// </summary>
    public OpResult Execute(
            RhinoDoc doc,
            Dictionary<string, object> args,
            RefStore refs)
    {
        var type = ArgHelper.GetString(args, "type");

        // Any type value other than these four cases throws ArgumentException instead of returning
        // a failed OpResult.
        return type switch
        {
            "pairs"    => ExecutePairs(doc, args, refs, OnThreadToken),
            "cross"    => ExecuteCross(doc, args, refs, OnThreadToken),
            "self"     => ExecuteSelfIntersection(doc, args, refs),
            "discover" => SpatialCheckOp.ExecuteDiscover(),
            _ => throw new ArgumentException(
                     $"Unknown collision type: '{type}'")
        };
    }

    /// <summary>
    /// Each input pair gets exactly one row, in input order, so repeated pairs are checked and
    /// reported again.
    /// </summary>
    private static OpResult ExecutePairs(
            RhinoDoc doc,
            Dictionary<string, object> args,
            RefStore refs,
            CancellationToken ct)
    {
        var pairs = ArgHelper.GetPairArray(args, refs, "pairs");
        var options = ParseWireOptions(args);
        var tolerance = doc.ModelAbsoluteTolerance;
        // Digits for reported lengths, derived from the model tolerance and passed to every engine
        // call so all rows round alike.
        var lengthDecimals = DisplayDecimals.LengthFor(tolerance);

        // The context holds the loaded object data for this run and is disposed when the method
        // returns.
        using var context = new CollisionRunContext();

        // A set, so an object named in several pairs is loaded only once by PopulateFromIds.
        var ids = new HashSet<Guid>();

        foreach (var (idA, idB) in pairs)
        {
            ids.Add(idA);
            ids.Add(idB);
        }

        context.PopulateFromIds(ids, doc);

        var rows = new List<Dictionary<string, object>>();
        // Every pair is checked in full detail; the parsed options shape only the wire output
        // afterwards.
        foreach (var (idA, idB) in pairs)
            rows.Add(CheckPairFromContext(
                context, idA, idB, tolerance, lengthDecimals,
                DetailMode.Full, ct));

        // Pairs mode seeds meta with nothing; the counts BuildShapedResult logs are read from meta
        // after BuildWireData has had it.
        return BuildShapedResult(
            rows, new Dictionary<string, object>(), options,
            context.ToolCallStepId);
    }

    /// <summary>
    /// Checks found objects of set_a against set_b, sending only pairs whose bounding boxes may
    /// touch to the engine, and reports the pruned pair count as bbox_skipped.
    /// </summary>
    private static OpResult ExecuteCross(
            RhinoDoc doc,
            Dictionary<string, object> args,
            RefStore refs,
            CancellationToken ct)
    {
        var setA = ArgHelper.ResolveTargets(args, refs, "set_a");
        var setB = ArgHelper.ResolveTargets(args, refs, "set_b");
        var options = ParseWireOptions(args);
        var tolerance = doc.ModelAbsoluteTolerance;
        var lengthDecimals = DisplayDecimals.LengthFor(tolerance);

        using var context = new CollisionRunContext();

        // Union of both sets, so an object named in both is loaded once.
        var ids = new HashSet<Guid>(setA);
        foreach (var id in setB) ids.Add(id);

        context.PopulateFromIds(ids, doc);
        // Not-found rows start the list, so they come before checked rows in the output; checked
        // rows are appended to this same list.
        var rows = CollectNotFoundRows(context, setA, setB);
        var (pairs, bboxSkipped) = BuildRTreeCrossCandidates(
            context, setA, setB, tolerance);

        // Only candidate pairs reach the engine; pairs pruned by the R-tree get no row and are
        // only counted.
        foreach (var (idA, idB) in pairs)
            rows.Add(CheckPairFromContext(
                context, idA, idB, tolerance, lengthDecimals,
                DetailMode.Full, ct));

        return BuildShapedResult(
            rows,
            new Dictionary<string, object>
            { ["bbox_skipped"] = bboxSkipped },
            options,
            context.ToolCallStepId);
    }

    private static CollisionWireOptions ParseWireOptions(
            Dictionary<string, object> args) => new()
    {
        Full = ArgHelper.GetOptionalEnum(
                   args, "detail", DetailValues, "compact") == "full",
        Debug = ArgHelper.GetOptionalBool(args, "debug", false),
        IncludeCheckedIds = ArgHelper.GetOptionalBool(
                                args, "include_checked_ids", false)
    };

    /// <summary>
    /// Shapes rows into the wire result: failed-pair warnings first, then BuildWireData, then
    /// optional checked ids, then a debug log of the counts.
    /// </summary>
    private static OpResult BuildShapedResult(
            List<Dictionary<string, object>> rows,
            Dictionary<string, object> meta,
            CollisionWireOptions options,
            string? toolCallStepId)
    {
        FailedPairWarnings.Report(
            FailedPairWarnings.FailedPairTypes(rows), toolCallStepId, Log.Warn);

        // BuildWireData must leave a "results" list in data and the six count keys in meta, since
        // the log below reads both through a cast and indexers that throw when a key is absent.
        var data = CollisionShaping.BuildWireData(rows, meta, options);
        AttachCheckedIds(data, rows, options);

        Log.Debug(new PluginLogEvent(
            "COLLISION_WIRE_SHAPED",
            new Dictionary<string, object>
            {
                ["detail"] = options.Full ? "full" : "compact",
                ["debug"] = options.Debug,
                ["rows_checked"] = rows.Count,
                ["rows_emitted"] =
                    ((List<Dictionary<string, object>>)data["results"]).Count,
                ["intersects_count"] = meta["intersects_count"],
                ["clear_count"] = meta["clear_count"],
                ["unsupported_count"] = meta["unsupported_count"],
                ["not_found_count"] = meta["not_found_count"],
                ["timeout_count"] = meta["timeout_count"],
                ["failed_count"] = meta["failed_count"]
            }));

        return new OpResult { Ok = true, Data = data };
    }

    private static void AttachCheckedIds(
            Dictionary<string, object> data,
            List<Dictionary<string, object>> rows,
            CollisionWireOptions options)
    {
        if (!options.IncludeCheckedIds) return;

        // Gathers at most MaxCheckedIds ids plus the distinct total; with 1500 distinct ids, 1100
        // are attached and the warning reports 1500.
        var (ids, distinctCount) =
            CollisionShaping.CollectCheckedIds(rows, MaxCheckedIds);
        data["checked_ids"] = ids;

        if (distinctCount > ids.Count)
        {
            Log.Warn(new PluginLogEvent(
                "COLLISION_CHECKED_IDS_TRUNCATED",
                new Dictionary<string, object>
                {
                    ["distinct_id_count"] = distinctCount,
                    ["max_id_count"] = MaxCheckedIds
                }));
        }
    }

    /// <summary>
    /// Reports, per target, how many self-intersection events a curve has at model tolerance;
    /// missing objects and non-curve geometry get their own row kinds and still count toward
    /// targets_checked.
    /// </summary>
    private static OpResult ExecuteSelfIntersection(
            RhinoDoc doc,
            Dictionary<string, object> args,
            RefStore refs)
    {
        var ids = ArgHelper.ResolveTargets(args, refs, "targets");
        var tolerance = doc.ModelAbsoluteTolerance;
        var results =
            new List<Dictionary<string, object>>();

        // Targets are handled in order with no cancellation check, as this path takes no token.
        foreach (var id in ids)
        {
            var obj = doc.Objects.FindId(id);

            if (obj is null)
            {
                results.Add(
                    CollisionShaping.SelfNotFoundRow(id.ToString()));
                continue;
            }

            // Only curves are checked; any other geometry gets an unsupported row carrying its
            // runtime type name.
            if (obj.Geometry is not Curve curve)
            {
                results.Add(
                    CollisionShaping.SelfUnsupportedRow(
                        id.ToString(), obj.Geometry.GetType().Name));
                continue;
            }

            // The intersection collection is disposed at the end of each loop iteration. Only its
            // count is kept; a curve that does not cross itself gets no collection.
            using var intersections =
                Intersection.CurveSelf(curve, tolerance);

            results.Add(
                CollisionShaping.SelfCheckedRow(
                    id.ToString(), intersections?.Count ?? 0));
        }

        return new OpResult
        {
            Ok = true,
            Data = new Dictionary<string, object>
            {
                ["results"] = results,
                ["_meta"] = new Dictionary<string, object>
                {
                    ["targets_checked"] = results.Count
                }
            }
        };
    }

    /// <summary>
    /// Returns the first outcome that applies, in this order: not found, unsupported geometry,
    /// boxes apart, cancelled, then the full part-level dispatch. Only a dispatched row gets
    /// duration_ms.
    /// </summary>
    internal static Dictionary<string, object> CheckPairFromContext(
            CollisionRunContext ctx,
            Guid idA, Guid idB,
            double tolerance, int lengthDecimals,
            DetailMode mode = DetailMode.Full,
            CancellationToken ct = default)
    {
        var strIdA = idA.ToString();
        var strIdB = idB.ToString();

        var entryA = ctx.Get(idA);
        var entryB = ctx.Get(idB);

        // If either id has no context entry, the pair gets one not-found row.
        if (entryA is null || entryB is null)
            return CollisionShaping.NotFoundRow(strIdA, strIdB);

        // An entry without adapted geometry failed adaptation; its Failure records why that side
        // is unsupported.
        if (entryA.AdaptedGeometry is null ||
                entryB.AdaptedGeometry is null)
            return UnsupportedPairRows.Build(
                strIdA, entryA.Failure, strIdB, entryB.Failure);

        // The box test needs both boxes valid, because an invalid box cannot prove separation;
        // such pairs fall through to the engine.
        if (!InvolvesPoint(entryA, entryB) &&
                entryA.Bbox.IsValid && entryB.Bbox.IsValid &&
                BboxesApart(entryA.Bbox, entryB.Bbox, tolerance))
            return CollisionShaping.CanonicalPairRow(
                "clear", strIdA, entryA.Kind, strIdB, entryB.Kind);

        // Cancellation is checked before the expensive work, but after the
        // cheap not-found / unsupported-geometry / bbox outcomes above.
        if (ct.IsCancellationRequested)
            return CollisionResultSlots.TimeoutRow(new DeferredPairKey(
                strIdA, entryA.Kind, strIdB, entryB.Kind));

        // Timing covers only the part dispatch, not context loading or the checks above.
        var sw = Stopwatch.StartNew();
        var row = DispatchParts(
            PairSide.From(strIdA, entryA),
            PairSide.From(strIdB, entryB),
            tolerance, lengthDecimals, mode,
            ctx.BrepMeshes, ctx.UnsupportedGeometry, ct);
        sw.Stop();
        row["duration_ms"] = sw.ElapsedMilliseconds;
        return row;
    }

    // A pair with a point side is never ruled out by bbox.
    private static bool InvolvesPoint(
            CollisionRunContext.ObjectEntry entryA,
            CollisionRunContext.ObjectEntry entryB) =>
        entryA.Kind == CollisionKind.Point
        || entryB.Kind == CollisionKind.Point;

    /// <summary>
    /// True when A's box, grown by tolerance, does not overlap B's. Only A is grown: with tolerance
    /// 0.01 and A's max x at 10, a B starting at x 10.005 lies inside the grown range ending at
    /// 10.01.
    /// </summary>
    private static bool BboxesApart(
            BoundingBox a, BoundingBox b, double tolerance) =>
        !GeometryHelper.BboxOverlaps(InflatedBy(a, tolerance), b);

    /// <summary>
    /// Builds a new box moved out by tolerance at both corners, so each dimension grows by twice
    /// the tolerance; the struct passed in is not changed.
    /// </summary>
    private static BoundingBox InflatedBy(
            BoundingBox box, double tolerance)
    {
        var delta = new Vector3d(tolerance, tolerance, tolerance);
        return new BoundingBox(box.Min - delta, box.Max + delta);
    }

    /// <summary>
    /// Builds cross-mode not-found rows from the ids of each set that the context could not load;
    /// CollisionCrossPairs.NotFoundPairs decides which pairs those rows name.
    /// </summary>
    private static List<Dictionary<string, object>> CollectNotFoundRows(
            CollisionRunContext ctx,
            IReadOnlyList<Guid> setA,
            IReadOnlyList<Guid> setB)
    {
        var missingA = FindMissingIds(ctx, setA);
        var missingB = FindMissingIds(ctx, setB);
        // The collection expression makes a fresh List here, which ExecuteCross then appends
        // checked rows to.
        if (missingA.Count == 0 && missingB.Count == 0) return [];

        var rows = new List<Dictionary<string, object>>();
        foreach (var (idA, idB) in
                 CollisionCrossPairs.NotFoundPairs(setA, setB, missingA, missingB))
            rows.Add(CollisionShaping.NotFoundRow(
                idA.ToString(), idB.ToString()));

        Log.Debug(new PluginLogEvent(
            "COLLISION_CROSS_NOT_FOUND",
            new Dictionary<string, object>
            {
                ["missing_a_count"] = missingA.Count,
                ["missing_b_count"] = missingB.Count,
                ["not_found_rows"] = rows.Count
            }));

        return rows;
    }

    /// <summary>
    /// Ids that have no context entry; an id listed twice is recorded once.
    /// </summary>
    private static HashSet<Guid> FindMissingIds(
            CollisionRunContext ctx,
            IReadOnlyList<Guid> ids)
    {
        var missing = new HashSet<Guid>();
        foreach (var id in ids)
            if (ctx.Get(id) is null) missing.Add(id);
        return missing;
    }

    /// <summary>
    /// Builds the cross candidate list from an R-tree over set_b and returns how many found pairs
    /// the boxes ruled out.
    /// </summary>
    private static (IReadOnlyList<(Guid, Guid)> Pairs, int Skipped)
            BuildRTreeCrossCandidates(
                    CollisionRunContext ctx,
                    IReadOnlyList<Guid> setA,
                    IReadOnlyList<Guid> setB,
                    double tolerance)
    {
        var (tree, bTreeItems, bInvalidBbox, bPointItems) =
            IndexSetBForRTree(ctx, setB);

        var pairs = CollectRTreeCandidates(
            ctx, setA, tree, bTreeItems, bInvalidBbox, bPointItems,
            tolerance);
        var skipped = ComputeCrossSkippedCount(
            ctx, setA, bTreeItems, bInvalidBbox, bPointItems, pairs.Count);

        Log.Debug(new PluginLogEvent(
            "COLLISION_CROSS_RTREE",
            new Dictionary<string, object>
            {
                ["set_a_count"] = setA.Count,
                ["set_b_count"] = setB.Count,
                ["candidate_pairs"] = pairs.Count,
                ["bbox_skipped"] = skipped
            }));

        return (pairs, skipped);
    }

    /// <summary>
    /// Sorts found set_b objects into three groups. Non-point objects with a valid box go into the
    /// tree. Points and objects with an invalid box are kept aside so the caller pairs them with
    /// every A. Missing ids are dropped here, because not-found rows cover them.
    /// </summary>
    private static (RTree Tree,
                    List<Guid> TreeItems,
                    List<Guid> InvalidBbox,
                    List<Guid> PointItems)
            IndexSetBForRTree(
                    CollisionRunContext ctx,
                    IReadOnlyList<Guid> setB)
    {
        var treeItems = new List<Guid>();
        var invalidBbox = new List<Guid>();
        var pointItems = new List<Guid>();
        var tree = new RTree();

        foreach (var id in setB)
        {
            var entry = ctx.Get(id);
            if (entry is null) continue;

            // Points stay out of the tree: never rule a point pair out by
            // bbox.
            if (entry.Kind == CollisionKind.Point)
                pointItems.Add(id);
            else if (entry.Bbox.IsValid)
            {
                // Each tree element's id is its index in treeItems, read as Count before the Add,
                // so search hits map back to Guids; these two lines must stay in this order.
                tree.Insert(entry.Bbox, treeItems.Count);
                treeItems.Add(id);
            }
            else
                invalidBbox.Add(id);
        }

        return (tree, treeItems, invalidBbox, pointItems);
    }

    /// <summary>
    /// For each found A, collects the B ids whose boxes may touch it, plus every B that the tree
    /// cannot rule out.
    /// </summary>
    private static IReadOnlyList<(Guid, Guid)> CollectRTreeCandidates(
            CollisionRunContext ctx,
            IReadOnlyList<Guid> setA,
            RTree tree,
            List<Guid> bTreeItems,
            List<Guid> bInvalidBbox,
            List<Guid> bPointItems,
            double tolerance)
    {
        var candidates = new CollisionCrossPairs();

        foreach (var idA in setA)
        {
            var entryA = ctx.Get(idA);
            // Missing A ids are skipped; CollectNotFoundRows covers them.
            if (entryA is null) continue;

            if (!entryA.Bbox.IsValid ||
                    entryA.Kind == CollisionKind.Point)
            {
                // An invalid bbox or a point pairs with every indexed B item.
                AddPairs(candidates, idA, bTreeItems);
            }
            else
            {
                // Only A's box is grown by tolerance, while the tree holds B's raw boxes, which
                // matches BboxesApart growing only one side.
                var searchBox = InflatedBy(entryA.Bbox, tolerance);

                var hits = new List<int>();
                // The callback only records hit indices; they are mapped to B ids after the search
                // returns.
                tree.Search(searchBox, (_, e) => hits.Add(e.Id));
                foreach (var sourceIndex in hits)
                    candidates.Add(idA, bTreeItems[sourceIndex]);
            }

            // These are added for every A, so an A that is a point or has an invalid box ends up
            // paired with every found B.
            AddPairs(candidates, idA, bInvalidBbox);
            AddPairs(candidates, idA, bPointItems);
        }

        return candidates.Pairs;
    }

    private static void AddPairs(
            CollisionCrossPairs candidates,
            Guid idA,
            List<Guid> setB)
    {
        foreach (var idB in setB)
            candidates.Add(idA, idB);
    }

    /// <summary>
    /// bbox_skipped is all pairs between found A and found B minus the candidates kept; if
    /// CountUnorderedPairs gives 12 and 5 candidates remain, 7 is reported.
    /// </summary>
    private static int ComputeCrossSkippedCount(
            CollisionRunContext ctx,
            IReadOnlyList<Guid> setA,
            List<Guid> bTreeItems,
            List<Guid> bInvalidBbox,
            List<Guid> bPointItems,
            int candidateCount)
    {
        // Found B ids are exactly the three index groups, because missing B ids entered none of
        // them.
        var foundB = new HashSet<Guid>(bTreeItems);
        foundB.UnionWith(bInvalidBbox);
        foundB.UnionWith(bPointItems);

        var foundA = new HashSet<Guid>(
            setA.Where(id => ctx.Get(id) is not null));

        // Every found A paired with every found B, minus the candidates
        // that are actually checked.
        return CollisionCrossPairs.CountUnorderedPairs(foundA, foundB)
               - candidateCount;
    }

    // Walks the part pairs of both sides in order; the roll-up rule decides
    // which part-pair row stands for the whole pair.
    private static Dictionary<string, object> DispatchParts(
            PairSide sideA,
            PairSide sideB,
            double tolerance, int lengthDecimals,
            DetailMode mode,
            BrepMeshResolver brepMeshes,
            UnsupportedGeometryReporter reporter,
            CancellationToken ct)
    {
        var (idA, partsA, _) = sideA;
        var (idB, partsB, _) = sideB;

        // The roll-up rule sees each row's status and raw distance and says when to stop; its
        // result names the index of the row that stands for the pair.
        var rollup = new PartMergeRule();
        var partPairRows = new List<Dictionary<string, object>>();
        // wantedPairs and partPairRows grow in step, one entry per part pair tried, so the
        // decisive index picks both the row and the parts that produced it.
        var wantedPairs = new List<(CollisionPart, CollisionPart)>();
        foreach (var (partA, partB) in
                 CollisionParts.PartPairs(partsA.Items, partsB.Items))
        {
            // Added before the timeout check, so a timeout row also has its part pair at the same
            // index.
            wantedPairs.Add((partA, partB));

            // The rule decides through StopForTimeout whether cancellation ends the walk; if it
            // does, a timeout row for the current part pair is added and the loop ends.
            if (rollup.StopForTimeout(ct.IsCancellationRequested))
            {
                partPairRows.Add(CollisionShaping.CanonicalPairRow(
                    "timeout", idA, partA.Kind, idB, partB.Kind));
                break;
            }

            var (row, distance) = DispatchPartPair(
                sideA, partA, sideB, partB, tolerance, lengthDecimals,
                mode, brepMeshes, reporter, ct);
            partPairRows.Add(row);

            // Stops once the rule says the outcome is settled, so later part pairs are not run.
            if (rollup.Add(CollisionShaping.RowStatus(row), distance))
                break;
        }

        int decisive = rollup.Result().Item2;

        // Runs after the walk, so the buried-side check looks only at the row chosen for the pair;
        // it may remove fully_contained_id from that row.
        ConfirmBuriedSide(
            partPairRows[decisive], sideA, sideB, wantedPairs[decisive],
            tolerance, lengthDecimals, ct);

        return partPairRows[decisive];
    }

    // When the row names a fully contained side, the other parts of that
    // side are tested against the container's parts; a drop reason removes
    // the claim from the row.
    private static void ConfirmBuriedSide(
            Dictionary<string, object> row,
            PairSide sideA,
            PairSide sideB,
            (CollisionPart A, CollisionPart B) decisive,
            double tolerance,
            int lengthDecimals,
            CancellationToken ct)
    {
        // A row without a containment claim is left as it is.
        if (!row.TryGetValue("fully_contained_id", out var buriedRef))
            return;

        PairSide buried, container;
        CollisionPart buriedPart;
        // Static Equals compares the stored value with side A's id string by value; any other
        // value is taken to name side B.
        if (Equals(buriedRef, sideA.Id))
        {
            (container, buried) = (sideB, sideA);
            buriedPart = decisive.A;
        }
        else
        {
            (container, buried) = (sideA, sideB);
            buriedPart = decisive.B;
        }

        // Parts of the buried side other than the decisive one. Parts that fail to convert stay in
        // the list as null, so the indices given to the rule still line up, and the predicate
        // treats a null as not inside.
        var others = buried.Parts.Items
            .Where(part => part != buriedPart)
            .Select(part => part.NarrowPhaseGeometry(buried.GeometryType, out _))
            .ToList();
        if (others.Count == 0) return; // nothing to bury relative to

        // Container parts that fail to convert are left out, unlike the buried side's parts above.
        var containers = container.Parts.Items
            .Select(part => part.NarrowPhaseGeometry(container.GeometryType, out _))
            .OfType<GeometryBase>()
            .ToList();

        // The rule gets the two counts, a test for whether other part i lies fully inside
        // container part j, and a cancellation probe; a non-null result is the reason to drop the
        // claim.
        var decision = PartMergeRule.BuriedPartsDropReason(
            others.Count,
            containers.Count,
            (i, j) => others[i] is { } other
                && CollisionEngine.IsPartFullyInside(
                    other, containers[j], tolerance, lengthDecimals, ct),
            () => ct.IsCancellationRequested);
        if (decision is null) return;

        row.Remove("fully_contained_id");
        CollisionEngine.LogFullyInsideDropped(decision, buried.Parts.Items.Count);
    }

    // One part-level test.
    private static PartPairRow DispatchPartPair(
            PairSide sideA, CollisionPart partA,
            PairSide sideB, CollisionPart partB,
            double tolerance, int lengthDecimals,
            DetailMode mode,
            BrepMeshResolver brepMeshes,
            UnsupportedGeometryReporter reporter,
            CancellationToken ct)
    {
        // Adapts each part to narrow-phase geometry; a null result comes with a failure
        // description when one is available.
        var geomA = partA.NarrowPhaseGeometry(
            sideA.GeometryType, out var failureA);
        var geomB = partB.NarrowPhaseGeometry(
            sideB.GeometryType, out var failureB);

        // If either side fails, each failure present is reported and an unsupported row without a
        // distance is returned, and no engine is called.
        if (geomA is null || geomB is null)
        {
            if (failureA is not null) reporter.Report(failureA);
            if (failureB is not null) reporter.Report(failureB);
            return PartPairRow.Of(
                UnsupportedPairRows.Build(
                    sideA.Id, failureA, sideB.Id, failureB));
        }

        return DispatchAdapted(
            new AdaptedSide(
                sideA.Id, geomA, sideA.GeometryType, partA.Kind, partA),
            new AdaptedSide(
                sideB.Id, geomB, sideB.GeometryType, partB.Kind, partB),
            tolerance, lengthDecimals, mode, brepMeshes, reporter, ct);
    }

    // Orders the sides canonically and stamps the pair type on the row.
    private static PartPairRow DispatchAdapted(
            AdaptedSide sideA,
            AdaptedSide sideB,
            double tolerance, int lengthDecimals,
            DetailMode mode,
            BrepMeshResolver brepMeshes,
            UnsupportedGeometryReporter reporter,
            CancellationToken ct)
    {
        // Canonical order: lo/hi per CollisionShaping.IsLoFirst.
        var (lo, hi) = CollisionShaping.IsLoFirst(sideA.Kind, sideB.Kind)
            ? (sideA, sideB)
            : (sideB, sideA);

        // Rows name their ids in lo/hi order, which may be the reverse of the order the pair was
        // given in.
        var (row, rawDistance) = DispatchOrdered(
            lo, hi, tolerance, lengthDecimals, mode, brepMeshes, reporter,
            ct);

        // The pair type is stamped on every row, unsupported rows included.
        CollisionShaping.StampPairType(row, lo.Kind, hi.Kind);
        return new PartPairRow(row, rawDistance);
    }

    /// <summary>
    /// Runs one part pair already in canonical order: Brep against Mesh goes through the Brep's
    /// mesh form, and every other combination goes through DispatchToEngine.
    /// </summary>
    private static PartPairRow DispatchOrdered(
            AdaptedSide lo,
            AdaptedSide hi,
            double tolerance, int lengthDecimals,
            DetailMode mode,
            BrepMeshResolver brepMeshes,
            UnsupportedGeometryReporter reporter,
            CancellationToken ct)
    {
        PairOutcome outcome;

        // Brep vs Mesh: the Brep side is checked through its mesh form, with
        // the brep itself passed along to the mesh-vs-mesh engine.
        if (lo.Kind == CollisionKind.Brep && hi.Kind == CollisionKind.Mesh)
        {
            var loMesh = BrepMeshFor(lo, brepMeshes, reporter, out var meshFailure);
            // With no mesh form, the pair is unsupported, and only the Brep side is named as
            // failing.
            if (loMesh is null)
                return PartPairRow.Of(UnsupportedPairRows.Build(
                    lo.Id, meshFailure, hi.Id, null));

            outcome = CollisionEngine.CheckMeshMesh(
                loMesh, (Mesh)hi.Geometry, tolerance, lengthDecimals, mode, ct,
                (Brep)lo.Geometry, null);
            return ProjectOutcome(lo, hi, outcome, lengthDecimals, tolerance, reporter);
        }

        outcome = DispatchToEngine(
            lo.Geometry, lo.Kind, hi.Geometry, hi.Kind,
            tolerance, lengthDecimals, mode, ct);
        return ProjectOutcome(lo, hi, outcome, lengthDecimals, tolerance, reporter);
    }

    // The mesh form of a Brep side: the part's own mesh form when it has
    // one, else the resolver's mesh of the whole brep.
    private static Mesh? BrepMeshFor(
            AdaptedSide side,
            BrepMeshResolver brepMeshes,
            UnsupportedGeometryReporter reporter,
            out UnsupportedSide? failure)
    {
        // Failures from the part's own mesh form are reported here; a resolver failure is passed
        // back out without being reported at this point.
        if (side.Part.HasMeshForm)
        {
            var mesh = side.Part.MeshForm(side.GeometryType, out failure);
            if (failure is not null) reporter.Report(failure);
            return mesh;
        }

        return brepMeshes.Resolve(
            side.Id, (Brep)side.Geometry, side.GeometryType, out failure);
    }

    /// <summary>
    /// Turns an engine outcome into a part-pair row. A failed input conversion becomes an
    /// unsupported row naming the failing side; otherwise the interactive row keeps the raw
    /// distance for the roll-up.
    /// </summary>
    private static PartPairRow ProjectOutcome(
            AdaptedSide lo,
            AdaptedSide hi,
            PairOutcome outcome,
            int lengthDecimals,
            double tolerance,
            UnsupportedGeometryReporter reporter)
    {
        if (outcome.FailedConversion is { } failed)
        {
            // PairInput.First in the outcome refers to lo, as every engine call receives lo first.
            var failing = (failed.Input == PairInput.First ? lo : hi);
            // The failure description uses the failing side's geometry type and whether its
            // geometry is valid.
            var failingFailure = failed.Describe(
                failing.GeometryType, failing.Geometry.IsValid);
            reporter.Report(failingFailure);

            return PartPairRow.Of(UnsupportedPairRows.BuildForInput(
                lo.Id, hi.Id, failed.Input, failingFailure));
        }

        var row = CollisionEngine.ToInteractiveRow(
            lo.Id, hi.Id, outcome, lengthDecimals, tolerance);
        return new PartPairRow(row, outcome.RawDistance);
    }

    /// <summary>
    /// Maps each kind pair to its engine check. Each combination is listed in one order only,
    /// relying on the ordering done in DispatchAdapted. Brep with Mesh is handled before this
    /// switch, and any unlisted pair throws UnreachableException. Curve-curve, point-curve and
    /// point-point checks take no digits or token.
    /// </summary>
    private static PairOutcome DispatchToEngine(
            GeometryBase geomLo,
            CollisionKind kindLo,
            GeometryBase geomHi,
            CollisionKind kindHi,
            double tolerance, int lengthDecimals,
            DetailMode mode,
            CancellationToken ct) => (kindLo, kindHi) switch
    {
        (CollisionKind.Brep, CollisionKind.Brep) =>
            CollisionEngine.CheckBrepBrep(
                (Brep)geomLo, (Brep)geomHi,
                tolerance, lengthDecimals, mode, ct),

        (CollisionKind.Mesh, CollisionKind.Mesh) =>
            CollisionEngine.CheckMeshMesh(
                (Mesh)geomLo, (Mesh)geomHi,
                tolerance, lengthDecimals, mode, ct),

        (CollisionKind.Curve, CollisionKind.Curve) =>
            CollisionEngine.CheckCurveCurve(
                (Curve)geomLo, (Curve)geomHi, tolerance, mode),

        (CollisionKind.Curve, CollisionKind.Brep) =>
            CollisionEngine.CheckCurveBrep(
                (Curve)geomLo, (Brep)geomHi,
                tolerance, lengthDecimals, mode, ct),

        (CollisionKind.Curve, CollisionKind.Mesh) =>
            CollisionEngine.CheckCurveMesh(
                (Curve)geomLo, (Mesh)geomHi,
                tolerance, lengthDecimals, mode, ct),

        (CollisionKind.Point, CollisionKind.Brep) =>
            CollisionEngine.CheckPointBrep(
                ((Point)geomLo).Location, (Brep)geomHi,
                tolerance, lengthDecimals, mode, ct),

        (CollisionKind.Point, CollisionKind.Mesh) =>
            CollisionEngine.CheckPointMesh(
                ((Point)geomLo).Location, (Mesh)geomHi,
                tolerance, lengthDecimals, mode, ct),

        (CollisionKind.Point, CollisionKind.Curve) =>
            CollisionEngine.CheckPointCurve(
                ((Point)geomLo).Location, (Curve)geomHi, tolerance),

        (CollisionKind.Point, CollisionKind.Point) =>
            CollisionEngine.CheckPointPoint(
                ((Point)geomLo).Location, ((Point)geomHi).Location,
                tolerance),

        _ => throw new UnreachableException(
                 $"No collision dispatch for the kind pair " +
                 $"({kindLo}, {kindHi}).")
    };

    /// <summary>
    /// Prepares a pairs request for split execution: loads objects into a context tagged with the
    /// step id, stores the wire options on it, and hands the context to the returned snapshot.
    /// </summary>
    internal static CollisionSnapshot SnapshotPairs(
            RhinoDoc doc,
            Dictionary<string, object> args,
            RefStore refs,
            string? toolCallStepId)
    {
        var pairs = ArgHelper.GetPairArray(args, refs, "pairs");
        var tolerance = doc.ModelAbsoluteTolerance;
        var lengthDecimals = DisplayDecimals.LengthFor(tolerance);

        CollisionRunContext? context = new CollisionRunContext(toolCallStepId);
        try
        {
            context.WireOptions = ParseWireOptions(args);

            var ids = new HashSet<Guid>();
            foreach (var (idA, idB) in pairs)
            {
                ids.Add(idA);
                ids.Add(idB);
            }

            context.PopulateFromIds(ids, doc);

            // Ownership moves to the snapshot.
            var snapshot = SnapshotPairList(
                context, pairs, tolerance, lengthDecimals);
            // Clearing the local stops finally from disposing a context the snapshot now owns; if
            // anything throws before this line, finally disposes it.
            context = null;
            return snapshot;
        }
        finally
        {
            context?.Dispose();
        }
    }

    /// <summary>
    /// Cross-mode version of SnapshotPairs: not-found rows and R-tree pruning happen now, and only
    /// candidate pairs enter the snapshot.
    /// </summary>
    internal static CollisionSnapshot SnapshotCross(
            RhinoDoc doc,
            Dictionary<string, object> args,
            RefStore refs,
            string? toolCallStepId)
    {
        var setA = ArgHelper.ResolveTargets(args, refs, "set_a");
        var setB = ArgHelper.ResolveTargets(args, refs, "set_b");
        var tolerance = doc.ModelAbsoluteTolerance;
        var lengthDecimals = DisplayDecimals.LengthFor(tolerance);

        CollisionRunContext? context = new CollisionRunContext(toolCallStepId);
        try
        {
            context.WireOptions = ParseWireOptions(args);

            var ids = new HashSet<Guid>(setA);
            foreach (var id in setB) ids.Add(id);

            context.PopulateFromIds(ids, doc);
            var notFoundRows = CollectNotFoundRows(context, setA, setB);
            var (pairs, bboxSkipped) = BuildRTreeCrossCandidates(
                context, setA, setB, tolerance);

            // The R-tree's skipped count is added to whatever the per-pair box test in
            // SnapshotPairList rules out.
            var snapshot = SnapshotPairList(
                context, pairs, tolerance, lengthDecimals, bboxSkipped);
            // Not-found rows are put ahead of the snapshot's own immediate rows, as they lead the
            // list in ExecuteCross.
            if (notFoundRows.Count > 0)
                snapshot.ImmediateResults.InsertRange(0, notFoundRows);

            // Same ownership handoff as in SnapshotPairs.
            context = null;
            return snapshot;
        }
        finally
        {
            context?.Dispose();
        }
    }

    // Splits pairs into rows known right away (not found, unsupported,
    // bbox-clear, copy failure) and deferred pairs with deep-copied parts
    // for the Compute phase.
    private static CollisionSnapshot SnapshotPairList(
            CollisionRunContext ctx,
            IReadOnlyList<(Guid IdA, Guid IdB)> pairs,
            double tolerance, int lengthDecimals,
            int additionalBboxSkipped = 0)
    {
        var immediate = new List<Dictionary<string, object>>();
        var deferred = new List<CollisionPairSnapshot>();
        // Counts only pairs this loop rules out by box; the caller's extra count is added at the
        // end.
        int bboxSkipped = 0;

        foreach (var (idA, idB) in pairs)
        {
            var entryA = ctx.Get(idA);
            var entryB = ctx.Get(idB);

            // Same order of cheap checks as CheckPairFromContext, without the cancellation step,
            // so such pairs never need deep copies.
            if (entryA is null || entryB is null)
            {
                immediate.Add(CollisionShaping.NotFoundRow(
                    idA.ToString(), idB.ToString()));
                continue;
            }

            if (entryA.AdaptedGeometry is null ||
                    entryB.AdaptedGeometry is null)
            {
                immediate.Add(UnsupportedPairRows.Build(
                    idA.ToString(), entryA.Failure,
                    idB.ToString(), entryB.Failure));
                continue;
            }

            if (!InvolvesPoint(entryA, entryB) &&
                    entryA.Bbox.IsValid && entryB.Bbox.IsValid &&
                    BboxesApart(entryA.Bbox, entryB.Bbox, tolerance))
            {
                immediate.Add(CollisionShaping.CanonicalPairRow(
                    "clear", idA.ToString(), entryA.Kind,
                    idB.ToString(), entryB.Kind));
                // A pair cleared by box here is also counted in BboxSkipped.
                bboxSkipped++;
                continue;
            }

            // Member copies for the Compute phase; a failed copy gives an
            // unsupported row via CopyFailure.
            var copyA = ctx.GetDeepCopy(idA);
            var copyB = ctx.GetDeepCopy(idB);
            // Only a side whose copy failed gets a copy_failed reason; the other side's failure
            // stays null.
            if (copyA is null || copyB is null)
            {
                immediate.Add(UnsupportedPairRows.Build(
                    idA.ToString(),
                    copyA is null ? CopyFailure(ctx, entryA) : null,
                    idB.ToString(),
                    copyB is null ? CopyFailure(ctx, entryB) : null));
                continue;
            }

            // Tolerance and digits are stored with each pair, so the Compute phase needs no
            // document.
            deferred.Add(new CollisionPairSnapshot
            {
                IdA = idA.ToString(),
                IdB = idB.ToString(),
                PartsA = copyA,
                PartsB = copyB,
                Tolerance = tolerance,
                LengthDecimals = lengthDecimals,
                KindA = entryA.Kind,
                KindB = entryB.Kind,
                GeometryTypeA = entryA.GeometryType!,
                GeometryTypeB = entryB.GeometryType!
            });
        }

        // The context travels with the snapshot; BuildCollisionResult later reads its wire options
        // and step id from it.
        return new CollisionSnapshot
        {
            ImmediateResults = immediate,
            DeferredPairs = deferred,
            BboxSkipped = bboxSkipped + additionalBboxSkipped,
            Context = ctx
        };
    }

    // Member-copy failure: the member's geometry could not be copied.
    private static UnsupportedSide CopyFailure(
            CollisionRunContext ctx,
            CollisionRunContext.ObjectEntry entry)
    {
        // Reported to the context's unsupported-geometry reporter as well as returned for the row.
        var failure = new UnsupportedSide
        {
            GeometryType = entry.GeometryType!,
            ReasonCode = "copy_failed"
        };
        ctx.UnsupportedGeometry.Report(failure);
        return failure;
    }

    // Compute Phase: run every deferred pair through the same parts
    // dispatch Execute uses and publish each result into its fixed slot.
    // On cancellation the remaining slots stay unpublished.
    internal static void ComputeSnapshotPairs(
            List<CollisionPairSnapshot> pairs,
            CollisionResultSlots slots,
            UnsupportedGeometryReporter reporter,
            CancellationToken ct)
    {
        // Slot i receives the row for pairs[i], so both must have the same length.
        if (slots.Count != pairs.Count)
            throw new ArgumentException(
                $"Compute got {slots.Count} slots for {pairs.Count} pairs.",
                nameof(slots));

        // One resolver, built on the given reporter, serves every pair of this call and is
        // disposed on return.
        using var brepMeshes = new BrepMeshResolver(reporter);

        for (int i = 0; i < pairs.Count; i++)
        {
            // Returning here leaves slot i and every later slot unpublished; a pair already
            // running sees the same token inside DispatchParts and can end with a timeout row.
            if (ct.IsCancellationRequested) return;

            var pair = pairs[i];
            var sw = Stopwatch.StartNew();
            var row = DispatchParts(
                new PairSide(pair.IdA, pair.PartsA, pair.GeometryTypeA),
                new PairSide(pair.IdB, pair.PartsB, pair.GeometryTypeB),
                pair.Tolerance, pair.LengthDecimals,
                DetailMode.Full, brepMeshes, reporter, ct);
            sw.Stop();
            row["duration_ms"] = sw.ElapsedMilliseconds;
            slots.Publish(i, row);
        }
    }

    // Hands every slot to the salvage, keyed by each deferred pair.
    internal static SalvagedRows SalvageDeferredRows(
            List<CollisionPairSnapshot> pairs, CollisionResultSlots slots) =>
        slots.Salvage(pairs.ConvertAll(pair =>
            new DeferredPairKey(pair.IdA, pair.KindA, pair.IdB, pair.KindB)));

    // Final read-out: immediate rows first, then deferred rows, shaped like
    // the single-shot path.
    internal static OpResult BuildCollisionResult(
            CollisionSnapshot snapshot,
            List<Dictionary<string, object>> deferredResults)
    {
        // A new list, so the snapshot's immediate rows are left unchanged.
        var combinedResults =
            new List<Dictionary<string, object>>(snapshot.ImmediateResults);
        combinedResults.AddRange(deferredResults);

        // A snapshot with no context falls back to the default wire options and a null step id.
        var options =
            snapshot.Context?.WireOptions ?? default(CollisionWireOptions);

        // Only bbox_skipped is seeded in meta, as in ExecuteCross.
        return BuildShapedResult(
            combinedResults,
            new Dictionary<string, object>
            { ["bbox_skipped"] = snapshot.BboxSkipped },
            options,
            snapshot.Context?.ToolCallStepId);
    }
}
