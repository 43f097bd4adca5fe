using System.Net.WebSockets;

namespace DalnoRel.Server;

public partial class ServerConnection
{
    /// <summary>
    /// Single send chokepoint for handshake-free frames. The transport serializes concurrent
    /// writes; returns false when the socket is not open or the send failed.
    /// </summary>
    private async Task<bool> SendBytesAsync(byte[] bytes, CancellationToken cancellationToken)
    {
        var transport = _transport;
        if (transport?.State != WebSocketState.Open)
            return false;

        try
        {
            await transport.SendAsync(bytes, cancellationToken).ConfigureAwait(false);
            // The transport skips a send on a socket that closed meanwhile, so re-check it.
            return transport.State == WebSocketState.Open;
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or OperationCanceledException)
        {
            Log.Warn(new PluginLogEvent("WS_SEND_FAILED", new Dictionary<string, object?>
            {
                ["error_type"] = ex.GetType().Name,
            }));
            return false;
        }
    }
}
