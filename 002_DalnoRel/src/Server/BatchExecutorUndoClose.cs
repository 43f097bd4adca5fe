using System.Collections.Generic;
using System.Threading.Tasks;
using DalnoRel.Server.Models;

namespace DalnoRel.Server;

/// <summary>
/// Closing the undo record runs arbitrary code, and a failure or timeout there must never change
/// the batch's terminal status or turn graceful termination into emergency termination.
/// </summary>
internal static class BatchExecutorUndoClose
{
    /// <summary>
    /// Closes the undo record behind a finite wait.
    ///
    /// When the timeout fires before the close finishes, the close is handed to
    /// <paramref name="onAbandoned"/> and UNDO_RECORD_CLOSE_TIMED_OUT recorded; late faults are
    /// logged rather than rethrown. Returns the
    /// close result if it completed; otherwise, and on error, Failed for a non-successful batch
    /// and null for a successful one.
    /// </summary>
    internal static async Task<BatchRollbackStatus?> CloseUndoRecordWithTimeout(
        Task<BatchRollbackStatus?> closeTask,
        System.TimeSpan timeout,
        BatchTerminalStatus terminalStatus,
        uint undoSerial,
        System.Action<PluginLogEvent> warn,
        System.Action<Task> onAbandoned)
    {
        // A close that faults or throws synchronously reaches the catch below and maps to the same
        // fallback as a timeout, so graceful termination is never escalated.
        try
        {
            (bool completed, BatchRollbackStatus? result) = await AsyncTimeout
                .WithBoundedTimeout(closeTask, timeout, ex => warn(new PluginLogEvent(
                    "UNDO_RECORD_CLOSE_LATE_FAULT",
                    new Dictionary<string, object?> { ["error_type"] = ex.GetType().Name, ["undo_serial_id"] = undoSerial })))
                .ConfigureAwait(false);
            // completed is true only when the close finished inside the timeout. Its result, which
            // may be null, is then returned unchanged.
            if (completed)
            {
                return result;
            }
            // Abandoned: late faults of the close are logged above.
            onAbandoned(closeTask);
            warn(new PluginLogEvent(
                "UNDO_RECORD_CLOSE_TIMED_OUT",
                new Dictionary<string, object?> { ["terminal_status"] = terminalStatus.ToString(), ["undo_serial_id"] = undoSerial }));
            // On a timeout, a batch that did not succeed reports Failed because its rollback
            // cannot be confirmed. A successful batch reports null, meaning no rollback status.
            return terminalStatus != BatchTerminalStatus.Success ? BatchRollbackStatus.Failed : null;
        }
        catch (System.Exception ex)
        {
            warn(new PluginLogEvent(
                "UNDO_RECORD_CLOSE_FAILED",
                new Dictionary<string, object?> { ["error_type"] = ex.GetType().Name }));
            // Same fallback as the timeout path: Failed for a non-successful batch, null for
            // Success.
            return terminalStatus != BatchTerminalStatus.Success ? BatchRollbackStatus.Failed : null;
        }
    }
}
