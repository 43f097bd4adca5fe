/*
 * Plain data classes exchanged as JSON with System.Text.Json, whose property names map to
 * snake_case keys. HelloPayload describes the client's plugin, host, platform, units and
 * tolerance, plus a token. VersionRequiredPayload carries the plugin version the other side needs.
 * TextPayload wraps a single content string. Unset strings default to empty, so they are written
 * as "" rather than null.
 */
using System.Text.Json.Serialization;

namespace DalnoRel.Server.Models;

// ---- Payloads -----------------------------------------------------------

public class HelloPayload
{
    [JsonPropertyName("plugin_version")]
    public string PluginVersion { get; set; } = "";

    [JsonPropertyName("protocol_version")]
    public string ProtocolVersion { get; set; } = "2.0.0";

    [JsonPropertyName("rhino_version")]
    public string RhinoVersion { get; set; } = "";

    /// <summary>
    /// Being a non-nullable int, this reads as 0 when the key is absent from incoming JSON.
    /// </summary>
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

    /// <summary>
    /// DocumentId is the only nullable member here; when it is null the key is left out of written
    /// JSON rather than written as null.
    /// </summary>
    [JsonPropertyName("document_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DocumentId { get; set; }

    [JsonPropertyName("token")]
    public string Token { get; set; } = "";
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
