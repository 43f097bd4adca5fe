using System.Text.Json.Serialization;

namespace DalnoRel.Server.Models;

/// <summary>
/// S&rarr;P: <c>session_info</c>. Announces the active chat against
/// which the sidecar's session record lives.
/// </summary>
public class SessionInfoPayload
{
    /// <summary>
    /// Defaults to an empty string rather than null when the field is absent.
    /// </summary>
    [JsonPropertyName("chat_id")] public string ChatId { get; set; } = "";
    [JsonPropertyName("message_count")] public int MessageCount { get; set; }
    /// <summary>
    /// Missing on the wire reads as false.
    /// </summary>
    [JsonPropertyName("restored_from_db")] public bool RestoredFromDb { get; set; }
}
