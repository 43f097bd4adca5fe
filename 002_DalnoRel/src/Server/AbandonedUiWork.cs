using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace DalnoRel.Server;

/// <summary>Releases an admission token only when every abandoned UI-command continuation has concluded.</summary>
internal sealed class AbandonedUiWork
{
    // Identifies the continuations this pool tracks, reported as work_type when one finishes.
    internal const string MutationOp = "mutation_op";
    internal const string QueryOp = "query_op";
    internal const string UndoClose = "undo_close";

    // Well above any legitimate UI continuation, which takes seconds.
    internal static readonly TimeSpan StuckDrainRelease = TimeSpan.FromMinutes(10);

    // Log fields for a finished continuation. op_index is added only when it is known.
    private static Dictionary<string, object> BuildFields(Task ended, FinishedWork work)
    {
        var fields = new Dictionary<string, object>
        {
            ["work_type"] = work.WorkType,
            ["batch_id"] = work.BatchId ?? "",
            ["elapsed_ms"] = work.Clock.ElapsedMilliseconds,
            ["is_faulted"] = ended.IsFaulted
        };
        if (work.OpIndex is int opIndex)
            fields["op_index"] = opIndex;
        return fields;
    }

    /// <summary>
    /// Captured when Track is called, so elapsed_ms covers the whole wait for that continuation
    /// rather than only the logging step.
    /// </summary>
    private sealed record FinishedWork(string WorkType, int? OpIndex, string? BatchId, Stopwatch Clock);

    // One drain's mutable state, owned together so a timed-out timer can only release the drain it
    // belongs to — never one that began afterwards.
    private sealed class Drain
    {
        internal Drain(CancellationTokenSource releaseTimer) => ReleaseTimer = releaseTimer;

        internal Stopwatch Clock { get; } = Stopwatch.StartNew();
        internal TaskCompletionSource<bool> Ended { get; }
            = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal CancellationTokenSource ReleaseTimer { get; }
        internal int PendingCount { get; set; }

        // Called exactly once per drain, after it has been detached under the gate. Marks the drain
        // concluded, then stops its release timer.
        internal void End()
        {
            // Ended completes before the timer is stopped. Because Ended runs continuations
            // asynchronously, a WhenDrained awaiter never resumes inline inside End.
            Ended.TrySetResult(true);
            ReleaseTimer.Cancel();
            ReleaseTimer.Dispose();
        }
    }

    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Action<PluginLogEvent> _error;
    private readonly Action<PluginLogEvent> _warn;
    private readonly object _gate = new();
    private Drain? _drain;

    internal AbandonedUiWork(
        Action<PluginLogEvent> warn,
        Action<PluginLogEvent> error,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _warn = warn;
        _error = error;
        _delay = delay ?? ((wait, token) => Task.Delay(wait, token));
    }

    internal int PendingCount
    {
        get
        {
            lock (_gate)
                return _drain?.PendingCount ?? 0;
        }
    }

    /// <summary>
    /// Keeps the pool alive until <paramref name="work"/> concludes. The call that opens a drain also
    /// starts its release timer, which frees the drain after <see cref="StuckDrainRelease"/> even if
    /// some tracked work never concludes.
    /// </summary>
    /// <param name="work">The continuation to wait for.</param>
    /// <param name="workType">Which continuation this is, for the finished event.</param>
    /// <param name="opIndex">The op the continuation ran, for correlation, if known.</param>
    /// <param name="batchId">The batch the work belongs to, if any.</param>
    internal void Track(Task work, string workType, int? opIndex, string? batchId)
    {
        var clock = Stopwatch.StartNew();
        var opening = false;
        Drain drain;
        lock (_gate)
        {
            if (_drain == null)
            {
                opening = true;
                // A fresh Drain per opening. Continuations and timers from an earlier drain hold
                // the old instance, and the reference checks in MarkEnded and Release ignore them.
                _drain = new Drain(new CancellationTokenSource());
            }
            _drain.PendingCount++;
            drain = _drain;
        }
        // Started outside the gate, so neither the delay function nor an inline continuation ever
        // runs while the gate is held.
        if (opening)
            StartReleaseTimer(drain);
        // If work has already completed, Finish can run inline on this thread before Track
        // returns.
        ObserveFault(work.ContinueWith(
            _ => Finish(work, drain, new FinishedWork(workType, opIndex, batchId, clock)),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default));
    }

    internal Task WhenDrained()
    {
        lock (_gate)
            return _drain?.Ended.Task ?? Task.CompletedTask;
    }

    // Releases the drain when the timer expires; a cancelled timer releases nothing.
    private void StartReleaseTimer(Drain drain) => ObserveFault(_delay(StuckDrainRelease, drain.ReleaseTimer.Token)
        .ContinueWith(
            fired =>
            {
                // A delay cancelled by End completes as cancelled, so a drain that ended normally
                // is never also released here.
                if (fired.IsCompletedSuccessfully)
                    Release(drain);
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default));

    // Observes a continuation's fault so it never goes unobserved.
    private static void ObserveFault(Task continuation) => continuation.ContinueWith(
        task => task.Exception,
        CancellationToken.None,
        TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled
            | TaskContinuationOptions.ExecuteSynchronously,
        TaskScheduler.Default);

    private void Finish(Task ended, Drain drain, FinishedWork work)
    {
        try
        {
            _warn(new PluginLogEvent("ABANDONED_UI_WORK_FINISHED", BuildFields(ended, work)));
        }
        finally
        {
            // In finally so a throwing logger still lets the pending count go down and the drain
            // end.
            MarkEnded(drain);
        }
    }

    private void MarkEnded(Drain drain)
    {
        lock (_gate)
        {
            // The drain was already released by its timer or replaced, so a late finish leaves the
            // current drain's count alone.
            if (!ReferenceEquals(_drain, drain))
                return;
            drain.PendingCount--;
            if (drain.PendingCount > 0)
                return;
            // Detached under the gate but ended outside it, so End's cancel callbacks never run
            // while the gate is held.
            _drain = null;
        }
        drain.End();
    }

    private void Release(Drain drain)
    {
        int pending;
        lock (_gate)
        {
            // If every tracked task finished first, the drain is already detached and a late timer
            // does nothing.
            if (!ReferenceEquals(_drain, drain))
                return;
            pending = drain.PendingCount;
            // Work still pending after this hits the reference check in MarkEnded and is ignored.
            _drain = null;
        }
        try
        {
            // Reported at error severity; the fields carry no payloads.
            _error(new PluginLogEvent(
                "ADMISSION_RELEASED_AFTER_STUCK_DRAIN",
                new Dictionary<string, object>
                {
                    ["pending_count"] = pending,
                    ["drain_ms"] = drain.Clock.ElapsedMilliseconds
                }));
        }
        finally
        {
            drain.End();
        }
    }
}
