using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace DalnoRel.Server;

/// <summary>
/// Outcome of one Core API call. Body is set only for <see cref="CoreApiOutcomeKind.Success"/>;
/// StatusCode is 0 when no HTTP response was received.
/// </summary>
public sealed record CoreApiResponse(CoreApiOutcomeKind Kind, int StatusCode = 0, string? Body = null);

/// <summary>
/// Authenticated REST calls to the Core API: every request carries the session's access token as
/// a bearer header, against the base URL resolved per call.
/// </summary>
internal sealed class CoreApiClient
{
    private readonly IAuthTokenProvider _tokens;
    private readonly HttpClient _http;
    private readonly Func<string, string> _baseUrl;
    private readonly Action<PluginLogEvent>? _logWarn;

    public CoreApiClient(
        IAuthTokenProvider tokens,
        HttpClient http,
        Func<string, string> baseUrl,
        Action<PluginLogEvent>? logWarn = null)
    {
        _tokens = tokens;
        _http = http;
        _baseUrl = baseUrl;
        _logWarn = logWarn;
    }

    public Task<CoreApiResponse> GetAsync(string path, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Get, path, null, ct);

    /// <summary>
    /// No session or no token: NoSession without a request. 401: Unauthorized. Any other non-2xx:
    /// HttpError. Network failure or timeout: NetworkError. Cancelling <paramref name="ct"/> throws.
    /// </summary>
    public async Task<CoreApiResponse> SendAsync(
        HttpMethod method, string path, Func<HttpContent>? content, CancellationToken ct = default)
    {
        if (!_tokens.HasSession)
            return new CoreApiResponse(CoreApiOutcomeKind.NoSession);
        var token = await _tokens.GetAccessTokenAsync().ConfigureAwait(false);
        if (string.IsNullOrEmpty(token))
            return new CoreApiResponse(CoreApiOutcomeKind.NoSession);

        using var request = new HttpRequestMessage(method, _baseUrl(_tokens.Zone).TrimEnd('/') + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (content is not null)
            request.Content = content();

        try
        {
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return new CoreApiResponse(CoreApiOutcomeKind.Unauthorized, status);
            if (!response.IsSuccessStatusCode)
            {
                Warn("CORE_API_HTTP_ERROR", path, "http_status", status);
                return new CoreApiResponse(CoreApiOutcomeKind.HttpError, status);
            }
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return new CoreApiResponse(CoreApiOutcomeKind.Success, status, body);
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            // A TaskCanceledException without caller cancellation is the HttpClient timeout.
            Warn("CORE_API_NETWORK_ERROR", path, "error_type", ex.GetType().Name);
            return new CoreApiResponse(CoreApiOutcomeKind.NetworkError);
        }
    }

    private void Warn(string eventCode, string path, string key, object value)
    {
        // Only the path and a status or exception type are logged, never a body or token.
        _logWarn?.Invoke(new PluginLogEvent(eventCode, new Dictionary<string, object?>
        {
            ["path_type"] = path,
            [key] = value,
        }));
    }
}
