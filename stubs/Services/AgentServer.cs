// Stand-in for the agent server. Handshake: {type, payload} envelopes (hello -> welcome,
// pending_activation or error). Then JSON-RPC 2.0 both ways. It has no model: a chat message
// whose text is a batch ({"ops":[...]}) goes to the plug-in as an ops/commit request and its
// result comes back as a tool result; any other text is streamed back as the answer. Console
// lines starting with { go to the plug-in as they are.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace DalnoRel.Services;

internal sealed class AgentServer
{
    // Relaxed escaping keeps quotes in relayed texts readable on the console; null members are left out.
    private static readonly JsonSerializerOptions Json = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
    private static readonly TimeSpan ChunkDelay = TimeSpan.FromMilliseconds(60);
    private const int ChunksPerAnswer = 4;
    private static readonly string ServerVersion = typeof(AgentServer).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    private readonly TokenIssuer _tokens;
    // One live connection per account: the account's single connection slot.
    private readonly ConcurrentDictionary<Account, Connection> _live = new();
    private int _nextRateLimitMs = -1;
    private int _connectionCount;

    public AgentServer(TokenIssuer tokens) => _tokens = tokens;

    public void Map(WebApplication app)
    {
        app.Map("/ws", async (HttpContext c) =>
        {
            if (!c.WebSockets.IsWebSocketRequest) { c.Response.StatusCode = StatusCodes.Status400BadRequest; return; }
            using var ws = await c.WebSockets.AcceptWebSocketAsync();
            await RunAsync(ws, c.RequestAborted);
        }).RequireHost("*:10000");
    }

    // ---- Console ----

    /// <summary><c>ratelimit &lt;ms&gt;</c>: the next hello is answered RATE_LIMITED.</summary>
    public void RateLimitNextHello(int retryAfterMs) => Interlocked.Exchange(ref _nextRateLimitMs, retryAfterMs);

    /// <summary>A console line starting with <c>{</c>, sent to every live connection as it is.</summary>
    public int SendToAll(string json)
    {
        foreach (var conn in _live.Values)
            Guard(conn, () => conn.SendAsync(json));
        return _live.Count;
    }

    /// <summary><c>displace [email]</c>: tell the live connection(s) another session took over, and close.</summary>
    public int Displace(string? email)
    {
        var hits = _live.Where(kv => email is null || kv.Key.Email.Equals(email, StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var (account, conn) in hits)
        {
            _live.TryRemove(KeyValuePair.Create(account, conn));
            Guard(conn, async () =>
            {
                await conn.NotifyAsync("connect/displaced", new { });
                await conn.Socket.CloseOutputAsync((WebSocketCloseStatus)4000, "displaced", CancellationToken.None);
            });
        }
        return hits.Count;
    }

    // ---- Connection ----

    private async Task RunAsync(WebSocket ws, CancellationToken ct)
    {
        var id = $"conn-{Interlocked.Increment(ref _connectionCount)}";
        var hello = await ReceiveAsync(ws, ct);
        if (hello is null) return;
        Out.Message($"[ws {id}] ", hello);

        var (account, rejection) = CheckHello(hello, out var protocolVersion);
        var conn = account is null ? null : new Connection(ws, account, id);
        if (conn is not null && !await TakeSlotAsync(conn))
            rejection = ConnectError("BUSY_ELSEWHERE", $"{conn.Account.Email} already has a live connection");
        if (rejection is not null || conn is null)
        {
            Out.Line($"[ws {id}] handshake -> {rejection}");
            await SendTextAsync(ws, rejection!);
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "handshake refused", CancellationToken.None);
            return;
        }

        var welcome = JsonSerializer.Serialize(new
        {
            type = "connect/welcome",
            payload = new { server_version = ServerVersion, connection_id = id, protocol_version = protocolVersion },
        }, Json);
        Out.Line($"[ws {id}] {conn.Account.Email} connected -> {welcome}");
        try
        {
            await conn.SendAsync(welcome);
            while (await ReceiveAsync(ws, ct) is { } text)
            {
                Out.Message($"[ws {conn.Account.Email}] ", text);
                await HandleAsync(conn, text);
            }
        }
        finally
        {
            _live.TryRemove(KeyValuePair.Create(conn.Account, conn));
            lock (conn.Lock) conn.Run?.Cts.Cancel();
            Out.Line($"[ws {id}] {conn.Account.Email} disconnected");
        }
    }

    /// <summary>Takes the account's slot. A connection still holding it gets a moment to end: the
    /// plug-in's own previous one, on a quick reconnect, closes while the new hello arrives.</summary>
    private async Task<bool> TakeSlotAsync(Connection conn)
    {
        for (var waitedMs = 0; !_live.TryAdd(conn.Account, conn); waitedMs += 50)
        {
            if (waitedMs >= 1000) return false;
            await Task.Delay(50);
        }
        return true;
    }

    /// <summary>Decides the answer to a hello: the account it signs in, or the refusal to send.</summary>
    private (Account? Account, string? Rejection) CheckHello(string hello, out string? protocolVersion)
    {
        protocolVersion = null;
        string? type = null, token = null;
        try
        {
            using var doc = JsonDocument.Parse(hello);
            var root = doc.RootElement;
            type = Str(root, "type");
            if (root.TryGetProperty("payload", out var payload) && payload.ValueKind == JsonValueKind.Object)
            {
                token = Str(payload, "token");
                protocolVersion = Str(payload, "protocol_version");
            }
        }
        catch (JsonException) { }

        if (type != "connect/hello")
            return (null, ConnectError("BAD_HELLO", "the first frame must be a connect/hello envelope"));
        var retryAfter = Interlocked.Exchange(ref _nextRateLimitMs, -1);
        if (retryAfter >= 0)
            return (null, ConnectError("RATE_LIMITED", "too many connection attempts", retryAfter));
        var account = _tokens.Validate(token);
        if (account is null)
            return (null, ConnectError("AUTH_FAILED", "access token missing, not signed by the sign-in service, or expired"));
        if (!account.Activated)
            return (null, JsonSerializer.Serialize(new { type = "connect/pending_activation", payload = new { } }, Json));
        return (account, null);
    }

    private static string ConnectError(string code, string message, int? retryAfterMs = null) =>
        JsonSerializer.Serialize(new { type = "connect/error", payload = new { code, message, retry_after_ms = retryAfterMs } }, Json);

    private async Task HandleAsync(Connection conn, string text)
    {
        using var doc = ParseOrNull(text);
        // Text that is not a JSON object, or a method not listed below, is dropped without any
        // reply here, even when it carries an id. A JSON-RPC 2.0 peer answers every request that
        // has an id with a result or an error, such as a parse error or method not found.
        if (doc is null || doc.RootElement.ValueKind != JsonValueKind.Object) return;
        var root = doc.RootElement;
        var p = root.TryGetProperty("params", out var pe) && pe.ValueKind == JsonValueKind.Object ? pe : default;
        switch (Str(root, "method"))
        {
            case "chat/user_message": await UserMessageAsync(conn, p); break;
            case "agent/abort": await AbortAsync(conn); break;
            case "chat/reset": await ResetAsync(conn); break;
            case "chat/compact": await CompactAsync(conn); break;
            case "chat/answer_question": AnswerQuestion(conn, p); break;
            case null when root.TryGetProperty("id", out var id): await BatchAnsweredAsync(conn, id.ToString(), root); break;
        }
    }

    private async Task UserMessageAsync(Connection conn, JsonElement p)
    {
        var content = Str(p, "content") ?? "";
        var requestId = Str(p, "request_id") ?? "";
        var account = conn.Account;
        lock (account)
        {
            account.Messages++;
            account.Transcript.Add(content);
        }

        var run = StartRun(conn, requestId, out var n);
        var batch = ParseBatch(content);
        if (batch is null)
        {
            var answer = Answer(content, Count(p, "references"), Count(p, "images"));
            Guard(conn, () => StreamAnswerAsync(conn, run, answer, $"stream-{n}"));
            return;
        }

        var ops = batch.Value.GetProperty("ops").EnumerateArray()
            .Select(o => Str(o, "op") ?? "?").ToList();
        var toolCallId = $"call-{n}";
        var rpcId = $"ops-{n}";
        lock (conn.Lock) conn.Pending[rpcId] = new PendingBatch(run, toolCallId, ops.Count);
        await conn.NotifyAsync("chat/tool_start", new
        {
            tool_name = "ops/commit",
            tool_call_id = toolCallId,
            content = $"{ops.Count} op(s): {string.Join(", ", ops)}",
        });
        await conn.SendAsync(JsonSerializer.Serialize(new { jsonrpc = "2.0", id = rpcId, method = "ops/commit", @params = batch.Value }, Json));
    }

    private static Run StartRun(Connection conn, string requestId, out int n)
    {
        lock (conn.Lock)
        {
            // A new message supersedes a run still in flight.
            conn.Run?.Cts.Cancel();
            n = ++conn.Counter;
            return conn.Run = new Run(requestId);
        }
    }

    /// <summary>The answers to a question card resume the run: they are streamed back as its answer.</summary>
    private void AnswerQuestion(Connection conn, JsonElement p)
    {
        var answers = p.TryGetProperty("answers", out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().Select(x => x.TryGetProperty("skipped", out var s) && s.ValueKind == JsonValueKind.True ? "skipped"
                : string.Join(", ", (x.TryGetProperty("selected_labels", out var l) && l.ValueKind == JsonValueKind.Array
                    ? l.EnumerateArray().Select(v => v.GetString() ?? "") : []).Append(Str(x, "custom_text") ?? "").Where(v => v.Length > 0)))
                .ToList()
            : [];
        var run = StartRun(conn, Str(p, "request_id") ?? "", out var n);
        Guard(conn, () => StreamAnswerAsync(conn, run, $"You answered: {string.Join("; ", answers)}.", $"stream-{n}"));
    }

    /// <summary>The answer to a plain chat message: the message itself, with what came along.</summary>
    private static string Answer(string content, int references, int images)
    {
        var extras = new List<string>();
        if (references > 0) extras.Add($"{references} reference(s)");
        if (images > 0) extras.Add($"{images} image(s)");
        return $"You wrote: \"{content}\"" + (extras.Count > 0 ? $" with {string.Join(" and ", extras)}." : ".");
    }

    private async Task StreamAnswerAsync(Connection conn, Run run, string answer, string streamId)
    {
        var words = answer.Split(' ');
        var perChunk = (words.Length + ChunksPerAnswer - 1) / ChunksPerAnswer;
        for (var i = 0; i < words.Length; i += perChunk)
        {
            try { await Task.Delay(ChunkDelay, run.Cts.Token); }
            catch (OperationCanceledException) { return; }
            var chunk = string.Join(' ', words.Skip(i).Take(perChunk)) + (i + perChunk < words.Length ? " " : "");
            await conn.NotifyAsync("chat/text_delta", new { content = chunk, stream_id = streamId });
        }
        // An abort that came first has already ended the run.
        if (!conn.TryEnd(run)) return;
        lock (conn.Account)
        {
            conn.Account.Credits += 1;
            conn.Account.Transcript.Add(answer);
        }
        await conn.NotifyAsync("chat/assistant_text", new { content = answer });
        await RunCompleteAsync(conn, run, aborted: false);
    }

    private async Task BatchAnsweredAsync(Connection conn, string id, JsonElement response)
    {
        PendingBatch? batch;
        lock (conn.Lock) conn.Pending.Remove(id, out batch);
        // An id the services did not send (e.g. a request typed at the console) is only printed.
        if (batch is null) return;

        var hasResult = response.TryGetProperty("result", out var result);
        var ok = hasResult && result.ValueKind == JsonValueKind.Object
            && result.TryGetProperty("ok", out var okValue) && okValue.ValueKind == JsonValueKind.True;
        var content = hasResult ? result.GetRawText()
            : response.TryGetProperty("error", out var error) ? error.GetRawText() : "null";
        lock (conn.Account)
        {
            // One credit per op the plug-in ran.
            conn.Account.Credits += batch.OpCount;
            conn.Account.Transcript.Add(content);
        }
        await conn.NotifyAsync("chat/tool_result", new
        {
            tool_name = "ops/commit",
            tool_call_id = batch.ToolCallId,
            content,
            status = ok ? "ok" : "failed",
        });
        if (conn.TryEnd(batch.Run))
            await RunCompleteAsync(conn, batch.Run, aborted: false);
    }

    private static async Task AbortAsync(Connection conn)
    {
        // Nothing running: nothing to interrupt.
        if (conn.TakeRun() is not { } run) return;
        run.Cts.Cancel();
        await conn.NotifyAsync("chat/run_interrupted", new { reason = "user_abort" });
        await RunCompleteAsync(conn, run, aborted: true);
    }

    private static async Task ResetAsync(Connection conn)
    {
        conn.TakeRun()?.Cts.Cancel();
        string chatId;
        lock (conn.Account)
        {
            chatId = conn.Account.ChatId = Ids.New("chat");
            conn.Account.Transcript.Clear();
        }
        await conn.NotifyAsync("chat/reset", new { });
        await conn.NotifyAsync("chat/session_info",
            new { chat_id = chatId, message_count = 0, restored_from_db = false, pending_resume = false });
    }

    /// <summary>Compaction keeps the last exchange (the last two texts) of the chat; tokens are
    /// estimated at four characters each.</summary>
    private static async Task CompactAsync(Connection conn)
    {
        int before, after, count;
        lock (conn.Account)
        {
            var t = conn.Account.Transcript;
            count = t.Count;
            before = Tokens(t);
            t.RemoveRange(0, Math.Max(0, t.Count - 2));
            after = Tokens(t);
        }
        await conn.NotifyAsync("chat/compaction_started", new { reason = "user_request" });
        if (count == 0)
            await conn.NotifyAsync("chat/compaction_failed", new { });
        else
            await conn.NotifyAsync("chat/compaction_completed", new { tokens_before = before, tokens_after = after, resume = false });

        static int Tokens(List<string> texts) => texts.Sum(s => (s.Length + 3) / 4);
    }

    private static Task RunCompleteAsync(Connection conn, Run run, bool aborted) =>
        conn.NotifyAsync("agent/run_complete", new
        {
            request_id = run.RequestId,
            turns = aborted ? 0 : 1,
            duration_ms = run.Clock.ElapsedMilliseconds,
            aborted,
        });

    // ---- Helpers ----

    /// <summary>The message's text as a batch object, or null when it is not one.</summary>
    private static JsonElement? ParseBatch(string content)
    {
        using var doc = ParseOrNull(content.Trim());
        return doc is { RootElement: { ValueKind: JsonValueKind.Object } root }
            && root.TryGetProperty("ops", out var ops) && ops.ValueKind == JsonValueKind.Array
            ? root.Clone()
            : null;
    }

    private static JsonDocument? ParseOrNull(string text)
    {
        try { return JsonDocument.Parse(text); }
        catch (JsonException) { return null; }
    }

    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    private static int Count(JsonElement p, string name) =>
        p.ValueKind == JsonValueKind.Object && p.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.GetArrayLength()
            : 0;

    private static async Task<string?> ReceiveAsync(WebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var r = await ws.ReceiveAsync(buffer, ct);
                if (r.MessageType == WebSocketMessageType.Close) return null;
                message.Write(buffer, 0, r.Count);
                if (r.EndOfMessage) return Encoding.UTF8.GetString(message.ToArray());
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
            return null;
        }
    }

    private static Task SendTextAsync(WebSocket ws, string text) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>Runs a send in the background; a socket that went away only ends it.</summary>
    private static void Guard(Connection conn, Func<Task> work) => _ = Task.Run(async () =>
    {
        try { await work(); }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or InvalidOperationException)
        {
            Out.Line($"[ws {conn.Id}] send failed: {ex.Message}");
        }
    });

    private sealed class Run(string requestId)
    {
        public string RequestId { get; } = requestId;
        public CancellationTokenSource Cts { get; } = new();
        public Stopwatch Clock { get; } = Stopwatch.StartNew();
    }

    private sealed record PendingBatch(Run Run, string ToolCallId, int OpCount);

    private sealed class Connection(WebSocket socket, Account account, string id)
    {
        private readonly SemaphoreSlim _send = new(1, 1);
        public WebSocket Socket { get; } = socket;
        public Account Account { get; } = account;
        public string Id { get; } = id;
        public object Lock { get; } = new();
        public Run? Run { get; set; }
        public int Counter { get; set; }
        public Dictionary<string, PendingBatch> Pending { get; } = new();

        /// <summary>Claims the end of a run: true once, for the run still current.</summary>
        public bool TryEnd(Run run)
        {
            lock (Lock) return Run == run && TakeRun() is not null;
        }

        public Run? TakeRun()
        {
            lock (Lock)
            {
                var run = Run;
                Run = null;
                return run;
            }
        }

        public Task NotifyAsync(string method, object @params) =>
            SendAsync(JsonSerializer.Serialize(new { jsonrpc = "2.0", method, @params }, Json));

        public async Task SendAsync(string json)
        {
            await _send.WaitAsync();
            try
            {
                if (Socket.State == WebSocketState.Open) await SendTextAsync(Socket, json);
            }
            finally { _send.Release(); }
        }
    }
}
