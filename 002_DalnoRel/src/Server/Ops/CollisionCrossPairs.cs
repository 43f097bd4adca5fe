namespace DalnoRel.Server.Ops;

/// <summary>
/// Ledger of unordered object-id pairs, so that each pair with a missing endpoint
/// is reported once. Self-pairs are skipped and the first direction seen is kept.
/// </summary>
internal sealed class CollisionCrossPairs
{
    private readonly HashSet<(Guid First, Guid Second)> _seen = new();
    private readonly List<(Guid FirstInput, Guid SecondInput)> _pairs = new();

    internal IReadOnlyList<(Guid FirstInput, Guid SecondInput)> Pairs => _pairs;

    /// <summary>
    /// Records the pair once, direction preserved for the caller, self-pairs
    /// excluded. Returns false when the same unordered pair was already recorded.
    /// </summary>
    internal bool Add(Guid a, Guid b)
    {
        if (a == b)
        {
            return false;
        }

        // Ordering the key by Guid comparison makes (a, b) and (b, a) collide in the seen set.
        var key = a.CompareTo(b) < 0 ? (a, b) : (b, a);
        if (!_seen.Add(key))
        {
            return false;
        }

        // The list keeps the caller's direction, while the set holds only the normalized key.
        _pairs.Add((a, b));
        return true;
    }

    /// <summary>
    /// Every setA × setB pair where either endpoint is absent, each deduplicated to
    /// its first direction.
    /// </summary>
    internal static IReadOnlyList<(Guid FirstInput, Guid SecondInput)> NotFoundPairs(
        IReadOnlyList<Guid> setA,
        IReadOnlyList<Guid> setB,
        IReadOnlySet<Guid> missingA,
        IReadOnlySet<Guid> missingB)
    {
        var pairs = new CollisionCrossPairs();
        foreach (var idA in setA)
        {
            var absentA = missingA.Contains(idA);
            foreach (var idB in setB)
            {
                // A pair is reported when either endpoint is missing; an id present in both sets
                // pairs with itself and is dropped by Add.
                if (absentA || missingB.Contains(idB))
                {
                    pairs.Add(idA, idB);
                }
            }
        }

        return pairs.Pairs;
    }

    /// <summary>
    /// Number of distinct unordered pairs in setA × setB, self-pairs excluded.
    /// </summary>
    internal static int CountUnorderedPairs(IReadOnlySet<Guid> setA, IReadOnlySet<Guid> setB)
    {
        var shared = 0;
        foreach (var id in setA)
        {
            if (setB.Contains(id))
            {
                shared++;
            }
        }

        // Self-pairs are removed once per shared id, and pairs between two shared ids, which
        // appear in both orders, once more. Sets {1,2} and {1,2,3}: 6 - 2 - 1 = 3.
        return setA.Count * setB.Count - shared - shared * (shared - 1) / 2;
    }
}
