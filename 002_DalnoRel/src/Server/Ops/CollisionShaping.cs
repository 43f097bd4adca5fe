using System.Diagnostics;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Pure wire-shaping helpers for the collision result family. No Rhino or RhinoCommon dependency, so
/// every shaper is unit-testable. Bbox corners and measures round to the caller's length decimals.
/// </summary>
internal static class CollisionShaping
{
    /// <summary>
    /// Cap on each of the per-pair <c>curve_summaries</c> lists. When a pair's intersection has more
    /// parts than the cap, the wire list is truncated to this many leading entries.
    /// </summary>
    internal const int CurveSummaryCap = 8;

    /// <summary>Decimals the <c>overlap_fraction</c> ratio rounds to — a unitless 0..1 value.</summary>
    internal const int OverlapFractionDecimals = 3;

    /// <summary>Per-response cap on the number of checked ids reported.</summary>
    internal const int CheckedIdsCap = 1100;

    /// <summary>Multiplier on the tolerance used to inflate boxes when clustering regions.</summary>
    internal const double RegionClusterToleranceFactor = 10.0;

    /// <summary>
    /// Maps an effective collision kind to the <c>pair_type</c> side name the check_collision
    /// contract prints. <see cref="CollisionKind.Unsupported"/> has no side name — an
    /// unsupported side never reaches an intersection routine, so a pair type is meaningless.
    /// </summary>
    internal static string KindName(CollisionKind kind) => kind switch
    {
        CollisionKind.Point => "Point",
        CollisionKind.Curve => "Curve",
        CollisionKind.Brep => "Brep",
        CollisionKind.Mesh => "Mesh",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind,
            "An unsupported collision kind has no pair_type side name."),
    };

    /// <summary>
    /// True when the lower-canonical kind is also the first side — <see cref="CollisionKind"/>'s
    /// declaration order IS the Point x Curve x Brep x Mesh canonical ordering.
    /// </summary>
    internal static bool IsLoFirst(CollisionKind kindA, CollisionKind kindB) => kindA <= kindB;

    /// <summary>
    /// <c>"LoKind x HiKind"</c> using the pair's effective kinds after object-kind routing;
    /// a pair against an Unsupported side has no pair_type and throws.
    /// </summary>
    internal static string PairTypeFor(CollisionKind kindA, CollisionKind kindB)
    {
        // Checked before ordering so an unsupported side never reaches KindName, which would throw
        // a less specific error.
        if (kindA == CollisionKind.Unsupported || kindB == CollisionKind.Unsupported)
            throw new UnreachableException(
                $"No pair_type for the kind pair ({kindA}, {kindB}): an unsupported side has no geometry kind.");
        // Equal kinds keep the given order, so "Brep x Brep" comes from either side; the string is
        // symmetric anyway.
        var (lo, hi) = IsLoFirst(kindA, kindB) ? (kindA, kindB) : (kindB, kindA);
        return $"{KindName(lo)} x {KindName(hi)}";
    }

    /// <summary>
    /// Builds a result row carrying the check_collision canonical pair fields: the lower-canonical
    /// kind's ID in <c>a</c> and the other side's in <c>b</c>. Result pair ALWAYS follows the pair type
    /// routing table's Point-before-Curve-before-Brep-before-Mesh kind order — the caller passes the
    /// effective (post-routing) kinds, never the presented side order.
    /// </summary>
    internal static Dictionary<string, object?> CanonicalPairRow(
        string status, string idA, CollisionKind kindA, string idB, CollisionKind kindB)
    {
        // Computed once so a and b swap together; if a and b were decided separately they could
        // end up holding the same id.
        bool lo = IsLoFirst(kindA, kindB);
        return new Dictionary<string, object?>
        {
            ["status"] = status,
            ["pair_type"] = PairTypeFor(kindA, kindB),
            ["a"] = lo ? idA : idB,
            ["b"] = lo ? idB : idA,
        };
    }

    /// <summary>Builds a not_found row carrying both ids as given.</summary>
    internal static Dictionary<string, object?> NotFoundRow(string idA, string idB) => new()
    {
        ["status"] = "not_found",
        ["a"] = idA,
        ["b"] = idB,
    };

    /// <summary>
    /// Stamps a route-built row with its final, post-orientation-correction canonical
    /// pair_type. Skipped for an "unsupported" row, which never carries one.
    /// </summary>
    internal static void StampPairType(Dictionary<string, object?> row, CollisionKind kindLo, CollisionKind kindHi)
    {
        // Unsupported rows are built without pair_type, and PairTypeFor would throw for the
        // Unsupported kind anyway.
        if (RowStatus(row) == "unsupported") return;
        row["pair_type"] = PairTypeFor(kindLo, kindHi);
    }

    /// <summary>Builds a self_check row. The self-check uses the self_check vocabulary (clear /
    /// intersects / not_found / unsupported), not the pair_collision vocabulary.</summary>
    internal static Dictionary<string, object?> SelfCheckedRow(string id, int intersectionCount) => new()
    {
        ["status"] = intersectionCount > 0 ? "intersects" : "clear",
        ["id"] = id,
        ["intersection_count"] = intersectionCount,
    };

    /// <summary>Builds a self_check not_found row (self_check is the one method that takes an id directly).</summary>
    internal static Dictionary<string, object?> SelfNotFoundRow(string id) => new()
    {
        ["status"] = "not_found",
        ["id"] = id,
    };

    /// <summary>Builds a self_check unsupported row for a supported collision geometry
    /// type the self_check intersection cannot evaluate.</summary>
    internal static Dictionary<string, object?> SelfUnsupportedRow(string id, string geometryType) => new()
    {
        ["status"] = "unsupported",
        ["id"] = id,
        ["geometry_type"] = geometryType,
        ["reason_code"] = UnsupportedReasons.UnsupportedKind,
    };

    /// <summary>Reads a result row's <c>status</c> string (always present).</summary>
    internal static string RowStatus(Dictionary<string, object?> row)
    {
        // A status that is present but not a string counts as missing, so the row throws rather
        // than being tallied under a wrong bucket.
        if (row.TryGetValue("status", out object? s) && s is string status)
            return status;
        throw new UnreachableException("A collision pair row has no status.");
    }

    /// <summary>
    /// Shapes a <c>curve_summaries[]</c> entry: the curve's (already unit-scaled) bbox
    /// rounds to <paramref name="lengthDecimals"/> decimals, the length measure rounds to the same
    /// decimals, and <paramref name="start3"/>/<paramref name="end3"/> are the curve's start/end
    /// points rounded to the same decimals. <c>is_closed</c> is the raw predicate.
    /// </summary>
    internal static Dictionary<string, object?> FormatCurveSummary(
        double[] bbox6, double length, bool isClosed, double[] start3, double[] end3, int lengthDecimals) => new()
    {
        ["bbox"] = WireNumeric.RoundArray(bbox6, lengthDecimals),
        ["length"] = WireNumeric.RoundMeasure(length, lengthDecimals),
        ["is_closed"] = isClosed,
        ["start"] = WireNumeric.RoundArray(start3, lengthDecimals),
        ["end"] = WireNumeric.RoundArray(end3, lengthDecimals),
    };

    /// <summary>
    /// Caps the per-pair curve-summary list at <see cref="CurveSummaryCap"/>, keeping the leading
    /// entries. Below/at the cap the list passes through unchanged.
    /// </summary>
    internal static List<Dictionary<string, object?>> CapSummaries(
        List<Dictionary<string, object?>> summaries)
    {
        // Returns the same list instance below the cap, and a new copied range above it; callers
        // must not rely on either aliasing behaviour.
        if (summaries.Count <= CurveSummaryCap) return summaries;
        return summaries.GetRange(0, CurveSummaryCap);
    }

    /// <summary>
    /// Unions a set of <c>{minX, minY, minZ, maxX, maxY, maxZ}</c> boxes to the smallest box
    /// containing them all. Returns <c>null</c> for an empty or all-empty set.
    /// Each box's finite corners are min/max'd in, so a single set yields its own corners back.
    /// </summary>
    internal static double[]? UnionBbox(IReadOnlyList<double[]> bboxes)
    {
        // An empty input returns null at once; the sentinel check below would also give null, so
        // this only skips the allocation.
        if (bboxes.Count == 0) return null;

        // MaxValue/MinValue sentinels make min greater than max until a finite corner is seen,
        // which the check below uses to detect "nothing widened".
        double[] min = [double.MaxValue, double.MaxValue, double.MaxValue];
        double[] max = [double.MinValue, double.MinValue, double.MinValue];

        foreach (double[] bb in bboxes)
        {
            // Boxes shorter than six values are skipped rather than throwing, so a malformed entry
            // cannot fail the whole union.
            if (bb.Length < 6) continue;
            // Min and max corners are widened independently, so a box with a finite min but a
            // non-finite max still contributes its min.
            WidenByFiniteCorners(bb, min, max);
        }

        // No corner ever widened the box (every input box was empty or all non-finite) —
        // there is no union box to report.
        for (int c = 0; c < 3; c++)
            if (min[c] > max[c]) return null;

        // Only one axis may be widened, e.g. a box of {0,0,NaN,1,1,NaN} gives min z > max z and so
        // null; any axis left unwidened yields null above.
        return [min[0], min[1], min[2], max[0], max[1], max[2]];
    }

    /// <summary>
    /// Reads indices 0..2 as the min corner and 3..5 as the max corner, and mutates min and max in
    /// place.
    /// </summary>
    private static void WidenByFiniteCorners(double[] bb, double[] min, double[] max)
    {
        for (int c = 0; c < 3; c++)
        {
            // A NaN or infinity corner is ignored, so it can neither collapse nor blow up the
            // union.
            if (double.IsFinite(bb[c]) && bb[c] < min[c]) min[c] = bb[c];
            if (double.IsFinite(bb[c + 3]) && bb[c + 3] > max[c]) max[c] = bb[c + 3];
        }
    }

    /// <summary>
    /// X/Y/Z extents of a box's <c>maxXYZ - minXYZ</c>, each rounded to
    /// <paramref name="lengthDecimals"/> decimals with tiny near-zero rounding artifacts flushed
    /// per <see cref="WireNumeric.RoundExtent"/> using <paramref name="tol"/>.
    /// </summary>
    internal static double[] ComputeExtents(double[] bbox6, int lengthDecimals, double tol) =>
    [
        WireNumeric.RoundExtent(bbox6[3] - bbox6[0], lengthDecimals, tol),
        WireNumeric.RoundExtent(bbox6[4] - bbox6[1], lengthDecimals, tol),
        WireNumeric.RoundExtent(bbox6[5] - bbox6[2], lengthDecimals, tol),
    ];

    /// <summary>
    /// Attaches an optional region's extra wire fields — <c>intersection_bbox</c>
    /// (rounded at the model scale) and the matching <c>intersection_extents</c> (X/Y/Z interval
    /// widths, rounded and tiny-flushed with the caller's exact tolerance) — onto a result row.
    /// A null <paramref name="rawRegionBbox"/> is a hard no-op: point, curve,
    /// and region-less results never gain either field.
    /// </summary>
    internal static void AttachRegionFields(
        Dictionary<string, object?> result, double[]? rawRegionBbox, int lengthDecimals, double tol)
    {
        // Both fields are attached together or not at all, so intersection_extents never appears
        // without intersection_bbox.
        if (rawRegionBbox is null) return;
        // The bbox is rounded for the wire, but the extents below come from the raw box, so they
        // are not differences of the rounded corners.
        result["intersection_bbox"] = WireNumeric.RoundArray(rawRegionBbox, lengthDecimals);
        result["intersection_extents"] = ComputeExtents(rawRegionBbox, lengthDecimals, tol);
    }

    /// <summary>
    /// True when a distance is at or below the caller's compare tolerance.
    /// NaN is never within tolerance.
    /// </summary>
    internal static bool WithinTolerance(double rawDistance, double tol) => rawDistance <= tol;

    /// <summary>
    /// True when a raw volume clears the caller's exact cube tolerance (<c>tol³</c>).
    /// A non-finite volume never exceeds.
    /// </summary>
    internal static bool ExceedsToleranceCube(double rawVolume, double tol) =>
        double.IsFinite(rawVolume) && rawVolume > tol * tol * tol;

    /// <summary>
    /// True when a raw volume is thick enough: its area-derived thickness
    /// (<c>2 * V / A</c>) clears the caller's exact tolerance. A thin membrane (large area, tiny
    /// volume) fails this; a genuinely volumetric sliver clears it. An empty or non-finite area never clears.
    /// </summary>
    internal static bool ThickerThanTolerance(double rawVolume, double surfaceArea, double tol) =>
        surfaceArea > 0.0 && double.IsFinite(surfaceArea) && (2.0 * rawVolume / surfaceArea) > tol;

    /// <summary>
    /// The region indices kept as distinct volumetric overlaps: each must clear the tolerance
    /// cube (<c>tol³</c> volume) and be thicker than the tolerance (<c>2 * V / A &gt; tol</c>).
    /// </summary>
    internal static List<int> KeptRegions(
        IReadOnlyList<double> regionVolumes, Func<int, double> regionArea, double tol)
    {
        // Holds indices into regionVolumes, not volumes, so callers can look up bboxes and areas
        // for the same regions.
        var kept = new List<int>(regionVolumes.Count);
        for (int i = 0; i < regionVolumes.Count; i++)
        {
            double v = regionVolumes[i];
            // The volume test runs first, so the area callback is only invoked for regions that
            // already clear tol³. For example, with tol = 0.01 the threshold is 1e-6.
            if (!ExceedsToleranceCube(v, tol)) continue;
            // For example, V = 1 and A = 6 give a thickness of 0.333, which clears tol = 0.01; V =
            // 1e-3 and A = 10 give 2e-4, which fails.
            if (!ThickerThanTolerance(v, regionArea(i), tol)) continue;
            kept.Add(i);
        }
        return kept;
    }

    /// <summary>
    /// The raw combined volume across the kept (after-filter) regions — the sum that
    /// <see cref="AttachVolumeFields"/> rounds once into <c>intersection_volume</c>.
    /// </summary>
    internal static double KeptRegionVolume(
        IReadOnlyList<double> regionVolumes, IReadOnlyList<int> keptRegions)
    {
        // Sums raw values, so the wire volume is rounded once from this sum rather than being a
        // sum of rounded parts.
        double sum = 0.0;
        foreach (int i in keptRegions) sum += regionVolumes[i];
        return sum;
    }

    /// <summary>
    /// Attaches the kept-region diagnostics onto an enrichment row, only when more than one region
    /// was kept: <c>region_count</c> and <c>region_bboxes</c> (the kept regions' non-null bboxes,
    /// each rounded like <c>intersection_bbox</c>). A single kept region adds nothing.
    /// </summary>
    internal static void AttachRegionCountFields(
        Dictionary<string, object?> enrichment, IReadOnlyList<int> keptRegions,
        IReadOnlyList<double[]?> regionBboxes, int lengthDecimals)
    {
        // Zero or one kept region adds neither key, so region_count on the wire is always at least
        // 2.
        if (keptRegions.Count <= 1) return;

        var bboxes = new List<double[]>(keptRegions.Count);
        foreach (int i in keptRegions)
        {
            double[]? bb = regionBboxes[i];
            // Null bboxes are skipped, so region_bboxes can be shorter than region_count.
            if (bb is not null) bboxes.Add(WireNumeric.RoundArray(bb, lengthDecimals));
        }
        enrichment["region_count"] = keptRegions.Count;
        enrichment["region_bboxes"] = bboxes;
    }

    /// <summary>
    /// Attaches the intersection-volume fields (<c>intersection_volume</c> and
    /// the conditional <c>smaller_volume</c> and <c>overlap_fraction</c>) onto an enrichment row. The
    /// volume rounds to <paramref name="lengthDecimals"/> decimals once from its raw value and must be
    /// positive and finite. When <paramref name="smallerVolume"/> is positive the smaller participant's
    /// volume rounds the same and the overlap fraction follows per <see cref="ComputeOverlapFraction"/>.
    /// </summary>
    internal static void AttachVolumeFields(
        Dictionary<string, object?> enrichment, double intersectionVolume, double smallerVolume,
        int lengthDecimals)
    {
        // This throws instead of skipping, so callers must only attach volume fields once a
        // positive volume has been decided.
        if (!IsPositiveFinite(intersectionVolume))
            throw new ArgumentOutOfRangeException(
                nameof(intersectionVolume), "The volume fields need a decided, positive volume.");

        enrichment["intersection_volume"] = WireNumeric.RoundMeasure(intersectionVolume, lengthDecimals);
        // smaller_volume and overlap_fraction share the same positivity condition, given that
        // intersectionVolume already passed.
        if (IsPositiveFinite(smallerVolume))
            enrichment["smaller_volume"] = WireNumeric.RoundMeasure(smallerVolume, lengthDecimals);

        // The fraction is computed from the raw volumes, not the rounded wire values. For example,
        // 0.5 / 2.0 gives 0.25, and 3 / 2 is capped at 1.
        double? overlapFraction = ComputeOverlapFraction(intersectionVolume, smallerVolume);
        if (overlapFraction is double fraction) enrichment["overlap_fraction"] = fraction;
    }

    /// <summary>
    /// The optional <c>overlap_fraction</c> field's exact formula and rounding. Absent unless BOTH
    /// raw volumes are positive and finite; then
    /// <c>min(intersection_volume / smaller_participant_volume, 1)</c> from the raw values, rounded once
    /// to 3 decimals.
    /// </summary>
    internal static double? ComputeOverlapFraction(double intersectionVolume, double smallerVolume) =>
        IsPositiveFinite(intersectionVolume) && IsPositiveFinite(smallerVolume)
            ? WireNumeric.RoundMeasure(Math.Min(intersectionVolume / smallerVolume, 1.0), OverlapFractionDecimals)
            : null;

    /// <summary>
    /// NaN fails the comparison with 0.0, so both NaN and the infinities are rejected.
    /// </summary>
    private static bool IsPositiveFinite(double value) => value > 0.0 && double.IsFinite(value);

    /// <summary>
    /// The contact-type field over the contact primitives: "overlap" when a volume was detected;
    /// when kept slivers exist, "edge_touch" if every kept one lies in a zero-area shared plane and
    /// "overlap" otherwise; else "face_touch" when slivers were dropped or a contact plane exists;
    /// else "edge_touch" when point events exist; else no contact type.
    /// </summary>
    internal static string? ClassifyContactType(
        bool hasVolume, int keptCount, int droppedCount,
        IReadOnlyList<bool> keptInZeroAreaSharedPlane, bool hasContactPlane, int pointCount)
    {
        // Order matters: a detected volume wins over any sliver, plane or point evidence.
        if (hasVolume) return "overlap";
        if (keptCount > 0)
        {
            // The count must match keptCount; a flags list shorter or longer than keptCount is
            // treated as not all-plane and gives "overlap".
            bool allZeroAreaPlane = keptInZeroAreaSharedPlane.Count == keptCount && AllTrue(keptInZeroAreaSharedPlane);
            return allZeroAreaPlane ? "edge_touch" : "overlap";
        }
        // Dropped slivers or a contact plane outrank point events, so a face contact with points
        // is still "face_touch".
        if (droppedCount > 0 || hasContactPlane) return "face_touch";
        if (pointCount > 0) return "edge_touch";
        return null;
    }

    private static bool AllTrue(IReadOnlyList<bool> flags)
    {
        foreach (bool f in flags) if (!f) return false;
        return true;
    }

    /// <summary>
    /// Union-find over the given boxes: how many connected clusters the boxes
    /// split into when two boxes join iff inflating each
    /// by <paramref name="inflation"/> makes them intersect. Boxes with fewer than six values or any
    /// non-finite value are ignored; with no usable box the count is 0.
    /// </summary>
    internal static int CountBboxClusters(IReadOnlyList<double[]> bboxes, double inflation)
    {
        // Indices below refer to this filtered list, not to the input list.
        var valid = new List<double[]>(bboxes.Count);
        foreach (var b in bboxes)
        {
            if (b.Length >= 6 && AllFinite(b)) valid.Add(b);
        }
        if (valid.Count == 0) return 0;

        var parent = new int[valid.Count];
        for (int i = 0; i < parent.Length; i++) parent[i] = i;
        for (int i = 0; i < valid.Count; i++)
        {
            for (int j = i + 1; j < valid.Count; j++)
            {
                // O(n²) pairwise test; every overlapping pair is merged, so the clustering is
                // transitive through chains of boxes.
                if (BboxesOverlapInflated(valid[i], valid[j], inflation)) Union(parent, i, j);
            }
        }

        var roots = new HashSet<int>();
        // After all unions are done, each distinct root is one cluster.
        for (int i = 0; i < parent.Length; i++) roots.Add(Find(parent, i));
        return roots.Count;
    }

    private static bool AllFinite(double[] values)
    {
        foreach (double v in values) if (!double.IsFinite(v)) return false;
        return true;
    }

    private static bool BboxesOverlapInflated(double[] a, double[] b, double inflation)
    {
        for (int k = 0; k < 3; k++)
        {
            // Each box is inflated on both sides, so boxes up to 2 × inflation apart still join.
            // For example, with inflation 1, max x 0 and min x 2 touch.
            if (a[k] - inflation > b[k + 3] + inflation) return false;
            if (b[k] - inflation > a[k + 3] + inflation) return false;
        }
        return true;
    }

    private static int Find(int[] parent, int i)
    {
        while (parent[i] != i)
        {
            // Path halving: each node is pointed at its grandparent while walking up, which keeps
            // the trees shallow across repeated finds.
            parent[i] = parent[parent[i]];
            i = parent[i];
        }
        return i;
    }

    private static void Union(int[] parent, int i, int j)
    {
        int ri = Find(parent, i);
        int rj = Find(parent, j);
        // The root of j is attached under the root of i; there is no rank, so the result depends
        // only on the order of the pairwise loop.
        if (ri != rj) parent[rj] = ri;
    }

    // -- pair-selection compaction -------------------------------------------------------

    /// <summary>
    /// The compact row key set: <c>status</c>, <c>pair_type</c>, <c>a</c>, <c>b</c>,
    /// <c>fully_contained_id</c>, <c>contact_type</c>, <c>intersection_volume</c>,
    /// <c>overlap_fraction</c>, <c>region_count</c>, and <c>distance</c>. Every other
    /// key of a row is detail that only the full response shape carries.
    /// </summary>
    private static readonly string[] CompactRowKeys =
        ["status", "pair_type", "a", "b", "fully_contained_id", "contact_type",
         "intersection_volume", "overlap_fraction", "region_count", "distance"];

    /// <summary>
    /// Running tally of the six (<c>status</c>) values the <c>_meta</c> tally carries.
    /// Kept as a private counter class so the wire dictionary keys land
    /// exactly once at <see cref="WriteTo"/> time.
    /// </summary>
    private sealed class StatusCounts
    {
        /// <summary>
        /// Each counter maps to exactly one _meta key in WriteTo; adding a status needs a case in
        /// Add and a line in WriteTo.
        /// </summary>
        private int _intersects;
        private int _clear;
        private int _unsupported;
        private int _notFound;
        private int _timeout;
        private int _failed;

        internal void Add(string status)
        {
            switch (status)
            {
                case "intersects": _intersects++; break;
                case "clear": _clear++; break;
                case "unsupported": _unsupported++; break;
                case "not_found": _notFound++; break;
                case "timeout": _timeout++; break;
                case "failed": _failed++; break;
                // The six values are the full vocabulary; anything else
                // is a producer bug, not a wire concern.
                default: throw new UnreachableException($"Unknown collision row status '{status}'.");
            }
        }

        internal void WriteTo(Dictionary<string, object?> meta)
        {
            // All six keys are written even when zero, so a consumer always sees the full tally
            // set.
            meta["intersects_count"] = _intersects;
            meta["clear_count"] = _clear;
            meta["unsupported_count"] = _unsupported;
            meta["not_found_count"] = _notFound;
            meta["timeout_count"] = _timeout;
            meta["failed_count"] = _failed;
        }
    }

    /// <summary>
    /// Shapes check_collision's <c>results</c> and <c>_meta</c>. Clear rows are kept only in the
    /// full shape; other rows are trimmed (full shape) or projected onto the compact key set, while
    /// diagnostic rows pass through. <c>_meta</c> gains <c>pairs_checked</c> and the status tallies.
    /// </summary>
    internal static Dictionary<string, object?> BuildWireData(
        List<Dictionary<string, object?>> rows,
        Dictionary<string, object?> meta,
        CollisionWireOptions options)
    {
        // Capacity assumes every row is kept, though clear rows are dropped unless the full shape
        // is requested.
        var results = new List<Dictionary<string, object?>>(rows.Count);
        var counts = new StatusCounts();
        foreach (var r in rows)
        {
            // duration_ms is debug-gated.
            if (!options.Debug) StripDebugDiagnostics(r);
            // Every row is tallied before the clear-row filter, so the counts cover dropped clear
            // rows too.
            counts.Add(RowStatus(r));
            if (IsClearRow(r))
            {
                if (options.Full) results.Add(r);
            }
            else results.Add(ShapeNonClearRow(r, options));
        }
        // pairs_checked counts all input rows, not the returned results.
        meta["pairs_checked"] = rows.Count;
        counts.WriteTo(meta);
        return new Dictionary<string, object?> { ["results"] = results, ["_meta"] = meta };
    }

    /// <summary>True for a clear pair row — the rows the default shape drops.</summary>
    internal static bool IsClearRow(Dictionary<string, object?> row) => RowStatus(row) == "clear";

    /// <summary>
    /// True for the diagnostic non-clear statuses — unsupported, not_found, timeout and failed.
    /// These rows pass through unprojected.
    /// </summary>
    private static bool IsDiagnosticRow(Dictionary<string, object?> row)
    {
        return RowStatus(row) switch
        {
            "unsupported" or "not_found" or "timeout" or "failed" => true,
            _ => false,
        };
    }

    private static bool RowFlag(Dictionary<string, object?> row, string key) =>
        row.TryGetValue(key, out object? v) && v is bool b && b;

    private static Dictionary<string, object?> ShapeNonClearRow(
        Dictionary<string, object?> row, CollisionWireOptions options)
    {
        if (options.Full)
        {
            // The row is trimmed in place and returned as is, so the caller's row dictionaries are
            // mutated.
            TrimSummaryRedundancy(row);
            return row;
        }
        // Diagnostic rows keep their detail keys, such as unsupported_sides, that the compact key
        // set would drop.
        if (IsDiagnosticRow(row)) return row;
        return ProjectCompactRow(row, options.Debug);
    }

    /// <summary>
    /// The compact surface for a non-clear pair row: only the keys of
    /// <see cref="CompactRowKeys"/> the row carries, plus <c>duration_ms</c> under debug.
    /// </summary>
    private static Dictionary<string, object?> ProjectCompactRow(Dictionary<string, object?> row, bool debug)
    {
        var shaped = new Dictionary<string, object?>(CompactRowKeys.Length);
        foreach (var key in CompactRowKeys)
            if (row.TryGetValue(key, out object? v)) shaped[key] = v;
        // Under debug, duration_ms was not stripped earlier, so it is copied across explicitly
        // because it is not in CompactRowKeys.
        if (debug && row.TryGetValue("duration_ms", out object? ms)) shaped["duration_ms"] = ms;
        return shaped;
    }

    /// <summary>Removes the debug-gated <c>duration_ms</c> diagnostic from a row in place.</summary>
    private static void StripDebugDiagnostics(Dictionary<string, object?> row)
    {
        // Mutates the caller's row; BuildWireData relies on this running before projection or
        // pass-through.
        row.Remove("duration_ms");
    }

    /// <summary>
    /// Full-shape trimming of the <c>intersection_curves</c> and <c>intersection_polylines</c> entries:
    /// a closed entry's <c>start</c>/<c>end</c> endpoints are removed, and an entry's <c>bbox</c> is removed
    /// when it is bitwise equal to the row's <c>intersection_bbox</c>. Openness (<c>is_closed</c>) is always kept.
    /// </summary>
    private static void TrimSummaryRedundancy(Dictionary<string, object?> row)
    {
        // A missing or non-double[] bbox gives null, which disables the bbox trim while the
        // endpoint trim still runs.
        double[]? pairBbox = row.TryGetValue("intersection_bbox", out object? b) ? b as double[] : null;
        TrimSummaryList(row, "intersection_curves", pairBbox);
        TrimSummaryList(row, "intersection_polylines", pairBbox);
    }

    private static void TrimSummaryList(Dictionary<string, object?> row, string key, double[]? pairBbox)
    {
        if (!row.TryGetValue(key, out object? v) || v is not List<Dictionary<string, object?>> segments) return;
        foreach (var seg in segments)
        {
            // A missing or non-bool is_closed counts as open, so its endpoints are kept.
            if (RowFlag(seg, "is_closed"))
            {
                seg.Remove("start");
                seg.Remove("end");
            }
            // Only an exact bit match drops the bbox; this assumes both arrays were rounded the
            // same way, since otherwise near-equal boxes stay.
            if (pairBbox is not null && seg.TryGetValue("bbox", out object? sb) && sb is double[] segBox && BitwiseEqual(segBox, pairBbox))
                seg.Remove("bbox");
        }
    }

    /// <summary>
    /// Exact bit-for-bit equality of two arrays of doubles.
    /// </summary>
    private static bool BitwiseEqual(double[] a, double[] b)
    {
        // Bit comparison treats NaN as equal to the same NaN and 0.0 as different from -0.0,
        // unlike ==.
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
            if (BitConverter.DoubleToInt64Bits(a[i]) != BitConverter.DoubleToInt64Bits(b[i])) return false;
        return true;
    }

    /// <summary>
    /// Distinct <c>a</c>/<c>b</c> ids across the rows in first-appearance order (dedup by exact string
    /// equality — the same raw token dedups; two alias tokens stay distinct, by design). Returns the
    /// total distinct count alongside so the caller can report <c>checked_ids_truncated</c>.
    /// </summary>
    internal static (List<string> ids, int total) CollectCheckedIds(
        IReadOnlyList<Dictionary<string, object?>> rows, int cap)
    {
        // Ordinal comparison: ids differing only in case or culture-equivalent form stay distinct.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var ids = new List<string>();
        foreach (var r in rows)
        {
            AddCheckedId(r, "a", seen, ids, cap);
            AddCheckedId(r, "b", seen, ids, cap);
        }
        // The total counts every distinct id, including those past the cap, so total > ids.Count
        // signals truncation.
        return (ids, seen.Count);
    }

    private static void AddCheckedId(Dictionary<string, object?> row, string key, HashSet<string> seen, List<string> ids, int cap)
    {
        if (!row.TryGetValue(key, out var v) || v is not string id) return;
        // Seen ids are recorded even once the cap is reached, so the total stays exact.
        if (!seen.Add(id)) return;
        if (ids.Count < cap) ids.Add(id);
    }

}
