// Stand-in for the servers the DalnoRel plug-in talks to, all on 127.0.0.1:
//   - the sign-in service (Auth0 in the product: authorize with PKCE, token, logout) on :10002,
//     which the plug-in reaches through DALNOREL_AUTH_URL=http://127.0.0.1:10002;
//   - the agent server (WebSocket handshake, then JSON-RPC 2.0 chat relay and op batches) on
//     ws://127.0.0.1:10000/ws, the plug-in's "Local" server (DALNOREL_SERVER_URL);
//   - the Core API (REST: usage, transactions, grants, settings, org) on http://127.0.0.1:10001,
//     the plug-in's "Local" Core API (DALNOREL_CORE_API_URL).
// Every answer is decided from what the plug-in sent, what the tester types at this console, or
// the stored state (the accounts file, settings, usage counts). Billing answers unpaid.
//
// Start: dotnet run --project stubs/Services -- stubs/Services/accounts.json
using DalnoRel.Services;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/Services -- <accounts file>");
    return 2;
}

var store = AccountStore.Load(args[0]);
var tokens = new TokenIssuer(store);
var agent = new AgentServer(tokens);

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls("http://127.0.0.1:10000", "http://127.0.0.1:10001", "http://127.0.0.1:10002");
var app = builder.Build();
app.UseWebSockets();
// One line per Core API request, with the account its token names.
app.Use(async (c, next) =>
{
    await next();
    if (c.Connection.LocalPort == 10001)
        Out.Line($"[core] {c.Request.Method} {c.Request.Path} ({c.Items["account"] ?? "no account"}) -> {c.Response.StatusCode}");
});
new SignInService(store, tokens).Map(app);
agent.Map(app);
new CoreApi(store, tokens).Map(app);

await app.StartAsync();
Out.Line($"services up: sign-in http://127.0.0.1:10002, agent ws://127.0.0.1:10000/ws, core http://127.0.0.1:10001; {store.Accounts.Count} accounts");
Out.Line("console: login <email> | activate <email> | ratelimit <ms> | displace [email] | {json} (sent to the plug-in)");
_ = Task.Run(() =>
{
    // End of input (e.g. started with </dev/null) only ends the console; the services keep running.
    while (Console.ReadLine() is { } line)
        Out.Line(RunConsoleLine(line.Trim()));
});
await app.WaitForShutdownAsync();
return 0;

string RunConsoleLine(string line)
{
    if (line.StartsWith('{'))
        return $"sent to {agent.SendToAll(line)} live connection(s)";
    var parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    var arg = parts.Length > 1 ? parts[1] : null;
    switch (parts.FirstOrDefault())
    {
        case "login" when arg is not null:
            if (store.FindByEmail(arg) is not { } chosen) return $"no account {arg}";
            store.ConsoleChoice = chosen;
            return $"next sign-in: {chosen.Email}";
        case "activate" when arg is not null:
            if (store.FindByEmail(arg) is not { } account) return $"no account {arg}";
            account.Activated = true;
            return $"{account.Email} activated";
        case "ratelimit" when int.TryParse(arg, out var ms) && ms >= 0:
            agent.RateLimitNextHello(ms);
            return $"next hello gets RATE_LIMITED, retry_after_ms={ms}";
        case "displace":
            return $"displaced {agent.Displace(arg)} connection(s)";
        case null:
            return "";
        default:
            return "commands: login <email> | activate <email> | ratelimit <ms> | displace [email] | {json}";
    }
}

internal static class Out
{
    private const int MaxLine = 16000;
    private static readonly object Gate = new();

    public static void Line(string text)
    {
        lock (Gate) Console.WriteLine(text);
    }

    /// <summary>A message the plug-in sent, on one line (very long ones, e.g. snapshots, cut).</summary>
    public static void Message(string prefix, string json) =>
        Line(prefix + (json.Length <= MaxLine ? json : $"{json[..MaxLine]}... ({json.Length} chars)"));
}
