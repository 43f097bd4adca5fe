/*
 * Carries a finished batch operation's identity, status, error text and optional selectable object
 * ids.
 */
using DalnoRel.Server.Models;

namespace DalnoRel.Server;

/// <summary>Emitted when a batch operation finishes.</summary>
internal sealed class BatchOpCompleted
{
    public BatchOpIdentity Op { get; set; } = null!;
    /// <summary>
    /// Defaults to Ok unless the emitter sets another status.
    /// </summary>
    public StepStatus Status { get; set; } = StepStatus.Ok;
    public string ErrorContent { get; set; } = "";
    public List<string>? SelectableObjectIds { get; set; }
}
