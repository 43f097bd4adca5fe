/*
 * Tests ServerConnection against the live services. SignedInAccounts signs each account in once
 * per test class with its own AuthManager and caches it. ConnectionTests builds connections as the
 * plug-in does and records every state, server message and required version they raise in queues.
 * Several tests steer the server side by typing commands into the services console, such as rate
 * limits, displacement and raw JSON-RPC frames, and read back what the plug-in sent from the
 * services' "[ws email]" lines. Dispose shuts every opened connection down, then waits until the
 * services have logged as many disconnects as connects.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using DalnoRel.Server;

namespace DalnoRel.Tests;

/// <summary>Accounts signed in once per test class through the sign-in stand-in, as the plug-in
/// signs in: the console chooses the account, StartLogin opens the browser stand-in, which follows
/// the redirect to the loopback callback.</summary>
public sealed class SignedInAccounts : IDisposable
{
    /// <summary>
    /// Keyed by email. Each entry is a manager that has already completed a sign-in.
    /// </summary>
    private readonly Dictionary<string, AuthManager> _managers = new();

    internal AuthManager Get(ServicesFixture services, string email)
    {
        // A sign-in happens only on the first request for an email; later calls reuse that manager
        // and its session.
        if (!_managers.TryGetValue(email, out var auth))
            _managers[email] = auth = SignIn(services, email);
        return auth;
    }

    internal static AuthManager SignIn(ServicesFixture services, string email)
    {
        // The refresh token is kept in the plug-in's settings, which need the plug-in to exist.
        if (DalnoRelPlugin.Instance is null) TestHost.Ui(() => new DalnoRelPlugin());
        services.ChooseAccount(email);
        var auth = new AuthManager();
        Assert.True(auth.StartLogin().Wait(30000), "sign-in did not finish");
        Assert.Equal(AuthState.Authenticated, auth.State);
        return auth;
    }

    public void Dispose()
    {
        // Runs after the last test of the class and disposes every cached manager.
        foreach (var auth in _managers.Values) auth.Dispose();
    }
}

/// <summary>
/// Sharing the "services" collection keeps these tests from running in parallel with the other
/// users of the same services.
/// </summary>
[Collection("services")]
public sealed class ConnectionTests : IClassFixture<SignedInAccounts>, IDisposable
{
    private const string Mira = "mira@harbor.example";
    private const string Tomas = "tomas@harbor.example"; // chats here, so Mira's usage stays untouched
    private readonly ServicesFixture _services;
    private readonly SignedInAccounts _accounts;
    private readonly List<Live> _open = new();

    public ConnectionTests(ServicesFixture services, SignedInAccounts accounts)
    {
        _services = services;
        _accounts = accounts;
        // A new instance is built for each test, so clearing here lets WaitForLine see only this
        // test's output.
        _services.ClearLines();
    }

    /// <summary>A ServerConnection as DalnoRelPlugin builds it, with what it raised.</summary>
    private sealed record Live(ServerConnection Conn, ConcurrentQueue<ConnectionState> States,
        ConcurrentQueue<(string Method, JsonElement? Params)> Messages, ConcurrentQueue<string> Updates);

    private IAuthTokenProvider Tokens(string email) => new AuthManagerTokenProvider(_accounts.Get(_services, email));

    private Live Connect(IAuthTokenProvider tokens)
    {
        // The connection is built and started on the UI thread. Handlers are attached before
        // Start, so the first state change is never missed.
        var live = TestHost.Ui(() =>
        {
            var conn = new ServerConnection(new RhinoUiDispatcher(), tokens,
                () => new HelloInfo("1.0.0", "8.0", 0, "win", "2.13.0", "10.0", "stag"), () => null,
                () => new ClientWebSocketTransport());
            var l = new Live(conn, new(), new(), new());
            conn.StateChanged += l.States.Enqueue;
            conn.MessageReceived += (m, p) => l.Messages.Enqueue((m, p));
            conn.UpdateRequired += l.Updates.Enqueue;
            conn.Start(Config.ServerUrl);
            return l;
        });
        // Tracked so that Dispose can shut down every connection the test opened.
        _open.Add(live);
        return live;
    }

    private Live ConnectMira() => ConnectAs(Mira);

    private Live ConnectAs(string email)
    {
        var live = Connect(Tokens(email));
        // IsConnected turns true only after the server's welcome.
        Assert.True(TestHost.WaitUntil(() => live.Conn.IsConnected), "no welcome");
        return live;
    }

    private static ConnectionState WaitForState(Live live, ConnectionStateKind kind, int timeoutMs = 10000)
    {
        // On failure the message lists every state kind seen, in order.
        Assert.True(TestHost.WaitUntil(() => live.States.Any(s => s.Kind == kind), timeoutMs), $"no {kind}; got {string.Join(",", live.States.Select(s => s.Kind))}");
        return live.States.First(s => s.Kind == kind);
    }

    /// <summary>The JSON the plug-in sent that the services printed for the account.</summary>
    private JsonElement SentByPlugin(string email, Func<string, bool> match)
    {
        var prefix = $"[ws {email}] ";
        string? line = null;
        // The assignment inside the predicate captures the matching line. The null check is always
        // true and exists only to make the capture an expression.
        Assert.True(_services.WaitForLine(l => l.StartsWith(prefix) && match(l) && (line = l) != null), "plug-in sent nothing matching");
        // Strips the "[ws email] " prefix before parsing. Clone makes the element independent of
        // the parsed document.
        return JsonDocument.Parse(line![prefix.Length..]).RootElement.Clone();
    }

    /// <summary>
    /// Keeps everything up to and including the last dot of a real token and replaces the rest with
    /// 43 'A' characters, so the token keeps its shape but its signature no longer matches.
    /// </summary>
    private static string ForgedToken(string token) => token[..(token.LastIndexOf('.') + 1)] + new string('A', 43);

    /// <summary>
    /// Always hands out the same token and always claims a session. InvalidateAccessToken does
    /// nothing, so a refused token is sent again unchanged.
    /// </summary>
    private sealed class StaticTokens(string token) : IAuthTokenProvider
    {
        public bool HasSession => true;
        public string Zone => "eu";
        public Task<string> GetAccessTokenAsync() => Task.FromResult(token);
        public void InvalidateAccessToken() { }
    }

    public void Dispose()
    {
        foreach (var live in _open) TestHost.Ui(() => live.Conn.BeginShutdown("test_end"));
        // The account's single connection slot is free only once the services saw the socket go.
        TestHost.WaitUntil(() =>
        {
            int connected = 0, gone = 0;
            // The predicate never matches, so WaitForLine with a 0 timeout only walks the printed
            // lines to count connects and disconnects. The loop ends once the disconnects catch
            // up, or after 5 s.
            _services.WaitForLine(l => { if (l.Contains(" connected -> ")) connected++; if (l.EndsWith(" disconnected")) gone++; return false; }, 0);
            return gone >= connected;
        }, 5000);
    }

    [Fact]
    public void A_signed_in_account_is_welcomed_and_connected()
    {
        var live = ConnectMira();
        Assert.Equal(ConnectionStateKind.Active, live.Conn.State.Kind);
        // The services log the connect as well, so the connection is confirmed from both sides.
        Assert.True(_services.WaitForLine(l => l.Contains($"{Mira} connected -> ")));
    }

    [Fact]
    public void Without_a_session_no_connection_is_attempted()
    {
        // A sign-in stored a refresh token, so only the gate keeps the signed-out manager off the server.
        _accounts.Get(_services, Mira);
        // This manager never signed in. A stored refresh token exists, yet no connection may be
        // tried.
        var live = Connect(new AuthManagerTokenProvider(new AuthManager()));
        Thread.Sleep(1500);
        // After 1.5 s, a timeout of 0 only checks the lines already printed for a hello.
        Assert.False(_services.WaitForLine(l => l.Contains("connect/hello"), 0));
        Assert.False(live.Conn.IsConnected);
    }

    [Fact]
    public void An_account_not_yet_activated_is_pending_activation()
    {
        // This account is signed in like the others, but the services answer its hello with
        // pending activation instead of a welcome.
        var live = Connect(Tokens("lena@kestrel.example"));
        WaitForState(live, ConnectionStateKind.PendingActivation);
        Assert.False(live.Conn.IsConnected);
    }

    [Fact]
    public void A_token_the_services_did_not_sign_is_rejected_as_auth_failed()
    {
        // A real token is fetched so that the forged one carries valid claims, leaving only its
        // signature wrong.
        var real = _accounts.Get(_services, Mira).GetAccessToken().Result!;
        var live = Connect(new StaticTokens(ForgedToken(real)));
        var rejected = WaitForState(live, ConnectionStateKind.Rejected);
        Assert.Equal("AUTH_FAILED", rejected.Code);
        Assert.False(live.Conn.IsConnected);
    }

    [Fact]
    public void A_second_connection_of_the_same_account_is_busy_elsewhere()
    {
        var first = ConnectMira();
        // The first connection still holds the account's single slot, so the second is refused
        // with the email named in its message.
        var second = Connect(Tokens(Mira));
        var busy = WaitForState(second, ConnectionStateKind.BusyElsewhere);
        Assert.Contains(Mira, busy.Message);
        Assert.False(second.Conn.IsConnected);
        Assert.True(first.Conn.IsConnected);
    }

    [Fact]
    public void A_rate_limited_hello_waits_the_servers_delay_then_connects()
    {
        // Signed in here, so the refresh after the rate limit drops the cached token uses this
        // account's own stored refresh token.
        using var auth = SignedInAccounts.SignIn(_services, Tomas);
        // Only the next hello gets RATE_LIMITED with a 1500 ms retry delay.
        _services.Type("ratelimit 1500");
        Assert.True(_services.WaitForLine(l => l.StartsWith("next hello gets RATE_LIMITED")));
        var live = Connect(new AuthManagerTokenProvider(auth));
        var limited = WaitForState(live, ConnectionStateKind.RateLimited);
        // The server's 1500 ms, with the policy's ±20 % jitter.
        Assert.InRange(limited.RetryDelay!.Value.TotalMilliseconds, 1200, 1800);
        // The connection waits out the delay, then reconnects on its own without any call from the
        // test.
        Assert.True(TestHost.WaitUntil(() => live.Conn.IsConnected, 8000), "no reconnect after the delay");
        Assert.Equal(ConnectionStateKind.Active, live.Conn.State.Kind);
    }

    [Fact]
    public void A_retry_delay_beyond_two_minutes_gives_up_as_rejected()
    {
        // 200000 ms is over two minutes. The connection gives up at once as Rejected and never
        // enters RateLimited.
        _services.Type("ratelimit 200000");
        Assert.True(_services.WaitForLine(l => l.StartsWith("next hello gets RATE_LIMITED")));
        // The hello is refused by rate limit, so the value of the token does not matter here.
        var live = Connect(new StaticTokens("any.token.here"));
        var rejected = WaitForState(live, ConnectionStateKind.Rejected);
        Assert.Equal("RATE_LIMITED", rejected.Code);
        Assert.DoesNotContain(live.States, s => s.Kind == ConnectionStateKind.RateLimited);
    }

    [Fact]
    public void A_displaced_connection_stays_down_until_retry()
    {
        var live = ConnectMira();
        _services.Type($"displace {Mira}");
        var displaced = WaitForState(live, ConnectionStateKind.Displaced);
        Assert.Equal("Disconnected by another session", displaced.Message);
        Assert.True(TestHost.WaitUntil(() => !live.Conn.IsConnected));
        // After 1.5 s the state is still Displaced, which shows that no automatic reconnect
        // happens.
        Thread.Sleep(1500);
        Assert.Equal(ConnectionStateKind.Displaced, live.Conn.State.Kind);

        // Only an explicit Retry brings the displaced connection back.
        live.Conn.Retry();
        Assert.True(TestHost.WaitUntil(() => live.Conn.IsConnected), "retry did not reconnect");
    }

    [Fact]
    public void A_batch_sent_as_a_chat_message_is_committed_and_answered()
    {
        // A new document receives the ops the plug-in commits.
        var doc = TestHost.NewDoc();
        var live = ConnectAs(Tomas);
        var batch = """{"ops":[{"op":"create_primitive","args":{"type":"line","from":[0,0,0],"to":[5,0,0]}}]}""";
        // The batch JSON travels as a chat message. The services send it back to the plug-in as an
        // ops request whose id starts with "ops-".
        Assert.True(live.Conn.SendNotificationAsync("chat/user_message", new { content = batch, request_id = "r1" }).Result);

        var response = SentByPlugin(Tomas, l => l.Contains("\"id\":\"ops-"));
        var result = response.GetProperty("result");
        Assert.True(result.GetProperty("ok").GetBoolean());
        var id = Guid.Parse(result.GetProperty("results")[0].GetProperty("created_ids")[0].GetString()!);
        Assert.NotNull(TestHost.Ui(() => doc.Objects.FindId(id)));
        // The services hand the result back to the plug-in as the tool result.
        Assert.True(TestHost.WaitUntil(() => live.Messages.Any(m => m.Method == "chat/tool_result"
            && m.Params!.Value.GetProperty("status").GetString() == "ok")));
    }

    [Fact]
    public void A_request_without_params_is_answered_invalid_params()
    {
        ConnectMira();
        _services.Type("""{"jsonrpc":"2.0","id":"console-1","method":"ops/commit"}""");
        // The frame has no params, and the plug-in still answers it under its id.
        var response = SentByPlugin(Mira, l => l.Contains("\"id\":\"console-1\""));
        var result = response.GetProperty("result");
        Assert.False(result.GetProperty("ok").GetBoolean());
        // The failure comes back as a result with ok false and INVALID_PARAMS, not as a JSON-RPC
        // error object.
        Assert.Equal("INVALID_PARAMS", result.GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public void Other_server_notifications_reach_the_subscribers()
    {
        var live = ConnectMira();
        _services.Type("""{"jsonrpc":"2.0","method":"chat/assistant_text","params":{"content":"hello there"}}""");
        Assert.True(TestHost.WaitUntil(() => live.Messages.Any(m => m.Method == "chat/assistant_text")));
        // Params arrive as raw JSON, so the content is read directly from the element.
        var (_, p) = live.Messages.First(m => m.Method == "chat/assistant_text");
        Assert.Equal("hello there", p!.Value.GetProperty("content").GetString());
    }

    [Fact]
    public void A_required_version_above_the_plugins_asks_for_an_update_and_a_lower_one_clears_it()
    {
        var live = ConnectMira();
        _services.Type("""{"jsonrpc":"2.0","method":"plugin/version_required","params":{"required_plugin_version":"2.0.0"}}""");
        // A required version above the plug-in's raises UpdateRequired with that version and sets
        // IsUpdateRequired.
        Assert.True(TestHost.WaitUntil(() => live.Updates.Contains("2.0.0")));
        Assert.True(live.Conn.IsUpdateRequired);

        _services.Type("""{"jsonrpc":"2.0","method":"plugin/version_required","params":{"required_plugin_version":"1.0.0"}}""");
        Assert.True(TestHost.WaitUntil(() => !live.Conn.IsUpdateRequired));
        // A lower requirement clears the flag without raising UpdateRequired again, so the queue
        // still holds only "2.0.0".
        Assert.Single(live.Updates);
    }

    [Fact]
    public async Task A_connection_the_server_drops_is_reconnected()
    {
        using var session = new AgentSession();
        var states = new ConcurrentQueue<ConnectionState>();
        session.Connection.StateChanged += states.Enqueue;
        // Closing the transport's output stands for the server going away. The connection should
        // detect the drop and reconnect.
        await session.Transport.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "restarting", default);

        // A second connect/hello on the same transport, together with IsConnected, shows that the
        // reconnect completed.
        Assert.True(TestHost.WaitUntil(() => session.Transport.Sent.Count(s => s.Contains("\"connect/hello\"")) == 2
            && session.Connection.IsConnected, 8000), "no reconnect");
        Assert.Contains(states, s => s.Kind == ConnectionStateKind.Reconnecting);
    }
}
