using System;
using System.Collections.Generic;
using System.Linq;

namespace DalnoRel.Server;

/// <summary>
/// Fans the batch-terminal callback out to subscribers. Every raise marshals to the UI thread
/// (Post, never Send), so subscribers never run on the pipe reader thread.
/// </summary>
internal sealed class BatchTerminatedNotifier
{
    /// <summary>
    /// Subscribers are invoked through this dispatcher's Post, so they always run on the UI
    /// thread's queue and not on the caller's thread.
    /// </summary>
    private readonly IUiDispatcher _uiDispatcher;
    private readonly System.Action<PluginLogEvent> _warn;
    private Action<BatchTerminalStatus>? _terminated;

    internal BatchTerminatedNotifier(IUiDispatcher uiDispatcher, System.Action<PluginLogEvent> warn)
    {
        _uiDispatcher = uiDispatcher;
        _warn = warn;
    }

    internal event Action<BatchTerminalStatus>? Terminated
    {
        add => _terminated += value;
        remove => _terminated -= value;
    }

    internal void Raise(BatchTerminalStatus status)
    {
        // The handler is read inside the posted callback, so subscribers added or removed before
        // the post runs are the ones invoked.
        void InvokeSubscribers()
        {
            // The field is copied to a local once, so an unsubscribe racing with the loop cannot
            // null the delegate mid-iteration.
            Action<BatchTerminalStatus>? handler = _terminated;
            if (handler == null)
            {
                return;
            }

            // Each delegate in the invocation list is called separately. A plain multicast call
            // would stop at the first throwing subscriber.
            foreach (Action<BatchTerminalStatus> subscriber
                     in handler.GetInvocationList().Cast<Action<BatchTerminalStatus>>())
            {
                // One faulting subscriber must not skip the rest.
                InvokeIsolated(subscriber, status);
            }
        }

        // Ordering contract: Post, never Send.
        _uiDispatcher.Post(InvokeSubscribers);
    }

    /// <summary>
    /// The exception type and terminal status are logged, and nothing is rethrown onto the UI
    /// thread.
    /// </summary>
    private void InvokeIsolated(Action<BatchTerminalStatus> handler, BatchTerminalStatus status)
    {
        try
        {
            handler(status);
        }
        catch (Exception ex)
        {
            _warn(new PluginLogEvent(
                "BATCH_TERMINATED_HANDLER_FAILED",
                new Dictionary<string, object?>
                {
                    ["error_type"] = ex.GetType().Name,
                    ["terminal_status"] = status.ToString()
                }));
        }
    }
}
