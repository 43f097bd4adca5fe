using System.Text.Json.Serialization;

namespace DalnoRel.Server.Models;

/// <summary>
/// The <c>ops/commit</c> result. On failure Error is set and Results holds the ops that ran
/// before it.
/// </summary>
public class BatchResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("run_id")]
    public string? RunId { get; set; }

    [JsonPropertyName("batch_id")]
    public string? BatchId { get; set; }

    [JsonPropertyName("results")]
    public List<OpResult> Results { get; set; } = new();

    [JsonPropertyName("object_summaries")]
    public List<Dictionary<string, object?>>? ObjectSummaries { get; set; }

    /// <summary>Alias name to object ids, as returned by RefStore.ToResponse.</summary>
    [JsonPropertyName("refs")]
    public Dictionary<string, List<string>>? Refs { get; set; }

    [JsonPropertyName("scene_summary")]
    public Dictionary<string, object?>? SceneSummary { get; set; }

    /// <summary>Null until the first warning is added.</summary>
    [JsonPropertyName("warnings")]
    public List<string>? Warnings { get; set; }

    [JsonPropertyName("error")]
    public ErrorInfo? Error { get; set; }

    /// <summary>Wire form from BatchRollbackPolicy.ToWire; null when no rollback was decided.</summary>
    [JsonPropertyName("rollback_status")]
    public string? RollbackStatus { get; set; }

    [JsonPropertyName("finalize_timing")]
    public FinalizeTiming? FinalizeTiming { get; set; }

    /// <summary>True when the finalize deadline cut the object summaries short.</summary>
    [JsonPropertyName("summaries_partial")]
    public bool SummariesPartial { get; set; }

    [JsonPropertyName("inner_ops_final")]
    public List<InnerOpRecord>? InnerOpsFinal { get; set; }
}

public class FinalizeTiming
{
    [JsonPropertyName("elapsed_ms")]
    public long ElapsedMs { get; set; }

    /// <summary>One of <see cref="FinalizeTimingPaths"/>.</summary>
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";
}

/// <summary>
/// A tool call or tool result the batch showed while it ran (see InnerOpRecordTypes), returned so
/// the server can keep the same steps in its history.
/// </summary>
public class InnerOpRecord
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("tool_name")]
    public string ToolName { get; set; } = "";

    [JsonPropertyName("tool_call_id")]
    public string ToolCallId { get; set; } = "";

    [JsonPropertyName("content")]
    public string Content { get; set; } = "";

    /// <summary>Null on a tool call, which has no outcome yet.</summary>
    [JsonPropertyName("status")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public StepStatus? Status { get; set; }

    [JsonPropertyName("parent_tool_call_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ParentToolCallId { get; set; }

    [JsonPropertyName("relevant_ui_selectable_object_ids")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? RelevantUiSelectableObjectIds { get; set; }
}
