using System;
using System.Collections.Generic;
using DalnoRel.Server.Models;

namespace DalnoRel.Server;

/// <summary>Rhino-free object and layer counts of a document.</summary>
public readonly record struct DocumentFingerprint(int ObjectCount, int LayerCount);

/// <summary>
/// Terminal-status-to-rollback mapping, expressed without Rhino so the matrix is unit-testable.
/// </summary>
public static class BatchRollbackPolicy
{
    /// <summary>Only the op-failure and finalize-failure terminals may roll back their open undo
    /// record.</summary>
    public static bool CanRollBack(BatchTerminalStatus terminal) => terminal
        is BatchTerminalStatus.OpFailure
        or BatchTerminalStatus.FinalizeFailure;

    /// <summary>How the open undo record closed, for the terminal error's rollback_status.</summary>
    public static BatchRollbackStatus Classify(
        BatchTerminalStatus terminal,
        bool hasUndoRecord,
        bool documentTouched,
        bool keptOutOfRecordAssets) => terminal switch
    {
        BatchTerminalStatus.OpFailure or BatchTerminalStatus.FinalizeFailure
            when !documentTouched && !keptOutOfRecordAssets =>
            // Nothing was recorded and nothing was kept, so no rollback is needed.
            BatchRollbackStatus.NotNeeded,
        BatchTerminalStatus.OpFailure or BatchTerminalStatus.FinalizeFailure
            when !hasUndoRecord => BatchRollbackStatus.Failed,
        BatchTerminalStatus.OpFailure or BatchTerminalStatus.FinalizeFailure =>
            keptOutOfRecordAssets
                ? BatchRollbackStatus.RolledBackAssetsKept
                : BatchRollbackStatus.RolledBack,
        BatchTerminalStatus.BatchTimeout => BatchRollbackStatus.Persisted,
        BatchTerminalStatus.OpTimeout or BatchTerminalStatus.UnexpectedException => BatchRollbackStatus.Failed,
        // A successful batch returns its rollback status in the result envelope, never
        // through this error classifier.
        BatchTerminalStatus.Success =>
            throw new ArgumentOutOfRangeException(nameof(terminal), terminal, "A successful batch reports no rollback status"),
        _ => throw new ArgumentOutOfRangeException(nameof(terminal), terminal, null)
    };

    /// <summary>
    /// Document touch for rollback classification: a fingerprint change OR any op result that
    /// touched the document (OpResult.TouchedDocument). The fingerprint alone misses a same-count
    /// replacement (delete+add).
    /// </summary>
    public static bool DocumentTouched(
        IReadOnlyList<OpResult> results, DocumentFingerprint before, DocumentFingerprint after) =>
        before != after || AnyResultTouchedDocument(results);

    /// <summary>Whether one op result shows the document changed: an explicit
    /// <see cref="OpResult.TouchedDocument"/> flag or any created/modified/consumed ID
    /// (Rhino-free, unit-testable).</summary>
    public static bool ResultTouchedDocument(OpResult result) =>
        result.TouchedDocument || HasEntries(result.CreatedIds) || HasEntries(result.ModifiedIds) ||
        HasEntries(result.ConsumedIds);

    /// <summary>
    /// Returns at the first result that touched the document. An empty list gives false.
    /// </summary>
    internal static bool AnyResultTouchedDocument(
        System.Collections.Generic.IReadOnlyList<OpResult> results)
    {
        foreach (OpResult result in results)
        {
            if (ResultTouchedDocument(result))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A null list and an empty list both count as no entries.
    /// </summary>
    private static bool HasEntries(System.Collections.Generic.List<String>? ids) =>
        ids is { Count: > 0 };

    /// <summary>The rollback status wire string.</summary>
    public static string ToWire(BatchRollbackStatus status) => status switch
    {
        BatchRollbackStatus.RolledBack => "rolled_back",
        BatchRollbackStatus.RolledBackAssetsKept => "rolled_back_assets_kept",
        BatchRollbackStatus.NotNeeded => "not_needed",
        BatchRollbackStatus.Persisted => "persisted",
        BatchRollbackStatus.Failed => "failed",
        _ => throw new ArgumentOutOfRangeException(nameof(status), status, null)
    };
}
