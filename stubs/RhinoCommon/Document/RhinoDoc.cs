// Stand-in for Rhino.RhinoDoc: an in-memory document with its tables, views, model units and
// tolerance, the static document events Rhino raises, and undo records that restore the tables.
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino;

/// <summary>
/// This enum numbers its six members by position (Millimeters 1, Meters 3, Inches 4), while
/// Rhino.UnitSystem has many more units and numbers them otherwise (Millimeters 2, Meters 4, Inches
/// 8), so integer casts and stored unit numbers do not carry over between the two.
/// </summary>
public enum UnitSystem { None, Millimeters, Centimeters, Meters, Inches, Feet }

public class DocumentEventArgs : EventArgs
{
    internal DocumentEventArgs(RhinoDoc doc) => Document = doc;
    public RhinoDoc Document { get; }
    public uint DocumentSerialNumber => Document.RuntimeSerialNumber;
}

public class DocumentOpenEventArgs : DocumentEventArgs
{
    internal DocumentOpenEventArgs(RhinoDoc doc) : base(doc) { }
    public bool Merge { get; init; }
    public bool Reference { get; init; }
}

public partial class RhinoDoc
{
    private static uint _lastSerial;
    private UnitSystem _units = UnitSystem.Millimeters;
    private double _tolerance = 0.001;

    private RhinoDoc()
    {
        RuntimeSerialNumber = ++_lastSerial;
        Objects = new ObjectTable(this);
        Layers = new LayerTable(this);
        Groups = new GroupTable(this);
        Materials = new MaterialTable(this);
        InstanceDefinitions = new InstanceDefinitionTable(this);
        HatchPatterns = new HatchPatternTable(this);
        DimStyles = new DimStyleTable();
        Strings = new StringTable(this);
        NamedConstructionPlanes = new NamedConstructionPlaneTable(this);
        Views = new ViewTable(this);
    }

    public static RhinoDoc? ActiveDoc { get; private set; }

    public uint RuntimeSerialNumber { get; }
    public ObjectTable Objects { get; }
    public LayerTable Layers { get; }
    public GroupTable Groups { get; }
    public MaterialTable Materials { get; }
    public InstanceDefinitionTable InstanceDefinitions { get; }
    public HatchPatternTable HatchPatterns { get; }
    public DimStyleTable DimStyles { get; }
    public StringTable Strings { get; }
    public NamedConstructionPlaneTable NamedConstructionPlanes { get; }
    public ViewTable Views { get; }

    public UnitSystem ModelUnitSystem
    {
        get => _units;
        set { _units = value; DocumentPropertiesChanged?.Invoke(this, new DocumentEventArgs(this)); }
    }

    public double ModelAbsoluteTolerance
    {
        get => _tolerance;
        set { _tolerance = value; DocumentPropertiesChanged?.Invoke(this, new DocumentEventArgs(this)); }
    }

    public static event EventHandler<DocumentEventArgs>? NewDocument;
    public static event EventHandler<DocumentOpenEventArgs>? BeginOpenDocument;
    public static event EventHandler<DocumentOpenEventArgs>? EndOpenDocument;
    public static event EventHandler<DocumentEventArgs>? CloseDocument;
    public static event EventHandler<DocumentEventArgs>? ActiveDocumentChanged;
    public static event EventHandler<DocumentEventArgs>? DocumentPropertiesChanged;
    public static event EventHandler<RhinoObjectEventArgs>? AddRhinoObject;
    public static event EventHandler<RhinoObjectEventArgs>? DeleteRhinoObject;
    public static event EventHandler<RhinoObjectEventArgs>? UndeleteRhinoObject;
    public static event EventHandler<RhinoReplaceObjectEventArgs>? ReplaceRhinoObject;
    public static event EventHandler<RhinoModifyObjectAttributesEventArgs>? ModifyObjectAttributes;
    public static event EventHandler<RhinoObjectSelectionEventArgs>? SelectObjects;
    public static event EventHandler<RhinoObjectSelectionEventArgs>? DeselectObjects;
    public static event EventHandler<RhinoDeselectAllObjectsEventArgs>? DeselectAllObjects;
    public static event EventHandler<RhinoTransformObjectsEventArgs>? BeforeTransformObjects;
    public static event EventHandler<LayerTableEventArgs>? LayerTableEvent;
    public static event EventHandler<GroupTableEventArgs>? GroupTableEvent;
    public static event EventHandler<InstanceDefinitionTableEventArgs>? InstanceDefinitionTableEvent;

    internal void OnAdd(RhinoObject o) => AddRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o));
    internal void OnDelete(RhinoObject o) => DeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o));
    internal void OnUndelete(RhinoObject o) => UndeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o));
    internal void OnReplace(RhinoObject oldObject, RhinoObject newObject) =>
        ReplaceRhinoObject?.Invoke(this, new RhinoReplaceObjectEventArgs(this, oldObject, newObject));
    internal void OnModifyAttributes(RhinoObject o, ObjectAttributes oldAttributes, ObjectAttributes newAttributes) =>
        ModifyObjectAttributes?.Invoke(this, new RhinoModifyObjectAttributesEventArgs(this, o, oldAttributes, newAttributes));
    internal void OnSelect(bool selected, RhinoObject[] objects)
    {
        var e = new RhinoObjectSelectionEventArgs(this, objects);
        (selected ? SelectObjects : DeselectObjects)?.Invoke(this, e);
    }
    internal void OnDeselectAll() => DeselectAllObjects?.Invoke(this, new RhinoDeselectAllObjectsEventArgs(this));
    internal void OnBeforeTransform(RhinoTransformObjectsEventArgs e) => BeforeTransformObjects?.Invoke(this, e);
    internal void OnLayerTable(LayerTableEventArgs e) => LayerTableEvent?.Invoke(this, e);
    internal void OnGroupTable(GroupTableEventArgs e) => GroupTableEvent?.Invoke(this, e);
    internal void OnInstanceDefinitionTable(InstanceDefinitionTableEventArgs e) => InstanceDefinitionTableEvent?.Invoke(this, e);

    /// <summary>Creates a new empty document and makes it the active one.</summary>
    internal static RhinoDoc Open()
    {
        var doc = new RhinoDoc();
        ActiveDoc = doc;
        NewDocument?.Invoke(doc, new DocumentEventArgs(doc));
        BeginOpenDocument?.Invoke(doc, new DocumentOpenEventArgs(doc));
        EndOpenDocument?.Invoke(doc, new DocumentOpenEventArgs(doc));
        ActiveDocumentChanged?.Invoke(doc, new DocumentEventArgs(doc));
        return doc;
    }

    internal void Close()
    {
        CloseDocument?.Invoke(this, new DocumentEventArgs(this));
        if (ActiveDoc != this) return;
        ActiveDoc = null;
        ActiveDocumentChanged?.Invoke(this, new DocumentEventArgs(this));
    }
}
