using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalnoRel.Server;

/// <summary>One org credit grant; Type is known, unrecognised wire types are not listed.</summary>
public sealed record GrantRecord(GrantType Type, double CreditRemaining, double CreditBudget, string ExpiresAt);

/// <summary>GET/PATCH /users/me/settings. VoiceLanguage is null while unset.</summary>
public sealed class SettingsDto
{
    [JsonPropertyName("voice_language")]
    public string? VoiceLanguage { get; set; }

    [JsonPropertyName("auto_approve_tools")]
    public bool AutoApproveTools { get; set; }
}

/// <summary>A partial settings update: only the fields that are set are sent.</summary>
public sealed class SettingsPatch
{
    [JsonPropertyName("voice_language")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? VoiceLanguage { get; set; }

    [JsonPropertyName("auto_approve_tools")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? AutoApproveTools { get; set; }
}

public static class SettingsPatchBody
{
    /// <summary>The JSON body of the PATCH, e.g. {"voice_language":"fr"}.</summary>
    public static string Serialize(SettingsPatch patch) => JsonSerializer.Serialize(patch);
}

/// <summary>GET /org.</summary>
public sealed class OrgProfileDto
{
    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = "";

    [JsonPropertyName("seat_count")]
    public int SeatCount { get; set; }

    [JsonPropertyName("zone")]
    public string Zone { get; set; } = "";

    /// <summary>
    /// Starts as defaults, so an org without "settings" reads voice as disabled.
    /// </summary>
    [JsonPropertyName("settings")]
    public OrgSettingsDto Settings { get; set; } = new();
}

public sealed class OrgSettingsDto
{
    [JsonPropertyName("voice_enabled")]
    public bool VoiceEnabled { get; set; }
}

/// <summary>The settings values the Settings tab shows.</summary>
public sealed record SettingsValues(string? VoiceLanguage, bool AutoApproveTools);

/// <summary>Settings group for the Settings tab, pre-joined with its status.</summary>
public sealed record SettingsGroup(SectionStatus Status, SettingsValues? Values);

/// <summary>The voice languages the Settings tab offers, as culture codes, in list order.</summary>
public static class VoiceLanguageCodes
{
    public static readonly IReadOnlyList<string> All =
    [
        "en", "de", "fr", "es", "it", "pt", "nl", "pl", "cs", "sv", "da", "fi", "nb",
        "tr", "ru", "uk", "ja", "ko", "zh",
    ];
}
