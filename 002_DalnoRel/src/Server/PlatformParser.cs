using System.Text.Json;

namespace DalnoRel.Server;

/// <summary>Grant category as the platform reports it.</summary>
public enum GrantType
{
    SubscriptionMonthly,
    Topup,
    Trial,
    Bonus,
}

/// <summary>
/// Wire mapping and display strings for grant types. An unrecognised wire value maps
/// to no type at all rather than a guessed one.
/// </summary>
public static class GrantTypeInfo
{
    /// <summary>
    /// Matching is exact and case-sensitive; any other string, including casing variants, returns
    /// null.
    /// </summary>
    public static GrantType? FromWire(string wire) => wire switch
    {
        "subscription_monthly" => GrantType.SubscriptionMonthly,
        "topup" => GrantType.Topup,
        "trial" => GrantType.Trial,
        "bonus" => GrantType.Bonus,
        _ => null,
    };

    /// <summary>
    /// The Unknown arm is reached only for a value cast from an integer outside the enum.
    /// </summary>
    public static string Label(GrantType type) => type switch
    {
        GrantType.SubscriptionMonthly => "Subscription · monthly",
        GrantType.Topup => "Top-up",
        GrantType.Trial => "Trial",
        GrantType.Bonus => "Bonus",
        _ => "Unknown",
    };
}

/// <summary>Credit and message totals for the current usage/billing cycle.</summary>
public sealed record UsageTotals(double Credits, long Messages);

/// <summary>One settled draw (transaction) or grant: a credit amount and when it settled.</summary>
public sealed record ActivityRecord(double CreditCost, string? SettledAt);

/// <summary>
/// Parses Core API response bodies. Each parser returns null for a body that is not the
/// expected JSON shape, which the caller reports as a parse failure.
/// </summary>
public static class PlatformParse
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>{credits, messages}</summary>
    public static UsageTotals? ParseUsageTotals(string body) => Parse<UsageTotals>(body);

    /// <summary>[{credit_cost, settled_at}]</summary>
    public static IReadOnlyList<ActivityRecord>? ParseTransactions(string body) => Parse<List<ActivityRecord>>(body);

    /// <summary>
    /// [{type, credit_remaining, credit_budget, expires_at}]; a grant whose type is not recognised
    /// is left out rather than given a guessed type.
    /// </summary>
    public static IReadOnlyList<GrantRecord>? ParseGrants(string body)
    {
        var wire = Parse<List<GrantWire>>(body);
        if (wire is null) return null;
        var grants = new List<GrantRecord>(wire.Count);
        foreach (var g in wire)
        {
            if (GrantTypeInfo.FromWire(g.Type ?? "") is { } type)
                grants.Add(new GrantRecord(type, g.CreditRemaining, g.CreditBudget, g.ExpiresAt ?? ""));
        }
        return grants;
    }

    /// <summary>{voice_language, auto_approve_tools}</summary>
    public static SettingsDto? ParseSettings(string body) => Parse<SettingsDto>(body);

    /// <summary>{display_name, seat_count, zone, settings{voice_enabled}}</summary>
    public static OrgProfileDto? ParseOrgProfile(string body) => Parse<OrgProfileDto>(body);

    private static T? Parse<T>(string body) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(body, Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private sealed class GrantWire
    {
        public string? Type { get; set; }
        public double CreditRemaining { get; set; }
        public double CreditBudget { get; set; }
        public string? ExpiresAt { get; set; }
    }
}
