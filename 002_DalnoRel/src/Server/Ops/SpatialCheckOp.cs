/*
 * Ranks and reports pairs of objects for a collision-discover request. Object types are filtered
 * by bit masks, and each pair is scored from the overlap of two axis-aligned boxes. Pairs are
 * sorted by that score, split at a pair cap, and checked against a time budget before more work is
 * done. DiscoverArgs checks the request dictionary before any of this runs.
 * DiscoverResponseBuilder gathers verdicts, unchecked counts and timings, and Build then turns
 * them into one nested dictionary. ExecuteDiscover always returns an error and does no work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Rhino;
using Rhino.DocObjects;

namespace DalnoRel.Server.Ops;

public static class SpatialCheckOp
{
    /// <summary>
    /// A type is excluded if any of its bits is in this mask, so a combined flag value with one
    /// excluded bit is excluded as a whole.
    /// </summary>
    internal const uint ExcludedCandidateTypeMask = 2u | 256u | 512u | 8192u | 65536u | 536870912u;

    internal const uint CheckInterferenceOnlyTypeMask = 1u | 4u;

    internal static bool IsExcludedTypeValue(uint typeValue) =>
        (typeValue & ExcludedCandidateTypeMask) != 0;

    internal static bool IsExcludedType(ObjectType type) => IsExcludedTypeValue((uint)type);

    /// <summary>
    /// Same any-bit test as the excluded check, but against the smaller interference-only mask.
    /// </summary>
    internal static bool IsCheckInterferenceOnlyTypeValue(uint typeValue) =>
        (typeValue & CheckInterferenceOnlyTypeMask) != 0;

    internal static bool IsCheckInterferenceOnlyType(ObjectType type) =>
        IsCheckInterferenceOnlyTypeValue((uint)type);

    /// <summary>
    /// Divides the box overlap volume by the smaller box's volume, so for well-formed boxes the
    /// result lies between 0 and 1. For example, an overlap of 2 in a smaller box of 8 gives 0.25.
    /// A zero or negative input returns 0, which also avoids dividing by zero.
    /// </summary>
    internal static double SeverityMetric(double aabbIntersectionVolume, double minAabbVolume)
    {
        if (minAabbVolume <= 0.0 || aabbIntersectionVolume <= 0.0)
        {
            return 0.0;
        }

        return aabbIntersectionVolume / minAabbVolume;
    }

    /// <summary>
    /// All three extents must be strictly positive, so boxes that only touch (one extent of 0) get
    /// no volume.
    /// </summary>
    internal static double OverlapVolume(double dx, double dy, double dz) =>
        dx > 0.0 && dy > 0.0 && dz > 0.0 ? dx * dy * dz : 0.0;

    /// <summary>
    /// Unlike the volume, this accepts zero extents, so touching boxes still get an area. For
    /// example, dx=0, dy=2, dz=3 gives max(0, 6, 0) = 6. Any negative extent means the boxes are
    /// apart, which gives 0.
    /// </summary>
    internal static double OverlapFaceArea(double dx, double dy, double dz)
    {
        if (dx < 0.0 || dy < 0.0 || dz < 0.0)
        {
            return 0.0;
        }

        return Math.Max(dx * dy, Math.Max(dy * dz, dx * dz));
    }

    /// <summary>
    /// Sorts by metric descending, then area descending, then LowId and HighId ascending. The id
    /// tie-breaks make the order total, so equal scores always sort the same way.
    /// </summary>
    internal static int CompareBySeverity(DiscoverPairRank x, DiscoverPairRank y)
    {
        var byMetric = y.VolumeMetric.CompareTo(x.VolumeMetric);
        if (byMetric != 0) return byMetric;
        var byArea = y.OverlapArea.CompareTo(x.OverlapArea);
        if (byArea != 0) return byArea;
        var byLow = x.LowId.CompareTo(y.LowId);
        return byLow != 0 ? byLow : x.HighId.CompareTo(y.HighId);
    }

    internal static DiscoverPairRank RankFromBoxes(
        AxisBox? a,
        AxisBox? b,
        Guid idA,
        Guid idB)
    {
        // If either box is missing, the rank is zero. That rank sorts after any pair with a
        // positive metric or area, but it keeps the ids for the tie-break.
        if (a is not { } boxA || b is not { } boxB)
        {
            return DiscoverPairRank.For(0.0, 0.0, idA, idB);
        }

        // Each extent is the overlap along one axis and is negative when the boxes are apart. For
        // example, X ranges [0,4] and [3,6] give min(4,6) - max(0,3) = 1.
        var dx = Math.Min(boxA.MaxX, boxB.MaxX) - Math.Max(boxA.MinX, boxB.MinX);
        var dy = Math.Min(boxA.MaxY, boxB.MaxY) - Math.Max(boxA.MinY, boxB.MinY);
        var dz = Math.Min(boxA.MaxZ, boxB.MaxZ) - Math.Max(boxA.MinZ, boxB.MinZ);
        // Extents 1, 2 and 2 give an overlap volume of 4. Against a smaller box volume of 16, that
        // makes a metric of 0.25.
        var metric = SeverityMetric(OverlapVolume(dx, dy, dz), Math.Min(boxA.Volume, boxB.Volume));
        return DiscoverPairRank.For(metric, OverlapFaceArea(dx, dy, dz), idA, idB);
    }

    internal static (List<(int I, int J)> Inside, List<(int I, int J)> PastCap) SortAndCap(
        List<(DiscoverPairRank Rank, (int I, int J) Pair)> ranked,
        int maxPairs)
    {
        // Sorts the caller's list in place, so its order changes.
        ranked.Sort((x, y) => CompareBySeverity(x.Rank, y.Rank));
        var ordered = ranked.ConvertAll(entry => entry.Pair);
        // If maxPairs is larger than the count, every pair is inside and PastCap is empty. Parse
        // keeps maxPairs positive; a negative value would make GetRange throw.
        var insideCount = Math.Min(ordered.Count, maxPairs);
        return (ordered.GetRange(0, insideCount), ordered.GetRange(insideCount, ordered.Count - insideCount));
    }

    /// <summary>
    /// Passes when one more pair's budget still fits, equality included. With a 1000 ms timeout and
    /// a 50 ms budget, 900 ms elapsed passes and 960 ms fails.
    /// </summary>
    internal static bool BudgetGatePasses(long elapsedMs, int perPairBudgetMs, int timeoutMs)
        => elapsedMs + perPairBudgetMs <= timeoutMs;

    public static Models.OpResult ExecuteDiscover() => new()
    {
        Ok = false,
        Error = new Models.ErrorInfo
        {
            Code = "OP_FAILED",
            Message = "collision discover must run through the off-thread batch path; reaching synchronous dispatch is a routing bug",
        },
    };
}

public sealed class DiscoverArgs
{
    public IReadOnlyList<Guid> SeedIds { get; }
    public int TimeoutMs { get; }
    public int PerPairBudgetMs { get; }
    public int MaxPairs { get; }

    private DiscoverArgs(
        IReadOnlyList<Guid> seedIds,
        int timeoutMs,
        int perPairBudgetMs,
        int maxPairs)
    {
        SeedIds = seedIds;
        TimeoutMs = timeoutMs;
        PerPairBudgetMs = perPairBudgetMs;
        MaxPairs = maxPairs;
    }

    /// <summary>
    /// Exactly one of Args or Error is non-null. An ArgumentException from the helpers becomes a
    /// BAD_ARGS result carrying its message; other exceptions propagate.
    /// </summary>
    public static (DiscoverArgs? Args, Models.OpResult? Error) Parse(Dictionary<string, object?> args)
    {
        List<string> rawIds;
        int timeoutMs;
        int perPairBudgetMs;
        int maxPairs;
        try
        {
            rawIds = ArgHelper.GetStringArray(args, "seed_ids");
            timeoutMs = ArgHelper.GetInt(args, "timeout_ms");
            perPairBudgetMs = ArgHelper.GetInt(args, "per_pair_budget_ms");
            maxPairs = ArgHelper.GetInt(args, "max_pairs");
        }
        catch (ArgumentException ex)
        {
            return (null, BadArgs(ex.Message));
        }

        if (rawIds.Count == 0)
        {
            return (null, BadArgs("seed_ids must be non-empty"));
        }

        var ids = new List<Guid>(rawIds.Count);
        // Stops at the first entry that is not a GUID and reports its index. Duplicate ids are
        // kept.
        for (int i = 0; i < rawIds.Count; i++)
        {
            if (!Guid.TryParse(rawIds[i], out var guid))
            {
                return (null, BadArgs($"seed_ids[{i}] is not a UUID"));
            }
            ids.Add(guid);
        }
        // These limits are checked after the ids, so an id error is reported first.
        if (timeoutMs <= 0) return (null, BadArgs("timeout_ms must be > 0"));
        if (perPairBudgetMs <= 0) return (null, BadArgs("per_pair_budget_ms must be > 0"));
        if (maxPairs <= 0) return (null, BadArgs("max_pairs must be > 0"));

        return (new DiscoverArgs(ids, timeoutMs, perPairBudgetMs, maxPairs), null);
    }

    private static Models.OpResult BadArgs(string message) => new()
    {
        Ok = false,
        Error = new Models.ErrorInfo { Code = "BAD_ARGS", Message = message },
    };
}

/// <summary>
/// Volume takes the absolute value, so a box with min and max swapped on one axis still has a
/// positive volume.
/// </summary>
internal readonly record struct AxisBox(
    double MinX, double MinY, double MinZ,
    double MaxX, double MaxY, double MaxZ)
{
    internal double Volume =>
        System.Math.Abs((MaxX - MinX) * (MaxY - MinY) * (MaxZ - MinZ));
}

internal readonly record struct DiscoverPairRank(
    double VolumeMetric,
    double OverlapArea,
    Guid LowId,
    Guid HighId)
{
    /// <summary>
    /// Orders the ids, so (a, b) and (b, a) give the same rank; equal ids keep their order.
    /// </summary>
    internal static DiscoverPairRank For(
        double volumeMetric, double overlapArea, Guid a, Guid b) =>
        a.CompareTo(b) <= 0
            ? new DiscoverPairRank(volumeMetric, overlapArea, a, b)
            : new DiscoverPairRank(volumeMetric, overlapArea, b, a);
}

/// <summary>
/// A mutable accumulator with no locking: call the Add methods, then call Build once.
/// </summary>
public sealed class DiscoverResponseBuilder
{
    /// <summary>
    /// Limits how many pairs each list records and how many the response lists. The counters still
    /// count every pair.
    /// </summary>
    internal const int UncheckedPairsCap = 20;

    public int UncheckedBudget { get; private set; }
    public int UncheckedPairCap { get; private set; }
    public int UncheckedBusy { get; private set; }
    public int UncheckedAbandoned { get; private set; }
    public int CandidatesTotal { get; set; }
    public int FilteredTypeCount { get; set; }
    public int FilteredVisibilityCount { get; set; }
    public int CacheHits { get; set; }
    public int DefinitionCacheHits { get; set; }
    public int DefinitionCacheMisses { get; set; }
    public int DefinitionCacheEvictions { get; set; }

    private readonly List<Dictionary<string, object?>> verdicts = new();
    private readonly List<Dictionary<string, object?>> selfIntersections = new();
    private readonly List<string> missingIds = new();
    private readonly List<(string A, string B)> uncheckedInsideCap = new();
    private readonly List<(string A, string B)> uncheckedPastCap = new();
    /// <summary>
    /// Stopwatch ticks summed per pair type; they are turned into milliseconds only in
    /// PairTypeMsWire.
    /// </summary>
    private readonly Dictionary<string, long> pairTypeTicks = new();

    public void AddClear(Guid a, Guid b, string pairType) =>
        verdicts.Add(Verdict(a, b, "clear", pairType));

    public void AddIntersects(Guid a, Guid b, string pairType, string? contactType)
    {
        var entry = Verdict(a, b, "intersects", pairType);
        // The detail entry is added only when a contact type is known.
        if (contactType != null)
        {
            entry["detail"] = new Dictionary<string, object?> { ["contact_type"] = contactType };
        }
        verdicts.Add(entry);
    }

    public void AddUnsupported(Guid a, Guid b, string reason)
    {
        var entry = Verdict(a, b, "unsupported", null);
        entry["detail"] = new Dictionary<string, object?> { ["reason"] = reason };
        verdicts.Add(entry);
    }

    public void AddTimeout(Guid a, Guid b, string pairType) =>
        verdicts.Add(Verdict(a, b, "timeout", pairType));

    public void AddFailed(Guid a, Guid b, string pairType) =>
        verdicts.Add(Verdict(a, b, "failed", pairType));

    /// <summary>
    /// Budget and Abandoned share the inside-cap list, while PairCap goes to the past-cap list.
    /// Each list records only its first 20 pairs, but the counters keep counting. An unknown reason
    /// throws.
    /// </summary>
    public void AddUnchecked(UncheckedReason reason, Guid a, Guid b)
    {
        switch (reason)
        {
            case UncheckedReason.Budget:
                UncheckedBudget++;
                RecordUncheckedPair(uncheckedInsideCap, a, b);
                break;
            case UncheckedReason.Abandoned:
                UncheckedAbandoned++;
                RecordUncheckedPair(uncheckedInsideCap, a, b);
                break;
            case UncheckedReason.PairCap:
                UncheckedPairCap++;
                RecordUncheckedPair(uncheckedPastCap, a, b);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(reason), reason, "Unknown unchecked reason.");
        }
    }

    /// <summary>
    /// Sets the value to 1 instead of adding, so busy adds at most 1 to the unchecked count however
    /// many times it is called.
    /// </summary>
    public void MarkBusy() => UncheckedBusy = 1;

    public void AddSelfIntersection(Guid id, bool selfIntersects) =>
        selfIntersections.Add(new Dictionary<string, object?>
        {
            ["id"] = id.ToString(),
            ["self_intersects"] = selfIntersects,
        });

    public void AddMissingId(Guid id) => missingIds.Add(id.ToString());

    public void AddPairTypeTime(string pairType, long elapsedTicks)
    {
        pairTypeTicks.TryGetValue(pairType, out var prior);
        pairTypeTicks[pairType] = prior + elapsedTicks;
    }

    /// <summary>
    /// The internal lists go into the result as they are, not copied, so Add calls made after Build
    /// show up in the built dictionary.
    /// </summary>
    public Dictionary<string, object?> Build(
        double tolerance,
        long waitMs,
        long snapshotMs,
        long computeMs)
    {
        return new Dictionary<string, object?>
        {
            ["verdicts"] = verdicts,
            ["self_intersections"] = selfIntersections,
            ["unchecked"] = new Dictionary<string, object?>
            {
                ["count"] = UncheckedBudget + UncheckedPairCap + UncheckedBusy + UncheckedAbandoned,
                ["pairs"] = UncheckedPairsWire(),
                ["reasons"] = new Dictionary<string, object?>
                {
                    ["budget"] = UncheckedBudget,
                    ["pair_cap"] = UncheckedPairCap,
                    ["busy"] = UncheckedBusy,
                    ["abandoned"] = UncheckedAbandoned,
                },
            },
            ["missing_ids"] = missingIds,
            ["candidates_total"] = CandidatesTotal,
            ["filtered_type_count"] = FilteredTypeCount,
            ["filtered_visibility_count"] = FilteredVisibilityCount,
            ["cache_hits"] = CacheHits,
            ["tolerance"] = tolerance,
            ["timings"] = new Dictionary<string, object?>
            {
                ["wait_ms"] = waitMs,
                ["snapshot_ms"] = snapshotMs,
                ["compute_ms"] = computeMs,
                ["pair_type_ms"] = PairTypeMsWire(),
                ["definition_cache_hits"] = DefinitionCacheHits,
                ["definition_cache_misses"] = DefinitionCacheMisses,
                ["definition_cache_evictions"] = DefinitionCacheEvictions,
            },
        };
    }

    private Dictionary<string, object?> PairTypeMsWire()
    {
        var result = new Dictionary<string, object?>(capacity: pairTypeTicks.Count);
        foreach (var (key, ticks) in pairTypeTicks)
        {
            // Multiplies before dividing to keep precision; integer division then truncates. For
            // example, with a frequency of 10,000,000, 25,000,000 ticks gives 2500 ms.
            result[key] = ticks * 1000 / Stopwatch.Frequency;
        }
        return result;
    }

    private List<Dictionary<string, object?>> UncheckedPairsWire()
    {
        // Inside-cap pairs are listed first, so budget and abandoned pairs take the 20 slots
        // before pair-cap pairs do.
        var result = new List<Dictionary<string, object?>>(UncheckedPairsCap);
        foreach (var (a, b) in uncheckedInsideCap)
        {
            if (result.Count == UncheckedPairsCap) break;
            result.Add(new Dictionary<string, object?> { ["a"] = a, ["b"] = b });
        }
        foreach (var (a, b) in uncheckedPastCap)
        {
            if (result.Count == UncheckedPairsCap) break;
            result.Add(new Dictionary<string, object?> { ["a"] = a, ["b"] = b });
        }
        return result;
    }

    private static void RecordUncheckedPair(List<(string A, string B)> list, Guid a, Guid b)
    {
        // Once a list holds 20 pairs, further pairs are dropped here.
        if (list.Count >= UncheckedPairsCap) return;
        list.Add(CanonicalPair(a, b));
    }

    private static (string CanonA, string CanonB) CanonicalPair(Guid a, Guid b)
    {
        var aStr = a.ToString();
        var bStr = b.ToString();
        // Orders by ordinal string comparison, not Guid.CompareTo as DiscoverPairRank.For does, so
        // the two canonical orders need not match.
        return string.CompareOrdinal(aStr, bStr) > 0
            ? (bStr, aStr)
            : (aStr, bStr);
    }

    /// <summary>
    /// pair_type is left out when null, as AddUnsupported passes.
    /// </summary>
    private static Dictionary<string, object?> Verdict(Guid a, Guid b, string status, string? pairType)
    {
        var (canonA, canonB) = CanonicalPair(a, b);
        var entry = new Dictionary<string, object?>
        {
            ["a"] = canonA,
            ["b"] = canonB,
            ["status"] = status,
        };
        if (pairType != null)
        {
            entry["pair_type"] = pairType;
        }
        return entry;
    }
}
