using System.Runtime.InteropServices;
using Rhino.Collections;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

// Runtime identity for a Rhino geometry object: object id, runtime serial and definition revision.
// It is not content-addressed; a changed serial or revision yields a different token.
[StructLayout(LayoutKind.Auto)]
internal readonly record struct GeometryToken(Guid Id, uint RuntimeSerial, int DefinitionRevision);

// Order-independent identity for a geometry pair + tolerance. (A, B) and (B, A) MUST
// produce equal keys, so the ordering is normalized here rather than at call sites.
[StructLayout(LayoutKind.Auto)]
internal readonly record struct PairKey
{
    internal GeometryToken A { get; }
    internal GeometryToken B { get; }
    internal double Tolerance { get; }

    internal PairKey(GeometryToken a, GeometryToken b, double tolerance)
    {
        // Only the Id decides the order; a positive comparison swaps the tokens so (A, B) and (B,
        // A) store the same fields and compare equal as record values.
        var byId = a.Id.CompareTo(b.Id);
        if (byId > 0)
            (a, b) = (b, a);

        A = a;
        B = b;
        // Tolerance is part of equality, so the same pair checked at two tolerances occupies two
        // cache entries.
        Tolerance = tolerance;
    }
}

// A settled checker outcome. Carries no per-subobject data; the cache holds the pair-level
// summary only.
internal readonly record struct CachedVerdict(
    string Status,
    string PairType,
    string? ContactType,
    string? UnsupportedReason);

// Working set of pair checks, keyed by ordered geometry tokens + tolerance.
//
// No-store policy: a stored verdict must never downgrade a cleaner one. Only the
// settled states clear/intersects/unsupported may be cached; every other status is refused
// by the cache rather than trusting callers not to pass it. The ordering invariant
// (A.Id.CompareTo(B.Id) <= 0) is enforced by the PairKey constructor; this cache only stores
// normalized keys.
internal static class CollisionVerdictCache
{
    /// <summary>
    /// Upper bound on stored pairs; inserting a new key at this count evicts the least recently
    /// used entry first.
    /// </summary>
    internal const int VerdictCacheCapacity = 4096;

    // The only statuses a cache may store. Everything else is terminal and explicitly not
    // knowledge about the pair.
    private static readonly HashSet<string> SettledStatuses = new(StringComparer.Ordinal)
    {
        "clear",
        "intersects",
        "unsupported",
    };

    // Dictionary + LinkedList keep the LRU O(1); a simple lock guards both.
    private static readonly object _lock = new();
    private static readonly LinkedList<(PairKey Key, CachedVerdict Verdict)> _lruList = new();
    private static readonly Dictionary<PairKey, LinkedListNode<(PairKey Key, CachedVerdict Verdict)>> _map = new();

    // Query. A hit moves the entry to the head of the LRU order so recently-used verdicts
    // survive eviction pressure. A miss means the caller MUST run the full checker — never a
    // default-clear shortcut.
    internal static bool TryGet(PairKey key, out CachedVerdict verdict)
    {
        lock (_lock)
        {
            if (_map.TryGetValue(key, out var node))
            {
                // Moving the existing node avoids allocation and keeps the map's node reference
                // valid.
                _lruList.Remove(node);
                _lruList.AddFirst(node);
                verdict = node.Value.Verdict;
                return true;
            }

            verdict = default;
            return false;
        }
    }

    // Insert or overwrite a verdict for a pair. Only settled checker outcomes (clear/intersects/
    // unsupported) may be stored; any other status is rejected here so it can never be returned
    // later as if it described the pair.
    internal static void Store(PairKey key, CachedVerdict verdict)
    {
        // The status check runs before the lock, so a refused verdict never touches or reorders
        // the cache. Matching is ordinal, so "Clear" or "clear " is refused.
        if (!SettledStatuses.Contains(verdict.Status))
            throw new System.ArgumentException(
                $"{nameof(CollisionVerdictCache)}.Store: status '{verdict.Status}' is not a settled verdict — only clear/intersects/unsupported may be cached (D-0541 no-store policy)");

        lock (_lock)
        {
            // Overwriting reuses the node and moves it to the head; the count does not change, so
            // no eviction is needed.
            if (_map.TryGetValue(key, out var existing))
            {
                _lruList.Remove(existing);
                existing.Value = (key, verdict);
                _lruList.AddFirst(existing);
                return;
            }

            // Evicts from the tail, the least recently used end. The null check ends the loop on
            // an empty list even if the capacity were zero or negative.
            while (_map.Count >= VerdictCacheCapacity && _lruList.Last != null)
            {
                var last = _lruList.Last;
                _map.Remove(last.Value.Key);
                _lruList.RemoveLast();
            }

            var node = new LinkedListNode<(PairKey, CachedVerdict)>((key, verdict));
            _lruList.AddFirst(node);
            // The map and the list are updated together under the lock; each key has exactly one
            // node in each.
            _map[key] = node;
        }
    }

    internal static void Clear()
    {
        lock (_lock)
        {
            _lruList.Clear();
            _map.Clear();
        }
    }
}
