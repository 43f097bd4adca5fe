using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace DalnoRel.Server;

/// <summary>
/// Manages PKCE authentication with Auth0.
/// On Login():
///  1. Starts a local listener on the first free loopback port in the range
///  2. Opens the system browser at the authorize URL
///  3. Waits for the redirect callback with the auth code
///  4. Exchanges code for tokens
///  5. Stores the access token in memory; refresh_token in the platform credential store
/// </summary>
internal sealed class AuthManager : IDisposable
{
    // ---------------------------------------------------------------------------
    // Config
    // ---------------------------------------------------------------------------

    private const string RefreshTokenKey       = "refresh_token";
    /// <summary>
    /// Twenty consecutive loopback ports, 51000 through 51019 inclusive, are tried in order; the
    /// redirect URI must match whichever one binds.
    /// </summary>
    private const int    PkcePortStart         = 51000;
    private const int    PkcePortEnd           = 51019;
    /// <summary>
    /// A cached token is treated as stale two minutes before its stated expiry, so a token with
    /// expires_in of 3600 is refreshed after about 58 minutes.
    /// </summary>
    private static readonly TimeSpan TokenExpiryBuffer = TimeSpan.FromMinutes(2);

    // ---------------------------------------------------------------------------
    // State
    // ---------------------------------------------------------------------------

    private readonly HttpClient              _httpClient   = new();
    /// <summary>
    /// One gate serializes token refreshes and startup restore, so a single refresh token is never
    /// exchanged twice at once.
    /// </summary>
    private readonly TokenRefreshGate        _refreshGate  = new();
    private readonly ICredentialStore        _credentialStore;
    private readonly LoopbackLogin           _loopbackLogin;
    private          string?                 _accessToken;
    /// <summary>
    /// MinValue makes any cached token read as expired until a response with a lifetime is
    /// committed.
    /// </summary>
    private          DateTimeOffset          _accessTokenExpiry = DateTimeOffset.MinValue;

    /// <summary>Set when InitializeAsync found a stored refresh token to restore.</summary>
    private bool _restoreFoundStoredToken;

    /// <summary>Bumped by Logout so a refresh started earlier does not commit its tokens.</summary>
    private int _sessionGeneration;
    private readonly object _sessionLock = new();

    public AuthState   State   { get; private set; } = AuthState.NotAuthenticated;
    public UserProfile? Profile { get; private set; }

    // ---------------------------------------------------------------------------
    // Events
    // ---------------------------------------------------------------------------

    public event Action<AuthState>? AuthStateChanged;

    public AuthManager()
    {
        // macOS uses its own store; every other platform falls through to the Windows store.
        ICredentialStore store = OperatingSystem.IsMacOS()
            ? new MacCredentialStore(Log.Debug, Log.Warn, Log.Error)
            : new WindowsCredentialStore(settings: new RhinoCredentialSettings(), settingsLock: PluginSettingsGate.Lock, Log.Debug, Log.Warn, Log.Error);
        _credentialStore = store;
        _loopbackLogin = new LoopbackLogin(new LoopbackLoginHooks
        {
            StartListener     = StartLocalListener,
            BuildAuthorizeUrl = BuildAuthorizeUrl,
            PlatformBaseUrl   = () => Config.PlatformBaseUrl,
            OpenBrowser       = OpenBrowser,
            ExchangeCodeAsync = ExchangeCodeForTokens,
            CommitTokens      = CommitTokens,
            BrowserSetupStarted = OnBrowserSetupStarted,
            LogDebug          = Log.Debug,
            LogInfo           = Log.Info,
            LogWarn           = Log.Warn,
        }, LoginTimeouts.Default);
    }

    public void Dispose()
    {
        // The login is disposed before the HTTP client because its code exchange posts through
        // that client.
        _loopbackLogin.Dispose();
        _httpClient.Dispose();
        _refreshGate.Dispose();
    }

    // ---------------------------------------------------------------------------
    // Token access (used by Hub connection)
    // ---------------------------------------------------------------------------
    public void InvalidateAccessToken()
    {
        // Only the in-memory token is dropped; the stored refresh token survives, so the next call
        // refreshes instead of signing out.
        _accessToken       = null;
        _accessTokenExpiry = DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Returns a valid access token, refreshing from storage if needed.
    /// Returns null if not authenticated or refresh fails.
    /// </summary>
    public Task<string?> GetAccessToken() => _refreshGate.GetOrRefreshAsync(
        ReadFreshCachedToken,
        RefreshUsingStoredToken);

    /// <summary>The in-memory token when present and not within the refresh buffer; otherwise null.</summary>
    private string? ReadFreshCachedToken() =>
        _accessToken is not null && DateTimeOffset.UtcNow < _accessTokenExpiry - TokenExpiryBuffer
            ? _accessToken
            : null;

    /// <summary>
    /// Reads the stored refresh token and exchanges it for fresh tokens, commit-on-success.
    /// Classifies the outcome and applies the session-lifecycle policy.
    /// </summary>
    private async Task<string?> RefreshUsingStoredToken()
    {
        var stored = _credentialStore.Load(RefreshTokenKey);
        // An unreadable credential store leaves the state unchanged, because the token may still
        // be there once the store is reachable.
        if (stored.Outcome == CredentialLoadOutcome.Unavailable)
        {
            return null;
        }
        // Found with a null value counts as no token.
        if (stored is not { Outcome: CredentialLoadOutcome.Found, Value: { } refreshToken })
        {
            // Losing the stored token only demotes a live session; other states are left as they
            // are.
            if (State == AuthState.Authenticated)
            {
                SetState(AuthState.SessionExpired);
            }
            return null;
        }

        var outcome = await RefreshAccessToken(refreshToken!, CancellationToken.None).ConfigureAwait(false);
        switch (outcome)
        {
            case TokenRefreshOutcome.Success:
                // CommitTokens has already set the cached token by the time Success comes back.
                return _accessToken;
            case TokenRefreshOutcome.InvalidGrant:
            case TokenRefreshOutcome.MissingOrg:
                // Session cleanly revoked; the client must reauthenticate.
                SetState(AuthState.NotAuthenticated);
                return null;
            case TokenRefreshOutcome.TransientFailure:
            default:
                // Retryable; never destroy the session on a transient failure.
                return null;
        }
    }

    // ---------------------------------------------------------------------------
    // Login
    // ---------------------------------------------------------------------------

    /// <summary>
    /// Drives plugin-startup restore only: a stored-token refresh, never interactive.
    /// The result is applied only while the state is still Restoring.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Restore starts only from NotAuthenticated, so a second call during restore or after
        // login does nothing.
        if (!AuthRestorePolicy.CanStartRestore(State))
        {
            return;
        }

        // This is reset before each run so a fault is classified from this attempt alone.
        _restoreFoundStoredToken = false;
        SetState(AuthState.Restoring);

        AuthState settled;
        try
        {
            // Run the restore under the shared gate so a login or other refresher in flight makes this wait.
            settled = await _refreshGate.RunExclusiveAsync(RestoreStoredSessionAsync).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The fault is settled first and then rethrown, so the state never stays stuck in
            // Restoring.
            SettleRestore(AuthRestorePolicy.StateAfterFault(_restoreFoundStoredToken));
            throw;
        }

        SettleRestore(settled);
    }

    /// <summary>Reads the stored token and classifies the restore outcome, refreshing only when one was found.</summary>
    private async Task<AuthState> RestoreStoredSessionAsync()
    {
        // A login that committed tokens while this waited on the gate is kept as it is, not
        // refreshed again.
        if (ReadFreshCachedToken() is not null)
        {
            return AuthState.Authenticated;
        }

        var stored = _credentialStore.Load(RefreshTokenKey);
        var afterLoad = AuthRestorePolicy.StateAfterLoad(stored);
        // Anything other than a non-empty Found token settles here without any network call.
        if (afterLoad != AuthState.Restoring || stored is not { Value: { } refreshToken })
        {
            return afterLoad;
        }

        _restoreFoundStoredToken = true;
        var outcome = await RefreshAccessToken(refreshToken, CancellationToken.None).ConfigureAwait(false);
        return AuthRestorePolicy.StateAfterRefresh(outcome);
    }

    private void SettleRestore(AuthState state)
    {
        // A login, cancel or logout during restore changes the state away from Restoring, and
        // their result then wins over the restore.
        if (!AuthRestorePolicy.ShouldApplyRestoreResult(State))
        {
            return;
        }
        SetState(state);
    }

    /// <summary>
    /// Runs interactive login: binds the PKCE listener, opens the browser, and settles to
    /// Authenticated, back to NotAuthenticated for a clean no-session outcome, or unchanged
    /// when superseded (cancelled) by Logout or a later login.
    /// </summary>
    public async Task StartLogin()
    {
        // A login already running or a restore holding the gate rejects the new attempt without
        // telling the caller.
        if (!AuthRestorePolicy.CanStartLogin(State))
        {
            return;
        }

        SetState(AuthState.Authenticating);
        var result = await _loopbackLogin.RunAsync().ConfigureAwait(false);
        // Superseded means Logout or a newer attempt has already set the state, and overwriting it
        // would undo theirs.
        if (result == LoginAttemptResult.Superseded)
        {
            // A concurrent attempt or Logout owns the state — leave it untouched.
            return;
        }
        SetState(result == LoginAttemptResult.Succeeded
            ? AuthState.Authenticated
            : AuthState.NotAuthenticated);
    }

    public void CancelLogin()
    {
        if (!AuthRestorePolicy.CanCancelLogin(State))
        {
            return;
        }
        // Cancelling also runs when no login is active, which matters when the state was changed
        // elsewhere.
        _loopbackLogin.Cancel();

        // The state is reset only if login still owns it; an Authenticated or SessionExpired state
        // is kept.
        if (AuthRestorePolicy.IsLoginInProgress(State))
        {
            SetState(AuthState.NotAuthenticated);
        }
    }

    private void OnBrowserSetupStarted(int port)
    {
        SetState(AuthState.AwaitingBrowserSetup);
        Log.Info(new PluginLogEvent("AUTH_BROWSER_SETUP_STARTED", new()
        {
            ["port"] = port,
        }));
    }

    public void Logout()
    {
        // A login still in flight is superseded, so it cannot sign in after the log out.
        _loopbackLogin.Cancel();
        // The local session is cleared before the state event fires, so listeners never see
        // NotAuthenticated with token material still present.
        lock (_sessionLock)
        {
            _sessionGeneration++;
            ClearSession();
        }
        SetState(AuthState.NotAuthenticated);

        // Revoke session at IdP (fire and forget)
        _ = Task.Run(async () =>
        {
            try
            {
                // Only the client id is sent, so the IdP ends its browser session without a return
                // URL.
                var logoutUrl = $"{Config.AuthBaseUrl}/v2/logout?client_id={Config.Auth0ClientId}";
                await _httpClient.GetAsync(logoutUrl, CancellationToken.None).ConfigureAwait(false);
            }
            catch { /* ignore */ }
        });
    }

    // ---------------------------------------------------------------------------
    // Token refresh
    // ---------------------------------------------------------------------------

    /// <summary>
    /// Exchanges a stored refresh token for fresh tokens, then classifies the outcome:
    /// Success only when the refresh is accepted and the new token carries an org claim;
    /// InvalidGrant for a clean IdP refresh rejection; TransientFailure for network/5xx.
    /// </summary>
    private async Task<TokenRefreshOutcome> RefreshAccessToken(string refreshToken, CancellationToken ct)
    {
        var generation = Volatile.Read(ref _sessionGeneration);
        try
        {
            var tokenUrl = $"{Config.AuthBaseUrl}/oauth/token";
            var formFields = new Dictionary<string, string>
            {
                ["grant_type"]    = "refresh_token",
                ["client_id"]     = Config.Auth0ClientId,
                ["refresh_token"] = refreshToken,
            };

            using var content  = new FormUrlEncodedContent(formFields);
            // Callers pass CancellationToken.None, so only the HttpClient timeout bounds this
            // request.
            using var response = await _httpClient.PostAsync(tokenUrl, content, ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // A non-2xx response is turned into an outcome from its body, so a 400 that is not
                // invalid_grant still counts as transient.
                return ClassifyRefreshFailure(body, (int)response.StatusCode);
            }

            var json  = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var parsed = ParseTokenResponse(json);
            lock (_sessionLock)
            {
                // A logout during the request wins; its tokens are not committed.
                if (_sessionGeneration != generation)
                {
                    return TokenRefreshOutcome.TransientFailure;
                }
                return ApplyRefreshedToken(parsed);
            }
        }
        catch (Exception ex)
        {
            Log.Warn(new PluginLogEvent("AUTH_TOKEN_REFRESH_EXCEPTION", new()
            {
                ["error_type"] = ex.GetType().Name,
            }));
            // Every exception, including a timeout, is transient and leaves the stored refresh
            // token in place.
            return TokenRefreshOutcome.TransientFailure;
        }
    }

    /// <summary>
    /// Commits tokens only when they carry an organization claim. A success response lacking
    /// one is a dead session and clears rather than persisting org-less tokens.
    /// </summary>
    private TokenRefreshOutcome ApplyRefreshedToken(TokenResponse? token)
    {
        // A response that fails to parse is transient; one that parses but has no org counts as a
        // dead session.
        var outcome = AuthRefreshClassifier.ClassifyRefreshedToken(token is not null, token?.HasOrgId ?? false);
        if (outcome == TokenRefreshOutcome.Success)
        {
            // The null-forgiving operator is sound because Success requires parsed to be true,
            // which means token is non-null.
            CommitTokens(token!);
        }
        else if (outcome == TokenRefreshOutcome.MissingOrg)
        {
            ClearSession();
            Log.Warn(new PluginLogEvent("AUTH_REFRESH_MISSING_ORG", null));
        }
        return outcome;
    }

    /// <summary>
    /// Classifies a failed refresh: only a clean IdP rejection destroys the session
    /// (invalid_grant, expired/revoked refresh token). Everything else — network, timeout,
    /// HTTP 5xx, rate limit, malformed body — is transient and keeps the session.
    /// </summary>
    private TokenRefreshOutcome ClassifyRefreshFailure(string body, int httpStatus)
    {
        if (AuthRefreshClassifier.IsInvalidGrantResponse(body))
        {
            ClearSession();
            Log.Warn(new PluginLogEvent("AUTH_REFRESH_INVALID_GRANT", new()
            {
                ["http_status"] = httpStatus,
            }));
            return TokenRefreshOutcome.InvalidGrant;
        }

        // Clear only the short-lived access token so the next request retries the refresh.
        _accessToken = null;
        Log.Warn(new PluginLogEvent("AUTH_REFRESH_TRANSIENT", new()
        {
            ["http_status"] = httpStatus,
        }));
        return TokenRefreshOutcome.TransientFailure;
    }

    // ---------------------------------------------------------------------------
    // Token exchange
    // ---------------------------------------------------------------------------

    /// <summary>
    /// Exchanges the PKCE code for tokens. Returns null on HTTP or parse failure. A cancellation
    /// requested through the token propagates instead of being logged.
    /// </summary>
    private async Task<TokenResponse?> ExchangeCodeForTokens(string code, PkceContext ctx, CancellationToken ct)
    {
        try
        {
            var tokenUrl = $"{Config.AuthBaseUrl}/oauth/token";
            var formFields = new Dictionary<string, string>
            {
                ["grant_type"]    = "authorization_code",
                ["client_id"]     = Config.Auth0ClientId,
                ["code"]          = code,
                ["code_verifier"] = ctx.CodeVerifier,
                ["redirect_uri"]  = ctx.RedirectUri,
            };

            using var content  = new FormUrlEncodedContent(formFields);
            using var response = await _httpClient.PostAsync(tokenUrl, content, ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                Log.Warn(new PluginLogEvent("AUTH_CODE_EXCHANGE_FAILED", new()
                {
                    ["http_status"] = (int)response.StatusCode,
                }));
                return null;
            }

            var json  = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return ParseTokenResponse(json);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Log.Warn(new PluginLogEvent("AUTH_CODE_EXCHANGE_EXCEPTION", new()
            {
                ["error_type"] = ex.GetType().Name,
            }));
            return null;
        }
    }

    private static TokenResponse? ParseTokenResponse(string? json)
    {
        var token = TokenResponse.Parse(json);
        if (token is null)
        {
            Log.Warn(new PluginLogEvent("AUTH_TOKEN_PARSE_FAILED", null));
        }
        return token;
    }

    // ---------------------------------------------------------------------------
    // Token storage
    // ---------------------------------------------------------------------------

    private void CommitTokens(TokenResponse token)
    {
        _accessToken = token.AccessToken;

        if (token.ExpiresInSeconds is { } expiresIn)
        {
            // Without expires_in the previous expiry remains, so a new token may be treated as
            // stale right away or may keep an old deadline.
            _accessTokenExpiry = DateTimeOffset.UtcNow.AddSeconds(expiresIn);
        }

        Profile = token.Profile;

        // Persist refresh token if present.
        if (token.RefreshToken is not null)
        {
            // When the response has no new refresh token, the previously stored one is kept and
            // not deleted.
            _credentialStore.Save(RefreshTokenKey, token.RefreshToken);
        }
    }

    private void ClearSession()
    {
        _credentialStore.Delete(RefreshTokenKey);
        _accessToken       = null;
        _accessTokenExpiry = DateTimeOffset.MinValue;
        Profile            = null;
    }

    // ---------------------------------------------------------------------------
    // Local HTTP server for PKCE callback
    // ---------------------------------------------------------------------------

    /// <summary>
    /// Binds the PKCE callback listener on the first free loopback port in the range.
    /// </summary>
    private static (TcpListener Listener, int Port) StartLocalListener()
    {
        for (int port = PkcePortStart; port <= PkcePortEnd; port++)
        {
            try
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                // A backlog of 1 is enough because only the single browser redirect is expected.
                listener.Start(backlog: 1);
                Log.Debug($"AuthManager: PKCE listener started on port {port}");
                return (listener, port);
            }
            catch (SocketException)
            {
                // Port in use — try the next one in the range.
            }
        }

        // This is reached only when all twenty ports are taken.
        throw new InvalidOperationException(
            $"AuthManager: could not bind to any port in range {PkcePortStart}-{PkcePortEnd}");
    }

    // ---------------------------------------------------------------------------
    // URL building
    // ---------------------------------------------------------------------------

    private static string BuildAuthorizeUrl(PkceContext ctx, bool promptNone)
    {
        var baseUrl = $"{Config.AuthBaseUrl}/authorize";
        var parameters = new Dictionary<string, string>
        {
            ["response_type"]         = "code",
            ["client_id"]             = Config.Auth0ClientId,
            ["redirect_uri"]          = ctx.RedirectUri,
            ["scope"]                 = "openid profile email offline_access",
            ["audience"]              = Config.Auth0Audience,
            ["code_challenge"]        = ctx.CodeChallenge,
            ["code_challenge_method"] = "S256",
            ["state"]                 = ctx.State,
        };

        // Only the silent sign-in step leaves the prompt out; the setup redirect and the retry
        // after email verification need a fresh login so the new token carries the change.
        if (!promptNone)
        {
            // prompt=login makes the IdP ask for credentials even if it already has a session.
            parameters["prompt"] = "login";
        }

        var qs  = new System.Text.StringBuilder(baseUrl);
        qs.Append('?');
        bool first = true;
        foreach (var (key, value) in parameters)
        {
            if (!first) qs.Append('&');
            qs.Append(Uri.EscapeDataString(key));
            qs.Append('=');
            // Both keys and values are percent-encoded, so the redirect URI and challenge pass
            // through as literal values.
            qs.Append(Uri.EscapeDataString(value));
            first = false;
        }

        return qs.ToString();
    }

    // ---------------------------------------------------------------------------
    // Browser open
    // ---------------------------------------------------------------------------

    private static void OpenBrowser(string url)
    {
        if (OperatingSystem.IsMacOS())
        {
            Process.Start("/usr/bin/open", url);
        }
        else
        {
            // Windows: shell-execute the URL.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }

    // ---------------------------------------------------------------------------
    // State
    // ---------------------------------------------------------------------------

    private void SetState(AuthState newState)
    {
        // Assigning the same state again raises no event, so listeners see changes only.
        if (State == newState) return;
        State = newState;
        Log.Info($"AuthManager: state → {newState}");
        // Handlers run synchronously on whichever thread changed the state, which can be a
        // thread-pool thread after an await.
        AuthStateChanged?.Invoke(newState);
    }
}
