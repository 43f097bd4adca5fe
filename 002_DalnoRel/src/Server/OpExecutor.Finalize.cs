/*
 * Builds the BatchResponse for a finished batch in one of two ways. On the UI thread,
 * FinalizeBatchOnThreadBegin fills an OnThreadFinalizeState, SummarizeObjectChunk is called over
 * ranges of its SurvivingIds, and FinalizeBatchOnThreadComplete turns that state into the
 * response. Off the UI thread, FinalizeBatchSnapshot first captures deep-copied geometry, scene
 * bounding boxes and early summaries, and FinalizeBatchCompute later builds the response from that
 * FinalizeSnapshot alone. Both paths redraw, merge batch refs into the session, and, only when a
 * result comes from an op outside ReadOnlyOps, push the batch's index deltas before reading
 * bounding boxes. Both end in CompleteFinalize, which logs phase timings and applies
 * FinalizeReport.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using System.Diagnostics;
using DalnoRel.Server.Ops;
using DalnoRel.Server.Models;

namespace DalnoRel.Server;

public partial class OpExecutor
{
    /// <summary>
    /// Runs the whole finalize on the calling thread in one pass: begin, summarize every
    /// surviving object, then complete.
    /// </summary>
    public BatchResponse FinalizeBatch(RhinoDoc doc, BatchContext ctx)
    {
        // The deadline starts before the redraw, so its elapsed time covers every phase.
        var state = FinalizeBatchOnThreadBegin(doc, ctx, FinalizeDeadline.StartNew());
        // A single chunk spanning the whole SurvivingIds list, so this path never spreads
        // summarizing across several calls.
        SummarizeObjectChunk(doc, ctx, state, 0, state.SurvivingIds.Count);
        return FinalizeBatchOnThreadComplete(ctx, state);
    }

    internal OnThreadFinalizeState FinalizeBatchOnThreadBegin(RhinoDoc doc, BatchContext ctx, FinalizeDeadline deadline)
    {
        var sw = Stopwatch.StartNew();
        // Redraw is timed on its own so it can be reported apart from summary work.
        doc.Views.Redraw();
        var redrawMs = sw.ElapsedMilliseconds;

        // Refs are merged into the session before the mutation check, so even read-only batches
        // make their refs available to later batches.
        PersistBatchRefs(ctx);
        // An empty result list counts as no mutations. Only ReadOnlyOps is consulted here, not the
        // argument-based read-only check that IsQueryOnly uses.
        var hasMutations = ctx.Results.Any(r => !ReadOnlyOps.Contains(r.Op));
        var decimals = DisplayDecimals.LengthFor(doc.ModelAbsoluteTolerance);
        // Without mutations the scene index is left unchanged and no scene or object summaries are
        // produced.
        if (!hasMutations)
        {
            return new OnThreadFinalizeState
            {
                Deadline = deadline,
                RedrawMs = redrawMs,
                HasMutations = false,
                LengthDecimals = decimals,
            };
        }

        // Deltas must be applied before the bounding boxes are read, or the scene summary would
        // describe the scene as it was before the batch.
        ApplyBatchIndexDeltas(doc, ctx);
        // The reader is passed as a delegate so that a failure while reading the index is caught
        // inside ComposeSceneSummary as well.
        var (sceneSummary, sceneSummaryMs) = ComposeSceneSummary(SnapshotSceneBboxesFromIndex, "scene_summary_on_thread", decimals);
        return new OnThreadFinalizeState
        {
            Deadline = deadline,
            RedrawMs = redrawMs,
            HasMutations = true,
            LengthDecimals = decimals,
            SceneSummary = sceneSummary,
            SceneSummaryMs = sceneSummaryMs,
            SurvivingIds = OpExecutorIds.CollectSurvivingIds(ctx.Results, ReadOnlyOps.Contains),
        };
    }

    /// <summary>
    /// Summarizes SurvivingIds[start] through SurvivingIds[start + count - 1]; for example, start
    /// 10 and count 5 cover indices 10 to 14. Elapsed time is added to ObjectSummariesMs, so
    /// repeated chunk calls sum their timings.
    /// </summary>
    internal static void SummarizeObjectChunk(RhinoDoc doc, BatchContext ctx, OnThreadFinalizeState state, int start, int count)
    {
        var sw = Stopwatch.StartNew();
        var end = start + count;
        for (var i = start; i < end; i++)
        {
            var summary = SummarizeSurvivingObject(doc, ctx, state.SurvivingIds[i], state.LengthDecimals);
            // A null summary, which happens for an id that is not a GUID, is left out.
            if (summary is not null)
                state.ObjectSummaries.Add(summary);
        }
        state.ObjectSummariesMs += sw.ElapsedMilliseconds;
    }

    internal static BatchResponse FinalizeBatchOnThreadComplete(BatchContext ctx, OnThreadFinalizeState state)
    {
        // ObjectSummaries is sent as null rather than an empty list when nothing was summarized.
        var response = new BatchResponse
        {
            Ok = true,
            RunId = ctx.RunId,
            BatchId = ctx.BatchId,
            Results = ctx.Results,
            ObjectSummaries = state.ObjectSummaries.Count > 0 ? state.ObjectSummaries : null,
            Refs = ctx.BatchRefs.ToResponse(),
            SceneSummary = state.SceneSummary,
            Warnings = new List<string>(),
        };

        var totalMs = state.Deadline.ElapsedMs;
        // The third value is time not attributed to redraw, scene summary or object summaries,
        // such as ref persistence and index deltas. For example, a total of 120 ms with redraw 20,
        // scene 30 and objects 50 leaves 20. It is clamped at 0 because the phases are timed by
        // separate stopwatches. Compute time is 0 because nothing ran off the thread.
        var compact = new FinalizePhaseTimes(
            totalMs,
            state.RedrawMs,
            Math.Max(0L, totalMs - state.RedrawMs - state.SceneSummaryMs - state.ObjectSummariesMs),
            state.SceneSummaryMs,
            state.ObjectSummariesMs,
            0L);
        // When no progress was recorded, a default FinalizeProgress is reported.
        return CompleteFinalize(response, totalMs, "on_thread", compact, state.Progress ?? default, state.HasMutations);
    }

    private static BatchResponse CompleteFinalize(
        BatchResponse response,
        long totalMs,
        string path,
        FinalizePhaseTimes times,
        FinalizeProgress progress,
        bool hasMutations)
    {
        // Both finalize paths log through here; the off_thread flag comes from comparing the path
        // string.
        Log.Info(new PluginLogEvent("FINALIZE_TIMING", new Dictionary<string, object?>
        {
            ["total_ms"] = totalMs,
            ["ui_thread_ms"] = times.UiThreadMs,
            ["redraw_ms"] = times.RedrawMs,
            ["snapshot_ms"] = times.SnapshotMs,
            ["compute_ms"] = times.ComputeMs,
            ["scene_summary_ms"] = times.SceneSummaryMs,
            ["object_summaries_ms"] = times.ObjectSummariesMs,
            ["result_count"] = response.Results?.Count ?? 0,
            ["has_mutations"] = hasMutations,
            ["off_thread"] = path == "off_thread",
        }));

        FinalizeReport.Apply(response, totalMs, path, progress, Log.Warn);
        return response;
    }

    /// <summary>
    /// Any exception yields a null summary together with the time spent. Only the exception type
    /// name is logged, and the batch still finalizes successfully.
    /// </summary>
    private static (Dictionary<string, object?>? Summary, long ElapsedMs) ComposeSceneSummary(
        Func<IReadOnlyList<SceneBboxSnapshot>> readBboxes, string phase, int lengthDecimals)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            return (SceneSummaryComposer.Compose(readBboxes(), lengthDecimals), sw.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            Log.Warn(new PluginLogEvent("SCENE_SUMMARY_FAILED", new Dictionary<string, object?>
            {
                ["phase"] = phase, ["error_type"] = ex.GetType().Name,
            }));
            return (null, sw.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// Runs on the UI thread and gathers everything FinalizeBatchCompute needs, so that compute
    /// never touches the document.
    /// </summary>
    internal FinalizeSnapshot FinalizeBatchSnapshot(RhinoDoc doc, BatchContext ctx)
    {
        var redrawSw = Stopwatch.StartNew();
        doc.Views.Redraw();
        var redrawMs = redrawSw.ElapsedMilliseconds;

        // This stopwatch starts before ref persistence and index deltas, so SnapshotMs includes
        // both.
        var snapshotSw = Stopwatch.StartNew();
        PersistBatchRefs(ctx);

        var hasMutations = ctx.Results.Any(r => !ReadOnlyOps.Contains(r.Op));
        var tolerance = doc.ModelAbsoluteTolerance;
        var decimals = DisplayDecimals.LengthFor(tolerance);

        if (!hasMutations)
        {
            return new FinalizeSnapshot
            {
                HasMutations = false,
                LengthDecimals = decimals,
                Tolerance = tolerance,
                RunId = ctx.RunId,
                BatchId = ctx.BatchId,
                Results = ctx.Results,
                Refs = ctx.BatchRefs.ToResponse(),
                RedrawMs = redrawMs,
                SnapshotMs = snapshotSw.ElapsedMilliseconds,
            };
        }

        ApplyBatchIndexDeltas(doc, ctx);
        // The bounding boxes are copied into new arrays, so later scene-summary work reads no live
        // index data.
        var sceneBboxes = SnapshotSceneBboxesFromIndex();
        var survivingIds = OpExecutorIds.CollectSurvivingIds(ctx.Results, ReadOnlyOps.Contains);
        var objectSnapshots = new List<ObjectComputeSnapshot>();
        var instanceSummaries = new List<Dictionary<string, object?>>();
        // Each surviving object either goes into objectSnapshots for later computation or is
        // summarized now into instanceSummaries.
        foreach (var idStr in survivingIds)
            SnapshotSingleObject(doc, ctx, idStr, decimals, objectSnapshots, instanceSummaries);

        var snapshotMs = snapshotSw.ElapsedMilliseconds;
        Log.Info(new PluginLogEvent("FINALIZE_SNAPSHOT", new Dictionary<string, object?>
        {
            ["redraw_ms"] = redrawMs,
            ["snapshot_ms"] = snapshotMs,
            ["off_thread_objects"] = objectSnapshots.Count,
            ["ui_thread_objects"] = instanceSummaries.Count,
            ["scene_objects"] = sceneBboxes.Count,
        }));

        return new FinalizeSnapshot
        {
            ObjectSnapshots = objectSnapshots,
            InstanceSummaries = instanceSummaries,
            SceneBboxes = sceneBboxes,
            HasMutations = true,
            LengthDecimals = decimals,
            Tolerance = tolerance,
            RunId = ctx.RunId,
            BatchId = ctx.BatchId,
            Results = ctx.Results,
            Refs = ctx.BatchRefs.ToResponse(),
            RedrawMs = redrawMs,
            SnapshotMs = snapshotMs,
        };
    }

    /// <summary>
    /// Routing order: instance objects are summarized fully now. Attributes-only ids get a metadata
    /// update. Geometry that cannot be deep-copied falls back to a summary on this thread.
    /// Everything else becomes a compute snapshot.
    /// </summary>
    private void SnapshotSingleObject(RhinoDoc doc, BatchContext ctx, string idStr, int lengthDecimals,
        List<ObjectComputeSnapshot> objectSnapshots, List<Dictionary<string, object?>> instanceSummaries)
    {
        if (!Guid.TryParse(idStr, out var id)) return;
        var rhinoObj = doc.Objects.FindId(id);
        if (rhinoObj is null) return;

        if (rhinoObj is InstanceObject)
        {
            var summary = SummarizeSurvivingObject(doc, ctx, idStr, lengthDecimals);
            if (summary is not null) instanceSummaries.Add(summary);
            return;
        }

        if (ctx.AttributesOnlyIds.Contains(idStr))
        {
            var metadataUpdate = ResultHelper.GetObjectMetadataUpdate(doc, id, lengthDecimals);
            if (metadataUpdate is not null) instanceSummaries.Add(metadataUpdate);
            return;
        }

        // The deep copy separates the geometry from the document so it can be read off the UI
        // thread.
        var geomCopy = OffThreadCompute.DeepCopyGeometry(rhinoObj.Geometry);
        if (geomCopy is null)
        {
            Log.Warn(new PluginLogEvent("DEEP_COPY_FAILED", new Dictionary<string, object?>
            {
                ["object_id"] = id.ToString(), ["geometry_type"] = rhinoObj.ObjectType.ToString(),
            }));
            var fallback = SummarizeSurvivingObject(doc, ctx, idStr, lengthDecimals);
            if (fallback is not null) instanceSummaries.Add(fallback);
            return;
        }

        var layer = doc.Layers[rhinoObj.Attributes.LayerIndex];
        objectSnapshots.Add(new ObjectComputeSnapshot
        {
            Id = id,
            Name = rhinoObj.Attributes.Name ?? "",
            LayerId = layer.Id.ToString(),
            LayerPath = layer.FullPath,
            Geometry = geomCopy,
            HatchPatternName = rhinoObj.Geometry is Hatch h ? HatchPatternNames.Of(doc, h.PatternIndex) : null,
            IncludeNormals = ctx.OrientationChangedIds.Contains(idStr),
        });
    }

    /// <summary>
    /// Uses only the snapshot and the deadline. When there are no mutations, both summaries stay
    /// null and progress stays at its default.
    /// </summary>
    internal static BatchResponse FinalizeBatchCompute(FinalizeSnapshot snapshot, FinalizeDeadline deadline)
    {
        Dictionary<string, object?>? sceneSummary = null;
        List<Dictionary<string, object?>>? objectSummaries = null;
        var sceneSummaryMs = 0L;
        var objectSummariesMs = 0L;
        var progress = default(FinalizeProgress);

        if (snapshot.HasMutations)
        {
            (sceneSummary, sceneSummaryMs) = ComposeSceneSummary(() => snapshot.SceneBboxes, "scene_summary_off_thread", snapshot.LengthDecimals);
            var objSw = Stopwatch.StartNew();
            // If object summarizing throws, objectSummaries remains null. The instance and
            // metadata summaries captured earlier are then dropped as well.
            try
            {
                (objectSummaries, progress) = ComputeAllObjectSummaries(snapshot, deadline);
            }
            catch (Exception ex)
            {
                Log.Warn(new PluginLogEvent("OBJECT_SUMMARIES_FAILED", new Dictionary<string, object?>
                {
                    ["phase"] = "object_summaries_off_thread", ["error_type"] = ex.GetType().Name,
                }));
            }
            // Measured after the try, so time spent before a failure is still reported.
            objectSummariesMs = objSw.ElapsedMilliseconds;
        }

        var response = new BatchResponse
        {
            Ok = true,
            RunId = snapshot.RunId,
            BatchId = snapshot.BatchId,
            Results = snapshot.Results,
            ObjectSummaries = objectSummaries,
            Refs = snapshot.Refs,
            SceneSummary = sceneSummary,
            Warnings = new List<string>(),
        };

        var totalMs = deadline.ElapsedMs;
        // UI-thread time is redraw plus snapshot, and compute time is scene summary plus object
        // summaries.
        var times = new FinalizePhaseTimes(
            snapshot.RedrawMs + snapshot.SnapshotMs,
            snapshot.RedrawMs,
            snapshot.SnapshotMs,
            sceneSummaryMs,
            objectSummariesMs,
            sceneSummaryMs + objectSummariesMs);
        return CompleteFinalize(response, totalMs, "off_thread", times, progress, snapshot.HasMutations);
    }

    /// <summary>
    /// The list starts with the on-thread instance and metadata summaries, and SummarizeWithin
    /// appends computed ones while the deadline allows. Progress from SummarizeWithin counts only
    /// snapshots, so the pre-seeded count is added to both totals. For example, 3 pre-seeded
    /// summaries and 7 of 10 snapshots done gives 10 of 13.
    /// </summary>
    private static (List<Dictionary<string, object?>> Summaries, FinalizeProgress Progress) ComputeAllObjectSummaries(
        FinalizeSnapshot snapshot, FinalizeDeadline deadline)
    {
        var objectSummaries = new List<Dictionary<string, object?>>(snapshot.InstanceSummaries);
        var metadataCount = snapshot.InstanceSummaries.Count;
        var progress = deadline.SummarizeWithin(
            snapshot.ObjectSnapshots,
            s => OffThreadCompute.ComputeObjectSummary(s, snapshot.LengthDecimals, snapshot.Tolerance),
            objectSummaries);
        // An empty result is returned as null.
        var summaries = objectSummaries.Count > 0 ? objectSummaries : null;
        progress = progress with
            { SummarizedCount = progress.SummarizedCount + metadataCount, TotalCount = progress.TotalCount + metadataCount };
        return (summaries, progress);
    }

    /// <summary>
    /// Copies each index entry into a flat bounding box of six values: minimum x, y, z followed by
    /// maximum x, y, z.
    /// </summary>
    private List<SceneBboxSnapshot> SnapshotSceneBboxesFromIndex()
    {
        var snapshot = _sceneIndex.CreateSnapshot();
        var result = new List<SceneBboxSnapshot>(snapshot.Entries.Count);
        foreach (var entry in snapshot.Entries)
        {
            result.Add(new SceneBboxSnapshot
            {
                LayerId = entry.LayerId.ToString(),
                LayerPath = entry.LayerPath,
                Bbox = new double[]
                {
                    entry.BboxMin[0], entry.BboxMin[1], entry.BboxMin[2],
                    entry.BboxMax[0], entry.BboxMax[1], entry.BboxMax[2],
                },
            });
        }
        return result;
    }

    /// <summary>
    /// Surviving objects are upserted, skipping ids that are not GUIDs, objects no longer in the
    /// document, and layers that are out of range, null or not indexed. Consumed ids are removed
    /// without checking the document. All deltas go to the index in a single ApplyBatchDelta call.
    /// </summary>
    private void ApplyBatchIndexDeltas(RhinoDoc doc, BatchContext ctx)
    {
        var survivingIds = OpExecutorIds.CollectSurvivingIds(ctx.Results, ReadOnlyOps.Contains);
        var consumedIds = OpExecutorIds.CollectConsumedIds(ctx.Results);
        // Capacity is an upper bound, since skipped ids add no delta.
        var deltas = new List<SceneIndexDelta>(survivingIds.Count + consumedIds.Count);

        foreach (var idStr in survivingIds)
        {
            if (!Guid.TryParse(idStr, out var id)) continue;
            var rhinoObj = doc.Objects.FindId(id);
            if (rhinoObj is null) continue;

            var layerIndex = rhinoObj.Attributes.LayerIndex;
            if (!SceneIndexRebuild.IsLayerIndexInRange(layerIndex, doc.Layers.Count)) continue;
            var layer = doc.Layers[layerIndex];
            if (layer is null || !SceneIndexRebuild.IsIndexedLayer(layer.Id, layer.IsDeleted, layer.IsReference)) continue;

            // The layer is upserted before the object delta that refers to it.
            _sceneIndex.UpsertLayer(SceneIndexProjection.ToLayer(layer));
            deltas.Add(SceneIndexProjection.ToUpsertDelta(rhinoObj, layer));
        }

        foreach (var idStr in consumedIds)
        {
            if (Guid.TryParse(idStr, out var id))
                deltas.Add(SceneIndexDelta.Removal(id));
        }

        _sceneIndex.ApplyBatchDelta(deltas);
    }

    /// <summary>
    /// Logs the failure and returns Ok = false with the results gathered so far. Refs are not
    /// persisted and no summaries are built.
    /// </summary>
    public static BatchResponse MakeError(BatchContext ctx, ErrorInfo error, string phase)
    {
        LogBatchFailed(ctx.UiParentToolCallId, ctx.OpNames, error, phase);
        return new BatchResponse { Ok = false, RunId = ctx.RunId, BatchId = ctx.BatchId, Results = ctx.Results, Error = error };
    }

    /// <summary>Logs a failed batch together with the tool-call step id.</summary>
    internal static void LogBatchFailed(string? toolCallStepId, IReadOnlyList<string> opNames, ErrorInfo error, string phase)
        => Log.Warn(new PluginLogEvent("BATCH_FAILED",
            BatchFailedLog.ToLogFields(toolCallStepId, opNames, error.OpIndex, error.Code, phase)));

    /// <summary>
    /// Returns null for an id that is not a GUID. Attributes-only ids get a metadata update, and
    /// all others get a full summary that includes normals only if an earlier op in the batch
    /// changed their orientation.
    /// </summary>
    private static Dictionary<string, object?>? SummarizeSurvivingObject(RhinoDoc doc, BatchContext ctx, string idStr, int lengthDecimals)
    {
        if (!Guid.TryParse(idStr, out var id)) return null;

        if (ctx.AttributesOnlyIds.Contains(idStr))
            return ResultHelper.GetObjectMetadataUpdate(doc, id, lengthDecimals);

        var includeNormals = ctx.OrientationChangedIds.Contains(idStr);
        return ResultHelper.GetObjectSummary(doc, id, lengthDecimals, includeNormals);
    }
}
