namespace DalnoRel.Server;

/// <summary>Core API (REST) base URL resolution.</summary>
internal static class CoreApiUrl
{
    /// <summary>
    /// A non-blank env override wins, then the stored setting, then the default; the chosen URL
    /// is returned trimmed.
    /// </summary>
    public static string ResolveDevBaseUrl(string? envOverride, string? stored, string defaultUrl)
    {
        if (!string.IsNullOrWhiteSpace(envOverride))
            return envOverride.Trim();
        if (!string.IsNullOrWhiteSpace(stored))
            return stored.Trim();
        return defaultUrl;
    }
}
