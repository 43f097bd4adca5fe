using DalnoRel.Server.Models;

namespace DalnoRel.Server;

// Builders for inner-op records describing agent tool calls and their results.
// An empty parent tool call id is stored as null.
internal static class InnerOpRecords
{
    /// <summary>
    /// The description becomes Content; Status is left unset because a call has no outcome yet.
    /// </summary>
    internal static InnerOpRecord ToolCall(
        string toolName,
        string description,
        string toolCallId,
        string? parentToolCallId) =>
        new()
        {
            Type = "tool_call",
            ToolName = toolName,
            ToolCallId = toolCallId,
            Content = description,
            ParentToolCallId = OmitEmpty(parentToolCallId),
        };

    /// <summary>
    /// The id list is stored as given, so later changes by the caller show up in the record.
    /// </summary>
    internal static InnerOpRecord ToolResult(
        string toolName,
        string toolCallId,
        string content,
        StepStatus status,
        string? parentToolCallId,
        List<string>? selectableObjectIds = null) =>
        new()
        {
            Type = "tool_result",
            ToolName = toolName,
            ToolCallId = toolCallId,
            Content = content,
            Status = status,
            ParentToolCallId = OmitEmpty(parentToolCallId),
            RelevantUiSelectableObjectIds = selectableObjectIds,
        };

    // Treats an empty string as absent.
    private static string? OmitEmpty(string? value) =>
        string.IsNullOrEmpty(value) ? null : value;
}
