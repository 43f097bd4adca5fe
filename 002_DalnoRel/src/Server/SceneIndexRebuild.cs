namespace DalnoRel.Server;

/// <summary>
/// Rebuild orchestration for the scene index. The pure pieces (the per-object
/// projection loop, the out-of-range guard) are split out here so they are
/// unit-testable; <see cref="Run"/> wires them to the scan and the log callbacks.
///
/// A rebuild only ever activates AFTER the scan returns: the index keeps its
/// previous contents for the entire scan, so a throw mid-scan can never leave
/// a half-rebuilt index.
/// </summary>
internal static class SceneIndexRebuild
{
    // The stable event identifiers carried in the log. Never rename these.
    internal const string DocumentOpenTrigger = "document_open";
    internal const string UndoRedoTrigger = "undo_redo";
    internal const string ReferenceReadTrigger = "reference_read";

    internal const string DocumentOpenRecoveredTrigger = "document_open_recovered";

    // Object IDs carried on a drift log line. Small and diagnostic only.
    internal const int RebuildSampleIdCount = 5;

    /// <summary>
    /// Runs <paramref name="project"/> over every item, keeping the entries it
    /// produces and counting/classifying the ones that throw instead of failing the
    /// whole scan (one malformed object must not blank the index). A null projection
    /// result means "skip this object".
    /// </summary>
    internal static SceneIndexCollection CollectEntries<T>(
        System.Collections.Generic.IEnumerable<T> items,
        System.Func<T, SceneIndexEntry?> project)
    {
        var entries = new System.Collections.Generic.List<SceneIndexEntry>();
        var failed = 0;
        string? firstErrorType = null;
        foreach (var item in items)
        {
            try
            {
                var entry = project(item);
                if (entry is not null) { entries.Add(entry.Value); }
            }
            catch (System.Exception ex)
            {
                failed++;
                // Only the first failure's exception type is kept; later failures still add to the
                // count but never overwrite it.
                firstErrorType ??= ex.GetType().Name;
            }
        }

        // Zero entries with zero failures means an empty source; zero entries with failures means
        // every object threw.
        return new SceneIndexCollection(entries, failed, firstErrorType);
    }

    /// <summary>True when an object belongs in the index at all.</summary>
    internal static bool IsIndexedLayer(
        System.Guid id, bool isDeleted, bool isReference)
    {
        // An empty ID is treated like a deleted object, so an object with no identity never gets
        // an index entry.
        return id != System.Guid.Empty && !isDeleted && !isReference;
    }

    /// <summary>
    /// Applies an incremental fact to an already-created index without scanning.
    /// Deleted and reference objects have no scene-index identity; removing their
    /// ID covers becoming ineligible after an earlier event.
    /// </summary>
    internal static void SyncLayer(
        SceneIndex index, SceneIndexLayer layer,
        bool isDeleted, bool isReference)
    {
        if (IsIndexedLayer(layer.Id, isDeleted, isReference))
        {
            index.UpsertLayer(layer);
        }
        else
        {
            // The removal runs even when the ID was never indexed, so an object that becomes
            // deleted or reference after an earlier upsert gets dropped.
            index.RemoveLayer(layer.Id);
        }
    }

    /// <summary>
    /// The range is half-open: a count of 3 accepts 0, 1 and 2 and rejects 3; a count of zero
    /// rejects every index.
    /// </summary>
    internal static bool IsLayerIndexInRange(int layerIndex, int layerCount)
        => layerIndex >= 0 && layerIndex < layerCount;

    /// <summary>
    /// The full rebuild: scan, compare (log only), activate, log.
    /// </summary>
    internal static void Run(
        SceneIndex index,
        string triggerCode,
        System.Func<SceneIndexScan> scan,
        bool logDrift,
        System.Action<PluginLogEvent> info,
        System.Action<PluginLogEvent> warn)
    {
        SceneIndexScan scanned;
        SceneIndexComparison? comparison;
        try
        {
            // The drift comparison below has to run before ReplaceAll, or it would compare the
            // scan with itself.
            scanned = scan();

            // What was indexed before is compared to what the scan produced.
            comparison = logDrift
                ? index.CompareAll(scanned.Entries, RebuildSampleIdCount)
                : null;

            // Activate only after the scan completed, so the previous contents stay
            // live for its whole duration and a throw above leaves them untouched.
            index.ReplaceAll(scanned.Layers, scanned.Entries);
        }
        catch (System.Exception ex)
        {
            // The index keeps its previous contents.
            warn(new PluginLogEvent(
                "SCENE_INDEX_REBUILD_FAILED",
                new System.Collections.Generic.Dictionary<string, object>
                {
                    ["trigger_type"] = triggerCode,
                    ["error_type"] = ex.GetType().Name,
                }));
            // Returning here skips both the skipped-objects warning and the rebuilt log, so a
            // failed run only logs the failure.
            return;
        }

        // Per-object failures do not abort the rebuild; the entries that projected are activated
        // and the failures are reported separately.
        if (scanned.FailedObjectCount > 0)
        {
            warn(SkippedEvent(triggerCode, scanned));
        }

        LogRebuilt(index, triggerCode, scanned, comparison, info, warn);
    }

    private static PluginLogEvent SkippedEvent(string triggerCode, SceneIndexScan scan)
        => new PluginLogEvent(
            "SCENE_INDEX_OBJECTS_SKIPPED",
            new System.Collections.Generic.Dictionary<string, object>
            {
                ["trigger_type"] = triggerCode,
                ["failed_object_count"] = scan.FailedObjectCount,
                ["error_type"] = scan.FirstErrorType ?? "unknown",
            });

    private static void LogRebuilt(
        SceneIndex index,
        string triggerCode,
        SceneIndexScan scan,
        SceneIndexComparison? comparison,
        System.Action<PluginLogEvent> info,
        System.Action<PluginLogEvent> warn)
    {
        // The comparison's fields are used as the base, so the keys set below overwrite any of the
        // same name.
        var fields = comparison?.ToLogFields()
            ?? new System.Collections.Generic.Dictionary<string, object>(
                System.StringComparer.Ordinal);
        fields["trigger_type"] = triggerCode;
        // The count is read after ReplaceAll, so it reflects the new contents, not the scanned
        // item count.
        fields["object_count"] = index.Count;
        fields["bbox_ms"] = scan.BboxMs;
        var evt = new PluginLogEvent("SCENE_INDEX_REBUILT", fields);
        // Drift is logged at warning level only when a comparison ran and found a difference; with
        // logDrift off the event is always info.
        if (comparison is not null && comparison.HasDifference)
        {
            warn(evt);
        }
        else
        {
            info(evt);
        }
    }

    internal static string TriggerCode(UserMessageTrigger trigger)
        => trigger switch
        {
            UserMessageTrigger.Message => "user_message",
            UserMessageTrigger.AskAnswer => "ask_answer",
            UserMessageTrigger.VoiceSubmit => "voice_submit",
            _ => "unknown",
        };
}
