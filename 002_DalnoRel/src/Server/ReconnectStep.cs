using System;
using System.Collections.Generic;

namespace DalnoRel.Server
{
    /// <summary>
    /// What a backoff step does when the timer fires — the one place the manual reconnect, the
    /// automatic timer, and an in-flight drop's supersede all converge. Injectable and UI-free for
    /// the same reason as <see cref="PollStep"/>: the re-arm safeguards are asserted directly,
    /// without a real Stop/Start, Dispatcher pump, or countdown ticking in the loop.
    /// </summary>
    internal sealed class ReconnectStep
    {
        private readonly IUiDispatcher _ui;
        private readonly Func<bool> _invokeRequired;
        private readonly Func<bool> _shutdownBegan;
        private readonly Action<string> _stop;
        private readonly Action _start;
        private readonly Action<PluginLogEvent> _info;
        private readonly Action<PluginLogEvent> _error;

        // Written on the timer pump, read on the UI thread when the next retry arms — a plain
        // volatile bool is enough for one writer per cycle.
        private volatile bool _retryFailed;

        internal ReconnectStep(
            IUiDispatcher ui,
            Func<bool> invokeRequired,
            Func<bool> shutdownBegan,
            Action<string> stop,
            Action start,
            Action<PluginLogEvent> info,
            Action<PluginLogEvent> error)
        {
            _ui = ui;
            _invokeRequired = invokeRequired;
            _shutdownBegan = shutdownBegan;
            _stop = stop;
            _start = start;
            _info = info;
            _error = error;
        }

        internal void Run()
        {
            // The reopen runs on the calling thread before the post, so the posted Reconnect is
            // not dropped by a dispatcher still closed from the last failure.
            ReopenAfterFailedRetry();
            if (_invokeRequired())
                _ui.Post(Reconnect);
            else
                Reconnect();
        }

        /// <summary>
        /// A retry that threw may have left the dispatcher closed, so the next retry would
        /// silently no-op. Reopen it, unless shutdown has begun.
        /// </summary>
        private void ReopenAfterFailedRetry()
        {
            // Once shutdown has begun, the flag stays set and the dispatcher stays closed.
            if (!_retryFailed || _shutdownBegan())
                return;

            _retryFailed = false;
            // The flag is cleared before reopening, so one failure reopens the dispatcher at most
            // once.
            _ui.ShuttingDown = false;
        }

        /// <summary>
        /// Runs on the UI thread; <see cref="Run"/> posts it there when called off-thread.
        /// </summary>
        private void Reconnect()
        {
            // Checked again on the UI thread, since shutdown may have begun between Run and this
            // posted call.
            if (_shutdownBegan())
            {
                _info(new PluginLogEvent("RECONNECT_RETRY_SKIPPED"));
                return;
            }

            try
            {
                // Stop comes before Start so the old connection is torn down before a new one
                // opens; if Stop throws, Start is skipped.
                _stop("plugin_retry");
                _start();
            }
            catch (Exception error)
            {
                // Only the error type — never the message, which could embed a URL or a local
                // path.
                _retryFailed = true;
                _error(new PluginLogEvent(
                    "RECONNECT_RETRY_FAILED",
                    new Dictionary<string, object> { ["error_type"] = error.GetType().Name }));
            }
        }
    }
}
