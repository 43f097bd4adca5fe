using System.Text.Json.Serialization;

namespace DalnoRel.Server.Models;

/// <summary>
/// C&rarr;P: <c>turn_ended</c>. Tells the plugin the sidecar's loop has
/// finished dispatching for the current user turn.
/// </summary>
public class TurnEndedPayload
{
    /// <summary>
    /// Missing on the wire reads as zero, so turn zero cannot be told apart from an absent index.
    /// </summary>
    [JsonPropertyName("turn_index")] public int TurnIndex { get; set; }

    /// <summary>
    /// True when this turn produced any tool call.
    /// </summary>
    [JsonPropertyName("had_tool_calls")] public bool HadToolCalls { get; set; }
}
