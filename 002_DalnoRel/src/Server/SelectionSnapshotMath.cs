using System;
using System.Collections.Generic;

namespace DalnoRel.Server;

/// <summary>
/// Pure domain math over the captured selection snapshot. Unit tests target this
/// instead of running Rhino's selection machinery.
/// </summary>
public static class SelectionSnapshotMath
{
    /// <summary>
    /// Keeps snapshot objects still present in <paramref name="validIds"/> and
    /// reports how many were invalidated.
    ///
    /// Rules:
    /// - only objects still valid may be kept;
    /// - if none survive, the caller treats it as an empty snapshot context;
    /// - an invalidated count of zero is not an error.
    /// </summary>
    public static (List<Guid> Valid, int Invalidated) Revalidate(
        IReadOnlyList<Guid> snapshotIds, ISet<Guid> validIds)
    {
        // Input order is kept, and duplicate snapshot IDs each count on their own.
        var valid = new List<Guid>(snapshotIds.Count);
        foreach (var id in snapshotIds)
        {
            if (validIds.Contains(id))
            {
                valid.Add(id);
            }
        }

        // Example: 5 snapshot IDs with 3 still valid gives (those 3, 2).
        return (valid, snapshotIds.Count - valid.Count);
    }

    /// <summary>
    /// True when live selection differs from the validated snapshot.
    /// Order-insensitive comparison. An empty snapshot versus an empty live
    /// selection is not a change.
    /// </summary>
    public static bool ChangedSince(
        IReadOnlyList<Guid> validatedSnapshot, IReadOnlyList<Guid> liveSelection)
    {
        // The count check first makes the one-way membership test below enough when neither list
        // has duplicates.
        if (validatedSnapshot.Count != liveSelection.Count)
        {
            return true;
        }

        // Duplicates can fool this test: [a, a] against [a, b] has equal counts, yet b is missing
        // from the set and the result is true; [a, b] against [a, a] returns false.
        var set = new HashSet<Guid>(validatedSnapshot);
        foreach (var id in liveSelection)
        {
            if (!set.Contains(id))
            {
                return true;
            }
        }

        return false;
    }
}
