namespace DalnoRel.Server;

/// <summary>Platform origin resolution shared by the plugin UI and local auth probes.</summary>
internal static class PlatformUrl
{
    public const string ProductionBaseUrl = "https://platform.cadvendor.example";
    public const string StagingBaseUrl = "https://platform.staging.cadvendor.example";
    public const string LocalBaseUrl = "http://localhost:3000";

    /// <summary>
    /// Dev convenience when no production platform is configured: explicit env
    /// override wins; when Core points at loopback, align the account-page link
    /// with that local platform; otherwise default to staging (never production).
    /// </summary>
    public static string ResolveDevBaseUrl(string envOverride, string coreApiBaseUrl)
    {
        // A non-blank override wins and is returned trimmed.
        if (!string.IsNullOrWhiteSpace(envOverride))
            return envOverride.Trim();

        // Only this exact loopback Core address, compared case-insensitively and ignoring a
        // trailing slash, selects the local platform; anything else goes to staging.
        return IsSameBaseUrl(coreApiBaseUrl, "http://127.0.0.1:10001")
            ? LocalBaseUrl
            : StagingBaseUrl;
    }

    /// <summary>
    /// The authorize URL is escaped in full, so its own query survives as one parameter value.
    /// </summary>
    public static string ConnectRhinoUrl(string platformBaseUrl, string authorizeUrl)
        => platformBaseUrl.TrimEnd('/') + "/connect-rhino?authorize=" + Uri.EscapeDataString(authorizeUrl);

    private static bool IsSameBaseUrl(string a, string b)
        => string.Equals(a.Trim().TrimEnd('/'), b.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
}
