using System.Text.Json.Serialization;

namespace DalnoRel.Server.Models;

/// <summary>
/// C&rarr;P: <c>context_usage</c>. Drives the conversation chrome's
/// fill-ratio bar. Field names follow the wire schema verbatim &mdash;
/// snake_case.
/// </summary>
public class ContextUsagePayload
{
    /// <summary>
    /// The wire name in each attribute is the contract; renaming a property is safe, changing the
    /// attribute string breaks deserialization.
    /// </summary>
    [JsonPropertyName("total_tokens")] public int TotalTokens { get; set; }
    [JsonPropertyName("context_window_tokens")] public int ContextWindowTokens { get; set; }
    /// <summary>
    /// Sent as its own field rather than recomputed, so it arrives as the sender computed it; a
    /// zero window cannot cause a division here.
    /// </summary>
    [JsonPropertyName("fill_ratio")] public double FillRatio { get; set; }
    /// <summary>
    /// Initialised so a message without a breakdown still yields a non-null object with all counts
    /// zero.
    /// </summary>
    [JsonPropertyName("breakdown")] public ContextUsageBreakdownPayload Breakdown { get; set; } = new();
}

/// <summary>
/// Token counts per category of context content; missing fields read as zero.
/// </summary>
public class ContextUsageBreakdownPayload
{
    [JsonPropertyName("system_prompt")] public int SystemPrompt { get; set; }
    [JsonPropertyName("tool_registry")] public int ToolRegistry { get; set; }
    [JsonPropertyName("scene_context")] public int SceneContext { get; set; }
    [JsonPropertyName("user_messages")] public int UserMessages { get; set; }
    [JsonPropertyName("user_images")] public int UserImages { get; set; }
    [JsonPropertyName("assistant_text")] public int AssistantText { get; set; }
    [JsonPropertyName("thinking")] public int Thinking { get; set; }
    [JsonPropertyName("tool_calls")] public int ToolCalls { get; set; }
    [JsonPropertyName("tool_results")] public int ToolResults { get; set; }
    [JsonPropertyName("viewport_captures")] public int ViewportCaptures { get; set; }
}
