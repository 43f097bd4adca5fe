// Stand-in for RhinoDoc's undo records: a record snapshots the document's tables when it begins;
// Undo puts the tables back to the snapshot of the last record, raising the object and layer
// events Rhino raises while undoing, between Command.UndoRedo begin and end.
using Rhino.Commands;
using Rhino.DocObjects;

namespace Rhino;

public partial class RhinoDoc
{
    /// <summary>What a record restores. Groups and the current dimension style are left out:
    /// Rhino's undo keeps them, and callers that roll back delete or reset them themselves.</summary>
    private sealed record Snapshot(
        List<(RhinoObject Object, ObjectAttributes Attributes, int Version)> Objects,
        List<Layer> Layers, int CurrentLayer, List<Material> Materials,
        List<InstanceDefinition> Definitions, List<HatchPattern> Hatches,
        List<KeyValuePair<string, string>> Strings, List<ConstructionPlane> NamedPlanes);

    private sealed record UndoRecord(uint Serial, string Description, Snapshot Before, long ChangesAtBegin);

    private readonly List<UndoRecord> _undo = new();
    private UndoRecord? _open;
    private uint _nextUndoSerial = 1;
    private long _changes;

    /// <summary>Called by the tables on every change, so empty records can be dropped.</summary>
    internal void Changed() => _changes++;

    public bool UndoRecordingEnabled { get; set; } = true;
    public bool UndoRecordingIsActive => _open != null;
    public uint CurrentUndoRecordSerialNumber => _open?.Serial ?? 0;
    public uint NextUndoRecordSerialNumber => _nextUndoSerial;
    public bool UndoActive { get; private set; }

    /// <summary>Always false: the stand-in keeps no redo records.</summary>
    public bool RedoActive => false;

    /// <summary>0 when a record is already open, recording is off, or an undo is running.</summary>
    public uint BeginUndoRecord(string description)
    {
        if (_open != null || !UndoRecordingEnabled || UndoActive) return 0;
        _open = new UndoRecord(_nextUndoSerial++, description, Capture(), _changes);
        return _open.Serial;
    }

    /// <summary>Closes the open record; a record in which nothing changed is dropped, as in Rhino.</summary>
    public bool EndUndoRecord(uint undoRecordSerialNumber)
    {
        if (_open == null || _open.Serial != undoRecordSerialNumber) return false;
        if (_changes != _open.ChangesAtBegin) _undo.Add(_open);
        _open = null;
        return true;
    }

    public bool Undo()
    {
        if (_open != null || _undo.Count == 0) return false;
        var record = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        UndoActive = true;
        try
        {
            Command.RaiseUndoRedo(new UndoRedoEventArgs { IsBeginUndo = true, UndoSerialNumber = record.Serial });
            Restore(record.Before);
            Command.RaiseUndoRedo(new UndoRedoEventArgs { IsEndUndo = true, UndoSerialNumber = record.Serial });
        }
        finally
        {
            UndoActive = false;
        }
        return true;
    }

    /// <summary>Nothing to clear: the stand-in keeps no redo records.</summary>
    public void ClearRedoRecords() { }

    /// <summary>Drops the undo record with that serial number.</summary>
    public bool ClearUndoRecords(uint undoSerialNumber, bool purgeDeletedObjects) =>
        _undo.RemoveAll(r => r.Serial == undoSerialNumber) > 0;

    private Snapshot Capture() => new(
        Objects.Items.Select(o => (o, o.Committed.Duplicate(), o.AttributesVersion)).ToList(),
        Layers.Capture(), Layers.CurrentLayerIndex, Materials.Capture(),
        InstanceDefinitions.Capture(), HatchPatterns.Capture(),
        new List<KeyValuePair<string, string>>(Strings.Items),
        NamedConstructionPlanes.Items.Select(c => new ConstructionPlane { Name = c.Name, Plane = c.Plane }).ToList());

    private void Restore(Snapshot s)
    {
        // Objects: added since the snapshot are deleted, deleted ones come back, replaced ones are
        // swapped back, and changed attributes are put back.
        var now = Objects.Items.ToList();
        var before = s.Objects.Select(e => e.Object.Id).ToHashSet();
        Objects.Items.Clear();
        Objects.Items.AddRange(s.Objects.Select(e => e.Object));
        foreach (var o in now.Where(o => !before.Contains(o.Id)))
        {
            o.IsDeleted = true;
            o.Selected = false;
            OnDelete(o);
        }
        var nowById = now.ToDictionary(o => o.Id);
        foreach (var (o, attributes, version) in s.Objects)
        {
            o.IsDeleted = false;
            if (!nowById.TryGetValue(o.Id, out var current)) OnUndelete(o);
            else if (current != o)
            {
                o.Selected = current.Selected;
                current.IsDeleted = true;
                current.Selected = false;
                OnReplace(current, o);
            }
            if (o.AttributesVersion != version) Objects.SetAttributes(o, attributes, version);
        }

        // Layers: those added since are deleted again, changed ones are modified back.
        var oldLayers = Layers.Items.Select(Layers.Handout).ToList();
        Layers.Items = s.Layers;
        Layers.CurrentLayerIndex = s.CurrentLayer;
        for (var i = 0; i < oldLayers.Count; i++)
        {
            if (i >= s.Layers.Count)
                Layers.Raise(DocObjects.Tables.LayerTableEventType.Deleted, i, oldLayers[i], null);
            else if (s.Layers[i].Version != oldLayers[i].Version)
                Layers.Raise(DocObjects.Tables.LayerTableEventType.Modified, i, oldLayers[i], Layers.Handout(s.Layers[i]));
        }

        Materials.Items = s.Materials;
        InstanceDefinitions.Items = s.Definitions;
        HatchPatterns.Items = s.Hatches;
        Strings.Items = s.Strings;
        NamedConstructionPlanes.Items = s.NamedPlanes;
    }
}
