// Stand-in for Rhino.DocObjects' document objects: RhinoObject (geometry plus attributes in a
// document) and its kinds, their attributes, references and enumerator settings, and the event
// args Rhino raises when objects change.
using System.Collections.Specialized;
using System.Drawing;
using Rhino.Geometry;
using Rhino.Runtime;

namespace Rhino.DocObjects;

public abstract class ModelComponent
{
    public virtual Guid Id { get; internal set; } = Guid.NewGuid();
    public virtual string Name { get; set; } = "";
    public int Index { get; internal set; } = -1;
    public bool IsDeleted { get; internal set; }

    /// <summary>Bumped by the owning table on every change; undo compares it.</summary>
    internal int Version;

    internal virtual ModelComponent Clone() => (ModelComponent)MemberwiseClone();
}

public enum ObjectColorSource { ColorFromLayer, ColorFromObject, ColorFromMaterial, ColorFromParent }
public enum ObjectMaterialSource { MaterialFromLayer, MaterialFromObject, MaterialFromParent }
public enum ObjectMode { Normal, Hidden, Locked }
public enum ObjectPlotColorSource { PlotColorFromLayer, PlotColorFromObject, PlotColorFromDisplay, PlotColorFromParent }
public enum ObjectPlotWeightSource { PlotWeightFromLayer, PlotWeightFromObject, PlotWeightFromParent }

public class ObjectAttributes : CommonObject
{
    private List<int> _groups = new();
    private NameValueCollection _userStrings = new();

    public Guid ObjectId { get; set; }
    public string Name { get; set; } = "";
    public int LayerIndex { get; set; }
    public bool Visible { get; set; } = true;
    public ObjectMode Mode { get; set; }
    public ObjectColorSource ColorSource { get; set; }
    public Color ObjectColor { get; set; } = Color.Black;
    public int MaterialIndex { get; set; } = -1;
    public ObjectMaterialSource MaterialSource { get; set; }
    public Color PlotColor { get; set; } = Color.Black;
    public ObjectPlotColorSource PlotColorSource { get; set; }
    public double PlotWeight { get; set; }
    public ObjectPlotWeightSource PlotWeightSource { get; set; }

    public ObjectAttributes Duplicate()
    {
        var copy = (ObjectAttributes)MemberwiseClone();
        copy._groups = new List<int>(_groups);
        copy._userStrings = new NameValueCollection(_userStrings);
        return copy;
    }

    /// <summary>Null when the object is in no group, as in Rhino.</summary>
    public int[]? GetGroupList() => _groups.Count == 0 ? null : _groups.ToArray();

    internal void AddToGroup(int groupIndex)
    {
        if (!_groups.Contains(groupIndex)) _groups.Add(groupIndex);
    }

    public void RemoveFromGroup(int groupIndex) => _groups.Remove(groupIndex);

    public string? GetUserString(string key) => _userStrings[key];

    public NameValueCollection GetUserStrings() => new(_userStrings);

    /// <summary>A null value removes the key.</summary>
    public bool SetUserString(string key, string? value)
    {
        if (value == null) _userStrings.Remove(key);
        else _userStrings[key] = value;
        return true;
    }
}

public class RhinoObject : ModelComponent
{
    private static uint _lastSerial;

    internal RhinoObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes)
    {
        Document = doc;
        Geometry = geometry;
        Committed = attributes;
        Attributes = attributes.Duplicate();
        Id = attributes.ObjectId;
        RuntimeSerialNumber = ++_lastSerial;
    }

    /// <summary>The kind of object Rhino makes for the geometry.</summary>
    internal static RhinoObject Create(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes) => geometry switch
    {
        Brep => new BrepObject(doc, geometry, attributes),
        InstanceReferenceGeometry => new InstanceObject(doc, geometry, attributes),
        _ => new RhinoObject(doc, geometry, attributes),
    };

    /// <summary>The attributes last committed to the document.</summary>
    internal ObjectAttributes Committed;
    internal int AttributesVersion;
    internal bool Selected;

    public RhinoDoc Document { get; }
    public GeometryBase Geometry { get; }
    public ObjectAttributes Attributes { get; set; }
    public override string Name => Committed.Name;
    public ObjectType ObjectType => Geometry.ObjectType;
    public uint RuntimeSerialNumber { get; }
    public bool IsHidden => !Committed.Visible || Committed.Mode == ObjectMode.Hidden;
    public bool Visible => !IsHidden;
    public bool IsLocked => Committed.Mode == ObjectMode.Locked;

    /// <summary>Reference objects come from linked files (worksessions), which the stand-in has not.</summary>
    public bool IsReference => false;

    /// <summary>Commits changes made to <see cref="Attributes"/>.</summary>
    public bool CommitChanges() => Document.Objects.ModifyAttributes(this, Attributes, true);

    /// <summary>Selects or deselects the object; 1 when it ends up selected, else 0.</summary>
    public int Select(bool on)
    {
        if (IsDeleted || on == Selected) return Selected ? 1 : 0;
        if (on && (IsHidden || IsLocked)) return 0;
        Selected = on;
        Document.OnSelect(on, new[] { this });
        return on ? 1 : 0;
    }

    /// <summary>Render meshes: the stand-in meshes surfaces on request instead of caching them.</summary>
    public Mesh[] GetMeshes(MeshType meshType) => Geometry switch
    {
        Mesh mesh => new[] { mesh.DuplicateMesh() },
        Brep brep => Mesh.CreateFromBrep(brep, MeshingParameters.Default) ?? Array.Empty<Mesh>(),
        Extrusion extrusion when extrusion.ToBrep() is { } brep => Mesh.CreateFromBrep(brep, MeshingParameters.Default) ?? Array.Empty<Mesh>(),
        SubD subd when Mesh.CreateFromSubD(subd, 1) is { } mesh => new[] { mesh },
        _ => Array.Empty<Mesh>(),
    };

    /// <summary>World box used by the views; instances take it from their definition.</summary>
    internal virtual BoundingBox ViewBox() => Geometry.GetBoundingBox(true);
}

public class BrepObject : RhinoObject
{
    internal BrepObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes) : base(doc, geometry, attributes) { }
    public Brep BrepGeometry => (Brep)Geometry;
}

public class InstanceObject : RhinoObject
{
    internal InstanceObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes) : base(doc, geometry, attributes) =>
        ((InstanceReferenceGeometry)geometry).Document = doc;
    private InstanceReferenceGeometry Reference => (InstanceReferenceGeometry)Geometry;
    public InstanceDefinition InstanceDefinition => Document.InstanceDefinitions.FindId(Reference.ParentIdefId)!;
    public Transform InstanceXform => Reference.Xform;

    internal override BoundingBox ViewBox()
    {
        var box = BoundingBox.Empty;
        foreach (var part in InstanceDefinition?.GetObjects() ?? Array.Empty<RhinoObject>())
        {
            var partBox = part.ViewBox();
            if (!partBox.IsValid) continue;
            foreach (var corner in partBox.GetCorners()) box.Union(InstanceXform * corner);
        }
        return box;
    }
}

/// <summary>A reference to a document object by id.</summary>
public sealed class ObjRef : IDisposable
{
    /// <summary>
    /// The document argument is ignored and only the id is kept, unlike RhinoCommon's ObjRef, which
    /// ties the reference to that document.
    /// </summary>
    public ObjRef(RhinoDoc doc, Guid id) => ObjectId = id;

    public Guid ObjectId { get; }
    public void Dispose() { }
}

public class ObjectEnumeratorSettings
{
    public bool HiddenObjects { get; set; }
    public bool ReferenceObjects { get; set; } = true;
    public bool IncludeLights { get; set; }
}

public class RhinoObjectEventArgs : EventArgs
{
    internal RhinoObjectEventArgs(RhinoObject o) => TheObject = o;
    public RhinoObject TheObject { get; }
    public Guid ObjectId => TheObject.Id;
}

public class RhinoReplaceObjectEventArgs : EventArgs
{
    internal RhinoReplaceObjectEventArgs(RhinoDoc doc, RhinoObject oldObject, RhinoObject newObject)
    {
        Document = doc;
        OldRhinoObject = oldObject;
        NewRhinoObject = newObject;
    }

    public RhinoDoc Document { get; }
    public RhinoObject OldRhinoObject { get; }
    public RhinoObject NewRhinoObject { get; }
}

public class RhinoModifyObjectAttributesEventArgs : EventArgs
{
    internal RhinoModifyObjectAttributesEventArgs(RhinoDoc doc, RhinoObject o, ObjectAttributes oldAttributes, ObjectAttributes newAttributes)
    {
        Document = doc;
        RhinoObject = o;
        OldAttributes = oldAttributes;
        NewAttributes = newAttributes;
    }

    public RhinoDoc Document { get; }
    public RhinoObject RhinoObject { get; }
    public ObjectAttributes OldAttributes { get; }
    public ObjectAttributes NewAttributes { get; }
}

public class RhinoObjectSelectionEventArgs : EventArgs
{
    internal RhinoObjectSelectionEventArgs(RhinoDoc doc, RhinoObject[] objects)
    {
        Document = doc;
        RhinoObjects = objects;
    }

    public RhinoDoc Document { get; }
    public RhinoObject[] RhinoObjects { get; }
}

public class RhinoDeselectAllObjectsEventArgs : EventArgs
{
    internal RhinoDeselectAllObjectsEventArgs(RhinoDoc doc) => Document = doc;

    public RhinoDoc Document { get; }
}

public class RhinoTransformObjectsEventArgs : EventArgs
{
    internal RhinoTransformObjectsEventArgs(RhinoObject[] objects, Transform transform, bool copy)
    {
        Objects = objects;
        Transform = transform;
        ObjectsWillBeCopied = copy;
    }

    public RhinoObject[] Objects { get; }
    public int ObjectCount => Objects.Length;
    /// <summary>
    /// Always 0 in this stub, which has no grips, while Rhino counts the control-point grips being
    /// transformed.
    /// </summary>
    public int GripCount => 0;
    public Transform Transform { get; }
    public bool ObjectsWillBeCopied { get; }
}
