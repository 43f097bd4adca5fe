using Rhino;

namespace DalnoRel.Server;

/// <summary>
/// Every setting here is read from and written to Rhino settings through PluginSettingsGate, so
/// each read reflects the current saved value.
/// </summary>
public static class Config
{
    private const string ServerUrlSettingKey = "server_url";
    /// <summary>
    /// The local URL and the LAN URL built in BuildLanUrl share port 10000, the same value as
    /// LanServerPort.
    /// </summary>
    public const string LocalServerUrl = "ws://127.0.0.1:10000/ws";
    public const string StagingServerUrl = "wss://stag-server.example/ws";
    public const string EcsStagingServerUrl = "wss://core-server.eu.staging.example/ws";
    public const string ProductionServerUrl = "wss://prod-server.example/ws";
    public const string EcsProductionEuServerUrl = "wss://core-server.eu.example/ws";
    public const string EcsProductionUsServerUrl = "wss://core-server.us.example/ws";
    public const int LanServerPort = 10000;
    /// <summary>Sentinel server URL selecting the local-network presenter. The
    /// octet is a separate setting so the whole network shares one URL and one cert.</summary>
    public const string LanSentinel = "lan://custom";
    // Bare URL — JWT passed via WebSocket subprotocol header (browser-compatible).
    public const string DefaultServerUrl = EcsStagingServerUrl;
    public const string Auth0Domain = "auth.staging.example";
    /// <summary>
    /// These Auth0 values are placeholders as shown.
    /// </summary>
    public const string Auth0ClientId = "YOUR_AUTH0_CLIENT_ID";
    public const string Auth0Audience = "YOUR_AUTH0_AUDIENCE";

    /// <summary>
    /// The sign-in service origin for the authorize, token and logout URLs: DALNOREL_AUTH_URL env
    /// var (developer override, e.g. a local sign-in service), else https:// + Auth0Domain.
    /// </summary>
    public static string AuthBaseUrl
    {
        get
        {
            string? env = System.Environment.GetEnvironmentVariable("DALNOREL_AUTH_URL");
            return env is { Length: > 0 } ? env.TrimEnd('/') : "https://" + Auth0Domain;
        }
    }

    /// <summary>The Core API (REST) base URL that pairs with the selected zone. Same pin flow as GetConnectionUrl.</summary>
    public static string GetCoreApiBaseUrl(string zone) => CoreApiBaseUrl;

    /// <summary>The production Core Server URL for a zone ("eu" or "us"). Production has no
    /// staging pin.</summary>
    public static string GetProductionServerUrl(string zone) =>
        zone == "us" ? EcsProductionUsServerUrl : EcsProductionEuServerUrl;

    /// <summary>Returns the Core Server URL to connect to. Kept as a method (not a property) so it
    /// can become zone-aware.</summary>
    public static string GetConnectionUrl(string zone) => ServerUrl;

    /// <summary>
    /// The Platform base URL used for browser-login and billing. Staging-only for now,
    /// because there is no locally-runnable Platform to point a developer at yet.
    ///
    /// NOTE: deliberately a constant, NOT an env-var override like ServerUrl.
    /// A process-wide override could silently point the browser-login flow at the wrong backend,
    /// or expose the one-time auth code to a spoofed URL. Do NOT reintroduce a process-wide
    /// env override here. When a real dev Platform exists, make it an explicit, loudly-logged
    /// dev-only setting instead.
    /// </summary>
    public static string PlatformBaseUrl => "https://platform.staging.example";

    /// <summary>
    /// The WebSocket URL the plugin connects to. Resolution order: DALNOREL_SERVER_URL env var
    /// (developer override), then the URL saved in Rhino settings (set via _-PluginServer or the
    /// Installation panel), then the bare default. The JWT is passed via WebSocket subprotocol header.
    /// </summary>
    public static string ServerUrl
    {
        get
        {
            string? env = System.Environment.GetEnvironmentVariable("DALNOREL_SERVER_URL");
            // An empty environment variable is ignored, but a whitespace-only value is returned as
            // is. The stored value below is checked with IsNullOrWhiteSpace instead.
            if (env is { Length: > 0 })
            {
                return env;
            }

            string? stored = StoredServerUrl;
            if (!string.IsNullOrWhiteSpace(stored))
            {
                // The sentinel is never used as a URL. It is replaced by a 192.168.0.x address
                // built from the separate octet setting.
                if (stored == LanSentinel)
                {
                    // If the octet is unset or invalid, BuildLanUrl throws, so reading ServerUrl
                    // throws while the LAN presenter is selected without a valid octet.
                    return BuildLanUrl(GetLanLastOctet());
                }
                return stored;
            }

            // Reached when nothing is set in either the environment or settings. The default is
            // the ECS staging URL.
            return DefaultServerUrl;
        }
    }

    /// <summary>
    /// Persists the selected server URL to Rhino settings, where it survives restarts and plugin
    /// updates.
    /// </summary>
    public static void SetServerUrl(string url)
    {
        // The URL is trimmed before saving, so a sentinel saved with surrounding spaces still
        // matches LanSentinel on read.
        PluginSettingsGate.Write(s => s.SetString(ServerUrlSettingKey, url.Trim()));
    }

    /// <summary>True when the saved selection is the local-network presenter.</summary>
    public static bool IsLanServerSelected => StoredServerUrl == LanSentinel;

    /// <summary>
    /// A missing key reads as null, which ServerUrl treats the same as blank.
    /// </summary>
    private static string? StoredServerUrl =>
        PluginSettingsGate.Read<string?>(
            s => s.TryGetString(ServerUrlSettingKey, out string stored) ? stored : null,
            null);

    private const string IncludeHiddenObjectsSettingKey = "include_hidden_objects";

    /// <summary>
    /// Whether <c>GetSceneReconciliationUnit</c> includes hidden objects. Defaults to EXCLUDING
    /// them (the privacy default — hidden objects are often private work); a saved boolean
    /// overrides, toggled via <c>_-DalnoRelHidden</c> or the Installation panel checkbox.
    /// Persisted to Rhino settings so the choice survives plugin updates.
    /// </summary>
    public static bool IncludeHiddenObjects =>
        PluginSettingsGate.Read(
            s => s.TryGetBool(IncludeHiddenObjectsSettingKey, out bool include) && include,
            false); // default EXCLUDES hidden objects (privacy)

    public static void SetIncludeHiddenObjects(bool include)
    {
        PluginSettingsGate.Write(s => s.SetBool(IncludeHiddenObjectsSettingKey, include));
    }

    /// <summary>
    /// Whether the "What's new in this release?" dialog has been displayed.
    /// </summary>
    private const string FirstRunPanelShownSettingKey = "first_run_panel_shown";

    public static bool FirstRunPanelShown =>
        PluginSettingsGate.Read(
            s => s.TryGetBool(FirstRunPanelShownSettingKey, out bool shown) && shown,
            false);

    public static void SetFirstRunPanelShown(bool shown)
    {
        PluginSettingsGate.Write(s => s.SetBool(FirstRunPanelShownSettingKey, shown));
    }

    // Toggled via _-DalnoRelCoreApiUrl or the Installation panel selector.
    private const string CoreApiUrlSettingKey = "core_api_url";

    /// <summary>
    /// The Core API (REST) base URL. Resolution order is DALNOREL_CORE_API_URL env var, then the
    /// URL saved in Rhino settings (set via _-DalnoRelCoreApiUrl or the Installation panel), then
    /// the default.
    /// </summary>
    public static string CoreApiBaseUrl
    {
        get
        {
            string? stored = PluginSettingsGate.Read<string?>(
                s => s.TryGetString(CoreApiUrlSettingKey, out string value) ? value : null,
                null);
            // A blank stored value becomes null so that it falls through to the next source in
            // ResolveDevBaseUrl.
            if (string.IsNullOrWhiteSpace(stored))
            {
                stored = null;
            }
            return CoreApiUrl.ResolveDevBaseUrl(
                System.Environment.GetEnvironmentVariable("DALNOREL_CORE_API_URL"),
                stored,
                "https://api.eu.staging.example");
        }
    }

    public static void SetCoreApiBaseUrl(string url) =>
        PluginSettingsGate.Write(s => s.SetString(CoreApiUrlSettingKey, url.Trim()));

    /// <summary>The last octet of the user's LAN address (e.g. "29" for 192.168.0.29); empty when unset.</summary>
    private const string LanOctetSettingKey = "lan_last_octet";

    public static string GetLanLastOctet()
    {
        string? v = PluginSettingsGate.Read<string?>(
            s => s.TryGetString(LanOctetSettingKey, out string value) ? value : null,
            null);
        // Whitespace is trimmed on read as well as on write. A missing value comes back as "" and
        // is not parsed here.
        return string.IsNullOrWhiteSpace(v) ? "" : v.Trim();
    }

    public static void SetLanLastOctet(string octet) =>
        PluginSettingsGate.Write(s => s.SetString(LanOctetSettingKey, octet.Trim()));

    /// <summary>Builds the local-network URL from the 192.168.0.x address with the user's
    /// last octet.</summary>
    public static string BuildLanUrl(string lastOctet)
    {
        if (!int.TryParse(lastOctet, out int octet) || octet < 0 || octet > 255)
        {
            throw new System.ArgumentException($"LAN last octet must be an integer 0-255, got '{lastOctet}'", nameof(lastOctet));
        }

        return $"ws://192.168.0.{octet}:{LanServerPort}/ws";
    }

    /// <summary>
    /// Options and labels are parallel arrays matched by index, so they must be reordered together.
    /// </summary>
    public static readonly string[] ServerUrlOptions =
    [
        EcsStagingServerUrl,
        EcsProductionEuServerUrl,
        LocalServerUrl,
        LanSentinel
    ];

    public static readonly string[] ServerUrlLabels =
    [
        "Staging (ECS)",
        "Production EU (ECS)",
        "Local",
        "Local Network"
    ];

    /// <summary>
    /// These are parallel arrays with CoreApiUrlLabels, matched by index.
    /// </summary>
    public static readonly string[] CoreApiUrlOptions =
    [
        "http://127.0.0.1:10001",
        "https://api.eu.staging.example"
    ];

    public static readonly string[] CoreApiUrlLabels =
    [
        "Local",
        "Staging (ECS)"
    ];
}
