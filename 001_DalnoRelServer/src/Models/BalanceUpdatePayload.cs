using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DalnoRel.Server.Models;

/// <summary>
/// S&rarr;P: <c>balance_update</c>. Current credit balance with active
/// grants and recent transactions.
/// </summary>
public class BalanceUpdatePayload
{
    [JsonPropertyName("credit_balance")] public long CreditBalance { get; set; }
    /// <summary>
    /// Both lists start empty so callers can iterate without null checks when fields are absent.
    /// </summary>
    [JsonPropertyName("grants")] public List<CreditsGrantPayload> Grants { get; set; } = new();
    [JsonPropertyName("recent_transactions")] public List<CreditsTransactionPayload> RecentTransactions { get; set; } = new();
    /// <summary>
    /// Timestamp of the balance snapshot, kept as a string.
    /// </summary>
    [JsonPropertyName("as_of")] public string AsOf { get; set; } = "";
}
