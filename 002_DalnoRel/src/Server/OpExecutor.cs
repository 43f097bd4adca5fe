using DalnoRel.Server.Models;
using DalnoRel.Server.Ops;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace DalnoRel.Server;

public partial class OpExecutor
{
    /// <summary>
    /// Ops that only read the document. Their results never count as mutations, are skipped when
    /// collecting surviving ids, and never clear an id's attributes-only mark.
    /// </summary>
    internal static readonly HashSet<string> ReadOnlyOps =
        new(StringComparer.OrdinalIgnoreCase) { "query", "measure", "find_nearby", "analyze", "collision", "block_analysis", "capture_viewport", "view" };
    /// <summary>
    /// Ops whose output is always new geometry, so batch default layer and color may be stamped on
    /// it. mesh_subd qualifies only with type=mesh_from_points, which IsFromScratchCreator handles.
    /// </summary>
    private static readonly HashSet<string> FromScratchCreatorOps =
        new(StringComparer.OrdinalIgnoreCase) { "create_primitive", "annotate" };
    /// <summary>
    /// Static and shared by every executor, so run ids keep counting across instances. The counter
    /// has no reset, so the D4 suffix widens past four digits after 9999 runs.
    /// </summary>
    private static int _runCounter;
    /// <summary>
    /// Case-insensitive, so op names from the client match in any casing. A later Register with the
    /// same name replaces the earlier handler.
    /// </summary>
    private readonly Dictionary<string, IOp> _ops = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Session-wide refs. Each batch begins with a clone and merges back only at finalize, so a
    /// batch that errors out leaves the session map unchanged.
    /// </summary>
    private readonly RefStore _sessionRefs = new();
    private readonly SceneIndex _sceneIndex;

    public OpExecutor(SceneIndex sceneIndex)
    {
        _sceneIndex = sceneIndex;
        Register(new CreatePrimitiveOp());
        Register(new TransformOp());
        Register(new ArrayOp());
        Register(new PlaceOp());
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
        Register(new ViewOp());
        Register(new ManageCplaneOp());
        Register(new AnnotateOp());
        Register(new ManageMaterialsOp());
        Register(new ManageDocumentTextOp());
    }

    /// <summary>
    /// Keyed by the handler's own Name, which BeginBatch also uses to turn request names into
    /// canonical names.
    /// </summary>
    private void Register(IOp op) => _ops[op.Name] = op;

    public Dictionary<string, List<string>> GetSessionRefs() => _sessionRefs.ToResponse();

    /// <summary>
    /// Merges a batch's refs into the long-lived session map so subsequent batches
    /// can resolve them.
    /// </summary>
    public void PersistBatchRefs(BatchContext ctx)
    {
        _sessionRefs.MergeFrom(ctx.BatchRefs);
    }

    /// <summary>
    /// True when every op in the batch is in <see cref="ReadOnlyOps"/>, or is <c>manage_cplane</c>
    /// with <c>action=list_named</c> (also a pure read). Any single mutating op makes the batch
    /// non-query-only.
    /// </summary>
    public static bool IsQueryOnly(BatchRequest request)
    {
        foreach (var op in request.Ops)
        {
            if (ReadOnlyOps.Contains(op.Op))
                continue;
            if (IsReadOnlyByArgs(op))
                continue;
            return false;
        }
        return true;
    }

    private static bool IsReadOnlyByArgs(OpRequest op)
    {
        if (!string.Equals(op.Op, "manage_cplane", StringComparison.OrdinalIgnoreCase))
            return false;
        // Only the list_named action counts as a read. Any other action, or a missing one, makes
        // the op mutating. A null action becomes a null string and does not match.
        return op.Args.TryGetValue("action", out var actionObj)
               && string.Equals(actionObj?.ToString(), "list_named", StringComparison.OrdinalIgnoreCase);
    }

    public BatchContext BeginBatch(BatchRequest request)
    {
        // Local date plus counter, for example the third run of the process gives
        // run_<yyyyMMdd>_0003.
        var runId = $"run_{DateTime.Now:yyyyMMdd}_{++_runCounter:D4}";
        // Unknown op names resolve to null here. They are not rejected until ExecuteSingleOp
        // reaches them.
        var opNames = BatchFailedLog.ResolveOpNames(request.Ops.Select(op => op.Op), name => _ops.TryGetValue(name, out var o) ? o.Name : null);
        return new BatchContext(
            runId,
            request.BatchId,
            _sessionRefs.Clone(),
            BatchDefaults.From(request.Defaults),
            request.UiParentToolCallId,
            opNames);
    }

    /// <summary>
    /// Opens an undo record around the whole batch so every change inside the batch folds into
    /// one undo step.
    /// </summary>
    public static uint BeginUndoRecord(RhinoDoc doc, string undoName)
    {
        return doc.BeginUndoRecord(undoName);
    }

    /// <summary>Closes the undo record opened by <see cref="BeginUndoRecord"/>. No-op when serial is 0.</summary>
    public static bool EndUndoRecord(RhinoDoc doc, uint serialNumber)
    {
        // Zero is treated as "no record was opened", so end is skipped and false is returned.
        if (serialNumber == 0) return false;
        return doc.EndUndoRecord(serialNumber);
    }

    /// <summary>
    /// Undoes one record and clears its redo state: captures the next undo serial number, undoes,
    /// clears the redo records, then clears every undo record created during the undo.
    /// Returns <see langword="false"/> when there is nothing to undo or the undo failed.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown when called off the Rhino UI thread.</exception>
    public static bool UndoRecord(RhinoDoc doc)
    {
        if (RhinoApp.InvokeRequired)
            throw new InvalidOperationException("UndoRecord must run on the Rhino UI thread");
        // The serial is captured before Undo because Undo may open undo records of its own. Those
        // get serials from this value upward, and the loop below clears them.
        var beforeNext = doc.NextUndoRecordSerialNumber;
        if (!doc.Undo())
        {
            return false;
        }
        doc.ClearRedoRecords();
        // Clears every record from the pre-undo next serial up to the current one. When Undo
        // created none, the range is empty.
        for (var r = beforeNext; r < doc.NextUndoRecordSerialNumber; r++)
            doc.ClearUndoRecords(r, true);
        return true;
    }

    /// <summary>
    /// Runs one op, applies batch defaults and creation attributes, tracks its ids, binds its
    /// result ref, and records it on the context.
    /// </summary>
    public SingleOpOutcome ExecuteSingleOp(RhinoDoc doc, BatchContext ctx, OpRequest opReq, int index)
    {
        // An unknown op fails with UNKNOWN_OP before anything touches the document.
        if (!_ops.TryGetValue(opReq.Op, out var handler))
        {
            return new SingleOpOutcome { Ok = false, Error = new ErrorInfo { Code = "UNKNOWN_OP", Message = $"Unknown operation: '{opReq.Op}'", OpIndex = index } };
        }

        OpResult result;
        try
        {
            result = handler.Execute(doc, opReq.Args, ctx.BatchRefs);
            ApplyBatchDefaults(doc, ctx, opReq, result);
            StampPerOpCreationAttributes(doc, opReq, result);
        }
        catch (ArgumentException ex)
        {
            return new SingleOpOutcome { Ok = false, Error = new ErrorInfo { Code = "BAD_ARGS", Message = ex.Message, OpIndex = index } };
        }
        catch (Exception ex)
        {
            return new SingleOpOutcome { Ok = false, Error = new ErrorInfo { Code = "OP_FAILED", Message = ex.Message, OpIndex = index } };
        }

        // Index and Op are set only when the handler returned a result. Failures caught by the
        // exception handlers carry them in ErrorInfo instead.
        result.Index = index;
        result.Op = opReq.Op;

        if (!result.Ok)
        {
            // A failed op may already have changed the document. The context is marked so the
            // batch-level rollback decision can see it.
            var touched = BatchRollbackPolicy.ResultTouchedDocument(result);
            if (touched)
                ctx.MarkFailedOpTouchedDocument();

            // Logs a warning when a mutating op fails and its result leaves unclear whether the
            // document changed.
            if (!ReadOnlyOps.Contains(opReq.Op) && OpExecutorIds.IsFailedResultWithoutMutationEvidence(result))
                Log.Warn(new PluginLogEvent("FAILED_MUTATION_AMBIGUOUS", new Dictionary<string, object?>
                {
                    ["op"] = opReq.Op, ["op_index"] = index, ["error_code"] = result.Error?.Code ?? "OP_FAILED",
                }));

            return new SingleOpOutcome
            {
                Ok = false, Result = result,
                Error = new ErrorInfo { Code = result.Error?.Code ?? "OP_FAILED", Message = result.Error?.Message ?? "Operation failed", OpIndex = index },
            };
        }

        // Runs only for successful ops. Failed ops never reach the context's tracking sets, refs
        // or Results.
        TrackOrientationChanges(ctx, opReq, result);
        TrackAttributesOnly(ctx, opReq, result);
        TrackCreatedGroups(ctx, opReq, result);
        BindResultRef(ctx, opReq, result);
        ctx.Results.Add(result);
        return new SingleOpOutcome { Ok = true, Result = result };
    }

    /// <summary>Records the index of a group created by a <c>group</c> op on the context.</summary>
    private static void TrackCreatedGroups(BatchContext ctx, OpRequest opReq, OpResult result)
    {
        if (!string.Equals(opReq.Op, "group", StringComparison.OrdinalIgnoreCase))
            return;
        // group_index is recorded only when it is boxed as an int. Any other numeric type is
        // ignored.
        if (result.Data is Dictionary<string, object> d && d.TryGetValue("group_index", out var gi) && gi is int gIndex)
            ctx.CreatedGroupIndices.Add(gIndex);
    }

    /// <summary>True for ops that mint brand-new geometry with no caller source artifact to adopt a default from.</summary>
    private static bool IsFromScratchCreator(OpRequest opReq)
    {
        if (FromScratchCreatorOps.Contains(opReq.Op))
            return true;
        return string.Equals(opReq.Op, "mesh_subd", StringComparison.OrdinalIgnoreCase)
               && opReq.Args.TryGetValue("type", out var type)
               && string.Equals(type?.ToString(), "mesh_from_points", StringComparison.OrdinalIgnoreCase);
    }

    private static void ApplyBatchDefaults(RhinoDoc doc, BatchContext ctx, OpRequest opReq, OpResult result)
    {
        // Defaults apply only to successful ops that report created ids.
        if (ctx.Defaults is null || !result.Ok || result.CreatedIds is null) return;
        if (!IsFromScratchCreator(opReq)) return;

        var resolvedLayer = ResolveDefaultLayer(doc, ctx.Defaults, opReq);
        var resolvedColor = ResolveDefaultColor(ctx.Defaults, opReq);
        // When neither a layer nor a color resolves, nothing is stamped and nothing is logged.
        if (!resolvedLayer.HasValue && !resolvedColor.HasValue) return;

        StampDefaultAttributes(doc, result.CreatedIds, resolvedLayer, resolvedColor);
        Log.Info(new PluginLogEvent("BATCH_DEFAULTS_APPLIED", new Dictionary<string, object?>
        {
            ["op"] = opReq.Op, ["object_count"] = result.CreatedIds.Count,
            ["layer_applied"] = resolvedLayer.HasValue, ["color_applied"] = resolvedColor.HasValue,
        }));
    }

    /// <summary>Batch default layer to apply for this op, or null when the op supplied its own layer / has no default.</summary>
    private static int? ResolveDefaultLayer(RhinoDoc doc, BatchDefaults defaults, OpRequest opReq)
        => defaults.Layer is null || ArgHelper.HasNonNull(opReq.Args, "layer")
            ? null
            : ResolveDefaultLayerIndex(doc, defaults.Layer);

    /// <summary>Batch default color to apply for this op, or null when the op supplied its own color / has no default.</summary>
    private static System.Drawing.Color? ResolveDefaultColor(BatchDefaults defaults, OpRequest opReq)
        => defaults.ColorHex is null || ArgHelper.HasNonNull(opReq.Args, "color")
            ? null
            : CreationAttributeHelper.ParseHexColor(defaults.ColorHex);

    /// <summary>
    /// Applies op-level creation attributes to the op's CREATED objects. No-op when the op
    /// failed or created no ids.
    /// </summary>
    private static void StampPerOpCreationAttributes(RhinoDoc doc, OpRequest opReq, OpResult result)
    {
        if (!result.Ok || result.CreatedIds is null || result.CreatedIds.Count == 0) return;
        CreationAttributeHelper.StampCreationAttributes(doc, opReq.Args, opReq.Op, result.CreatedIds);
    }

    private static void StampDefaultAttributes(RhinoDoc doc, IEnumerable<string> createdIds, int? layer, System.Drawing.Color? color)
    {
        foreach (var idStr in createdIds)
        {
            // Ids that do not parse, or that no longer exist in the document, are skipped without
            // error.
            if (!Guid.TryParse(idStr, out var id)) continue;
            var obj = doc.Objects.FindId(id);
            if (obj is null) continue;
            // Attributes are duplicated and then replaced through ModifyAttributes, so the change
            // goes through the document table.
            var newAttrs = obj.Attributes.Duplicate();
            if (layer.HasValue) newAttrs.LayerIndex = layer.Value;
            if (color.HasValue) CreationAttributeHelper.ApplyColor(newAttrs, color.Value);
            doc.Objects.ModifyAttributes(id, newAttrs, true);
        }
    }

    private static int ResolveDefaultLayerIndex(RhinoDoc doc, string layer)
    {
        try { return CreationAttributeHelper.ResolveLayer(doc, layer, "commit_batch_defaults").Index; }
        catch (LayerNotFoundException ex) { throw new ArgumentException($"commit_batch defaults.layer: {ex.Message}", ex); }
    }

    /// <summary>Records ids whose orientation an op just changed so their summaries include normals.</summary>
    private static void TrackOrientationChanges(BatchContext ctx, OpRequest opReq, OpResult result)
    {
        if (!IsOrientationChangingOp(opReq) || result.ModifiedIds is null) return;
        foreach (var id in result.ModifiedIds)
            ctx.OrientationChangedIds.Add(id);
    }

    /// <summary>Classifies modified ids as attributes-only (metadata summary) vs full-summary, so the finalize pass knows which to metadata-summarize. A later mutating op on an attributes-only id wins.</summary>
    private static void TrackAttributesOnly(BatchContext ctx, OpRequest opReq, OpResult result)
    {
        if (result.ModifiedIds is null) return;
        if (IsAttributesOnlyOp(opReq))
        {
            // Ids touched only by set_attributes are marked attributes-only, so finalize sends a
            // metadata update rather than a full summary.
            foreach (var id in result.ModifiedIds)
                if (!WasGeometryTouchedInBatch(ctx.Results, id)) ctx.AttributesOnlyIds.Add(id);
        }
        else if (!ReadOnlyOps.Contains(opReq.Op))
        {
            // Any later mutating op removes the mark, so the id gets a full summary. Read-only ops
            // leave the mark as it is.
            foreach (var id in result.ModifiedIds) ctx.AttributesOnlyIds.Remove(id);
        }
    }

    /// <summary>True if an earlier op of the batch, other than set_attributes, created or changed the id.</summary>
    private static bool WasGeometryTouchedInBatch(List<OpResult> results, string id) =>
        results.Any(r => !ReadOnlyOps.Contains(r.Op) && !string.Equals(r.Op, "set_attributes", StringComparison.OrdinalIgnoreCase)
            && ((r.CreatedIds?.Contains(id, StringComparer.OrdinalIgnoreCase) ?? false)
                || (r.ModifiedIds?.Contains(id, StringComparer.OrdinalIgnoreCase) ?? false)));

    internal static bool IsOrientationChangingOp(OpRequest opReq)
    {
        if (!string.Equals(opReq.Op, "transform", StringComparison.OrdinalIgnoreCase)) return false;
        if (!opReq.Args.TryGetValue("type", out var type)) return false;
        // The type match is case-sensitive, unlike the op-name match above. Other transform types,
        // such as a move, never request normals.
        return type?.ToString() switch
        {
            "rotate" or "mirror" or "plane_to_plane" => true,
            _ => false,
        };
    }

    internal static bool IsAttributesOnlyOp(OpRequest opReq)
        => string.Equals(opReq.Op, "set_attributes", StringComparison.OrdinalIgnoreCase);

    private static void BindResultRef(BatchContext ctx, OpRequest opReq, OpResult result)
    {
        // The ref is bound even when CreatedIds is empty, which sets the name to an empty list.
        // Without As, or without CreatedIds, no ref is set.
        if (string.IsNullOrEmpty(opReq.As) || result.CreatedIds is null) return;
        ctx.BatchRefs.Set(opReq.As, OpExecutorIds.ParseGuids(result.CreatedIds));
        result.Ref = opReq.As;
    }
}
