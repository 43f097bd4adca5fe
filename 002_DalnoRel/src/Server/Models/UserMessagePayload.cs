using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DalnoRel.Server.Models;

// Plug-in → server: chat/user_message and chat/answer_question, with the references the user
// attached. Null fields are left out by the connection's serializer options.

public class UserMessagePayload
{
    [JsonPropertyName("request_id")]
    public string RequestId { get; set; } = "";

    [JsonPropertyName("content")]
    public string Content { get; set; } = "";

    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "agent";

    /// <summary>
    /// Base64 images; null when none are attached, so the field stays absent.
    /// </summary>
    [JsonPropertyName("images")]
    public List<string>? Images { get; set; }

    [JsonPropertyName("references")]
    public List<UserReference>? References { get; set; }

    [JsonPropertyName("document_context")]
    public DocumentContext? DocumentContext { get; set; }

    /// <summary>
    /// Active viewport and CPlanes as built by CPlaneHelper.CaptureViewportState.
    /// </summary>
    [JsonPropertyName("viewport_state")]
    public Dictionary<string, object?>? ViewportState { get; set; }
}

public class AnswerQuestionPayload
{
    [JsonPropertyName("request_id")]
    public string RequestId { get; set; } = "";

    [JsonPropertyName("tool_call_id")]
    public string ToolCallId { get; set; } = "";

    [JsonPropertyName("answers")]
    public List<AnswerQuestionItem> Answers { get; set; } = new();

    [JsonPropertyName("document_context")]
    public DocumentContext? DocumentContext { get; set; }
}

public class AnswerQuestionItem
{
    [JsonPropertyName("question_index")]
    public int QuestionIndex { get; set; }

    [JsonPropertyName("selected_labels")]
    public List<string>? SelectedLabels { get; set; }

    [JsonPropertyName("custom_text")]
    public string? CustomText { get; set; }

    [JsonPropertyName("references")]
    public List<UserReference>? References { get; set; }

    [JsonPropertyName("skipped")]
    public bool Skipped { get; set; }
}

/// <summary>
/// A reference chip from the compose box: objects, layer, image or viewport_capture.
/// </summary>
public class UserReference
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("layer_id")]
    public string? LayerId { get; set; }

    [JsonPropertyName("layer_path")]
    public string? LayerPath { get; set; }

    [JsonPropertyName("block_definition")]
    public string? BlockDefinition { get; set; }

    [JsonPropertyName("objects")]
    public List<UserReferenceObject>? Objects { get; set; }
}

public class UserReferenceObject
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("layer_id")]
    public string? LayerId { get; set; }

    [JsonPropertyName("layer_path")]
    public string? LayerPath { get; set; }

    [JsonPropertyName("is_block_instance")]
    public bool IsBlockInstance { get; set; }

    [JsonPropertyName("block_definition_name")]
    public string? BlockDefinitionName { get; set; }
}
