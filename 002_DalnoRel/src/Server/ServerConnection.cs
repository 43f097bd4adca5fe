/*
 * Keeps a JSON-RPC 2.0 WebSocket link between a Rhino plugin and a server. Start launches a
 * background loop that passes an auth gate, opens a transport and sends a hello carrying the
 * access token and document context. After the handshake it reads frames until the socket closes,
 * and a reconnect policy then picks a backoff or rate-limit countdown. Incoming frames go to a
 * router: ops/commit requests run as query or mutation batches, and displacement and version
 * notifications become state changes. State is kept under a lock and reaches UI subscribers only
 * through posted events; Stop, BeginShutdown and Dispose share a one-shot latch that Start clears
 * again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using DalnoRel.Server.Models;
using Rhino;
using Rhino.Runtime;

namespace DalnoRel.Server
{
    public partial class ServerConnection : IDisposable
    {
        /// <summary>
        /// Shared by every outgoing envelope and every incoming deserialize. WhenWritingNull drops
        /// null members, so a notification sent with null params carries no params field at all.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Bounds only the WebSocket open in ConnectOnce; the handshake and the receive loop run on
        /// the run's token without this limit.
        /// </summary>
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

        private readonly IUiDispatcher _ui;
        private readonly ReconnectStep _reconnect;
        /// <summary>
        /// Serializes access to _state between the connect loop, the receive loop and callers of
        /// State; nothing else is done under it.
        /// </summary>
        private readonly object _stateLock = new();
        private ConnectionState _state = ConnectionState.Disconnected;
        /// <summary>
        /// Set by Stop(), BeginShutdown and Dispose, and read by the reconnect step through the
        /// closure given to it in the constructor.
        /// </summary>
        private volatile bool _shutdownBegan;
        private readonly IAuthTokenProvider _auth;
        private readonly Func<HelloInfo> _helloProvider;
        private readonly Func<PanelOpenTrigger?> _openTriggerProvider;
        private readonly Func<IWebSocketTransport> _transportFactory;
        private IWebSocketTransport _transport;
        private CancellationTokenSource _cts;
        /// <summary>
        /// Wraps the op executor; its abort callback sends agent/abort, HandleOpsRequest runs
        /// batches through it and HandleWelcome marks each established connection.
        /// </summary>
        internal BatchExecutor BatchExecutor { get; }

        private readonly OpExecutor _executor;

        private bool _disposed;
        /// <summary>
        /// True only from a Welcome handshake until the next connect attempt or teardown;
        /// IsConnected and TryConnectOnce's return value both depend on it.
        /// </summary>
        private bool _handshakeComplete;
        /// <summary>
        /// A 0/1 latch flipped with Interlocked.Exchange in Stop(string); Start writes 0 so a later
        /// stop can run again.
        /// </summary>
        private int _stopRequested;
        /// <summary>
        /// Counts rate-limited handshakes in a row. HandleRateLimited increments it before asking
        /// the retry policy, and any other handshake outcome resets it to 0.
        /// </summary>
        private int _consecutiveRateLimited;
        private readonly VersionGate _versionGate;
        private readonly HandshakeClient _handshake;
        private readonly JsonRpcRouter _router;
        private readonly OpsCommitHandler _opsHandler;

        // Document-identity cache. First-match wins: never overwrite an existing value.
        private readonly DocumentInfoTracker _docInfo;

        // Scene event monitoring. Owns the SceneIndex and the conversation-active flag.
        private readonly SceneEventMonitor _sceneMonitor;

        /// <summary>
        /// Copy of ConnectLoop's local attempt counter, written at the top of each pass and read by
        /// HandleWelcome for the established event.
        /// </summary>
        private volatile int _reconnectAttempts;

        /// <summary>
        /// Raised only through RaiseState, which posts the invocation to the UI dispatcher;
        /// SetStateInternal changes State without raising it.
        /// </summary>
        public event Action<ConnectionState> StateChanged;
        /// <summary>
        /// Posted from ApplyVersionCheck with the required version when the gate reports
        /// UpdateRequired.
        /// </summary>
        public event Action<string> UpdateRequired;
        /// <summary>
        /// Carries notifications the router has no handler for, posted to the UI and dropped if the
        /// UI is shutting down when the post runs.
        /// </summary>
        public event Action<string, JsonElement?> MessageReceived;

        private readonly FirstConnectFlag _firstConnect = new();

        /// <summary>
        /// Wires collaborators in dependency order. The document tracker and scene monitor get
        /// SendNotificationAsync and an IsConnected probe, the op executor reads the monitor's
        /// scene index, and the batch executor wraps that executor. Nothing connects until Start is
        /// called.
        /// </summary>
        public ServerConnection(
            IUiDispatcher ui,
            IAuthTokenProvider auth,
            Func<HelloInfo> helloProvider,
            Func<PanelOpenTrigger?> openTriggerProvider,
            Func<IWebSocketTransport> transportFactory)
        {
            _ui = ui;
            _auth = auth;
            _helloProvider = helloProvider;
            _openTriggerProvider = openTriggerProvider;
            _transportFactory = transportFactory;
            // The gate reads the plugin version through the hello provider at each check rather
            // than capturing it once.
            _versionGate = new VersionGate(() => _helloProvider().PluginVersion);
            _handshake = new HandshakeClient(JsonOpts);
            _docInfo = new DocumentInfoTracker(SendNotificationAsync, () => IsConnected);
            _sceneMonitor = new SceneEventMonitor(SendNotificationAsync, () => IsConnected, _ui);
            _executor = new OpExecutor(_sceneMonitor.SceneIndex);
            // The abort callback fires agent/abort without awaiting it; the send returns false and
            // does nothing if the socket is not open.
            BatchExecutor = new BatchExecutor(_executor, _ui, () => _ = SendNotificationAsync("agent/abort", null));
            // The commit handler reads _cts through a getter rather than holding a copy, since
            // Start replaces _cts on every run. It can also wait for the batch executor to go
            // idle.
            _opsHandler = new OpsCommitHandler(
                () => _cts,
                () => IsConnected,
                HandleOpsRequest,
                SendResponseAsync,
                () => BatchExecutor.WhenIdle(),
                Log.Warn,
                Log.Error);

            // ops/commit is the only request method registered here. Displacement and
            // version-required notifications have dedicated handlers, and every other notification
            // goes to HandleUnhandledNotification.
            _router = new JsonRpcRouter();
            _router.OnRequest("ops/commit", _opsHandler.Handle);
            _router.OnNotification("connect/displaced", HandleDisplacedNotification);
            _router.OnNotification("plugin/version_required", HandleVersionRequiredNotification);
            _router.OnUnhandledNotification(HandleUnhandledNotification);

            // The reconnect step is handed the UI-thread check, the shutdown flag, Stop and a
            // Start on the auth zone's URL; Retry delegates to it.
            _reconnect = new ReconnectStep(
                ui,
                () => RhinoApp.InvokeRequired,
                () => _shutdownBegan,
                Stop,
                () => Start(Config.GetConnectionUrl(_auth.Zone)),
                Log.Info,
                Log.Error);
        }

        /// <summary>
        /// Needs both an open socket and a completed Welcome. During the handshake or pending
        /// activation the socket is open but this stays false.
        /// </summary>
        public bool IsConnected => _transport?.State == WebSocketState.Open && _handshakeComplete;
        public bool IsConversationActive => _sceneMonitor.IsConversationActive;
        public ConnectionState State {
            get { lock (_stateLock) return _state; }
        }

        public bool IsUpdateRequired => _versionGate.IsUpdateRequired;
        public string RequiredPluginVersion => _versionGate.RequiredVersion;

        private void SetStateInternal(ConnectionState state) {
            // Records state without posting a UI event. The UI-facing StateChanged
            // event is reserved for RaiseState(...) call-sites.
            lock (_stateLock) _state = state;
        }

        private void RaiseState(ConnectionState state) {
            lock (_stateLock) _state = state;

            // Never invoke UI handlers directly; always post so the handlers run
            // deferred on the UI thread.
            _ui.Post(() => StateChanged?.Invoke(state));
        }


        /// <summary>
        /// Arms a fresh run: it clears the UI shutdown flag and the stop latch, resets the version
        /// verdict, creates a new token source, starts the document and scene monitors and launches
        /// ConnectLoop.
        /// </summary>
        public void Start(string url)
        {
            if (_disposed) return; // silent-fail to keep contract
            ShutdownTrace.Mark("connection:start");
            // A reconnecting/active connection must not leave the panel shell
            // latched in its shutting-down state. The shell drops UI work while
            // this flag is true.
            _ui.ShuttingDown = false;
            // Clearing the latch lets the next Stop(string) pass its Interlocked check; without
            // it, a connection restarted after a stop could never be torn down again.
            _stopRequested = 0;
            SetStateInternal(ConnectionState.Connecting);

            // Re-evaluate the version verdict against the live plugin version.
            _versionGate.Check(null);

            // A new source for each Start, because TearDownConnection cancels the previous one and
            // a cancelled token would end the new loop at once.
            _cts = new CancellationTokenSource();
            _docInfo.Start();
            _sceneMonitor.Start();
            // Not awaited, so Start returns before the auth gate or the first connect runs.
            _ = ConnectLoop(url, _cts.Token);
        }

        /// <summary>
        /// Marks shutdown before tearing down, so the reconnect step sees _shutdownBegan set; the
        /// reason passed on is fixed.
        /// </summary>
        public void Stop()
        {
            _shutdownBegan = true;
            Stop("plugin_shutdown");
        }

        // Flips _shutdownBegan synchronously, then tears the connection down.
        // Idempotent — the _stopRequested latch guards double entry.
        public void BeginShutdown(string reason)
        {
            ShutdownTrace.Mark($"connection:begin-shutdown:{reason}");
            _shutdownBegan = true;
            Stop(reason);
            ShutdownTrace.Mark($"connection:begin-shutdown:{reason}:done");
        }

        /// <summary>
        /// Only the first call after Start gets past the exchange; later calls return at once until
        /// Start writes 0 again.
        /// </summary>
        private void Stop(string reason)
        {
            if (Interlocked.Exchange(ref _stopRequested, 1) == 1)
                return;

            ShutdownTrace.Mark($"connection:stop:{reason}:start");
            // Set before teardown so the connect loop, the countdown and posted UI handlers all
            // see shutdown at their next check.
            _ui.ShuttingDown = true;

            // The finally tears the socket down even if stopping the document tracker or the scene
            // monitor throws.
            try
            {
                _docInfo.Stop();
                _sceneMonitor.Stop();
            }
            finally
            {
                TearDownConnection(reason);
            }
        }

        // Extracted from Stop so the scene-monitor/doc-info teardown can run in
        // a try/finally without nesting the WebSocket close fire-and-forget.
        private void TearDownConnection(string reason)
        {
            // The close frame is not awaited. The continuation only observes a fault so it is not
            // left unobserved, and the empty catch covers a synchronous throw from the call.
            try
            {
                if (_transport?.State == WebSocketState.Open)
                {
                    Log.Info($"Closing WebSocket: {reason}");
                    _ = _transport.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, reason, default)
                        .ContinueWith(_ => { }, TaskContinuationOptions.OnlyOnFaulted);
                }
            }
            catch { }
            // Cancelling ends the receive loop and any countdown of this run. Abort and Dispose
            // follow whether or not the close was sent, and Abort's own exceptions are swallowed.
            _cts?.Cancel();
            try { _transport?.Abort(); } catch { }
            _transport?.Dispose();
            // With the field null, IsConnected is false, and SendNotificationAsync and
            // SendResponseAsync return without sending.
            _transport = null;
            _handshakeComplete = false;
            // Recorded without a UI event; the state stays ShuttingDown until Start overwrites it
            // with Connecting.
            SetStateInternal(ConnectionState.ShuttingDown);
            _versionGate.Check(null);
            ShutdownTrace.Mark($"connection:stop:{reason}:done");
        }

        /// <summary>
        /// Returns false without serializing when the socket is not open. It does not require the
        /// handshake, so it can send before Welcome, and it uses the current run's token or none
        /// when _cts is null.
        /// </summary>
        public async Task<bool> SendNotificationAsync(string method, object @params)
        {
            if (_transport?.State != WebSocketState.Open)
                return false;

            // The verbatim @params becomes a member named params, so the envelope serializes as
            // jsonrpc, method and params.
            var envelope = new { jsonrpc = "2.0", method, @params };
            var bytes = JsonSerializer.SerializeToUtf8Bytes(envelope, JsonOpts);
            return await SendBytesAsync(bytes, _cts?.Token ?? default).ConfigureAwait(false);
        }

        /// <summary>
        /// Fire-and-forget report of a user-visible panel error. Only lengths,
        /// positions and a stack-present flag are sent, never the raw text.
        /// </summary>
        public void NotifyUiError(string error, string source, int? lineno, int? colno, string stack)
        {
            // Example: error "abc", source null, lineno 3 and no colno send error 3, lineno 3 and
            // stackPresent false; the null source and colno are dropped by JsonOpts.
            _ = SendNotificationAsync("ui/error", new
            {
                error = error?.Length ?? 0,
                source = source?.Length,
                lineno,
                colno,
                stackPresent = !string.IsNullOrEmpty(stack),
            });
        }

        /// <summary>
        /// Primitives-only error forward. The payload is the level, a constant
        /// legacy sentinel and the message length, plus version context.
        /// </summary>
        public void NotifyPluginError(string level, int legacyMessageLength, string etoVersion, string pluginVersion)
        {
            // The continuation runs only if the send task faults, for example when serialization
            // throws. A false return for a closed socket is not a fault and logs nothing.
            _ = SendNotificationAsync("plugin/error", new {
                level,
                legacyMessage = "PLUGIN_LEGACY_LOG",
                legacyMessageLength,
                etoVersion,
                pluginVersion,
            }).ContinueWith(t => {
                var ex = t.Exception;
                if (ex != null) Log.WriteForwardFault(ex);
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Coded structured-log forward: the stable EventCode and its fields,
        /// plus version context.
        /// </summary>
        public void NotifyPluginError(string level, PluginLogEvent evt, string etoVersion, string pluginVersion)
        {
            // Same fault handling as the legacy overload; only the payload differs, carrying the
            // event code and its field dictionary.
            _ = SendNotificationAsync("plugin/error", new {
                level,
                eventCode = evt.EventCode,
                fields = evt.Fields,
                etoVersion,
                pluginVersion,
            }).ContinueWith(t => {
                var ex = t.Exception;
                if (ex != null) Log.WriteForwardFault(ex);
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Sends on the caller's token rather than the run's. With no error the result member is
        /// written, and a null result is dropped by JsonOpts, leaving only jsonrpc and id.
        /// </summary>
        private async Task SendResponseAsync(string id, object result, JsonRpcError error = null, CancellationToken cancellationToken = default)
        {
            if (_transport?.State != WebSocketState.Open)
                return;

            object envelope = error != null
                ? new { jsonrpc = "2.0", id, error }
                : new { jsonrpc = "2.0", id, result };
            var bytes = JsonSerializer.SerializeToUtf8Bytes(envelope, JsonOpts);
            await SendBytesAsync(bytes, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns false only when no session exists, either before or after the token fetch; a
        /// session without a token still returns true so the loop's backoff can retry.
        /// </summary>
        private async Task<bool> PassesAuthGateAsync()
        {
            // No session: a signed-out user should not trigger a background connect.
            if (!_auth.HasSession) {
                Log.Info("Not authenticated — waiting for user to log in");
                return false;
            }

            // Gate only on HasSession, never AccessToken.
            var accessToken = await _auth.GetAccessTokenAsync().ConfigureAwait(false);
            if (!string.IsNullOrEmpty(accessToken)) return true;

            // Re-check after the awaited refresh: the session may have ended while
            // the refresh was in flight. No session → stop for real.
            if (!_auth.HasSession) {
                Log.Info("Session ended during token refresh — user must log in");
                return false;
            }

            // Session intact, token transiently unavailable. Fall through: the
            // connect loop's backoff retries.
            Log.Info("Access token unavailable (transient) — connect loop will backoff-retry");
            // A null token then makes BuildHelloAsync throw, and TryConnectOnce logs that as
            // CONNECTION_FAILED before the backoff.
            return true;
        }

        /// <summary>
        /// Each pass makes one connect attempt that lasts until the socket drops, then chooses a
        /// delay and counts it down. The auth gate runs once per Start, not once per attempt.
        /// </summary>
        private async Task ConnectLoop(string url, CancellationToken ct)
        {
            // A false gate ends the loop with no state raised, so the connection sits idle until
            // Start is called again.
            if (!await PassesAuthGateAsync().ConfigureAwait(false)) return;

            int attempt = 0;

            while (!ct.IsCancellationRequested && !_ui.ShuttingDown)
            {
                var sessionTimer = Stopwatch.StartNew();
                _reconnectAttempts = attempt; // expose current attempt number for telemetry

                // Stays awaiting for the whole session, because ConnectOnce awaits the receive
                // loop after a Welcome or a pending activation.
                var reachedActive = await TryConnectOnce(url, ct).ConfigureAwait(false);

                sessionTimer.Stop();

                if (ct.IsCancellationRequested || _ui.ShuttingDown) return;

                // Never reconnect out of a state the policy marks as dead.
                if (!ReconnectPolicy.ShouldAutoReconnect(State.Kind)) return;

                // Cleared before the wait so IsConnected reads false for the whole countdown.
                _handshakeComplete = false;

                // attempt is passed by ref so the policy's reset and increment carry into the next
                // pass and into _reconnectAttempts.
                var reconnectWait = ComputeReconnectWait(ref attempt, reachedActive, sessionTimer.Elapsed);

                // A cancelled or shut-down countdown ends the loop instead of trying again.
                if (!await CountdownAsync(reconnectWait.Delay, reconnectWait.StateForSecond, ct).ConfigureAwait(false))
                    return;

                // Rate-limit waits skip this log. attempt is already the incremented value here,
                // for example 1 after the first scheduled reconnect.
                if (reconnectWait.LogAttempt)
                    Log.Lifecycle(new PluginLogEvent("RECONNECT_ATTEMPT", new Dictionary<string, object> { ["attempt"] = attempt }));
            }
        }

        // Delay, per-second countdown state and logging flag for the next reconnect.
        private readonly record struct ReconnectWait(
            TimeSpan Delay,
            Func<int, ConnectionState> StateForSecond,
            bool LogAttempt);

        /// <summary>
        /// Worked case: a normal drop with no backoff reset on the first pass uses NextDelay(0),
        /// applies jitter, bumps attempt to 1 and logs RECONNECT_SCHEDULED with attempt 1. A
        /// rate-limited state leaves attempt untouched and uses the stored retry delay.
        /// </summary>
        private ReconnectWait ComputeReconnectWait(ref int attempt, bool reachedActive, TimeSpan sessionElapsed)
        {
            if (State.Kind == ConnectionStateKind.RateLimited)
            {
                // The rate-limit retry delay takes precedence over our backoff.
                var delay = State.RetryDelay ?? ReconnectPolicy.NextDelay(attempt);
                // The countdown keeps publishing RateLimited with the seconds left as its retry
                // delay, so State.Kind stays RateLimited for the whole wait.
                return new ReconnectWait(
                    delay,
                    second => ConnectionState.RateLimited(RateLimitRetryPolicy.CountdownMessage(second), TimeSpan.FromSeconds(Math.Max(0, second))),
                    LogAttempt: false);
            }

            // A reset brings the next delay back to NextDelay(0); the policy decides from whether
            // Active was reached and how long the session lasted.
            if (ReconnectPolicy.ShouldResetBackoff(reachedActive, sessionElapsed))
                attempt = 0;

            var baseDelay = ReconnectPolicy.NextDelay(attempt);
            // Random.Shared is thread-safe, and this code runs on whichever pool thread resumed
            // the loop.
            var delaySpan = ReconnectPolicy.ApplyJitter(baseDelay, Random.Shared);
            attempt++;

            Log.Lifecycle(new PluginLogEvent("RECONNECT_SCHEDULED", new Dictionary<string, object>
            {
                ["attempt"] = attempt,
                ["delay_ms"] = (long)delaySpan.TotalMilliseconds
            }));

            return new ReconnectWait(
                delaySpan,
                second => ConnectionState.Reconnecting(ReconnectPolicy.CountdownMessage(second)),
                LogAttempt: true);
        }

        /// <returns>True if the connection reached the Active state before this attempt ended.</returns>
        private async Task<bool> TryConnectOnce(string url, CancellationToken ct)
        {
            // Exceptions from one attempt stop here, so a failed connect, handshake or receive
            // does not escape to ConnectLoop; the cases differ only in log level.
            try
            {
                await ConnectOnce(url, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is not logged; the return still reports whether Welcome was reached
                // before it.
                return _handshakeComplete;
            }
            catch (WebSocketException ex) when (ex.Message.Contains("close handshake", StringComparison.OrdinalIgnoreCase))
            {
                // Server dropped the connection — usually a restart or shutdown.
                // Demote to info; the retry loop is the recovery path.
                Log.Info("Server went away (likely restarting or shutting down)");
            }
            // Routine connect-phase failures are retry-loop conditions: warn only.
            catch (Exception)
            {
                // The InvalidOperationException that BuildHelloAsync throws for a missing token
                // also lands here.
                Log.Warn(new PluginLogEvent("CONNECTION_FAILED"));
            }

            // Return the flag set by the post-handshake branch so the caller can
            // distinguish "establishment actually succeeded" from a pre-handshake failure.
            return _handshakeComplete;
        }

        // Per-second cancellable countdown that raises a state for each remaining second.
        private async Task<bool> CountdownAsync(TimeSpan delay, Func<int, ConnectionState> stateForSecond, CancellationToken ct)
        {
            // Rounds to whole seconds with a minimum of one: 2.4 s gives two ticks, 0.3 s still
            // gives one, and Math.Round's default banker's rounding turns 2.5 s into two.
            int secondsRemaining = Math.Max(1, (int)Math.Round(delay.TotalSeconds));

            while (secondsRemaining > 0)
            {
                if (ct.IsCancellationRequested || _ui.ShuttingDown)
                    return false;

                // A state is raised before each wait, so subscribers see 2 then 1 for a two-second
                // countdown and never 0.
                RaiseState(stateForSecond(secondsRemaining));

                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during a wait returns false instead of throwing, so ConnectLoop
                    // simply exits.
                    return false;
                }

                secondsRemaining--;
            }

            return true;
        }

        private async Task ConnectOnce(string url, CancellationToken ct)
        {
            // Dispose stale transport before replacing.
            _transport?.Dispose();
            _transport = _transportFactory();

            _handshakeComplete = false;
            SetStateInternal(ConnectionState.Connecting);
            Log.Info($"Connecting to {url}...");

            // Either the run's token or the five-second timeout cancels the open. The source is
            // passed only to ConnectAsync, so a timer firing later during the handshake or the
            // receive has no effect.
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            connectCts.CancelAfter(ConnectTimeout);

            await _transport.ConnectAsync(new Uri(url), connectCts.Token).ConfigureAwait(false);
            Log.Info("WebSocket connected, sending handshake...");

            // Internal only: no UI event fires for Connecting or Handshaking.
            SetStateInternal(ConnectionState.Handshaking);

            // The access token is fetched again here, so it can differ from the one the auth gate
            // saw.
            var hello = await BuildHelloAsync().ConfigureAwait(false);
            var result = await _handshake.PerformAsync(_transport, hello, ct).ConfigureAwait(false);

            // Any outcome other than rate limiting resets the consecutive rate-limit count.
            if (result.Kind != HandshakeOutcomeKind.RateLimited)
                _consecutiveRateLimited = 0;

            // Welcome and PendingActivation fall through to the receive loop with the socket kept
            // open. Every other outcome returns and ends the attempt, so ConnectLoop applies the
            // reconnect policy to the current state.
            switch (result.Kind)
            {
                case HandshakeOutcomeKind.Welcome:
                    HandleWelcome(result.Welcome);
                    break;
                case HandshakeOutcomeKind.PendingActivation:
                    Log.Info("Account pending activation — showing pending-approval screen");
                    // The receive loop still runs, but IsConnected stays false because the
                    // handshake never completes.
                    RaiseState(ConnectionState.PendingActivation);
                    break;
                case HandshakeOutcomeKind.BusyElsewhere:
                    Log.Error(new PluginLogEvent("SERVER_REJECTED", new Dictionary<string, object> { ["code"] = "BUSY_ELSEWHERE" }));
                    Log.Info($"Busy elsewhere: handshakeErrorCode=BUSY_ELSEWHERE");
                    RaiseState(ConnectionState.BusyElsewhere(result.Message ?? "Unknown error"));
                    return;
                case HandshakeOutcomeKind.RateLimited:
                    HandleRateLimited(result);
                    return;
                case HandshakeOutcomeKind.Rejected:
                    _handshakeComplete = false;
                    Log.Error(new PluginLogEvent("SERVER_REJECTED", new Dictionary<string, object> { ["code"] = result.Code ?? "UNKNOWN" }));
                    RaiseState(ConnectionState.Rejected(result.Code ?? "UNKNOWN", result.Message ?? "Unknown error"));
                    return;
                case HandshakeOutcomeKind.Closed:
                    // No state is raised, so the loop applies the policy to whatever state was
                    // last recorded, normally Handshaking.
                    LogServerClose("during handshake");
                    return;
            }

            // Task.Run moves receiving to the thread pool, and the await keeps this attempt open
            // until the loop exits. If ct is already cancelled the await throws
            // OperationCanceledException, which TryConnectOnce treats as cancellation.
            await Task.Run(() => ReceiveLoop(ct), ct).ConfigureAwait(false);
        }

        private async Task<HelloPayload> BuildHelloAsync()
        {
            var token = await _auth.GetAccessTokenAsync().ConfigureAwait(false);
            if (token == null)
                throw new InvalidOperationException("Access token unavailable — cannot build hello payload");

            // Only the token's shape is logged, namely segment count, length and issuer, never the
            // token text.
            var tokenInfo = JwtLogInfo.Describe(token);
            Log.Info(
                new PluginLogEvent(
                    "HANDSHAKE_TOKEN",
                    new Dictionary<string, object>
                    {
                        ["segments"] = tokenInfo.Segments,
                        ["length"] = tokenInfo.Length,
                        ["iss"] = tokenInfo.Iss ?? "(none)"
                    }
                )
            );

            var info = _helloProvider();
            // The protocol literal here is compared with the same literal in HandleWelcome, and
            // the document context is captured fresh for each attempt.
            return new HelloPayload
            {
                PluginVersion = info.PluginVersion,
                ProtocolVersion = "9.0.0",
                RhinoVersion = info.RhinoVersion,
                RhinoSr = info.RhinoSr,
                Platform = info.Platform,
                EtoVersion = info.EtoVersion,
                DotnetVersion = info.DotnetVersion,
                BuildConfig = info.BuildConfig,
                Token = token,
                DocumentContext = _docInfo.Capture(),
            };
        }

        /// <summary>
        /// Runs until the socket leaves Open, the token cancels, a receive throws or a close frame
        /// arrives. Each text frame is routed before the next receive starts.
        /// </summary>
        private async Task ReceiveLoop(CancellationToken ct)
        {
            while (_transport?.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                TransportFrame frame;
                try
                {
                    frame = await _transport.ReceiveAsync(ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
                {
                    // Other exception types are not caught here and propagate to TryConnectOnce.
                    LogReceiveError(ex, ct);
                    break;
                }

                if (frame.Kind == TransportFrameKind.Closed)
                {
                    HandleReceiveClose(ct);
                    break;
                }

                DispatchFrame(frame.Text);
            }
        }

        private static void LogReceiveError(Exception ex, CancellationToken ct)
        {
            // Errors after cancellation are expected during teardown and are not logged.
            if (ct.IsCancellationRequested) return;
            // A WebSocket close-handshake loss is the expected "server went away"
            // disconnect; other receive errors are warned.
            if (ex is WebSocketException && ex.Message.Contains("close handshake", StringComparison.OrdinalIgnoreCase))
                Log.Info("Server went away (likely restarting or shutting down)");
            else
                Log.Warn(new PluginLogEvent("WS_RECEIVE_ERROR"));
        }

        private void HandleReceiveClose(CancellationToken ct)
        {
            // Close code 4000 is treated as displacement. The state check keeps a Displaced state
            // already raised by connect/displaced, with the server's message, from being replaced
            // by the generic text.
            if ((int?)_transport?.CloseStatus == 4000 && State.Kind != ConnectionStateKind.Displaced)
            {
                Log.Warn($"Displacement inferred by close code: closeStatus={(int)_transport.CloseStatus}, reason=close_code_fallback");
                RaiseState(ConnectionState.Displaced("Disconnected by another session"));
            }

            // After cancellation the close comes from local teardown, so no server-close line is
            // logged.
            if (!ct.IsCancellationRequested)
                LogServerClose("post-handshake");
        }

        private void DispatchFrame(string json)
        {
            JsonRpcEnvelope envelope;
            try
            {
                // Malformed text is dropped with no log or reply; a frame of literal null
                // deserializes to null and is skipped below.
                envelope = JsonSerializer.Deserialize<JsonRpcEnvelope>(json, JsonOpts);
            }
            catch
            {
                return;
            }

            if (envelope != null)
                _router.Route(envelope);
        }

        // Rate-limited handshake: the retry policy decides between retrying after a
        // delay and giving up, and may ask for the cached access token to be invalidated.
        private void HandleRateLimited(HandshakeResult result)
        {
            // Example: a third rate-limited handshake in a row calls Decide with 3 and the
            // server's retry-after. The count keeps growing until a different outcome in
            // ConnectOnce resets it.
            _consecutiveRateLimited++;
            var decision = RateLimitRetryPolicy.Decide(_consecutiveRateLimited, result.RetryAfterMs, Random.Shared);
            if (decision.InvalidateToken)
            {
                _auth.InvalidateAccessToken();
            }

            // Giving up raises Rejected, and ConnectLoop then asks the reconnect policy whether
            // that state may auto-reconnect.
            if (decision.Action == RateLimitAction.GiveUp)
            {
                Log.Error(new PluginLogEvent("SERVER_REJECTED", new Dictionary<string, object>
                {
                    ["code"] = "RATE_LIMITED",
                    ["consecutive_count"] = _consecutiveRateLimited
                }));
                RaiseState(ConnectionState.Rejected("RATE_LIMITED", result.Message ?? "Too many sign-in attempts"));
            }
            else
            {
                // The countdown text uses whole seconds with a floor of one, so 1.6 s shows 2,
                // while the state keeps the exact delay.
                var seconds = Math.Max(1, (int)Math.Round(decision.Delay.TotalSeconds));
                Log.Info(new PluginLogEvent("RATE_LIMITED_RETRY", new Dictionary<string, object>
                {
                    ["consecutive_count"] = _consecutiveRateLimited,
                    ["delay_ms"] = (long)decision.Delay.TotalMilliseconds
                }));
                RaiseState(ConnectionState.RateLimited(RateLimitRetryPolicy.CountdownMessage(seconds), decision.Delay));
                // ComputeReconnectWait reads State.RetryDelay and uses this delay verbatim.
            }
        }

        private void HandleWelcome(WelcomePayload welcome)
        {
            // Set before the event and the Active state so IsConnected is already true for any
            // subscriber reacting to them.
            _handshakeComplete = true;

            // Lifecycle fact carrying reconnect correlation, the open trigger and
            // the first-connect flag.
            var established = ConnectionEstablishedFields.Build(
                _reconnectAttempts,
                _openTriggerProvider(),
                _firstConnect.TryMarkFirst());
            Log.Lifecycle(new PluginLogEvent(
                "CONNECTION_ESTABLISHED",
                established.Fields));
            // Missing open trigger = regression signal: a panel-creation site
            // does not pass its trigger through.
            if (established.TriggerMissing)
                Log.Warn(new PluginLogEvent("OPEN_TRIGGER_MISSING"));

            // The batch executor is told about every successful handshake, not only the first.
            BatchExecutor.MarkConnectionEstablished();

            // Protocol dialect is captured from the welcome payload for diagnostics only.
            var serverProtocol = welcome?.ProtocolVersion;
            if (!string.IsNullOrEmpty(serverProtocol) && serverProtocol != "9.0.0")
            {
                Log.Info($"Protocol dialects differ: plugin=9.0.0 server={serverProtocol}");
            }

            // Active is posted before the version check, so any UpdateRequired post comes after
            // it.
            RaiseState(ConnectionState.Active);
            ApplyVersionCheck(welcome?.RequiredPluginVersion);
        }

        /// <summary>
        /// Only logs. The close status picks the message: EndpointUnavailable reads as a restart,
        /// 4000 as displacement, and anything else, including no status, as a plain close.
        /// </summary>
        private void LogServerClose(string phase = "post-handshake")
        {
            var closeStatus = _transport?.CloseStatus;
            var closeDescription = _transport?.CloseStatusDescription;
            // A blank phase drops the parenthesized suffix entirely.
            var suffix = string.IsNullOrWhiteSpace(phase) ? string.Empty : $" ({phase})";
            if (closeStatus == WebSocketCloseStatus.EndpointUnavailable)
            {
                Log.Info($"Server is restarting{suffix}: {closeStatus} — {closeDescription}");
            }
            else if ((int?)closeStatus == 4000)
            {
                Log.Info($"Displaced by another session{suffix}: {(int)closeStatus.Value} — {closeDescription}");
            }
            else
            {
                Log.Info($"Server closed connection{suffix}: {closeStatus} — {closeDescription}");
            }
        }

        private void HandleDisplacedNotification(JsonElement? @params)
        {
            // Another session took over; use the server's message when present.
            var message = "Disconnected by another session";
            // The server's text is used only when params is a JSON object with a string message
            // member; any other shape keeps the default text.
            if (@params is { ValueKind: JsonValueKind.Object } p &&
                p.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
            {
                message = m.GetString() ?? message;
            }

            Log.Info("Displaced by another session: closeStatus=pending, reason=notification");
            // Raising Displaced here also makes HandleReceiveClose skip its 4000 fallback when the
            // socket then closes.
            RaiseState(ConnectionState.Displaced(message));
        }

        // Update-required signal on the live connection; same outcome as the
        // welcome path via ApplyVersionCheck.
        private void HandleVersionRequiredNotification(JsonElement? @params)
        {
            try
            {
                // Absent params pass null to ApplyVersionCheck, the same as a welcome without a
                // required version. Malformed params are logged and the gate is not checked.
                var payload = @params.HasValue
                    ? JsonSerializer.Deserialize<VersionRequiredPayload>(@params.Value.GetRawText(), JsonOpts)
                    : null;
                ApplyVersionCheck(payload?.RequiredPluginVersion);
            }
            catch (Exception)
            {
                Log.Warn(new PluginLogEvent("VERSION_PAYLOAD_INVALID"));
            }
        }

        // Other server notifications are forwarded to UI subscribers on the UI thread.
        private void HandleUnhandledNotification(string method, JsonElement? @params)
        {
            // The shutdown check runs when the post executes, not when it is queued, so
            // notifications that arrive just before shutdown are dropped.
            _ui.Post(() =>
            {
                if (_ui.ShuttingDown) return;
                MessageReceived?.Invoke(method, @params);
            });
        }

        /// <summary>
        /// Validation failures come back as a BatchResponse with INVALID_PARAMS rather than an
        /// exception; for example, a params object without ops yields "Missing 'ops' field".
        /// </summary>
        private async Task<BatchResponse> HandleOpsRequest(JsonElement? @params)
        {
            if (@params == null)
            {
                return new BatchResponse { Ok = false, Error = new ErrorInfo { Code = "INVALID_PARAMS", Message = "Missing params" } };
            }

            BatchRequest batchReq;
            try
            {
                batchReq = JsonSerializer.Deserialize<BatchRequest>(@params.Value, JsonOpts);
            }
            catch (Exception ex)
            {
                return new BatchResponse { Ok = false, Error = new ErrorInfo { Code = "INVALID_PARAMS", Message = "Invalid JSON: " + ex.Message } };
            }

            if (batchReq?.Ops == null)
            {
                return new BatchResponse { Ok = false, Error = new ErrorInfo { Code = "INVALID_PARAMS", Message = "Missing 'ops' field" } };
            }

            // Query-only batches take the query path. Anything else runs as a mutation, with the
            // scene monitor passed for both of its collaborator parameters.
            var result = OpExecutor.IsQueryOnly(batchReq)
                ? await BatchExecutor.RunQueryBatch(batchReq).ConfigureAwait(false)
                : await BatchExecutor.RunMutationBatch(
                    batchReq,
                    _sceneMonitor,
                    _sceneMonitor).ConfigureAwait(false);

            // The identity stamp is tried only after a successful batch and only while no document
            // id is cached, so it stops once one is recorded.
            if (result.Ok && _docInfo.DocumentId == null)
            {
                try
                {
                    // One-shot identity stamp happens on the UI thread (RhinoDoc access).
                    var docId = await BatchExecutor.RunOnUiThreadAsync(StampActiveDocumentId).ConfigureAwait(false);
                    // Skip the notification when no id was stamped.
                    if (docId != null)
                        _ = SendNotificationAsync("document/identity", new DocumentIdentityPayload { DocumentId = docId });
                }
                catch (Exception)
                {
                    Log.Warn(new PluginLogEvent("DOC_IDENTITY_CHECK_FAILED"));
                }
            }

            return result;
        }

        /// <summary>
        /// Runs on the UI thread through RunOnUiThreadAsync. It returns the key only when this call
        /// won the stamp; otherwise it returns null and no notification is sent.
        /// </summary>
        private string StampActiveDocumentId()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return null;

            var key = DocumentIdentity.EnsureDocumentId(doc);
            // Only publish if the first-publish-wins setter agrees.
            if (_docInfo.TryStampDocumentId(doc.RuntimeSerialNumber, key))
                return key;
            // Another path set the document id first; record it in telemetry.
            Log.Info(new PluginLogEvent("DOCUMENT_ID_STAMP_SKIPPED"));
            return null;
        }

        public void SetConversationActive(bool active) => _sceneMonitor.SetConversationActive(active);

        internal void RebuildSceneIndexForUserMessage(UserMessageTrigger trigger) =>
            _sceneMonitor.RebuildForUserMessage(trigger);

        internal DocumentContext CaptureDocumentContext() => _docInfo.Capture();

        /// <summary>
        /// Delegates to the reconnect step built in the constructor; Retry itself checks neither
        /// _disposed nor the current state.
        /// </summary>
        public void Retry()
        {
            Log.Info("Full reconnect requested");
            _reconnect.Run();
        }

        // Hands the version comparison to VersionGate and reports its verdict.
        private void ApplyVersionCheck(string requiredVersion)
        {
            // Only parse failures and UpdateRequired are reported; any other status returns with
            // no log or event.
            VersionOutcome outcome = _versionGate.Check(requiredVersion);
            switch (outcome.Status)
            {
                case VersionCheckStatus.PluginVersionUnparsable:
                    Log.Warn(new PluginLogEvent("VERSION_PARSE_FAILED", new Dictionary<string, object> { ["version_type"] = "plugin" }));
                    break;
                case VersionCheckStatus.RequiredVersionUnparsable:
                    Log.Warn(new PluginLogEvent("VERSION_PARSE_FAILED", new Dictionary<string, object> { ["version_type"] = "required" }));
                    break;
                case VersionCheckStatus.UpdateRequired:
                    Log.Info($"Plugin outdated: current={_helloProvider().PluginVersion}, required={outcome.RequiredVersion}");
                    // Posted so the handler runs on the UI thread, like StateChanged.
                    _ui.Post(() => UpdateRequired?.Invoke(outcome.RequiredVersion));
                    break;
            }
        }

        /// <summary>
        /// The shutdown flags are set before the _disposed check, so even a repeated call marks
        /// shutdown. The first call then stops through the shared latch and disposes the token
        /// source, the scene monitor and the commit handler.
        /// </summary>
        public void Dispose()
        {
            _shutdownBegan = true;
            _ui.ShuttingDown = true;
            ShutdownTrace.Mark("connection:dispose:start");
            if (_disposed) return;
            _disposed = true;
            // If BeginShutdown already ran, the latch turns the teardown into a no-op, but
            // _shutdownBegan is still set.
            Stop();
            // By now the teardown has cancelled it, whether that happened just above or in an
            // earlier stop.
            _cts?.Dispose();
            _sceneMonitor.Dispose();
            _opsHandler.Dispose();
            ShutdownTrace.Mark("connection:dispose:done");
        }
    }
}
