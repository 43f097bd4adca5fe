using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalnoRel.Server.Models;

/// <summary>
/// One inbound JSON-RPC 2.0 frame after the handshake. A non-null Id makes it a request the
/// plug-in answers; without one it is a notification. Params stays raw for the handler.
/// </summary>
public class JsonRpcEnvelope
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("method")]
    public string? Method { get; set; }

    [JsonPropertyName("params")]
    public JsonElement? Params { get; set; }
}

/// <summary>
/// The "error" member of a JSON-RPC response; codes are listed in JsonRpcErrorCodes.
/// </summary>
public class JsonRpcError
{
    [JsonPropertyName("code")]
    public int Code { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";
}

/// <summary>
/// Handshake frame {type, payload}; used only before the welcome, not JSON-RPC.
/// </summary>
public class HandshakeEnvelope
{
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("payload")]
    public JsonElement? Payload { get; set; }
}

/// <summary>
/// Payload of connect/error. RetryAfterMs is null when the server gives no delay hint.
/// </summary>
public class ConnectErrorPayload
{
    [JsonPropertyName("code")]
    public string? Code { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("retry_after_ms")]
    public long? RetryAfterMs { get; set; }
}
