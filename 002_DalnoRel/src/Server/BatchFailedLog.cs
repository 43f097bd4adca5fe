using System.Collections.Generic;
using System.Linq;

namespace DalnoRel.Server;

/// <summary>
/// Builds the structured BATCH_FAILED fields: op name, 0-based index, and the resolved typed error
/// code, so bug reports are diagnosable from the log alone.
/// Op names resolve from the request's ops, not a positional registry lookup.
/// </summary>
internal static class BatchFailedLog
{
    /// <summary>Stand-in for the name of an op that is not registered (or unknown).</summary>
    internal const string UnknownOp = "unknown";

    /// <summary>
    /// Resolves each requested op to its registered name through <paramref name="registeredName"/>;
    /// a null or unresolvable op logs <see cref="UnknownOp"/>.
    /// </summary>
    internal static IReadOnlyList<string> ResolveOpNames(
        IEnumerable<string?> requested, System.Func<string?, string?> registeredName) =>
        requested.Select(name => (name == null ? null : registeredName(name)) ?? UnknownOp).ToList();

    /// <summary>
    /// Full detail always: op_index,
    /// error code and phase always; op only when an op index is given, resolved through opNames
    /// with "unknown" for out-of-range entries.
    /// </summary>
    internal static Dictionary<string, object?> ToLogFields(
        string? toolCallStepId, IReadOnlyList<string> opNames, int? opIndex, string errorCode, string phase)
    {
        // The ops list is passed in rather than looked up, so a name always matches the position
        // in this request. For example, opIndex 2 with three names gives names[2].
        IReadOnlyList<string> names = opNames;
        // A missing opIndex is logged as -1, and an empty error code falls back to OP_FAILED, so
        // these fields are never absent.
        var fields = new Dictionary<string, object?>
        {
            ["op_index"] = opIndex ?? -1,
            ["error_code"] = string.IsNullOrEmpty(errorCode) ? "OP_FAILED" : errorCode,
            ["phase"] = phase
        };
        if (opIndex is int index)
        {
            // A negative index or one at or past Count logs "unknown" instead of throwing, so
            // building a log line cannot fail.
            fields["op"] = index >= 0 && index < names.Count
                ? names[index]
                : UnknownOp;
        }
        // An empty step id is treated like null and the key is omitted.
        if (!string.IsNullOrEmpty(toolCallStepId))
        {
            fields["tool_call_step_id"] = toolCallStepId;
        }
        return fields;
    }
}
