using Rhino.DocObjects;
using DalnoRel.Server.Models;

namespace DalnoRel.Server;

/// <summary>
/// All per-object transform, copy, and attribute lookups derived from a single
/// drained <see cref="SceneDiffAccumulator.DrainResult"/>.
///
/// Constructed by <c>SceneDiffFormatter.BuildLookups</c>
/// from the drained record and passed through the formatter phases.
/// </summary>
internal readonly struct DiffLookups
{
    /// <summary>
    /// Holds references, not copies; the dictionaries are shared with whoever built them.
    /// </summary>
    public DiffLookups(
        Dictionary<Guid, TransformDiffResult> transformLookup,
        Dictionary<Guid, bool> copyLookup,
        Dictionary<Guid, RawAttributeDiff> attrLookup)
    {
        TransformLookup = transformLookup;
        CopyLookup = copyLookup;
        AttrLookup = attrLookup;
    }

    /// <summary>
    /// Has no entry for an object whose matrix failed to decompose, so callers must handle a
    /// missing key.
    /// </summary>
    public Dictionary<Guid, TransformDiffResult> TransformLookup { get; }
    /// <summary>
    /// Holds an entry for every object in the drained transforms, including those absent from
    /// TransformLookup.
    /// </summary>
    public Dictionary<Guid, bool> CopyLookup { get; }

    /// <summary>
    /// Per-object attribute diff lookup. Built by
    /// <see cref="SceneDiffFormatterPhases.BuildAttrLookup"/>.
    /// </summary>
    public Dictionary<Guid, RawAttributeDiff> AttrLookup { get; }
}

/// <summary>
/// Intermediate bucket set produced by <see cref="SceneDiffFormatterPhases.Partition"/>.
/// Items are grouped by command instance, with any ungrouped leftovers
/// collected separately.
/// </summary>
internal sealed class DiffPartition
{
    /// <summary>Per-command bucket of added / removed / modified items.</summary>
    public Dictionary<string, CommandBucket> CommandDiffs { get; } = new();

    /// <summary>Items with no command attribution (ungrouped adds).</summary>
    public List<object> UngroupedAdded { get; } = new();

    /// <summary>Items with no command attribution (ungrouped removes).</summary>
    public List<string> UngroupedRemoved { get; } = new();

    /// <summary>Items with no command attribution (ungrouped modifies).</summary>
    public List<object> UngroupedModified { get; } = new();
}

/// <summary>
/// Per-command bucket produced during partitioning.
/// </summary>
internal sealed class CommandBucket
{
    /// <summary>
    /// Holds whatever objects Partition produces for added items; the element type is not fixed
    /// here.
    /// </summary>
    public List<object> Added { get; } = new();
    /// <summary>
    /// Removed items are kept only as id strings; the command tag that grouped them is the
    /// dictionary key and is not stored again.
    /// </summary>
    public List<string> Removed { get; } = new();
    public List<object> Modified { get; } = new();

    /// <summary>
    /// True when undo is available for this command instance.
    /// </summary>
    public bool HasUndo { get; set; }

    /// <summary>
    /// True when redo is available for this command instance.
    /// </summary>
    public bool HasRedo { get; set; }
}
