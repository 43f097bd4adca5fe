using System;
using System.Collections.Generic;
using DalnoRel.Server;
using DalnoRel.Server.Models;

namespace DalnoRel.UI
{
    /// <summary>
    /// Resolves the display status for a replayed <c>tool_result</c>. An absent status means the
    /// record predates the explicit-status fix, so we must not silently favour success.
    /// </summary>
    internal static class ReplayStatus
    {
        internal static StepStatus? Resolve(ReplayMessagePayload msg, Action<PluginLogEvent> warn)
        {
            // An explicit status always wins, whatever the message type.
            if (msg.Status is { } status)
                return status;
            if (msg.Type != "tool_result")
                return null;

            warn(new PluginLogEvent(
                "DISPLAY_RECORD_STATUS_MISSING",
                new Dictionary<string, object>
                {
                    ["tool_call_id"] = msg.ToolCallId ?? "absent",
                }));
            // Missing tool_result status shows as Warning, neither success nor failure, and is
            // logged once per record.
            return StepStatus.Warning;
        }
    }
}
