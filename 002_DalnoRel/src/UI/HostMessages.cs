/*
 * Builds the messages sent to the host UI, each static factory pairing a fixed snake_case type
 * literal with an optional immutable data record and passing both to the HostMessage constructor.
 * The nested records only shape payloads: their JsonPropertyName attributes fix the JSON keys
 * System.Text.Json writes, and most optional members carry WhenWritingNull so a null value is left
 * out rather than sent. No state is kept between calls, and nothing here enforces the order of
 * paired messages such as start_streaming, append_streaming and stop_streaming.
 */
using System.Text.Json.Serialization;
using DalnoRel.Server.Models;

namespace DalnoRel.UI;

/// <summary>
/// Each message kind is told apart by its type literal, so each literal must stay distinct and must
/// match what the receiving side expects; changing a literal or a JsonPropertyName changes the wire
/// format, while renaming a C# member does not.
/// </summary>
public static class HostMessages
{
    /// <summary>
    /// No data argument is passed, so the message carries only its type; StopStreaming,
    /// FinishPendingToolCalls, CompactionFailed and the other parameterless factories follow the
    /// same pattern.
    /// </summary>
    public static HostMessage ClearAll() => new("clear_all");

    /// <summary>
    /// role and type are free strings that nothing here checks; richContent and images are dropped
    /// from the JSON when null, but an empty images array is still written as [].
    /// </summary>
    public static HostMessage AddMessage(string role, string type, string content, string? richContent = null, string[]? images = null) =>
        new("add_message", new AddMessageData(role, type, content, richContent, images));

    /// <summary>
    /// references is typed object[], so each element is written from its runtime type and the
    /// caller decides its shape.
    /// </summary>
    public static HostMessage AddUserMessage(string text, object[]? references = null, string[]? images = null) =>
        new("add_user_message", new AddUserMessageData(text, references, images));

    /// <summary>
    /// Both fields are required and always written; this record is reused by ToolbarStateData for
    /// the selected layers and the active layer.
    /// </summary>
    public sealed record LayerRefData(
        [property: JsonPropertyName("layer_id")] string LayerId,
        [property: JsonPropertyName("layer_path")] string LayerPath);

    /// <summary>
    /// The C# name MessageType maps to the JSON key "type", so the payload has a type key of its
    /// own inside the message's data.
    /// </summary>
    public sealed record AddMessageData(
        [property: JsonPropertyName("role")] string Role,
        [property: JsonPropertyName("type")] string MessageType,
        [property: JsonPropertyName("content")] string Content,
        [property: JsonPropertyName("rich_content"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? RichContent = null,
        [property: JsonPropertyName("images"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string[]? Images = null);

    public sealed record AddUserMessageData(
        [property: JsonPropertyName("text")] string Text,
        [property: JsonPropertyName("references"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] object[]? References = null,
        [property: JsonPropertyName("images"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string[]? Images = null);

    /// <summary>
    /// Shared by AddStatus and AppendThinkingStream, so both send a payload with a single text key.
    /// </summary>
    public sealed record TextData([property: JsonPropertyName("text")] string Text);

    public static HostMessage AddStatus(string text) =>
        new("add_status", new TextData(text));

    public sealed record ReasonData([property: JsonPropertyName("reason")] string Reason);

    public static HostMessage AddRunInterrupted(string reason) =>
        new("add_run_interrupted", new ReasonData(reason));

    public sealed record AddChatErrorData(
        [property: JsonPropertyName("code")] string Code,
        [property: JsonPropertyName("content")] string Content);

    public static HostMessage AddChatError(string code, string content) =>
        new("add_chat_error", new AddChatErrorData(code, content));

    /// <summary>
    /// With a null id the record still exists but its only property is skipped, so StartStreaming()
    /// sends an empty JSON object as its data, not a missing one.
    /// </summary>
    public sealed record StreamIdData([property: JsonPropertyName("stream_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? StreamId = null);

    public static HostMessage StartStreaming(string? streamId = null) =>
        new("start_streaming", new StreamIdData(streamId));

    /// <summary>
    /// text is always written and stream_id only when given; for example, AppendStreaming("Hi",
    /// "s1") sends text "Hi" with stream_id "s1", while AppendStreaming("Hi") sends text alone.
    /// </summary>
    public sealed record AppendStreamingData(
        [property: JsonPropertyName("text")] string Text,
        [property: JsonPropertyName("stream_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? StreamId = null);

    public static HostMessage AppendStreaming(string text, string? streamId = null) =>
        new("append_streaming", new AppendStreamingData(text, streamId));

    public static HostMessage StopStreaming() => new("stop_streaming");

    /// <summary>
    /// None of the three fields has an ignore condition, so zero counts and an empty tool_call_ids
    /// array are still sent.
    /// </summary>
    public sealed record DiscardResponseStreamData(
        [property: JsonPropertyName("text_count")] int TextCount,
        [property: JsonPropertyName("thinking_count")] int ThinkingCount,
        [property: JsonPropertyName("tool_call_ids")] string[] ToolCallIds);

    public static HostMessage DiscardResponseStream(int textCount, int thinkingCount, string[] toolCallIds) =>
        new("discard_response_stream", new DiscardResponseStreamData(textCount, thinkingCount, toolCallIds));

    /// <summary>
    /// Show and hide are separate messages with no payload; nothing here pairs them, so a caller
    /// that shows the placeholder must also send the hide.
    /// </summary>
    public static HostMessage ShowThinkingPlaceholder() => new("show_thinking_placeholder");
    public static HostMessage HideThinkingPlaceholder() => new("hide_thinking_placeholder");

    /// <summary>
    /// Unlike the response stream, the thinking stream carries no stream id, so its start, append
    /// and stop messages cannot name which stream they belong to.
    /// </summary>
    public static HostMessage StartThinkingStream() => new("start_thinking_stream");
    public static HostMessage AppendThinkingStream(string text) => new("append_thinking_stream", new TextData(text));
    public static HostMessage StopThinkingStream() => new("stop_thinking_stream");

    /// <summary>
    /// Used unchanged by StartToolCall, UpdateToolCall and AddToolCall; only the type literal tells
    /// the three apart, and all three may omit the call id, parent id and object ids.
    /// </summary>
    public sealed record ToolCallData(
        [property: JsonPropertyName("tool_name")] string ToolName,
        [property: JsonPropertyName("content")] string Content,
        [property: JsonPropertyName("tool_call_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ToolCallId = null,
        [property: JsonPropertyName("parent_tool_call_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ParentToolCallId = null,
        [property: JsonPropertyName("relevant_ui_selectable_object_ids"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string[]? RelevantUiSelectableObjectIds = null);

    public static HostMessage StartToolCall(string toolName, string content, string? toolCallId = null, string? parentToolCallId = null, string[]? relevantUiSelectableObjectIds = null) =>
        new("start_tool_call", new ToolCallData(toolName, content, toolCallId, parentToolCallId, relevantUiSelectableObjectIds));

    public static HostMessage UpdateToolCall(string toolName, string content, string? toolCallId = null, string? parentToolCallId = null, string[]? relevantUiSelectableObjectIds = null) =>
        new("update_tool_call", new ToolCallData(toolName, content, toolCallId, parentToolCallId, relevantUiSelectableObjectIds));

    public static HostMessage AddToolCall(string toolName, string content, string? toolCallId = null, string? parentToolCallId = null, string[]? relevantUiSelectableObjectIds = null) =>
        new("add_tool_call", new ToolCallData(toolName, content, toolCallId, parentToolCallId, relevantUiSelectableObjectIds));

    /// <summary>
    /// Here tool_call_id and status are required, unlike in ToolCallData, so every result names the
    /// call it belongs to; parent id, object ids and reason are dropped when null.
    /// </summary>
    public sealed record ToolResultData(
        [property: JsonPropertyName("tool_name")] string ToolName,
        [property: JsonPropertyName("tool_call_id")] string ToolCallId,
        [property: JsonPropertyName("content")] string Content,
        [property: JsonPropertyName("status")] StepStatus Status,
        [property: JsonPropertyName("parent_tool_call_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ParentToolCallId = null,
        [property: JsonPropertyName("relevant_ui_selectable_object_ids"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string[]? RelevantUiSelectableObjectIds = null,
        [property: JsonPropertyName("reason"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Reason = null);

    public static HostMessage UpdateToolResult(string toolName, string toolCallId, string content, StepStatus status, string? parentToolCallId = null, string[]? relevantUiSelectableObjectIds = null, string? reason = null) =>
        new("update_tool_result", new ToolResultData(toolName, toolCallId, content, status, parentToolCallId, relevantUiSelectableObjectIds, reason));

    public static HostMessage FinishPendingToolCalls() => new("finish_pending_tool_calls");

    /// <summary>
    /// The base64 string is passed through as given; no encoding or size check happens here.
    /// </summary>
    public sealed record ViewportCaptureData(
        [property: JsonPropertyName("base64_data")] string Base64Data,
        [property: JsonPropertyName("label"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Label = null);

    public static HostMessage AddViewportCapture(string base64Data, string? label = null) =>
        new("add_viewport_capture", new ViewportCaptureData(base64Data, label));

    public sealed record MessageData([property: JsonPropertyName("message")] string Message);

    /// <summary>
    /// The text shown comes from the caller; HideConnectionStatus sends the matching message with
    /// no payload.
    /// </summary>
    public static HostMessage ShowConnectionStatus(string message) =>
        new("show_connection_status", new MessageData(message));

    public static HostMessage HideConnectionStatus() => new("hide_connection_status");

    /// <summary>
    /// A single-bool record; false is written as false, not omitted, since WhenWritingNull only
    /// skips nulls.
    /// </summary>
    public sealed record ConnectedData([property: JsonPropertyName("is_connected")] bool IsConnected);

    public static HostMessage SetConnected(bool isConnected) =>
        new("set_connected", new ConnectedData(isConnected));

    /// <summary>
    /// Same single-bool shape as ConnectedData, under the key required.
    /// </summary>
    public sealed record RequiredData([property: JsonPropertyName("required")] bool Required);

    public static HostMessage SetUpdateRequired(bool required) =>
        new("set_update_required", new RequiredData(required));

    /// <summary>
    /// Same single-bool shape, under the key voice_enabled.
    /// </summary>
    public sealed record VoiceEnabledData([property: JsonPropertyName("voice_enabled")] bool VoiceEnabled);

    public static HostMessage SetVoiceEnabled(bool voiceEnabled) =>
        new("set_voice_enabled", new VoiceEnabledData(voiceEnabled));

    /// <summary>
    /// Reason is nullable but has no WhenWritingNull attribute, unlike the other optional fields,
    /// so whether a null reason appears in the JSON is left to the serializer options.
    /// </summary>
    public sealed record AuthScreenData(
        [property: JsonPropertyName("screen_type")] string ScreenType,
        [property: JsonPropertyName("reason")] string? Reason = null);

    public static HostMessage ShowAuthScreen(string screenType, string? reason = null) =>
        new("show_auth_screen", new AuthScreenData(screenType, reason));

    /// <summary>
    /// Same single-bool shape, under the key busy.
    /// </summary>
    public sealed record BusyData([property: JsonPropertyName("busy")] bool Busy);

    public static HostMessage SetAgentBusy(bool busy) =>
        new("set_agent_busy", new BusyData(busy));

    /// <summary>
    /// selected_object_count is an int and is always written, so a zero count is sent; the layer
    /// list and active layer are dropped when null.
    /// </summary>
    public sealed record ToolbarStateData(
        [property: JsonPropertyName("selected_object_count")] int SelectedObjectCount,
        [property: JsonPropertyName("selected_object_layers"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] LayerRefData[]? SelectedObjectLayers = null,
        [property: JsonPropertyName("active_layer"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] LayerRefData? ActiveLayer = null);

    /// <summary>
    /// Takes a prebuilt record instead of separate arguments and passes it through unchanged as the
    /// payload.
    /// </summary>
    public static HostMessage UpdateToolbarState(ToolbarStateData data) =>
        new("update_toolbar_state", data);

    public sealed record DimensionsOverlayData([property: JsonPropertyName("visible")] bool Visible);

    public static HostMessage SetDimensionsOverlay(bool visible) =>
        new("set_dimensions_overlay", new DimensionsOverlayData(visible));

    /// <summary>
    /// Both fields are required; chip_type is a free string that nothing here checks.
    /// </summary>
    public sealed record ImageFromPluginData(
        [property: JsonPropertyName("base64")] string Base64,
        [property: JsonPropertyName("chip_type")] string ChipType);

    public static HostMessage AddImageFromPlugin(string base64, string chipType) =>
        new("add_image_from_plugin", new ImageFromPluginData(base64, chipType));

    /// <summary>
    /// The payload is whatever object the caller passes, so its JSON shape is set entirely by the
    /// caller.
    /// </summary>
    public static HostMessage UpdateReferenceIndex(object data) => new("update_reference_index", data);

    /// <summary>
    /// The array itself is the payload, so this message's data is a JSON array rather than an
    /// object with named keys.
    /// </summary>
    public static HostMessage OnSelectedObjects(object[] objects) => new("on_selected_objects", objects);

    /// <summary>
    /// request_id is echoed back with the entities, letting the receiver match this reply to an
    /// earlier request.
    /// </summary>
    public sealed record EntitiesResolvedData(
        [property: JsonPropertyName("request_id")] string RequestId,
        [property: JsonPropertyName("entities")] object[] Entities);

    public static HostMessage OnEntitiesResolved(string requestId, object[] entities) =>
        new("on_entities_resolved", new EntitiesResolvedData(requestId, entities));

    /// <summary>
    /// Every count defaults to 0 and has no ignore condition, so all ten keys are always written;
    /// for example, new ContextUsageBreakdownData(SystemPrompt: 1200) sends 1200 for system_prompt
    /// and 0 for the other nine.
    /// </summary>
    public sealed record ContextUsageBreakdownData(
        [property: JsonPropertyName("system_prompt")] int SystemPrompt = 0,
        [property: JsonPropertyName("tool_registry")] int ToolRegistry = 0,
        [property: JsonPropertyName("scene_context")] int SceneContext = 0,
        [property: JsonPropertyName("user_messages")] int UserMessages = 0,
        [property: JsonPropertyName("user_images")] int UserImages = 0,
        [property: JsonPropertyName("assistant_text")] int AssistantText = 0,
        [property: JsonPropertyName("thinking")] int Thinking = 0,
        [property: JsonPropertyName("tool_calls")] int ToolCalls = 0,
        [property: JsonPropertyName("tool_results")] int ToolResults = 0,
        [property: JsonPropertyName("viewport_captures")] int ViewportCaptures = 0);

    /// <summary>
    /// Three independent doubles, all required; nothing here checks that ring_amber is below
    /// ring_red.
    /// </summary>
    public sealed record ContextUsageThresholdsData(
        [property: JsonPropertyName("ring_amber")] double RingAmber,
        [property: JsonPropertyName("ring_red")] double RingRed,
        [property: JsonPropertyName("notice")] double Notice);

    /// <summary>
    /// The fields are set independently and nothing checks that they agree: with total_tokens 50000
    /// and context_window_tokens 200000 the caller must itself pass a fill_ratio of 0.25;
    /// thresholds are dropped when null.
    /// </summary>
    public sealed record ContextUsageData(
        [property: JsonPropertyName("fill_ratio")] double FillRatio,
        [property: JsonPropertyName("total_tokens")] int TotalTokens,
        [property: JsonPropertyName("context_window_tokens")] int ContextWindowTokens,
        [property: JsonPropertyName("breakdown")] ContextUsageBreakdownData Breakdown,
        [property: JsonPropertyName("thresholds"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ContextUsageThresholdsData? Thresholds = null);

    /// <summary>
    /// Passes the caller's record through as the payload; ResetContextUsage sends the matching
    /// message with no payload.
    /// </summary>
    public static HostMessage UpdateContextUsage(ContextUsageData data) => new("update_context_usage", data);

    public static HostMessage ResetContextUsage() => new("reset_context_usage");

    /// <summary>
    /// Same shape as TextData, a single text key, but kept as its own type.
    /// </summary>
    public sealed record PrefillComposeData([property: JsonPropertyName("text")] string Text);

    public static HostMessage PrefillCompose(string text) =>
        new("prefill_compose", new PrefillComposeData(text));

    /// <summary>
    /// Also a single text key, used only for set_voice_result.
    /// </summary>
    public sealed record VoiceResultData([property: JsonPropertyName("text")] string Text);

    public static HostMessage SetVoiceResult(string text) =>
        new("set_voice_result", new VoiceResultData(text));

    /// <summary>
    /// Both fields are required, so a voice error always carries both a code and a message.
    /// </summary>
    public sealed record VoiceErrorData(
        [property: JsonPropertyName("error_code")] string ErrorCode,
        [property: JsonPropertyName("message")] string Message);

    public static HostMessage SetVoiceError(string errorCode, string message) =>
        new("set_voice_error", new VoiceErrorData(errorCode, message));

    /// <summary>
    /// kind is a free string that is dropped from the JSON when null.
    /// </summary>
    public sealed record ToastData(
        [property: JsonPropertyName("message")] string Message,
        [property: JsonPropertyName("kind"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Kind = null);

    public static HostMessage ShowToast(string message, string? kind = null) =>
        new("show_toast", new ToastData(message, kind));

    /// <summary>
    /// Both fields are required; each message covers exactly one viewport, so updating several
    /// viewports takes one message per viewport.
    /// </summary>
    public sealed record CplaneStateData(
        [property: JsonPropertyName("viewport")] string Viewport,
        [property: JsonPropertyName("label")] string Label);

    /// Updates the cplane label for a single viewport.
    public static HostMessage UpdateCplaneState(string viewport, string label) =>
        new("update_cplane_state", new CplaneStateData(viewport, label));

    /// <summary>
    /// One selectable answer; label and description are both required.
    /// </summary>
    public sealed record AskQuestionOptionData(
        [property: JsonPropertyName("label")] string Label,
        [property: JsonPropertyName("description")] string Description);

    /// <summary>
    /// options is required and always written; multi_select is written even when false.
    /// </summary>
    public sealed record AskQuestionItemData(
        [property: JsonPropertyName("header")] string Header,
        [property: JsonPropertyName("question")] string Question,
        [property: JsonPropertyName("multi_select")] bool MultiSelect,
        [property: JsonPropertyName("options")] AskQuestionOptionData[] Options);

    /// <summary>
    /// state is a free string that nothing here checks; values is dropped when null but an empty
    /// array is still sent.
    /// </summary>
    public sealed record AskQuestionAnswerItemData(
        [property: JsonPropertyName("question_text")] string QuestionText,
        [property: JsonPropertyName("state")] string State,
        [property: JsonPropertyName("values"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string[]? Values = null);

    /// <summary>
    /// DeclinedByMessage is a nullable bool, so null omits the key while false is written as false.
    /// </summary>
    public sealed record AskQuestionAnswerData(
        [property: JsonPropertyName("answers")] AskQuestionAnswerItemData[] Answers,
        [property: JsonPropertyName("declined_by_message"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? DeclinedByMessage = null);

    /// <summary>
    /// tool_call_id keys the card; answer is dropped when null, so an open question's payload has
    /// no answer key at all.
    /// </summary>
    public sealed record AskQuestionData(
        [property: JsonPropertyName("tool_call_id")] string ToolCallId,
        [property: JsonPropertyName("questions")] AskQuestionItemData[] Questions,
        [property: JsonPropertyName("answer"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] AskQuestionAnswerData? Answer = null);

    /// Upserts the question card for one `ask_user_question` call.
    /// Pass `Answer: null` while the question is open; pass an answered
    /// payload afterward.
    public static HostMessage AskQuestion(
        string toolCallId,
        AskQuestionItemData[] questions,
        AskQuestionAnswerData? answer = null) =>
        new("ask_question", new AskQuestionData(toolCallId, questions, answer));

    /// <summary>
    /// fill_pct is passed through unchanged; nothing here checks its range.
    /// </summary>
    public sealed record CompactionBannerData([property: JsonPropertyName("fill_pct")] double FillPct);

    public static HostMessage ShowCompactionBanner(double fillPct) =>
        new("show_compaction_banner", new CompactionBannerData(fillPct));

    /// <summary>
    /// reason is required and always written.
    /// </summary>
    public sealed record CompactionBusyData([property: JsonPropertyName("reason")] string Reason);

    public static HostMessage CompactionBusy(string reason) =>
        new("compaction_busy", new CompactionBusyData(reason));

    /// <summary>
    /// Token counts are passed through unchanged, with nothing checking that tokens_after is below
    /// tokens_before; resume is always written, while prefill_text is dropped when null.
    /// </summary>
    public sealed record CompactionDoneData(
        [property: JsonPropertyName("tokens_before")] int TokensBefore,
        [property: JsonPropertyName("tokens_after")] int TokensAfter,
        [property: JsonPropertyName("resume")] bool Resume,
        [property: JsonPropertyName("prefill_text"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? PrefillText = null);

    public static HostMessage CompactionDone(int tokensBefore, int tokensAfter, bool resume, string? prefillText = null) =>
        new("compaction_done", new CompactionDoneData(tokensBefore, tokensAfter, resume, prefillText));

    public static HostMessage CompactionFailed() => new("compaction_failed");

    /// <summary>
    /// Name, Type and LayerPath have no defaults, so every caller must pass them, even if only as
    /// null; each of them and the last three is dropped from the JSON when null.
    /// </summary>
    public sealed record ApprovalOpTargetData(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("name"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Name,
        [property: JsonPropertyName("type"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Type,
        [property: JsonPropertyName("layer_path"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? LayerPath,
        [property: JsonPropertyName("layer_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? LayerId = null,
        [property: JsonPropertyName("is_block_instance"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? IsBlockInstance = null,
        [property: JsonPropertyName("block_definition_name"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? BlockDefinitionName = null);

    /// <summary>
    /// op_name and summary are always written; relevant_object_ids and targets are dropped when
    /// null.
    /// </summary>
    public sealed record ApprovalOpData(
        [property: JsonPropertyName("op_name")] string OpName,
        [property: JsonPropertyName("summary")] string Summary,
        [property: JsonPropertyName("relevant_object_ids"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string[]? RelevantObjectIds = null,
        [property: JsonPropertyName("targets"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ApprovalOpTargetData[]? Targets = null);

    /// <summary>
    /// ops is required and written even when empty; decision is dropped when null.
    /// </summary>
    public sealed record ApprovalData(
        [property: JsonPropertyName("approval_id")] string ApprovalId,
        [property: JsonPropertyName("tool_call_id")] string ToolCallId,
        [property: JsonPropertyName("description")] string Description,
        [property: JsonPropertyName("ops")] ApprovalOpData[] Ops,
        [property: JsonPropertyName("decision"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Decision = null);

    /// <summary>
    /// With decision null the payload has no decision key; passing a string adds that key and
    /// leaves the rest of the payload's shape unchanged.
    /// </summary>
    public static HostMessage ShowApproval(
        string approvalId,
        string toolCallId,
        string description,
        ApprovalOpData[] ops,
        string? decision = null) =>
        new("show_approval", new ApprovalData(approvalId, toolCallId, description, ops, decision));
}
