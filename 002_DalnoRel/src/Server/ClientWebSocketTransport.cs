using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DalnoRel.Server;

/// <summary>
/// .NET-binding boundary: the real ClientWebSocket behind IWebSocketTransport. The only file in
/// the plugin server layer that touches System.Net.WebSockets — the session itself is unit-tested
/// against a recording transport.
/// </summary>
internal sealed class ClientWebSocketTransport : IWebSocketTransport, IDisposable
{
    /// <summary>
    /// A single socket instance is used, so after Dispose this transport cannot reconnect. A new
    /// instance is needed.
    /// </summary>
    private readonly ClientWebSocket _ws = new();
    // SendAsync throws on a second concurrent send, so concurrent sends serialize here.
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// The receive buffer is shared across calls, so ReceiveAsync must not run concurrently. Only
    /// sends are serialized by the lock.
    /// </summary>
    private readonly byte[] _receiveBuffer = new byte[8192];

    public ClientWebSocketTransport()
    {
        // Client-side keepalive: a keep-alive frame every interval while connected,
        // so an idle session survives a load balancer's idle timeout.
        _ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
    }

    public WebSocketState State => _ws.State;

    public WebSocketCloseStatus? CloseStatus => _ws.CloseStatus;

    public string? CloseStatusDescription => _ws.CloseStatusDescription;

    public Task ConnectAsync(Uri uri, CancellationToken cancellationToken) =>
        _ws.ConnectAsync(uri, cancellationToken);

    public async Task SendAsync(byte[] bytes, CancellationToken cancellationToken)
    {
        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A send on a socket that is not Open is silently skipped, so frames sent after close
            // are dropped without an exception.
            if (_ws.State == WebSocketState.Open)
            {
                await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public async Task<TransportFrame> ReceiveAsync(CancellationToken cancellationToken)
    {
        using var ms = new MemoryStream();
        // Fragments are accumulated until EndOfMessage, so a message larger than 8192 bytes is
        // reassembled before decoding. A 20000-byte message takes three reads.
        WebSocketReceiveResult result;
        do
        {
            result = await _ws.ReceiveAsync(new ArraySegment<byte>(_receiveBuffer), cancellationToken)
                .ConfigureAwait(false);
            // A Close frame ends the read immediately, and any partial text already buffered is
            // discarded.
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return new TransportFrame(TransportFrameKind.Closed, null);
            }
            ms.Write(_receiveBuffer, 0, result.Count);
        }
        while (!result.EndOfMessage);
        // The frame is decoded as UTF-8 only once it is complete, so a multi-byte character split
        // across fragments decodes correctly.
        return new TransportFrame(TransportFrameKind.Text, Encoding.UTF8.GetString(ms.ToArray()));
    }

    public Task CloseOutputAsync(WebSocketCloseStatus closeStatus, string? statusDescription, CancellationToken cancellationToken) =>
        _ws.CloseOutputAsync(closeStatus, statusDescription, cancellationToken);

    public void Abort() => _ws.Abort();

    /// <summary>
    /// The lock is disposed after the socket. A send still waiting on it may then throw
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        _ws.Dispose();
        _sendLock.Dispose();
    }
}
