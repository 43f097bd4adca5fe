using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DalnoRel.Server.Models;

/// <summary>
/// S&rarr;P: <c>history_replay</c>. Carries the restored chat transcript
/// as a list of replay messages.
/// </summary>
public class HistoryReplayPayload
{
    /// <summary>
    /// Initialised so an absent list deserializes to empty, not null.
    /// </summary>
    [JsonPropertyName("messages")] public List<ReplayMessagePayload> Messages { get; set; } = new();
}
