using DalnoRel.Server.Models;

namespace DalnoRel.Server;

/// <summary>
/// Guid identity helpers for the JSON IPC bridge: parse id strings into Guids
/// and collect the ids a committed batch leaves behind.
/// </summary>
internal static class OpExecutorIds
{
    /// <summary>
    /// Parse one id string into a Guid and append it when valid. Malformed input
    /// adds nothing; callers that must reject it check the return value.
    /// </summary>
    internal static bool TryAddParsedGuid(ICollection<Guid> guids, string idStr)
    {
        // A malformed or null string fails TryParse and leaves the collection unchanged.
        if (!Guid.TryParse(idStr, out var parsed)) return false;
        guids.Add(parsed);
        return true;
    }

    /// <summary>
    /// Append every parseable Guid from a string collection, silently skipping
    /// anything that is not a Guid.
    /// </summary>
    internal static void AddParsedGuids(ICollection<Guid> guids, IEnumerable<string> idStrs)
    {
        // A null source is treated as empty instead of throwing.
        if (idStrs is null) return;
        foreach (var idStr in idStrs) TryAddParsedGuid(guids, idStr);
    }

    /// <summary>
    /// Collect the parseable Guids from a collection of id strings.
    /// </summary>
    internal static List<Guid> ParseGuids(IEnumerable<string>? idStrs)
    {
        var guids = new List<Guid>();
        AddParsedGuids(guids, idStrs ?? []);
        return guids;
    }

    /// <summary>
    /// Surviving ids across a committed batch: the modified and created ids of
    /// every op that can mutate (isReadOnlyOp names the reads to skip), minus
    /// any id an op in the same batch consumed, without duplicates.
    /// </summary>
    internal static List<string> CollectSurvivingIds(IReadOnlyList<OpResult> results, Func<string, bool> isReadOnlyOp)
    {
        // Consumed ids are gathered from every op, read-only ones included, so an id deleted by a
        // later op is dropped even if an earlier op created it.
        var consumed = CollectConsumedIds(results);
        var ordered = new LinkedList<string>();
        // Id matching ignores case here and in the consumed set, so "ABC" and "abc" count as one
        // id.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Walk backwards so that, for an id repeated across ops, the occurrence kept is its last
        // one; AddFirst then restores forward order. Example: op1 creates A, op2 modifies A and
        // creates B, which yields [A, B] with A placed by op2.
        for (int i = results.Count - 1; i >= 0; i--)
        {
            var r = results[i];
            if (isReadOnlyOp(r.Op)) continue;
            foreach (var id in Enumerable.Reverse(GatherOpIds(r)))
            {
                if (consumed.Contains(id)) continue;
                if (!seen.Add(id)) continue; // already collected
                ordered.AddFirst(id);
            }
        }
        return new List<string>(ordered);
    }

    /// <summary>
    /// Union of ConsumedIds over all results, case-insensitive; a null list contributes nothing.
    /// </summary>
    internal static HashSet<string> CollectConsumedIds(IReadOnlyList<OpResult> results)
    {
        var consumed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in results)
        {
            if (r.ConsumedIds is null) continue;
            foreach (var id in r.ConsumedIds) consumed.Add(id);
        }
        return consumed;
    }

    /// <summary>
    /// Modified ids come before created ids, which sets their relative order inside one op's
    /// output.
    /// </summary>
    private static List<string> GatherOpIds(OpResult r)
    {
        var ids = new List<string>();
        if (r.ModifiedIds is not null) ids.AddRange(r.ModifiedIds);
        if (r.CreatedIds is not null) ids.AddRange(r.CreatedIds);
        return ids;
    }

    // True when this per-op result did not apply and there is no evidence that it
    // touched the document.
    internal static bool IsFailedResultWithoutMutationEvidence(OpResult result)
        => !result.Ok && !BatchRollbackPolicy.ResultTouchedDocument(result);
}
