using System;
using System.Threading.Tasks;

namespace DalnoRel.Server;

/// <summary>
/// Turns a send's return value into something that can be observed, so a missed
/// send is distinguishable from a successful one.
///
/// Invoked as a continuation, never by awaiting.
/// </summary>
internal static class SendOutcome
{
    internal static Task OnNotDelivered(Task<bool> send, Action onNotDelivered)
    {
        // ExecuteSynchronously lets the callback run on whichever thread completes the send; the
        // default scheduler stops it from joining the caller's synchronization context.
        return send.ContinueWith(
            t => { if (!Delivered(t)) onNotDelivered(); },
            System.Threading.CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Observes <see cref="Task.Exception"/> as a side effect, so a send
    /// that faulted cannot surface as an unobserved task exception.
    /// </summary>
    private static bool Delivered(Task<bool> send)
    {
        // A cancelled or faulted send counts as not delivered, the same as a send that returned
        // false.
        if (send.Status == TaskStatus.RanToCompletion)
        {
            return send.Result;
        }

        // For a cancelled task this is null; reading it only matters for a faulted one.
        _ = send.Exception;
        return false;
    }
}
