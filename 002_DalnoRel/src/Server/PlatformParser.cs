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
