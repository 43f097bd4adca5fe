using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DalnoRel.Server.Models;

namespace DalnoRel.Server;

/// <summary>
/// The end-of-batch steps of a graceful batch. Disposing the cycle snapshot and invoking
/// <c>OnBatchTerminated</c> both run arbitrary code. A disposal failure is logged, never
/// rethrown, so it cannot mask the batch's terminal status.
/// </summary>
internal static class BatchExecutorBatchEnd
{
    /// <summary>
    /// Computes the batch terminal status, then disposes the owned cycle snapshot on every path.
    /// A dispose failure is logged and swallowed: the compute's value must not unwind into the
    /// graceful-termination catch, which would otherwise mask the statuses.
    /// </summary>
    internal static T ComputeThenDispose<T>(
        System.Func<T> compute,
        System.IDisposable owned,
        System.Action<PluginLogEvent> warn)
    {
        // The finally block runs DisposeLogged whether compute returns or throws, so the snapshot
        // is released on every path. A throw from compute still propagates to the caller after
        // disposal.
        try
        {
            return compute();
        }
        finally
        {
            DisposeLogged(owned, warn);
        }
    }

    private static void DisposeLogged(System.IDisposable owned, System.Action<PluginLogEvent> warn)
    {
        try
        {
            // A throw here is caught below, so a dispose failure never replaces compute's return
            // value or exception.
            owned.Dispose();
        }
        catch (System.Exception ex)
        {
            warn(new PluginLogEvent(
                "FINALIZE_SNAPSHOT_DISPOSE_FAILED",
                new Dictionary<string, object?> { ["error_type"] = ex.GetType().Name }));
        }
    }

    /// <summary>
    /// Checks the agent callback scope at batch end, then raises the batch-terminal callback.
    /// </summary>
    internal static void CheckScopeThenRaise(
        IAgentCallbackScope scope,
        string batchId,
        BatchTerminalStatus terminalStatus,
        System.Action<PluginLogEvent> warn,
        BatchTerminatedNotifier notifier)
    {
        // The scope check runs before the raise, so any warning it logs comes ahead of the
        // subscriber callbacks being posted.
        AgentScopeBatchEnd.Check(scope, batchId, terminalStatus, warn);
        notifier.Raise(terminalStatus);
    }

    /// <summary>
    /// Runs <see cref="CheckScopeThenRaise"/> only once <paramref name="drained"/> has completed,
    /// synchronously on the completing thread.
    /// </summary>
    internal static Task CheckScopeThenRaiseAfter(
        Task drained,
        IAgentCallbackScope scope,
        string batchId,
        BatchTerminalStatus terminalStatus,
        System.Action<PluginLogEvent> warn,
        BatchTerminatedNotifier notifier)
    {
        // CancellationToken.None means the continuation cannot be cancelled away. It runs whether
        // drained completed, faulted or was cancelled, because no OnlyOnRanToCompletion option is
        // passed. TaskScheduler.Default keeps it off any ambient UI scheduler.
        return drained.ContinueWith(
            _ => CheckScopeThenRaise(scope, batchId, terminalStatus, warn, notifier),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Waits for both the previous batch-end task and any abandoned UI work. The stored batch-end
    /// task is swapped for a completed task, so a second caller does not wait on the same prior
    /// batch end again.
    /// </summary>
    internal static Task WhenIdle(
        ref Task batchEnd, AbandonedUiWork abandonedUiWork, System.Action<PluginLogEvent> info)
    {
        int pendingCount = abandonedUiWork.PendingCount;
        if (pendingCount > 0)
        {
            info(new PluginLogEvent(
                "ADMISSION_HELD_FOR_ABANDONED_WORK",
                new Dictionary<string, object?> { ["pending_count"] = pendingCount }));
        }

        // The exchange is atomic, so two concurrent callers cannot both take the same prior task.
        // One gets the prior task and the other gets Task.CompletedTask.
        Task priorBatchEnd = Interlocked.Exchange(ref batchEnd, Task.CompletedTask);
        return Task.WhenAll(priorBatchEnd, abandonedUiWork.WhenDrained());
    }
}
