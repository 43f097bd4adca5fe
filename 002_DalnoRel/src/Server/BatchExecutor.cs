/*
 * Runs batches of client ops against the active Rhino document. Each document step is marshalled
 * onto the Rhino UI thread through RunOnUiThreadAsync, and most waits are bounded by timeouts.
 * Query batches send each op down one of two paths: collision, discover and capture ops take a
 * UI-thread snapshot and then compute on the thread pool, while every other op runs wholly on the
 * UI thread. Mutation batches open an undo record and capture the pre-batch state. Each op then
 * goes through start, execute and result phases, and a finally block closes the record and decides
 * whether to roll back. UI work that outlives its timeout is kept in _abandonedUiWork, and
 * _batchEnd publishes when that work has drained so the next batch can await it.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Rhino;
using Rhino.Display;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.PlugIns;
using DalnoRel.Server.Ops;
using DalnoRel.Server.Models;

namespace DalnoRel.Server;

/// <summary>
/// One instance serves one connection's batches. Its mutable state is the connection generation,
/// the abandoned UI work tracker and the _batchEnd task that successor batches gate on.
/// </summary>
internal sealed class BatchExecutor
{
    /// <summary>
    /// Does the per-op work and the batch begin and finalize steps. ExecuteSingleOp and the
    /// finalize snapshot and begin calls reach it only inside UI-thread delegates.
    /// </summary>
    private readonly OpExecutor _executor;
    /// <summary>
    /// Collects UI-thread tasks that were given up on after a timeout: timed-out query ops,
    /// timed-out mutation ops and timed-out undo closes. WhenIdle and the end-of-batch notification
    /// wait for these to drain before reporting idle.
    /// </summary>
    private readonly AbandonedUiWork _abandonedUiWork = new AbandonedUiWork(Log.Warn, Log.Error, null);
    /// <summary>
    /// Optional callback invoked only when a mutation batch aborts because the active document
    /// changed. Failures inside it are logged and swallowed by NotifyAbortForDocMismatch.
    /// </summary>
    private readonly Action? _sendAbortNotification;
    /// <summary>
    /// Raises BatchTerminated through the UI dispatcher. The BatchTerminated event's add and remove
    /// accessors forward straight to it.
    /// </summary>
    private readonly BatchTerminatedNotifier _batchTerminated;
    /// <summary>
    /// Bumped by MarkConnectionEstablished and read with Volatile.Read for each mutation op, so
    /// tool call ids carry the connection they were issued on. For example, generation 2 gives
    /// "parent:op:3:g2".
    /// </summary>
    private int _connectionGeneration;
    /// <summary>
    /// Per-op bound. It limits how long a UI-thread query or mutation op is awaited, sets the
    /// cancel deadline of an off-thread collision compute, and sets the on-thread collision
    /// deadline token.
    /// </summary>
    private static readonly TimeSpan OpTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Wall-clock limit for a mutation batch. It is checked only before each op starts, so an op
    /// that begins at 119s may still run for up to OpTimeout.
    /// </summary>
    private static readonly TimeSpan MutationBatchTimeout = TimeSpan.FromSeconds(120);
    /// <summary>
    /// Used both as a before-each-op elapsed check and as the batch CancellationTokenSource
    /// deadline. Only collision computes receive that token.
    /// </summary>
    private static readonly TimeSpan QueryBatchTimeout = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Extra wait beyond OpTimeout before a collision compute is treated as abandoned. The
    /// compute's token is cancelled at 20s and the wait gives up at 20.5s, so a compute that
    /// honours cancellation can still end inside the wait.
    /// </summary>
    private static readonly TimeSpan CollisionAbandonGrace = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Bound on the UI-thread undo close. Past it, the close task is handed to _abandonedUiWork and
    /// the rollback outcome is logged once the task ends.
    /// </summary>
    private static readonly TimeSpan UndoCloseTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Added to the client's discover TimeoutMs. For example, TimeoutMs 3000 gives a 3500ms race
    /// before the compute is abandoned and salvaged.
    /// </summary>
    private const int DiscoverAbandonGraceMs = 500;

    // Redraw-per-op is intentional, not a mistake.
    private const bool EnablePerOpRedraw = true;
    /// <summary>
    /// The active view is redrawn in the result phase only when at least 250ms have passed since
    /// the last redraw. With ops finishing every 100ms, that is roughly every third op.
    /// </summary>
    private const int RedrawThrottleMs = 250;

    /// <summary>
    /// UI pump yield after each op, before the next dispatch. Gives any
    /// RhinoApp.InvokeOnUiThread delegate enqueued from a worker thread
    /// a chance to land — without it, long batches starve the UI queue
    /// and observers (command prompt, viewport drag) see a frozen app.
    /// 10ms was chosen as a balance: small enough that total batch
    /// latency grows by ~10ms/op (negligible vs. 1–50ms ops); large
    /// enough that the queued UI work fully drains, keeping Rhino
    /// responsive throughout.
    /// </summary>
    private const int UiPumpYieldMs = 10;

    /// <summary>
    /// Phase labels passed to the late-fault and abandoned-compute loggers so their log events say
    /// which compute they came from.
    /// </summary>
    private const string CollisionComputePhase = "collision_compute";
    private const string DiscoverComputePhase = "discover_compute";

    /// <summary>
    /// Interlocked because batches read the counter from pool threads with Volatile.Read.
    /// </summary>
    internal void MarkConnectionEstablished() => Interlocked.Increment(ref _connectionGeneration);

    /// <summary>
    /// The UI dispatcher is used only by the termination notifier. The abort callback may be null,
    /// in which case doc-change aborts notify nobody.
    /// </summary>
    internal BatchExecutor(OpExecutor executor, IUiDispatcher uiDispatcher,
        Action? sendAbortNotification = null)
    {
        _executor = executor;
        _sendAbortNotification = sendAbortNotification;
        _batchTerminated = new BatchTerminatedNotifier(uiDispatcher, Log.Warn);
    }

    /// <summary>
    /// Raised on the UI thread during a mutation op's start phase. Handler exceptions are logged
    /// and swallowed by EmitOpStarted.
    /// </summary>
    internal event Action<BatchOpStarted>? OpStarted;
    /// <summary>
    /// Raised on the UI thread in the result phase. When an op times out, BuildOpTimeoutResponse
    /// raises it instead, from whichever thread resumed after the bounded wait.
    /// </summary>
    internal event Action<BatchOpCompleted>? OpCompleted;
    /// <summary>
    /// Invoked on the UI thread right after each start or result record is appended to the batch's
    /// inner op list. It is not guarded, so a throwing handler makes that phase Faulted.
    /// </summary>
    internal event Action? RequestFlush;

    /// <summary>
    /// Subscribers are invoked after the batch's abandoned UI work drains, through the task that
    /// CloseBatchAsync stores in _batchEnd.
    /// </summary>
    internal event Action<BatchTerminalStatus>? BatchTerminated
    {
        add => _batchTerminated.Terminated += value;
        remove => _batchTerminated.Terminated -= value;
    }

    /// <summary>
    /// Starts completed and is replaced with Volatile.Write at the end of every mutation batch
    /// close. WhenIdle passes it by ref to BatchExecutorBatchEnd.
    /// </summary>
    private Task _batchEnd = Task.CompletedTask;

    /// <summary>
    /// Resolves once no executor-owned UI work remains queued or running.
    /// Successor batches gate on this so resuming the editor can never overlap the
    /// previous batch's drain (same-thread reentrancy re-enters the editing context
    /// and panics RhCore). Completed forever after the first disconnect's abort —
    /// the terminated client never waits again.
    /// </summary>
    internal Task WhenIdle() => BatchExecutorBatchEnd.WhenIdle(ref _batchEnd, _abandonedUiWork, Log.Info);

    /// <summary>
    /// Builds the callback that WithBoundedTimeout uses when a task faults after it was given up
    /// on. Only the exception type name is logged, not its message.
    /// </summary>
    private static Action<Exception> LateFaultLogger(int opIndex, string phase) =>
        ex => Log.Warn(new PluginLogEvent("OP_LATE_FAULT", new Dictionary<string, object?>
        {
            ["op_index"] = opIndex,
            ["phase"] = phase,
            ["error_type"] = ex.GetType().Name
        }));

    /// <summary>
    /// Builds the callback for ObserveLateEnd. It logs how far past the deadline an abandoned
    /// compute ran and whether it ended faulted.
    /// </summary>
    private static Action<long, bool> AbandonedComputeEndLogger(int opIndex, string phase) =>
        (overrunMs, isFaulted) => Log.Warn(new PluginLogEvent("ABANDONED_COMPUTE_ENDED", new Dictionary<string, object?>
        {
            ["op_index"] = opIndex,
            ["phase"] = phase,
            ["overrun_ms"] = overrunMs,
            ["is_faulted"] = isFaulted
        }));

    /// <summary>
    /// Disposes owned resources immediately when there is no compute or it already finished.
    /// Otherwise disposal waits for the compute task to end in any state, so a still-running
    /// abandoned compute never has its snapshot or token source disposed under it.
    /// </summary>
    private static void DisposeWhenComputeEnds(Task? compute, params IDisposable?[] owned)
    {
        // compute is null when there were no deferred pairs, or when an exception hit before
        // Task.Run, such as a discover parse error or a busy snapshot.
        if (compute == null || compute.IsCompleted)
        {
            DisposeAll(owned);
            return;
        }
        // No continuation option filters on outcome, so disposal runs after success, fault or
        // cancellation. Passing the array as state keeps the static lambda from capturing
        // anything.
        compute.ContinueWith(static (_, state) => DisposeAll((IDisposable?[])state!), owned,
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// Each resource is disposed on its own. A throwing Dispose is logged by exception type and the
    /// rest are still disposed. Null entries are skipped.
    /// </summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "Disposal of compute resources is best-effort and must not fault the continuation.")]
    private static void DisposeAll(IDisposable?[] owned)
    {
        foreach (var resource in owned)
        {
            try
            {
                resource?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Warn(new PluginLogEvent("COMPUTE_RESOURCE_DISPOSE_FAILED", new Dictionary<string, object?>
                {
                    ["error_type"] = ex.GetType().Name
                }));
            }
        }
    }

    /// <summary>
    /// Getting the document and calling BeginBatch happen together in one UI-thread call. Ops then
    /// run in order. The first op that returns a response ends the batch with it; otherwise the
    /// batch finalizes. Off-thread ops that fail only append failed results and let the loop
    /// continue.
    /// </summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "Per-op failures must become structured failed-op results in the batch response instead of crashing the plugin.")]
    internal async Task<BatchResponse> RunQueryBatch(BatchRequest batchReq)
    {
        (Rhino.RhinoDoc doc, BatchContext ctx) setup;
        try
        {
            setup = await RunOnUiThreadAsync(() =>
            {
                var d = RhinoDoc.ActiveDoc ?? throw new InvalidOperationException("NO_DOC");
                return (d, _executor.BeginBatch(batchReq));
            }).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex) when (ex.Message == "NO_DOC")
        {
            return BuildNoDocError(batchReq);
        }

        var doc = setup.doc;
        var ctx = setup.ctx;

        var batchStart = Stopwatch.StartNew();

        // Its token reaches only off-thread collision computes. Every other op is bounded by its
        // own timeout plus the elapsed check at the top of the loop.
        using var batchCts = new CancellationTokenSource(QueryBatchTimeout);

        for (int i = 0; i < batchReq.Ops.Count; i++)
        {
            // For example, with 10 ops and the limit passed before op 3, the error says 3 ops
            // completed and 7 remain.
            if (batchStart.Elapsed > QueryBatchTimeout)
                return BuildBatchTimeoutError(ctx, batchReq.Ops.Count, i, QueryBatchTimeout);

            var opReq = batchReq.Ops[i];
            var earlyReturn = await DispatchQueryOpAsync(doc, ctx, opReq, i, batchCts.Token)
                .ConfigureAwait(false);
            if (earlyReturn != null)
                return earlyReturn;

            // The yield is skipped after the last op because finalization follows immediately.
            if (i < batchReq.Ops.Count - 1)
                await Task.Delay(UiPumpYieldMs).ConfigureAwait(false);
        }

        return await FinalizeQueryBatchAsync(doc, ctx).ConfigureAwait(false);
    }

    /// <summary>
    /// Order matters. Collision ops of type pairs, cross or discover go off-thread, with discover
    /// split out first. capture_viewport goes off-thread too. Everything else, including other
    /// collision types, runs on the UI thread. A non-null return aborts the batch.
    /// </summary>
    private async Task<BatchResponse?> DispatchQueryOpAsync(
        Rhino.RhinoDoc doc,
        BatchContext ctx,
        OpRequest opReq,
        int opIndex,
        CancellationToken ct)
    {
        if (IsOffThreadCollision(opReq))
        {
            if (IsDiscoverCollision(opReq))
                return await ExecuteDiscoverOffThreadAsync(doc, ctx, opReq, opIndex).ConfigureAwait(false);
            return await ExecuteCollisionOffThreadAsync(doc, ctx, opReq, opIndex, ct).ConfigureAwait(false);
        }
        if (IsOffThreadCapture(opReq))
            return await ExecuteCaptureOffThreadAsync(doc, ctx, opReq, opIndex).ConfigureAwait(false);

        return await ExecuteStandardQueryOpAsync(doc, ctx, opReq, opIndex).ConfigureAwait(false);
    }

    /// <summary>
    /// The op name matches case-insensitively, but the type must be exactly lowercase "pairs",
    /// "cross" or "discover". Any other casing falls through to the standard UI-thread path.
    /// </summary>
    private static bool IsOffThreadCollision(OpRequest opReq)
    {
        return string.Equals(opReq.Op, "collision", StringComparison.OrdinalIgnoreCase)
            && opReq.Args.TryGetValue("type", out var typeObj)
            && typeObj?.ToString() is "pairs" or "cross" or "discover";
    }

    /// <summary>
    /// Reached only after IsOffThreadCollision passed, so the type is already one of the three
    /// lowercase values.
    /// </summary>
    private static bool IsDiscoverCollision(OpRequest opReq)
    {
        return opReq.Args.TryGetValue("type", out var typeObj)
            && string.Equals(typeObj?.ToString(), "discover", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Capture is matched by op name alone. Its arguments are interpreted later by the snapshot
    /// step.
    /// </summary>
    private static bool IsOffThreadCapture(OpRequest opReq)
    {
        return string.Equals(opReq.Op, "capture_viewport", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Snapshots the collision inputs on the UI thread after confirming the document is unchanged,
    /// then computes off-thread under the batch token. A changed document aborts the batch. Any
    /// other exception becomes a failed OP_FAILED result and the batch goes on.
    /// </summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "Per-op failures must become structured failed-op results in the batch response instead of crashing the plugin.")]
    private async Task<BatchResponse?> ExecuteCollisionOffThreadAsync(
        Rhino.RhinoDoc doc,
        BatchContext ctx,
        OpRequest opReq,
        int opIndex,
        CancellationToken batchCt)
    {
        CollisionSnapshot? snapshot = null;
        try
        {
            // Only "cross" selects the cross snapshot. pairs and any other type reaching here use
            // SnapshotPairs.
            var typeObj = opReq.Args.TryGetValue("type", out var t) ? t : null;
            bool isCross = string.Equals(typeObj?.ToString(), "cross", StringComparison.OrdinalIgnoreCase);
            snapshot = await RunOnUiThreadAsync(() =>
            {
                if (!ReferenceEquals(RhinoDoc.ActiveDoc, doc)) throw new DocChangedException("collision snapshot");
                return isCross
                    ? CollisionOp.SnapshotCross(doc, opReq.Args, ctx.BatchRefs, ctx.UiParentToolCallId)
                    : CollisionOp.SnapshotPairs(doc, opReq.Args, ctx.BatchRefs, ctx.UiParentToolCallId);
            }).ConfigureAwait(false);
            // Ownership of the snapshot moves to ComputeCollisionResultAsync, which defers
            // disposal until its compute ends. Nulling the local keeps the finally from disposing
            // it while a background compute may still read it.
            var owned = snapshot;
            snapshot = null;

            // The result gets its index and op name here. The compute code never learns its
            // position in the batch.
            var result = await ComputeCollisionResultAsync(owned, opIndex, batchCt).ConfigureAwait(false);
            result.Index = opIndex;
            result.Op = opReq.Op;
            ctx.Results.Add(result);
            return null;
        }
        catch (DocChangedException)
        {
            return OpExecutor.MakeError(ctx, new ErrorInfo
            {
                Code = "DOC_CHANGED",
                Message = "Active document changed during collision snapshot",
                OpIndex = opIndex
            }, "query_op");
        }
        catch (Exception ex)
        {
            Log.Warn(new PluginLogEvent("COLLISION_OP_FAILED", new Dictionary<string, object?>
            {
                ["op_index"] = opIndex,
                ["error_type"] = ex.GetType().Name
            }));
            ctx.Results.Add(new OpResult
            {
                Index = opIndex,
                Op = opReq.Op,
                Ok = false,
                Error = new ErrorInfo { Code = "OP_FAILED", Message = ex.Message, OpIndex = opIndex }
            });
            return null;
        }
        finally
        {
            snapshot?.Dispose();
        }
    }

    /// <summary>
    /// Runs the deferred pairs on the pool under a token linked to the batch token and cancelled
    /// after OpTimeout. It waits up to OpTimeout plus the grace period, then builds a result from
    /// whichever rows finished. Slots receive rows as pairs complete, which is what makes partial
    /// salvage possible.
    /// </summary>
    private static async Task<OpResult> ComputeCollisionResultAsync(
        CollisionSnapshot snapshot,
        int opIndex,
        CancellationToken batchCt)
    {
        var pairs = snapshot.DeferredPairs;
        var slots = new CollisionResultSlots(pairs.Count);
        Task? compute = null;
        using var opCts = CancellationTokenSource.CreateLinkedTokenSource(batchCt);
        try
        {
            bool completed = true;
            // With no deferred pairs, no task starts and compute stays null. The result is built
            // straight from the snapshot, and disposal happens immediately in the finally.
            if (pairs.Count > 0)
            {
                // A snapshot holding deferred pairs is expected to carry a run context whose
                // reporter collects unsupported geometry during the compute.
                var reporter = snapshot.Context?.UnsupportedGeometry
                    ?? throw new UnreachableException("A collision snapshot with deferred pairs has no run context.");
                // Cancellation fires at OpTimeout, while the wait below runs until OpTimeout plus
                // CollisionAbandonGrace.
                opCts.CancelAfter(OpTimeout);
                var token = opCts.Token;
                // The same token is passed to Task.Run, so a batch token that is already cancelled
                // can stop the compute before it starts.
                compute = Task.Run(() => CollisionOp.ComputeSnapshotPairs(pairs, slots, reporter, token), token);
                try
                {
                    completed = await AsyncTimeout.WithBoundedTimeout(
                        compute, OpTimeout + CollisionAbandonGrace,
                        LateFaultLogger(opIndex, CollisionComputePhase)).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    Log.Warn(new PluginLogEvent("COLLISION_BATCH_CANCELLED", new Dictionary<string, object?>
                    {
                        ["op_index"] = opIndex,
                        ["deferred_pair_count"] = pairs.Count
                    }));
                    return CollisionOp.BuildCollisionResult(snapshot,
                        CollisionOp.SalvageDeferredRows(pairs, slots).Rows);
                }
                // The wait expired without the compute ending. Cancelling again is harmless if the
                // deadline already fired. The task is then watched so its eventual end is logged.
                if (!completed)
                {
                    opCts.Cancel();
                    AsyncTimeout.ObserveLateEnd(compute, AbandonedComputeEndLogger(opIndex, CollisionComputePhase));
                }
            }

            // Salvage runs whether or not the compute finished. For example, 40 pairs with 25
            // completed logs a timeout and returns 25 rows.
            var salvaged = CollisionOp.SalvageDeferredRows(pairs, slots);
            if (salvaged.CompletedCount < pairs.Count) LogCollisionOpTimeout(opIndex, pairs.Count, salvaged.CompletedCount, completed, batchCt);
            return CollisionOp.BuildCollisionResult(snapshot, salvaged.Rows);
        }
        finally
        {
            // snapshot and opCts are disposed only once the compute has ended, even when this
            // method returned long before.
            DisposeWhenComputeEnds(compute, snapshot, opCts);
        }
    }

    /// <summary>
    /// Logged whenever fewer rows finished than pairs existed. is_abandoned is true only when the
    /// bounded wait expired, and is_batch_cancelled separates the 45s batch deadline from the
    /// per-op one.
    /// </summary>
    private static void LogCollisionOpTimeout(int opIndex, int pairCount, int completedCount, bool computeEnded, CancellationToken batchCt)
        => Log.Warn(new PluginLogEvent("COLLISION_OP_TIMEOUT", new Dictionary<string, object?>
        {
            ["op_index"] = opIndex,
            ["timeout_ms"] = (long)OpTimeout.TotalMilliseconds,
            ["deferred_pair_count"] = pairCount,
            ["completed_count"] = completedCount,
            ["is_abandoned"] = !computeEnded,
            ["is_batch_cancelled"] = batchCt.IsCancellationRequested
        }));
    /// <summary>
    /// Parses arguments, snapshots on the UI thread, and races an off-thread compute against the
    /// client timeout plus grace. A late compute is salvaged rather than failed. Parse errors, busy
    /// snapshots and exceptions all become op results and the batch goes on. Only a document change
    /// aborts it.
    /// </summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "Per-op failures must become structured failed-op results in the batch response instead of crashing the plugin.")]
    private async Task<BatchResponse?> ExecuteDiscoverOffThreadAsync(
        Rhino.RhinoDoc doc,
        BatchContext ctx,
        OpRequest opReq,
        int opIndex)
    {
        DiscoverSnapshot? snapshot = null;
        Task? computeTask = null;
        try
        {
            // Started before parsing and carried in the snapshot, so BuildDiscoverResult measures
            // the whole op from here.
            var clock = Stopwatch.StartNew();
            var (parsedArgs, parseError) = DiscoverArgs.Parse(opReq.Args);
            // The parse error is an OpResult that is appended like any other result, so bad
            // arguments fail only this op.
            if (parseError != null)
            {
                parseError.Index = opIndex;
                parseError.Op = opReq.Op;
                ctx.Results.Add(parseError);
                return null;
            }

            snapshot = await RunOnUiThreadAsync(() =>
            {
                if (!ReferenceEquals(RhinoDoc.ActiveDoc, doc)) throw new DocChangedException("discover snapshot");
                return DiscoverPipeline.SnapshotDiscover(doc, parsedArgs, Config.IncludeHiddenObjects, Log.Warn, clock);
            }).ConfigureAwait(false);

            // A busy snapshot is reported as a successful result without starting a compute.
            // computeTask stays null, so the snapshot is disposed at once.
            if (snapshot.Busy)
            {
                var busyResult = BuildDiscoverResult(snapshot, opIndex, opReq.Op);
                ctx.Results.Add(busyResult);
                return null;
            }

            var computeCtx = new DiscoverComputeContext();
            var raceTimeout = TimeSpan.FromMilliseconds(parsedArgs.TimeoutMs + DiscoverAbandonGraceMs);
            // No cancellation token is passed, so an abandoned compute keeps running. The
            // snapshot's disposal waits for it through DisposeWhenComputeEnds.
            computeTask = Task.Run(() => DiscoverPipeline.ComputeDiscover(snapshot, computeCtx));
            var completed = await AsyncTimeout.WithBoundedTimeout(
                computeTask, raceTimeout, LateFaultLogger(opIndex, DiscoverComputePhase)).ConfigureAwait(false);

            // Either branch leaves the response data in the snapshot's ResponseBuilder, which
            // BuildDiscoverResult reads.
            if (completed)
            {
                DiscoverPipeline.BuildNormalResult(snapshot, computeCtx);
            }
            else
            {
                // The compute is abandoned but still observed, so its end and overrun are logged.
                // The salvage builder reads whatever computeCtx holds at this point.
                AsyncTimeout.ObserveLateEnd(computeTask, AbandonedComputeEndLogger(opIndex, DiscoverComputePhase));
                DiscoverPipeline.BuildSalvageResult(snapshot, computeCtx, Log.Warn);
            }

            var result = BuildDiscoverResult(snapshot, opIndex, opReq.Op);
            ctx.Results.Add(result);
            return null;
        }
        catch (DocChangedException)
        {
            return OpExecutor.MakeError(ctx, new ErrorInfo
            {
                Code = "DOC_CHANGED",
                Message = "Active document changed during discover snapshot",
                OpIndex = opIndex
            }, "query_op");
        }
        catch (Exception ex)
        {
            Log.Warn(new PluginLogEvent("DISCOVER_OP_FAILED", new Dictionary<string, object?>
            {
                ["op_index"] = opIndex,
                ["error_type"] = ex.GetType().Name
            }));
            ctx.Results.Add(new OpResult
            {
                Index = opIndex,
                Op = opReq.Op,
                Ok = false,
                Error = new ErrorInfo { Code = "OP_FAILED", Message = ex.Message, OpIndex = opIndex }
            });
            return null;
        }
        finally
        {
            // computeTask is null when the method left before the compute started, and the
            // snapshot may be null as well. Both cases are handled without waiting.
            DisposeWhenComputeEnds(computeTask, snapshot);
        }
    }

    /// <summary>
    /// The note phase is the total clock minus the wait and snapshot times, clamped at zero. For
    /// example, clock 900ms, wait 100ms and snapshot 300ms give 500ms.
    /// </summary>
    private static OpResult BuildDiscoverResult(DiscoverSnapshot snapshot, int opIndex, string opName)
    {
        var snapshotMs = snapshot.SnapshotMs;
        var notePhaseMs = Math.Max(0L, snapshot.Clock.ElapsedMilliseconds - snapshot.WaitMs - snapshotMs);
        return new OpResult
        {
            Index = opIndex,
            Op = opName,
            Ok = true,
            Data = snapshot.ResponseBuilder.Build(
                snapshot.Tolerance,
                snapshot.WaitMs,
                snapshotMs,
                notePhaseMs)
        };
    }

    /// <summary>
    /// Snapshots the viewport on the UI thread and encodes off-thread only when a bitmap was taken.
    /// Unlike collision and discover, any failure here, including a non-ok terminal result, aborts
    /// the whole batch.
    /// </summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "Per-op failures must become structured failed-op results in the batch response instead of crashing the plugin.")]
    private async Task<BatchResponse?> ExecuteCaptureOffThreadAsync(
        Rhino.RhinoDoc doc,
        BatchContext ctx,
        OpRequest opReq,
        int opIndex)
    {
        CaptureSnapshot? snapshot = null;
        try
        {
            snapshot = await RunOnUiThreadAsync(() =>
            {
                if (!ReferenceEquals(RhinoDoc.ActiveDoc, doc)) throw new DocChangedException("capture snapshot");
                return CaptureViewportOp.SnapshotOnUiThread(doc, opReq.Args, ctx.BatchRefs);
            }).ConfigureAwait(false);

            // Without a bitmap, the snapshot already holds its final result, such as a failure, so
            // no pool work is needed.
            OpResult result = snapshot.HasBitmap
                ? await Task.Run(() => CaptureViewportOp.EncodeResult(snapshot)).ConfigureAwait(false)
                : snapshot.TerminalResult;

            result.Index = opIndex;
            result.Op = opReq.Op;
            if (!result.Ok)
                return OpExecutor.MakeError(ctx, result.Error, "query_op");
            ctx.Results.Add(result);
            return null;
        }
        catch (DocChangedException)
        {
            return OpExecutor.MakeError(ctx, new ErrorInfo
            {
                Code = "DOC_CHANGED",
                Message = "Active document changed during capture snapshot",
                OpIndex = opIndex
            }, "query_op");
        }
        catch (Exception ex)
        {
            return OpExecutor.MakeError(ctx, new ErrorInfo
            {
                Code = "OP_FAILED",
                Message = ex.Message,
                OpIndex = opIndex
            }, "query_op");
        }
        finally
        {
            // Encoding is awaited before reaching here, so disposing the snapshot cannot race the
            // encode.
            snapshot?.Dispose();
        }
    }

    /// <summary>
    /// Runs the op wholly on the UI thread, bounded by OpTimeout. Timeouts, document changes,
    /// exceptions and non-ok outcomes each return a batch error that stops the loop. Only an ok
    /// outcome returns null.
    /// </summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "Per-op failures must become structured failed-op results in the batch response instead of crashing the plugin.")]
    private async Task<BatchResponse?> ExecuteStandardQueryOpAsync(
        Rhino.RhinoDoc doc,
        BatchContext ctx,
        OpRequest opReq,
        int opIndex)
    {
        SingleOpOutcome outcome;
        try
        {
            var opTask = RunOnUiThreadAsync(() =>
            {
                if (!ReferenceEquals(RhinoDoc.ActiveDoc, doc)) throw new DocChangedException("query batch");
                return _executor.ExecuteSingleOp(doc, ctx, opReq, opIndex);
            });
            var (completed, opResult) = await AsyncTimeout.WithBoundedTimeout(
                opTask, OpTimeout, LateFaultLogger(opIndex, "query_op")).ConfigureAwait(false);
            // The UI delegate cannot be cancelled, so it may still run later. It is tracked so
            // WhenIdle does not report idle while it is queued or running.
            if (!completed)
            {
                _abandonedUiWork.Track(opTask, "query_op", opIndex, ctx.BatchId);
                Log.Warn(new PluginLogEvent("QUERY_OP_TIMEOUT", new Dictionary<string, object?>
                {
                    ["op_index"] = opIndex,
                    ["op"] = opReq.Op,
                    ["timeout_ms"] = (long)OpTimeout.TotalMilliseconds
                }));
                return OpExecutor.MakeError(ctx, new ErrorInfo
                {
                    Code = "OP_TIMEOUT",
                    Message = $"Query op '{opReq.Op}' at index {opIndex} exceeded {OpTimeout.TotalSeconds}s timeout.",
                    OpIndex = opIndex
                }, "query_op");
            }
            outcome = opResult;
        }
        catch (DocChangedException)
        {
            return OpExecutor.MakeError(ctx, new ErrorInfo
            {
                Code = "DOC_CHANGED",
                Message = "Active document changed during query batch",
                OpIndex = opIndex
            }, "query_op");
        }
        catch (Exception ex)
        {
            return OpExecutor.MakeError(ctx, new ErrorInfo
            {
                Code = "INTERNAL",
                Message = ex.Message,
                OpIndex = opIndex
            }, "query_op");
        }

        // On success nothing is appended here. Only the failure path turns the outcome's error
        // into a batch response.
        return outcome.Ok ? null : OpExecutor.MakeError(ctx, outcome.Error, "query_op");
    }

    /// <summary>
    /// Runs FinalizeBatch on the UI thread after confirming the document. A document change or any
    /// exception becomes a batch_finalize error response rather than a fault.
    /// </summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "Query batch finalization failures must become structured batch errors instead of crashing the plugin.")]
    private async Task<BatchResponse> FinalizeQueryBatchAsync(Rhino.RhinoDoc doc, BatchContext ctx)
    {
        try
        {
            return await RunOnUiThreadAsync(() =>
            {
                if (!ReferenceEquals(RhinoDoc.ActiveDoc, doc)) throw new DocChangedException("query finalization");
                return _executor.FinalizeBatch(doc, ctx);
            }).ConfigureAwait(false);
        }
        catch (DocChangedException)
        {
            return OpExecutor.MakeError(ctx, new ErrorInfo
            {
                Code = "DOC_CHANGED",
                Message = "Active document changed during query finalization"
            }, "batch_finalize");
        }
        catch (Exception ex)
        {
            return OpExecutor.MakeError(ctx, new ErrorInfo { Code = "FINALIZE_FAILED", Message = ex.Message },
                "batch_finalize");
        }
    }

    /// <summary>
    /// Records pre-batch state and runs each op through RunSingleOpAsync. The first early response
    /// ends the loop. A finally closes the undo record with the final terminal status, which
    /// decides rollback. terminalStatus starts as Success and is overwritten by op or finalize
    /// failures.
    /// </summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "Batch execution isolates per-op failures and converts them into structured failed-op results instead of crashing the plugin.")]
    internal async Task<BatchResponse> RunMutationBatch(
        BatchRequest batchReq,
        IUndoRecordRegistry undoRecords,
        IAgentCallbackScope agentCallbackScope)
    {
        var batchCtx = _executor.BeginBatch(batchReq);
        var batchStart = Stopwatch.StartNew();
        var undoName = batchReq.UndoName ?? "DalnoRel";
        var stepNumber = batchReq.StepNumber;

        // This fetch does not compare documents. A null here returns NO_DOC before any undo record
        // is opened, so no close is needed.
        var batchDoc = await RunOnUiThreadAsync(() => RhinoDoc.ActiveDoc).ConfigureAwait(false);
        if (batchDoc == null)
            return BuildNoDocError(batchReq);

        // The undo record and the pre-batch fingerprint, construction planes and dimension style
        // index are captured in one UI call, so they describe the same moment. A document switch
        // throws before BeginUndoRecord and propagates from this method.
        var (undoSerial, preFingerprint, cplaneSnapshot, dimStyleIndex) = await RunOnUiThreadAsync(() =>
        {
            if (!ReferenceEquals(RhinoDoc.ActiveDoc, batchDoc)) throw new DocChangedException("undo record opening");
            var serial = OpExecutor.BeginUndoRecord(batchDoc, undoName);
            var fingerprint = CaptureFingerprint(batchDoc);
            var cplanes = CaptureCplaneSnapshot(batchDoc);
            return (serial, fingerprint, cplanes, batchDoc.DimStyles.CurrentIndex);
        }).ConfigureAwait(false);

        // A serial of zero is treated as no record: it is not registered, and the close passes
        // that fact to the rollback classifier.
        if (undoSerial != 0)
            undoRecords.Register(undoSerial, undoName, stepNumber);

        var terminalStatus = BatchTerminalStatus.Success;
        var innerOps = new List<InnerOpRecord>();
        // Shared by all ops in the batch and restarted by each throttled redraw. Starting it here
        // keeps the first op from redrawing before 250ms have passed.
        var lastRedraw = Stopwatch.StartNew();
        var batchTiming = new BatchTiming();

        BatchResponse? response = null;
        try
        {
        for (int i = 0; i < batchReq.Ops.Count; i++)
        {
            // Batch refs are persisted before the error is returned, so refs from completed ops
            // outlive the timed-out batch. The finally then closes the undo record with
            // BatchTimeout.
            if (batchStart.Elapsed > MutationBatchTimeout)
            {
                terminalStatus = BatchTerminalStatus.BatchTimeout;
                _executor.PersistBatchRefs(batchCtx);
                response = BuildBatchTimeoutError(batchCtx, batchReq.Ops.Count, i, MutationBatchTimeout);
                return response;
            }
            // The generation is read per op, so ops after a reconnect in mid-batch get ids with
            // the new generation.
            var opCtx = BuildOpContext(batchReq, batchDoc, batchCtx, innerOps, lastRedraw, i,
                Volatile.Read(ref _connectionGeneration));
            var (earlyReturn, status) = await RunSingleOpAsync(opCtx, batchTiming, agentCallbackScope).ConfigureAwait(false);
            // A status comes back only together with an early response. A successful op returns
            // both as null.
            if (status != null)
                terminalStatus = status.Value;
            if (earlyReturn != null)
            {
                response = earlyReturn;
                return response;
            }
        }

        // Lets UI work queued by the last op's result phase run before finalization takes the UI
        // thread again.
        await Task.Delay(UiPumpYieldMs).ConfigureAwait(false);
        var (finalizeResponse, finalizeStatus) = await FinalizeBatchAsync(batchDoc, batchCtx, innerOps, agentCallbackScope).ConfigureAwait(false);
        if (finalizeStatus != null)
            terminalStatus = finalizeStatus.Value;
        response = finalizeResponse;
        return response;
        }
        finally
        {
            // Runs on every exit once the loop's try is entered, including exceptions. response is
            // then null, so no rollback status is attached to a response.
            await CloseBatchAsync(
                new BatchCloseContext(batchDoc, undoSerial, undoRecords, batchCtx, preFingerprint, cplaneSnapshot, dimStyleIndex),
                batchReq.Ops.Count, terminalStatus, batchTiming, response, agentCallbackScope).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Counts only objects and layers. An in-place geometry edit leaves both unchanged, which is
    /// why the close also asks the results whether the document was touched.
    /// </summary>
    private static DocumentFingerprint CaptureFingerprint(Rhino.RhinoDoc doc) =>
        new(doc.Objects.Count, doc.Layers.Count);

    /// <summary>
    /// Keeps the viewport reference and a copy of its construction plane, since Plane is a value
    /// type, so rollback can put the plane back on the same viewport.
    /// </summary>
    private readonly struct CplaneSnapshotEntry
    {
        public RhinoViewport Viewport { get; }
        public Plane Plane { get; }
        public CplaneSnapshotEntry(RhinoViewport viewport, Plane plane)
        {
            Viewport = viewport;
            Plane = plane;
        }
    }

    /// <summary>
    /// Only each view's active viewport is recorded. Views without one are skipped and are not
    /// restored on rollback.
    /// </summary>
    private static IReadOnlyList<CplaneSnapshotEntry> CaptureCplaneSnapshot(Rhino.RhinoDoc doc)
    {
        var snapshot = new List<CplaneSnapshotEntry>();
        foreach (var view in doc.Views)
        {
            var vp = view?.ActiveViewport;
            if (vp != null)
                snapshot.Add(new CplaneSnapshotEntry(vp, vp.GetConstructionPlane().Plane));
        }
        return snapshot;
    }

    /// <summary>
    /// Bundles everything captured before the batch ran that the undo close needs to decide on and
    /// carry out a rollback.
    /// </summary>
    private sealed class BatchCloseContext
    {
        public Rhino.RhinoDoc Doc { get; }
        public uint UndoSerial { get; }
        public IUndoRecordRegistry UndoRecords { get; }
        public BatchContext BatchCtx { get; }
        public DocumentFingerprint PreFingerprint { get; }
        public IReadOnlyList<CplaneSnapshotEntry> CplaneSnapshot { get; }
        public int DimStyleIndex { get; }

        public BatchCloseContext(Rhino.RhinoDoc doc, uint undoSerial, IUndoRecordRegistry undoRecords,
            BatchContext batchCtx, DocumentFingerprint preFingerprint,
            IReadOnlyList<CplaneSnapshotEntry> cplaneSnapshot, int dimStyleIndex)
        {
            Doc = doc;
            UndoSerial = undoSerial;
            UndoRecords = undoRecords;
            BatchCtx = batchCtx;
            PreFingerprint = preFingerprint;
            CplaneSnapshot = cplaneSnapshot;
            DimStyleIndex = dimStyleIndex;
        }
    }

    /// <summary>
    /// Per-op view of the batch. InnerOps and LastRedraw are the same instances for every op, so
    /// records and redraw throttling accumulate across the batch.
    /// </summary>
    private sealed class MutationOpContext
    {
        public int OpIndex { get; }
        public OpRequest OpReq { get; }
        public BatchOpIdentity Identity { get; }
        public Rhino.RhinoDoc BatchDoc { get; }
        public BatchContext BatchCtx { get; }
        public List<InnerOpRecord> InnerOps { get; }
        public Stopwatch LastRedraw { get; }

        public MutationOpContext(int opIndex, OpRequest opReq, BatchOpIdentity identity,
            Rhino.RhinoDoc batchDoc, BatchContext batchCtx, List<InnerOpRecord> innerOps, Stopwatch lastRedraw)
        {
            OpIndex = opIndex;
            OpReq = opReq;
            Identity = identity;
            BatchDoc = batchDoc;
            BatchCtx = batchCtx;
            InnerOps = innerOps;
            LastRedraw = lastRedraw;
        }
    }

    /// <summary>
    /// For example, parent "abc", op 2 and generation 5 give "abc:op:2:g5". Without a parent the id
    /// is "batch:op:2" with an empty parent id, and the generation is left out.
    /// </summary>
    private static MutationOpContext BuildOpContext(BatchRequest batchReq, Rhino.RhinoDoc batchDoc,
        BatchContext batchCtx, List<InnerOpRecord> innerOps, Stopwatch lastRedraw, int opIndex,
        int connectionGeneration)
    {
        var opReq = batchReq.Ops[opIndex];
        var uiParentId = batchReq.UiParentToolCallId;
        var toolCallId = uiParentId != null
            ? $"{uiParentId}:op:{opIndex}:g{connectionGeneration}"
            : $"batch:op:{opIndex}";
        return new MutationOpContext(opIndex, opReq, new BatchOpIdentity
        {
            ToolName = opReq.Op,
            Description = opReq.Description,
            ToolCallId = toolCallId,
            ParentToolCallId = uiParentId ?? ""
        }, batchDoc, batchCtx, innerOps, lastRedraw);
    }

    /// <summary>
    /// Times one op's cycle. The Mark methods each store the interval since the previous mark and
    /// restart the phase stopwatch. Being Conditional on DEV_BUILD, their calls disappear in other
    /// builds, while CycleMs still reads the cycle stopwatch.
    /// </summary>
    private sealed class OpTimingScope
    {
        private readonly Stopwatch _opCycle = Stopwatch.StartNew();
        private Stopwatch _phase = Stopwatch.StartNew();
        private long _phase1Ms, _delay1Ms, _phase2Ms, _delay2Ms, _phase3Ms;

        public long CycleMs => _opCycle.ElapsedMilliseconds;

        [Conditional("DEV_BUILD")]
        public void MarkPhase1() { _phase1Ms = _phase.ElapsedMilliseconds; _phase.Restart(); }

        [Conditional("DEV_BUILD")]
        public void MarkDelay1() { _delay1Ms = _phase.ElapsedMilliseconds; _phase.Restart(); }

        [Conditional("DEV_BUILD")]
        public void MarkPhase2() { _phase2Ms = _phase.ElapsedMilliseconds; _phase.Restart(); }

        [Conditional("DEV_BUILD")]
        public void MarkDelay2() { _delay2Ms = _phase.ElapsedMilliseconds; _phase.Restart(); }

        [Conditional("DEV_BUILD")]
        public void MarkPhase3() => _phase3Ms = _phase.ElapsedMilliseconds;

        /// <summary>
        /// Warns only when the whole cycle passed 500ms. Phase values never marked in a build read
        /// as zero.
        /// </summary>
        [Conditional("DEV_BUILD")]
        public void LogIfSlow(int opIndex)
        {
            var ms = _opCycle.ElapsedMilliseconds;
            if (ms > 500)
                Log.Warn($"Per-op cycle for op[{opIndex}] took {ms}ms " +
                    $"[phase1={_phase1Ms}ms d1={_delay1Ms}ms phase2={_phase2Ms}ms d2={_delay2Ms}ms phase3={_phase3Ms}ms]");
        }
    }

    /// <summary>
    /// Sums op cycle times for the end-of-batch summary. Outside DEV_BUILD the calls are removed,
    /// so nothing is summed or logged.
    /// </summary>
    private sealed class BatchTiming
    {
        private long _totalYieldMs;

        [Conditional("DEV_BUILD")]
        public void AddOpCycle(OpTimingScope op) => _totalYieldMs += op.CycleMs;

        [Conditional("DEV_BUILD")]
        public void LogSummary(string? batchId, int opCount, BatchTerminalStatus terminalStatus)
        {
            var summary = $"Batch {batchId}: {opCount} ops, " +
                $"total yield overhead: {_totalYieldMs}ms, status: {terminalStatus}";
            Log.Info(summary);
        }
    }

    /// <summary>
    /// Result of a guarded UI phase. DocChanged comes from the document identity check. Faulted
    /// covers any other exception, which is returned alongside.
    /// </summary>
    private enum UiPhaseOutcome
    {
        Ok,
        DocChanged,
        Faulted
    }

    /// <summary>
    /// Runs start emit, execution and result emit as separate UI calls with pump yields between. A
    /// document change in an emit phase aborts. An emit fault is only logged and the op still
    /// proceeds. A failed op is reported through its result phase first and then ends the batch
    /// with OpFailure.
    /// </summary>
    private async Task<(BatchResponse? earlyReturn, BatchTerminalStatus? status)> RunSingleOpAsync(
        MutationOpContext ctx,
        BatchTiming batchTiming,
        IAgentCallbackScope agentScope)
    {
        var timing = new OpTimingScope();
        var startOutcome = await EmitOpStartPhaseAsync(ctx).ConfigureAwait(false);
        if (startOutcome == UiPhaseOutcome.DocChanged)
            return (AbortForDocChange(ctx, "start_emit"), BatchTerminalStatus.UnexpectedException);
        if (startOutcome == UiPhaseOutcome.Faulted)
        {
            LogPhaseFailed(ctx.OpIndex, "start_emit");
        }
        // Yields so UI work queued by the start phase, such as flushed events, can run before the
        // op takes the UI thread.
        await Task.Delay(UiPumpYieldMs).ConfigureAwait(false);
        var (phase2Early, phase2Status, outcome) = await ExecuteOpPhaseAsync(ctx, agentScope).ConfigureAwait(false);
        if (phase2Early != null)
            return (phase2Early, phase2Status);
        await Task.Delay(UiPumpYieldMs).ConfigureAwait(false);
        var resultOutcome = await EmitOpResultPhaseAsync(ctx, outcome, timing).ConfigureAwait(false);
        if (resultOutcome == UiPhaseOutcome.DocChanged)
            return (AbortForDocChange(ctx, "result_emit"), BatchTerminalStatus.UnexpectedException);
        if (resultOutcome == UiPhaseOutcome.Faulted)
        {
            LogPhaseFailed(ctx.OpIndex, "result_emit");
        }
        // Checked only after the result phase, so the failed op's completion event and inner
        // record are emitted before the batch stops.
        if (!outcome.Ok)
            return (AttachInnerOpsFinal(OpExecutor.MakeError(ctx.BatchCtx, outcome.Error, "mutation_op"),
                    ctx.InnerOps),
                BatchTerminalStatus.OpFailure);
        // Reached only for ok ops, so slow-op logging and the batch timing sum include successful
        // cycles only.
        timing.LogIfSlow(ctx.OpIndex);
        batchTiming.AddOpCycle(timing);
        return (null, null);
    }

    /// <summary>
    /// Raises OpStarted, appends the tool call record and requests a flush, all on the UI thread
    /// under the document check. A throw from the record append or the flush makes the phase
    /// Faulted.
    /// </summary>
    private async Task<UiPhaseOutcome> EmitOpStartPhaseAsync(MutationOpContext ctx)
    {
        var (outcome, _) = await RunGuardedUiPhaseAsync(ctx.BatchDoc, () =>
        {
            EmitOpStarted(new BatchOpStarted { Op = ctx.Identity });
            ctx.InnerOps.Add(InnerOpRecords.ToolCall(
                ctx.Identity.ToolName, ctx.Identity.Description,
                ctx.Identity.ToolCallId, ctx.Identity.ParentToolCallId));
            RequestFlush?.Invoke();
        }).ConfigureAwait(false);
        return outcome;
    }

    /// <summary>
    /// Runs the op on the UI thread inside the agent callback scope, bounded by OpTimeout. The
    /// third tuple element is meaningful only when the first is null. Every early-return path fills
    /// it with null!, and the caller returns before reading it.
    /// </summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "Per-op execution failures must become structured batch response errors instead of crashing Rhino.")]
    private async Task<(BatchResponse? responseOverride, BatchTerminalStatus? statusOverride, SingleOpOutcome outcome)>
        ExecuteOpPhaseAsync(MutationOpContext ctx, IAgentCallbackScope agentScope)
    {
        try
        {
            var opTask = RunOnUiThreadAsync(InAgentScope(agentScope, () =>
            {
                if (!ReferenceEquals(RhinoDoc.ActiveDoc, ctx.BatchDoc)) throw new DocChangedException("batch execution");
                bool isCollision = string.Equals(ctx.OpReq.Op, "collision",
                    StringComparison.OrdinalIgnoreCase);
                CancellationTokenSource? onThreadDeadline = null;
                // Collision ops in mutation batches run on the UI thread. They get a deadline
                // token through the static CollisionOp.OnThreadToken, which is cleared in the
                // finally so later ops never see a stale or disposed token.
                if (isCollision)
                {
                    onThreadDeadline = new CancellationTokenSource(OpTimeout);
                    CollisionOp.OnThreadToken = onThreadDeadline.Token;
                }

                try
                {
                    return _executor.ExecuteSingleOp(ctx.BatchDoc, ctx.BatchCtx, ctx.OpReq, ctx.OpIndex);
                }
                finally
                {
                    if (isCollision)
                    {
                        CollisionOp.OnThreadToken = default;
                        onThreadDeadline?.Dispose();
                    }
                }
            }));
            var (completed, opResult) = await AsyncTimeout.WithBoundedTimeout(
                opTask, OpTimeout, LateFaultLogger(ctx.OpIndex, "mutation_op")).ConfigureAwait(false);
            // Only a completed task yields a usable outcome. Otherwise the still-pending UI
            // delegate is tracked and the batch ends with OpTimeout.
            if (completed)
                return (null, null, opResult);
            _abandonedUiWork.Track(opTask, "mutation_op", ctx.OpIndex, ctx.BatchCtx.BatchId);
            return (BuildOpTimeoutResponse(ctx), BatchTerminalStatus.OpTimeout, null!);
        }
        catch (DocChangedException)
        {
            return (AbortForDocChange(ctx, "mutation_op"), BatchTerminalStatus.UnexpectedException, null!);
        }
        catch (Exception ex)
        {
            return (AttachInnerOpsFinal(OpExecutor.MakeError(ctx.BatchCtx, new ErrorInfo
            {
                Code = "INTERNAL",
                Message = ex.Message,
                OpIndex = ctx.OpIndex
            }, "mutation_op"), ctx.InnerOps),
                BatchTerminalStatus.UnexpectedException, null!);
        }
    }

    /// <summary>
    /// The result phase never runs for a timed-out op, so its failed completion event and tool
    /// result record are emitted here before the timeout response is returned.
    /// </summary>
    private BatchResponse BuildOpTimeoutResponse(MutationOpContext ctx)
    {
        var completedEvent = new BatchOpCompleted
        {
            Op = ctx.Identity,
            Status = StepStatus.Failed,
            ErrorContent = $"Operation '{ctx.OpReq.Op}' timed out after {OpTimeout.TotalSeconds}s"
        };
        EmitOpCompleted(completedEvent);
        ctx.InnerOps.Add(InnerOpRecords.ToolResult(
            ctx.Identity.ToolName, ctx.Identity.ToolCallId, completedEvent.ErrorContent,
            StepStatus.Failed, ctx.Identity.ParentToolCallId));
        return AttachInnerOpsFinal(OpExecutor.MakeError(ctx.BatchCtx, new ErrorInfo
        {
            Code = "OP_TIMEOUT",
            Message = $"Operation '{ctx.OpReq.Op}' at index {ctx.OpIndex} exceeded {OpTimeout.TotalSeconds}s timeout. " +
                      "The operation may still be running in Rhino. Completed ops are persisted. " +
                      "Try simpler geometry or break complex operations into smaller steps.",
            OpIndex = ctx.OpIndex
        }, "mutation_op"), ctx.InnerOps);
    }

    /// <summary>
    /// The completion event and selectable ids are built before switching to the UI thread. On the
    /// UI thread the event is raised and the record appended, using the description on success and
    /// the error text on failure. Then a flush is requested and a throttled redraw runs.
    /// </summary>
    private async Task<UiPhaseOutcome> EmitOpResultPhaseAsync(MutationOpContext ctx,
        SingleOpOutcome outcome, OpTimingScope timing)
    {
        var completedEvent = new BatchOpCompleted
        {
            Op = ctx.Identity,
            Status = outcome.Ok ? StepStatus.Ok : StepStatus.Failed,
            ErrorContent = !outcome.Ok ? outcome.Error?.Message ?? "Operation failed" : ""
        };
        completedEvent.SelectableObjectIds = DeriveSelectableIds(outcome.Result);
        var (phaseOutcome, _) = await RunGuardedUiPhaseAsync(ctx.BatchDoc, () =>
        {
            EmitOpCompleted(completedEvent);
            ctx.InnerOps.Add(InnerOpRecords.ToolResult(
                ctx.Identity.ToolName, ctx.Identity.ToolCallId,
                outcome.Ok ? ctx.Identity.Description : completedEvent.ErrorContent,
                completedEvent.Status, ctx.Identity.ParentToolCallId,
                completedEvent.SelectableObjectIds));
            RequestFlush?.Invoke();
            timing.MarkPhase3();
            // With the throttle, the final ops of a batch may never trigger a redraw.
            if (EnablePerOpRedraw && ctx.LastRedraw.ElapsedMilliseconds >= RedrawThrottleMs)
            {
                ctx.BatchDoc.Views.ActiveView?.Redraw();
                ctx.LastRedraw.Restart();
            }
        }).ConfigureAwait(false);
        return phaseOutcome;
    }

    /// <summary>
    /// Closes the undo record first. A rollback status exists only on non-success paths, so only
    /// then is it written to the response and logged. The batch-end task published afterwards waits
    /// for abandoned UI work to drain before checking the scope and raising BatchTerminated.
    /// </summary>
    private async Task CloseBatchAsync(BatchCloseContext close, int opCount,
        BatchTerminalStatus terminalStatus, BatchTiming batchTiming, BatchResponse? response,
        IAgentCallbackScope agentScope)
    {
        var rollbackStatus = await CloseUndoRecordAsync(close, terminalStatus, agentScope).ConfigureAwait(false);
        if (rollbackStatus is { } status)
        {
            if (response != null)
                response.RollbackStatus = BatchRollbackPolicy.ToWire(status);
            LogRollbackOutcome(close.BatchCtx, status, terminalStatus, opCount);
        }
        batchTiming.LogSummary(close.BatchCtx.BatchId, opCount, terminalStatus);
        Volatile.Write(ref _batchEnd, BatchExecutorBatchEnd.CheckScopeThenRaiseAfter(
            _abandonedUiWork.WhenDrained(), agentScope, close.BatchCtx.BatchId, terminalStatus, Log.Warn,
            _batchTerminated));
    }

    /// <summary>
    /// Closes the batch undo record and performs the outcome-authoritative rollback
    /// decision (BatchRollbackPolicy). Bounded like every other UI wait; on timeout
    /// the tracked close task owns the record and the scope remains held until it
    /// drains — the eventual outcome is logged late, never assumed.
    /// </summary>
    private Task<BatchRollbackStatus?> CloseUndoRecordAsync(BatchCloseContext close,
        BatchTerminalStatus terminalStatus, IAgentCallbackScope agentScope)
    {
        // The close runs inside the agent scope on the UI thread, like the op executions it may
        // undo.
        var closeTask = RunOnUiThreadAsync(InAgentScope(agentScope, () => CloseUndoRecordOnUiThread(close, terminalStatus)));
        return BatchExecutorUndoClose.CloseUndoRecordWithTimeout(
            closeTask, UndoCloseTimeout, terminalStatus, close.UndoSerial, Log.Warn,
            abandoned => _abandonedUiWork.Track(abandoned, "undo_close", null, close.BatchCtx.BatchId));
    }

    /// <summary>
    /// Must run on the UI thread. On success the record is ended and forgotten if nothing changed.
    /// Otherwise the record is ended and undone only when the policy classifies the batch as
    /// RolledBack or RolledBackAssetsKept.
    /// </summary>
    private static BatchRollbackStatus? CloseUndoRecordOnUiThread(BatchCloseContext close,
        BatchTerminalStatus terminalStatus)
    {
        // The caller marshals this through RunOnUiThreadAsync, and the assertion turns any direct
        // off-thread call into an exception before the document is touched.
        AssertUiThread(nameof(CloseUndoRecordOnUiThread));
        if (terminalStatus == BatchTerminalStatus.Success)
        {
            OpExecutor.EndUndoRecord(close.Doc, close.UndoSerial);
            // For example, 120 objects and 5 layers before and after, with no result reporting a
            // change, means the record is forgotten and the registry drops the empty step.
            bool docTouched = BatchRollbackPolicy.AnyResultTouchedDocument(close.BatchCtx.Results)
                || close.PreFingerprint != CaptureFingerprint(close.Doc);
            if (!docTouched) close.UndoRecords.Forget(close.UndoSerial);
            return null;
        }

        // Rollback is considered only when the terminal status allows it and something changed,
        // whether reported by the failing op, by the results or by the fingerprint.
        bool failedOp = BatchRollbackPolicy.CanRollBack(terminalStatus)
            && (close.BatchCtx.FailedOpTouchedDocument
                || BatchRollbackPolicy.DocumentTouched(close.BatchCtx.Results,
                    close.PreFingerprint, CaptureFingerprint(close.Doc)));
        // Results flagged KeptOnRollback steer the classifier toward the assets-kept variant.
        bool keepMarkers = BatchRollbackPolicy.CanRollBack(terminalStatus)
            && close.BatchCtx.Results.Exists(r => r.KeptOnRollback);
        var status = BatchRollbackPolicy.Classify(terminalStatus, close.UndoSerial != 0,
            failedOp, keepMarkers);
        // Non-rollback statuses end the record. Only NotNeeded also forgets it, so other statuses
        // leave the step registered.
        if (status is not (BatchRollbackStatus.RolledBack or BatchRollbackStatus.RolledBackAssetsKept))
        {
            OpExecutor.EndUndoRecord(close.Doc, close.UndoSerial);
            if (status == BatchRollbackStatus.NotNeeded) close.UndoRecords.Forget(close.UndoSerial);
            return status;
        }

        // The record must be ended before it can be undone. The self-undo serial marks this undo
        // as the executor's own while it runs and is cleared even if UndoRecord throws.
        OpExecutor.EndUndoRecord(close.Doc, close.UndoSerial);
        close.UndoRecords.SetSelfUndoSerial(close.UndoSerial);
        try
        {
            // On failure the groups, construction planes and dimension style are left as they are
            // and the serial stays registered.
            if (!OpExecutor.UndoRecord(close.Doc)) return BatchRollbackStatus.Failed;
        }
        finally
        {
            close.UndoRecords.SetSelfUndoSerial(null);
        }
        // Runs only after a successful undo: groups created by the batch are deleted, planes and
        // the dimension style index are restored, then the record is forgotten.
        DeleteRolledBackGroups(close.Doc, close.BatchCtx.CreatedGroupIndices);
        RestoreCplaneSnapshot(close.CplaneSnapshot);
        RestoreDimStyleIndex(close.Doc, close.DimStyleIndex);
        close.UndoRecords.Forget(close.UndoSerial);
        return status;
    }

    /// <summary>
    /// Deletes each index on its own. A failed delete is logged and does not stop the remaining
    /// ones.
    /// </summary>
    private static void DeleteRolledBackGroups(Rhino.RhinoDoc doc, IReadOnlyList<int> groupIndices)
    {
        foreach (var groupIndex in groupIndices)
        {
            if (!doc.Groups.Delete(groupIndex))
            {
                Log.Warn(new PluginLogEvent("ROLLBACK_GROUP_DELETE_FAILED",
                    new Dictionary<string, object?> { ["group_index"] = groupIndex }));
            }
        }
    }

    /// <summary>
    /// Reapplies each captured plane to the viewport object recorded before the batch.
    /// </summary>
    private static void RestoreCplaneSnapshot(IReadOnlyList<CplaneSnapshotEntry> snapshot)
    {
        foreach (var entry in snapshot)
        {
            entry.Viewport.SetConstructionPlane(entry.Plane);
        }
    }

    /// <summary>
    /// NeedsRestore decides whether the current index differs in a way that needs restoring. A
    /// refused SetCurrent is logged, not thrown.
    /// </summary>
    private static void RestoreDimStyleIndex(Rhino.RhinoDoc doc, int priorIndex)
    {
        if (!DimStyleRestore.NeedsRestore(doc.DimStyles.CurrentIndex, priorIndex)) return;
        if (!doc.DimStyles.SetCurrent(priorIndex, true))
            Log.Warn(new PluginLogEvent("ROLLBACK_DIMSTYLE_RESTORE_FAILED"));
    }

    /// <summary>
    /// InvokeRequired is true on any thread other than Rhino's UI thread.
    /// </summary>
    private static void AssertUiThread(string boundary)
    {
        if (Rhino.RhinoApp.InvokeRequired)
            throw new InvalidOperationException($"{boundary} must run on the Rhino UI thread");
    }

    /// <summary>
    /// The log level follows the status: info for either rolled-back variant, error for Failed, and
    /// warn for all others. executed_op_count is the result count, which can be below op_count when
    /// the batch stopped early.
    /// </summary>
    private static void LogRollbackOutcome(BatchContext batchCtx, BatchRollbackStatus status,
        BatchTerminalStatus terminalStatus, int opCount)
    {
        var details = new Dictionary<string, object?>
        {
            ["batch_id"] = batchCtx.BatchId ?? "",
            ["terminal_status"] = terminalStatus.ToString(),
            ["rollback_status"] = BatchRollbackPolicy.ToWire(status),
            ["op_count"] = opCount,
            ["executed_op_count"] = batchCtx.Results.Count
        };
        switch (status)
        {
            case BatchRollbackStatus.RolledBack:
            case BatchRollbackStatus.RolledBackAssetsKept:
                Log.Info(new PluginLogEvent("BATCH_ROLLED_BACK", details));
                break;
            case BatchRollbackStatus.Failed:
                Log.Error(new PluginLogEvent("BATCH_ROLLBACK_FAILED", details));
                break;
            default:
                Log.Warn(new PluginLogEvent("BATCH_ROLLBACK_SKIPPED", details));
                break;
        }
    }

    /// <summary>
    /// The abort notification is sent before the DOC_CHANGED response is built, and the inner ops
    /// so far are attached to that response.
    /// </summary>
    private BatchResponse AbortForDocChange(MutationOpContext ctx, string phase)
    {
        NotifyAbortForDocMismatch();
        return BuildDocChangedError(ctx.BatchCtx, ctx.OpIndex, ctx.InnerOps, phase);
    }

    /// <summary>
    /// Chooses the finalize path by surviving id count. Small counts snapshot on the UI thread and
    /// compute summaries off-thread. Counts over the off-thread limit fall back to chunked
    /// UI-thread summaries. Both paths attach inner ops and report failures through the status
    /// override.
    /// </summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "Batch summary failures must become structured batch errors instead of crashing the plugin.")]
    private async Task<(BatchResponse response, BatchTerminalStatus? statusOverride)> FinalizeBatchAsync(
        Rhino.RhinoDoc batchDoc,
        BatchContext batchCtx,
        List<InnerOpRecord> innerOps,
        IAgentCallbackScope agentScope)
    {
        var deadline = FinalizeDeadline.StartNew();
        var survivingIds = OpExecutorIds.CollectSurvivingIds(batchCtx.Results,
            id => OpExecutor.ReadOnlyOps.Contains(id));
        if (Ops.OffThreadCompute.ExceedsOffThreadLimit(survivingIds.Count))
        {
            Log.Info(new PluginLogEvent("FINALIZE_ON_THREAD_FALLBACK", new Dictionary<string, object?>
            {
                ["surviving_objects"] = survivingIds.Count,
                ["limit"] = 100
            }));
            return await FinalizeBatchOnThreadAsync(batchDoc, batchCtx, innerOps, agentScope, deadline).ConfigureAwait(false);
        }

        // The snapshot is taken on the UI thread inside the agent scope. The compute below runs on
        // whichever thread resumed after this await.
        var (snapshotOutcome, snapshotFault, snapshot) = await RunGuardedUiPhaseAsync(batchDoc,
            InAgentScope(agentScope, () => _executor.FinalizeBatchSnapshot(batchDoc, batchCtx))).ConfigureAwait(false);
        switch (snapshotOutcome)
        {
            case UiPhaseOutcome.DocChanged:
                NotifyAbortForDocMismatch();
                return (AttachInnerOpsFinal(BuildFinalizeError(batchCtx, "DOC_CHANGED",
                        "Active document changed during finalization"), innerOps),
                    BatchTerminalStatus.UnexpectedException);
            case UiPhaseOutcome.Faulted:
                Log.Warn(new PluginLogEvent("FINALIZE_SNAPSHOT_FAULTED",
                    new Dictionary<string, object?> { ["error_type"] = snapshotFault!.GetType().Name }));
                return (AttachInnerOpsFinal(BuildFinalizeError(batchCtx, "FINALIZE_FAILED",
                        snapshotFault.Message), innerOps),
                    BatchTerminalStatus.FinalizeFailure);
        }

        // snapshot is non-null here because the two non-Ok outcomes returned above.
        return (AttachInnerOpsFinal(ComputeFinalizeResponse(batchCtx, snapshot!, deadline), innerOps), null);
    }

    /// <summary>
    /// A compute failure still returns Ok=true with results, refs and a warning, so a missing
    /// summary does not fail a batch whose ops succeeded.
    /// </summary>
    private static BatchResponse ComputeFinalizeResponse(BatchContext batchCtx,
        FinalizeSnapshot snapshot, FinalizeDeadline deadline)
    {
        try
        {
            return BatchExecutorBatchEnd.ComputeThenDispose(
                () => OpExecutor.FinalizeBatchCompute(snapshot, deadline), snapshot, Log.Warn);
        }
        catch (Exception ex)
        {
            Log.Warn(new PluginLogEvent("FINALIZE_COMPUTE_FAILED",
                new Dictionary<string, object?> { ["error_type"] = ex.GetType().Name }));
            return new BatchResponse
            {
                Ok = true,
                RunId = batchCtx.RunId,
                BatchId = batchCtx.BatchId,
                Results = batchCtx.Results,
                Refs = batchCtx.BatchRefs.ToResponse(),
                Warnings = new List<string> { "Off-thread summary computation failed" }
            };
        }
    }

    /// <summary>
    /// Begins on-thread finalization on the UI thread in the agent scope, summarizes objects in
    /// chunks, then completes from the collected state. Document changes and begin faults return
    /// errors, and chunk faults only leave summaries incomplete.
    /// </summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "Off-thread finalization failures must become structured batch errors instead of crashing the plugin.")]
    private async Task<(BatchResponse response, BatchTerminalStatus? statusOverride)> FinalizeBatchOnThreadAsync(
        Rhino.RhinoDoc batchDoc,
        BatchContext batchCtx,
        List<InnerOpRecord> innerOps,
        IAgentCallbackScope agentScope,
        FinalizeDeadline deadline)
    {
        var (beginOutcome, beginFault, state) = await RunGuardedUiPhaseAsync(batchDoc,
            InAgentScope(agentScope, () => _executor.FinalizeBatchOnThreadBegin(batchDoc, batchCtx, deadline)))
            .ConfigureAwait(false);
        switch (beginOutcome)
        {
            case UiPhaseOutcome.DocChanged:
                NotifyAbortForDocMismatch();
                return (AttachInnerOpsFinal(BuildFinalizeError(batchCtx, "DOC_CHANGED",
                        "Active document changed during finalization"), innerOps),
                    BatchTerminalStatus.UnexpectedException);
            case UiPhaseOutcome.Faulted:
                Log.Warn(new PluginLogEvent("FINALIZE_ONTHREAD_FAULTED",
                    new Dictionary<string, object?> { ["error_type"] = beginFault!.GetType().Name }));
                return (AttachInnerOpsFinal(BuildFinalizeError(batchCtx, "FINALIZE_FAILED",
                        beginFault.Message), innerOps),
                    BatchTerminalStatus.FinalizeFailure);
        }
        var abort = await SummarizeOnThreadChunkedAsync(batchDoc, batchCtx, state!, innerOps)
            .ConfigureAwait(false);
        if (abort is { } aborted)
            return aborted;
        return (AttachInnerOpsFinal(OpExecutor.FinalizeBatchOnThreadComplete(batchCtx, state!), innerOps), null);
    }

    /// <summary>
    /// Returns the DOC_CHANGED abort pair when the document changed mid-chunk; otherwise
    /// null so the caller proceeds to complete finalization.
    /// </summary>
    private async Task<(BatchResponse response, BatchTerminalStatus status)?> SummarizeOnThreadChunkedAsync(
        Rhino.RhinoDoc batchDoc, BatchContext batchCtx, OnThreadFinalizeState state, List<InnerOpRecord> innerOps)
    {
        // Without mutations there is nothing to summarize, and the caller completes immediately.
        if (!state.HasMutations) return null;

        bool docChanged = false;
        var total = state.SurvivingIds.Count;
        // Each range of up to 15 objects gets its own guarded UI call with a pump yield between.
        // The deadline limits how many run, and the progress reached is stored on the state.
        state.Progress = await state.Deadline.RunChunksWithinAsync(
            FinalizeChunking.Ranges(total, 15), total,
            async range =>
            {
                // Chunks run outside the agent scope, unlike the begin and snapshot calls.
                var (outcome, fault) = await RunGuardedUiPhaseAsync(batchDoc,
                    () => OpExecutor.SummarizeObjectChunk(batchDoc, batchCtx, state,
                        range.Start, range.Count)).ConfigureAwait(false);
                // Overwritten for each chunk, so it reflects the last chunk run. Returning false
                // for DocChanged or Faulted reports that chunk as unsuccessful to the runner.
                docChanged = outcome == UiPhaseOutcome.DocChanged;
                if (outcome == UiPhaseOutcome.Faulted)
                {
                    Log.Warn(new PluginLogEvent("OBJECT_SUMMARIES_FAILED",
                        new Dictionary<string, object?>
                        {
                            ["phase"] = "object_summaries_on_thread_chunk",
                            ["error_type"] = fault!.GetType().Name
                        }));
                }

                return outcome == UiPhaseOutcome.Ok;
            },
            () => Task.Delay(UiPumpYieldMs)).ConfigureAwait(false);
        if (!docChanged) return null;

        NotifyAbortForDocMismatch();
        return (AttachInnerOpsFinal(BuildFinalizeError(batchCtx, "DOC_CHANGED",
                "Active document changed during finalization"), innerOps),
            BatchTerminalStatus.UnexpectedException);
    }

    /// <summary>
    /// Runs the body on the UI thread after confirming the active document is still the batch
    /// document. A mismatch and any other exception become outcomes instead of throwing, so callers
    /// can decide between abort and log-and-continue.
    /// </summary>
    private static async Task<(UiPhaseOutcome outcome, Exception? fault)> RunGuardedUiPhaseAsync(
        Rhino.RhinoDoc batchDoc,
        Action body)
    {
        try
        {
            await RunOnUiThreadAsync(() =>
            {
                if (!ReferenceEquals(RhinoDoc.ActiveDoc, batchDoc))
                    throw new DocChangedException("batch execution");
                body();
            }).ConfigureAwait(false);
            return (UiPhaseOutcome.Ok, null);
        }
        catch (DocChangedException)
        {
            return (UiPhaseOutcome.DocChanged, null);
        }
        catch (Exception ex)
        {
            return (UiPhaseOutcome.Faulted, ex);
        }
    }

    /// <summary>
    /// Like RunGuardedUiPhaseAsync but carries an observed value alongside the outcome.
    /// </summary>
    private static async Task<(UiPhaseOutcome outcome, Exception? fault, T value)> RunGuardedUiPhaseAsync<T>(
        Rhino.RhinoDoc batchDoc,
        Func<T> body)
    {
        try
        {
            var value = await RunOnUiThreadAsync(() =>
            {
                if (!ReferenceEquals(RhinoDoc.ActiveDoc, batchDoc))
                    throw new DocChangedException("batch execution");
                return body();
            }).ConfigureAwait(false);
            return (UiPhaseOutcome.Ok, null, value);
        }
        catch (DocChangedException)
        {
            return (UiPhaseOutcome.DocChanged, null, default!);
        }
        catch (Exception ex)
        {
            return (UiPhaseOutcome.Faulted, ex, default!);
        }
    }

    /// <summary>
    /// Enter and Exit run on the same thread as the body, the UI thread here. Exit runs even when
    /// the body throws, but not when Enter itself throws.
    /// </summary>
    private static Func<T> InAgentScope<T>(IAgentCallbackScope agentScope, Func<T> body) =>
        () =>
        {
            agentScope.Enter();
            try
            {
                return body();
            }
            finally
            {
                agentScope.Exit();
            }
        };

    /// <summary>
    /// Shared by every mutation doc-change abort. The phase argument tells which step saw the
    /// mismatch.
    /// </summary>
    private static BatchResponse BuildDocChangedError(BatchContext batchCtx, int opIndex, List<InnerOpRecord> innerOps,
        string phase)
    {
        return AttachInnerOpsFinal(OpExecutor.MakeError(batchCtx, new ErrorInfo
        {
            Code = "DOC_CHANGED",
            Message = "Active document changed during batch — aborting for safety",
            OpIndex = opIndex
        }, phase), innerOps);
    }

    /// <summary>
    /// For example, 10 ops stopped at index 4 report "after 4 ops (6 remaining)".
    /// </summary>
    private static BatchResponse BuildBatchTimeoutError(
        BatchContext batchCtx, int opCount, int opIndex, TimeSpan batchTimeout)
    {
        var remaining = opCount - opIndex;
        return OpExecutor.MakeError(batchCtx, new ErrorInfo
        {
            Code = "BATCH_TIMEOUT",
            Message = $"Batch exceeded {batchTimeout.TotalSeconds}s wall-clock limit after {opIndex} ops " +
                      $"({remaining} remaining). Completed ops are persisted. " +
                      "Retry with fewer ops per batch.",
            OpIndex = opIndex
        }, "batch_loop");
    }

    /// <summary>
    /// No batch context exists yet, so the response has no run or batch id. The failure is logged
    /// against the parent tool call id with an empty id list.
    /// </summary>
    private static BatchResponse BuildNoDocError(BatchRequest batchReq)
    {
        var info = new ErrorInfo { Code = "NO_DOC", Message = "No active Rhino document" };
        OpExecutor.LogBatchFailed(batchReq.UiParentToolCallId, System.Array.Empty<string>(), info, "batch_begin");
        return new BatchResponse { Ok = false, Error = info };
    }

    /// <summary>
    /// Keeps the results collected so far, so the client still sees which ops ran before
    /// finalization failed.
    /// </summary>
    private static BatchResponse BuildFinalizeError(BatchContext batchCtx, string code, string message)
    {
        return new BatchResponse
        {
            Ok = false,
            RunId = batchCtx.RunId,
            BatchId = batchCtx.BatchId,
            Results = batchCtx.Results,
            Error = new ErrorInfo { Code = code, Message = message }
        };
    }

    /// <summary>
    /// Records a faulted start or result phase whose failure was deliberately not allowed to stop
    /// the op.
    /// </summary>
    private static void LogPhaseFailed(int opIndex, string phase)
    {
        Log.Warn(new PluginLogEvent("BATCH_PHASE_FAILED",
            new Dictionary<string, object?> { ["op_index"] = opIndex, ["phase"] = phase }));
    }

    /// <summary>
    /// A throwing callback is logged without its exception details and never stops the abort path.
    /// </summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "Abort notifications are best-effort and must not block cleanup of failed batch work.")]
    private void NotifyAbortForDocMismatch()
    {
        try
        {
            _sendAbortNotification?.Invoke();
        }
        catch (Exception)
        {
            Log.Warn(new PluginLogEvent("ABORT_NOTIFICATION_FAILED"));
        }
    }

    /// <summary>
    /// A throwing handler stops later subscribers of the multicast delegate from running, but the
    /// batch goes on.
    /// </summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "Observer handlers must not abort batch execution before the server can report the op result.")]
    private void EmitOpStarted(BatchOpStarted e)
    {
        try
        {
            OpStarted?.Invoke(e);
        }
        catch (Exception)
        {
            Log.Warn(new PluginLogEvent("OP_STARTED_HANDLER_FAILED"));
        }
    }

    /// <summary>
    /// Same handling as EmitOpStarted, applied to completion events from both the result phase and
    /// the timeout path.
    /// </summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "Observer handlers must not abort batch execution before the server can report the op result.")]
    private void EmitOpCompleted(BatchOpCompleted e)
    {
        try
        {
            OpCompleted?.Invoke(e);
        }
        catch (Exception)
        {
            Log.Warn(new PluginLogEvent("OP_COMPLETED_HANDLER_FAILED"));
        }
    }

    // Objects the op consumed must not be selectable; objects it created or modified must be.
    private static List<string>? DeriveSelectableIds(OpResult? result)
    {
        // For example, consumed {a}, created {a,b} and modified {c} give [b,c] in set order. The
        // result is null when nothing remains.
        if (result == null) return null;

        var consumed = new HashSet<string>(result.ConsumedIds ?? []);
        var created = new HashSet<string>();
        foreach (var id in result.CreatedIds ?? [])
            if (!consumed.Contains(id)) created.Add(id);
        foreach (var id in result.ModifiedIds ?? [])
            if (!consumed.Contains(id)) created.Add(id);

        return created.Count > 0 ? new List<string>(created) : null;
    }

    /// <summary>
    /// Copies the list so records added later, for example during the undo close, do not change
    /// this response. An empty list leaves the property unset.
    /// </summary>
    private static BatchResponse AttachInnerOpsFinal(BatchResponse response, List<InnerOpRecord> innerOps)
    {
        if (innerOps.Count > 0)
        {
            response.InnerOpsFinal = new List<InnerOpRecord>(innerOps);
        }

        return response;
    }

    /// <summary>
    /// The delegate's result or exception is moved into the task. RunContinuationsAsynchronously
    /// keeps awaiting code from resuming inline on the UI thread inside SetResult.
    /// </summary>
    internal static Task<T> RunOnUiThreadAsync<T>(Func<T> action)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        RhinoApp.InvokeOnUiThread(() =>
        {
            try
            {
                tcs.SetResult(action());
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });
        return tcs.Task;
    }

    /// <summary>
    /// Same marshalling as the generic overload, for bodies that return nothing. The bool result
    /// only completes the task.
    /// </summary>
    internal static Task RunOnUiThreadAsync(Action action)
    {
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        RhinoApp.InvokeOnUiThread(() =>
        {
            try
            {
                action();
                tcs.SetResult(true);
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });
        return tcs.Task;
    }
}
