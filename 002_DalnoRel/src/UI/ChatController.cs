/*
 * Routes server notifications by type string to handlers that post updates to the webview through
 * HostMessenger and append dictionary records to the DisplayStore. Those records are later
 * rendered again through a second type-keyed table when the panel refreshes or a stored history is
 * replayed, so each live handler and its renderer must agree on record keys and value types. While
 * AgentBusyLifecycle reports a batch running, panel-mutating notifications are queued and replayed
 * by FlushDeferredNotifications, which is handed to the lifecycle at attach time. Snapshot
 * requests pass through RequestSnapshot and the shared SnapshotDedup before leaving through the
 * SnapshotRequested event. Batch op events write the same tool_call and tool_result record shapes
 * as the live server path.
 */
using System.Text.Json;
using Eto.Forms;
using DalnoRel.Server;
using DalnoRel.Server.Models;
using DalnoRel.Server.Ops;
using Rhino;
using Rhino.DocObjects;

namespace DalnoRel.UI;

/// <summary>
/// Drains Server Bridge notifications, drives host→webview pushes, and owns
/// chat/tool/transcript state.
/// </summary>
internal sealed class ChatController
{
    private readonly HostMessenger _messenger;
    private readonly DisplayStore _display;
    private readonly AgentBusyLifecycle _busy;
    private readonly AgentBusyLifecycle.Attachment _busyAttachment;
    private readonly ResponseStreamTracker _stream;
    /// <summary>
    /// Chat id from the last session_info; null until the first one arrives, which
    /// HandleSessionInfo uses to tell a first session from a conversation switch.
    /// </summary>
    private string? _currentChatId;
    /// <summary>
    /// Cached so RefreshFromDisplay can repost the context ring after a webview reload; cleared by
    /// ClearState and by a restored session_info.
    /// </summary>
    private ContextUsagePayload? _lastContextUsage;
    /// <summary>
    /// Keyed by notification type with ordinal comparison, so type strings must match exactly, case
    /// included.
    /// </summary>
    private readonly Dictionary<string, Action<JsonElement?>> _messageHandlers;
    /// <summary>
    /// Keyed by the record's "type" value; every type a handler stores must have an entry here or
    /// RefreshFromDisplay logs it as unknown.
    /// </summary>
    private readonly Dictionary<string, Action<Dictionary<string, object?>>> _displayRenderers;

    /// <summary>
    /// Hands off to the shell's snapshot dispatcher (<c>HandleSnapshotRequest</c>).
    /// </summary>
    public event Action<RhinoDoc?, int, SnapshotTrigger>? SnapshotRequested;

    // During a script/batch run the server processes chat/* messages in
    // client-message-receipt order while the commands the batch sends run
    // strictly in batch order. Per-message chat handling (display store, usage
    // signals, snapshot request dispatch) executed in receipt order interleaved
    // with the batch and produced ghost chat entries and racing snapshots (red).
    // Chat handling defers while a batch runs and replays after it ends.
    private readonly List<(string Type, JsonElement? Payload)> _deferredBatchNotifications = new();
    // Dedups snapshot requests queued/fired this run (see SnapshotDedup). Cleared
    // on chat/reset — same lifecycle as _lastContextUsage.
    private readonly SnapshotDedup _snapshotDedup = new();

    public ChatController(
        HostMessenger messenger,
        DisplayStore display,
        AgentBusyLifecycle busy)
    {
        _messenger = messenger;
        _display = display;
        // The tracker is built before Attach because the lifecycle receives this same instance.
        _stream = new ResponseStreamTracker(messenger.Post, display);
        _busy = busy;
#pragma warning disable CS8622 // handler optionality vs Attach's delegate type
        // FlushDeferredNotifications is passed as the callback that replays queued notifications;
        // the returned attachment is what Detach and Refresh must use later.
        _busyAttachment = busy.Attach(messenger.Post, _stream, _snapshotDedup, FlushDeferredNotifications);
#pragma warning restore CS8622
        // Handler tables are built last, after every field their lambdas capture has been
        // assigned.
        _messageHandlers = BuildMessageHandlers();
        _displayRenderers = BuildDisplayRenderers();
    }

    public AgentBusyLifecycle Busy => _busy;

    /// <summary>
    /// Must be paired with construction; the stored attachment identifies this controller's
    /// registration.
    /// </summary>
    public void Detach() => _busy.Detach(_busyAttachment);

    /// <summary>
    /// Resets every piece of per-conversation state and empties the webview, so a later
    /// RefreshFromDisplay has nothing to repost.
    /// </summary>
    public void ClearState()
    {
        _stream.Reset();
        _snapshotDedup.ResetForNewRun();
        _lastContextUsage = null;
        // Queued batch notifications are dropped as well; a flush already in progress is
        // unaffected because it works on its own copy of the queue.
        _deferredBatchNotifications.Clear();
        _display.Clear();
        _messenger.Post(HostMessages.ClearAll());
        _busy.Reset();
        CaptureStore.ClearSession();
    }

    /// <summary>
    /// Replay display-store JSON to the webview after reload/attach,
    /// then reapply busy UI (<c>Busy.Refresh(_busyAttachment)</c>).
    /// Does not clear the display store.
    /// </summary>
    public void RefreshFromDisplay()
    {
        // The panel is wiped first so records are not shown twice; the loop below only renders and
        // never adds to the store again.
        _messenger.Post(HostMessages.ClearAll());

        foreach (var record in _display.GetAll())
            RenderDisplayRecord(record);

        // Context usage is not kept in the display store, so it is reposted from the cached
        // payload.
        if (_lastContextUsage != null)
            _messenger.Post(HostMessages.UpdateContextUsage(BuildContextUsageData(_lastContextUsage)));

        _busy.Refresh(_busyAttachment);
    }

    /// <summary>True for notifications that mutate panel/conversation state rather
    /// than render incrementally — these replay after the batch ends.</summary>
    private static bool IsDeferredDuringBatch(string type) => type switch
    {
        "agent/turn_ended" or
            "agent/run_complete" or
            "chat/reset" or
            "chat/session_info" or
            "chat/history_replay" or
            "chat/compaction_available" => true,
        _ => false
    };

    /// <summary>
    /// chat/error is deferred only when AgentBusyLifecycle decides so from the types already
    /// queued, so an error can be ordered with the notifications around it.
    /// </summary>
    private bool DefersDuringBatch(string type) =>
        IsDeferredDuringBatch(type) ||
        (type == "chat/error" &&
         AgentBusyLifecycle.DefersChatErrorDuringBatch(_deferredBatchNotifications.Select(n => n.Type)));

    /// <summary>
    /// Entry point for every server notification, and also for replays from
    /// FlushDeferredNotifications.
    /// </summary>
    public void OnServerMessage(string type, JsonElement? payload)
    {
        // The deferral check sits outside the try, so queued messages are only handled when the
        // flush replays them.
        if (_busy.IsBatchRunning && DefersDuringBatch(type))
        {
            // The raw payload is kept, and deserialization happens only at replay.
            _deferredBatchNotifications.Add((type, payload));
            return;
        }

        try
        {
            // An unknown type is logged with its name; a null type is logged as the text "null".
            if (_messageHandlers.TryGetValue(type, out var handle))
                handle(payload);
            else
                Log.Warn(new PluginLogEvent("UNKNOWN_SERVER_MESSAGE", new() { ["message_type"] = type ?? "null" }));
        }
        catch (Exception)
        {
            // Any handler exception is logged without details and swallowed, so one bad message
            // does not stop later ones.
            Log.Error(new PluginLogEvent("SERVER_MESSAGE_HANDLER_FAILED"));
        }
    }

    /// <summary>
    /// Wraps a typed handler: the payload is deserialized to T, and the handler runs only for a
    /// non-null result, so a missing or undecodable payload is skipped silently apart from
    /// Deserialize's warning.
    /// </summary>
    private static Action<JsonElement?> H<T>(Action<T?> handler) where T : class =>
        payload => { var p = Deserialize<T>(payload); if (p != null) handler(p); };

    /// <summary>
    /// tool_start is not stored in the display store; only tool_call and tool_result records
    /// survive a refresh or replay.
    /// </summary>
    private Dictionary<string, Action<JsonElement?>> BuildMessageHandlers() => new(StringComparer.Ordinal)
    {
        ["chat/thinking_delta"] = H<TextPayload>(p => _stream.ThinkingDelta(p.Content)),
        ["chat/thinking_stop"] = H<ThinkingStopPayload>(p => _stream.ThinkingStopped(p.Content)),
        ["chat/text_delta"] = H<TextDeltaPayload>(p => _stream.TextDelta(p.Content, p.StreamId)),
        ["chat/stream_reset"] = _ => HandleStreamReset(),
        ["chat/response_retracted"] = _ => DiscardResponseStream("response_retracted"),
        ["chat/assistant_text"] = H<TextPayload>(HandleAssistantText),
        ["chat/error"] = H<ChatErrorPayload>(HandleChatError),
        ["chat/run_interrupted"] = H<RunInterruptedPayload>(HandleRunInterrupted),
        ["chat/tool_start"] = H<ToolStartPayload>(p =>
        {
            // Open streams are finished before the tool row starts so streamed text lands above
            // it.
            _stream.FinishAll();
            _stream.ToolStarted(p.ToolCallId);
            HandleToolStart(p.ToolName, p.ToolCallId, p.Content);
        }),
        ["chat/tool_call"] = H<ToolCallPayload>(p =>
        {
            // Same ordering as tool_start, for calls that arrive without one.
            _stream.FinishAll();
            _stream.ToolClaimed(p.ToolCallId);
            HandleToolCall(p);
        }),
        ["chat/tool_result"] = H<ToolResultPayload>(p => HandleToolResult(p)),
        ["chat/viewport_capture"] = H<ViewportCapturePayload>(HandleViewportCaptureMessage),
        ["agent/turn_ended"] = H<TurnEndedPayload>(HandleTurnEnded),
        ["agent/run_complete"] = H<RunCompletePayload>(OnRunComplete),
        ["chat/session_info"] = H<SessionInfoPayload>(HandleSessionInfo),
        ["chat/history_replay"] = H<HistoryReplayPayload>(HandleHistoryReplay),
        ["chat/context_usage"] = H<ContextUsagePayload>(HandleContextUsage),
        ["chat/ask_question"] = H<AskQuestionPayload>(HandleAskQuestion),
        ["chat/approval_request"] = H<ApprovalRequestPayload>(HandleApprovalRequest),
        ["voice/result"] = H<VoiceResultPayload>(HandleVoiceResult),
        ["voice/error"] = H<VoiceErrorPayload>(HandleVoiceError),
        ["chat/reset"] = _ =>
        {
            // The plugin and its connection may be absent; ClearState still runs.
            DalnoRelPlugin.Instance?.ServerConnection?.SetConversationActive(false);
            ClearState();
        },
        ["chat/compaction_available"] = H<CompactionAvailablePayload>(p => _messenger.Post(HostMessages.ShowCompactionBanner(p.FillPct))),
        ["chat/compaction_started"] = H<CompactionStartedPayload>(p => _messenger.Post(HostMessages.CompactionBusy(p.Reason))),
        ["chat/compaction_completed"] = H<CompactionCompletedPayload>(p => _messenger.Post(HostMessages.CompactionDone(p.TokensBefore, p.TokensAfter, p.Resume, p.PrefillText))),
        ["chat/compaction_failed"] = _ => _messenger.Post(HostMessages.CompactionFailed()),
    };

    // --- Server message handlers ---

    private void HandleAssistantText(TextPayload p)
    {
        // FinishAll runs before the streamed-text check so the tracker's flag reflects the whole
        // response.
        _stream.FinishAll();
        // Suppress the separate assistant_text block if we already displayed it
        // as streamed text — avoids duplication in the UI.
        if (!_stream.ConsumeHadStreamedText())
            _messenger.Post(HostMessages.AddMessage("assistant", "text", p.Content));
        // The record is stored even when the live block was suppressed, so a refresh renders the
        // text once through RenderAssistantText.
        StoreDisplay(new Dictionary<string, object?>
        {
            ["type"] = "assistant_text",
            ["content"] = p.Content,
        });
    }

    private void HandleStreamReset()
    {
        DiscardResponseStream("stream_reset");
        // Re-show the thinking placeholder if still busy, so the user sees
        // activity while the server re-issues the call.
        if (_busy.IsBusy) _messenger.Post(HostMessages.ShowThinkingPlaceholder());
    }

    private void DiscardResponseStream(string reason)
    {
        // Discard returns counts of the dropped streams and tool calls, which go only to the log.
        var (textStreams, thinkingStreams, toolCalls) = _stream.Discard();
        Log.Info(new PluginLogEvent(
            "RESPONSE_STREAM_DISCARDED",
            new()
            {
                ["reason"] = reason,
                ["text_streams"] = textStreams,
                ["thinking_streams"] = thinkingStreams,
                ["tool_calls"] = toolCalls,
            }));
    }

    /// <summary>
    /// An empty or missing code still posts and stores the error; only a warning is added.
    /// </summary>
    private void HandleChatError(ChatErrorPayload p)
    {
        _stream.FinishAll();
        // A missing code is kept as is here; RenderError substitutes an empty string on refresh.
        if (string.IsNullOrEmpty(p.Code))
            Log.Warn(new PluginLogEvent("CHAT_ERROR_CODE_MISSING"));
        _messenger.Post(HostMessages.AddChatError(p.Code, p.Content));
        StoreDisplay(new Dictionary<string, object?>
        {
            ["type"] = "error",
            ["code"] = p.Code,
            ["content"] = p.Content,
        });
    }

    private void HandleRunInterrupted(RunInterruptedPayload p)
    {
        _stream.FinishAll();
        _messenger.Post(HostMessages.AddRunInterrupted(p.Reason));
        StoreDisplay(new Dictionary<string, object?>
        {
            ["type"] = "run_interrupted",
            ["reason"] = p.Reason
        });
    }

    /// <summary>
    /// Unlike tool_start and tool_call, open streams are not finished here.
    /// </summary>
    private void HandleToolResult(ToolResultPayload p)
    {
        // The result names the tool call it completes, so the row can be
        // retitled without a tool_call message. Required when the result
        // arrives without a preceding tool_call and the op names itself only
        // on success (e.g. dalnorel_list_views).
        _stream.ToolClaimed(p.ToolCallId);
        // Object ids are copied to an array for the webview, while the record keeps the list;
        // GetStringArray accepts both shapes.
        _messenger.Post(HostMessages.UpdateToolResult(
            p.ToolName, p.ToolCallId, p.Content, p.Status, p.ParentToolCallId,
            p.RelevantUiSelectableObjectIds?.ToArray(), p.Reason));

        var record = BuildToolResultRecord(
            p.ToolName, p.ToolCallId, p.Content, p.Status, p.Reason, p.ParentToolCallId,
            p.RelevantUiSelectableObjectIds);

        StoreDisplay(record);
    }

    /// <summary>
    /// The record is stored even when the image is empty; RenderViewportCapture skips such records
    /// on refresh.
    /// </summary>
    private void HandleViewportCaptureMessage(ViewportCapturePayload p)
    {
        _stream.FinishAll();
        HandleViewportCapture(p);
        // The label is built as in HandleViewportCapture, e.g. View "Top" and DisplayMode "Shaded"
        // give "Top (Shaded)".
        StoreDisplay(new Dictionary<string, object?>
        {
            ["type"] = "viewport_capture",
            ["imageBase64"] = p.ImageBase64,
            ["label"] = $"{p.View} ({p.DisplayMode})",
        });
    }

    /// <summary>
    /// The response stream is ended on every turn, whether or not a snapshot follows.
    /// </summary>
    private void HandleTurnEnded(TurnEndedPayload p)
    {
        _stream.EndResponse();
        // Only snapshot between tool-calling turns (geometry may have changed).
        // Don't snapshot on the final text-only turn.
        if (!p.HadToolCalls) return;

        // More tool calls incoming — show/keep thinking indicator.
        _messenger.Post(HostMessages.ShowThinkingPlaceholder());

        // Recorded before the request so OnRunComplete can consult the shared dedup for this turn
        // index.
        _snapshotDedup.RecordRequested(p.TurnIndex);
        RequestSnapshot(RhinoDoc.ActiveDoc, p.TurnIndex, SnapshotTrigger.Turn);
    }

    /// <summary>
    /// One entry point for snapshot requests: defers during a batch flush (the
    /// flush replays deferred messages through this path after the batch ends),
    /// otherwise hands off to the shell's dispatcher. Turn-ending and run-ending
    /// paths all route through here so none can bypass the deferral.
    /// </summary>
    private void RequestSnapshot(RhinoDoc? doc, int turnIndex, SnapshotTrigger trigger)
    {
        // Held requests are not lost: EndFlush returns the held one and FlushDeferredNotifications
        // fires it.
        if (_snapshotDedup.HoldDuringFlush(turnIndex, trigger)) return;
        SnapshotRequested?.Invoke(doc, turnIndex, trigger);
    }

    /// <summary>
    /// Only the latest payload is kept, and each one replaces the previous in full.
    /// </summary>
    private void HandleContextUsage(ContextUsagePayload p)
    {
        _lastContextUsage = p;
        _messenger.Post(HostMessages.UpdateContextUsage(BuildContextUsageData(p)));
    }

    /// <summary>
    /// Questions and answer are converted once and the same arrays go to the webview and the store,
    /// which RenderAskQuestion requires by type.
    /// </summary>
    private void HandleAskQuestion(AskQuestionPayload p)
    {
        _stream.FinishAll();

        // Always convert questions and answer — the UI needs the original questions
        // for the divider layout, and DB-restored history needs the answer to
        // reconstruct the visual state.
        var questions = BuildAskQuestionItems(p.Questions);
        // Null when the question is still unanswered, and then stored as a null "answer".
        var answer = BuildAskQuestionAnswer(p.Answer);

        _messenger.Post(HostMessages.AskQuestion(p.ToolCallId, questions, answer));
        StoreDisplay(new Dictionary<string, object?>
        {
            ["type"] = "ask_user_question",
            ["toolCallId"] = p.ToolCallId,
            ["questions"] = questions,
            ["answer"] = answer,
        });
    }

    /// <summary>
    /// Converts server question models to webview data; each option keeps only label and
    /// description.
    /// </summary>
    private static HostMessages.AskQuestionItemData[] BuildAskQuestionItems(List<AskQuestionItem> items) =>
        items.Select(q => new HostMessages.AskQuestionItemData(
            q.Header, q.Question, q.MultiSelect,
            q.Options.Select(o => new HostMessages.AskQuestionOptionData(
                o.Label, o.Description)).ToArray()))
            .ToArray();

    /// <summary>
    /// Answer values are copied to arrays; a null Values list stays null.
    /// </summary>
    private static HostMessages.AskQuestionAnswerData? BuildAskQuestionAnswer(AskQuestionAnswer? answer)
    {
        if (answer == null) return null;
        var items = answer.Answers.Select(a =>
            new HostMessages.AskQuestionAnswerItemData(a.QuestionText, a.State, a.Values?.ToArray())).ToArray();
        return new HostMessages.AskQuestionAnswerData(items, answer.DeclinedByMessage);
    }

    /// <summary>
    /// Streams are finished on the calling thread; the post and the store write happen later on the
    /// UI thread.
    /// </summary>
    private void HandleApprovalRequest(ApprovalRequestPayload p)
    {
        _stream.FinishAll();

        // Payload values are copied into locals before the UI-thread callback so it does not hold
        // the payload.
        var rawOps = BuildApprovalOps(p.Ops);

        var approvalId = p.ApprovalId;
        var toolCallId = p.ToolCallId;
        var description = p.Description;
        var decision = p.Decision;

        // Enrichment reads the live Rhino document, so it runs on the UI thread, and the record is
        // stored only after it.
        RhinoApp.InvokeOnUiThread(() =>
        {
            // The stored ops are the enriched ones; RenderApprovalRequest enriches again on
            // refresh against the document as it is then.
            var ops = EnrichApprovalOps(rawOps);
            _messenger.Post(HostMessages.ShowApproval(approvalId, toolCallId, description, ops, decision));
            StoreDisplay(new Dictionary<string, object?>
            {
                ["type"] = "approval_request",
                ["approvalId"] = approvalId,
                ["toolCallId"] = toolCallId,
                ["description"] = description,
                ["ops"] = ops,
                ["decision"] = decision,
            });
        });
    }

    /// <summary>
    /// Builds ops without targets; EnrichApprovalOps adds them later, and the replay path uses this
    /// too.
    /// </summary>
    private static HostMessages.ApprovalOpData[] BuildApprovalOps(List<ApprovalOpSummary> ops) =>
        ops.Select(op => new HostMessages.ApprovalOpData(
            op.OpName, op.Summary, op.RelevantObjectIds?.ToArray())).ToArray();

    /// <summary>
    /// Enrich approval ops with live Rhino object metadata for the affected-objects
    /// detail pane. Objects found in the document carry name, type and layer.
    /// Objects no longer in the document are filtered out (Targets becomes null
    /// when none remain).
    /// </summary>
    private static HostMessages.ApprovalOpData[] EnrichApprovalOps(HostMessages.ApprovalOpData[] ops)
    {
        // Without an active document, ops are returned unchanged, so any Targets they carry stay
        // as they were.
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return ops;

        return ops.Select(op =>
        {
            // Ops without object ids pass through unchanged.
            if (op.RelevantObjectIds == null || op.RelevantObjectIds.Length == 0) return op;

            // Unparsable or missing ids resolve to null and OfType drops them, e.g. two ids of
            // deleted objects leave an empty array.
            var targets = op.RelevantObjectIds
                .Select(idStr => ResolveApprovalTarget(doc, idStr))
                .OfType<HostMessages.ApprovalOpTargetData>()
                .ToArray();

            // An empty target list becomes null instead of an empty array.
            return op with { Targets = targets.Length > 0 ? targets : null };
        }).ToArray();
    }

    /// <summary>
    /// Returns null for a string that is not a GUID or an id with no object in the document.
    /// </summary>
    private static HostMessages.ApprovalOpTargetData? ResolveApprovalTarget(RhinoDoc doc, string idStr)
    {
        // Ids are parsed with Guid.TryParse, so any standard GUID format is accepted, and the
        // original string is echoed back as Id.
        if (!Guid.TryParse(idStr, out var guid)) return null;
        var obj = doc.Objects.FindId(guid);
        if (obj == null) return null;

        // The layer lookup may fail, and then the layer path and id are null.
        var layer = doc.Layers.FindIndex(obj.Attributes.LayerIndex);
        var isInstance = obj is InstanceObject;
        // Only block instances carry a block definition name; IsBlockInstance is true for them and
        // null, not false, otherwise.
        var blockName = isInstance
            ? ((InstanceObject)obj).InstanceDefinition?.Name
            : null;

        // Empty names become null so the webview gets one form for "no value".
        return new HostMessages.ApprovalOpTargetData(
            Id: idStr,
            Name: string.IsNullOrEmpty(obj.Name) ? null : obj.Name,
            Type: obj.ObjectType.ToString(),
            LayerPath: layer?.FullPath,
            LayerId: layer?.Id.ToString(),
            IsBlockInstance: isInstance ? true : null,
            BlockDefinitionName: string.IsNullOrEmpty(blockName) ? null : blockName
        );
    }

    /// <summary>
    /// A null transcript is ignored; an empty string is still posted.
    /// </summary>
    private void HandleVoiceResult(VoiceResultPayload p)
    {
        if (p.Text == null) return;
        _messenger.Post(HostMessages.SetVoiceResult(p.Text));
    }

    private void HandleVoiceError(VoiceErrorPayload p)
    {
        // Both fields are required; a partial error is dropped without logging.
        if (p.ErrorCode == null || p.Message == null) return;
        _messenger.Post(HostMessages.SetVoiceError(p.ErrorCode, p.Message));
    }

    // --- Batch event handling ---

    public void OnBatchOpStarted(BatchOpStarted e)
    {
        // Ops with a parent_tool_call_id route their results back to the
        // parent's existing row; ops without a parent render as their own rows.
        try
        {
            // An empty parent id counts as no parent, the same as null.
            var hasParent = !string.IsNullOrEmpty(e.Op.ParentToolCallId);
            // Batch ops use their description as the row text and carry no selectable object ids
            // when they start.
            _messenger.Post(HostMessages.UpdateToolCall(
                e.Op.ToolName, e.Op.Description, e.Op.ToolCallId,
                hasParent ? e.Op.ParentToolCallId : null,
                null));
            // The stored record matches the live post so a refresh reproduces the same row.
            StoreDisplay(BuildToolCallRecord(
                e.Op.ToolName, e.Op.ToolCallId, e.Op.Description,
                hasParent ? e.Op.ParentToolCallId : null, null));
        }
        catch (Exception)
        {
            // Failures are logged as warnings and not rethrown to the batch event source.
            Log.Warn(new PluginLogEvent("BATCH_OP_STARTED_HANDLER_FAILED"));
        }
    }

    public void OnBatchOpCompleted(BatchOpCompleted e)
    {
        try
        {
            // A successful op shows its description again; any other status shows the error
            // content.
            var content = e.Status == StepStatus.OK ? e.Op.Description : e.ErrorContent;
            // An empty parent string becomes null, as in OnBatchOpStarted.
            var parent = string.IsNullOrEmpty(e.Op.ParentToolCallId) ? null : e.Op.ParentToolCallId;

            // Batch results carry no reason, unlike server tool results.
            _messenger.Post(HostMessages.UpdateToolResult(
                e.Op.ToolName, e.Op.ToolCallId, content, e.Status, parent,
                e.SelectableObjectIds?.ToArray(), null));

            // Stored with the same builder as server results, so refresh renders them identically.
            StoreDisplay(BuildToolResultRecord(
                e.Op.ToolName, e.Op.ToolCallId, content, e.Status, null, parent,
                e.SelectableObjectIds));
        }
        catch (Exception)
        {
            Log.Warn(new PluginLogEvent("BATCH_OP_COMPLETED_HANDLER_FAILED"));
        }
    }

    private void HandleToolStart(string toolName, string toolCallId, string? content)
    {
        // Only the webview is told; no display record is written for a tool start.
        _messenger.Post(HostMessages.StartToolCall(toolName, content, toolCallId, null, null));
    }

    private void HandleToolCall(ToolCallPayload p)
    {
        // Posts the call with its object ids, then stores the matching record.
        _messenger.Post(HostMessages.UpdateToolCall(p.ToolName, p.Content, p.ToolCallId, p.ParentToolCallId,
            p.RelevantUiSelectableObjectIds?.ToArray()));
        StoreDisplay(BuildToolCallRecord(p.ToolName, p.ToolCallId, p.Content, p.ParentToolCallId,
            p.RelevantUiSelectableObjectIds));
    }

    /// <summary>
    /// Saves the capture for the session, then shows it; an empty image does neither.
    /// </summary>
    private void HandleViewportCapture(ViewportCapturePayload p)
    {
        if (string.IsNullOrEmpty(p.ImageBase64)) return;
        // Spaces become underscores for the saved name, e.g. "Top (Shaded)" becomes
        // "Top_(Shaded)".
        var label = $"{p.View} ({p.DisplayMode})";
        // A failed save is only logged, and the capture is still shown in the panel.
        try { CaptureStore.SaveCapture(p.ImageBase64, label.Replace(" ", "_")); }
        catch (Exception)
        {
            Log.Warn(new PluginLogEvent("CAPTURE_SAVE_FAILED"));
        }
        // The caller stores the display record, so this method only saves and posts.
        _messenger.Post(HostMessages.AddViewportCapture(p.ImageBase64, label));
    }

    /// <summary>
    /// Decides whether to keep the current panel: a change needs a known previous chat id, so the
    /// first session_info never counts as a switch.
    /// </summary>
    private void HandleSessionInfo(SessionInfoPayload info)
    {
        var conversationChanged = _currentChatId is not null && _currentChatId != info.ChatId;
        _currentChatId = info.ChatId;

        var conn = DalnoRelPlugin.Instance?.ServerConnection;
        // The conversation counts as active only when the server reports at least one message.
        conn?.SetConversationActive(info.MessageCount > 0);

        // A switch to another chat, or any session not restored from the database, wipes all
        // state; a restored session of the same chat keeps the panel.
        if (conversationChanged || !info.RestoredFromDb)
        {
            ClearState();
        }
        else
        {
            // On a restored session only context usage is reset; stored display records are kept.
            _lastContextUsage = null;
            _messenger.Post(HostMessages.ResetContextUsage());
            // On a pending resume, prefill the compose box with the server's text.
            if (info.PendingResume && info.PrefillText is { Length: > 0 } prefill)
            {
                _messenger.Post(HostMessages.PrefillCompose(prefill));
            }
        }
    }

    /// <summary>
    /// Rebuilds the panel from stored history: everything is cleared, then each message becomes a
    /// record that is stored and rendered in order.
    /// </summary>
    private void HandleHistoryReplay(HistoryReplayPayload replay)
    {
        ClearState();

        foreach (var msg in replay.Messages!)
        {
            var record = ReplayMessageToDisplayRecord(msg);
            // The store and the webview get the same record, so a later refresh reproduces this
            // replay.
            _display.Add(record);
            RenderDisplayRecord(record);
        }

        // Finish tool calls left pending at the end of the replay.
        _messenger.Post(HostMessages.FinishPendingToolCalls());
    }

    private void OnRunComplete(RunCompletePayload run)
    {
        // Streams are finished even for a stale run end that is otherwise ignored.
        _stream.FinishAll();

        // A stale end returns before deselecting, redrawing or requesting a snapshot.
        if (_busy.IsStaleEnd(run.RequestId))
        {
            return;
        }

        // Evaluated before the document is touched; the decision depends only on the turn count
        // and snapshots already recorded.
        var shouldCaptureRunComplete = _snapshotDedup.ShouldCaptureAtRunComplete(run.Turns);

        var doc = RhinoDoc.ActiveDoc;
        if (doc != null)
        {
            // The deselect and redraw finish before the snapshot request is raised below.
            doc.Objects.UnselectAll();
            doc.Views.Redraw();
        }

        // Turn indices are zero-based, e.g. Turns 3 makes the final turn index 2.
        var turnIndex = run.Turns - 1;
        if (!shouldCaptureRunComplete)
            Log.Debug(
                $"Snapshot upload: skipping run_complete capture (zero turns, or turn_ended snapshot already requested for turn {turnIndex})");
        else
            RequestSnapshot(doc, turnIndex, SnapshotTrigger.RunEnd);
    }

    /// <summary>
    /// Replay chat notifications that arrived during the just-ended batch.
    /// Re-entrancy is guarded: a flush can itself trigger a batch (agent
    /// follow-up), whose own end re-enters here with the then-empty queue.
    /// </summary>
    private void FlushDeferredNotifications()
    {
        // An empty queue returns at once, which also covers a re-entrant call after the queue was
        // copied out.
        if (_deferredBatchNotifications.Count == 0) return;
        // The queue is copied and cleared before replay, so notifications deferred again by a
        // batch started during the replay land in a fresh queue.
        var pending = new List<(string Type, JsonElement? Payload)>(_deferredBatchNotifications);
        _deferredBatchNotifications.Clear();

        // Between BeginFlush and EndFlush, RequestSnapshot holds requests in the dedup instead of
        // raising the event.
        _snapshotDedup.BeginFlush();
        try
        {
            foreach (var (type, payload) in pending)
                OnServerMessage(type, payload);
        }
        finally
        {
            // A snapshot request held back during the replay fires once the
            // replay has finished.
            var request = _snapshotDedup.EndFlush();
            // The held request is raised directly, not through RequestSnapshot, so it is not held
            // again.
            if (request is { } r)
                SnapshotRequested?.Invoke(RhinoDoc.ActiveDoc, r.TurnIndex, r.Trigger);
        }
    }

    // --- Display store ---

    private void RenderDisplayRecord(Dictionary<string, object?> record)
    {
        // A record without a string type is treated as the empty type and only logged.
        var type = GetStr(record, "type") ?? "";
        if (_displayRenderers.TryGetValue(type, out var render))
            render(record);
        else
            Log.Warn(new PluginLogEvent("UNKNOWN_DISPLAY_RECORD_TYPE", new() { ["record_type"] = type }));
    }

    /// <summary>
    /// Covers the record types that handlers and history replay write; unrecognised types are
    /// skipped with a warning.
    /// </summary>
    private Dictionary<string, Action<Dictionary<string, object?>>> BuildDisplayRenderers() => new(StringComparer.Ordinal)
    {
        ["user_message"] = RenderUserMessage,
        ["assistant_text"] = RenderAssistantText,
        ["thinking"] = RenderThinking,
        ["error"] = RenderError,
        ["run_interrupted"] = RenderRunInterrupted,
        ["tool_call"] = RenderToolCall,
        ["tool_result"] = RenderToolResult,
        ["viewport_capture"] = RenderViewportCapture,
        ["ask_user_question"] = RenderAskQuestion,
        ["approval_request"] = RenderApprovalRequest,
        ["compaction_summary"] = RenderCompactionSummary,
    };

    /// <summary>
    /// Renders a user message record; text defaults to an empty string.
    /// </summary>
    private void RenderUserMessage(Dictionary<string, object?> record)
    {
        var userText = GetStr(record, "text") ?? "";
        object? refsObj = null;
        object?[]? refs8 = null;
        // References may be stored as a typed list or as a plain array; any other shape is treated
        // as none.
        if (record.TryGetValue("references", out refsObj) && refsObj != null)
        {
            if (refsObj is List<DalnoRel.Server.Models.UserReference> typedRefs)
                refs8 = typedRefs.Cast<object?>().ToArray();
            else if (refsObj is object?[] rawRefs)
                refs8 = rawRefs;
        }
        string[]? imagePaths = null;
        object? imagesObj = null;
        // Images likewise accept a list or an array of strings, else null.
        if (record.TryGetValue("images", out imagesObj) && imagesObj != null)
        {
            if (imagesObj is List<string> typedPaths)
                imagePaths = typedPaths.ToArray();
            else if (imagesObj is string[] rawPaths)
                imagePaths = rawPaths;
        }
        _messenger.Post(HostMessages.AddUserMessage(userText, refs8, imagePaths));
    }

    private void RenderAssistantText(Dictionary<string, object?> record)
    {
        // Empty or missing text posts nothing, so a blank record leaves no empty bubble.
        var text = GetStr(record, "content");
        if (!string.IsNullOrEmpty(text))
            _messenger.Post(HostMessages.AddMessage("assistant", "text", text));
    }

    private void RenderThinking(Dictionary<string, object?> record)
    {
        var text = GetStr(record, "content");
        if (!string.IsNullOrEmpty(text))
            _messenger.Post(HostMessages.AddMessage("assistant", "thinking", text));
    }

    /// <summary>
    /// Missing code or content become empty strings, so the error row is always posted.
    /// </summary>
    private void RenderError(Dictionary<string, object?> record) =>
        _messenger.Post(HostMessages.AddChatError(GetStr(record, "code") ?? "", GetStr(record, "content") ?? ""));

    private void RenderRunInterrupted(Dictionary<string, object?> record)
    {
        // A record without a reason is skipped entirely.
        var reason = GetStr(record, "reason");
        if (!string.IsNullOrEmpty(reason))
            _messenger.Post(HostMessages.AddRunInterrupted(reason));
    }

    /// <summary>
    /// Row text falls back from content to the tool name, then to an empty string.
    /// </summary>
    private void RenderToolCall(Dictionary<string, object?> record) =>
        _messenger.Post(HostMessages.AddToolCall(
            GetStr(record, "toolName") ?? "",
            GetStr(record, "content") ?? GetStr(record, "toolName") ?? "",
            GetStr(record, "toolCallId"),
            record.TryGetValue("parentToolCallId", out var pId) ? pId as string : null,
            GetStringArray(record, "relevantUiSelectableObjectIds")));

    private void RenderToolResult(Dictionary<string, object?> record)
    {
        // Status must be a boxed StepStatus; any other value or a missing key renders as Unknown.
        var status = record.TryGetValue("status", out var s) && s is StepStatus st ? st : StepStatus.Unknown;
        _messenger.Post(HostMessages.UpdateToolResult(
            GetStr(record, "toolName") ?? "",
            GetStr(record, "toolCallId") ?? "",
            GetStr(record, "content") ?? "",
            status,
            record.TryGetValue("parentToolCallId", out var pId) ? pId as string : null,
            GetStringArray(record, "relevantUiSelectableObjectIds"),
            GetStr(record, "reason")));
    }

    private void RenderViewportCapture(Dictionary<string, object?> record)
    {
        // Records without an image are skipped; a missing label becomes "capture".
        var img = GetStr(record, "imageBase64");
        if (!string.IsNullOrEmpty(img))
        {
            var label = GetStr(record, "label") ?? "capture";
            _messenger.Post(HostMessages.AddViewportCapture(img, label));
        }
    }

    private void RenderCompactionSummary(Dictionary<string, object?> record)
    {
        // Compaction summaries are posted as a system message, with empty text when content is
        // missing.
        var summaryContent = GetStr(record, "content") ?? "";
        _messenger.Post(HostMessages.AddMessage("system", "compaction_summary", summaryContent));
    }

    private void RenderAskQuestion(Dictionary<string, object?> record)
    {
        // A missing tool call id becomes an empty string, but missing or differently typed
        // questions skip the record.
        var askToolCallId = GetStr(record, "toolCallId") ?? "";
        if (!record.TryGetValue("questions", out var qObj) || qObj is not HostMessages.AskQuestionItemData[] askQuestions)
            return;
        HostMessages.AskQuestionAnswerData? askAnswer = null;
        // An answer of any other type is treated as unanswered.
        if (record.TryGetValue("answer", out var aObj) && aObj is HostMessages.AskQuestionAnswerData typedAnswer)
            askAnswer = typedAnswer;
        _messenger.Post(HostMessages.AskQuestion(askToolCallId, askQuestions, askAnswer));
    }

    private void RenderApprovalRequest(Dictionary<string, object?> record)
    {
        var approvalId = GetStr(record, "approvalId") ?? "";
        var toolCallId = GetStr(record, "toolCallId") ?? "";
        var description = GetStr(record, "description") ?? "";
        var decision = GetStr(record, "decision");

        // Missing ops become an empty array, so enrichment and the post still run.
        var ops = record.TryGetValue("ops", out var o) && o is HostMessages.ApprovalOpData[] raw
            ? raw : Array.Empty<HostMessages.ApprovalOpData>();

        // Re-enriched on each render, so targets reflect the current document, not the one at
        // request time.
        var enriched = EnrichApprovalOps(ops);
        _messenger.Post(HostMessages.ShowApproval(approvalId, toolCallId, description, enriched, decision));
    }

    // --- Deserialization helpers ---

    private static JsonSerializerOptions JsonOptions => AgentBusyLifecycle.FrameJsonOptions;

    /// <summary>
    /// Returns null for a missing element without logging, and null with a warning naming T when
    /// decoding fails.
    /// </summary>
    private static T? Deserialize<T>(JsonElement? element) where T : class
    {
        if (element == null) return null;
        try
        {
            // Uses the frame options shared with AgentBusyLifecycle so property naming matches
            // across both paths.
            return element.Value.Deserialize<T>(JsonOptions);
        }
        catch (Exception)
        {
            Log.Warn(new PluginLogEvent(
                "CHAT_PAYLOAD_DESERIALIZE_FAILED",
                new()
                {
                    ["payload_type"] = typeof(T).Name,
                }));
            return null;
        }
    }

    // --- Display store helpers ---

    private static string? GetStr(Dictionary<string, object?> d, string key) =>
        d.TryGetValue(key, out var v) ? v as string : null;

    /// <summary>
    /// Accepts the two shapes records use for id lists, an array or a List&lt;string&gt;; anything
    /// else gives null.
    /// </summary>
    private static string[]? GetStringArray(Dictionary<string, object?> d, string key)
    {
        if (!d.TryGetValue(key, out var v) || v is null) return null;
        if (v is string[] arr) return arr;
        if (v is List<string> lst) return lst.ToArray();
        return null;
    }

    /// <summary>
    /// The single write path for live handlers; history replay adds to the store directly.
    /// </summary>
    private void StoreDisplay(Dictionary<string, object?> record) => _display.Add(record);

    // --- Replay conversion (used by HandleHistoryReplay) ---

    /// <summary>
    /// Convert a DB-replay message to the display format used by AddUserMessage/AddMessage/etc.
    /// </summary>
    private static Dictionary<string, object?> ReplayMessageToDisplayRecord(ReplayMessagePayload msg)
    {
        // Only non-null replay fields are copied, so renderers see missing keys and apply their
        // own defaults.
        var record = new Dictionary<string, object?> { ["type"] = msg.Type };
        if (msg.Content != null) record["content"] = msg.Content;
        if (msg.Text != null) record["text"] = msg.Text;
        if (msg.ToolName != null) record["toolName"] = msg.ToolName;
        if (msg.ToolCallId != null) record["toolCallId"] = msg.ToolCallId;
        // The status key is set only when ReplayStatus.Resolve yields a value; it gets Log.Warn to
        // report problems.
        if (ReplayStatus.Resolve(msg, Log.Warn) is { } status) record["status"] = status;
        if (msg.Code != null) record["code"] = msg.Code;
        if (msg.Reason != null) record["reason"] = msg.Reason;
        if (msg.ImageBase64 != null) record["imageBase64"] = msg.ImageBase64;
        if (msg.Label != null) record["label"] = msg.Label;
        if (msg.References != null) record["references"] = msg.References;
        // Replayed images go under "images", the key RenderUserMessage reads.
        if (msg.ImageBase64s != null) record["images"] = msg.ImageBase64s;
        if (msg.ParentToolCallId != null) record["parentToolCallId"] = msg.ParentToolCallId;
        if (msg.RelevantUiSelectableObjectIds != null)
            record["relevantUiSelectableObjectIds"] = msg.RelevantUiSelectableObjectIds;
        // Approval and question fields are converted to the same data types the live handlers
        // store.
        MapApprovalFields(msg, record);
        MapQuestionFields(msg, record);
        return record;
    }

    /// <summary>
    /// Copies approval fields; ops are rebuilt without targets and enriched when rendered.
    /// </summary>
    private static void MapApprovalFields(ReplayMessagePayload msg, Dictionary<string, object?> record)
    {
        if (msg.ApprovalId != null) record["approvalId"] = msg.ApprovalId;
        if (msg.Description != null) record["description"] = msg.Description;
        if (msg.Ops != null) record["ops"] = BuildApprovalOps(msg.Ops);
        // An explicit decision wins; otherwise an expired approval is marked "expired", and
        // neither leaves the key unset.
        if (msg.Decision != null) record["decision"] = msg.Decision;
        else if (msg.Expired) record["decision"] = "expired";
    }

    /// <summary>
    /// Questions and answer are converted so RenderAskQuestion finds its expected array types.
    /// </summary>
    private static void MapQuestionFields(ReplayMessagePayload msg, Dictionary<string, object?> record)
    {
        if (msg.Questions != null) record["questions"] = BuildAskQuestionItems(msg.Questions);
        if (msg.Answer != null) record["answer"] = BuildAskQuestionAnswer(msg.Answer);
    }

    /// <summary>
    /// Build a tool_call display record dict. Used by both the live tool-call
    /// path and the batch event path so the two stay in sync.
    /// </summary>
    private static Dictionary<string, object?> BuildToolCallRecord(
        string toolName, string toolCallId, string content, string? parentToolCallId,
        List<string>? selectableObjectIds = null)
    {
        // Optional keys are added only when set, so a null parent or id list leaves the key out.
        var rec = new Dictionary<string, object?>
        {
            ["type"] = "tool_call",
            ["toolName"] = toolName,
            ["toolCallId"] = toolCallId,
            ["content"] = content,
        };
        if (parentToolCallId != null) rec["parentToolCallId"] = parentToolCallId;
        if (selectableObjectIds != null) rec["relevantUiSelectableObjectIds"] = selectableObjectIds;
        return rec;
    }

    /// <summary>
    /// Build a tool_result display record dict. Omits <c>reason</c> when null.
    /// </summary>
    private static Dictionary<string, object?> BuildToolResultRecord(
        string toolName, string toolCallId, string content,
        StepStatus status, string? reason, string? parentToolCallId,
        List<string>? selectableObjectIds = null)
    {
        // Status is stored as a boxed StepStatus, the form RenderToolResult checks for.
        var rec = new Dictionary<string, object?>
        {
            ["type"] = "tool_result",
            ["toolName"] = toolName,
            ["toolCallId"] = toolCallId,
            ["content"] = content,
            ["status"] = status,
        };
        if (reason != null) rec["reason"] = reason;
        if (parentToolCallId != null) rec["parentToolCallId"] = parentToolCallId;
        if (selectableObjectIds != null) rec["relevantUiSelectableObjectIds"] = selectableObjectIds;
        return rec;
    }

    /// <summary>
    /// A missing breakdown reports zero for every category, and missing thresholds pass through as
    /// null.
    /// </summary>
    private static HostMessages.ContextUsageData BuildContextUsageData(ContextUsagePayload p) => new(
        p.FillRatio,
        p.TotalTokens,
        p.ContextWindowTokens,
        new HostMessages.ContextUsageBreakdownData(
            p.Breakdown?.SystemPrompt ?? 0,
            p.Breakdown?.ToolRegistry ?? 0,
            p.Breakdown?.SceneContext ?? 0,
            p.Breakdown?.UserMessages ?? 0,
            p.Breakdown?.UserImages ?? 0,
            p.Breakdown?.AssistantText ?? 0,
            p.Breakdown?.Thinking ?? 0,
            p.Breakdown?.ToolCalls ?? 0,
            p.Breakdown?.ToolResults ?? 0,
            p.Breakdown?.ViewportCaptures ?? 0),
        p.Thresholds == null
            ? null
            : new HostMessages.ContextUsageThresholdsData(
                p.Thresholds.RingAmber,
                p.Thresholds.RingRed,
                p.Thresholds.Notice));
}
