using Rhino;
using DalnoRel.Server.Models;

namespace DalnoRel.Server;

/// <summary>
/// Formats a drained SceneDiffAccumulator.DrainResult into the grouped
/// scene_diff structure.
///
/// Two-phase design:
///
///   Phase 1 — <see cref="SceneDiffFormatterPhases.Partition"/>
///     Groups raw item records into per-command buckets.
///
///   Phase 2 — <see cref="SceneDiffFormatterPhases.BuildCommandEntries"/> and
///     <see cref="SceneDiffFormatterPhases.BuildPayload"/>
///     Take the partitioned buckets and build the final payload.
///
/// Transform matrix decomposition uses <see cref="TransformDecomposer.Decompose"/>.
/// </summary>
internal static class SceneDiffFormatter
{
    /// <summary>
    /// Formats buffered scene diffs into the final payload.
    ///
    /// The <paramref name="completedCommands"/> lookup maps
    ///
    ///   CommandInstanceId → (CommandName, UserLabel, IsUndo, IsRedo)
    /// </summary>
    public static object Format(
        SceneDiffAccumulator.DrainResult drain,
        Dictionary<string, (string Name, string Label, bool Undo, bool Redo)> completedCommands)
    {
        // The lookups must exist before partitioning, because Partition reads the per-object
        // transform, copy and attribute data from them.
        var (lookups, transformLookup) = BuildLookups(drain);

        var partition = SceneDiffFormatterPhases.Partition(
            drain.Added,
            drain.Removed,
            drain.Modified,
            drain.Attributes,
            lookups);

        var entries = SceneDiffFormatterPhases.BuildCommandEntries(
            partition.CommandDiffs,
            transformLookup,
            completedCommands);

        return SceneDiffFormatterPhases.BuildPayload(
            entries,
            partition,
            drain.LayerChanges,
            drain.GroupChanges,
            drain.BlockDefinitionChanges);
    }

    /// <summary>
    /// Builds transform, copy, and attribute lookups from a drained
    /// accumulator. Also populates the transform-by-command map for
    /// command-level transform association.
    /// </summary>
    private static (DiffLookups Lookups, Dictionary<string, TransformDiffResult> TransformLookup) BuildLookups(
        SceneDiffAccumulator.DrainResult drain)
    {
        // These three maps are rebuilt on every Format call from a single drain; no state carries
        // over between drains.
        var transformLookup = new Dictionary<Guid, TransformDiffResult>();
        var copyLookup = new Dictionary<Guid, bool>();
        var transformByCommand = new Dictionary<string, TransformDiffResult>();

        // Iterates per object, not per record, so a record shared by several objects is decomposed
        // once for each of them.
        foreach (var (objectId, record) in drain.Transforms)
        {
            var transformDiff = TransformDecomposer.Decompose(
                record.MatrixElements, record.IsGripEdit);
            // A null decomposition leaves the object out of the transform lookup, but its copy
            // flag is still recorded below.
            if (transformDiff is not null)
            {
                // Key by each object's own GUID — NOT record.ObjectIds[0].
                transformLookup[objectId] = transformDiff;

                // Associate the FIRST non-null transform with copy source
                // commands.
                if (record.IsCopy
                    && record.CommandInstanceTag is { } sourceTag
                    && !transformByCommand.ContainsKey(sourceTag))
                {
                    // Dictionary order decides which object counts as first, so with several
                    // copied objects under one command the chosen transform is not tied to any
                    // particular object.
                    transformByCommand[sourceTag] = transformDiff;
                }
            }
            // Set whether or not decomposition succeeded, so every drained object id has a copy
            // entry.
            copyLookup[objectId] = record.IsCopy;
        }

        var attrLookup = SceneDiffFormatterPhases.BuildAttrLookup(drain.Attributes);
        return (new DiffLookups(transformLookup, copyLookup, attrLookup), transformByCommand);
    }
}
