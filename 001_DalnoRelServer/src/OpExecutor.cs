using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using DalnoRel.Server.Ops;
using DalnoRel.Server.Models;

namespace DalnoRel.Server;

public class OpExecutor
{
    private static int _runCounter;

    private readonly Dictionary<string, IOp> _ops = new(StringComparer.OrdinalIgnoreCase);
    private readonly RefStore _sessionRefs = new();

    /// <summary>
    /// Operations that are purely informational and should NOT trigger a full scene summary.
    /// </summary>
    internal static readonly HashSet<string> ReadOnlyOps = new(StringComparer.OrdinalIgnoreCase)
    {
        "query", "measure", "find_nearby", "analyze", "collision", "block_analysis",
        "capture_viewport"
    };

    /// <summary>
    /// Returns true if all operations in the request are read-only (query-only batch).
    /// </summary>
    public static bool IsQueryOnly(BatchRequest request)
    {
        // An empty batch counts as query-only and returns true.
        foreach (var op in request.Ops)
        {
            if (!ReadOnlyOps.Contains(op.Op))
                return false;
        }
        return true;
    }

    public OpExecutor()
    {
        Register(new CreatePrimitiveOp());
        Register(new TransformOp());
        Register(new ArrayOp());
        Register(new OrientOp());
        Register(new DeformOp());
        Register(new BooleanOp());
        Register(new ShellOp());
        Register(new ExtrudeOp());
        Register(new SurfaceOp());
        Register(new CurveOp());
        Register(new MeshSubdOp());
        Register(new BrepOp());
        Register(new DeleteOp());
        Register(new GroupOp());
        Register(new ProjectOp());
        Register(new SetAttributesOp());
        Register(new QueryOp());
        Register(new MeasureOp());
        Register(new FindNearbyOp());
        Register(new AnalyzeOp());
        Register(new LayerOp());
        Register(new BlockOp());
        Register(new CollisionOp());
        Register(new BlockAnalysisOp());
        Register(new CaptureViewportOp());
    }

    /// <summary>
    /// Registering a second op with the same case-insensitive name replaces the earlier one.
    /// </summary>
    private void Register(IOp op) => _ops[op.Name] = op;

    /// <summary>
    /// Gets a snapshot of the current session refs.
    /// </summary>
    public Dictionary<string, List<string>> GetSessionRefs()
    {
        return _sessionRefs.ToResponse();
    }

    /// <summary>
    /// Creates a new batch context with a copy of the session refs.
    /// </summary>
    public BatchContext BeginBatch(string batchId)
    {
        // The counter is static and is incremented without synchronisation, so ids are unique only
        // across executors in this process when calls are serialised. It resets on restart, and
        // only the date portion of the timestamp distinguishes runs across days.
        var runId = $"run_{DateTime.Now:yyyyMMdd}_{++_runCounter:D4}";
        // The batch works on a clone, so refs set by a batch that never reaches FinalizeBatch do
        // not leak into the session.
        return new BatchContext(runId, batchId, sessionRefs: _sessionRefs.Clone());
    }

    public static uint BeginUndoRecord(RhinoDoc doc, string undoName)
    {
        uint serialNumber = doc.BeginUndoRecord(undoName);
        return serialNumber;
    }

    public static bool EndUndoRecord(RhinoDoc doc, uint serialNumber)
    {
        // A serial of 0 is treated as no open record and is never passed to EndUndoRecord.
        if (serialNumber == 0)
            return false;
        bool closed = doc.EndUndoRecord(serialNumber);
        return closed;
    }

    /// <summary>
    /// Executes a single operation in the context of an existing batch.
    /// Returns the op result plus the updated batch context.
    /// </summary>
    public SingleOpOutcome ExecuteSingleOp(
        RhinoDoc doc,
        BatchContext ctx,
        OpRequest opReq,
        int index)
    {
        if (!_ops.TryGetValue(opReq.Op, out var op))
        {
            return new SingleOpOutcome
            {
                Ok = false,
                Error = new ErrorInfo
                {
                    Code = "UNKNOWN_OP",
                    Message = $"Unknown operation: '{opReq.Op}'",
                    OpIndex = index
                }
            };
        }

        OpResult result;
        try
        {
            // Ops resolve named references against the batch-local copy, so refs set earlier in
            // this batch are visible before they are merged into the session.
            result = op.Execute(doc, opReq.Args, ctx.BatchRefs);
        }
        catch (ArgumentException ex)
        {
            return new SingleOpOutcome
            {
                Ok = false,
                Error = new ErrorInfo
                {
                    Code = "BAD_ARGS",
                    Message = ex.Message,
                    OpIndex = index
                }
            };
        }
        catch (Exception ex)
        {
            return new SingleOpOutcome
            {
                Ok = false,
                Error = new ErrorInfo
                {
                    Code = "OP_FAILED",
                    Message = ex.Message,
                    OpIndex = index
                }
            };
        }

        result.Index = index;
        result.Op = opReq.Op;

        // A failed result keeps its index and op name but is not added to ctx.Results, so it never
        // reaches refs, summaries or the response results list.
        if (!result.Ok)
        {
            return new SingleOpOutcome
            {
                Ok = false,
                Result = result,
                Error = new ErrorInfo
                {
                    Code = result.Error?.Code ?? "OP_FAILED",
                    Message = result.Error?.Message ?? "Operation failed",
                    OpIndex = index
                }
            };
        }

        // Track objects whose orientation changed (rotate, mirror, shear) so the
        // object summary includes their geometry.
        if (IsOrientationChangingOp(opReq) && result.ModifiedIds != null)
        {
            foreach (var id in result.ModifiedIds)
                ctx.OrientationChangedIds.Add(id);
        }

        // Track IDs that were only modified by set_attributes (no geometry change).
        // This allows the final scene summary to use the lightweight metadata-only
        // representation for these objects instead of the full geometry summary.
        if (IsAttributesOnlyOp(opReq) && result.ModifiedIds != null)
        {
            foreach (var id in result.ModifiedIds)
                if (!WasGeometryTouchedInBatch(ctx.Results, id))
                    ctx.AttributesOnlyIds.Add(id);
        }
        else if (!ReadOnlyOps.Contains(opReq.Op) && result.ModifiedIds != null)
        {
            // Non-attribute op modifies this object — remove from attributes-only
            // set so the final summary uses the full geometry summary.
            foreach (var id in result.ModifiedIds)
                ctx.AttributesOnlyIds.Remove(id);
        }

        // Handle named reference
        if (!string.IsNullOrEmpty(opReq.As) && result.CreatedIds != null)
        {
            // Created ids that fail to parse are dropped, so a named reference can hold fewer
            // GUIDs than the op reported, or none at all.
            var guids = new List<Guid>();
            foreach (var idStr in result.CreatedIds)
            {
                if (Guid.TryParse(idStr, out var g))
                    guids.Add(g);
            }
            // Reusing the same name within a batch replaces the earlier reference with this op's
            // ids.
            ctx.BatchRefs.Set(opReq.As, guids);
            result.Ref = opReq.As;
        }

        ctx.Results.Add(result);

        return new SingleOpOutcome { Ok = true, Result = result };
    }

    /// <summary>
    /// Finalizes the batch: merges refs, builds scene summary.
    /// Called once after all ops have been executed.
    /// </summary>
    public BatchResponse FinalizeBatch(RhinoDoc doc, BatchContext ctx)
    {
        doc.Views.Redraw();

        // Merge batch refs into session refs (accumulate across commands)
        _sessionRefs.MergeFrom(ctx.BatchRefs);

        // Skip expensive full-scene summary for query-only batches
        bool hasMutations = ctx.Results.Any(r => !ReadOnlyOps.Contains(r.Op));
        Dictionary<string, object>? sceneSummary = null;
        List<Dictionary<string, object>>? objectSummaries = null;

        if (hasMutations)
        {
            // Scene summary: objects created/modified in this batch + nearby context
            try
            {
                var sceneIds = CollectBatchIds(ctx.Results);
                var perOpContexts = BuildPerOpContexts(doc, ctx.Results, sceneIds);
                // The scene summary is capped at a limit of 15 inside BuildSceneSummary.
                sceneSummary = ResultHelper.BuildSceneSummary(doc, perOpContexts, sceneIds, 15);
            }
            catch (Exception ex)
            {
                Log.Warn($"Failed to build scene summary: {ex.Message}");
            }

            // Object summaries: every net mutation in the batch, deduped and
            // ordered by first-mutation op index.
            try
            {
                objectSummaries = BuildBatchObjectSummaries(doc, ctx);
            }
            catch (Exception ex)
            {
                Log.Warn($"Failed to build batch object summaries: {ex.Message}");
            }
        }

        var batchResponse = new BatchResponse
        {
            Ok = true,
            RunId = ctx.RunId,
            BatchId = ctx.BatchId,
            Results = ctx.Results,
            ObjectSummaries = objectSummaries,
            Refs = ctx.BatchRefs.ToResponse(),
            SceneSummary = sceneSummary,
            Warnings = new List<string>()
        };

        return batchResponse;
    }

    public static BatchResponse MakeError(BatchContext ctx, ErrorInfo error)
    {
        Log.Warn($"Batch failed at op[{error.OpIndex}]: {error.Code} — {error.Message}");
        var response = new BatchResponse
        {
            Ok = false,
            RunId = ctx.RunId,
            BatchId = ctx.BatchId,
            Results = ctx.Results,
            Error = error
        };

        return response;
    }

    /// <summary>
    /// Walks ctx.Results in order, returning a deduped list of net-mutation summaries:
    /// one entry per surviving id (created-and-still-existing, or modified-and-still-existing).
    /// Ids consumed by a later op are dropped. Order = first-mutation op index.
    /// Returns null when there are no entries.
    /// </summary>
    private static List<Dictionary<string, object>>? BuildBatchObjectSummaries(
        RhinoDoc doc, BatchContext ctx)
    {
        var results = ctx.Results;
        // 1. Build consumed set
        var consumed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in results)
        {
            if (r.ConsumedIds != null)
            {
                foreach (var id in r.ConsumedIds) consumed.Add(id);
            }
        }

        // 2. Walk results backwards, collect surviving IDs
        var orderedIds = new LinkedList<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Walking backwards lets the first sighting be the latest op, and AddFirst then restores
        // forward order, so an id lands at its earliest mutation index among the non-read-only
        // ops. For example, an id created at op 0 and modified at op 3 appears once, positioned as
        // op 0.
        for (int i = results.Count - 1; i >= 0; i--)
        {
            var r = results[i];
            if (ReadOnlyOps.Contains(r.Op)) continue;

            var candidates = new List<string>();
            if (r.ModifiedIds != null) candidates.AddRange(r.ModifiedIds);
            if (r.CreatedIds != null) candidates.AddRange(r.CreatedIds);

            // Each op's own ids are walked backwards too, so AddFirst keeps their order.
            foreach (var id in Enumerable.Reverse(candidates))
            {
                // An id consumed by any op in the batch is dropped even if it was created or
                // modified earlier, because it no longer exists as a separate object.
                if (consumed.Contains(id)) continue;
                if (!seen.Add(id)) continue;
                orderedIds.AddFirst(id);
            }
        }

        if (orderedIds.Count == 0) return null;

        // 3. Build per-id summary
        var entries = new List<Dictionary<string, object>>(orderedIds.Count);
        foreach (var idStr in orderedIds)
        {
            // Ids that do not parse as GUIDs are skipped silently, so the summary can hold fewer
            // entries than orderedIds.
            if (!Guid.TryParse(idStr, out var guid)) continue;

            Dictionary<string, object>? summary;
            // An object touched only by set_attributes gets the metadata-only representation. Any
            // later geometry-changing op removes it from this set in ExecuteSingleOp.
            if (ctx.AttributesOnlyIds.Contains(idStr))
            {
                summary = ResultHelper.GetObjectMetadataUpdate(doc, guid);
            }
            else
            {
                // Geometry is included only for objects that were rotated, mirrored or sheared.
                // Translate and scale keep the lighter summary.
                bool includeGeom = ctx.OrientationChangedIds.Contains(idStr);
                summary = ResultHelper.GetObjectSummary(doc, guid, includeGeom);
            }
            if (summary != null) entries.Add(summary);
        }

        return entries.Count > 0 ? entries : null;
    }

    /// <summary>
    /// Collects all GUIDs referenced by operation results.
    /// </summary>
    private static HashSet<Guid> CollectBatchIds(List<OpResult> results)
    {
        var ids = new HashSet<Guid>();
        foreach (var r in results)
        {
            if (r.CreatedIds != null)
                foreach (var id in r.CreatedIds)
                    if (Guid.TryParse(id, out var g)) ids.Add(g);
            if (r.ModifiedIds != null)
                foreach (var id in r.ModifiedIds)
                    if (Guid.TryParse(id, out var g)) ids.Add(g);
        }
        return ids;
    }

    /// <summary>
    /// Builds per-operation nearby contexts from operation results.
    /// </summary>
    private static List<OpNearbyContext> BuildPerOpContexts(
        RhinoDoc doc,
        List<OpResult> results,
        HashSet<Guid> batchIds)
    {
        var contexts = new List<OpNearbyContext>();
        foreach (var r in results)
        {
            if (ReadOnlyOps.Contains(r.Op)) continue;

            var opBounds = Rhino.Geometry.BoundingBox.Empty;
            // Collect all IDs from this operation
            var opAllIds = new List<string>();
            if (r.CreatedIds != null) opAllIds.AddRange(r.CreatedIds);
            if (r.ModifiedIds != null) opAllIds.AddRange(r.ModifiedIds);

            foreach (var idStr in opAllIds)
            {
                if (!Guid.TryParse(idStr, out var guid)) continue;
                var obj = doc.Objects.FindId(guid);
                if (obj == null) continue;
                // Bounds cover created and modified objects that still exist. Ids that were
                // deleted or consumed are skipped.
                opBounds.Union(obj.Geometry.GetBoundingBox(false));
            }

            // Ops whose objects all vanished give empty, invalid bounds and get no nearby context.
            if (opBounds.IsValid)
                contexts.Add(new OpNearbyContext { OpIndex = r.Index, Bounds = opBounds });
        }
        return contexts;
    }

    /// <summary>
    /// Returns true if the op request is a transform that rotates the object's
    /// surface — translate and scale don't.
    /// </summary>
    internal static bool IsOrientationChangingOp(OpRequest opReq)
    {
        if (!string.Equals(opReq.Op, "transform", StringComparison.OrdinalIgnoreCase))
            return false;
        if (!opReq.Args.TryGetValue("type", out var typeObj))
            return false;
        // The comparison is case-sensitive, unlike the op name, so "Rotate" is not treated as
        // orientation-changing.
        var type = typeObj?.ToString() ?? "";
        return type switch
        {
            "rotate" or "mirror" or "shear" => true,
            _ => false
        };
    }

    /// <summary>
    /// Returns true if the op request is a set_attributes call that only updates
    /// metadata (name, color, material) and does not change geometry.
    /// </summary>
    internal static bool IsAttributesOnlyOp(OpRequest opReq)
    {
        return string.Equals(opReq.Op, "set_attributes", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true if an earlier op in the batch created the id or changed its geometry.
    /// </summary>
    private static bool WasGeometryTouchedInBatch(List<OpResult> results, string id)
    {
        return results.Any(r => !ReadOnlyOps.Contains(r.Op)
            && !string.Equals(r.Op, "set_attributes", StringComparison.OrdinalIgnoreCase)
            && ((r.CreatedIds?.Contains(id, StringComparer.OrdinalIgnoreCase) ?? false)
                || (r.ModifiedIds?.Contains(id, StringComparer.OrdinalIgnoreCase) ?? false)));
    }
}
