/*
 * Runs client-requested op lists against the active Rhino document, marshalling every document
 * touch onto the UI thread through RunOnUiThreadAsync. A query batch runs in one UI-thread call
 * and stops at the first failed op. A mutation batch first pins the active document and opens one
 * undo record. It then runs each op in three UI-thread hops (announce, execute, report), separated
 * by 10 ms delays, and re-checks that the pinned document is still active in each hop. Tool-call
 * and tool-result records build up in innerOps, which goes into the response and to
 * BatchTerminated. A finally block closes the undo record on every exit once the try is entered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Rhino;
using DalnoRel.Server.Models;

namespace DalnoRel.Server
{
    /// Two entry methods on BatchExecutor: a non-destructive query batch
    /// (RunQueryBatch — no undo, no per-op events, no RequestFlush) and the
    /// main mutation batch (RunMutationBatch) that opens one undo record,
    /// walks ops sequentially through OpExecutor.ExecuteSingleOp, and raises
    /// per-op events for subscribers.
    internal sealed class BatchExecutor
    {
        private readonly OpExecutor _executor;
        /// <summary>
        /// Optional callback used by NotifyAbortForDocMismatch whenever a phase finds the active
        /// document switched; null means no notification is sent.
        /// </summary>
        private readonly Action _sendAbortNotification;

        /// <summary>
        /// Phase 2 races each op against this 20 s clock; an op that loses the race is not
        /// cancelled, only abandoned.
        /// </summary>
        private static readonly TimeSpan OpTimeout = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Checked only before an op starts, so a batch can overrun. An op starting at 119 s may
        /// run up to 20 s more before the batch stops.
        /// </summary>
        private static readonly TimeSpan BatchTimeout = TimeSpan.FromSeconds(120);

        private const bool EnablePerOpRedraw = true;
        /// <summary>
        /// Minimum gap between active-view redraws in Phase 3; ops that finish faster share one
        /// redraw.
        /// </summary>
        private const int RedrawThrottleMs = 250;

        internal event Action<BatchOpStarted> OpStarted;
        internal event Action<BatchOpCompleted> OpCompleted;
        internal event Action RequestFlush;
        /// <summary>
        /// Raised from the finally block with the final status and the live innerOps list. It is
        /// not raised when the method returns or throws before the undo record is opened.
        /// </summary>
        internal event Action<BatchTerminalStatus, IReadOnlyList<object>> BatchTerminated;

        internal BatchExecutor(OpExecutor executor, Action sendAbortNotification = null)
        {
            _executor = executor;
            _sendAbortNotification = sendAbortNotification;
        }

        /// Non-destructive batch for query operations.
        internal async Task<BatchResponse> RunQueryBatch(BatchRequest batchReq)
        {
            // The whole query batch is one UI-thread call, so no timeout, document re-check,
            // settle delay or per-op event applies here.
            return await RunOnUiThreadAsync(() =>
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                    return new BatchResponse
                    {
                        Ok = false,
                        Error = new ErrorInfo { Code = "NO_DOC", Message = "No active Rhino document" },
                    };

                // No undo record for non-destructive queries
                BatchContext ctx = _executor.BeginBatch(batchReq.BatchId);

                for (int i = 0; i < batchReq.Ops.Count; i++)
                {
                    OpRequest opReq = batchReq.Ops[i];
                    SingleOpOutcome outcome = _executor.ExecuteSingleOp(doc, ctx, opReq, i);
                    // The first failed op ends the batch, so later ops never run.
                    if (!outcome.Ok)
                        return OpExecutor.MakeError(ctx, outcome.Error);
                }

                // FinalizeBatch is reached only when every op returned Ok.
                return _executor.FinalizeBatch(doc, ctx);
            }).ConfigureAwait(false);
        }

        /// Batch execution with per-op phases: start, execute, result.
        /// Raises OpStarted/OpCompleted per op, with a 10ms delay between phases.
        internal async Task<BatchResponse> RunMutationBatch(BatchRequest batchReq, IDictionary<uint, string> undoLabels)
        {
            // The context is created before the document check, so it exists even when this method
            // returns NO_DOC.
            BatchContext batchCtx = _executor.BeginBatch(batchReq.BatchId);
            var batchStart = Stopwatch.StartNew();

            // Open undo record ONCE at batch start (all ops share this record)
            string undoName = batchReq.UndoName ?? "DalnoRel|step=0";
            // Zero means no undo record is open. Both the undoLabels entry and the finally-block
            // close depend on a non-zero serial.
            uint undoSerial = 0;
            // Resolve the doc whose undo record we'll balance for the entire batch.
            // If the user switches docs mid-batch, ActiveDoc.EndUndoRecord would
            // close the WRONG doc's record — orphaning this one. Every per-op
            // Phase block re-checks that ActiveDoc is still this doc and aborts
            // with DOC_CHANGED if the user switched.
            RhinoDoc batchDoc = await RunOnUiThreadAsync(() => RhinoDoc.ActiveDoc).ConfigureAwait(false);
            // This return comes before the try, so neither the undo close nor BatchTerminated runs
            // for a missing document.
            if (batchDoc == null)
            {
                return new BatchResponse
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "NO_DOC", Message = "No active Rhino document" },
                };
            }
            // A document switch between the two UI calls throws here, outside the try. The
            // exception leaves the method with no undo record opened and no BatchTerminated
            // raised.
            undoSerial = await RunOnUiThreadAsync(() =>
            {
                if (!ReferenceEquals(RhinoDoc.ActiveDoc, batchDoc))
                    throw new InvalidOperationException("Document changed before undo record could be opened");
                return OpExecutor.BeginUndoRecord(batchDoc, undoName);
            }).ConfigureAwait(false);
            // The label is keyed by Rhino's undo serial, so for example serial 17 maps to
            // "DalnoRel|step=0" when no UndoName was supplied.
            if (undoSerial != 0) undoLabels[undoSerial] = undoName;

            // Ordered records: one tool_call per op whose Phase 1 ran, and one tool_result per op
            // that reached Phase 3 or timed out.
            var innerOps = new List<object>();

            // Starts as Success and is overwritten on each early return; the finally block reports
            // whatever value it holds at exit.
            var terminalStatus = BatchTerminalStatus.Success;
            string uiParentToolCallId = batchReq.UiParentToolCallId;
            var lastRedraw = Stopwatch.StartNew();

            try
            {
                for (int i = 0; i < batchReq.Ops.Count; i++)
                {
                    // Batch-level timeout check (before each op)
                    if (batchStart.Elapsed > BatchTimeout)
                    {
                        terminalStatus = BatchTerminalStatus.BatchTimeout;
                        int remaining = batchReq.Ops.Count - i;
                        return OpExecutor.MakeError(batchCtx, new ErrorInfo
                        {
                            Code    = "BATCH_TIMEOUT",
                            Message = $"Batch exceeded {BatchTimeout.TotalSeconds}s wall-clock limit after {i} ops ({remaining} remaining). "
                                    + "Completed ops are persisted. Retry with fewer ops per batch.",
                            OpIndex = i,
                        });
                    }

                    int opIndex = i;
                    OpRequest opReq = batchReq.Ops[i];

                    // Example: parent "abc" and op 2 give "abc:op:2"; with no parent the id is
                    // "batch:op:2".
                    string opToolCallId = uiParentToolCallId != null
                        ? $"{uiParentToolCallId}:op:{opIndex}"
                        : $"batch:op:{opIndex}";

                    // A null parent becomes "", which makes the record builders leave out
                    // parentToolCallId.
                    var opIdentity = new BatchOpIdentity
                    {
                        ToolName           = opReq.Op,
                        ToolCallId         = opToolCallId,
                        ParentToolCallId   = uiParentToolCallId ?? "",
                    };

                    // ---- Phase 1: START (UI thread via RunOnUiThreadAsync) ----
                    var startEvent = new BatchOpStarted { Op = opIdentity };
                    // Only an InvalidOperationException aborts the batch here; any other failure
                    // in this hop is logged and the op still runs.
                    try
                    {
                        await RunOnUiThreadAsync(() =>
                        {
                            if (!ReferenceEquals(RhinoDoc.ActiveDoc, batchDoc))
                                throw new InvalidOperationException("Document changed during batch execution");
                            EmitOpStarted(startEvent);
                            innerOps.Add(BuildToolCallRecord(opIdentity.ToolName, opIdentity.ToolCallId, opIdentity.ParentToolCallId));
                            RequestFlush?.Invoke();
                        }).ConfigureAwait(false);
                    }
                    catch (InvalidOperationException)
                    {
                        // Document-switch aborts report UnexpectedException as the terminal
                        // status.
                        NotifyAbortForDocMismatch();
                        terminalStatus = BatchTerminalStatus.UnexpectedException;
                        return AttachInnerOpsFinal(OpExecutor.MakeError(batchCtx, new ErrorInfo
                        {
                            Code = "DOC_CHANGED",
                            Message = "Active document changed during batch — aborting for safety",
                            OpIndex = opIndex,
                        }), innerOps);
                    }
                    catch (Exception ex)
                    {
                        // Phase 1 emit failed — log and proceed with the op.
                        Log.Warn($"Phase 1 (start emit) failed for op[{opIndex}]: {ex.Message}");
                    }

                    // ---- 10ms settle delay ----
                    await Task.Delay(10).ConfigureAwait(false);

                    // ---- Phase 2: EXECUTE (UI thread with timeout) ----
                    SingleOpOutcome outcome;
                    try
                    {
                        Task<SingleOpOutcome> opTask = RunOnUiThreadAsync(() =>
                        {
                            // Re-check inside the marshalled body — between the Phase 1 await
                            // returning and this op running on the UI thread, the user may
                            // have switched docs. Aborting here protects ExecuteSingleOp and
                            // the final EndUndoRecord from racing against the wrong doc.
                            if (!ReferenceEquals(RhinoDoc.ActiveDoc, batchDoc))
                                throw new InvalidOperationException("Document changed during batch execution");
                            return _executor.ExecuteSingleOp(batchDoc, batchCtx, opReq, opIndex);
                        });
                        // Race the op against a wall clock at await time, NOT via
                        // .Wait(timeout) inside the marshalled lambda (that would
                        // block the UI thread for up to OpTimeout if the op hangs).
                        Task winner = await Task.WhenAny(opTask, Task.Delay(OpTimeout)).ConfigureAwait(false);
                        if (winner == opTask)
                        {
                            // Awaiting the finished task rethrows any exception from the document
                            // check or ExecuteSingleOp into the catch blocks below.
                            outcome = await opTask.ConfigureAwait(false);
                        }
                        else
                        {
                            // On timeout, opTask is left running on the UI thread and its outcome
                            // is never read.
                            terminalStatus = BatchTerminalStatus.OpTimeout;
                            var timeoutCompleted = new BatchOpCompleted
                            {
                                Op      = opIdentity,
                                Ok      = false,
                                ErrorContent = $"Operation '{opReq.Op}' timed out after {OpTimeout.TotalSeconds}s",
                            };
                            // This completion is raised outside the UI-thread call, with no redraw
                            // and no Phase 3.
                            EmitOpCompleted(timeoutCompleted);
                            innerOps.Add(BuildToolResultRecord(opIdentity.ToolName, opIdentity.ToolCallId,
                                timeoutCompleted.ErrorContent, false, opIdentity.ParentToolCallId));
                            return AttachInnerOpsFinal(OpExecutor.MakeError(batchCtx, new ErrorInfo
                            {
                                Code    = "OP_TIMEOUT",
                                Message = $"Operation '{opReq.Op}' at index {opIndex} exceeded {OpTimeout.TotalSeconds}s timeout. "
                                        + "The operation may still be running in Rhino. Completed ops are persisted. "
                                        + "Try simpler geometry or break complex operations into smaller steps.",
                                OpIndex = opIndex,
                            }), innerOps);
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        NotifyAbortForDocMismatch();
                        terminalStatus = BatchTerminalStatus.UnexpectedException;
                        return AttachInnerOpsFinal(OpExecutor.MakeError(batchCtx, new ErrorInfo
                        {
                            Code = "DOC_CHANGED",
                            Message = "Active document changed during batch — aborting for safety",
                            OpIndex = opIndex,
                        }), innerOps);
                    }
                    catch (Exception ex)
                    {
                        // Any other exception, including one thrown by ExecuteSingleOp itself,
                        // becomes an INTERNAL error for this op.
                        terminalStatus = BatchTerminalStatus.UnexpectedException;
                        return AttachInnerOpsFinal(OpExecutor.MakeError(batchCtx, new ErrorInfo
                        {
                            Code    = "INTERNAL",
                            Message = ex.Message,
                            OpIndex = opIndex,
                        }), innerOps);
                    }

                    // ---- 10ms settle delay ----
                    await Task.Delay(10).ConfigureAwait(false);

                    // ---- Phase 3: RESULT (UI thread via RunOnUiThreadAsync) ----
                    var completedEvent = new BatchOpCompleted
                    {
                        Op                   = opIdentity,
                        Ok                   = outcome.Ok,
                        ErrorContent         = outcome.Ok ? "" : (outcome.Error?.Message ?? "Operation failed"),
                        SelectableObjectIds  = DeriveSelectableIds(outcome.Result),
                    };

                    // A failed op still gets its completion event and tool_result record before
                    // the check below ends the batch.
                    try
                    {
                        await RunOnUiThreadAsync(() =>
                        {
                            if (!ReferenceEquals(RhinoDoc.ActiveDoc, batchDoc))
                                throw new InvalidOperationException("Document changed during batch execution");
                            EmitOpCompleted(completedEvent);
                            // On success the record's content is the tool name; on failure it is
                            // the error text.
                            innerOps.Add(BuildToolResultRecord(
                                opIdentity.ToolName, opIdentity.ToolCallId,
                                completedEvent.Ok ? opIdentity.ToolName : completedEvent.ErrorContent,
                                completedEvent.Ok, opIdentity.ParentToolCallId,
                                completedEvent.SelectableObjectIds));
                            RequestFlush?.Invoke();
                            // Example: with ops taking about 120 ms including both 10 ms delays,
                            // elapsed time passes 250 ms on roughly every third op, and only then
                            // is the view redrawn.
                            if (lastRedraw.ElapsedMilliseconds >= RedrawThrottleMs)
                            {
                                // If there is no active view, nothing is drawn but the throttle
                                // timer still restarts.
                                batchDoc.Views.ActiveView?.Redraw();
                                lastRedraw.Restart();
                            }
                        }).ConfigureAwait(false);
                    }
                    catch (InvalidOperationException)
                    {
                        NotifyAbortForDocMismatch();
                        terminalStatus = BatchTerminalStatus.UnexpectedException;
                        return AttachInnerOpsFinal(OpExecutor.MakeError(batchCtx, new ErrorInfo
                        {
                            Code = "DOC_CHANGED",
                            Message = "Active document changed during batch — aborting for safety",
                            OpIndex = opIndex,
                        }), innerOps);
                    }
                    catch (Exception ex)
                    {
                        // Any other Phase 3 failure is only logged; the op's own outcome is still
                        // checked below.
                        Log.Warn($"Phase 3 (result emit) failed for op[{opIndex}]: {ex.Message}");
                    }

                    // Checked only after Phase 3, so subscribers and innerOps see the failure
                    // before the batch stops and later ops never start.
                    if (!outcome.Ok)
                    {
                        terminalStatus = BatchTerminalStatus.OpFailure;
                        return AttachInnerOpsFinal(OpExecutor.MakeError(batchCtx, outcome.Error), innerOps);
                    }
                }

                // ---- All ops succeeded ----
                BatchResponse batchResult;
                try
                {
                    // Finalization runs after every op succeeded, with the document re-checked and
                    // the undo record still open.
                    batchResult = await RunOnUiThreadAsync(() =>
                    {
                        if (!ReferenceEquals(RhinoDoc.ActiveDoc, batchDoc))
                            throw new InvalidOperationException("Document changed during batch finalization");
                        return _executor.FinalizeBatch(batchDoc, batchCtx);
                    }).ConfigureAwait(false);
                }
                catch (InvalidOperationException)
                {
                    NotifyAbortForDocMismatch();
                    terminalStatus = BatchTerminalStatus.UnexpectedException;
                    // Unlike op-level errors, the finalization errors are built here directly and
                    // carry no OpIndex.
                    return AttachInnerOpsFinal(new BatchResponse
                    {
                        Ok = false,
                        RunId = batchCtx.RunId,
                        BatchId = batchCtx.BatchId,
                        Results = batchCtx.Results,
                        Error = new ErrorInfo
                        {
                            Code = "DOC_CHANGED",
                            Message = "Active document changed during finalization",
                        },
                    }, innerOps);
                }
                catch (Exception ex)
                {
                    // This is the only path that sets FinalizeFailure, separating finalize errors
                    // from op failures.
                    terminalStatus = BatchTerminalStatus.FinalizeFailure;
                    return AttachInnerOpsFinal(new BatchResponse
                    {
                        Ok = false,
                        RunId = batchCtx.RunId,
                        BatchId = batchCtx.BatchId,
                        Results = batchCtx.Results,
                        Error = new ErrorInfo { Code = "FINALIZE_FAILED", Message = ex.Message },
                    }, innerOps);
                }

                return AttachInnerOpsFinal(batchResult, innerOps);
            }
            finally
            {
                try
                {
                    // This runs on every exit from the try, including early returns, and closes
                    // the record on batchDoc rather than the current ActiveDoc.
                    if (undoSerial != 0)
                    {
                        await RunOnUiThreadAsync(() =>
                        {
                            OpExecutor.EndUndoRecord(batchDoc, undoSerial);
                        }).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    // A failed close is only logged; BatchTerminated still fires below.
                    Log.Warn("Failed to close undo record: " + ex.Message);
                }
                // Fire BatchTerminated regardless of outcome so subscribers
                // also see failed/timeout batches.
                try
                {
                    BatchTerminated?.Invoke(terminalStatus, innerOps);
                }
                catch (Exception ex)
                {
                    Log.Warn("BatchTerminated handler failed: " + ex.Message);
                }
            }
        }

        /// Sends the abort notification after a document switch; failures are logged.
        private void NotifyAbortForDocMismatch()
        {
            try { _sendAbortNotification?.Invoke(); }
            catch (Exception ex) { Log.Warn($"Failed to send agent/abort on doc switch: {ex.Message}"); }
        }

        /// Raises the per-op events; handler failures are logged, never propagated.
        private void EmitOpStarted(BatchOpStarted e)
        {
            try { OpStarted?.Invoke(e); }
            catch (Exception ex) { Log.Warn($"OpStarted handler failed: {ex.Message}"); }
        }

        private void EmitOpCompleted(BatchOpCompleted e)
        {
            try { OpCompleted?.Invoke(e); }
            catch (Exception ex) { Log.Warn($"OpCompleted handler failed: {ex.Message}"); }
        }

        /// Created and modified ids that were not consumed by the op, or null if none.
        private static List<string> DeriveSelectableIds(OpResult result)
        {
            // Example: created {a,b}, modified {b,c} and consumed {a} yield b and c in HashSet
            // order; null lists count as empty and matching is case-sensitive.
            if (result == null) return null;
            var consumedSet = new HashSet<string>(result.ConsumedIds ?? new List<string>());
            var set = new HashSet<string>();
            foreach (string id in result.CreatedIds ?? new List<string>())
                if (!consumedSet.Contains(id)) set.Add(id);
            foreach (string id in result.ModifiedIds ?? new List<string>())
                if (!consumedSet.Contains(id)) set.Add(id);
            // Returning null instead of an empty list makes BuildToolResultRecord omit
            // relevantUiSelectableObjectIds.
            return set.Count > 0 ? new List<string>(set) : null;
        }

        /// Snapshots innerOps into the BatchResponse. When innerOps is empty,
        /// the field is left untouched.
        private static BatchResponse AttachInnerOpsFinal(BatchResponse response, List<object> innerOps)
        {
            if (innerOps.Count > 0)
            {
                // The copy keeps the response apart from the live list later passed to
                // BatchTerminated.
                response.InnerOpsFinal = new List<object>(innerOps);
            }
            return response;
        }

        /// parentToolCallId is omitted (not null) in the record when it is empty.
        private static Dictionary<string, object> BuildToolCallRecord(
            string toolName,
            string toolCallId,
            string parentToolCallId)
        {
            var record = new Dictionary<string, object>
            {
                ["type"]        = "tool_call",
                ["toolName"]    = toolName,
                ["toolCallId"]  = toolCallId,
                ["content"]     = toolName,
            };
            if (!string.IsNullOrEmpty(parentToolCallId))
                record["parentToolCallId"] = parentToolCallId;
            return record;
        }

        private static Dictionary<string, object> BuildToolResultRecord(
            string toolName,
            string toolCallId,
            string content,
            bool ok,
            string parentToolCallId,
            List<string> selectableObjectIds = null)
        {
            var record = new Dictionary<string, object>
            {
                ["type"]        = "tool_result",
                ["toolName"]    = toolName,
                ["toolCallId"]  = toolCallId,
                ["content"]     = content,
                ["ok"]          = ok,
            };
            if (!string.IsNullOrEmpty(parentToolCallId))
                record["parentToolCallId"] = parentToolCallId;
            if (selectableObjectIds != null)
                record["relevantUiSelectableObjectIds"] = selectableObjectIds;
            return record;
        }

        /// Invokes the work on the Rhino UI thread and returns a task that
        /// completes with its result or exception.
        internal static Task<T> RunOnUiThreadAsync<T>(Func<T> action)
        {
            // The source is created without RunContinuationsAsynchronously, so continuations may
            // run inline on the UI thread when SetResult is called.
            var tcs = new TaskCompletionSource<T>();
            // The cast gives the lambda a concrete delegate type to pass to InvokeOnUiThread.
            RhinoApp.InvokeOnUiThread((Action)(() =>
            {
                // Exceptions, including the document-switch InvalidOperationException, are stored
                // in the task so they surface at the caller's await instead of on the UI thread.
                try { tcs.SetResult(action()); }
                catch (Exception ex) { tcs.SetException(ex); }
            }));
            return tcs.Task;
        }

        internal static Task RunOnUiThreadAsync(Action action)
        {
            // Wrapping the action in a bool-returning one lets both overloads share the same
            // marshalling and exception capture.
            return RunOnUiThreadAsync<bool>(() => { action(); return true; });
        }
    }
}
