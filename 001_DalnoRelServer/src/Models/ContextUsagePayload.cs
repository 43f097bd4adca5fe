/*
 * Maps a per-category breakdown of context usage to snake_case JSON fields through
 * System.Text.Json attributes; every count is an int, so a field absent from the JSON keeps zero.
 */
using System.Text.Json.Serialization;

namespace DalnoRel.Server.Models;

/// <summary>
/// The breakdown carries no total; a caller wanting the whole must sum all ten counts.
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
