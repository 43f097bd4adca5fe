using System.Text.Json.Serialization;

namespace DalnoRel.Server.Models;

// Moved from 001_DalnoRelServer/src/Models/ProtocolModels.cs and ContextUsagePayload.cs.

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

    /// <summary>
    /// Agent step this batch belongs to; registered with the batch's undo record. Null means no step.
    /// </summary>
    [JsonPropertyName("step_number")]
    public int? StepNumber { get; set; }

    /// <summary>
    /// Optional layer and color fill-in for created geometry, read by BatchDefaults.From.
    /// </summary>
    [JsonPropertyName("defaults")]
    public Dictionary<string, object?>? Defaults { get; set; }

    [JsonPropertyName("ops")]
    public List<OpRequest> Ops { get; set; }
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

    /// <summary>
    /// Shown as the op's tool-call text while it runs and after it succeeds.
    /// </summary>
    [JsonPropertyName("description")]
    public string Description { get; set; } = "";
}

public class WelcomePayload
{
    [JsonPropertyName("server_version")]
    public string ServerVersion { get; set; } = "";

    [JsonPropertyName("connection_id")]
    public string ConnectionId { get; set; } = "";

    [JsonPropertyName("protocol_version")]
    public string ProtocolVersion { get; set; } = "";

    /// <summary>
    /// Omitted when null; its presence tells the plugin a different version is expected.
    /// </summary>
    [JsonPropertyName("required_plugin_version")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RequiredPluginVersion { get; set; }
}

/// <summary>
/// C&rarr;P: <c>context_usage</c>. Drives the conversation chrome's
/// fill-ratio bar. Field names follow the wire schema verbatim &mdash;
/// snake_case.
/// </summary>
public class ContextUsagePayload
{
    /// <summary>
    /// The wire name in each attribute is the contract; renaming a property is safe, changing the
    /// attribute string breaks deserialization.
    /// </summary>
    [JsonPropertyName("total_tokens")] public int TotalTokens { get; set; }
    [JsonPropertyName("context_window_tokens")] public int ContextWindowTokens { get; set; }
    /// <summary>
    /// Sent as its own field rather than recomputed, so it arrives as the sender computed it; a
    /// zero window cannot cause a division here.
    /// </summary>
    [JsonPropertyName("fill_ratio")] public double FillRatio { get; set; }
    /// <summary>
    /// Initialised so a message without a breakdown still yields a non-null object with all counts
    /// zero.
    /// </summary>
    [JsonPropertyName("breakdown")] public ContextUsageBreakdownPayload Breakdown { get; set; } = new();
    /// <summary>
    /// Null when the sender omits it; the ring then keeps its own thresholds.
    /// </summary>
    [JsonPropertyName("thresholds")] public ContextUsageThresholdsPayload? Thresholds { get; set; }
}
