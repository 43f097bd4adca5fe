/*
 * Defines two credit payloads, an active grant with remaining and budget amounts and a settled
 * transaction record, keeping every timestamp as a plain string rather than a parsed date.
 */
using System.Text.Json.Serialization;

namespace DalnoRel.Server.Models;

/// <summary>
/// S&rarr;P: a single active credit grant entry. Carried inside
/// <see cref="BalanceUpdatePayload.Grants"/>.
/// </summary>
public class CreditsGrantPayload
{
    [JsonPropertyName("grant_type")] public string GrantType { get; set; } = "";
    [JsonPropertyName("credit_remaining")] public long CreditRemaining { get; set; }
    [JsonPropertyName("credit_budget")] public long CreditBudget { get; set; }
    [JsonPropertyName("expires_at")] public string ExpiresAt { get; set; } = "";
}

/// <summary>
/// One settled-credit transaction record.
/// </summary>
public class CreditsTransactionPayload
{
    [JsonPropertyName("settled_at")] public string SettledAt { get; set; } = "";
    [JsonPropertyName("turns")] public int Turns { get; set; }
    [JsonPropertyName("credit_cost")] public long CreditCost { get; set; }
    /// <summary>
    /// Under WhenWritingNull, a null DisplayName is omitted from serialized JSON instead of being
    /// written as null.
    /// </summary>
    [JsonPropertyName("display_name")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DisplayName { get; set; }
}
