/*
 * Per-batch state that BatchExecutor obtains from OpExecutor.BeginBatch and passes to every
 * ExecuteSingleOp, FinalizeBatch and MakeError call, plus the outcome shape that each single op
 * hands back.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using DalnoRel.Server.Ops;
using DalnoRel.Server.Models;

namespace DalnoRel.Server
{
    public class BatchContext
    {
        public string RunId { get; }
        public string BatchId { get; }
        public RefStore BatchRefs { get; }
        public List<OpResult> Results { get; } = new();
        /// <summary>
        /// Both id sets compare with OrdinalIgnoreCase, so ids that differ only in letter case
        /// count as one entry.
        /// </summary>
        public HashSet<string> OrientationChangedIds { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> AttributesOnlyIds { get; } = new(StringComparer.OrdinalIgnoreCase);

        public BatchContext(string runId, string batchId, RefStore batchRefs)
        {
            RunId = runId;
            BatchId = batchId;
            BatchRefs = batchRefs;
        }
    }

    public class SingleOpOutcome
    {
        public bool Ok { get; init; }
        public OpResult Result { get; init; }
        public ErrorInfo Error { get; init; }
    }
}
