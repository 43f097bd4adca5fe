using System.Globalization;

namespace DalnoRel.Server;

/// <summary>The org info rows shown on the Settings &gt; Org tab.</summary>
public sealed record OrgInfo(
    string DisplayName,
    string SeatCount,
    string Zone,
    bool VoiceEnabled
);

/// <summary>Org-card group for the Org tab, pre-joined with its status.</summary>
public sealed record OrgGroup(SectionStatus Status, OrgInfo? Info);

/// <summary>
/// One glance at the Settings &gt; Org tab. <see cref="Org"/> always
/// renders; <see cref="Settings"/>, if it fails to load, degrades to its own error
/// card without affecting <see cref="Org"/>.
/// </summary>
public sealed record SettingsTabView(SettingsGroup Settings, OrgGroup Org);

/// <summary>
/// Presenter for the Settings &gt; Org tab — shared settings plus the
/// org card, with voice-language and auto-approve editing.
/// </summary>
internal sealed class SettingsTabPresenter
{
    private readonly CorePlatformApi _api;

    public SettingsTabPresenter(CorePlatformApi api)
    {
        _api = api;
    }

    /// <summary>
    /// Loads the settings group and the org card side by side, each joined with its
    /// own ready/error status and mapped to display values. Read-only — no write
    /// side effect.
    /// </summary>
    public async Task<SettingsTabView> LoadAsync(CancellationToken ct = default)
    {
        Task<PlatformFetch<SettingsDto>> settingsTask = _api.GetSettingsAsync(ct);
        Task<PlatformFetch<OrgProfileDto>> orgTask = _api.GetOrgAsync(ct);
        // Both requests are already running before this wait, so they load side by side. The
        // awaits below only unwrap results that have already completed.
        await Task.WhenAll(settingsTask, orgTask).ConfigureAwait(false);

        SettingsGroup settings = BuildSettings(await settingsTask.ConfigureAwait(false));
        PlatformFetch<OrgProfileDto> org = await orgTask.ConfigureAwait(false);
        return new SettingsTabView(settings, BuildOrg(org));
    }

    /// <summary>
    /// Saves a new voice language through a settings patch. Returns the same typed
    /// success/failure shape every writer here reports.
    /// </summary>
    public async Task<SaveOutcome> SaveVoiceLanguageAsync(string language, CancellationToken ct = default)
    {
        PlatformFetch<SettingsDto> result =
            await _api.UpdateSettingsAsync(new SettingsPatch { VoiceLanguage = language }, ct).ConfigureAwait(false);
        return ToOutcome(result);
    }

    /// <summary>Same as <see cref="SaveVoiceLanguageAsync"/>, for the auto-approve toggle.</summary>
    public async Task<SaveOutcome> SaveAutoApproveAsync(bool autoApprove, CancellationToken ct = default)
    {
        PlatformFetch<SettingsDto> result =
            await _api.UpdateSettingsAsync(new SettingsPatch { AutoApproveTools = autoApprove }, ct).ConfigureAwait(false);
        return ToOutcome(result);
    }

    // ---------- Mapping ----------

    private static SettingsGroup BuildSettings(PlatformFetch<SettingsDto> settings)
    {
        // A missing value is shown as an error card even when the status is not Unavailable, so
        // the UI never maps a null body.
        if (settings.Status == PlatformFetchStatus.Unavailable || settings.Value is null)
        {
            return new SettingsGroup(SectionStatus.Error, null);
        }

        SettingsDto s = settings.Value;
        return new SettingsGroup(SectionStatus.Ready, new SettingsValues(s.VoiceLanguage, s.AutoApproveTools));
    }

    /// <summary>
    /// The org card maps independently of the settings group, so one failing leaves the other
    /// renderable.
    /// </summary>
    private static OrgGroup BuildOrg(PlatformFetch<OrgProfileDto> org)
    {
        if (org.Status == PlatformFetchStatus.Unavailable || org.Value is null)
        {
            return new OrgGroup(SectionStatus.Error, null);
        }

        OrgProfileDto o = org.Value;
        var info = new OrgInfo(
            o.DisplayName,
            o.SeatCount.ToString("N0", CultureInfo.InvariantCulture),
            o.Zone,
            o.Settings.VoiceEnabled
        );
        return new OrgGroup(SectionStatus.Ready, info);
    }

    /// <summary>
    /// Only Unavailable counts as a failure. Any other status reports Success, even when the
    /// response carries no settings value.
    /// </summary>
    private static SaveOutcome ToOutcome(PlatformFetch<SettingsDto> result) =>
        result.Status == PlatformFetchStatus.Unavailable ? SaveOutcome.Failed : SaveOutcome.Saved;
}
