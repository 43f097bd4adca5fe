using System.Text.Json.Serialization;

namespace DalnoRel.Server.Models;

public class BatchRequest
{
    [JsonPropertyName("batch_id")]
    public string? BatchId { get; set; }

    [JsonPropertyName("undo_name")]
    public string? UndoName { get; set; }

    /// <summary>
    /// Omitted from output when null, so senders that have no parent call id emit no key.
    /// </summary>
    [JsonPropertyName("ui_parent_tool_call_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? UiParentToolCallId { get; set; }

    [JsonPropertyName("ops")]
    public List<OpRequest> Ops { get; set; } = new();
}

public class OpRequest
{
    /// <summary>
    /// Optional alias under which later ops in the same batch can refer to this op's result.
    /// </summary>
    [JsonPropertyName("as")]
    public string? As { get; set; }

    [JsonPropertyName("op")]
    public string Op { get; set; } = "";

    /// <summary>
    /// Values stay untyped, holding raw JSON values as deserialized; ops convert them through
    /// ArgHelper.
    /// </summary>
    [JsonPropertyName("args")]
    public Dictionary<string, object?> Args { get; set; } = new();
}

// ---- Payloads -----------------------------------------------------------

public class HelloPayload
{
    [JsonPropertyName("plugin_version")]
    public string PluginVersion { get; set; } = "";

    /// <summary>
    /// The default protocol version is sent unless overwritten.
    /// </summary>
    [JsonPropertyName("protocol_version")]
    public string ProtocolVersion { get; set; } = "2.0.0";

    [JsonPropertyName("rhino_version")]
    public string RhinoVersion { get; set; } = "";

    [JsonPropertyName("rhino_sr")]
    public int RhinoSr { get; set; }

    [JsonPropertyName("platform")]
    public string Platform { get; set; } = "";

    [JsonPropertyName("eto_version")]
    public string EtoVersion { get; set; } = "";

    [JsonPropertyName("dotnet_version")]
    public string DotnetVersion { get; set; } = "";

    [JsonPropertyName("build_config")]
    public string BuildConfig { get; set; } = "";

    [JsonPropertyName("units")]
    public string Units { get; set; } = "";

    [JsonPropertyName("tolerance")]
    public double Tolerance { get; set; }

    [JsonPropertyName("document_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DocumentId { get; set; }

    /// <summary>
    /// Carries the connection token in plain JSON, so it should not be logged with the rest of the
    /// payload.
    /// </summary>
    [JsonPropertyName("token")]
    public string Token { get; set; } = "";
}

public class WelcomePayload
{
    [JsonPropertyName("server_version")]
    public string ServerVersion { get; set; } = "";

    [JsonPropertyName("connection_id")]
    public string ConnectionId { get; set; } = "";

    /// <summary>
    /// Omitted when null; its presence tells the plugin a different version is expected.
    /// </summary>
    [JsonPropertyName("required_plugin_version")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RequiredPluginVersion { get; set; }
}

public class VersionRequiredPayload
{
    [JsonPropertyName("required_plugin_version")]
    public string RequiredPluginVersion { get; set; } = "";
}

public class TextPayload
{
    [JsonPropertyName("content")]
    public string Content { get; set; } = "";
}
