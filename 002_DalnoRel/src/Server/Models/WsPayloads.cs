/*
 * Defines the JSON shapes of message payloads, with each C# property mapped to a snake_case key
 * through JsonPropertyName. String properties default to "", lists to new instances, and the
 * document context to a new object, so a message that lacks a key still deserializes to a non-null
 * member. Nullable members marked WhenWritingNull are left out of the output when unset.
 * RunCompletePayload is the only class whose key must be present.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalnoRel.Server.Models;

/// <summary>
/// Carries version strings, platform, token and a nested document context, each initialized so that
/// partial input leaves no null members.
/// </summary>
public class HelloPayload
{
    [JsonPropertyName("plugin_version")]
    public string PluginVersion { get; set; } = "";

    [JsonPropertyName("protocol_version")]
    public string ProtocolVersion { get; set; } = "";

    [JsonPropertyName("rhino_version")]
    public string RhinoVersion { get; set; } = "";

    /// <summary>
    /// As a plain int, an absent key and an explicit 0 both read back as 0.
    /// </summary>
    [JsonPropertyName("rhino_sr")]
    public int RhinoSr { get; set; }

    [JsonPropertyName("platform")]
    public string Platform { get; set; } = "";

    [JsonPropertyName("eto_version")]
    public string EtoVersion { get; set; } = "";

    [JsonPropertyName("dotnet_version")]
    public string DotnetVersion { get; set; } = "";

    [JsonPropertyName("build_config")]
    public string BuildConfig { get; set; } = "";

    [JsonPropertyName("token")]
    public string Token { get; set; } = "";

    [JsonPropertyName("document_context")]
    public DocumentContext DocumentContext { get; set; } = new();
}

public class VersionRequiredPayload
{
    [JsonPropertyName("required_plugin_version")]
    public string RequiredPluginVersion { get; set; } = "";
}

// ── Ask Question Payload ──

public class AskQuestionPayload
{
    [JsonPropertyName("tool_call_id")]
    public string ToolCallId { get; set; } = "";

    [JsonPropertyName("questions")]
    public List<AskQuestionItem> Questions { get; set; } = new();

    /// <summary>
    /// Answer stays null until set, and WhenWritingNull then drops the "answer" key entirely
    /// instead of writing null, so a question-only payload serializes without it.
    /// </summary>
    [JsonPropertyName("answer")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AskQuestionAnswer? Answer { get; set; }
}

public class AskQuestionAnswer
{
    /// <summary>
    /// bool? allows three states (null, true, false), and only null is left out when writing.
    /// </summary>
    [JsonPropertyName("declined_by_message")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? DeclinedByMessage { get; set; }

    [JsonPropertyName("answers")]
    public List<AskQuestionAnswerItem> Answers { get; set; } = new();
}

// ── Approval Response Payload ──

public class ApprovalResponsePayload
{
    [JsonPropertyName("approval_id")]
    public string ApprovalId { get; set; } = "";

    /// <summary>
    /// Decision is a free-form string, and nothing in this type restricts its values.
    /// </summary>
    [JsonPropertyName("decision")]
    public string Decision { get; set; } = "";
}

// ── Text Payload ──

public class TextPayload
{
    [JsonPropertyName("content")]
    public string Content { get; set; } = "";
}

// ── Viewport Capture Payload ──

public class ViewportCapturePayload
{
    [JsonPropertyName("image_base64")]
    public string ImageBase64 { get; set; } = "";

    [JsonPropertyName("view")]
    public string View { get; set; } = "";

    [JsonPropertyName("display_mode")]
    public string DisplayMode { get; set; } = "";
}

// ── Context Control Payloads ──

public class ContextUsageBreakdownPayload
{
    /// <summary>
    /// Each field is an independent integer count per category, and no relation between them is
    /// enforced here.
    /// </summary>
    [JsonPropertyName("system_prompt")]
    public int SystemPrompt { get; set; }

    [JsonPropertyName("tool_registry")]
    public int ToolRegistry { get; set; }

    [JsonPropertyName("scene_context")]
    public int SceneContext { get; set; }

    [JsonPropertyName("user_messages")]
    public int UserMessages { get; set; }

    [JsonPropertyName("user_images")]
    public int UserImages { get; set; }

    [JsonPropertyName("assistant_text")]
    public int AssistantText { get; set; }

    [JsonPropertyName("thinking")]
    public int Thinking { get; set; }

    [JsonPropertyName("tool_calls")]
    public int ToolCalls { get; set; }

    [JsonPropertyName("tool_results")]
    public int ToolResults { get; set; }

    [JsonPropertyName("viewport_captures")]
    public int ViewportCaptures { get; set; }
}

public class ContextUsageThresholdsPayload
{
    /// <summary>
    /// These are plain doubles with no range or ordering check between amber, red and notice.
    /// </summary>
    [JsonPropertyName("ring_amber")]
    public double RingAmber { get; set; }

    [JsonPropertyName("ring_red")]
    public double RingRed { get; set; }

    [JsonPropertyName("notice")]
    public double Notice { get; set; }
}

public class TurnEndedPayload
{
    [JsonPropertyName("turn_index")]
    public int TurnIndex { get; set; }

    [JsonPropertyName("had_tool_calls")]
    public bool HadToolCalls { get; set; }
}

public class RunCompletePayload
{
    /// <summary>
    /// JsonRequired makes deserialization throw a JsonException when "request_id" is missing,
    /// unlike the other properties, which fall back to defaults; the "" initializer only applies to
    /// objects built in code.
    /// </summary>
    [JsonPropertyName("request_id")]
    [JsonRequired]
    public string RequestId { get; set; } = "";

    [JsonPropertyName("turns")]
    public int Turns { get; set; }

    /// <summary>
    /// A long avoids overflow past int.MaxValue milliseconds, which is 2,147,483,647 ms, about 24.8
    /// days.
    /// </summary>
    [JsonPropertyName("duration_ms")]
    public long DurationMs { get; set; }

    [JsonPropertyName("aborted")]
    public bool Aborted { get; set; }
}

public class SessionInfoPayload
{
    [JsonPropertyName("chat_id")]
    public string ChatId { get; set; } = "";

    [JsonPropertyName("message_count")]
    public int MessageCount { get; set; }

    [JsonPropertyName("restored_from_db")]
    public bool RestoredFromDb { get; set; }

    [JsonPropertyName("pending_resume")]
    public bool PendingResume { get; set; }

    /// <summary>
    /// PrefillText is omitted from the output when null, so readers must treat a missing key as no
    /// prefill.
    /// </summary>
    [JsonPropertyName("prefill_text")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PrefillText { get; set; }
}

public class HistoryReplayPayload
{
    /// <summary>
    /// Defaults to an empty list, so an unpopulated payload serializes "messages" as [] rather than
    /// null.
    /// </summary>
    [JsonPropertyName("messages")]
    public List<ReplayMessagePayload> Messages { get; set; } = new();
}
