using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using DalnoRel.Server;
using Rhino;
using Rhino.DocObjects;

namespace DalnoRel.Tests;

/// <summary>A WebSocket transport on which the test plays the agent server: the hello is
/// answered with a welcome, frames pushed by the test reach the plug-in, and every frame the
/// plug-in sends is kept.</summary>
internal sealed class FakeTransport : IWebSocketTransport
{
    private readonly Channel<TransportFrame> _incoming = Channel.CreateUnbounded<TransportFrame>();
    public readonly ConcurrentQueue<string> Sent = new();

    public WebSocketState State { get; private set; } = WebSocketState.None;
    public WebSocketCloseStatus? CloseStatus => null;
    public string CloseStatusDescription => "";

    public Task ConnectAsync(Uri uri, CancellationToken cancellationToken)
    {
        // A new connection starts with nothing in flight (e.g. the close of the one before).
        while (_incoming.Reader.TryRead(out _)) { }
        State = WebSocketState.Open;
        return Task.CompletedTask;
    }

    public Task SendAsync(byte[] bytes, CancellationToken cancellationToken)
    {
        var text = Encoding.UTF8.GetString(bytes);
        Sent.Enqueue(text);
        if (text.Contains("\"connect/hello\""))
            Push("{\"type\":\"connect/welcome\",\"payload\":{\"server_version\":\"test\",\"connection_id\":\"c1\",\"protocol_version\":\"9.0.0\"}}");
        return Task.CompletedTask;
    }

    public async Task<TransportFrame> ReceiveAsync(CancellationToken cancellationToken) =>
        await _incoming.Reader.ReadAsync(cancellationToken);

    public void Push(string text) => _incoming.Writer.TryWrite(new TransportFrame(TransportFrameKind.Text, text));

    public Task CloseOutputAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken)
    {
        State = WebSocketState.Closed;
        _incoming.Writer.TryWrite(new TransportFrame(TransportFrameKind.Closed, ""));
        return Task.CompletedTask;
    }

    public void Abort() => State = WebSocketState.Aborted;

    public void Dispose() { }
}

/// <summary>A signed-in session's token, for connections to the fake transport.</summary>
internal sealed class FixedTokenProvider : IAuthTokenProvider
{
    public bool HasSession => true;
    public string Zone => "eu";
    public Task<string> GetAccessTokenAsync() => Task.FromResult("test-token");
    public void InvalidateAccessToken() { }
}

/// <summary>A ServerConnection as the plug-in builds it, connected to a FakeTransport, on a new
/// document: batches go in as `ops/commit` requests and their JSON-RPC responses come back.</summary>
internal sealed class AgentSession : IDisposable
{
    private int _nextId;
    public RhinoDoc Doc { get; }
    public FakeTransport Transport { get; } = new();
    public ServerConnection Connection { get; }

    public AgentSession()
    {
        Doc = TestHost.NewDoc();
        // Built and started on the UI thread, as the plug-in does.
        Connection = TestHost.Ui(() => new ServerConnection(new RhinoUiDispatcher(), new FixedTokenProvider(),
            () => new HelloInfo("1.0.0", "8.0", 0, "win", "2.13.0", "10.0", "stag"), () => null, () => Transport));
        TestHost.Ui(() => Connection.Start("ws://127.0.0.1:1/ws"));
        Assert.True(TestHost.WaitUntil(() => Connection.IsConnected), "handshake did not complete");
    }

    /// <summary>Sends a batch (the params of ops/commit) and returns the whole JSON-RPC response.</summary>
    public JsonElement Send(string batchJson, int timeoutMs = 30000)
    {
        var id = "t" + Interlocked.Increment(ref _nextId);
        Transport.Push($"{{\"jsonrpc\":\"2.0\",\"id\":\"{id}\",\"method\":\"ops/commit\",\"params\":{batchJson}}}");
        string? response = null;
        Assert.True(TestHost.WaitUntil(() => (response = Transport.Sent.FirstOrDefault(s => s.Contains($"\"id\":\"{id}\""))) != null, timeoutMs),
            "no response to " + batchJson);
        return JsonDocument.Parse(response!).RootElement.Clone();
    }

    /// <summary>Sends a batch and returns its BatchResponse (the JSON-RPC result).</summary>
    public JsonElement Commit(string batchJson) => Send(batchJson).GetProperty("result");

    public void Dispose() => TestHost.Ui(() => Connection.BeginShutdown("test_end"));
}

/// <summary>The base of the op tests: an AgentSession on a fresh document for each test, and the
/// helpers that send ops to it and read their results.</summary>
public abstract class OpsTestBase : IDisposable
{
    private protected readonly AgentSession _s = new();

    public void Dispose() => _s.Dispose();

    /// <summary>Sends the ops as one batch and returns its BatchResponse.</summary>
    private protected JsonElement Run(params string[] ops) => _s.Commit("{\"ops\":[" + string.Join(",", ops) + "]}");

    /// <summary>One op of a batch; its created ids are bound to the ref `as` when given.</summary>
    private protected static string Op(string op, string args, string? @as = null) =>
        @as == null ? $$"""{"op":"{{op}}","args":{{args}}}""" : $$"""{"op":"{{op}}","as":"{{@as}}","args":{{args}}}""";

    /// <summary>Sends the ops as one batch, asserts it succeeded and returns its BatchResponse.</summary>
    private protected JsonElement Ok(params string[] ops)
    {
        var r = Run(ops);
        Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
        return r;
    }

    /// <summary>The ids the op at index `op` of a batch response lists under `kind`; none when it
    /// leaves that list out, as an op that reports none of a kind does.</summary>
    private protected static List<string> Ids(JsonElement r, int op, string kind = "created_ids") =>
        r.GetProperty("results")[op].TryGetProperty(kind, out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().Select(e => e.GetString()!).ToList() : [];

    /// <summary>The data of the op at index `op` of a batch response.</summary>
    private protected static JsonElement Data(JsonElement r, int op) => r.GetProperty("results")[op].GetProperty("data");

    /// <summary>An op target naming one object by its id.</summary>
    private protected static string Target(string id) => $"{{\"ids\":[\"{id}\"]}}";

    private protected RhinoObject? Find(string id) => TestHost.Ui(() => _s.Doc.Objects.FindId(Guid.Parse(id)));
}
