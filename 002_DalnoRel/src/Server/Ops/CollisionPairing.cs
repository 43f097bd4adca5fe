namespace DalnoRel.Server.Ops;

/// <summary>
/// Unpruned counterpart of CollisionCrossCandidates, with no bounding-box or dictionary filtering.
/// </summary>
internal static class CollisionPairing
{
    /// <summary>Every (a, b) pair of the two sets, skipping pairs of an object with itself.</summary>
    internal static List<(Guid, Guid)> CrossProductPairs(IReadOnlyList<Guid> setA, IReadOnlyList<Guid> setB)
    {
        var pairs = new List<(Guid, Guid)>();
        foreach (Guid idA in setA)
        {
            foreach (Guid idB in setB)
            {
                // Only identical Guids are skipped; duplicates within a set still produce repeated
                // pairs.
                if (idA == idB) continue;
                pairs.Add((idA, idB));
            }
        }

        return pairs;
    }
}
