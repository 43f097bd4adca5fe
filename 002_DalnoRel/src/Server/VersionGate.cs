namespace DalnoRel.Server;

/// <summary>
/// RequiredVersion is non-null only when an update is required.
/// </summary>
public readonly record struct VersionOutcome(VersionCheckStatus Status, string? RequiredVersion)
{
    public bool NeedsUpdate => Status == VersionCheckStatus.UpdateRequired;
}

/// <summary>
/// Compares the running plugin version against the server-advertised required version and
/// records whether an update is required. Checked per call so every new server response
/// re-evaluates the requirement.
/// </summary>
internal sealed class VersionGate
{
    private readonly Func<string> _pluginVersion;
    /// <summary>
    /// Both fields change only together in SetState under _lock, so readers never see a mismatched
    /// pair.
    /// </summary>
    private bool _updateRequired;
    private string? _requiredPluginVersion;
    private readonly object _lock = new();

    /// <summary>Pass in a delegate returning the running plugin version.</summary>
    public VersionGate(Func<string> pluginVersion)
    {
        _pluginVersion = pluginVersion;
    }

    /// <summary>
    /// Parse <paramref name="requiredVersion"/> against the running plugin version and
    /// update the gate state. Returns a <see cref="VersionOutcome"/>; every one of the five
    /// outcomes (UpdateRequired / UpToDate / NoRequirement / two parse failures) sets the state.
    /// </summary>
    public VersionOutcome Check(string? requiredVersion)
    {
        // Server returned no requirement (null/empty) — clear any prior enforcement.
        if (string.IsNullOrEmpty(requiredVersion))
        {
            SetState(false, null);
            return new VersionOutcome(VersionCheckStatus.NoRequirement, null);
        }

        // The plugin version is read on every check, so a changed delegate result is picked up.
        if (!Version.TryParse(_pluginVersion(), out var current))
        {
            SetState(false, null);
            // Unparsable versions clear enforcement instead of blocking, so a bad value never
            // locks the user out.
            return new VersionOutcome(VersionCheckStatus.PluginVersionUnparsable, null);
        }
        if (!Version.TryParse(requiredVersion, out var required))
        {
            SetState(false, null);
            return new VersionOutcome(VersionCheckStatus.RequiredVersionUnparsable, null);
        }

        // System.Version compares by field: 1.2 is less than 1.2.0, since a missing component
        // counts as -1.
        if (current < required)
        {
            SetState(true, requiredVersion);
            return new VersionOutcome(VersionCheckStatus.UpdateRequired, requiredVersion);
        }

        SetState(false, null);
        return new VersionOutcome(VersionCheckStatus.UpToDate, null);
    }

    public bool IsUpdateRequired { get { lock (_lock) return _updateRequired; } }
    public string? RequiredVersion { get { lock (_lock) return _requiredPluginVersion; } }

    private void SetState(bool isRequired, string? requiredVersion)
    {
        lock (_lock)
        {
            _updateRequired = isRequired;
            // The stored version is dropped whenever no update is required.
            _requiredPluginVersion = isRequired ? requiredVersion : null;
        }
    }
}
