using System;
using System.Collections.Generic;
using DalnoRel.Server.Models;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Shared user-visible warning codes for mass-property degenerate-term
/// guards. Each degenerate term the helpers
/// drop must be observable as a warning-channel entry, never a hard error
/// and never silent.
/// </summary>
internal static class MassPropertyDropWarnings
{
    internal const string NonFiniteCode = "NONFINITE_TERM_DROPPED";
    internal const string NullRegionCode = "BOOLEAN_NULL_REGION_DROPPED";

    internal static void NonFiniteTermsDropped(string op, int count, Action<PluginLogEvent> warn) =>
        Report(NonFiniteCode, op, count, warn);

    internal static void NullRegionsDropped(string op, int count, Action<PluginLogEvent> warn) =>
        Report(NullRegionCode, op, count, warn);

    private static void Report(string code, string op, int count, Action<PluginLogEvent> warn)
    {
        // A zero or negative count emits nothing, so callers may report unconditionally.
        if (count <= 0) return;
        // Only the op name and count are sent; the dropped terms themselves are never included.
        warn(new PluginLogEvent(code, new Dictionary<string, object?>
        {
            ["op"] = op,
            ["dropped_count"] = count,
        }));
    }
}
