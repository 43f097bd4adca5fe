/*
 * Records finalize timing on a batch response. A deadline stop marks the summaries as partial and
 * logs FINALIZE_PARTIAL. A run over two seconds adds a FINALIZE_SLOW warning to both the response
 * and the log, and one run can trigger both checks.
 */
using DalnoRel.Server.Models;

namespace DalnoRel.Server.Ops;

internal static class FinalizeReport
{
    internal const long SlowThresholdMs = 2000;

    internal static void Apply(
        BatchResponse response,
        long elapsedMs,
        string path,
        FinalizeProgress progress,
        Action<PluginLogEvent> warn)
    {
        response.FinalizeTiming = new FinalizeTiming { ElapsedMs = elapsedMs, Path = path };

        if (progress.DeadlinePassed)
        {
            response.SummariesPartial = true;
            warn(new PluginLogEvent("FINALIZE_PARTIAL", new Dictionary<string, object>
            {
                ["batch_id"] = response.BatchId ?? "",
                ["elapsed_ms"] = elapsedMs,
                ["summarized_count"] = progress.SummarizedCount,
                ["total_count"] = progress.TotalCount,
                ["path_type"] = path,
            }));
        }

        // The comparison is strict, so a run of exactly 2000 ms is not reported as slow.
        if (elapsedMs > SlowThresholdMs)
        {
            // The warnings list is created only when it is missing, and any entries already in it
            // are kept.
            response.Warnings ??= new List<string>();
            response.Warnings.Add($"FINALIZE_SLOW: batch finalize took {elapsedMs} ms");
            warn(new PluginLogEvent("FINALIZE_SLOW", new Dictionary<string, object>
            {
                ["batch_id"] = response.BatchId ?? "",
                ["elapsed_ms"] = elapsedMs,
            }));
        }
    }
}
