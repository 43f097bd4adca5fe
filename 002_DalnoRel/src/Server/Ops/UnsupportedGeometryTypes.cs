namespace DalnoRel.Server.Ops;

/// <summary>
/// Per-run deduplication for unsupported geometry types: the first unsupported-type object produces
/// one warning; later objects of the same type are skipped in that run without repeated warnings.
/// </summary>
internal sealed class UnsupportedGeometryTypes
{
    /// <summary>
    /// Not synchronised, unlike UnsupportedGeometryReporter; each instance must stay on one thread.
    /// </summary>
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);

    /// <summary>
    /// Returns true the first time a given unsupported type is seen in this Run (caller logs warning);
    /// false on repeats (caller skips without logging).
    /// </summary>
    internal bool ShouldWarn(string geometryTypeName) => _seen.Add(geometryTypeName);
}
