namespace DalnoRel.Server.Ops;

/// <summary>
/// One failing side of a pair row. An unconvertible side carries its <see cref="Conversion"/>;
/// an unsupported-kind side may carry <c>is_valid</c>/<c>is_solid</c> plus the
/// <c>face_count</c>/<c>definition_object_count</c> counts where countable. Always carries
/// <c>geometry_type</c> and <c>reason_code</c>.
/// </summary>
internal sealed class UnsupportedSide
{
    /// <summary>
    /// GeometryType and ReasonCode are always written to the wire and the log even when left at
    /// their empty defaults.
    /// </summary>
    internal string GeometryType { get; init; } = "";
    internal string ReasonCode { get; init; } = "";
    internal string? Conversion { get; init; }
    internal bool? IsValid { get; init; }
    internal bool? IsSolid { get; init; }
    internal int? FaceCount { get; init; }
    internal int? DefinitionObjectCount { get; init; }

    /// <summary>Named field set: side, geometry_type, reason_code, conversion, is_valid, is_solid, face_count, definition_object_count.</summary>
    internal Dictionary<string, object?> ToWire(string side)
    {
        var wire = new Dictionary<string, object?>
        {
            [WireKeys.Side] = side,
            ["geometry_type"] = GeometryType,
            [WireKeys.ReasonCode] = ReasonCode,
        };
        // Optional fields are only emitted when set, so absent and false/zero stay distinguishable
        // on the wire.
        if (Conversion is not null) wire["conversion"] = Conversion;
        if (IsValid is bool valid) wire["is_valid"] = valid;
        if (IsSolid is bool solid) wire["is_solid"] = solid;
        if (FaceCount is int faceCount) wire["face_count"] = faceCount;
        if (DefinitionObjectCount is int definitionCount) wire["definition_object_count"] = definitionCount;
        return wire;
    }

    /// <summary>Compact log fields for an unsupported-geometry or adapt_failed
    /// marker: <c>geometry_type</c> and <c>reason_code</c> always; <c>conversion_type</c> when the
    /// failed conversion step is known; <c>tool_call_step_id</c> when given. The
    /// is_valid/is_solid flags stay wire-only.</summary>
    internal Dictionary<string, object?> ToLogFields(string toolCallStepId)
    {
        var fields = new Dictionary<string, object?>
        {
            ["geometry_type"] = GeometryType,
            ["reason_code"] = ReasonCode,
        };
        if (Conversion is not null) fields["conversion_type"] = Conversion;
        // Both null and empty step ids omit the key.
        if (!string.IsNullOrEmpty(toolCallStepId)) fields["tool_call_step_id"] = toolCallStepId;
        return fields;
    }
}

/// <summary>
/// Reason codes for <see cref="UnsupportedSide.ReasonCode"/>. <c>non_physical</c> marks a
/// definition with no geometry to test.
/// </summary>
internal static class UnsupportedReasons
{
    internal const string UnsupportedKind = "unsupported_kind";
    internal const string AdaptFailed = "adapt_failed";
    internal const string CopyFailed = "copy_failed";
    internal const string NonPhysical = "non_physical";

    /// <summary>
    /// Picks the pair's reason by rank: non_physical outranks unsupported_kind outranks
    /// adapt_failed outranks copy_failed; on a tie the first side's reason wins. Throws when
    /// neither side failed.
    /// </summary>
    internal static string PairReason(string? reasonA, string? reasonB)
    {
        // >= lets side a win ties, including when both are null, which then throws below.
        string? winner = Rank(reasonA) >= Rank(reasonB) ? reasonA : reasonB;
        return winner ?? throw new ArgumentException("Neither side of the pair failed.");
    }

    // An unknown code throws rather than silently ranking below the known ones.
    private static int Rank(string? reason) => reason switch
    {
        CopyFailed => 1,
        AdaptFailed => 2,
        UnsupportedKind => 3,
        NonPhysical => 4,
        null => 0,
        _ => throw new ArgumentOutOfRangeException(nameof(reason), reason, "Unknown unsupported reason."),
    };
}

/// <summary>
/// A side that arrived unconvertible, carried as plain data with the input it came from.
/// </summary>
/// <param name="Input">The pair input the failed conversion belongs to.</param>
/// <param name="Conversion">The failed step name.</param>
internal readonly record struct FailedConversion(PairInput Input, string Conversion)
{
    /// <summary>
    /// Always builds an adapt_failed side, with no is_solid or counts.
    /// </summary>
    internal UnsupportedSide Describe(string geometryType, bool isValid) => new()
    {
        GeometryType = geometryType,
        ReasonCode = UnsupportedReasons.AdaptFailed,
        Conversion = Conversion,
        IsValid = isValid,
    };
}

/// <summary>
/// Shapes the <c>unsupported</c> pair row from its unsupported sides:
/// the named field set is status, a, b, and unsupported_sides.
/// </summary>
internal static class UnsupportedPairRows
{
    /// <summary>
    /// Builds the row with each failing side's wire object, in a,b order, inside
    /// <c>unsupported_sides</c>. At least one side must fail.
    /// </summary>
    internal static Dictionary<string, object?> Build(
        string idA, UnsupportedSide? sideA, string idB, UnsupportedSide? sideB)
    {
        // A row with no failing side would contradict its unsupported status, so it is rejected
        // here.
        if (sideA is null && sideB is null)
            throw new ArgumentException("An unsupported pair row needs at least one failing side.");

        var sides = new List<Dictionary<string, object?>>(2);
        // Order is a then b, so unsupported_sides has at most two entries, listed in side order.
        if (sideA is not null) sides.Add(sideA.ToWire("a"));
        if (sideB is not null) sides.Add(sideB.ToWire("b"));

        return new Dictionary<string, object?>
        {
            [WireKeys.Status] = WireKeys.StatusUnsupported,
            ["a"] = idA,
            ["b"] = idB,
            ["unsupported_sides"] = sides,
        };
    }

    /// <summary>
    /// Builds the unsupported row from a <see cref="PairInput"/>: exactly one failing side per
    /// this path — adapt failures land in the a-slot, everything else in the b-slot.
    /// </summary>
    internal static Dictionary<string, object?> BuildForInput(
        string idFirst, string idSecond, PairInput input, UnsupportedSide side) =>
        input == PairInput.First
            ? Build(idFirst, side, idSecond, null)
            : Build(idFirst, null, idSecond, side);
}

/// <summary>
/// The warning for a definition contributing no meshable geometry, emitted as
/// DEFINITION_GEOMETRY_EMPTY with one line per reason.
/// </summary>
internal static class EmptyDefinitionWarnings
{
    /// <summary>
    /// These reason strings are also SortedDictionary keys below, so their ordinal order fixes the
    /// emit order.
    /// </summary>
    internal const string EventCode = "DEFINITION_GEOMETRY_EMPTY";
    internal const string NoMeshableContent = "no_meshable_content";
    internal const string MeshBuildFailed = "mesh_build_failed";

    /// <summary>
    /// mesh_build_failed when the geometry has meshable content the mesh build could not cover;
    /// no_meshable_content when there is no testable content at all.
    /// </summary>
    internal static string ReasonFor(bool hasMeshableContent) =>
        hasMeshableContent ? MeshBuildFailed : NoMeshableContent;

    /// <summary>
    /// Groups empty reasons into ONE event line per distinct reason with a <c>definition_count</c>,
    /// in ordinal reason order, so a large batch cannot flood the log.
    /// </summary>
    internal static void Report(IEnumerable<string> reasons, Action<PluginLogEvent> warn)
    {
        var counts = new SortedDictionary<string, int>(StringComparer.Ordinal);
        // Duplicate reasons accumulate; any string is accepted, not only the two constants.
        foreach (var reason in reasons) counts[reason] = counts.TryGetValue(reason, out int n) ? n + 1 : 1;
        foreach (var (reason, count) in counts)
            warn(new PluginLogEvent(EventCode, new Dictionary<string, object?>
            {
                ["reason_code"] = reason,
                ["definition_count"] = count,
            }));
    }
}

/// <summary>
/// Per-run unsupported-geometry warning state, scoped to one collision reply.
/// First occurrence of a geometry type logs; repeats are suppressed.
/// Thread-safe: requests may run on worker threads.
/// </summary>
internal sealed class UnsupportedGeometryReporter
{
    /// <summary>
    /// Scoped to one instance; a fresh reporter per reply resets the dedup.
    /// </summary>
    private readonly string _toolCallStepId;
    private readonly Action<PluginLogEvent> _warn;
    private readonly HashSet<string> _reportedTypes = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    internal UnsupportedGeometryReporter(string toolCallStepId, Action<PluginLogEvent> warn)
    {
        _toolCallStepId = toolCallStepId;
        _warn = warn;
    }

    /// <summary>
    /// Logs the COLLISION_GEOMETRY_UNSUPPORTED event once per geometry type.
    /// non_physical failures are never reported.
    /// </summary>
    internal void Report(UnsupportedSide failure)
    {
        // non_physical is filtered out before the dedup set, so it never consumes a type slot.
        if (failure.ReasonCode == UnsupportedReasons.NonPhysical) return;
        lock (_gate)
        {
            // Only the set update is locked; the warn callback runs outside the lock and may be
            // invoked concurrently for different types.
            if (!_reportedTypes.Add(failure.GeometryType)) return;
        }
        _warn(new PluginLogEvent("COLLISION_GEOMETRY_UNSUPPORTED", failure.ToLogFields(_toolCallStepId)));
    }
}
