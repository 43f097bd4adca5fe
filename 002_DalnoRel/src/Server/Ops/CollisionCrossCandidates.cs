/*
 * Turns two id sets into ordered (a, b) collision candidates, dropping ids without a bbox entry
 * and pairs whose inflated boxes do not meet. BuildCandidates splits set B once into boxed,
 * unboxed and point ids, then walks set A against those lists. Last, it works out how many
 * possible pairs the box test pruned. No object is paired with itself.
 */
namespace DalnoRel.Server.Ops;

/// <summary>
/// Builds A×B collision candidate pairs, pruning pairs whose bounding boxes do not overlap
/// within the tolerance. Objects without a bounding box, and point objects, pair with everything.
/// </summary>
internal static class CollisionCrossCandidates
{
    /// <summary>
    /// Boxes are six values, min x, y, z then max x, y, z; on each axis the gap may not exceed the
    /// tolerance, so a max x of 1 and b min x of 1.05 still overlap at tolerance 0.1.
    /// </summary>
    internal static bool BboxOverlapsInflated(double[] a, double[] b, double tolerance)
    {
        for (int axis = 0; axis < 3; axis++)
        {
            if (a[axis] - tolerance > b[axis + 3]) return false;
            if (a[axis + 3] + tolerance < b[axis]) return false;
        }

        return true;
    }

    internal static (List<(Guid, Guid)> Candidates, int SkippedCount) BuildCandidates(
        IReadOnlyList<Guid> setA,
        IReadOnlyList<Guid> setB,
        IReadOnlyDictionary<Guid, double[]> bboxByObject,
        double tolerance,
        IReadOnlySet<Guid>? pointIds = null)
    {
        // When no point set is given, no id is treated as a point.
        IReadOnlySet<Guid> points = pointIds ?? new HashSet<Guid>();
        (List<(Guid, double[])> bValidBbox, List<Guid> bInvalidBbox, List<Guid> bPointItems) =
            PartitionSetB(setB, bboxByObject, points);
        List<(Guid, Guid)> candidates =
            CollectCandidates(setA, bValidBbox, bInvalidBbox, bPointItems, bboxByObject, points, tolerance);
        int skipped = ComputeSkippedCount(setA, bValidBbox, bInvalidBbox, bPointItems, bboxByObject, candidates.Count);
        return (candidates, skipped);
    }

    private static (List<(Guid, double[])> Valid, List<Guid> Invalid, List<Guid> Points) PartitionSetB(
        IReadOnlyList<Guid> setB,
        IReadOnlyDictionary<Guid, double[]> bboxByObject,
        IReadOnlySet<Guid> pointIds)
    {
        var valid = new List<(Guid, double[])>();
        var invalid = new List<Guid>();
        var points = new List<Guid>();
        foreach (Guid id in setB)
        {
            // An id with no dictionary entry takes no part in any pair.
            if (!bboxByObject.TryGetValue(id, out double[]? bbox)) continue;
            // Point ids go to the point list even when they have a box; a stored null box makes
            // the id unboxed.
            if (pointIds.Contains(id)) points.Add(id);
            else if (bbox is not null) valid.Add((id, bbox));
            else invalid.Add(id);
        }

        return (valid, invalid, points);
    }

    private static List<(Guid, Guid)> CollectCandidates(
        IReadOnlyList<Guid> setA,
        List<(Guid, double[])> bValidBbox,
        List<Guid> bInvalidBbox,
        List<Guid> bPointItems,
        IReadOnlyDictionary<Guid, double[]> bboxByObject,
        IReadOnlySet<Guid> pointIds,
        double tolerance)
    {
        var candidates = new List<(Guid, Guid)>();
        foreach (Guid idA in setA)
        {
            // Set A ids without a dictionary entry are skipped, matching the eligibility count in
            // ComputeSkippedCount.
            if (!bboxByObject.TryGetValue(idA, out double[]? bboxA)) continue;
            bool isPointA = pointIds.Contains(idA);
            CollectForOneA(candidates, idA, bboxA, isPointA, bValidBbox, bInvalidBbox, bPointItems, tolerance);
        }

        return candidates;
    }

    private static void CollectForOneA(
        List<(Guid, Guid)> candidates,
        Guid idA,
        double[]? bboxA,
        bool isPointA,
        List<(Guid, double[])> bValidBbox,
        List<Guid> bInvalidBbox,
        List<Guid> bPointItems,
        double tolerance)
    {
        // An A id with no usable box, or a point, cannot be box-tested, so it pairs with every
        // boxed B id.
        if (bboxA is null || isPointA)
            AddNonSelfPairsFromValid(candidates, idA, bValidBbox);
        else
            AddOverlapPairs(candidates, idA, bboxA, bValidBbox, tolerance);

        // Unboxed and point B ids pair with every A id, whatever A's box is.
        AddNonSelfPairs(candidates, idA, bInvalidBbox);
        AddNonSelfPairs(candidates, idA, bPointItems);
    }

    private static void AddNonSelfPairsFromValid(List<(Guid, Guid)> candidates, Guid idA, List<(Guid, double[])> items)
    {
        foreach ((Guid idB, _) in items)
        {
            if (idA != idB) candidates.Add((idA, idB));
        }
    }

    private static void AddOverlapPairs(
        List<(Guid, Guid)> candidates,
        Guid idA,
        double[] bboxA,
        List<(Guid, double[])> bValidBbox,
        double tolerance)
    {
        foreach ((Guid idB, double[] bboxB) in bValidBbox)
        {
            if (idA == idB) continue;
            if (BboxOverlapsInflated(bboxA, bboxB, tolerance)) candidates.Add((idA, idB));
        }
    }

    private static void AddNonSelfPairs(List<(Guid, Guid)> candidates, Guid idA, List<Guid> ids)
    {
        foreach (Guid idB in ids)
        {
            if (idA != idB) candidates.Add((idA, idB));
        }
    }

    private static int ComputeSkippedCount(
        IReadOnlyList<Guid> setA,
        List<(Guid, double[])> bValidBbox,
        List<Guid> bInvalidBbox,
        List<Guid> bPointItems,
        IReadOnlyDictionary<Guid, double[]> bboxByObject,
        int candidateCount)
    {
        // Rebuilds the B ids that survived partitioning, which leaves out ids with no dictionary
        // entry.
        var setBIds = new HashSet<Guid>();
        foreach ((Guid id, _) in bValidBbox) setBIds.Add(id);
        foreach (Guid id in bInvalidBbox) setBIds.Add(id);
        foreach (Guid id in bPointItems) setBIds.Add(id);

        int eligibleA = 0;
        int selfPairs = 0;
        foreach (Guid idA in setA)
        {
            if (!bboxByObject.ContainsKey(idA)) continue;
            eligibleA++;
            // Each A id that is also in B would have formed a self pair, which is never emitted,
            // so it is subtracted.
            if (setBIds.Contains(idA)) selfPairs++;
        }

        // Example: 3 eligible A ids and 4 B ids with one shared id give 3×4−1 = 11 possible pairs;
        // with 7 candidates, 4 were pruned by the box test.
        int totalPairs = eligibleA * setBIds.Count - selfPairs;
        return totalPairs - candidateCount;
    }
}
