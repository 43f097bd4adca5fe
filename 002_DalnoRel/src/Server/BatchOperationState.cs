namespace DalnoRel.Server;

/// <summary>Logical tool identity for batch progress display.</summary>
internal sealed class BatchOpIdentity
{
    public string ToolName { get; set; } = "";
    public string Description { get; set; } = "";
    public string ToolCallId { get; set; } = "";
    /// <summary>
    /// Defaults to an empty string, not null, when there is no parent tool call.
    /// </summary>
    public string ParentToolCallId { get; set; } = "";
}

/// <summary>Emitted when a logical batch operation begins executing a concrete command.</summary>
internal sealed class BatchOpStarted
{
    /// <summary>
    /// The null-forgiving default means the creator must always set Op.
    /// </summary>
    public BatchOpIdentity Op { get; set; } = null!;
}
