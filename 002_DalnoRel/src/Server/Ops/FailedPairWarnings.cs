/*
 * Turns collision rows into warnings. FailedPairTypes yields the pair_type of each row whose
 * status is "failed", and Report counts those names and emits one PluginLogEvent per distinct pair
 * type.
 */
using System;
using System.Collections.Generic;
using DalnoRel.Server.Models;

namespace DalnoRel.Server.Ops;

/// <summary>
/// One PluginLog warning per pair_type that had failed collision rows. Idea
/// 'Clean Intersection Summary Without Compare'.
/// </summary>
internal static class FailedPairWarnings
{
    internal const string EventCode = "COLLISION_INTERSECTION_FAILED";

    internal static void Report(
        IEnumerable<string> failedPairTypes,
        string? toolCallStepId,
        Action<PluginLogEvent> warn)
    {
        // Ordinal sorting fixes the order of the events: failed types ["b", "a", "b"] emit a with
        // 1, then b with 2.
        var counts = new SortedDictionary<string, int>(StringComparer.Ordinal); // lint:allow(no-ordinal)
        foreach (var pairType in failedPairTypes)
            counts[pairType] = counts.TryGetValue(pairType, out var seen) ? seen + 1 : 1;

        foreach (var (pairType, count) in counts)
        {
            var details = new Dictionary<string, object?>
            {
                ["pair_type"] = pairType,
                ["failed_count"] = count,
            };
            if (!string.IsNullOrEmpty(toolCallStepId))
                details["tool_call_step_id"] = toolCallStepId;
            warn(new PluginLogEvent(EventCode, details));
        }
    }

    internal static IEnumerable<string> FailedPairTypes(IEnumerable<Dictionary<string, object?>> rows)
    {
        foreach (var row in rows)
        {
            // FailedPairTypes is lazy, so this check and the throw below run only as the caller
            // enumerates the rows; a failed row without a string pair_type throws at that point.
            if (!row.TryGetValue("status", out var status) || !Equals(status, "failed"))
                continue;
            if (!row.TryGetValue("pair_type", out var pairType) || pairType is not string name)
                throw new System.Diagnostics.UnreachableException(
                    "A failed collision row has no pair_type.");
            yield return name;
        }
    }
}
