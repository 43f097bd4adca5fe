using System;
using System.Collections.Generic;
using System.Linq;

namespace DalnoRel.Server;

/// <summary>
/// A captured selection: the object IDs, when they were captured and the
/// document they belong to.
/// </summary>
public sealed record SelectionSnapshot(
    IReadOnlyList<Guid> ObjectIds,
    DateTimeOffset CapturedAt,
    string DocumentId);

/// <summary>
/// Thread-safe holder of the current selection snapshot.
/// </summary>
public static class SelectionSnapshotStore
{
    private static readonly object Gate = new();
    private static SelectionSnapshot? _current;

    // Selection events and readers may run on different threads, so every
    // access takes the lock.
    public static void Capture(IReadOnlyList<Guid> objectIds, string documentId)
    {
        lock (Gate)
        {
            // The IDs are copied into a new array, so later changes to the caller's list do not
            // alter the stored snapshot.
            _current = new SelectionSnapshot(
                objectIds.ToArray(), DateTimeOffset.UtcNow, documentId);
        }
    }

    public static void Clear()
    {
        lock (Gate)
        {
            _current = null;
        }
    }

    public static SelectionSnapshot? Current
    {
        get
        {
            lock (Gate)
            {
                // A snapshot record is immutable, so the reference returned here can be used
                // outside the lock.
                return _current;
            }
        }
    }
}
