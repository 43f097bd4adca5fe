using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DalnoRel.Server.Models;

// Server → plug-in chat notifications (chat/*, voice/error) and the history-replay message.

public class TextDeltaPayload
{
    [JsonPropertyName("content")]
    public string Content { get; set; } = "";

    [JsonPropertyName("stream_id")]
    public string? StreamId { get; set; }
}

public class ThinkingStopPayload
{
    [JsonPropertyName("content")]
    public string Content { get; set; } = "";
}

public class ToolStartPayload
{
    [JsonPropertyName("tool_name")]
    public string ToolName { get; set; } = "";

    [JsonPropertyName("tool_call_id")]
    public string ToolCallId { get; set; } = "";

    [JsonPropertyName("content")]
    public string Content { get; set; } = "";
}

/// <summary>
/// A tool_call adds the parent call it nests under and the object ids the panel may select.
/// </summary>
public class ToolCallPayload : ToolStartPayload
{
    [JsonPropertyName("parent_tool_call_id")]
    public string? ParentToolCallId { get; set; }

    [JsonPropertyName("relevant_ui_selectable_object_ids")]
    public List<string>? RelevantUiSelectableObjectIds { get; set; }
}

public class ToolResultPayload : ToolCallPayload
{
    [JsonPropertyName("status")]
    public StepStatus Status { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }
}

/// <summary>
/// EndsWait tells whether this error ends the open agent wait; an error answering a separate
/// request leaves it false.
/// </summary>
public class ChatErrorPayload
{
    [JsonPropertyName("code")]
    public string Code { get; set; } = "";

    [JsonPropertyName("content")]
    public string Content { get; set; } = "";

    [JsonPropertyName("request_id")]
    public string? RequestId { get; set; }

    [JsonPropertyName("ends_wait")]
    public bool EndsWait { get; set; }
}

/// <summary>
/// No initializers: the handler skips the message when either field is missing.
/// </summary>
public class VoiceErrorPayload
{
    [JsonPropertyName("error_code")]
    public string? ErrorCode { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}

// ── Approval ──

public class ApprovalRequestPayload
{
    [JsonPropertyName("approval_id")]
    public string ApprovalId { get; set; } = "";

    [JsonPropertyName("tool_call_id")]
    public string ToolCallId { get; set; } = "";

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    [JsonPropertyName("ops")]
    public List<ApprovalOpSummary> Ops { get; set; } = new();

    /// <summary>
    /// Null while the approval is open.
    /// </summary>
    [JsonPropertyName("decision")]
    public string? Decision { get; set; }
}

public class ApprovalOpSummary
{
    [JsonPropertyName("op_name")]
    public string OpName { get; set; } = "";

    [JsonPropertyName("summary")]
    public string Summary { get; set; } = "";

    [JsonPropertyName("relevant_object_ids")]
    public List<string>? RelevantObjectIds { get; set; }
}

// ── Ask Question ──

public class AskQuestionItem
{
    [JsonPropertyName("header")]
    public string Header { get; set; } = "";

    [JsonPropertyName("question")]
    public string Question { get; set; } = "";

    [JsonPropertyName("options")]
    public List<AskQuestionOption> Options { get; set; } = new();

    [JsonPropertyName("multi_select")]
    public bool MultiSelect { get; set; }
}

public class AskQuestionOption
{
    [JsonPropertyName("label")]
    public string Label { get; set; } = "";

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";
}

public class AskQuestionAnswerItem
{
    [JsonPropertyName("question_text")]
    public string QuestionText { get; set; } = "";

    [JsonPropertyName("state")]
    public string State { get; set; } = "";

    [JsonPropertyName("values")]
    public List<string>? Values { get; set; }
}

// ── History Replay ──

/// <summary>
/// One stored transcript entry, any type: the union of the live chat fields. Fields a type does
/// not use stay null; Status stays null when the record has none.
/// </summary>
public class ReplayMessagePayload
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("content")]
    public string? Content { get; set; }

    [JsonPropertyName("text")]
    public string? Text { get; set; }

    [JsonPropertyName("tool_name")]
    public string? ToolName { get; set; }

    [JsonPropertyName("tool_call_id")]
    public string? ToolCallId { get; set; }

    [JsonPropertyName("parent_tool_call_id")]
    public string? ParentToolCallId { get; set; }

    [JsonPropertyName("relevant_ui_selectable_object_ids")]
    public List<string>? RelevantUiSelectableObjectIds { get; set; }

    [JsonPropertyName("status")]
    public StepStatus? Status { get; set; }

    [JsonPropertyName("code")]
    public string? Code { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    [JsonPropertyName("image_base64")]
    public string? ImageBase64 { get; set; }

    [JsonPropertyName("image_base64s")]
    public List<string>? ImageBase64s { get; set; }

    [JsonPropertyName("label")]
    public string? Label { get; set; }

    [JsonPropertyName("references")]
    public List<UserReference>? References { get; set; }

    [JsonPropertyName("approval_id")]
    public string? ApprovalId { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("ops")]
    public List<ApprovalOpSummary>? Ops { get; set; }

    [JsonPropertyName("decision")]
    public string? Decision { get; set; }

    /// <summary>
    /// An approval that was never decided before its run ended.
    /// </summary>
    [JsonPropertyName("expired")]
    public bool Expired { get; set; }

    [JsonPropertyName("questions")]
    public List<AskQuestionItem>? Questions { get; set; }

    [JsonPropertyName("answer")]
    public AskQuestionAnswer? Answer { get; set; }
}
