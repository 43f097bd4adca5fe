using System.Collections.Generic;
using System.Threading;

namespace DalnoRel.Server.Ops;

/// <summary>
/// The canonical identity of one pair: each side's id and collision kind.
/// </summary>
internal readonly record struct DeferredPairKey(string IdA, CollisionKind KindA, string IdB, CollisionKind KindB);

/// <summary><see cref="CollisionResultSlots.Salvage"/>'s answer: the published rows plus the true completion count.</summary>
/// <remarks>
/// <c>CompletedCount</c> counts only rows whose status is not a timeout; a slot still unfilled
/// salvages to a <c>status=timeout</c> row and is <i>not</i> counted as a completed pair.
/// </remarks>
internal readonly record struct SalvagedRows(List<Dictionary<string, object?>> Rows, int CompletedCount);

/// <summary>
/// The pair-row table of one multi-pair run: one index-stable slot per pair of the deterministic
/// pair list, written <i>only</i> by <see cref="Publish"/> and read <i>only</i> by
/// <see cref="Salvage"/> once every writer has stopped.
/// </summary>
internal sealed class CollisionResultSlots
{
    // null = no row yet; the volatile write/read pair provides the cross-thread visibility.
    private readonly Dictionary<string, object?>?[] _rows;

    /// <summary>
    /// Slots start null; any slot never published reads as unfinished at salvage time.
    /// </summary>
    internal CollisionResultSlots(int pairCount) => _rows = new Dictionary<string, object?>?[pairCount];

    internal int Count => _rows.Length;

    /// <summary>
    /// Each index has a single writer; a later publish to the same index replaces the earlier row.
    /// </summary>
    internal void Publish(int index, Dictionary<string, object?> row) =>
        Volatile.Write(ref _rows[index], row);

    /// <summary>
    /// The rows in deterministic pair order, salvaging an unpublished slot to the timeout row;
    /// <c>CompletedCount</c> counts the rows that are not timeouts. Precondition: every writer
    /// has stopped.
    /// </summary>
    internal SalvagedRows Salvage(IReadOnlyList<DeferredPairKey> pairs)
    {
        // Pairs must line up one-to-one with slots, since slot i is salvaged using pairs[i].
        if (pairs.Count != _rows.Length)
        {
            throw new System.ArgumentException(
                $"Salvage got {pairs.Count} pairs for {_rows.Length} slots.", nameof(pairs));
        }

        var rows = new List<Dictionary<string, object?>>(_rows.Length);
        var completed = 0;
        for (var i = 0; i < _rows.Length; i++)
        {
            // An unpublished slot becomes a timeout row, so every pair gets exactly one row. A row
            // published with status timeout is also excluded from the completed count, so with 5
            // slots, 3 filled and one of those a timeout, CompletedCount is 2.
            var row = Volatile.Read(ref _rows[i]) ?? TimeoutRow(pairs[i]);
            if (CollisionShaping.RowStatus(row) != "timeout") completed++;
            rows.Add(row);
        }

        return new SalvagedRows(rows, completed);
    }

    internal static Dictionary<string, object?> TimeoutRow(DeferredPairKey pair) =>
        CollisionShaping.CanonicalPairRow("timeout", pair.IdA, pair.KindA, pair.IdB, pair.KindB);
}
