using DalnoRel.Server.Models;

namespace DalnoRel.Server;

// Structured signal for the "begin without matching end" scope mismatch.
internal readonly record struct AgentCallbackScopeBalance(int Depth, int UnderflowCount)
{
    /// <summary>
    /// Both counters must be zero; a depth of zero with underflows still counts as unbalanced.
    /// </summary>
    public bool IsBalanced => Depth == 0 && UnderflowCount == 0;
}

// Emits a warning event when a batch ends with an unbalanced agent callback scope.
internal static class AgentScopeBatchEnd
{
    internal static void Check(
        IAgentCallbackScope scope,
        string? batchId,
        BatchTerminalStatus terminalStatus,
        Action<PluginLogEvent> warn)
    {
        // Called once per batch end; the scope hands over its counters here.
        var balance = scope.TakeBalance();
        if (balance.IsBalanced) return;
        // A null batch id is logged as an empty string so the key is always present.
        warn(new PluginLogEvent(
            "AGENT_SCOPE_UNBALANCED",
            new Dictionary<string, object?>
            {
                ["depth_count"] = balance.Depth,
                ["underflow_count"] = balance.UnderflowCount,
                ["batch_id"] = batchId ?? "",
                ["terminal_status"] = terminalStatus.ToString(),
            }));
    }
}
