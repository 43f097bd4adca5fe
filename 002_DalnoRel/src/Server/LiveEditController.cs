using System;
using System.Collections.Generic;
using DalnoRel.Server.Models;
using DalnoRel.Server.Ops;

namespace DalnoRel.Server
{
    /// <summary>
    /// Per-op or per-batch context. Accumulates per-op results, the union of affected object
    /// ids (for cheap local-vs-global classification), and any footer events the batch wants
    /// emitted (e.g., <c>layer_group_created</c>). Lives only for the duration of one batch.
    /// </summary>
    public class BatchContext
    {
        public List<OpResult> Results { get; } = new();
        /// <summary>
        /// Id lookups ignore case, so "ABC" and "abc" count as one object and adding both leaves a
        /// single entry.
        /// </summary>
        public HashSet<string> OrientationChangedIds { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> AttributesOnlyIds { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds indices in creation order and does not drop repeats; a batch creating groups 4 and
        /// 7 lists [4, 7].
        /// </summary>
        public List<int> CreatedGroupIndices { get; } = new();
        /// <summary>True when a failed op mutated before throwing (multi-op batch only); drives disclosure in the summary.</summary>
        public bool FailedOpTouchedDocument { get; private set; }
        /// <summary>
        /// One-way switch: nothing resets it, so one touching failure stays disclosed for the rest
        /// of the batch.
        /// </summary>
        public void MarkFailedOpTouchedDocument() => FailedOpTouchedDocument = true;

        public string RunId { get; }
        /// <summary>Stable across host retries of the same bridge <c>apply_edits</c> request.</summary>
        public string BatchId { get; }
        public RefStore BatchRefs { get; }
        public BatchDefaults? Defaults { get; }
        public string? UiParentToolCallId { get; }
        public IReadOnlyList<string> OpNames { get; }

        public BatchContext(string runId, string batchId, RefStore batchRefs, BatchDefaults? defaults = null,
                            string? uiParentToolCallId = null, IReadOnlyList<string>? opNames = null)
        {
            RunId = runId;
            BatchId = batchId;
            BatchRefs = batchRefs;
            Defaults = defaults;
            UiParentToolCallId = uiParentToolCallId;
            // A null list becomes an empty array, so readers can enumerate OpNames without a null
            // check.
            OpNames = opNames ?? Array.Empty<string>();
        }
    }

    /// <summary>Per-op outcome: success carries the resolved <see cref="OpResult"/>; failure carries a populated <see cref="ErrorInfo"/>.</summary>
    public class SingleOpOutcome
    {
        public bool Ok { get; init; }
        public OpResult? Result { get; init; }
        public ErrorInfo? Error { get; init; }
    }

    /// <summary>
    /// Mutable carrier filled on the UI thread during the post-change phase and read deadline-bounded by Finalize().
    /// Field writes happen-before Finalize's await via the dispatcher's TaskCompletionSource,
    /// so cross-thread visibility is guaranteed by the synchronization the dispatcher provides.
    /// </summary>
    internal sealed class OnThreadFinalizeState
    {
        public long RedrawMs { get; init; }
        public bool HasMutations { get; init; }
        /// <summary>
        /// Required, so every initializer must supply the decimal count used when formatting
        /// lengths in the summaries.
        /// </summary>
        public required int LengthDecimals { get; init; }
        public Dictionary<string, object?>? SceneSummary { get; init; }
        public long SceneSummaryMs { get; init; }
        /// <summary>
        /// Settable after construction, unlike the init-only timings, so it can be written once the
        /// object summaries are built.
        /// </summary>
        public long ObjectSummariesMs { get; set; }
        public List<Dictionary<string, object?>> ObjectSummaries { get; } = new();
        public FinalizeProgress? Progress { get; set; }
        // Ids of the objects that survived the change; empty unless supplied.
        public IReadOnlyList<string> SurvivingIds { get; init; } = Array.Empty<string>();
        public FinalizeDeadline? Deadline { get; init; } = null;
    }

    /// <summary>
    /// Each figure is a whole-millisecond duration for one finalize phase, carried by value as an
    /// immutable record.
    /// </summary>
    internal readonly record struct FinalizePhaseTimes(
        long UiThreadMs,
        long RedrawMs,
        long SnapshotMs,
        long SceneSummaryMs,
        long ObjectSummariesMs,
        long ComputeMs);
}
