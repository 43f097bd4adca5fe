using System.Collections.Generic;

namespace DalnoRel.Server;

/// <summary>
/// Log fields for a connection becoming ready, with the open_trigger field omitted when
/// there is no trigger evidence (absence must mean unknown_trigger_unavailable, never bucketed
/// as a flag open).
/// </summary>
internal sealed record ConnectionEstablishedFields(Dictionary<string, object?> Fields, bool TriggerMissing)
{
    /// <summary>
    /// Builds the fields: open_trigger is present only when a trigger is given. TriggerMissing is
    /// true exactly when no trigger evidence exists.
    /// </summary>
    public static ConnectionEstablishedFields Build(
        int reconnectAttempts, PanelOpenTrigger? trigger, bool isFirstConnect)
    {
        // Both fields are always present, whatever the trigger.
        var fields = new Dictionary<string, object?>
        {
            ["reconnect_attempts"] = reconnectAttempts,
            ["is_first_connect"] = isFirstConnect
        };
        // open_trigger is added only when a trigger exists. An absent trigger leaves the key out
        // rather than writing null.
        if (trigger is { } t)
        {
            fields["open_trigger"] = PanelOpenTriggers.ToWire(t);
        }

        // TriggerMissing mirrors the absence of the open_trigger key, so callers can tell an
        // unknown trigger apart from a real one.
        return new ConnectionEstablishedFields(fields, trigger is null);
    }
}
