// Stand-in for the Core API (REST) the Usage and Settings tabs read: every call needs a bearer
// access token from the sign-in service. Usage is what the agent server counted for the account;
// billing is unpaid (no transactions, no grants); settings are kept per account in memory.
using System.Text.Json;

namespace DalnoRel.Services;

internal sealed class CoreApi
{
    private const string GrantReadPermission = "grant:read:any";
    private readonly AccountStore _store;
    private readonly TokenIssuer _tokens;

    public CoreApi(AccountStore store, TokenIssuer tokens)
    {
        _store = store;
        _tokens = tokens;
    }

    public void Map(WebApplication app)
    {
        const string host = "*:10001";
        app.MapGet("/users/me/usage", (HttpContext c) => WithAccount(c, a =>
        {
            lock (a) return Results.Json(new { credits = a.Credits, messages = a.Messages });
        })).RequireHost(host);
        app.MapGet("/users/me/transactions", (HttpContext c) =>
            WithAccount(c, _ => Results.Json(Array.Empty<object>()))).RequireHost(host);
        app.MapGet("/org/credit-grants", (HttpContext c) => WithAccount(c, a =>
            !a.Permissions.Contains(GrantReadPermission) ? Error(403, "missing permission " + GrantReadPermission)
            : _store.OrgOf(a) is null ? Error(404, "account has no organization")
            : Results.Json(Array.Empty<object>()))).RequireHost(host);
        app.MapGet("/users/me/settings", (HttpContext c) => WithAccount(c, SettingsOf)).RequireHost(host);
        app.MapPatch("/users/me/settings", (Func<HttpContext, Task<IResult>>)PatchSettingsAsync).RequireHost(host);
        app.MapGet("/org", (HttpContext c) => WithAccount(c, a => _store.OrgOf(a) is { } org
            ? Results.Json(new
            {
                display_name = org.DisplayName,
                seat_count = org.SeatCount,
                zone = a.Zone,
                settings = new { voice_enabled = org.VoiceEnabled },
            })
            : Error(404, "account has no organization"))).RequireHost(host);
    }

    private async Task<IResult> PatchSettingsAsync(HttpContext c)
    {
        var account = Authenticate(c);
        if (account is null) return Unauthorized();
        JsonDocument body;
        try { body = await JsonDocument.ParseAsync(c.Request.Body); }
        catch (JsonException) { return Error(400, "body is not JSON"); }
        using (body)
        {
            var root = body.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return Error(400, "body must be an object");
            // Partial merge: only the members present change; each must have its own type.
            string? language = null;
            bool? autoApprove = null;
            foreach (var p in root.EnumerateObject())
            {
                switch (p.Name, p.Value.ValueKind)
                {
                    case ("voice_language", JsonValueKind.String): language = p.Value.GetString(); break;
                    case ("auto_approve_tools", JsonValueKind.True or JsonValueKind.False): autoApprove = p.Value.GetBoolean(); break;
                    default: return Error(400, $"unknown or mistyped setting '{p.Name}'");
                }
            }
            lock (account)
            {
                if (language is not null) account.Settings.VoiceLanguage = language;
                if (autoApprove is { } v) account.Settings.AutoApproveTools = v;
            }
        }
        return SettingsOf(account);
    }

    private static IResult SettingsOf(Account a)
    {
        lock (a)
            return Results.Json(new { voice_language = a.Settings.VoiceLanguage, auto_approve_tools = a.Settings.AutoApproveTools });
    }

    private IResult WithAccount(HttpContext c, Func<Account, IResult> answer) =>
        Authenticate(c) is { } account ? answer(account) : Unauthorized();

    private Account? Authenticate(HttpContext c)
    {
        var header = c.Request.Headers.Authorization.ToString();
        var account = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? _tokens.Validate(header["Bearer ".Length..].Trim())
            : null;
        // Read by the request log line in Program.
        c.Items["account"] = account?.Email;
        return account;
    }

    private static IResult Unauthorized() => Error(401, "missing, invalid or expired bearer token");

    private static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
}
