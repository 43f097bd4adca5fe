using System.Text.Json.Serialization;

namespace DalnoRel.Server.Models;

/// <summary>
/// Plugin &rarr; sidecar: bytes of a captured viewport image plus the
/// metadata the sidecar uses to register it as a conversation artefact.
///
/// <para>The {@code view} and {@code display_mode} fields are best-effort
/// and may be empty strings when the plugin can't determine them from the
/// live viewport state.</para>
/// </summary>
public class ViewportCapturePayload
{
    /// <summary>
    /// Base64-encoded image bytes.
    /// </summary>
    [JsonPropertyName("image_base64")]
    public string ImageBase64 { get; set; } = "";

    /// <summary>
    /// Active camera view name &mdash; e.g. {@code "Perspective"},
    /// {@code "Top"}, {@code "Front"}, {@code "Right"}. May be empty.
    /// </summary>
    [JsonPropertyName("view")]
    public string View { get; set; } = "";

    /// <summary>
    /// Display mode &mdash; e.g. {@code "Shaded"}, {@code "Wireframe"},
    /// {@code "Rendered"}. May be empty.
    /// </summary>
    [JsonPropertyName("display_mode")]
    public string DisplayMode { get; set; } = "";
}
