using System.Text.Json.Serialization;

namespace DalnoRel.Server.Models;

/// <summary>
/// S&rarr;P: <c>run_interrupted</c>. Emitted when the sidecar abort signal fires.
/// </summary>
public class RunInterruptedPayload
{
    /// <summary>
    /// Empty when the sender supplies no reason.
    /// </summary>
    [JsonPropertyName("reason")] public string Reason { get; set; } = "";
}
