using System.Runtime.InteropServices;
using DalnoRel.Server.Ops;

namespace DalnoRel.Server;

/// <summary>
/// Result of comparing the in-memory <see cref="SceneIndex"/> against a fresh disk rescan.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="IndexCount"/> — number of entries currently cached in <see cref="SceneIndex"/>
/// for the doc.
/// </para>
/// <para>
/// <see cref="RescanCount"/> — number of entries produced by the rescan (either the
/// materialised sidecar file or <see cref="OpIndex.BuildSceneIndexFromScratch"/>,
/// depending on which path applied this run).
/// </para>
/// <para>
/// <see cref="MissingFromIndex"/> — UUIDs the rescan returned that the in-memory index does
/// not contain. Realistic causes: undo/redo bypassed Invalidate, delete bypassed Invalidate,
/// Bezier→Line substitution under locked layers (intentional, never adds divergence).
/// </para>
/// <para>
/// <see cref="MissingFromRescan"/> — UUIDs the in-memory index still holds but the rescan
/// did not return.
/// </para>
/// <para>
/// <see cref="BboxMismatch"/> — both sides agree on UUID but report different bounding
/// boxes.
/// </para>
/// <para>
/// <see cref="LayerMismatch"/> — both sides agree on UUID but report different layer names
/// (ChangeObjectAttributes ripple).
/// </para>
/// <para>
/// <see cref="TypeMismatch"/> — both sides agree on UUID but report different object types
/// (Bezier-Line substitution case).
/// </para>
/// <para>
/// <see cref="NameMismatch"/> — both sides agree on UUID but report different explicit
/// object Name field values (trimmed string, empty ⇒ null). Naming is explicit only via
/// <see cref="Server.DalnoRelNaming.NameKey"/>; we intentionally avoid Rhino structure
/// heuristics and stay compatible with multiple RhinoCommon versions.
/// </para>
/// </remarks>
[StructLayout(LayoutKind.Auto)]
public readonly struct SceneIndexDivergence(
    int indexCount,
    int rescanCount,
    int missingFromIndex,
    int missingFromRescan,
    int bboxMismatch,
    int layerMismatch,
    int typeMismatch,
    int nameMismatch)
{
    /// <summary>
    /// Counts are stored exactly as passed in; nothing clamps negatives or checks them against each
    /// other.
    /// </summary>
    public int IndexCount { get; } = indexCount;
    /// <summary>
    /// IndexCount and RescanCount are totals, not divergence, so a mismatch between them alone
    /// never sets HasDivergence.
    /// </summary>
    public int RescanCount { get; } = rescanCount;
    /// <summary>
    /// Each divergence count below feeds HasDivergence with a strictly greater-than-zero test, so
    /// negative values read as no divergence.
    /// </summary>
    public int MissingFromIndex { get; } = missingFromIndex;
    public int MissingFromRescan { get; } = missingFromRescan;
    public int BboxMismatch { get; } = bboxMismatch;
    public int LayerMismatch { get; } = layerMismatch;
    public int TypeMismatch { get; } = typeMismatch;
    public int NameMismatch { get; } = nameMismatch;

    /// <summary>
    /// True iff any divergence count is non-zero. Useful for the trap-log gate in
    /// pass/NoDivergenceLoggedDuringInnocentSession.
    /// </summary>
    public bool HasDivergence =>
        MissingFromIndex > 0
        || MissingFromRescan > 0
        || BboxMismatch > 0
        || LayerMismatch > 0
        || TypeMismatch > 0
        || NameMismatch > 0;
}
