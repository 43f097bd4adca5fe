/*
 * Batches messages bound for the WebView and delivers each batch as one script call. Post queues
 * messages on the UI thread. Once MarkReady has run, a queued message starts the timer, and its
 * tick (or FlushNow) drains the whole queue into one JSON array passed to window.__hostDispatch.
 * The transport is awaited off the UI thread, and CompleteFlush is marshalled back to the UI
 * thread, so the queue and flags are changed there. Only one flush is in flight at a time;
 * messages posted meanwhile wait and start the next flush when it completes.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalnoRel.UI
{
    /// <summary>Typed host→WebView envelope flushed each frame via __hostDispatch().</summary>
    public sealed class HostMessenger : IDisposable
    {
        public delegate void LogHandler(string severity, string eventCode, Dictionary<string, object> fields);

        /// <summary>
        /// Null properties are left out of each serialized message rather than written as JSON
        /// null.
        /// </summary>
        static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        readonly Queue<HostMessage> _queue = new Queue<HostMessage>();
        readonly Func<string, System.Threading.Tasks.Task> _transport;
        readonly ITimerAdapter _timer;
        readonly Func<bool> _isUiThread;
        readonly Action<Action> _postToUi;
        readonly LogHandler _log;
        bool _ready;
        /// <summary>
        /// Set from the moment a batch is drained until CompleteFlush runs. While it is set, Post
        /// and MarkReady do not start the timer, and the timer tick and FlushNow do nothing.
        /// </summary>
        bool _flushing;
        bool _disposed;

        public HostMessenger(
            Func<string, System.Threading.Tasks.Task> transport,
            ITimerAdapter timer,
            Func<bool> isUiThread,
            Action<Action> postToUi,
            LogHandler log)
        {
            _transport = transport;
            _timer = timer;
            _isUiThread = isUiThread;
            _postToUi = postToUi;
            _log = log;
            _timer.Elapsed += OnTimerElapsed;
        }

        public void Post(HostMessage message)
        {
            if (_disposed)
                return;
            if (!_isUiThread())
            {
                _log("warn", "HOST_MESSENGER_THREAD_VIOLATION", new Dictionary<string, object>
                {
                    ["message_type"] = message.Type,
                });
                // The message re-enters on the UI thread, where this check passes and it is queued
                // normally.
                _postToUi(() => Post(message));
                return;
            }

            _queue.Enqueue(message);
            // Before MarkReady, messages only accumulate; MarkReady then starts the timer for
            // them.
            if (_ready && !_flushing)
                EnsureTimerRunning();
        }

        public void MarkReady()
        {
            if (_disposed)
                return;
            _ready = true;
            if (_queue.Count > 0 && !_flushing)
                EnsureTimerRunning();
        }

        public void FlushNow()
        {
            if (_disposed || _flushing || !_ready)
                return;
            _timer.Stop();
            _ = FlushAsync();
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _timer.Stop();
            _timer.Elapsed -= OnTimerElapsed;
            // Messages never flushed are dropped. A flush already awaiting the transport still
            // posts its completion, which then starts no further flush.
            _queue.Clear();
        }

        void OnTimerElapsed()
        {
            // Stopping first makes each start of the timer give a single tick.
            _timer.Stop();
            if (_disposed || _flushing || !_ready)
                return;
            _ = FlushAsync();
        }

        async System.Threading.Tasks.Task FlushAsync()
        {
            if (_queue.Count == 0)
                return;

            _flushing = true;
            // Draining empties the queue, so messages posted while the transport is awaited form
            // the next batch.
            var batch = DrainQueue();
            var json = JsonSerializer.Serialize(batch, JsonOptions);
            var script = $"window.__hostDispatch({json})";
            Exception? transportError = null;
            try
            {
                // ConfigureAwait(false) lets the continuation run on any thread, which is why the
                // completion is posted back to the UI thread instead of touching state here.
                await _transport(script).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                transportError = ex;
            }

            // A failed batch is not re-queued: CompleteFlush logs it and it is dropped.
            _postToUi(() => CompleteFlush(batch, transportError));
        }

        void CompleteFlush(HostMessage[] batch, Exception? transportError)
        {
            if (transportError is not null)
            {
                _log("warn", "WEBVIEW_FLUSH_FAILED", new Dictionary<string, object>
                {
                    ["message_count"] = batch.Length,
                    ["first_type"] = batch.Length > 0 ? batch[0].Type : "(empty)",
                    ["exception_type"] = transportError.GetType().Name,
                });
            }

            _flushing = false;
            // Messages queued during the flush go out at once instead of waiting for another timer
            // tick.
            if (!_disposed && _queue.Count > 0)
                _ = FlushAsync();
        }

        HostMessage[] DrainQueue()
        {
            var batch = new HostMessage[_queue.Count];
            var i = 0;
            while (_queue.Count > 0)
                batch[i++] = _queue.Dequeue();
            return batch;
        }

        void EnsureTimerRunning()
        {
            if (!_timer.IsRunning)
                _timer.Start();
        }
    }
}
