/*
 * Keeps one WebSocket client connection from inside Rhino to a server and moves messages both
 * ways. Start hooks document, object, table, command and undo events and starts ConnectLoop.
 * ConnectLoop makes one attempt through ConnectOnce, which sends connect/hello with the access
 * token and cached document info, then reads handshake envelopes until welcome, pending activation
 * or an error. After that, ReceiveLoop reads whole messages on the thread pool and
 * HandleJsonRpcMessage routes them: ops/commit requests run one at a time through BatchExecutor
 * and get a JSON-RPC reply, while other notifications are raised on the UI thread. In the other
 * direction, user edits collect in a SceneDiffAccumulator, are debounced for 200 ms and go out as
 * scene/invalidated only while connected and a conversation is active, with every write passing
 * through SendBytesAsync under one semaphore.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using DalnoRel.Server.Models;

namespace DalnoRel.Server;

/// <summary>
/// WebSocket connection to the DalnoRel server.
/// The plugin connects as a client, performs the handshake and dispatches inbound RPCs.
/// </summary>
public class ServerConnection : IDisposable
{
    /// <summary>
    /// Current socket. ConnectOnce replaces it and Stop disposes it and sets it to null, so every
    /// reader checks its State through a null-conditional.
    /// </summary>
    private ClientWebSocket? _ws;
    /// <summary>
    /// Each Start creates a new one. Its token cancels the connect, the receive loop and pending
    /// sends, and Stop cancels it.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>Owns batch execution and the UI-thread pump.</summary>
    internal BatchExecutor BatchExecutor { get; }

    // All byte[] sends funnel through _sendLock — serializes only the WebSocket write, not JSON construction.
    private readonly OpExecutor _executor = new();
    /// <summary>
    /// ClientWebSocket allows only one SendAsync in flight at a time, so SendBytesAsync holds this
    /// one-slot semaphore around each write.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Admits one ops/commit at a time. HandleJsonRpcMessage takes it with Wait(0) and
    /// HandleOpsRequestSafe releases it in its finally, so a commit that arrives meanwhile is
    /// refused with error -32001 instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _batchCommitSemaphore = new(1, 1);
    /// <summary>
    /// Undo labels that start with this prefix mark agent records. ParseUndoLabel strips it before
    /// reading the step and command parts.
    /// </summary>
    private const string UndoLabelPrefix = "DalnoRel|";
    /// <summary>
    /// Bounds only ConnectAsync in ConnectOnce. The handshake reads that follow wait on the outer
    /// token alone.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Shared by every serialize and deserialize call here. Null members are left out of outgoing
    /// JSON, so a notification with null params has no params member and a success reply whose
    /// result is null carries no result member.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Guards the pair _updateRequired and _requiredPluginVersion, so readers on any thread see the
    /// two values as SetUpdateRequirementState wrote them together.
    /// </summary>
    private readonly object _versionRequirementLock = new();
    /// <summary>
    /// Maps undo serial numbers to labels. It is handed to RunMutationBatch, and OnUndoRedo removes
    /// and reads the entry for the serial number being undone.
    /// </summary>
    private readonly ConcurrentDictionary<uint, string> _undoLabels = new();
    /// <summary>
    /// Holds raw diffs from document events between flushes. FlushPendingInvalidation drains it in
    /// one step.
    /// </summary>
    private readonly SceneDiffAccumulator _diffAccumulator = new();

    // Completed commands cache (command-instance attribution)
    private readonly object _completedCommandsLock = new();
    /// <summary>
    /// Keyed by command instance tag such as "cmd-4". OnEndCommand adds the outermost command's
    /// name, result and undo/redo flags, and FlushPendingInvalidation copies and clears it under
    /// _completedCommandsLock.
    /// </summary>
    private readonly Dictionary<string, (string Name, string Result, bool IsUndoRecord, bool IsRedoRecord)> _completedCommands = new();
    private bool _disposed;
    private bool _handshakeComplete;
    /// <summary>
    /// Set by Stop and Dispose and cleared by Start. It is checked before posting events to the UI
    /// thread, so shutdown does not queue UI work.
    /// </summary>
    private volatile bool _isShuttingDown;
    /// <summary>
    /// An int rather than a bool so that Stop can claim it atomically with Interlocked.Exchange.
    /// Start resets it to 0.
    /// </summary>
    private int _stopRequested;
    /// <summary>
    /// Set by a connect/displaced notification or by close code 4000. ConnectLoop then skips
    /// Disconnected, so the UI shows only the displaced message.
    /// </summary>
    private volatile bool _displaced;
    /// <summary>
    /// Set when the handshake error code is BUSY_ELSEWHERE. Like _displaced, it makes ConnectLoop
    /// skip the Disconnected event.
    /// </summary>
    private volatile bool _busyElsewhere;

    /// <summary>Last received handshake rejection code.</summary>
    public string? LastHandshakeRejectionCode => _lastHandshakeRejectionCode;

    /// <summary>True when the server indicated the account is pending activation.</summary>
    public bool IsPendingActivation => _isPendingActivation;

    public DisplayStore Display { get; } = new();

    public ServerConnection()
    {
        // The OpExecutor is shared with the batch executor. The callback sends agent/abort without
        // waiting for the send to finish.
        BatchExecutor = new BatchExecutor(_executor, () => { _ = SendNotificationAsync("agent/abort", null); });
    }

    /// <summary>Fired on UI thread when connection is established.</summary>
    public event Action? Connected;

    /// <summary>Fired on UI thread when connection is lost.</summary>
    public event Action? Disconnected;

    /// <summary>Fired on UI thread when handshake is rejected. Show error dialog.</summary>
    public event Action<string, string>? HandshakeRejected;

    /// <summary>Fired when the server reports the account is pending activation. Show invite code prompt.</summary>
    public event Action? PendingActivation;

    /// <summary>Fired when this session is displaced by another client. Show displaced message.</summary>
    public event Action<string>? Displaced;

    /// <summary>Fired when another Rhino session already holds the license's single connection slot.</summary>
    public event Action<string>? BusyElsewhere;

    /// <summary>Fired when the connected plugin version is below the server's required floor.</summary>
    public event Action<string>? UpdateRequired;

    /// <summary>True when a newer plugin version is required by the server.</summary>
    public bool IsUpdateRequired
    {
        get
        {
            // Takes the same lock as SetUpdateRequirementState, so the flag read here matches the
            // version read through RequiredPluginVersion at the same moment.
            lock (_versionRequirementLock)
            {
                return _updateRequired;
            }
        }
    }

    /// <summary>Minimum plugin version required by the server (for update UI).</summary>
    public string? RequiredPluginVersion
    {
        get
        {
            lock (_versionRequirementLock)
            {
                return _requiredPluginVersion;
            }
        }
    }
    /// <summary>
    /// Both fields below are written only inside SetUpdateRequirementState, under
    /// _versionRequirementLock.
    /// </summary>
    private bool _updateRequired;
    private string? _requiredPluginVersion;

    /// <summary>True while a conversation is active. </summary>
    public bool IsConversationActive => _conversationActive;
    /// <summary>
    /// Set through SetConversationActive. While it is false, FlushPendingInvalidation leaves diffs
    /// in the accumulator and OnUndoRedo sends no scene/undo.
    /// </summary>
    private bool _conversationActive;

    /// <summary>Fired when any non-handshake notification arrives. UI layer subscribes for message routing.
    /// (method, params).</summary>
    public event Action<string, JsonElement?>? MessageReceived;
    /// <summary>
    /// ScheduleFlush replaces this on each event. Cancelling the old source restarts the 200 ms
    /// wait.
    /// </summary>
    private CancellationTokenSource? _debounceCts;

    /// <summary>True when WebSocket is open and handshake complete.</summary>
    public bool IsConnected => _ws?.State == WebSocketState.Open && _handshakeComplete;

    // --- Cached command identity (set in OnBeginCommand) ---
    private string? _currentCommandName;
    /// <summary>
    /// Tag of the outermost running command, stamped on every diff recorded while that command
    /// runs. It is null between commands.
    /// </summary>
    private string? _currentCommandInstanceTag;
    /// <summary>
    /// Incremented with Interlocked in OnBeginCommand, so the first outermost command gets "cmd-1",
    /// the next "cmd-2", and so on.
    /// </summary>
    private long _nextCommandSequence;
    /// <summary>
    /// Counts nested BeginCommand events. Only the transition from 0 to 1 assigns a new name and
    /// tag.
    /// </summary>
    private int _commandNestingDepth;

    // --- Cached document info (refreshed on document events) ---
    private string _cachedUnits = "unknown";
    /// <summary>
    /// Values sent in hello when no document has been read yet. OnDocClosing puts units and
    /// tolerance back to these values.
    /// </summary>
    private double _cachedTolerance = 0.01;

    /// <summary>Start maintaining a connection. Call once after plugin loads (after auth).</summary>
    public void Start(string url)
    {
        // A disposed connection cannot be started again, because its semaphores and token sources
        // are already disposed.
        if (_disposed) return;
        ShutdownTrace.Mark("connection:start");

        // Clears what a previous session left behind: the stop latch, displacement and busy flags,
        // rejection code, activation flag and update requirement. Retry and later Stop calls then
        // behave as on the first start.
        _isShuttingDown = false;
        _stopRequested = 0;
        _displaced = false;
        _busyElsewhere = false;
        _lastHandshakeRejectionCode = null;
        _isPendingActivation = false;
        SetUpdateRequirementState(false, null);
        // A fresh source for each start, since Stop cancels the previous one and a cancelled
        // source cannot be reused.
        _cts = new CancellationTokenSource();
        // Read before connecting so that the hello sent by ConnectOnce carries the active
        // document's units, tolerance and id.
        RefreshCachedDocInfo();
        SubscribeDocEvents();

        // Document open/switch (covers new, open, close-with-fallback)
        RhinoDoc.EndOpenDocument += OnDocChanged;
        // Active document changed (covers document switch between open documents)
        RhinoDoc.ActiveDocumentChanged += OnDocChanged;
        // Document closing — reset cached units and tolerance
        RhinoDoc.CloseDocument += OnDocClosing;

        // Not awaited. Start returns once ConnectLoop reaches its first incomplete await, and the
        // attempt continues in the background.
        ConnectLoop(url, _cts.Token);
    }

    /// <summary>Stop maintaining the connection. Call when plugin unloads.</summary>
    public void Stop()
    {
        // The reason "plugin_shutdown" becomes the description in the WebSocket close frame.
        Stop("plugin_shutdown");
    }

    /// <summary>
    /// Same teardown as Stop, using the caller's reason for the close frame and the trace marks
    /// around it.
    /// </summary>
    public void BeginShutdown(string reason)
    {
        ShutdownTrace.Mark($"connection:begin-shutdown:{reason}");
        Stop(reason);
        ShutdownTrace.Mark($"connection:begin-shutdown:{reason}:done");
    }

    private void Stop(string reason)
    {
        // Only the first caller after a Start gets past this line, so events are unhooked and the
        // socket is torn down once. Later calls return at once.
        if (Interlocked.Exchange(ref _stopRequested, 1) == 1) return;
        ShutdownTrace.Mark($"connection:stop:{reason}:start");
        // Set first, so handlers still running on other threads see shutdown and stop posting UI
        // events.
        _isShuttingDown = true;
        UnsubscribeDocEvents();
        RhinoDoc.EndOpenDocument -= OnDocChanged;
        RhinoDoc.ActiveDocumentChanged -= OnDocChanged;
        RhinoDoc.CloseDocument -= OnDocClosing;

        try
        {
            // Sends a close frame only on an open socket. CloseOutputAsync is not awaited and its
            // fault is observed by the empty continuation, because Abort below ends the socket
            // either way.
            if (_ws?.State == WebSocketState.Open)
            {
                Log.Info($"Closing WebSocket: {reason}");
                _ = _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, reason, CancellationToken.None)
                    .ContinueWith(_ => { }, TaskContinuationOptions.OnlyOnFaulted);
            }
        }
        catch { }

        // Cancels a pending debounced flush, so no scene/invalidated is built after teardown
        // starts.
        _debounceCts?.Cancel();
        // Cancelling makes the pending ConnectAsync or ReceiveAsync throw
        // OperationCanceledException, which ConnectLoop treats as a quiet exit with no
        // Disconnected event.
        _cts?.Cancel();
        // Abort errors are ignored. The socket is disposed and dropped either way.
        try { _ws?.Abort(); } catch { }
        _ws?.Dispose();
        _ws = null;
        // From here IsConnected reports false, even before the background tasks finish.
        _handshakeComplete = false;
        SetUpdateRequirementState(false, null);
        ShutdownTrace.Mark($"connection:stop:{reason}:done");
    }

    /// <summary>
    /// Sends a JSON-RPC 2.0 notification with no id. It returns silently when the socket is not
    /// open, so callers can fire and forget.
    /// </summary>
    public async Task SendNotificationAsync(string method, object? @params)
    {
        if (_ws?.State != WebSocketState.Open) return;

        // For example, method "agent/abort" with null params serializes to
        // {"jsonrpc":"2.0","method":"agent/abort"}, because JsonOpts drops the null params.
        var envelope = new { jsonrpc = "2.0", method, @params };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(envelope, JsonOpts);
        await SendBytesAsync(bytes, "Send failed").ConfigureAwait(false);
    }

    /// <summary>Send invitation code redemption to server.</summary>
    public void RedeemInvitation(string code)
    {
        // Fire and forget. Any answer comes back later as an auth/activation_result notification.
        _ = SendNotificationAsync("auth/redeem_invitation", new { code });
    }

    // --- Outbound notifications (plugin → server) ---

    public void NotifyUiError(string error, string? source, int? lineno, int? colno, string? stack)
    {
        // A null error text is replaced by "Unknown JS error". Null source, position and stack
        // fields are left out of the JSON.
        _ = SendNotificationAsync("ui/error", new
        {
            error = error ?? "Unknown JS error",
            source,
            lineno,
            colno,
            stack
        });
    }

    /// <summary>
    /// A null etoVersion is omitted from the payload by JsonOpts.
    /// </summary>
    public void NotifyPluginError(string level, string message, string? etoVersion = null)
    {
        _ = SendNotificationAsync("plugin/error", new
        {
            level,
            message,
            etoVersion
        });
    }

    /// <summary>
    /// Answers the request id with the error object when one is given, otherwise with the result.
    /// Nothing is sent if the socket has closed.
    /// </summary>
    private async Task SendResponseAsync(string id, object? result, JsonRpcError? error = null)
    {
        if (_ws?.State != WebSocketState.Open) return;

        // The cast to object gives the two different anonymous types a common type, so the
        // conditional expression compiles.
        var envelope = error != null
            ? (object)new { jsonrpc = "2.0", id, error }
            : new { jsonrpc = "2.0", id, result };

        var bytes = JsonSerializer.SerializeToUtf8Bytes(envelope, JsonOpts);
        await SendBytesAsync(bytes, "Send response failed").ConfigureAwait(false);
    }

    /// <summary>
    /// Handshake messages use a {type, payload} shape rather than JSON-RPC, and they share the same
    /// send path.
    /// </summary>
    private async Task SendHandshakeAsync(string type, object payload)
    {
        if (_ws?.State != WebSocketState.Open) return;

        var envelope = new { type, payload };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(envelope, JsonOpts);
        await SendBytesAsync(bytes, "Send failed").ConfigureAwait(false);
    }

    /// <summary>Single send chokepoint — serializes WebSocket writes across all senders.</summary>
    private async Task SendBytesAsync(byte[] bytes, string logPrefix)
    {
        // The first check avoids waiting for the lock on a dead socket. The second check, after
        // the lock is taken, catches a socket that closed or was replaced while this call waited.
        if (_ws?.State != WebSocketState.Open) return;
        // Tracks whether the slot was really taken. If WaitAsync is cancelled, nothing is
        // released.
        bool acquired = false;
        try
        {
            await _sendLock.WaitAsync(_cts?.Token ?? CancellationToken.None).ConfigureAwait(false);
            acquired = true;
            if (_ws?.State != WebSocketState.Open) return;
            // Each payload goes out as one complete text message, with endOfMessage set to true.
            await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _cts?.Token ?? CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or OperationCanceledException)
        {
            // Send failures are only logged. Callers never see them, and the message is lost.
            Log.Warn($"{logPrefix}: {ex.Message}");
        }
        finally
        {
            if (acquired) _sendLock.Release();
        }
    }

    // --- Connection ---

    private async Task ConnectLoop(string url, CancellationToken ct)
    {
        // Returns without raising any event when there is no auth manager, the user is not
        // authenticated, or no token is available. Nothing here tries again later.
        var authManager = DalnoRelPlugin.Instance?.AuthManager;
        if (authManager == null || authManager.State == AuthState.NotAuthenticated)
        {
            Log.Info("Not authenticated — waiting for user to log in");
            return;
        }

        // Require a saved token
        var token = await (authManager?.GetAccessToken() ?? Task.FromResult<string?>(null)).ConfigureAwait(false);
        // An empty token is treated like a missing one, so no connection is attempted.
        if (string.IsNullOrEmpty(token))
        {
            Log.Info("No access token available — user must log in");
            return;
        }

        try
        {
            // Returns when the handshake does not reach welcome or pending activation, or when
            // ReceiveLoop ends.
            await ConnectOnce(url, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Shutdown or Stop() end here; a connect timeout goes on to raise Disconnected
            if (ct.IsCancellationRequested) return;
            // Here the linked connect source timed out but ct itself was not cancelled, so
            // execution falls through and raises Disconnected.
            Log.Warn("Connection timed out");
        }
        catch (HandshakeRejectedException ex)
        {
            // A rejected handshake records its code for LastHandshakeRejectionCode, shows the
            // error on the UI thread and returns without raising Disconnected.
            _handshakeComplete = false;
            _lastHandshakeRejectionCode = ex.Code;
            var code = ex.Code;
            var msg  = ex.Message;
            // Skip UI invocation if shutdown is already in progress
            if (!_isShuttingDown)
                Rhino.RhinoApp.InvokeOnUiThread(() => HandshakeRejected?.Invoke(code, msg));
            return;
        }
        catch (WebSocketException ex) when (ex.Message.Contains("close handshake", StringComparison.OrdinalIgnoreCase))
        {
            // Server closed connection during handshake
            Log.Info("Server went away (likely restarting or shutting down)");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warn($"Connection failed: {ex.Message}");
        }

        // If we reach here, connection was lost (unless shutting down or displaced)
        if (ct.IsCancellationRequested || _isShuttingDown) return;
        // Displacement and busy-elsewhere have already told the UI, so a second Disconnected event
        // would contradict their message.
        if (_displaced || _busyElsewhere) return;

        // Fire Disconnected event
        _handshakeComplete = false;
        // The UI dispatch is wrapped in a try, so a failure to post cannot escape the background
        // task.
        try { if (!_isShuttingDown) Rhino.RhinoApp.InvokeOnUiThread(() => Disconnected?.Invoke()); } catch { }
    }

    private async Task ConnectOnce(string url, CancellationToken ct)
    {
        // A ClientWebSocket can connect only once, so each attempt disposes the old socket and
        // builds a new one.
        _ws?.Dispose();
        _ws = new ClientWebSocket();
        // Sends protocol-level pings every 30 seconds, which keeps idle connections from being
        // dropped by intermediaries.
        _ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
        _handshakeComplete = false;

        Log.Info($"Connecting to {url}...");
        // Cancelled by either Stop through ct or by ConnectTimeout after 5 seconds. The using
        // statement disposes it when ConnectOnce returns.
        using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        connectCts.CancelAfter(ConnectTimeout);
        await _ws.ConnectAsync(new Uri(url), connectCts.Token).ConfigureAwait(false);
        Log.Info("WebSocket connected, sending handshake...");

        // The hello must be the first message the server receives. The replies are read by the
        // loop below.
        await SendHello().ConfigureAwait(false);

        var welcomeReceived = false;
        var pendingActivationReceived = false;

        // Messages larger than 4096 bytes arrive over several reads and are joined in handshakeMs
        // until EndOfMessage.
        var handshakeBuffer = new byte[4096];
        using var handshakeMs = new System.IO.MemoryStream();

        // Keeps reading until a welcome, pending activation or error envelope arrives. Envelopes
        // of any other type are ignored.
        while (_ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            // Collect full frame
            handshakeMs.SetLength(0);
            WebSocketReceiveResult result;
            do
            {
                result = await _ws.ReceiveAsync(new ArraySegment<byte>(handshakeBuffer), ct).ConfigureAwait(false);
                // A close during the handshake returns normally with neither flag set, so
                // ConnectLoop treats it as a lost connection and raises Disconnected.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    LogServerClose("during handshake");
                    return;
                }
                handshakeMs.Write(handshakeBuffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            var json = Encoding.UTF8.GetString(handshakeMs.ToArray());
            // A message that is not valid JSON throws out of ConnectOnce. ConnectLoop's general
            // handler logs it as "Connection failed".
            var envelope = JsonSerializer.Deserialize<HandshakeEnvelope>(json, JsonOpts);
            // A null envelope is skipped and the next message is read.
            if (envelope == null) continue;
            {
                if (envelope.Type == "connect/welcome")
                {
                    welcomeReceived = true;
                    // HandleWelcomeEnvelope marks the handshake complete and raises Connected
                    // before the receive loop starts.
                    HandleWelcomeEnvelope(envelope);
                    // Exit handshake loop — onward to ReceiveLoop
                    break;
                }

                if (envelope.Type == "connect/pending_activation")
                {
                    // The receive loop still runs after this break, with _handshakeComplete false.
                    // IsConnected therefore stays false, but activation results and a later
                    // welcome still arrive.
                    _isPendingActivation = true;
                    pendingActivationReceived = true;
                    Log.Info("Account pending activation — showing invite code prompt");
                    if (!_isShuttingDown)
                        Rhino.RhinoApp.InvokeOnUiThread(() => PendingActivation?.Invoke());
                    break;
                }

                if (envelope.Type == "connect/error")
                {
                    // A missing or unreadable payload gives code "UNKNOWN" and message "Unknown
                    // error".
                    var err = envelope.Payload.HasValue
                        ? JsonSerializer.Deserialize<ConnectErrorPayload>(envelope.Payload.Value, JsonOpts)
                        : null;
                    var code = err?.Code ?? "UNKNOWN";
                    var message = err?.Message ?? "Unknown error";
                    Log.Error($"Server rejected: {code} — {message}");
                    // BUSY_ELSEWHERE breaks out with neither welcome nor pending set, so
                    // ConnectOnce returns below without entering ReceiveLoop.
                    if (code == "BUSY_ELSEWHERE")
                    {
                        // Notify UI, then exit. ConnectLoop sees _busyElsewhere and skips the Disconnected event.
                        Log.Info($"Busy elsewhere: handshakeErrorCode=BUSY_ELSEWHERE");
                        _busyElsewhere = true;
                        if (!_isShuttingDown)
                            Rhino.RhinoApp.InvokeOnUiThread(() => BusyElsewhere?.Invoke(message));
                        break;
                    }
                    // Every other error code goes to the HandshakeRejectedException handler in
                    // ConnectLoop.
                    throw new HandshakeRejectedException(code, message);
                }
            }
        }

        // Reached without a flag after a busy-elsewhere break, or when the socket left Open or ct
        // was cancelled.
        if (!welcomeReceived && !pendingActivationReceived) return;

        // Run the receive loop on the thread pool until the connection ends.
        await Task.Run(() => ReceiveLoop(ct), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Fetches the access token again at send time rather than reusing the one ConnectLoop checked.
    /// </summary>
    private async Task SendHello()
    {
        var authManager = DalnoRelPlugin.Instance?.AuthManager;
        // A null token is sent as an empty string.
        var token = await (authManager?.GetAccessToken() ?? Task.FromResult<string?>(null)).ConfigureAwait(false);
        // Platform is reported only as "win" or "mac". Units, tolerance and document id come from
        // the cached fields.
        var hello = new HelloPayload
        {
            PluginVersion = DalnoRelPlugin.Instance?.Version ?? "unknown",
            RhinoVersion = Rhino.RhinoApp.Version.ToString(),
            RhinoSr = Rhino.RhinoApp.ExeServiceRelease,
            Platform = OperatingSystem.IsWindows() ? "win" : "mac",
            EtoVersion = typeof(Eto.Forms.Application).Assembly.GetName().Version?.ToString() ?? "unknown",
            DotnetVersion = Environment.Version.ToString(),
            BuildConfig = "prod",
            Units = _cachedUnits,
            Tolerance = _cachedTolerance,
            Token = token ?? "",
            DocumentId = _cachedDocumentId,
        };
        // Sent in the {type, payload} handshake shape with type connect/hello.
        await SendHandshakeAsync("connect/hello", hello).ConfigureAwait(false);
    }

    /// <summary>
    /// Filled by RefreshCachedDocInfo, or by HandleOpsRequest once the identity is ensured. It is
    /// sent in the hello and in the document notifications.
    /// </summary>
    private string? _cachedDocumentId;

    /// <summary>Refresh cached document info from the active document.</summary>
    private void RefreshCachedDocInfo()
    {
        // With no active document, the previous cached values stay as they are.
        var doc = RhinoDoc.ActiveDoc;
        if (doc is null)
        {
            return;
        }

        _cachedUnits = doc.ModelUnitSystem.ToString();
        _cachedTolerance = doc.ModelAbsoluteTolerance;
        _cachedDocumentId = DocumentIdentity.GetDocumentId(doc);
    }

    // --- Document events (switching, opening, closing) ---

    private void OnDocChanged(object? sender, DocumentEventArgs e)
    {
        // Sends document/changed only when the id differs, so re-activating the same document
        // sends nothing. Nothing is sent while disconnected.
        var previousId = _cachedDocumentId;
        RefreshCachedDocInfo();
        if (IsConnected && _cachedDocumentId != previousId)
        {
            _ = SendNotificationAsync("document/changed", new { documentId = _cachedDocumentId });
        }
    }

    private void OnDocClosing(object? sender, DocumentEventArgs e)
    {
        // Only units and tolerance are reset. The document id stays until the next
        // RefreshCachedDocInfo finds an active document.
        _cachedUnits = "unknown";
        _cachedTolerance = 0.01;
    }

    // --- Receive loop ---

    private async Task ReceiveLoop(CancellationToken ct)
    {
        // Messages longer than 8192 bytes are joined in ms across several ReceiveAsync calls.
        var buffer = new byte[8192];
        using var ms = new System.IO.MemoryStream();
        // The loop ends when the socket leaves Open, ct is cancelled, a close frame arrives or a
        // receive fails.
        while (_ws?.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            // Collect full message frame
            ms.SetLength(0);
            try
            {
                WebSocketReceiveResult result;
                do
                {
                    result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // Close code 4000 without an earlier connect/displaced notification is
                        // still treated as displacement. The UI gets the default message, and
                        // ConnectLoop will skip Disconnected.
                        if ((int?)_ws?.CloseStatus == 4000 && !_displaced)
                        {
                            _displaced = true;
                            Log.Warn($"Displacement inferred by close code: closeStatus=4000, reason=close_code_fallback");
                            var fallbackMsg = "Disconnected by another session";
                            if (!_isShuttingDown)
                            {
                                try
                                {
                                    Rhino.RhinoApp.InvokeOnUiThread(() => Displaced?.Invoke(fallbackMsg));
                                }
                                catch { }
                            }
                        }
                        // A close that follows our own Stop is not logged as a server close.
                        if (!ct.IsCancellationRequested)
                            LogServerClose();
                        // Returning ends the receive task. ConnectOnce then returns, and
                        // ConnectLoop decides whether to raise Disconnected.
                        return;
                    }
                    ms.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
            {
                // Errors are logged only when ct was not cancelled, so Stop's own cancellation
                // produces no warning.
                if (!ct.IsCancellationRequested)
                {
                    // Downgrade: WebSocketException with "close handshake" is expected shutdown noise
                    if (ex is WebSocketException && ex.Message.Contains("close handshake", StringComparison.OrdinalIgnoreCase))
                        Log.Info("Server went away (likely restarting or shutting down)");
                    else
                        Log.Warn($"WebSocket receive error: {ex.Message}");
                }
                // Breaking out leads ConnectLoop to raise Disconnected, unless the connection is
                // stopping, displaced or busy elsewhere.
                break;
            }

            var json = Encoding.UTF8.GetString(ms.ToArray());

            // A welcome can arrive here after pending activation. It completes the login as the
            // handshake loop would have done.
            if (TryHandleHandshakeEnvelope(json)) continue;

            JsonRpcEnvelope? envelope;
            try
            {
                // Messages that fail to parse as JSON-RPC are skipped without a log entry.
                envelope = JsonSerializer.Deserialize<JsonRpcEnvelope>(json, JsonOpts);
            }
            catch
            {
                continue;
            }

            if (envelope == null)
            {
                continue;
            }

            // HandleJsonRpcMessage runs on this receive thread, so it must not block. ops/commit
            // work is started and not awaited.
            HandleJsonRpcMessage(envelope);
        }
    }

    /// <summary>
    /// Returns true only for a connect/welcome envelope. Anything else, including text that is not
    /// valid JSON, returns false so JSON-RPC parsing can try it.
    /// </summary>
    private bool TryHandleHandshakeEnvelope(string json)
    {
        HandshakeEnvelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<HandshakeEnvelope>(json, JsonOpts);
        }
        catch
        {
            return false;
        }

        if (envelope?.Type != "connect/welcome")
        {
            return false;
        }

        HandleWelcomeEnvelope(envelope);
        return true;
    }

    /// <summary>
    /// Clears pending activation, because a welcome ends that state.
    /// </summary>
    private void HandleWelcomeEnvelope(HandshakeEnvelope envelope)
    {
        // Set before Connected is posted, so UI handlers find IsConnected true while the socket is
        // open.
        _handshakeComplete = true;
        _isPendingActivation = false;
        Log.Info("Logged in to server");

        // Parse welcome payload for server version compatibility
        WelcomePayload? welcome = envelope.Payload.HasValue
            ? JsonSerializer.Deserialize<WelcomePayload>(envelope.Payload.Value, JsonOpts)
            : null;

        if (!_isShuttingDown)
            Rhino.RhinoApp.InvokeOnUiThread(() => Connected?.Invoke());

        // A missing payload or missing required version clears any earlier update requirement.
        CheckVersionRequirement(welcome?.RequiredPluginVersion);
    }

    /// <summary>
    /// Sorts the close into three log lines: EndpointUnavailable reads as a server restart, 4000 as
    /// displacement, and anything else as a generic close.
    /// </summary>
    private void LogServerClose(string phase = "post-handshake")
    {
        var closeStatus = _ws?.CloseStatus;
        var closeStatusDescription = _ws?.CloseStatusDescription;
        // A blank phase yields no suffix. The default gives " (post-handshake)".
        var phaseSuffix = string.IsNullOrWhiteSpace(phase) ? string.Empty : $" ({phase})";
        if (closeStatus == WebSocketCloseStatus.EndpointUnavailable)
        {
            Log.Info($"Server is restarting{phaseSuffix}: {closeStatus} — {closeStatusDescription}");
        }
        else if ((int?)closeStatus == 4000)
        {
            Log.Info($"Displaced by another session{phaseSuffix}: {(int)closeStatus} — {closeStatusDescription}");
        }
        else
        {
            Log.Info($"Server closed connection{phaseSuffix}: {closeStatus} — {closeStatusDescription}");
        }
    }

    private void HandleJsonRpcMessage(JsonRpcEnvelope msg)
    {
        // Only a request with an id is run as a batch. An ops/commit without an id falls through
        // to the generic branch and reaches MessageReceived.
        if (msg.Method == "ops/commit" && msg.Id != null)
        {
            // Wait(0) never blocks the receive thread. When a batch holds the slot, the reply is
            // an immediate error.
            if (!_batchCommitSemaphore.Wait(0))
            {
                _ = SendResponseAsync(msg.Id, null, new JsonRpcError
                {
                    Code = -32001,
                    Message = "Batch already in progress",
                });
                return;
            }
            // Set before the batch starts, so the document events its own edits raise are skipped
            // by the diff handlers.
            _agentBatchInProgress = true;
            // Not awaited, so the receive loop keeps reading, for example a connect/displaced
            // notification or an abort, while a long batch runs.
            _ = HandleOpsRequestSafe(msg.Id, msg.Params);
        }
        else if (msg.Method == "connect/displaced")
        {
            // Server notified us before closing — expected replacement
            var displacedMessage = "Disconnected by another session";
            // Uses params.message only when params is an object and message is a string. Otherwise
            // the default text stays.
            if (msg.Params is { ValueKind: JsonValueKind.Object } displacedPayload &&
                displacedPayload.TryGetProperty("message", out var displacedMessageElement) &&
                displacedMessageElement.ValueKind == JsonValueKind.String)
            {
                displacedMessage = displacedMessageElement.GetString() ?? displacedMessage;
            }
            // The flag makes ReceiveLoop skip its close-code fallback and makes ConnectLoop skip
            // Disconnected.
            _displaced = true;
            Log.Info("Displaced by another session: closeStatus=pending, reason=notification");
            if (!_isShuttingDown)
            {
                try
                {
                    Rhino.RhinoApp.InvokeOnUiThread(() =>
                        Displaced?.Invoke(displacedMessage));
                }
                catch { }
            }
        }
        else if (msg.Method == "plugin/version_required")
        {
            try
            {
                // Parse errors are caught below and leave the current update state unchanged.
                var payload = msg.Params.HasValue
                    ? JsonSerializer.Deserialize<VersionRequiredPayload>(msg.Params.Value, JsonOpts)
                    : null;
                CheckVersionRequirement(payload?.RequiredPluginVersion);
            }
            catch (Exception ex)
            {
                Log.Warn($"Invalid plugin/version_required payload: {ex.Message}");
            }
        }
        else if (msg.Method == "auth/activation_result")
        {
            // Handle activation result from server
            if (!_isShuttingDown)
            {
                // Keeps the raw params text for the log line. Absent params log as "{}".
                var contentSummary = msg.Params?.GetRawText() ?? "{}";
                // Forward to UI layer — MessageReceived event allows subscribers to handle it
                try
                {
                    Rhino.RhinoApp.InvokeOnUiThread(() =>
                    {
                        // Checked again inside the posted action, because shutdown may begin
                        // between posting and running.
                        if (!_isShuttingDown)
                            MessageReceived?.Invoke("auth/activation_result", msg.Params);
                    });
                }
                catch { }

                // If successful, clear pending activation flag
                var success = msg.Params?.TryGetProperty("success", out var successProp) == true && successProp.GetBoolean();
                // Only a true success value clears the pending flag. A false or absent value
                // leaves it set.
                if (success)
                {
                    _isPendingActivation = false;
                }

                Log.Info($"Received auth/activation_result: {contentSummary}");
            }
        }
        else if (msg.Method != null && !_isShuttingDown)
        {
            // Any other message with a method is raised through MessageReceived on the UI thread.
            // Messages without a method, such as replies, match no branch and are dropped.
            try
            {
                Rhino.RhinoApp.InvokeOnUiThread(() =>
                {
                    if (!_isShuttingDown)
                        MessageReceived?.Invoke(msg.Method, msg.Params);
                });
            }
            catch { }
        }
    }

    /// <summary>
    /// Owns the semaphore slot taken by HandleJsonRpcMessage. The finally clears the batch flag and
    /// releases the slot on every path, including exceptions.
    /// </summary>
    private async Task HandleOpsRequestSafe(string requestId, JsonElement? @params)
    {
        try
        {
            var result = await HandleOpsRequest(@params).ConfigureAwait(false);
            // If the socket dropped during the batch, the reply is not sent, because the server
            // would have no connection to receive it on.
            if (IsConnected)
                await SendResponseAsync(requestId, result).ConfigureAwait(false);
            else
                Log.Warn($"Batch completed but connection dead — response for {requestId} dropped");
        }
        catch (Exception ex)
        {
            // Unexpected failures become JSON-RPC error -32603 carrying the exception message,
            // sent only if still connected.
            Log.Error($"HandleOpsRequest failed: {ex.Message}");
            try
            {
                if (IsConnected)
                    await SendResponseAsync(requestId, null, new JsonRpcError
                    {
                        Code = -32603,
                        Message = $"Internal error: {ex.Message}",
                    }).ConfigureAwait(false);
            }
            catch
            {
                // Connection already dead
            }
        }
        finally
        {
            // Clearing the flag also flushes any diffs queued before the batch, without waiting
            // for the debounce.
            SetAgentBatchInProgress(false);
            _batchCommitSemaphore.Release();
        }
    }

    /// <summary>
    /// Validation problems come back as a BatchResponse with ok=false and code INVALID_PARAMS,
    /// inside a normal JSON-RPC result rather than a JSON-RPC error.
    /// </summary>
    private async Task<BatchResponse> HandleOpsRequest(JsonElement? @params)
    {
        if (@params is null)
        {
            return new BatchResponse
            {
                Ok = false,
                Error = new ErrorInfo
                {
                    Code = "INVALID_PARAMS",
                    Message = "Missing params",
                },
            };
        }

        BatchRequest? batchReq;
        try
        {
            batchReq = JsonSerializer.Deserialize<BatchRequest>(@params.Value, JsonOpts);
        }
        catch (Exception ex)
        {
            return new BatchResponse
            {
                Ok = false,
                Error = new ErrorInfo
                {
                    Code = "INVALID_PARAMS",
                    Message = $"Invalid JSON: {ex.Message}",
                },
            };
        }
        // A request with no ops field is refused here. Otherwise query-only batches go to
        // RunQueryBatch and all others to RunMutationBatch with the undo-label map.
        if (batchReq?.Ops is null)
        {
            return new BatchResponse
            {
                Ok = false,
                Error = new ErrorInfo
                {
                    Code = "INVALID_PARAMS",
                    Message = "Missing 'ops' field",
                },
            };
        }

        // Route query-only batches through the query path.
        var result = OpExecutor.IsQueryOnly(batchReq)
            ? await BatchExecutor.RunQueryBatch(batchReq).ConfigureAwait(false)
            : await BatchExecutor.RunMutationBatch(batchReq, _undoLabels).ConfigureAwait(false);

        // Resolve document identity early if successful and not yet known
        if (result.Ok && _cachedDocumentId == null)
        {
            // Runs only after a successful batch while the document id is still unknown. Once an
            // id is cached, later batches skip this step.
            try
            {
                // EnsureDocumentId touches the document, so it runs on the UI thread through
                // RunOnUiThreadAsync.
                var docId = await DalnoRel.Server.BatchExecutor.RunOnUiThreadAsync(() =>
                {
                    var doc = RhinoDoc.ActiveDoc;
                    return doc != null ? DocumentIdentity.EnsureDocumentId(doc) : null;
                }).ConfigureAwait(false);

                if (docId != null)
                {
                    // The server is told about the new identity with document/identity.
                    // OnDocChanged later compares against this value.
                    _cachedDocumentId = docId;
                    // Notify server of document identity
                    _ = SendNotificationAsync("document/identity", new { documentId = _cachedDocumentId });
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"Document identity check failed: {ex.Message}");
            }
        }

        return result;
    }

    // Agent action boundary: tracks when an agent batch is running
    private volatile bool _agentBatchInProgress;
    /// <summary>
    /// Written by ConnectLoop's rejection handler and read through LastHandshakeRejectionCode.
    /// Start clears it.
    /// </summary>
    private string? _lastHandshakeRejectionCode;
    /// <summary>
    /// Set by pending activation, and cleared by a welcome or by a successful activation result.
    /// </summary>
    private volatile bool _isPendingActivation;

    /// <summary>
    /// Passing false flushes immediately, so the UI sees user changes without waiting for the 200
    /// ms debounce.
    /// </summary>
    internal void SetAgentBatchInProgress(bool inProgress)
    {
        _agentBatchInProgress = inProgress;
        if (!inProgress)
            // Batch finished — immediately invalidate so UI updates without waiting for idle
            FlushPendingInvalidation();
    }

    /// <summary>
    /// Activation sends the diffs collected while no conversation was active, since the flush kept
    /// them in the accumulator. Deactivation leaves new diffs queued.
    /// </summary>
    public void SetConversationActive(bool active)
    {
        _conversationActive = active;
        if (active) FlushPendingInvalidation();
    }

    // --- Document event subscriptions ---

    private void SubscribeDocEvents()
    {
        // Object add/delete/replace/modify
        RhinoDoc.AddRhinoObject += OnObjectAdded;
        // Each handler first returns when an agent batch is running, so only edits outside batches
        // are reported.
        RhinoDoc.DeleteRhinoObject += OnObjectDeleted;
        // An undeleted object is reported like a new one, with the undo flag taken from the
        // document.
        RhinoDoc.UndeleteRhinoObject += OnObjectAdded;   // undo of delete = object reappears
        RhinoDoc.ReplaceRhinoObject += OnObjectReplaced;
        RhinoDoc.ModifyObjectAttributes += OnObjectModified;
        // Records the transform before it happens. This handler schedules no flush of its own.
        RhinoDoc.BeforeTransformObjects += OnBeforeTransformObjects;

        // Layer events
        RhinoDoc.LayerTableEvent += OnLayerTableEvent;

        // Group events
        RhinoDoc.GroupTableEvent += OnGroupTableEvent;

        // Block definition events
        RhinoDoc.InstanceDefinitionTableEvent += OnInstanceDefinitionTableEvent;

        // Command lifecycle (fires on UI thread for direct commands, not batch ops)
        Rhino.Commands.Command.BeginCommand += OnBeginCommand;
        // BeginCommand and EndCommand drive the nesting depth and the command tag stamped on
        // diffs.
        Rhino.Commands.Command.EndCommand += OnEndCommand;

        // Undo/redo
        Rhino.Commands.Command.UndoRedo += OnUndoRedo;
    }

    /// <summary>
    /// Mirrors SubscribeDocEvents handler for handler. Stop calls it.
    /// </summary>
    private void UnsubscribeDocEvents()
    {
        RhinoDoc.AddRhinoObject -= OnObjectAdded;
        RhinoDoc.DeleteRhinoObject -= OnObjectDeleted;
        RhinoDoc.UndeleteRhinoObject -= OnObjectAdded;
        RhinoDoc.ReplaceRhinoObject -= OnObjectReplaced;
        RhinoDoc.ModifyObjectAttributes -= OnObjectModified;
        RhinoDoc.BeforeTransformObjects -= OnBeforeTransformObjects;
        RhinoDoc.LayerTableEvent -= OnLayerTableEvent;
        RhinoDoc.GroupTableEvent -= OnGroupTableEvent;
        RhinoDoc.InstanceDefinitionTableEvent -= OnInstanceDefinitionTableEvent;
        Rhino.Commands.Command.BeginCommand -= OnBeginCommand;
        Rhino.Commands.Command.EndCommand -= OnEndCommand;
        Rhino.Commands.Command.UndoRedo -= OnUndoRedo;
    }

    private void OnObjectAdded(object? sender, RhinoObjectEventArgs e)
    {
        // Skipped during agent batches, so the batch's own edits are not reported back as user
        // edits.
        if (_agentBatchInProgress) return;
        var doc = e.TheObject.Document;
        var obj = e.TheObject;

        // GetBoundingBox(true) asks for the accurate box rather than a quick estimate.
        var bbox = obj.Geometry.GetBoundingBox(true);

        // IsUndo and IsRedo record whether the add came from undo or redo of the document's
        // history.
        _diffAccumulator.AccumulateAdd(new RawObjectDiff
        {
            Id = obj.Id,
            CommandInstanceTag = _currentCommandInstanceTag,
            ObjectType = obj.ObjectType.ToString(),
            Name = obj.Attributes.Name ?? "",
            Layer = doc?.Layers[obj.Attributes.LayerIndex]?.FullPath ?? "",
            BboxMin = new[] { bbox.Min.X, bbox.Min.Y, bbox.Min.Z },
            BboxMax = new[] { bbox.Max.X, bbox.Max.Y, bbox.Max.Z },
            IsUndo = doc?.UndoActive ?? false,
            IsRedo = doc?.RedoActive ?? false,
            Metrics = ExtractGeometryMetrics(obj),
        });

        // Each event restarts the debounce, so a burst of adds produces one flush.
        ScheduleFlush();
    }

    private void OnObjectDeleted(object? sender, RhinoObjectEventArgs e)
    {
        if (_agentBatchInProgress) return;
        // A delete records only the object id and the command tag, because the object is gone.
        _diffAccumulator.AccumulateRemove(e.ObjectId.ToString(), _currentCommandInstanceTag);
        ScheduleFlush();
    }

    private void OnObjectReplaced(object? sender, RhinoReplaceObjectEventArgs e)
    {
        if (_agentBatchInProgress) return;
        var doc = e.Document;
        var newObj = e.NewRhinoObject;
        var oldObj = e.OldRhinoObject;
        // A replace reports both the old and the new bounding box and metrics, so the formatter
        // can describe the change.
        var newBb = newObj.Geometry.GetBoundingBox(true);
        var oldBb = oldObj.Geometry.GetBoundingBox(true);

        var raw = new RawObjectDiff
        {
            Id = newObj.Id,
            CommandInstanceTag = _currentCommandInstanceTag,
            ObjectType = newObj.ObjectType.ToString(),
            Name = newObj.Attributes.Name ?? "",
            Layer = doc?.Layers[newObj.Attributes.LayerIndex]?.FullPath ?? "",
            BboxMin = new[] { newBb.Min.X, newBb.Min.Y, newBb.Min.Z },
            BboxMax = new[] { newBb.Max.X, newBb.Max.Y, newBb.Max.Z },
            OldBboxMin = new[] { oldBb.Min.X, oldBb.Min.Y, oldBb.Min.Z },
            OldBboxMax = new[] { oldBb.Max.X, oldBb.Max.Y, oldBb.Max.Z },
            IsUndo = doc?.UndoActive ?? false,
            IsRedo = doc?.RedoActive ?? false,
            Metrics = ExtractGeometryMetrics(newObj),
            OldMetrics = ExtractGeometryMetrics(oldObj),
        };
        // OldObjectType is set only when the type changed, for example when a curve is replaced by
        // a brep.
        if (oldObj.ObjectType != newObj.ObjectType)
        {
            raw.OldObjectType = oldObj.ObjectType.ToString();
        }

        _diffAccumulator.AccumulateModified(raw);
        ScheduleFlush();
    }

    /// <summary>
    /// Compares old and new attributes field by field and records only the fields that changed. If
    /// none of the tracked fields changed, nothing is queued or flushed.
    /// </summary>
    private void OnObjectModified(object? sender, RhinoModifyObjectAttributesEventArgs e)
    {
        if (_agentBatchInProgress) return;
        var doc = e.Document;
        var oldAttr = e.OldAttributes;
        var newAttr = e.NewAttributes;
        var bbox = e.RhinoObject.Geometry.GetBoundingBox(true);

        var raw = new RawAttributeDiff
        {
            Id = e.RhinoObject.Id,
            CommandInstanceTag = _currentCommandInstanceTag,
            ObjectType = e.RhinoObject.ObjectType.ToString(),
            Name = e.RhinoObject.Attributes.Name ?? "",
            Layer = doc?.Layers[e.RhinoObject.Attributes.LayerIndex]?.FullPath ?? "",
            BboxMin = new[] { bbox.Min.X, bbox.Min.Y, bbox.Min.Z },
            BboxMax = new[] { bbox.Max.X, bbox.Max.Y, bbox.Max.Z },
        };

        var changed = false;

        // Layer names are resolved only when the document is known. Without a document, a layer
        // change goes unrecorded.
        if (oldAttr.LayerIndex != newAttr.LayerIndex && doc is not null)
        {
            raw.OldLayerName = doc.Layers[oldAttr.LayerIndex]?.FullPath ?? "";
            raw.NewLayerName = doc.Layers[newAttr.LayerIndex]?.FullPath ?? "";
            changed = true;
        }
        if (oldAttr.Name != newAttr.Name)
        {
            raw.OldName = oldAttr.Name ?? "";
            raw.NewName = newAttr.Name ?? "";
            changed = true;
        }
        if (oldAttr.ColorSource != newAttr.ColorSource)
        {
            raw.OldColorSource = ToColorSourceValue(oldAttr.ColorSource);
            raw.NewColorSource = ToColorSourceValue(newAttr.ColorSource);
            changed = true;
        }
        // The object color matters only when one side takes its color from the object. A color
        // change while the color comes from the layer is ignored.
        var oldUsesObject = oldAttr.ColorSource == ObjectColorSource.ColorFromObject;
        var newUsesObject = newAttr.ColorSource == ObjectColorSource.ColorFromObject;
        if ((oldUsesObject || newUsesObject) && oldAttr.ObjectColor != newAttr.ObjectColor)
        {
            // Formats as hex RGB. For example, R=255, G=128, B=0 gives "#FF8000". Alpha is left
            // out.
            raw.OldColor = $"#{oldAttr.ObjectColor.R:X2}{oldAttr.ObjectColor.G:X2}{oldAttr.ObjectColor.B:X2}";
            raw.NewColor = $"#{newAttr.ObjectColor.R:X2}{newAttr.ObjectColor.G:X2}{newAttr.ObjectColor.B:X2}";
            changed = true;
        }
        // A change of either the material index or the material source is reported, both described
        // through ResolveMaterialDisplay.
        if (doc is not null &&
            (oldAttr.MaterialIndex != newAttr.MaterialIndex ||
             oldAttr.MaterialSource != newAttr.MaterialSource))
        {
            raw.OldMaterial = ResolveMaterialDisplay(doc, oldAttr);
            raw.NewMaterial = ResolveMaterialDisplay(doc, newAttr);
            changed = true;
        }
        if (oldAttr.Visible != newAttr.Visible)
        {
            raw.OldVisible = oldAttr.Visible;
            raw.NewVisible = newAttr.Visible;
            changed = true;
        }
        // Locked is derived from Mode. Switching between modes other than Locked records no lock
        // change.
        var oldLocked = oldAttr.Mode == Rhino.DocObjects.ObjectMode.Locked;
        var newLocked = newAttr.Mode == Rhino.DocObjects.ObjectMode.Locked;
        if (oldLocked != newLocked)
        {
            raw.OldLocked = oldLocked;
            raw.NewLocked = newLocked;
            changed = true;
        }
        // Uses a tolerance of 1e-6. For example, 0.25 against 0.2500001 differs by 1e-7 and is not
        // recorded.
        if (Math.Abs(oldAttr.PlotWeight - newAttr.PlotWeight) > 0.000001)
        {
            raw.OldPlotWeight = oldAttr.PlotWeight;
            raw.NewPlotWeight = newAttr.PlotWeight;
            changed = true;
        }

        if (!changed) return;

        _diffAccumulator.AccumulateAttribute(raw);

        ScheduleFlush();
    }

    private void OnBeforeTransformObjects(object? sender, RhinoTransformObjectsEventArgs e)
    {
        if (_agentBatchInProgress) return;

        // The copy flag and grip-edit flag let the formatter tell a move from a copy or a
        // control-point edit.
        var record = new RawTransformRecord
        {
            CommandInstanceTag = _currentCommandInstanceTag,
            ObjectIds = new Guid[e.ObjectCount],
            IsCopy = e.ObjectsWillBeCopied,
            IsGripEdit = e.GripCount > 0,
        };

        // Serialize transform matrix (16 doubles, row-major)
        var xf = e.Transform;
        record.MatrixElements = new[] {
            xf.M00, xf.M01, xf.M02, xf.M03,
            xf.M10, xf.M11, xf.M12, xf.M13,
            xf.M20, xf.M21, xf.M22, xf.M23,
            xf.M30, xf.M31, xf.M32, xf.M33
        };

        // Ids are filled in event order, and each id gets its pre-transform bounding box.
        for (int i = 0; i < e.ObjectCount; i++)
        {
            var obj = e.Objects[i];
            record.ObjectIds[i] = obj.Id;
            var bb = obj.Geometry.GetBoundingBox(true);
            record.PreBboxes[obj.Id] = (
                new[] { bb.Min.X, bb.Min.Y, bb.Min.Z },
                new[] { bb.Max.X, bb.Max.Y, bb.Max.Z });
        }

        // Stays in the accumulator until a flush triggered by another event or by the end of a
        // batch or conversation.
        _diffAccumulator.AccumulateTransform(record);
    }

    /// <summary>
    /// The name falls back in this order: new full path, new name, old full path, old name, then
    /// "".
    /// </summary>
    private void OnLayerTableEvent(object? sender, LayerTableEventArgs e)
    {
        if (_agentBatchInProgress) return;
        var raw = new RawLayerDiff
        {
            Event = ToLayerEventName(e.EventType),
            Name = e.NewState?.FullPath ?? e.NewState?.Name ?? e.OldState?.FullPath ?? e.OldState?.Name ?? "",
        };

        // Object counts come from the active document rather than the event's document.
        var doc = RhinoDoc.ActiveDoc;
        if (doc != null && e.NewState != null)
        {
            var newIdx = e.NewState.Index;
            // Counts the objects on the layer as it is after the event.
            raw.ObjectCountAfter = doc.Objects.FindByLayer(doc.Layers[newIdx])?.Length ?? 0;
        }

        if (e.EventType == LayerTableEventType.Added)
        {
            // A newly added layer always starts at zero objects.
            raw.ObjectCountBefore = 0;
        }
        else if (e.EventType == LayerTableEventType.Deleted && e.OldState != null && doc != null)
        {
            // For a deletion, the count is taken from the old layer state.
            raw.ObjectCountBefore = doc.Objects.FindByLayer(e.OldState)?.Length ?? 0;
        }

        // Only properties that differ go into the changes map. When nothing tracked differs,
        // Changes stays unset.
        if (e.EventType == LayerTableEventType.Modified && e.OldState != null && e.NewState != null)
        {
            var changes = new Dictionary<string, object?>();
            if (e.OldState.FullPath != e.NewState.FullPath)
                changes["name"] = new { old = e.OldState.FullPath, @new = e.NewState.FullPath };
            if (e.OldState.Color != e.NewState.Color)
                changes["color"] = new
                {
                    old = $"#{e.OldState.Color.R:X2}{e.OldState.Color.G:X2}{e.OldState.Color.B:X2}",
                    @new = $"#{e.NewState.Color.R:X2}{e.NewState.Color.G:X2}{e.NewState.Color.B:X2}",
                };
            if (e.OldState.IsVisible != e.NewState.IsVisible)
                changes["visible"] = new { old = e.OldState.IsVisible, @new = e.NewState.IsVisible };
            if (e.OldState.IsLocked != e.NewState.IsLocked)
                changes["locked"] = new { old = e.OldState.IsLocked, @new = e.NewState.IsLocked };
            // Parent layer ids are reported as Guid strings. An empty Guid string means no parent.
            if (e.OldState.ParentLayerId != e.NewState.ParentLayerId)
                changes["parent"] = new { old = e.OldState.ParentLayerId.ToString(), @new = e.NewState.ParentLayerId.ToString() };
            if (changes.Count > 0) raw.Changes = changes;
        }

        _diffAccumulator.AccumulateLayerChange(raw);
        ScheduleFlush();
    }

    /// <summary>
    /// Records the group index, and the name when the document is known.
    /// </summary>
    private void OnGroupTableEvent(object? sender, GroupTableEventArgs e)
    {
        if (_agentBatchInProgress) return;
        var doc = RhinoDoc.ActiveDoc;
        var raw = new RawGroupDiff
        {
            Event = ToGroupEventName(e.EventType),
            Index = e.GroupIndex,
        };

        if (doc is not null)
        {
            var group = doc.Groups.FindIndex(e.GroupIndex);
            raw.Name = group?.Name ?? "";

            // Deleted groups report no members, since there is nothing left to list.
            if (e.EventType != GroupTableEventType.Deleted)
            {
                var memberIds = doc.Groups.GroupMembers(e.GroupIndex);
                if (memberIds != null)
                {
                    foreach (var obj in memberIds)
                        raw.Members.Add(obj.Id.ToString());
                }
            }
        }

        _diffAccumulator.AccumulateGroupChange(raw);
        ScheduleFlush();
    }

    /// <summary>
    /// Only Added block definitions are reported. Modified and deleted definition events are
    /// ignored here.
    /// </summary>
    private void OnInstanceDefinitionTableEvent(object? sender, InstanceDefinitionTableEventArgs e)
    {
        if (_agentBatchInProgress) return;
        if (e.EventType != InstanceDefinitionTableEventType.Added) return;
        var def = e.NewState;
        if (def is null) return;

        var doc = RhinoDoc.ActiveDoc;
        var refCount = 0;
        if (doc is not null)
        {
            // The reference count falls back to 0 when GetReferences returns null or no document
            // is active.
            var refs = def.GetReferences(0);
            refCount = refs?.Length ?? 0;
        }

        _diffAccumulator.AccumulateBlockDefinitionChange(new RawBlockDefinitionDiff
        {
            Event = "added",
            Name = def.Name,
            InstanceCountAfter = refCount,
        });
        ScheduleFlush();
    }

    // --- Command lifecycle (direct commands, not batch ops) ---

    // Depth is incremented in BeginCommand, decremented in EndCommand.
    // Nested commands fire events with depth > 1, so only the outermost command is tracked.
    private void OnBeginCommand(object? sender, CommandEventArgs e)
    {
        // Only the outermost command, at depth 1, gets a name and tag. Nested commands keep their
        // parent's tag.
        _commandNestingDepth++;
        if (_commandNestingDepth == 1)
        {
            _currentCommandName = e.CommandEnglishName;
            // For example, the third outermost command since load gets the tag "cmd-3".
            _currentCommandInstanceTag = $"cmd-{Interlocked.Increment(ref _nextCommandSequence)}";
        }
    }

    /// <summary>
    /// Records the result only when the outermost command ends, then decrements the depth. The
    /// clamp stops an unmatched EndCommand from driving the depth below zero.
    /// </summary>
    private void OnEndCommand(object? sender, CommandEventArgs e)
    {
        if (_commandNestingDepth == 1 && _currentCommandInstanceTag != null)
        {
            var doc = RhinoDoc.ActiveDoc;
            lock (_completedCommandsLock)
            {
                // The name falls back to the event's name. The undo and redo flags are read at the
                // moment the command ends.
                _completedCommands[_currentCommandInstanceTag] = (
                    _currentCommandName ?? e.CommandEnglishName,
                    e.CommandResult.ToString(),
                    doc?.UndoActive ?? false,
                    doc?.RedoActive ?? false);
            }
            // Cleared so that diffs from events after this command are not attributed to it.
            _currentCommandName = null;
            _currentCommandInstanceTag = null;
        }
        _commandNestingDepth--;
        if (_commandNestingDepth < 0) _commandNestingDepth = 0;
    }

    /// <summary>
    /// Debounces: every event cancels the previous wait. Events at 0, 150 and 300 ms therefore lead
    /// to a single flush at about 500 ms.
    /// </summary>
    private void ScheduleFlush()
    {
        // Cancels and disposes the previous source before making a new one, so at most one delay
        // task stays live.
        _debounceCts?.Cancel();
        _debounceCts?.Dispose();
        _debounceCts = new CancellationTokenSource();
        var token = _debounceCts.Token;
        // The delay task runs on the thread pool, so FlushPendingInvalidation may run off the UI
        // thread.
        _ = Task.Run(async () =>
        {
            try
            {
                // 200ms debounce: batch rapid-fire events
                await Task.Delay(200, token).ConfigureAwait(false);

                // Flush if not cancelled (new event resets the timer)
                if (!token.IsCancellationRequested)
                    FlushPendingInvalidation();
            }
            catch (OperationCanceledException)
            {
                // Canceled (normal path: new event arrived during delay)
            }
        }, token);
    }

    /// <summary>
    /// Returns early, keeping the diffs, when nothing is queued, the connection is down or no
    /// conversation is active. Otherwise it drains everything and sends one scene/invalidated.
    /// </summary>
    private void FlushPendingInvalidation()
    {
        if (_diffAccumulator.IsEmpty) return;
        if (!IsConnected || !_conversationActive) return;

        var drained = _diffAccumulator.Drain();

        Dictionary<string, (string Name, string Result, bool IsUndoRecord, bool IsRedoRecord)> commands;
        lock (_completedCommandsLock)
        {
            // Copies the map and then clears it under the lock, so each completed command is
            // reported in exactly one flush.
            commands = new Dictionary<string, (string Name, string Result, bool IsUndoRecord, bool IsRedoRecord)>(_completedCommands);

            // A still-running command is added to the copy as "InProgress", so diffs tagged with
            // it can be attributed. It is not stored back.
            if (_currentCommandInstanceTag != null && _currentCommandName != null)
            {
                commands[_currentCommandInstanceTag] = (_currentCommandName, "InProgress", false, false);
            }

            _completedCommands.Clear();
        }

        // Format may return null, and then nothing is sent. The drained diffs are not put back.
        var notification = SceneDiffFormatter.Format(drained, commands);
        if (notification is null) return;

        _ = SendNotificationAsync("scene/invalidated", notification);
    }

    /// <summary>
    /// Maps the enum to snake_case event names. Unknown values fall back to the lower-cased enum
    /// name.
    /// </summary>
    private static string ToLayerEventName(LayerTableEventType eventType) => eventType switch
    {
        LayerTableEventType.Current => "current_changed",
        LayerTableEventType.Added => "added",
        LayerTableEventType.Deleted => "deleted",
        LayerTableEventType.Modified => "modified",
        LayerTableEventType.Sorted => "sorted",
        _ => eventType.ToString().ToLowerInvariant(),
    };

    private static string ToGroupEventName(GroupTableEventType eventType) => eventType switch
    {
        GroupTableEventType.Added => "added",
        GroupTableEventType.Deleted => "deleted",
        GroupTableEventType.Modified => "modified",
        _ => eventType.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// Maps color sources to "layer", "object" or "parent". Any other value falls back to its
    /// lower-cased name.
    /// </summary>
    private static string ToColorSourceValue(ObjectColorSource source) => source switch
    {
        ObjectColorSource.ColorFromLayer => "layer",
        ObjectColorSource.ColorFromObject => "object",
        ObjectColorSource.ColorFromParent => "parent",
        _ => source.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// Reports material origin: layer or parent by name of the source, or the material's name when
    /// it comes from the object. For example, MaterialFromObject with index -1 gives "".
    /// </summary>
    private static string ResolveMaterialDisplay(RhinoDoc doc, ObjectAttributes attr)
    {
        return attr.MaterialSource switch
        {
            ObjectMaterialSource.MaterialFromLayer => "layer",
            ObjectMaterialSource.MaterialFromParent => "parent",
            ObjectMaterialSource.MaterialFromObject =>
                attr.MaterialIndex < 0 ? "" : (doc.Materials[attr.MaterialIndex]?.Name ?? ""),
            _ => attr.MaterialSource.ToString().ToLowerInvariant(),
        };
    }

    /// <summary>Extract geometry-specific metrics for scene diffs.
    /// Returns a dict with useful fields per object type, or null if no relevant metrics.</summary>
    private static Dictionary<string, object?>? ExtractGeometryMetrics(RhinoObject? obj)
    {
        // No object means no metrics, and null is returned rather than an empty map.
        if (obj is null) return null;

        // Only the first matching geometry branch adds fields. Numeric results are rounded to six
        // places, so a length of 12.3456789 becomes 12.345679.
        var metrics = new Dictionary<string, object?>();
        var geo = obj.Geometry;

        // Curve-specific
        if (geo is Rhino.Geometry.Curve curve)
        {
            metrics["length"] = Math.Round(curve.GetLength(), 6);
            metrics["closed"] = curve.IsClosed;
            metrics["planar"] = curve.IsPlanar();
            metrics["degree"] = curve.Degree;
        }
        // Brep-specific
        else if (geo is Rhino.Geometry.Brep brep)
        {
            metrics["faces"] = brep.Faces.Count;
            metrics["edges"] = brep.Edges.Count;
            metrics["solid"] = brep.IsSolid;
            // Only compute area for small Breps — expensive for complex surfaces
            if (brep.Faces.Count <= 50)
            {
                // Area is computed only for breps with 50 faces or fewer. If Compute returns null,
                // area is stored as null.
                using var amp = Rhino.Geometry.AreaMassProperties.Compute(brep);
                metrics["area"] = amp is not null ? Math.Round(amp.Area, 6) : (double?)null;
            }
            else
            {
                metrics["area"] = null;
            }
        }
        // Mesh-specific
        else if (geo is Rhino.Geometry.Mesh mesh)
        {
            metrics["verts"] = mesh.Vertices.Count;
            metrics["faces"] = mesh.Faces.Count;
        }
        // Extrusion
        else if (geo is Rhino.Geometry.Extrusion ext)
        {
            metrics["solid"] = ext.IsSolid;
            metrics["profiles"] = ext.ProfileCount;
        }
        // SubD
        else if (geo is Rhino.Geometry.SubD subd)
        {
            metrics["verts"] = subd.Vertices.Count;
            metrics["faces"] = subd.Faces.Count;
        }
        // PointCloud
        else if (geo is Rhino.Geometry.PointCloud cloud)
        {
            metrics["count"] = cloud.Count;
        }
        // Point
        else if (geo is Rhino.Geometry.Point)
        {
            // A single point object always reports count 1.
            metrics["count"] = 1;
        }

        // Instance object (block insert) — add definition name
        if (obj is InstanceObject inst)
        {
            // Block instances get def_name on top of any geometry fields. A missing definition
            // gives "".
            metrics["def_name"] = inst.InstanceDefinition?.Name ?? "";
        }

        // An object whose geometry matches no branch and that is not an instance yields null
        // rather than an empty map.
        return metrics.Count > 0 ? metrics : null;
    }

    /// <summary>On the end of an undo, notifies the server via scene/undo,
    /// and aborts a running agent batch via agent/abort.</summary>
    private void OnUndoRedo(object? sender, Rhino.Commands.UndoRedoEventArgs e)
    {
        // Acts only on the end of an undo. Begin-undo and redo events are ignored.
        if (!e.IsEndUndo) return;

        var sn = e.UndoSerialNumber;
        // Removes the label so that the map keeps only records not yet undone. A missing entry
        // becomes "".
        _undoLabels.TryRemove(sn, out var label);

        var labelContent = label ?? "";
        Log.Info($"Undo detected: sn={sn}, label=\"{labelContent}\", batchInProgress={_agentBatchInProgress}");

        // If undo happened while HandleOpsRequest is still executing,
        // send agent/abort immediately so the server cancels the pending batch.
        if (_agentBatchInProgress)
        {
            Log.Info("Undo during active batch — sending agent/abort");
            // Abort is sent even when no conversation is active, so the server stops the running
            // batch.
            _ = SendNotificationAsync("agent/abort", null);
        }

        // Only report to the server while a conversation is active.
        if (!_conversationActive) return;

        // Only labels with the prefix count as agent records. The step and command may still be
        // null.
        var (isAgentRecord, agentStepNumber, agentCommand) = ParseUndoLabel(labelContent);

        if (agentCommand != null)
            Log.Info($"Undo of agent action: {agentCommand}");

        // Snake-case keys. agent_step is omitted from the JSON when it is null, because JsonOpts
        // drops nulls.
        var payload = new { is_agent_record = isAgentRecord, agent_step = agentStepNumber };
        Log.Info($"Sending scene/undo: is_agent_record={isAgentRecord}, agent_step={agentStepNumber?.ToString() ?? "null"}");
        _ = SendNotificationAsync("scene/undo", payload);
    }

    private static (bool IsAgentRecord, int? AgentStepNumber, string? AgentCommand) ParseUndoLabel(string label)
    {
        // Labels have the form "DalnoRel|step=N|command". For example "DalnoRel|step=3|Move"
        // gives (true, 3, "Move"). A label without the prefix gives (false, null, null). A
        // prefixed label without a valid step= part still counts as an agent record with a null
        // step.
        if (!label.StartsWith(UndoLabelPrefix, StringComparison.Ordinal))
            return default;

        // Splits off the step part and keeps the rest as the command, so a command that contains
        // '|' stays whole. "DalnoRel|step=x|Move" gives step null and command "Move".
        var scope = label[UndoLabelPrefix.Length..];
        var parts = scope.Split('|', 2);
        int? stepNumber = null;
        var tokens = parts[0].Split('=', 2);
        if (tokens.Length == 2 && tokens[0] == "step" && int.TryParse(tokens[1], out var stepValue))
            stepNumber = stepValue;

        var command = parts.Length > 1 && !string.IsNullOrWhiteSpace(parts[1]) ? parts[1] : null;

        return (true, stepNumber, command);
    }

    // --- Lifecycle ---

    /// <summary>Retry connection immediately (user-initiated Retry button). Stops the current
    /// connection, then starts a fresh one.</summary>
    public void Retry()
    {
        // Retry is user-driven. The wait for the server is cut short by Stop before the new start.
        Log.Info("Reconnect initiated by user");

        // Stop triggers ct cancellation + WebSocket Abort, which snaps the pending receive/connect
        // call with OperationCanceledException. ConnectLoop's catch clauses swallow cancellation.
        Stop("plugin_retry");

        // Start clears the stop latch, so this new session can be stopped again later.
        Start(Config.ServerUrl);
    }

    /// <summary>
    /// Compares with System.Version, so parts are numeric: "1.2" is below "1.10.0" and triggers an
    /// update. If either side cannot be parsed, the requirement is cleared.
    /// </summary>
    private void CheckVersionRequirement(string? requiredVersion)
    {
        if (string.IsNullOrEmpty(requiredVersion))
        {
            SetUpdateRequirementState(false, null);
            return;
        }

        // When no plugin instance is available, "0.0.0" is used, which is below any valid
        // requirement.
        var currentVersionRaw = DalnoRelPlugin.Instance?.Version ?? "0.0.0";
        if (!Version.TryParse(currentVersionRaw, out var currentVer))
        {
            Log.Warn($"Failed to parse plugin version: '{currentVersionRaw}'");
            SetUpdateRequirementState(false, null);
            return;
        }

        if (!Version.TryParse(requiredVersion, out var requiredVer))
        {
            Log.Warn($"Failed to parse required plugin version: '{requiredVersion}'");
            SetUpdateRequirementState(false, null);
            return;
        }

        if (currentVer < requiredVer)
        {
            // The stored version is the server's string, not the parsed value.
            SetUpdateRequirementState(true, requiredVersion);
            Log.Info($"Plugin outdated: current={currentVersionRaw}, required={requiredVersion}");

            if (!_isShuttingDown)
            {
                try
                {
                    Rhino.RhinoApp.InvokeOnUiThread(() => UpdateRequired?.Invoke(requiredVersion));
                }
                catch { }
            }
        }
        else
        {
            SetUpdateRequirementState(false, null);
        }
    }

    /// <summary>
    /// The version is kept only when an update is required, so RequiredPluginVersion is null
    /// otherwise.
    /// </summary>
    private void SetUpdateRequirementState(bool isRequired, string? requiredVersion)
    {
        lock (_versionRequirementLock)
        {
            _updateRequired = isRequired;
            _requiredPluginVersion = isRequired ? requiredVersion : null;
        }
    }

    /// <summary>
    /// Sets shutting down even on a repeat call, then returns at once when already disposed. Stop
    /// runs first, so the socket and tasks are cancelled before their token sources and semaphores
    /// are disposed.
    /// </summary>
    public void Dispose()
    {
        _isShuttingDown = true;
        ShutdownTrace.Mark("connection:dispose:start");
        if (_disposed) return;
        _disposed = true;
        Stop();
        _cts?.Dispose();
        _debounceCts?.Cancel();
        _debounceCts?.Dispose();
        _sendLock.Dispose();
        _batchCommitSemaphore.Dispose();
        ShutdownTrace.Mark("connection:dispose:done");
    }
}
