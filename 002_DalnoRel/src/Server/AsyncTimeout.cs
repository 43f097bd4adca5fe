using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace DalnoRel.Server;

/// <summary>
/// Bounded waiting for a Task that cannot be cancelled: callers wait with a timeout and then abandon
/// the Task rather than cancel it.
/// </summary>
internal static class AsyncTimeout
{
    /// <summary>
    /// Waits up to <paramref name="timeout"/> for the task, then returns false WITHOUT cancelling it.
    /// A faulted task past the deadline is unobserved from then on — ObserveLateFault observes it
    /// for diagnostics.
    /// </summary>
    internal static async Task<bool> WithBoundedTimeout(Task task, TimeSpan timeout, Action<Exception> onLateFault)
    {
        // A task that is already complete skips creating a timer.
        var completed = task.IsCompleted
            || await CompletesWithin(task, timeout).ConfigureAwait(false);
        if (!completed)
        {
            ObserveLateFault(task, onLateFault);
            return false;
        }
        // Rethrows the fault or cancellation of a task that completed in time.
        await task.ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// The result-bearing shape. A result that lands after the deadline is discarded.
    /// </summary>
    internal static async Task<(bool completed, T result)> WithBoundedTimeout<T>(
        Task<T> task,
        TimeSpan timeout,
        Action<Exception> onLateFault)
    {
        // The cast selects the non-generic overload; this is not recursion.
        if (!await WithBoundedTimeout((Task)task, timeout, onLateFault).ConfigureAwait(false))
            return (false, default!);
        // The task has completed by now, so this await only reads the result or rethrows.
        return (true, await task.ConfigureAwait(false));
    }

    /// <summary>
    /// Reports when an abandoned task eventually ends — success or fault — with the milliseconds
    /// elapsed since the caller abandoned it.
    /// </summary>
    internal static void ObserveLateEnd(Task task, Action<long, bool> onEnded)
    {
        // Timing starts at this call, so the caller should call it at the moment of abandoning the
        // task.
        var sinceAbandon = Stopwatch.StartNew();
        task.ContinueWith(
                ended =>
                {
                    // Observe the exception so the abandoned task's fault never goes unobserved.
                    _ = ended.Exception;
                    onEnded(sinceAbandon.ElapsedMilliseconds, ended.IsFaulted);
                },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default)
            .ContinueWith(
                continuation => continuation.Exception,
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled
                    | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
    }

    private static async Task<bool> CompletesWithin(Task task, TimeSpan timeout)
    {
        using var delayCts = new CancellationTokenSource();
        // WhenAny returns the winning task without throwing, even when the bounded task faulted.
        var winner = await Task.WhenAny(task, Task.Delay(timeout, delayCts.Token)).ConfigureAwait(false);
        // The bounded task won: cancel the now-pointless delay timer.
        if (!ReferenceEquals(winner, task))
            return false;
        delayCts.Cancel();
        return true;
    }

    private static void ObserveLateFault(Task task, Action<Exception> onLateFault) => task.ContinueWith(
        static (t, state) =>
        {
            // OnlyOnFaulted guarantees Exception is non-null. The static lambda takes the callback
            // as state instead of capturing it.
            var aggregate = t.Exception!;
            ((Action<Exception>)state!)(aggregate.InnerException ?? aggregate);
        },
        onLateFault,
        CancellationToken.None,
        TaskContinuationOptions.OnlyOnFaulted,
        TaskScheduler.Default);
}
