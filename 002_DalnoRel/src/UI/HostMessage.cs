/*
 * Host message envelope, serialized to JSON as "type" and "data" fields.
 */
using System.Text.Json.Serialization;
namespace DalnoRel.UI;
public sealed record HostMessage(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("data")] object? Data = null
);
