using System.Text.Json.Serialization;

namespace DalnoRel.Server.Models;

/// <summary>
/// The active document as the connector sees it: units, model tolerance and Document Identity.
/// </summary>
public class DocumentContext
{
    [JsonPropertyName("units")]
    public DocumentUnitSystem Units { get; set; } = DocumentUnitSystem.Unset;

    /// <summary>Null when the document's tolerance is not a valid wire tolerance.</summary>
    [JsonPropertyName("tolerance")]
    public double? Tolerance { get; set; }

    [JsonPropertyName("document_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DocumentId { get; set; }
}

/// <summary>
/// Immutable reading of the active document, compared by DocumentInfoTracker to decide what to
/// push. A reference type, so the tracker can swap it with CompareExchange.
/// </summary>
internal sealed record DocumentSnapshot(
    uint SerialNumber,
    DocumentUnitSystem Units,
    double Tolerance,
    string? DocumentId);
