using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using DalnoRel.Server;
using DalnoRel.Server.Models;

namespace DalnoRel.UI;

/// <summary>
/// The panel AGENT_BUSY lifecycle.
/// Owns which request is active (the open wait id), the server-side batch flag, and the
/// AGENT_BUSY ON/OFF transitions. One authority serves both attached panels: the single
/// app-server session is shared, so an attached panel must show the block too in case its
/// own Send is disabled.
/// </summary>
public sealed class AgentBusyLifecycle
{
    private readonly List<Attachment> _attached = new();
    private readonly DisplayStore _display;
    private readonly IUiDispatcher _uiDispatcher;
    private readonly Action<PluginLogEvent> _info;
    private readonly Action<PluginLogEvent> _warn;

    /// <summary>
    /// Shared by every frame parse here; null fields are dropped when writing, and reading behaves
    /// as with the default options.
    /// </summary>
    internal static readonly JsonSerializerOptions FrameJsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Busy and the open wait id move apart: Stop clears busy but keeps the id, so a later terminal
    /// signal can still find and end that wait.
    /// </summary>
    private bool _busy;
    private string? _openWaitId;

    // A terminal signal that arrived while the Rhino-doc batch is running, held — at most
    // one, the first wins — until the batch termination handler flushes it.
    private PendingEnd? _pendingEnd;

    // Server-side flag, set by the tool executor's batch hooks; gates only ending and the
    // deferral of unknown-method notifications — never blocks, so no batch loop.
    private bool _batchRunning;

    public AgentBusyLifecycle(
        DisplayStore display,
        IUiDispatcher uiDispatcher,
        Action<PluginLogEvent> info,
        Action<PluginLogEvent> warn)
    {
        _display = display;
        _uiDispatcher = uiDispatcher;
        _info = info;
        _warn = warn;
    }

    public bool IsBusy => _busy;

    public bool IsBatchRunning => _batchRunning;

    public bool HasOpenWait => _openWaitId is not null;

    /// <summary>
    /// Attach a panel so it participates in the shared lifecycle. Panel creation detaches
    /// first, so a recreated panel is never attached twice.
    /// </summary>
    public Attachment Attach(Action<HostMessage> post, ResponseStreamTracker stream, SnapshotDedup dedup, Action flushDeferred)
    {
        var attachment = new Attachment(post, stream, dedup, flushDeferred);
        _attached.Add(attachment);
        return attachment;
    }

    public void Detach(Attachment attachment)
    {
        _attached.Remove(attachment);
    }

    /// <summary>
    /// Show a newly attached panel the current state: close tool calls left pending when the
    /// panel object was recreated on the same connection (the new web view's store is empty),
    /// then the busy block if a run is in flight.
    /// </summary>
    public void Refresh(Attachment panel)
    {
        // Tool calls are closed only when nothing is in flight; with an open wait or a running
        // batch they may still be live and are left to RunEnd.
        if (!HasOpenWait && !_batchRunning)
            panel.Post(HostMessages.FinishPendingToolCalls());

        if (_busy)
            panel.Post(HostMessages.SetAgentBusy(true));
    }

    /// <summary>
    /// Start a send wait: clear any prior deferred end, assign a fresh request id, reset every
    /// panel's run-keyed stream state and snapshot dedup, show the placeholder, lock Send.
    /// </summary>
    public string Begin()
    {
        var waitId = Guid.NewGuid().ToString();
        // While a previous wait is still open the new id is returned but never stored as the open
        // wait, so a terminal signal carrying it counts as stale against the older id.
        if (_openWaitId is not null)
        {
            _busy = true;
            // Stop cleared busy before the previous resolver finally ran. Keep that previous
            // id and resolver; only extend busy protection to this overlapping send. No fresh
            // run reset, no second busy-off.
            PostToAll(HostMessages.SetAgentBusy(true));
            return waitId;
        }

        _busy = true;
        _openWaitId = waitId;
        // A deferred end kept from an earlier wait is dropped here, so a later batch flush cannot
        // end the new request.
        _pendingEnd = null;

        foreach (var panel in _attached)
        {
            panel.Post(HostMessages.SetAgentBusy(true));
            // Stream and dedup are reset before the placeholder is shown, so no snapshot from the
            // earlier run can be matched against the new one.
            panel.Stream.BeginRun();
            panel.Dedup.ResetForNewRun();
            panel.Post(HostMessages.ShowThinkingPlaceholder());
        }

        return waitId;
    }

    /// <summary>
    /// The user pressed Stop (Gemini CLI's first-escape rule): BUSY unlocks immediately and
    /// the open wait stays stored, so the local resolver's settle later terminates early.
    /// </summary>
    public void StopRequested()
    {
        // The open wait id is left in place on purpose: a later End for it still runs RunEnd,
        // which finishes streams and expires approvals.
        _busy = false;
        PostBusyOff();
    }

    /// <summary>
    /// End the open wait, unless that wait is stale or deferred behind a still-running batch.
    /// Returns false only for a stale signal: the current request then remains protected
    /// until its own terminal signal arrives.
    /// </summary>
    public bool End(AgentBusyEndReason reason, string? requestId = null)
    {
        var waitId = _openWaitId;
        // With no open wait there is nothing to finish or expire; busy-off is still posted so the
        // panels unlock, and this also covers an end after Reset.
        if (waitId is null)
        {
            _busy = false;
            PostBusyOff();
            return true;
        }

        // A null requestId is never stale; it always ends the current wait.
        if (requestId is not null && IsStaleEnd(requestId))
        {
            _info(OwnerEvent("AGENT_BUSY_END_STALE", reason, requestId));
            return false;
        }

        if (_batchRunning)
        {
            // Only the first deferred end is kept (??=); later ones are logged, and the first
            // reason and start time win.
            _pendingEnd ??= new PendingEnd(reason, waitId, Stopwatch.GetTimestamp());
            _info(OwnerEvent("AGENT_BUSY_END_DEFERRED", reason, waitId));
            return true;
        }

        // The deferral returns true because the end is accepted and will run in BatchTerminated.
        RunEnd(reason, waitId, deferredMs: null);
        return true;
    }

    /// <summary>
    /// True when a requestId-bearing terminal signal belongs to a superseded send and must be
    /// ignored. The transport's synthetic internal failures carry no requestId
    /// — they belong to the current wait by construction — and pass through.
    /// </summary>
    public bool IsStaleEnd(string? requestId)
    {
        // With no open wait nothing counts as stale, so a late signal after an end still reaches
        // End's no-wait branch.
        return requestId is not null && _openWaitId is { } openWaitId && requestId != openWaitId;
    }

    /// <summary>
    /// Route a method-level terminal signal to the owner: run_complete always, and chat/error
    /// when its frame's endsWait is true.
    /// </summary>
    public void OnServerMessage(string method, JsonElement? payload)
    {
        switch (method)
        {
            case "agent/run_complete":
                // A missing or invalid payload is logged by Parse and ends nothing, so the wait
                // stays open until another terminal signal arrives.
                if (Parse<RunCompletePayload>(method, payload) is { } complete)
                    End(AgentBusyEndReason.RunComplete, complete.RequestId);
                break;
            case "chat/error":
                if (Parse<ChatErrorPayload>(method, payload) is { } error)
                    OnChatError(error.EndsWait, error.RequestId);
                break;
        }
    }

    /// <summary>
    /// Connection stopped, closed or failed ends the open wait; Connecting,
    /// Connected, Reconnecting and Disconnecting are not terminal.
    /// </summary>
    public void OnConnectionStateChanged(ConnectionState state)
    {
        // Disconnect carries no requestId, so it always ends whatever wait is open.
        if (state.Kind is ConnectionStateKind.ShuttingDown or ConnectionStateKind.Disconnected
            or ConnectionStateKind.Rejected or ConnectionStateKind.BusyElsewhere
            or ConnectionStateKind.Displaced or ConnectionStateKind.PendingActivation)
            End(AgentBusyEndReason.Disconnect);
    }

    /// <summary>
    /// Present a chat/error ONLY when its frame's endsWait is true; an endsWait-false
    /// interaction warning answers a separate request and must not affect the open wait.
    /// </summary>
    public void OnChatError(bool endsWait, string? requestId)
    {
        if (endsWait)
            End(AgentBusyEndReason.ChatError, requestId);
    }

    /// <summary>
    /// The local pre-run condition failed before the run could start: the open wait resolver
    /// runs at once, with no typed grace wait. The resolver checks the request
    /// and Stop state itself.
    /// </summary>
    public void SendFailed(string requestId)
    {
        // End is posted through the dispatcher instead of being called directly, so it runs on the
        // UI dispatcher after the work already queued there.
        _uiDispatcher.Post(() => End(AgentBusyEndReason.SendFailed, requestId));
    }

    /// <summary>
    /// Login or logout began: clear the whole request busy block and stop the placeholder
    /// animation.
    /// </summary>
    public void Reset()
    {
        _busy = false;
        _openWaitId = null;
        _pendingEnd = null;
        PostBusyOff();
    }

    /// <summary>Batch started: gate ending and deferral until termination.</summary>
    public void BatchStarted()
    {
        _batchRunning = true;
    }

    /// <summary>
    /// Batch TERMINATED (deletion included): flush deferred previews, then run a deferred end
    /// if it still belongs to the open wait.
    /// </summary>
    public void BatchTerminated()
    {
        // The flag is cleared before RunEnd, so nothing that runs during the flush can defer a
        // second time.
        _batchRunning = false;

        FlushPanels();

        var pending = _pendingEnd;
        if (pending is null)
            return;
        // The pending end is cleared even when it is discarded below, so a stale one never carries
        // into a later batch.
        _pendingEnd = null;

        // If Reset or a new Begin replaced the wait while the batch ran, the held end belongs to
        // an old request and is dropped.
        if (pending.WaitId != _openWaitId)
            return;

        // This is the time the end was held; for example, a signal held for 1.5 s logs deferred_ms
        // = 1500.
        var deferredMs = (long)Stopwatch.GetElapsedTime(pending.StartTimestamp).TotalMilliseconds;
        RunEnd(pending.Reason, pending.WaitId, deferredMs);
    }

    /// <summary>
    /// Whether a chat/error arriving while the batch runs must be deferred. Only errors whose
    /// meaning is no longer valid within the still-running stream are (session_info,
    /// history_replay); 'session not ready/auth expired' for a genuinely new send is NOT.
    /// </summary>
    public static bool DefersChatErrorDuringBatch(IEnumerable<string> deferredMethods)
    {
        return deferredMethods.Any(m => m is "chat/session_info" or "chat/history_replay");
    }

    /// <summary>
    /// Show a decision's resolved state (accepted/declined) without terminating the wait: a
    /// decision surviving batch termination is later expired, and the expiry path strips stale
    /// flags. Record failure is a PluginLog warning, never notice.
    /// </summary>
    public bool RecordApprovalDecision(string approvalId, string decision)
    {
        if (_display.SetApprovalDecision(approvalId, decision))
            return true;

        _warn(new PluginLogEvent("APPROVAL_DECISION_NOT_RECORDED", new Dictionary<string, object?> { ["approval_id"] = approvalId }));
        return false;
    }

    private void FlushPanels()
    {
        // A copy is iterated because a flush callback may attach or detach panels; one failing
        // panel is logged and the others still flush.
        foreach (var panel in _attached.ToArray())
        {
            try
            {
                panel.FlushDeferred();
            }
            catch (Exception ex)
            {
                _warn(new PluginLogEvent("DEFERRED_FLUSH_FAILED", new Dictionary<string, object?> { ["error_type"] = ex.GetType().Name }));
            }
        }
    }

    private T? Parse<T>(string method, JsonElement? payload)
        where T : class
    {
        // A missing or malformed server frame never crashes the owner.
        try
        {
            // A payload that deserializes to JSON null yields null and is logged the same way as
            // an exception.
            var parsed = payload is null ? null : JsonSerializer.Deserialize<T>(payload.Value, FrameJsonOptions);
            if (parsed is null)
                _warn(FrameInvalid(method));
            return parsed;
        }
        catch (Exception)
        {
            _warn(FrameInvalid(method));
            return null;
        }
    }

    private static PluginLogEvent FrameInvalid(string method)
    {
        return new PluginLogEvent("AGENT_BUSY_FRAME_INVALID", new Dictionary<string, object?> { ["method"] = method });
    }

    private void RunEnd(AgentBusyEndReason reason, string waitId, long? deferredMs)
    {
        // Streams are finished before busy-off is posted, so panels close the open output before
        // they unlock.
        foreach (var panel in _attached)
            panel.Stream.FinishAll();

        _busy = false;
        PostBusyOff();
        PostToAll(HostMessages.FinishPendingToolCalls());

        // Still-open approvals expire on every terminal wait end. Deferred via
        // the dispatcher so the expiry events sort after the buffered agent stream.
        var waitIdAtEnd = waitId;
        _uiDispatcher.Post(() => ExpireOpenApprovals(reason, waitIdAtEnd));

        // The wait id is cleared after the expiry is queued, and the expiry is still tagged with
        // it in the log.
        _openWaitId = null;

        var ev = OwnerEvent("AGENT_BUSY_ENDED", reason, waitId);
        if (deferredMs is { } ms)
            ev.Fields["deferred_ms"] = ms;
        _info(ev);
    }

    private void ExpireOpenApprovals(AgentBusyEndReason reason, string? waitId)
    {
        var expired = _display.ExpireOpenApprovals();
        if (expired.Count == 0)
            return;

        foreach (var record in expired)
            PostToAll(ExpiredApprovalMessage(record));

        var ev = OwnerEvent("APPROVALS_EXPIRED", reason, waitId);
        ev.Fields["expired_count"] = expired.Count;
        _info(ev);
    }

    private static HostMessage ExpiredApprovalMessage(Dictionary<string, object?> record)
    {
        // A missing or non-string field becomes an empty string rather than null, so ShowApproval
        // always gets strings.
        var approvalId = record.TryGetValue("approvalId", out var a) ? a as string ?? "" : "";
        var toolCallId = record.TryGetValue("toolCallId", out var t) ? t as string ?? "" : "";
        var description = record.TryGetValue("description", out var d) ? d as string ?? "" : "";
        // The record carries the original scope list so every panel shows
        // the same requested-change context at expiry.
        var ops = record.TryGetValue("ops", out var o) && o is HostMessages.ApprovalOpData[] scoped
            ? scoped
            : Array.Empty<HostMessages.ApprovalOpData>();
        return HostMessages.ShowApproval(approvalId, toolCallId, description, ops, "expired");
    }

    private void PostBusyOff()
    {
        PostToAll(HostMessages.SetAgentBusy(false));
        PostToAll(HostMessages.HideThinkingPlaceholder());
        PostToAll(HostMessages.StopThinkingStream());
    }

    private void PostToAll(HostMessage message)
    {
        foreach (var panel in _attached)
            panel.Post(message);
    }

    private static PluginLogEvent OwnerEvent(string code, AgentBusyEndReason reason, string? waitId)
    {
        return new PluginLogEvent(code, new Dictionary<string, object?>
        {
            ["reason"] = reason.ToString(),
            ["wait_id"] = waitId,
        });
    }

    /// <summary>One attached panel: its outbound post, its per-panel run state, and its hook.</summary>
    public sealed class Attachment
    {
        internal Attachment(Action<HostMessage> post, ResponseStreamTracker stream, SnapshotDedup dedup, Action flushDeferred)
        {
            Post = post;
            Stream = stream;
            Dedup = dedup;
            FlushDeferred = flushDeferred;
        }

        internal Action<HostMessage> Post { get; }

        internal ResponseStreamTracker Stream { get; }

        internal SnapshotDedup Dedup { get; }

        internal Action FlushDeferred { get; }
    }

    private sealed record PendingEnd(AgentBusyEndReason Reason, string WaitId, long StartTimestamp);
}
