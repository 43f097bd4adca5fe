/*
 * Listens to Rhino document, object, layer, group, block-definition, command and undo events,
 * keeps a SceneIndex of layers and objects in step with the document, and turns reported changes
 * into batched diffs for a connected agent. Each object handler first updates the index when the
 * gate allows index writes, then, if the gate says to report, builds a raw diff stamped with the
 * current top-level command's instance tag and hands it to a SceneDiffAccumulator. ScheduleFlush
 * debounces these changes: each new change restarts a 200 ms timer, and when the timer expires the
 * flush is posted through the UI dispatcher. The flush drains the accumulator, merges in the
 * metadata of finished commands and sends "scene/invalidated". Command begin and end events keep a
 * nesting depth so that only outermost commands get a name and tag, and undo events rebuild the
 * index and, unless suppressed, send "scene/undo". Start subscribes the handlers and Stop removes
 * them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DalnoRel.Server.Models;
using DalnoRel.Server.Ops;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace DalnoRel.Server;

/// <summary>
/// Implements the undo registry and the agent callback scope by passing calls through to two owned
/// instances, so the same object that watches Rhino events can tell agent-registered undos and
/// agent callbacks apart.
/// </summary>
internal sealed class SceneEventMonitor : IDisposable, IUndoRecordRegistry, IAgentCallbackScope
{
    // Serial-based undo registry and agent callback depth.
    private readonly UndoRecordSet _undoRecords = new();
    /// <summary>
    /// Its IsActive state is read live by the gate through the lambda passed in the constructor,
    /// and it is also logged with every detected undo.
    /// </summary>
    private readonly AgentCallbackScope _agentCallbackScope = new();

    /// <summary>
    /// Serial of an undo started by this plugin itself. When an end-undo event carries this serial,
    /// OnUndoRedo drops it quietly instead of reporting it. Null means no such undo is pending.
    /// </summary>
    private uint? _selfUndoSerial;

    // Diff accumulation engine
    private readonly SceneDiffAccumulator _diffAccumulator = new();
    /// <summary>
    /// Object and layer index, kept current by per-event upserts and removals and by full rebuilds;
    /// exposed through the SceneIndex property.
    /// </summary>
    private readonly SceneIndex _sceneIndex = new();
    /// <summary>
    /// Sends a method name and a payload to the agent side. It is called with "scene/invalidated"
    /// and "scene/undo", and the returned task is discarded rather than awaited.
    /// </summary>
    private readonly Func<string, object, Task> _notify;
    /// <summary>
    /// Checked at flush time; while it returns false, accumulated diffs stay in the accumulator
    /// instead of being drained.
    /// </summary>
    private readonly Func<bool> _isConnected;
    /// <summary>
    /// Used to bring the debounced flush back from the thread-pool timer task.
    /// </summary>
    private readonly IUiDispatcher _ui;
    /// <summary>
    /// Decides whether handlers may write to the index and whether they report diffs; it sees the
    /// agent scope state through a delegate.
    /// </summary>
    private readonly SceneEventGate _gate;
    /// <summary>
    /// Coordinates index clearing and rebuilding around document open, using the command depth and
    /// the callbacks wired up in the constructor.
    /// </summary>
    private readonly DocumentOpenCoordinator _openCoordinator;

    // Debounced invalidation notification
    private CancellationTokenSource? _debounceCts;

    // Current command name tracking — set on BeginCommand, cleared on EndCommand
    private string? _currentCommandName;

    // Unique per-command instance tag so rapid successive commands with same name aren't merged.
    private string? _currentCommandInstanceTag;
    /// <summary>
    /// Incremented with Interlocked to build tags such as "cmd-1", "cmd-2", so two runs of the same
    /// command get distinct tags.
    /// </summary>
    private long _nextCommandSequence;
    /// <summary>
    /// Number of commands begun but not yet ended. A value of 1 marks the outermost command. It is
    /// clamped at 0 in OnEndCommand and is also read by the open coordinator.
    /// </summary>
    private int _commandNestingDepth;

    // Tracks commands that ended since last flush, so their diffs are stamped EndCommand even if
    // a new command started before flush fired. Key = instance tag, value = (name, result, undo, redo).
    private readonly object _completedCommandsLock = new();
    /// <summary>
    /// Filled in OnEndCommand and copied, then cleared, under _completedCommandsLock at each flush
    /// that gets past the empty and connection checks.
    /// </summary>
    private readonly Dictionary<string, (string name, string result, bool isUndo, bool isRedo)> _completedCommands = new();

    // Bulk undo suppression — set true during large bulk undo operations to
    // skip reporting non-agent undos.
    private bool _suppressAllUndos;

    /// <summary>
    /// Construction subscribes to nothing; no Rhino events reach this instance until Start is
    /// called.
    /// </summary>
    public SceneEventMonitor(Func<string, object, Task> notify, Func<bool> isConnected, IUiDispatcher ui)
    {
        _notify = notify;
        _isConnected = isConnected;
        _ui = ui;
        // The gate receives a lambda rather than a value, so it sees the agent scope state at the
        // moment it checks it.
        _gate = new SceneEventGate(() => _agentCallbackScope.IsActive);
        // The coordinator gets a reader for the live command depth, an index clear, a cache reset,
        // a rebuild against whatever document is active when it fires, and two log sinks.
        _openCoordinator = new DocumentOpenCoordinator(
            _gate,
            () => _commandNestingDepth,
            _sceneIndex.Clear,
            ClearDocumentCaches,
            trigger => RebuildIndexFromDoc(RhinoDoc.ActiveDoc, trigger),
            evt => Log.Info(evt),
            evt => Log.Warn(evt));
        // The delegate reads Config on each call, so a change to the setting is picked up by the
        // index without rebuilding this monitor.
        _sceneIndex.IncludeHiddenObjects = () => Config.IncludeHiddenObjects;
    }

    public bool IsConversationActive => _gate.ConversationActive;
    public SceneIndex SceneIndex => _sceneIndex;

    // ── IUndoRecordRegistry ────────────────────────────────────────────────

    public void Register(uint serialNumber, string label, int? stepNumber) => _undoRecords.Add(serialNumber, label, stepNumber);

    /// <summary>
    /// Passing null clears the pending self-undo serial.
    /// </summary>
    public void SetSelfUndoSerial(uint? serialNumber) => _selfUndoSerial = serialNumber;

    /// <summary>
    /// While true, every end-undo is swallowed in OnUndoRedo and its registry entry is removed,
    /// agent-registered or not.
    /// </summary>
    public void SetSuppressAllUndoEvents(bool suppress) => _suppressAllUndos = suppress;

    public void Forget(uint serialNumber) => _undoRecords.TryRemove(serialNumber, out _);
    public int CountUndoRecordsFrom(uint anchorSerial) => _undoRecords.CountFrom(anchorSerial);

    // ── IAgentCallbackScope ──────────────────────────────────────────────────────

    public void Enter() => _agentCallbackScope.Enter();
    public void Exit() => _agentCallbackScope.Exit();
    /// <summary>
    /// The same state the gate reads through its constructor lambda.
    /// </summary>
    public bool IsActive => _agentCallbackScope.IsActive;

    /// <summary>
    /// Snapshots and resets the agent callback scope nesting depth.</summary>
    public AgentCallbackScopeBalance TakeBalance() => _agentCallbackScope.TakeBalance();

    /// <summary>
    /// Call once before events are needed; every handler below is attached here.
    /// </summary>
    public void Start()
    {
        SubscribeDocEvents();
    }

    public void Stop()
    {
        // Detaches all handlers, then cancels the pending debounce timer. A flush already posted
        // to the UI dispatcher is not recalled by this.
        UnsubscribeDocEvents();
        _debounceCts?.Cancel();
    }

    /// <summary>
    /// Activating a conversation flushes at once any changes gathered while it was inactive, since
    /// FlushPendingInvalidation leaves them in the accumulator when the gate says the conversation
    /// is inactive.
    /// </summary>
    public void SetConversationActive(bool active)
    {
        _gate.ConversationActive = active;
        if (active)
            FlushPendingInvalidation();
    }

    // ── Scene index maintenance ───────────────────────────────────────

    /// <summary>
    /// Rebuild the index entry for a single RhinoObject in-place. Used by
    /// modify/add/replace/grip-edit. Removal is handled by OnObjectDeleted
    /// directly (Guid known from event args).
    /// </summary>
    private SceneIndexEntry? UpdateIndexForObject(RhinoObject obj)
    {
        // Prefers the object's own document and falls back to the active document.
        var doc = obj.Document ?? RhinoDoc.ActiveDoc;
        // Returns null without touching the index when there is no document or the layer is not
        // indexable; callers then take the box from the object itself through ReportBox.
        if (doc is null || !TryResolveIndexLayer(doc, obj, out var liveLayer))
            return null;

        // The layer row is upserted before the entry, so the layer the entry points to is present
        // in the index as well.
        _sceneIndex.UpsertLayer(SceneIndexProjection.ToLayer(liveLayer!));
        var entry = SceneIndexProjection.ToEntry(obj, liveLayer!);
        _sceneIndex.Upsert(entry);
        return entry;
    }

    /// <summary>
    /// Reuses the box just written to the index when there is one, so bounds are not computed
    /// twice; otherwise it computes them from the object. Both results are [x, y, z] arrays.
    /// </summary>
    private static (double[] bboxMin, double[] bboxMax) ReportBox(SceneIndexEntry? written, RhinoObject obj)
    {
        if (written is { } w)
            return (w.BboxMin, w.BboxMax);
        var box = ObjectBounds.Of(obj);
        return (new[] { box.Min.X, box.Min.Y, box.Min.Z }, new[] { box.Max.X, box.Max.Y, box.Max.Z });
    }

    /// <summary>
    /// Silent counterpart of TryResolveEventLayer: it logs nothing and also applies the
    /// IsIndexedLayer rule to the layer's id, deleted and reference state.
    /// </summary>
    private static bool TryResolveIndexLayer(RhinoDoc doc, RhinoObject obj, out Layer? layer)
    {
        layer = null;
        var layerIndex = obj.Attributes.LayerIndex;
        if (!SceneIndexRebuild.IsLayerIndexInRange(layerIndex, doc.Layers.Count))
            return false;

        // A null or non-indexed layer would make Upsert throw and take the whole
        // add/modify invalidation down with it.
        var candidate = doc.Layers[layerIndex];
        if (candidate is null || !SceneIndexRebuild.IsIndexedLayer(candidate.Id, candidate.IsDeleted, candidate.IsReference))
            return false;

        layer = candidate;
        return true;
    }

    /// <summary>
    /// The stopwatch starts after the layer scan, so the elapsed time passed to SceneIndexScan
    /// covers only the object scan.
    /// </summary>
    private static SceneIndexScan ScanDocument(RhinoDoc doc)
    {
        var layers = ScanLayers(doc);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var objects = ScanObjects(doc);
        return new SceneIndexScan(layers, objects.Entries, sw.ElapsedMilliseconds, objects.FailedCount, objects.FirstErrorType);
    }

    /// <summary>
    /// Projects every layer that passes the IsIndexedLayer rule; the others are skipped.
    /// </summary>
    private static List<SceneIndexLayer> ScanLayers(RhinoDoc doc)
    {
        var layers = new List<SceneIndexLayer>();
        foreach (var layer in doc.Layers)
        {
            if (!SceneIndexRebuild.IsIndexedLayer(layer.Id, layer.IsDeleted, layer.IsReference)) continue;
            layers.Add(SceneIndexProjection.ToLayer(layer));
        }
        return layers;
    }

    /// <summary>
    /// Hidden objects are enumerated and reference objects are not; each object is projected
    /// through ProjectObject.
    /// </summary>
    private static SceneIndexCollection ScanObjects(RhinoDoc doc)
    {
        var enumerator = new ObjectEnumeratorSettings
        {
            HiddenObjects = true,
            ReferenceObjects = false,
        };
        return SceneIndexRebuild.CollectEntries(
            doc.Objects.GetObjectList(enumerator),
            obj => ProjectObject(doc, obj));
    }

    /// <summary>
    /// A null result skips deleted objects and objects whose layer is out of range, null or not
    /// indexable.
    /// </summary>
    private static SceneIndexEntry? ProjectObject(RhinoDoc doc, RhinoObject obj)
    {
        if (obj.IsDeleted || !TryResolveIndexLayer(doc, obj, out var liveLayer))
            return null;
        return SceneIndexProjection.ToEntry(obj, liveLayer!);
    }

    /// <summary>
    /// Rebuild path used by the document-open coordinator and by undo/redo; drift logging is off
    /// there.
    /// </summary>
    private void RebuildIndexFromDoc(RhinoDoc? doc, string triggerType)
        => RebuildIndex(doc, triggerType, logDrift: false);

    /// <summary>Entry for <c>user/message</c> only (<c>pre_user_message</c> / <c>post_user_message</c>).</summary>
    internal void RebuildForUserMessage(UserMessageTrigger trigger)
    {
        // Must run on the UI thread; the guard asserts this.
        UiThreadGuard.Assert(nameof(SceneEventMonitor) + "." + nameof(RebuildForUserMessage));
        var code = SceneIndexRebuild.TriggerCode(trigger);
        // When the coordinator handles recovery at this user message, the normal rebuild below is
        // skipped.
        if (_openCoordinator.RecoverAtUserMessage(code))
            return;

        var doc = RhinoDoc.ActiveDoc;
        if (doc is null)
            return;
        // User messages are the only rebuild path here that asks for drift logging.
        RebuildIndex(doc, code, logDrift: true);
    }

    private void RebuildIndex(RhinoDoc? doc, string triggerCode, bool logDrift)
    {
        UiThreadGuard.Assert(nameof(SceneEventMonitor) + "." + nameof(RebuildIndex));
        // The scan is passed as a lambda so Run decides when it happens. A null document yields
        // SceneIndexScan.Empty instead of touching Rhino.
        SceneIndexRebuild.Run(
            _sceneIndex,
            triggerCode,
            () => doc is null ? SceneIndexScan.Empty : ScanDocument(doc),
            logDrift,
            evt => Log.Info(evt),
            evt => Log.Warn(evt));
    }

    /// <summary>
    /// Both the open and object events need the coordinator and the gate, so they are wired in one
    /// place and mirrored in UnsubscribeDocEvents.
    /// </summary>
    private void SubscribeDocEvents()
    {
        RhinoDoc.BeginOpenDocument += OnBeginOpenDocument;
        RhinoDoc.EndOpenDocument += OnEndOpenDocument;

        RhinoDoc.AddRhinoObject += OnObjectAdded;
        RhinoDoc.DeleteRhinoObject += OnObjectDeleted;
        RhinoDoc.UndeleteRhinoObject += OnObjectAdded; // same handling as add
        RhinoDoc.ReplaceRhinoObject += OnObjectReplaced;
        RhinoDoc.ModifyObjectAttributes += OnObjectModified;
        // Transforms are captured before they are applied, so the handler can still read the
        // objects' pre-transform bounding boxes.
        RhinoDoc.BeforeTransformObjects += OnBeforeTransformObjects;

        RhinoDoc.LayerTableEvent += OnLayerTableEvent;
        RhinoDoc.GroupTableEvent += OnGroupTableEvent;
        RhinoDoc.InstanceDefinitionTableEvent += OnInstanceDefinitionTableEvent;

        Command.BeginCommand += OnBeginCommand;
        Command.EndCommand += OnEndCommand;
        Command.UndoRedo += OnUndoRedo;
    }

    /// <summary>
    /// Must remove exactly the handlers SubscribeDocEvents added, including the undelete handler
    /// that shares OnObjectAdded.
    /// </summary>
    private void UnsubscribeDocEvents()
    {
        RhinoDoc.BeginOpenDocument -= OnBeginOpenDocument;
        RhinoDoc.EndOpenDocument -= OnEndOpenDocument;

        RhinoDoc.AddRhinoObject -= OnObjectAdded;
        RhinoDoc.DeleteRhinoObject -= OnObjectDeleted;
        RhinoDoc.UndeleteRhinoObject -= OnObjectAdded;
        RhinoDoc.ReplaceRhinoObject -= OnObjectReplaced;
        RhinoDoc.ModifyObjectAttributes -= OnObjectModified;
        RhinoDoc.BeforeTransformObjects -= OnBeforeTransformObjects;

        RhinoDoc.LayerTableEvent -= OnLayerTableEvent;
        RhinoDoc.GroupTableEvent -= OnGroupTableEvent;
        RhinoDoc.InstanceDefinitionTableEvent -= OnInstanceDefinitionTableEvent;

        Command.BeginCommand -= OnBeginCommand;
        Command.EndCommand -= OnEndCommand;
        Command.UndoRedo -= OnUndoRedo;
    }

    /// <summary>
    /// Forwards only the merge and reference flags; the coordinator keeps the open-in-progress
    /// state.
    /// </summary>
    private void OnBeginOpenDocument(object? sender, DocumentOpenEventArgs e)
        => _openCoordinator.Begin(e.Merge, e.Reference);

    private void OnEndOpenDocument(object? sender, DocumentOpenEventArgs e)
        => _openCoordinator.End(e.Merge, e.Reference);

    /// <summary>Broad catch-all per-document cache reset: geometry cache, collision verdict cache,
    /// and definition mutation tracking are all tied to a specific document and must be cleared
    /// whenever that document is replaced (new/open/reconnect), because doc_id identity is
    /// shared across different files opened in the same RhinoDoc session.</summary>
    private static void ClearDocumentCaches()
    {
        DefinitionRevisionTracker.Clear();
        DefinitionGeometryCache.Clear();
        CollisionVerdictCache.Clear();
    }

    /// <summary>
    /// The index is updated before the report check, so the index stays current even while nothing
    /// is being reported.
    /// </summary>
    private void OnObjectAdded(object? sender, RhinoObjectEventArgs e)
    {
        if (e.TheObject.IsReference)
        {
            // Still count the skipped reference, but skip the index update and the diff/invalidation.
            _gate.CountReferenceObject();
            return;
        }

        SceneIndexEntry? written = null;
        // The added-object count moves only when the index was actually allowed to change.
        if (_gate.IndexWritesEnabled)
        {
            written = UpdateIndexForObject(e.TheObject);
            _gate.CountAddedObject();
        }

        // Past this point the change is reported, so the diff and the flush happen only when the
        // gate allows it.
        if (!_gate.ShouldReport) return;

        var doc = e.TheObject.Document;
        var obj = e.TheObject;
        // If the layer cannot be resolved, a warning is logged and no diff is made, although the
        // index write above has already happened.
        if (!TryResolveEventLayer(doc, obj.Attributes.LayerIndex, "object_added",
                out var layerId, out var layerPath))
            return;

        var (bboxMin, bboxMax) = ReportBox(written, obj);

        // IsUndo and IsRedo come from the document state at event time, so an object restored by
        // undo is marked as such.
        _diffAccumulator.AccumulateAdd(new RawObjectDiff
        {
            Id = obj.Id,
            CommandInstanceTag = _currentCommandInstanceTag,
            ObjectType = obj.ObjectType.ToString(),
            Name = obj.Attributes.Name ?? "",
            LayerId = layerId,
            LayerPath = layerPath,
            BboxMin = bboxMin,
            BboxMax = bboxMax,
            IsUndo = doc?.UndoActive ?? false,
            IsRedo = doc?.RedoActive ?? false,
            Metrics = ExtractGeometryMetrics(obj),
        });

        ScheduleFlush();
    }

    /// <summary>
    /// Uses the id from the event args, so no layer lookup is needed and removals are reported even
    /// when the object's layer can no longer be resolved.
    /// </summary>
    private void OnObjectDeleted(object? sender, RhinoObjectEventArgs e)
    {
        if (e.TheObject.IsReference) return;
        if (_gate.IndexWritesEnabled)
            _sceneIndex.Remove(e.ObjectId);
        if (!_gate.ShouldReport) return;

        _diffAccumulator.AccumulateRemove(e.ObjectId.ToString(), _currentCommandInstanceTag);

        ScheduleFlush();
    }

    private void OnObjectReplaced(object? sender, RhinoReplaceObjectEventArgs e)
    {
        if (e.NewRhinoObject.IsReference) return;

        // Replaces the index entry with the new object's projection when writes are allowed.
        var written = _gate.IndexWritesEnabled ? UpdateIndexForObject(e.NewRhinoObject) : null;

        if (!_gate.ShouldReport) return;

        var doc = e.Document;
        var newObj = e.NewRhinoObject;
        var oldObj = e.OldRhinoObject;

        if (!TryResolveEventLayer(doc, newObj.Attributes.LayerIndex, "object_replaced",
                out var layerId, out var layerPath))
            return;

        var (bboxMin, bboxMax) = ReportBox(written, newObj);
        // The old box is computed from the old object because the index entry was already
        // overwritten with the new object's data a few lines above.
        var (oldBboxMin, oldBboxMax) = ReportBox(null, oldObj);

        // OldRhinoObject may differ from NewRhinoObject when undo/redo swaps an object,
        // or when a command converts the object's type in place — both code paths
        // route through Replace. Capture the pre-replace type so the agent can see whether
        // the object was also retyped.
        var rawDiff = new RawObjectDiff
        {
            Id = newObj.Id,
            CommandInstanceTag = _currentCommandInstanceTag,
            ObjectType = newObj.ObjectType.ToString(),
            Name = newObj.Attributes.Name ?? "",
            LayerId = layerId,
            LayerPath = layerPath,
            BboxMin = bboxMin,
            BboxMax = bboxMax,
            OldBboxMin = oldBboxMin,
            OldBboxMax = oldBboxMax,
            IsUndo = doc?.UndoActive ?? false,
            IsRedo = doc?.RedoActive ?? false,
            Metrics = ExtractGeometryMetrics(newObj),
            OldMetrics = ExtractGeometryMetrics(oldObj),
        };
        // OldObjectType is set only when the type actually changed and stays unset otherwise.
        if (oldObj.ObjectType != newObj.ObjectType)
            rawDiff.OldObjectType = oldObj.ObjectType.ToString();
        _diffAccumulator.AccumulateModified(rawDiff);

        ScheduleFlush();
    }

    private void OnObjectModified(object? sender, RhinoModifyObjectAttributesEventArgs e)
    {
        if (e.RhinoObject.IsReference) return;

        // The index entry is refreshed with the object's current attributes, such as a new layer,
        // before the diff is built.
        var written = _gate.IndexWritesEnabled ? UpdateIndexForObject(e.RhinoObject) : null;

        if (!_gate.ShouldReport) return;

        var doc = e.Document;
        var oldAttr = e.OldAttributes;
        var newAttr = e.NewAttributes;

        if (!TryResolveEventLayer(doc, e.RhinoObject.Attributes.LayerIndex, "object_modified",
                out var layerId, out var layerPath))
            return;

        var (bboxMin, bboxMax) = ReportBox(written, e.RhinoObject);

        var diff = new RawAttributeDiff
        {
            Id = e.RhinoObject.Id,
            CommandInstanceTag = _currentCommandInstanceTag,
            ObjectType = e.RhinoObject.ObjectType.ToString(),
            Name = e.RhinoObject.Attributes.Name ?? "",
            LayerId = layerId,
            LayerPath = layerPath,
            BboxMin = bboxMin,
            BboxMax = bboxMax,
        };

        // The diff is accumulated and a flush is scheduled only when at least one tracked
        // attribute differs; otherwise the event is dropped.
        if (PopulateAttributeChanges(diff, oldAttr, newAttr, doc))
        {
            _diffAccumulator.AccumulateAttribute(diff);
            ScheduleFlush();
        }
    }

    /// <summary>
    /// Compares the tracked attributes one by one, fills the matching old/new pairs on the diff and
    /// returns whether anything differed. For example, a rename from "A" to null gives OldName "A"
    /// and NewName "".
    /// </summary>
    private static bool PopulateAttributeChanges(
        RawAttributeDiff diff, ObjectAttributes oldAttr, ObjectAttributes newAttr, RhinoDoc? doc)
    {
        var anyChange = false;

        // Layer change
        var layerChanged = oldAttr.LayerIndex != newAttr.LayerIndex;
        // Layer ids and paths need the document's layer table, so a layer change is not recorded
        // when the document is null.
        if (layerChanged && doc is not null)
        {
            diff.OldLayerId = doc.Layers[oldAttr.LayerIndex]?.Id;
            diff.OldLayerPath = doc.Layers[oldAttr.LayerIndex]?.FullPath;
            diff.NewLayerId = doc.Layers[newAttr.LayerIndex]?.Id;
            diff.NewLayerPath = doc.Layers[newAttr.LayerIndex]?.FullPath;
            anyChange = true;
        }

        if (oldAttr.Name != newAttr.Name)
        { diff.OldName = oldAttr.Name ?? ""; diff.NewName = newAttr.Name ?? ""; anyChange = true; }

        if (oldAttr.ColorSource != newAttr.ColorSource)
        {
            diff.OldColorSource = ToColorSourceValue(oldAttr.ColorSource);
            diff.NewColorSource = ToColorSourceValue(newAttr.ColorSource);
            anyChange = true;
        }

        // Only compare ObjectColor when at least one side uses it — for FromLayer/FromParent objects
        // ObjectColor is a stale cache that users can't set directly, and comparing it would produce
        // phantom "Changed color" entries when the underlying color actually came from a layer change.
        var oldObjColor = oldAttr.ColorSource == ObjectColorSource.ColorFromObject;
        var newObjColor = newAttr.ColorSource == ObjectColorSource.ColorFromObject;
        if ((oldObjColor || newObjColor) && oldAttr.ObjectColor != newAttr.ObjectColor)
        {
            // Colors are written as #RRGGBB in upper-case hex with alpha left out; R=255, G=0,
            // B=16 gives "#FF0010".
            diff.OldColor = $"#{oldAttr.ObjectColor.R:X2}{oldAttr.ObjectColor.G:X2}{oldAttr.ObjectColor.B:X2}";
            diff.NewColor = $"#{newAttr.ObjectColor.R:X2}{newAttr.ObjectColor.G:X2}{newAttr.ObjectColor.B:X2}";
            anyChange = true;
        }

        // Either a different index or a different source counts as a material change; both sides
        // are shown through ResolveMaterialDisplay.
        if (doc is not null && (oldAttr.MaterialIndex != newAttr.MaterialIndex || oldAttr.MaterialSource != newAttr.MaterialSource))
        {
            diff.OldMaterial = ResolveMaterialDisplay(doc, oldAttr);
            diff.NewMaterial = ResolveMaterialDisplay(doc, newAttr);
            anyChange = true;
        }

        if (oldAttr.Visible != newAttr.Visible)
        { diff.OldVisible = oldAttr.Visible; diff.NewVisible = newAttr.Visible; anyChange = true; }

        // Locked is taken from Mode alone, so every other mode counts as unlocked; a change from
        // Normal to Hidden produces no lock entry.
        var oldLocked = oldAttr.Mode == ObjectMode.Locked;
        var newLocked = newAttr.Mode == ObjectMode.Locked;
        if (oldLocked != newLocked)
        { diff.OldLocked = oldLocked; diff.NewLocked = newLocked; anyChange = true; }

        // Plot weights within 1e-6 are treated as equal, so 0.35 against 0.3500000001 is not
        // reported.
        if (Math.Abs(oldAttr.PlotWeight - newAttr.PlotWeight) > 0.000001)
        { diff.OldPlotWeight = oldAttr.PlotWeight; diff.NewPlotWeight = newAttr.PlotWeight; anyChange = true; }

        // Keys are compared ordinally, so "Tag" and "tag" are different entries.
        var oldUserText = ToUserTextDict(oldAttr);
        var newUserText = ToUserTextDict(newAttr);
        var utChanges = Ops.UserTextHelper.ComputeChanges(oldUserText, newUserText);
        if (utChanges.Count > 0)
        { diff.UserTextChanges = utChanges; anyChange = true; }

        return anyChange;
    }

    /// <summary>
    /// Null keys are skipped and null values become "", giving the change helper a plain string
    /// map.
    /// </summary>
    private static Dictionary<string, string> ToUserTextDict(ObjectAttributes attr)
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        var nvc = attr.GetUserStrings();
        foreach (var key in nvc.AllKeys)
        {
            if (key is null) continue;
            dict[key] = nvc[key] ?? "";
        }
        return dict;
    }

    /// <summary>
    /// Records a transform before it is applied. It does not write to the index and does not
    /// schedule a flush itself; the record goes out with whichever flush runs next.
    /// </summary>
    private void OnBeforeTransformObjects(object? sender, RhinoTransformObjectsEventArgs e)
    {
        // Nothing is recorded at all while the gate says not to report.
        if (!_gate.ShouldReport) return;

        var record = new RawTransformRecord
        {
            CommandInstanceTag = _currentCommandInstanceTag,
            ObjectIds = new Guid[e.ObjectCount],
            IsCopy = e.ObjectsWillBeCopied,
            IsGripEdit = e.GripCount > 0,
        };

        var m = e.Transform;
        // The 4x4 matrix is stored row by row: M00 to M03 first, then M10 to M13, and so on.
        record.MatrixElements = new double[] { m.M00, m.M01, m.M02, m.M03,
                                  m.M10, m.M11, m.M12, m.M13,
                                  m.M20, m.M21, m.M22, m.M23,
                                  m.M30, m.M31, m.M32, m.M33 };

        for (var i = 0; i < e.ObjectCount; i++)
        {
            var obj = e.Objects[i];
            record.ObjectIds[i] = obj.Id;

            // Pre-transform box per object, keyed by object id so the accumulator can pair it with
            // the object later.
            var bbox = ObjectBounds.Of(obj);
            record.PreBboxes[obj.Id] = (
                new[] { bbox.Min.X, bbox.Min.Y, bbox.Min.Z },
                new[] { bbox.Max.X, bbox.Max.Y, bbox.Max.Z }
            );
        }

        _diffAccumulator.AccumulateTransform(record);
    }

    /// <summary>
    /// The index is synced before the reference check, so reference layers still reach SyncLayer,
    /// which receives their reference flag.
    /// </summary>
    private void OnLayerTableEvent(object? sender, LayerTableEventArgs e)
    {
        if (_gate.IndexWritesEnabled)
            UpdateIndexForLayerEvent(e);

        // Prefer the post-state, falling back to the pre-state; reference layers are not reported.
        var layerState = e.NewState ?? e.OldState;
        // Uses the post-state when present and the pre-state otherwise to decide whether this is a
        // reference layer.
        if (layerState?.IsReference == true) return;

        if (!_gate.ShouldReport) return;

        // Guard: never pass Guid.Empty to the agent as a layer id.
        var layerId = e.NewState?.Id ?? e.OldState?.Id ?? Guid.Empty;
        // Logged as an unresolved layer with the same event name as the object paths, then
        // dropped.
        if (layerId == Guid.Empty)
        {
            Log.Warn(new PluginLogEvent("EVENT_LAYER_UNRESOLVED", new() { ["event_type"] = "layer_table", ["reason_code"] = "empty_layer_id" }));
            return;
        }

        // The path falls back from the new full path to the new name, then the old full path, then
        // the old name, and finally "".
        var rawDiff = new RawLayerDiff
        {
            Event = ToLayerEventName(e.EventType),
            LayerId = layerId,
            LayerPath = e.NewState?.FullPath ?? e.NewState?.Name ?? e.OldState?.FullPath ?? e.OldState?.Name ?? "",
        };

        // Counts come from the active document, not from the document the event fired on.
        var doc = RhinoDoc.ActiveDoc;
        if (doc is not null && e.NewState is not null)
        {
            var layerIdx = e.NewState.Index;
            // The object count after the event is read from the layer found at the new state's
            // index.
            rawDiff.ObjectCountAfter = doc.Objects.FindByLayer(doc.Layers[layerIdx])?.Length ?? 0;
        }

        // Added layers start from zero and deleted layers count objects on the old state; other
        // event types leave ObjectCountBefore unset.
        if (e.EventType == LayerTableEventType.Added)
        {
            rawDiff.ObjectCountBefore = 0;
        }
        else if (e.EventType == LayerTableEventType.Deleted && e.OldState is not null && doc is not null)
        {
            rawDiff.ObjectCountBefore = doc.Objects.FindByLayer(e.OldState)?.Length ?? 0;
        }

        // Changes are attached only to Modified events with both states present and at least one
        // difference.
        if (e.EventType == LayerTableEventType.Modified && e.OldState is not null && e.NewState is not null)
        {
            var changes = BuildLayerModifiedChanges(e.OldState, e.NewState);
            if (changes is not null)
                rawDiff.Changes = changes;
        }

        _diffAccumulator.AccumulateLayerChange(rawDiff);
        ScheduleFlush();
    }

    /// <summary>Keep <see cref="_sceneIndex"/> layer rows in sync with Rhino's layer table.</summary>
    private void UpdateIndexForLayerEvent(LayerTableEventArgs e)
    {
        // A deleted layer is removed by its old id; an empty id is ignored.
        if (e.EventType == LayerTableEventType.Deleted)
        {
            var gone = e.OldState?.Id ?? Guid.Empty;
            if (gone != Guid.Empty)
                _sceneIndex.RemoveLayer(gone);
            return;
        }

        // Any non-delete event without a new state leaves the index alone.
        var layer = e.NewState;
        if (layer is null)
            return;

        // Deleted and reference state are passed along so the index can decide whether to keep the row.
        SceneIndexRebuild.SyncLayer(_sceneIndex, SceneIndexProjection.ToLayer(layer), layer.IsDeleted, layer.IsReference);
    }

    private static Dictionary<string, object>? BuildLayerModifiedChanges(Layer oldState, Layer newState)
    {
        var changes = new Dictionary<string, object>();

        if (oldState.FullPath != newState.FullPath)
            changes["name"] = new { old = oldState.FullPath, @new = newState.FullPath };

        if (oldState.Color != newState.Color)
            changes["color"] = new
            {
                old = $"#{oldState.Color.R:X2}{oldState.Color.G:X2}{oldState.Color.B:X2}",
                @new = $"#{newState.Color.R:X2}{newState.Color.G:X2}{newState.Color.B:X2}",
            };

        if (oldState.IsVisible != newState.IsVisible)
            changes["visible"] = new { old = oldState.IsVisible, @new = newState.IsVisible };

        if (oldState.IsLocked != newState.IsLocked)
            changes["locked"] = new { old = oldState.IsLocked, @new = newState.IsLocked };

        if (oldState.ParentLayerId != newState.ParentLayerId)
            changes["parent"] = new { old = oldState.ParentLayerId.ToString(), @new = newState.ParentLayerId.ToString() };

        return changes.Count > 0 ? changes : null;
    }

    /// <summary>
    /// Group events never touch the index; they are only reported.
    /// </summary>
    private void OnGroupTableEvent(object? sender, GroupTableEventArgs e)
    {
        if (!_gate.ShouldReport) return;

        var doc = RhinoDoc.ActiveDoc;
        var group = new RawGroupDiff
        {
            Event = ToGroupEventName(e.EventType),
            Index = e.GroupIndex,
        };

        if (doc is not null)
        {
            // The name is looked up by group index and becomes "" when no group is found.
            group.Name = doc.Groups.FindIndex(e.GroupIndex)?.Name ?? "";
            // Deleted groups are reported without members.
            if (e.EventType != GroupTableEventType.Deleted)
            {
                var members = doc.Groups.GroupMembers(e.GroupIndex);
                if (members is not null)
                {
                    foreach (var member in members)
                        group.Members.Add(member.Id.ToString());
                }
            }
        }

        _diffAccumulator.AccumulateGroupChange(group);
        ScheduleFlush();
    }

    /// <summary>
    /// Only Added and Modified definition events are handled, and only Modified refreshes the
    /// index.
    /// </summary>
    private void OnInstanceDefinitionTableEvent(object? sender, InstanceDefinitionTableEventArgs e)
    {
        var isAdded = e.EventType == InstanceDefinitionTableEventType.Added;
        var isModified = e.EventType == InstanceDefinitionTableEventType.Modified;
        if (!isAdded && !isModified) return;

        // The refresh runs before the report check, so instance index entries stay current even
        // when nothing is reported.
        if (isModified && _gate.IndexWritesEnabled)
            RefreshModifiedDefinition(e.NewState);
        if (!_gate.ShouldReport) return;

        var def = e.NewState;
        if (def is null) return;
        _diffAccumulator.AccumulateBlockDefinitionChange(new RawBlockDefinitionDiff
        {
            Event = isAdded ? "added" : "modified",
            Name = def.Name,
            InstanceCountAfter = def.GetReferences(0)?.Length ?? 0,
        });
        ScheduleFlush();
    }

    /// <summary>
    /// Besides the changed definition, the indices returned by DefinitionRevisionTracker (logged as
    /// container_count) are added to the scope when those definitions exist and are not deleted.
    /// </summary>
    private void RefreshModifiedDefinition(InstanceDefinition? def)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (def is null || doc is null) return;

        var indices = DefinitionRevisionTracker.OnDefinitionModified(doc, def.Index);
        var scope = new List<InstanceDefinition> { def };
        foreach (var index in indices)
        {
            var d = doc.InstanceDefinitions[index];
            if (d is not null && !d.IsDeleted) scope.Add(d);
        }

        var refreshed = ReindexDefinitionInstances(doc, scope);
        Log.Info(new PluginLogEvent("BLOCK_DEFINITION_REINDEXED", new()
        {
            ["definition_index"] = def.Index,
            ["instance_count"] = refreshed,
            ["container_count"] = indices.Count,
        }));
    }

    /// <summary>
    /// The report decision is read once before the loops, so every instance in one refresh is
    /// treated alike. Two definitions with 3 and 2 references give refreshed = 5 and a single
    /// flush.
    /// </summary>
    private int ReindexDefinitionInstances(RhinoDoc doc, List<InstanceDefinition> definitions)
    {
        var emit = _gate.ShouldReport;
        var refreshed = 0;
        foreach (var definition in definitions)
        {
            foreach (var instance in definition.GetReferences(0) ?? Array.Empty<InstanceObject>())
            {
                // The counter goes up for every reference, including ones ReindexInstance then
                // skips as missing or deleted.
                refreshed++;
                ReindexInstance(doc, instance.Id, emit);
            }
        }

        // A single debounce is scheduled for the whole batch, and only when reporting is on and
        // something was refreshed.
        if (emit && refreshed > 0) ScheduleFlush();
        return refreshed;
    }

    private void ReindexInstance(RhinoDoc doc, Guid instanceId, bool report)
    {
        var instance = doc.Objects.FindId(instanceId);
        if (instance is null || instance.IsDeleted) return;

        // The prior entry is captured before UpdateIndexForObject overwrites it, so its box can be
        // reported as the old box.
        var before = _sceneIndex.TryGetEntry(instance.Id, out var prior) ? prior : (SceneIndexEntry?)null;
        var written = UpdateIndexForObject(instance);
        if (report) ReportInstanceModified(doc, instance, before, written);
    }

    /// <summary>
    /// Reports a block instance whose definition changed as a modified object; unlike the replace
    /// path, it carries no geometry metrics.
    /// </summary>
    private void ReportInstanceModified(
        RhinoDoc doc,
        RhinoObject instance,
        SceneIndexEntry? before,
        SceneIndexEntry? written)
    {
        if (!TryResolveEventLayer(doc, instance.Attributes.LayerIndex, "definition_modified",
                out var layerId, out var layerPath))
            return;
        var (bboxMin, bboxMax) = ReportBox(written, instance);
        _diffAccumulator.AccumulateModified(new RawObjectDiff
        {
            Id = instance.Id,
            CommandInstanceTag = _currentCommandInstanceTag,
            ObjectType = instance.ObjectType.ToString(),
            Name = instance.Attributes.Name ?? "",
            LayerId = layerId,
            LayerPath = layerPath,
            BboxMin = bboxMin,
            BboxMax = bboxMax,
            OldBboxMin = before?.BboxMin,
            OldBboxMax = before?.BboxMax,
            IsUndo = doc.UndoActive,
            IsRedo = doc.RedoActive,
        });
    }

    /// <summary>
    /// Depth is incremented before the check. An outer begin brings it to 1 and takes a new tag
    /// such as cmd-5; a nested begin brings it to 2 and returns, so the nested command's diffs
    /// carry cmd-5 as well.
    /// </summary>
    private void OnBeginCommand(object? sender, CommandEventArgs e)
    {
        _commandNestingDepth++;
        if (_commandNestingDepth != 1)
            return;

        // Only top-level commands get name/tag. Nested commands inherit the outer command's identity.
        _currentCommandName = e.CommandEnglishName;
        _currentCommandInstanceTag = $"cmd-{System.Threading.Interlocked.Increment(ref _nextCommandSequence)}";
    }

    private void OnEndCommand(object? sender, CommandEventArgs e)
    {
        // Only the end of the outermost command is recorded. Entries are keyed by tag, so two
        // quick runs of the same command stay separate.
        if (_commandNestingDepth == 1 && _currentCommandInstanceTag is not null)
        {
            var doc = RhinoDoc.ActiveDoc;
            lock (_completedCommandsLock)
            {
                _completedCommands[_currentCommandInstanceTag] = (
                    _currentCommandName ?? e.CommandEnglishName,
                    e.CommandResult.ToString(),
                    doc?.UndoActive ?? false,
                    doc?.RedoActive ?? false
                );
            }
            _currentCommandName = null;
            _currentCommandInstanceTag = null;
        }
        // The clamp keeps an unmatched end from leaving the depth negative, which would stop the
        // next begin from reaching 1 and getting a tag.
        _commandNestingDepth--;
        if (_commandNestingDepth < 0)
            _commandNestingDepth = 0;
        // The coordinator is told about every command end, nested ones included.
        _openCoordinator.CommandEnded();
    }

    /// <summary>
    /// Debounce: each call cancels the previous timer, so changes at 0, 100 and 150 ms leave only
    /// the last timer running, and the flush is posted at about 350 ms.
    /// </summary>
    private void ScheduleFlush()
    {
        _debounceCts?.Cancel();
        // Each call gets a new token source; the old one is cancelled and then disposed so it is
        // not left behind.
        _debounceCts?.Dispose();
        _debounceCts = new CancellationTokenSource();
        var token = _debounceCts.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                // The wait runs on the thread pool. Cancelling during the delay throws
                // OperationCanceledException, which is swallowed below.
                await Task.Delay(200, token).ConfigureAwait(false);
                // Checked again because cancellation can arrive just after the delay has
                // completed.
                if (!token.IsCancellationRequested)
                    _ui.Post(FlushPendingInvalidation);
            }
            catch (OperationCanceledException) { }
        }, token);
    }

    private void FlushPendingInvalidation()
    {
        // With nothing accumulated, the flush returns and any completed-command records stay
        // pending.
        if (_diffAccumulator.IsEmpty) return;
        // Only send to agent when conversation is active — otherwise skip without draining,
        // so stale accumulated changes don't pile up and re-flush on next conversation.
        if (!_isConnected() || !_gate.ConversationActive) return;

        // From here on the accumulated diffs are taken out of the accumulator.
        var drained = _diffAccumulator.Drain();

        Dictionary<string, (string name, string result, bool isUndo, bool isRedo)> completed;
        lock (_completedCommandsLock)
        {
            // The records are copied and cleared under the lock. A command still running is added
            // as "InProgress" with undo and redo false, so its diffs are labelled now; its real
            // result is recorded when it ends and goes out with a later flush.
            completed = new Dictionary<string, (string, string, bool, bool)>(_completedCommands);
            if (_currentCommandInstanceTag is not null && _currentCommandName is not null)
            {
                completed[_currentCommandInstanceTag] = (_currentCommandName, "InProgress", false, false);
            }
            _completedCommands.Clear();
        }

        var payload = SceneDiffFormatter.Format(drained, completed);
        // When the formatter returns null nothing is sent, but the drained diffs and command
        // records are already gone.
        if (payload is null) return;

        _ = _notify("scene/invalidated", payload);
    }

    /// <summary>
    /// Checks in order: null document, index out of range, null layer or empty id, deleted layer.
    /// Each failure logs EVENT_LAYER_UNRESOLVED with its reason code and leaves the outputs as
    /// Guid.Empty and "".
    /// </summary>
    private static bool TryResolveEventLayer(
        RhinoDoc? doc,
        int layerIndex,
        string eventName,
        out Guid layerId,
        out string layerPath)
    {
        layerId = Guid.Empty;
        layerPath = "";

        if (doc is null)
        {
            Log.Warn(new PluginLogEvent("EVENT_LAYER_UNRESOLVED", new()
            {
                ["event_type"] = eventName,
                ["reason_code"] = "doc_null",
            }));
            return false;
        }

        if (layerIndex < 0 || layerIndex >= doc.Layers.Count)
        {
            Log.Warn(new PluginLogEvent("EVENT_LAYER_UNRESOLVED", new()
            {
                ["event_type"] = eventName,
                ["reason_code"] = "layer_index_out_of_range",
                ["layer_index"] = layerIndex,
            }));
            return false;
        }

        var layer = doc.Layers[layerIndex];
        if (layer is null || layer.Id == Guid.Empty)
        {
            Log.Warn(new PluginLogEvent("EVENT_LAYER_UNRESOLVED", new()
            {
                ["event_type"] = eventName,
                ["reason_code"] = "empty_layer_id",
                ["layer_index"] = layerIndex,
            }));
            return false;
        }

        if (layer.IsDeleted)
        {
            Log.Warn(new PluginLogEvent("EVENT_LAYER_UNRESOLVED", new()
            {
                ["event_type"] = eventName,
                ["reason_code"] = "layer_deleted",
                ["layer_index"] = layerIndex,
            }));
            return false;
        }

        layerId = layer.Id;
        layerPath = layer.FullPath ?? "";
        return true;
    }

    /// <summary>
    /// Event types not listed fall back to their enum name in lower case.
    /// </summary>
    private static string ToLayerEventName(LayerTableEventType eventType) => eventType switch
    {
        LayerTableEventType.Added            => "added",
        LayerTableEventType.Deleted          => "deleted",
        LayerTableEventType.Modified         => "modified",
        LayerTableEventType.Sorted           => "sorted",
        LayerTableEventType.Current          => "current_changed",
        _                                    => eventType.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// Same fallback as for layers: unlisted types use their lower-case enum name.
    /// </summary>
    private static string ToGroupEventName(GroupTableEventType eventType) => eventType switch
    {
        GroupTableEventType.Added    => "added",
        GroupTableEventType.Deleted  => "deleted",
        GroupTableEventType.Modified => "modified",
        _                            => eventType.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// Sources not listed fall back to their lower-case enum name.
    /// </summary>
    private static string ToColorSourceValue(ObjectColorSource source) => source switch
    {
        ObjectColorSource.ColorFromLayer => "layer",
        ObjectColorSource.ColorFromObject => "object",
        ObjectColorSource.ColorFromParent => "parent",
        _ => source.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// For an object material, index 3 named "Steel" gives "Steel [#3]", and a missing name gives
    /// "[#3]" once Trim removes the leading space. An object source with a negative index gives "".
    /// </summary>
    private static string ResolveMaterialDisplay(RhinoDoc doc, ObjectAttributes attr) => attr.MaterialSource switch
    {
        ObjectMaterialSource.MaterialFromLayer => "layer",
        ObjectMaterialSource.MaterialFromParent => "parent",
        ObjectMaterialSource.MaterialFromObject when attr.MaterialIndex >= 0
            => $"{doc.Materials[attr.MaterialIndex]?.Name ?? ""} [#{attr.MaterialIndex}]".Trim(),
        ObjectMaterialSource.MaterialFromObject => "",
        _ => attr.MaterialSource.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// The first matching case wins, and geometry without a case is passed to
    /// AddPresentationalMetrics. Instance objects also get def_name. The result is null when no
    /// metric was added.
    /// </summary>
    private static Dictionary<string, object?>? ExtractGeometryMetrics(RhinoObject? obj)
    {
        if (obj is null)
            return null;

        var metrics = new Dictionary<string, object?>();
        var geometry = obj.Geometry;
        switch (geometry)
        {
            case Rhino.Geometry.Curve curve:
                // Lengths and areas are rounded to 6 decimals through WireNumeric.
                metrics["length"] = WireNumeric.Round(curve.GetLength(), 6);
                metrics["closed"] = curve.IsClosed;
                metrics["planar"] = curve.IsPlanar();
                metrics["degree"] = curve.Degree;
                break;
            case Rhino.Geometry.Brep brep:
                metrics["faces"] = brep.Faces.Count;
                metrics["edges"] = brep.Edges.Count;
                metrics["solid"] = brep.IsSolid;
                // The threshold is strict: 50 faces still get an area and 51 do not.
                if (brep.Faces.Count > 50)
                {
                    // Computing area for breps with many faces is too slow for the UI thread,
                    // so it is reported as absent.
                    metrics["area"] = null;
                }
                else
                {
                    // The using statement disposes the mass properties once the area has been
                    // read.
                    using var areaProps = Rhino.Geometry.AreaMassProperties.Compute(brep);
                    metrics["area"] = areaProps is null ? (double?)null : WireNumeric.Round(areaProps.Area, 6);
                }
                break;
            case Rhino.Geometry.Mesh mesh:
                metrics["verts"] = mesh.Vertices.Count;
                metrics["faces"] = mesh.Faces.Count;
                break;
            case Rhino.Geometry.Extrusion extrusion:
                metrics["solid"] = extrusion.IsSolid;
                metrics["profiles"] = extrusion.ProfileCount;
                break;
            case Rhino.Geometry.SubD subd:
                metrics["verts"] = subd.Vertices.Count;
                metrics["faces"] = subd.Faces.Count;
                break;
            case Rhino.Geometry.PointCloud cloud:
                metrics["count"] = cloud.Count;
                break;
            // A single point is reported as count 1, matching the point-cloud key.
            case Rhino.Geometry.Point:
                metrics["count"] = 1;
                break;
            default:
                AddPresentationalMetrics(metrics, geometry, obj);
                break;
        }

        // def_name is added whatever geometry case ran above.
        if (obj is Rhino.DocObjects.InstanceObject instance)
        {
            metrics["def_name"] = instance.InstanceDefinition?.Name ?? "";
        }

        return metrics.Count > 0 ? metrics : null;
    }

    /// <summary>
    /// Covers annotation, text dot, hatch and light geometry; any other type adds nothing.
    /// </summary>
    private static void AddPresentationalMetrics(
        Dictionary<string, object?> metrics,
        Rhino.Geometry.GeometryBase? geometry,
        RhinoObject obj)
    {
        switch (geometry)
        {
            case Rhino.Geometry.AnnotationBase annotation:
                metrics["chars"] = annotation.PlainText?.Length ?? 0;
                break;
            case Rhino.Geometry.TextDot textDot:
                metrics["chars"] = textDot.Text?.Length ?? 0;
                break;
            case Rhino.Geometry.Hatch hatch:
                metrics["pattern"] = Ops.HatchPatternNames.OfObject(obj, hatch.PatternIndex);
                metrics["scale"] = WireNumeric.Round(hatch.PatternScale, 6);
                // Pattern rotation is converted from radians to degrees before rounding.
                metrics["rotation"] = WireNumeric.Round(Rhino.RhinoMath.ToDegrees(hatch.PatternRotation), 6);
                var outer = hatch.Get3dCurves(true);
                var all = hatch.Get3dCurves(false);
                metrics["boundary_count"] = (outer?.Length ?? 0) + (all?.Length ?? 0);
                // Any failure while computing the area is caught and reported as a null area, so
                // the event still produces its diff.
                try
                {
                    var areaProps = Rhino.Geometry.AreaMassProperties.Compute(hatch);
                    metrics["area"] = areaProps is null ? (double?)null : WireNumeric.Round(areaProps.Area, 6);
                }
                catch
                {
                    metrics["area"] = null;
                }
                break;
            case Rhino.Geometry.Light light:
                metrics["style"] = light.LightStyle.ToString();
                metrics["enabled"] = light.IsEnabled;
                break;
        }
    }

    /// <summary>
    /// The index is rebuilt at the end of either an undo or a redo unless a document open is in
    /// progress; the rest of the method handles only end-of-undo events.
    /// </summary>
    private void OnUndoRedo(object? sender, UndoRedoEventArgs e)
    {
        if (!_gate.DocumentOpenInProgress && (e.IsEndUndo || e.IsEndRedo))
            RebuildIndexFromDoc(RhinoDoc.ActiveDoc, "undo_redo");

        if (!e.IsEndUndo)
            return;

        var serial = e.UndoSerialNumber;

        // Suppress undos triggered by our own Undo button (pending) or a
        // bulk undo operation (gate set externally during mass undo).
        if (_selfUndoSerial == serial || _suppressAllUndos)
        {
            _undoRecords.TryRemove(serial, out _);
            Log.Debug(new PluginLogEvent("SELF_UNDO_SUPPRESSED", new()
            {
                ["undo_serial_id"] = serial,
                ["is_bulk"] = _suppressAllUndos,
            }));
            return;
        }

        // The undo counts as an agent record only if its serial was registered; only the label's
        // length is logged.
        var isAgentRecord = _undoRecords.TryRemove(serial, out var record);
        var label = isAgentRecord ? record.Label : "";
        Log.Info(new PluginLogEvent("UNDO_DETECTED", new()
        {
            ["undo_serial_id"] = serial,
            ["is_agent_record"] = isAgentRecord,
            ["label_length"] = label.Length,
            ["is_agent_scope"] = _agentCallbackScope.IsActive,
        }));

        // Undos are only reported to the agent while a conversation is active;
        // the undo label itself is never sent.
        if (!_gate.ConversationActive)
            return;

        // The step number comes from the registered record and is null for undos the agent did not
        // register.
        var agentStep = isAgentRecord ? record.StepNumber : null;

        var undoPayload = new { is_agent_record = isAgentRecord, agent_undo_step = agentStep };
        Log.Info(new PluginLogEvent("SCENE_UNDO_SENT", new() { ["is_agent_record"] = isAgentRecord, ["has_agent_step"] = agentStep.HasValue }));
        // Sent without awaiting, like the invalidation notices.
        _ = _notify("scene/undo", undoPayload);
    }

    /// <summary>
    /// Only the debounce token is cancelled and disposed; event handlers are detached by Stop, not
    /// here.
    /// </summary>
    public void Dispose()
    {
        _debounceCts?.Cancel();
        _debounceCts?.Dispose();
    }
}
