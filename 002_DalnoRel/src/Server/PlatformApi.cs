using System.Net.Http;

namespace DalnoRel.Server;

/// <summary>
/// Outcome of one account-data fetch. Distinct from <see cref="CoreApiOutcomeKind"/>
/// so the UI can say "unavailable" without borrowing Core-transport wording, and can
/// tell a missing browser session apart from everything else.
/// </summary>
public enum PlatformFetchStatus
{
    Ok,
    Success = Ok,
    /// <summary>403 — signed in, but the platform requires a verified email.</summary>
    EmailUnverified,
    Forbidden = EmailUnverified,
    /// <summary>No session, or the session cookie was rejected.</summary>
    Unauthorized,
    /// <summary>Network failure, timeout, or any other non-success response.</summary>
    Unavailable,
}

/// <summary>
/// Result of one fetch: the status plus the parsed payload, which is present only
/// when the status is <see cref="PlatformFetchStatus.Ok"/>.
/// </summary>
public sealed record PlatformFetch<T>(PlatformFetchStatus Status, T? Value) where T : class;

/// <summary>
/// Interactive account and org reads the panel renders.
///
/// Every call goes through the shared session-cookie client; the plugin only
/// mirrors what the platform answers.
/// </summary>
internal sealed class CorePlatformApi
{
    private readonly CoreApiClient _client;
    private readonly Action<PluginLogEvent>? _logWarn;

    public CorePlatformApi(CoreApiClient client, Action<PluginLogEvent>? logWarn = null)
    {
        _client = client;
        _logWarn = logWarn;
    }

    public async Task<PlatformFetch<UsageTotals>> GetMyUsageAsync(CancellationToken ct = default)
    {
        var response = await _client.GetAsync("/users/me/usage", ct).ConfigureAwait(false);
        return Map(response, PlatformParse.ParseUsageTotals, "/users/me/usage");
    }

    public async Task<PlatformFetch<IReadOnlyList<ActivityRecord>>> GetMyTransactionsAsync(CancellationToken ct = default)
    {
        var response = await _client.GetAsync("/users/me/transactions", ct).ConfigureAwait(false);
        return Map(response, PlatformParse.ParseTransactions, "/users/me/transactions");
    }

    public async Task<PlatformFetch<IReadOnlyList<GrantRecord>>> GetOrgGrantsAsync(CancellationToken ct = default)
    {
        var response = await _client.GetAsync("/org/credit-grants", ct).ConfigureAwait(false);
        return Map(response, PlatformParse.ParseGrants, "/org/credit-grants");
    }

    public async Task<PlatformFetch<SettingsDto>> GetSettingsAsync(CancellationToken ct = default)
    {
        var response = await _client.GetAsync("/users/me/settings", ct).ConfigureAwait(false);
        return Map(response, PlatformParse.ParseSettings, "/users/me/settings");
    }

    /// <summary>Partial merge update; the response is parsed as the full settings shape.</summary>
    public async Task<PlatformFetch<SettingsDto>> UpdateSettingsAsync(SettingsPatch patch, CancellationToken ct = default)
    {
        var body = SettingsPatchBody.Serialize(patch);
        // The content is built by a factory, so the client can create a fresh body on each send.
        var response = await _client.SendAsync(HttpMethod.Patch, "/users/me/settings",
            () => new StringContent(body, System.Text.Encoding.UTF8, "application/json"), ct).ConfigureAwait(false);
        return Map(response, PlatformParse.ParseSettings, "/users/me/settings");
    }

    public async Task<PlatformFetch<OrgProfileDto>> GetOrgAsync(CancellationToken ct = default)
    {
        var response = await _client.GetAsync("/org", ct).ConfigureAwait(false);
        return Map(response, PlatformParse.ParseOrgProfile, "/org");
    }

    /// <summary>
    /// Only Success with a body that parses yields Ok; every other outcome carries a null value.
    /// </summary>
    private PlatformFetch<T> Map<T>(CoreApiResponse response, Func<string, T?> parse, string path)
        where T : class
    {
        switch (response.Kind)
        {
            case CoreApiOutcomeKind.Success:
                // A null body, or a parser returning null, counts as a parse failure and is
                // reported as Unavailable, not Ok.
                var value = response.Body is null ? null : parse(response.Body);
                if (value is not null) return new PlatformFetch<T>(PlatformFetchStatus.Ok, value);
                Warn("PLATFORM_API_PARSE_FAILED", path);
                return Fail<T>(PlatformFetchStatus.Unavailable);
            // A missing session and a rejected one both map to Unauthorized, so the UI treats them
            // the same.
            case CoreApiOutcomeKind.NoSession:
            case CoreApiOutcomeKind.Unauthorized:
                return Fail<T>(PlatformFetchStatus.Unauthorized);
            case CoreApiOutcomeKind.HttpError:
                // A 403 is the verified-email gate; any other status is a plain failure.
                if (response.StatusCode == 403)
                    return Fail<T>(PlatformFetchStatus.EmailUnverified);
                return Fail<T>(PlatformFetchStatus.Unavailable);
            // Unknown or new outcome kinds are treated as Unavailable.
            default:
                return Fail<T>(PlatformFetchStatus.Unavailable);
        }
    }

    private static PlatformFetch<T> Fail<T>(PlatformFetchStatus status) where T : class
        => new(status, null);

    private void Warn(string eventCode, string path)
    {
        // Logs only the request path, never the response body.
        _logWarn?.Invoke(new PluginLogEvent(eventCode, new Dictionary<string, object?>
        {
            ["path_type"] = path,
        }));
    }
}
