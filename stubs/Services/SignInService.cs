// Stand-in for the sign-in service (an OAuth 2.0 authorization server): authorization code +
// PKCE (S256) for a native app on a loopback redirect, refresh tokens, logout. It has no login
// page: the account that signs in is the login_hint the plug-in sends, else the one chosen at the
// console (login <email>), else the first in the file.
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace DalnoRel.Services;

internal sealed partial class SignInService
{
    /// <summary>Must equal Config.Auth0ClientId in the plug-in.</summary>
    public const string ClientId = "YOUR_AUTH0_CLIENT_ID";
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(5);

    private sealed record PendingCode(Account Account, string RedirectUri, string Challenge, string? Audience, DateTimeOffset Expires);
    private sealed record Grant(Account Account, string? Audience);

    private readonly AccountStore _store;
    private readonly TokenIssuer _tokens;
    private readonly object _lock = new();
    private readonly Dictionary<string, PendingCode> _codes = new();
    private readonly Dictionary<string, Grant> _refreshTokens = new();
    // The account whose session the browser holds: the one last issued tokens. Logout ends it.
    private Account? _session;

    public SignInService(AccountStore store, TokenIssuer tokens)
    {
        _store = store;
        _tokens = tokens;
    }

    [GeneratedRegex(@"^http://127\.0\.0\.1:\d{1,5}/callback$")]
    private static partial Regex LoopbackRedirect();

    [GeneratedRegex(@"^[A-Za-z0-9_-]{43}$")]
    private static partial Regex S256Challenge();

    public void Map(WebApplication app)
    {
        const string host = "*:10002";
        app.MapGet("/authorize", Authorize).RequireHost(host);
        app.MapPost("/oauth/token", TokenAsync).RequireHost(host);
        app.MapGet("/v2/logout", Logout).RequireHost(host);
    }

    private IResult Authorize(HttpRequest req)
    {
        var q = req.Query;
        string redirectUri = q["redirect_uri"].ToString(), state = q["state"].ToString();
        // Client and redirect are checked before anything is sent back to the redirect URI.
        if (q["client_id"] != ClientId)
            return Fail("authorize refused: unknown client_id", Results.Text("Unknown client_id", statusCode: 400));
        if (!LoopbackRedirect().IsMatch(redirectUri))
            return Fail("authorize refused: redirect_uri is not a loopback callback", Results.Text("Invalid redirect_uri", statusCode: 400));

        string? error = null;
        if (q["response_type"] != "code") error = "unsupported_response_type";
        else if (q["code_challenge_method"] != "S256" || !S256Challenge().IsMatch(q["code_challenge"].ToString())) error = "invalid_request";

        var hint = q["login_hint"].ToString();
        var account = hint.Length > 0 ? _store.FindByEmail(hint) : _store.ConsoleChoice ?? _store.Accounts[0];
        if (error is null && account is null) error = "access_denied";
        if (error is not null)
        {
            Out.Line($"[auth] authorize -> error {error}");
            return Results.Redirect($"{redirectUri}?error={error}&state={Uri.EscapeDataString(state)}");
        }

        var code = TokenIssuer.B64(RandomNumberGenerator.GetBytes(24));
        lock (_lock)
            _codes[code] = new PendingCode(account!, redirectUri, q["code_challenge"].ToString(),
                q["audience"].ToString() is { Length: > 0 } aud ? aud : null, DateTimeOffset.UtcNow + CodeLifetime);
        Out.Line($"[auth] authorize{(q.ContainsKey("prompt") ? $" (prompt={q["prompt"]})" : "")}: {account!.Email} signs in, code issued for {redirectUri}");
        return Results.Redirect($"{redirectUri}?code={code}&state={Uri.EscapeDataString(state)}");
    }

    private async Task<IResult> TokenAsync(HttpRequest req)
    {
        if (!req.HasFormContentType) return OAuthError("invalid_request", "form body expected");
        var form = await req.ReadFormAsync();
        if (form["client_id"] != ClientId) return OAuthError("invalid_client", "unknown client_id", 401);

        Grant grant;
        string refreshToken;
        switch (form["grant_type"].ToString())
        {
            case "authorization_code":
                PendingCode? pending;
                lock (_lock)
                    // A code is good for one exchange: it is removed whether or not the rest checks out.
                    _codes.Remove(form["code"].ToString(), out pending);
                if (pending is null || pending.Expires < DateTimeOffset.UtcNow)
                    return OAuthError("invalid_grant", "unknown, used or expired code");
                if (form["redirect_uri"] != pending.RedirectUri)
                    return OAuthError("invalid_grant", "redirect_uri differs from the authorize request");
                var verifier = form["code_verifier"].ToString();
                var challenge = TokenIssuer.B64(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
                if (verifier.Length is < 43 or > 128 || challenge != pending.Challenge)
                    return OAuthError("invalid_grant", "code_verifier does not match the code_challenge");
                grant = new Grant(pending.Account, pending.Audience);
                refreshToken = TokenIssuer.B64(RandomNumberGenerator.GetBytes(32));
                lock (_lock) _refreshTokens[refreshToken] = grant;
                break;
            case "refresh_token":
                refreshToken = form["refresh_token"].ToString();
                lock (_lock)
                    if (!_refreshTokens.TryGetValue(refreshToken, out grant!))
                        return OAuthError("invalid_grant", "unknown or revoked refresh token");
                break;
            default:
                return OAuthError("unsupported_grant_type", "authorization_code or refresh_token");
        }

        lock (_lock) _session = grant.Account;
        Out.Line($"[auth] token ({form["grant_type"]}) issued to {grant.Account.Email}");
        // This token response is sent without a Cache-Control: no-store header, which an OAuth 2.0
        // token endpoint must send with tokens.
        return Results.Json(new
        {
            access_token = _tokens.IssueAccessToken(grant.Account, grant.Audience),
            refresh_token = refreshToken,
            expires_in = (int)TokenIssuer.AccessLifetime.TotalSeconds,
            token_type = "Bearer",
        });
    }

    private IResult Logout(HttpRequest req)
    {
        if (req.Query["client_id"] != ClientId)
            return Results.Text("Unknown client_id", statusCode: 400);
        Account? ended;
        int revoked = 0;
        lock (_lock)
        {
            ended = _session;
            _session = null;
            foreach (var (token, grant) in _refreshTokens.ToList())
                if (grant.Account == ended && _refreshTokens.Remove(token))
                    revoked++;
        }
        Out.Line(ended is null
            ? "[auth] logout: no session"
            : $"[auth] logout: session of {ended.Email} ended, {revoked} refresh token(s) revoked");
        return Results.Text("Logged out");
    }

    private static IResult OAuthError(string error, string description, int status = 400)
    {
        Out.Line($"[auth] token -> {error}: {description}");
        return Results.Json(new { error, error_description = description }, statusCode: status);
    }

    private static IResult Fail(string line, IResult result)
    {
        Out.Line("[auth] " + line);
        return result;
    }
}
