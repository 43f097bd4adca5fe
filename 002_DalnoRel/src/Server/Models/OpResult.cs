using System.Text.Json.Serialization;

namespace DalnoRel.Server.Models;

/// <summary>
/// One op's outcome in a batch response. Ids are document object ids as strings; a null list
/// means the op reported none of that kind.
/// </summary>
public class OpResult
{
    /// <summary>Position of the op in the batch; set by the executor, not by the op.</summary>
    [JsonPropertyName("index")]
    public int Index { get; set; }

    [JsonPropertyName("op")]
    public string Op { get; set; } = "";

    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("data")]
    public Dictionary<string, object?>? Data { get; set; }

    [JsonPropertyName("error")]
    public ErrorInfo? Error { get; set; }

    [JsonPropertyName("created_ids")]
    public List<string>? CreatedIds { get; set; }

    [JsonPropertyName("modified_ids")]
    public List<string>? ModifiedIds { get; set; }

    [JsonPropertyName("consumed_ids")]
    public List<string>? ConsumedIds { get; set; }

    /// <summary>The batch alias ("as") the created ids were bound to, if any.</summary>
    [JsonPropertyName("ref")]
    public string? Ref { get; set; }

    /// <summary>
    /// Set when the op changed the document without reporting ids, so rollback still sees the change.
    /// </summary>
    [JsonPropertyName("touched_document")]
    public bool TouchedDocument { get; set; }

    /// <summary>
    /// Set when the op left assets outside the undo record that a rollback keeps.
    /// </summary>
    [JsonPropertyName("kept_on_rollback")]
    public bool KeptOnRollback { get; set; }
}

public class ErrorInfo
{
    [JsonPropertyName("code")]
    public string Code { get; set; } = "";

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    /// <summary>Index of the failing op; null for errors that belong to the whole batch.</summary>
    [JsonPropertyName("op_index")]
    public int? OpIndex { get; set; }
}
