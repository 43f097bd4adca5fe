using System.Text.Json.Serialization;

namespace DalnoRel.Server.Models;

/// <summary>
/// S&rarr;P: <c>voice_result</c>. Dictation transcript returned by the sidecar's
/// voice subsystem, with the detected language and billing figures.
/// </summary>
public class VoiceResultPayload
{
    /// <summary>
    /// Nullable, unlike other payload strings, so an absent transcript stays null rather than
    /// empty.
    /// </summary>
    [JsonPropertyName("text")] public string? Text { get; set; }
    [JsonPropertyName("detected_language")] public string? DetectedLanguage { get; set; }
    [JsonPropertyName("billed_seconds")] public int BilledSeconds { get; set; }
    /// <summary>
    /// An int here, while the transaction and grant amounts are long.
    /// </summary>
    [JsonPropertyName("credit_cost")] public int CreditCost { get; set; }
}
