// Stand-in for Rhino.DocObjects.Tables.ObjectTable: the document's objects. Adds, replaces,
// transforms, attribute changes, deletes and selection change the table for real and raise the
// RhinoDoc events Rhino raises for them.
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables;

public sealed class ObjectTable : IEnumerable<RhinoObject>
{
    private readonly RhinoDoc _doc;
    internal readonly List<RhinoObject> Items = new();

    internal ObjectTable(RhinoDoc doc) => _doc = doc;

    public int Count => Items.Count;

    public IEnumerator<RhinoObject> GetEnumerator() => Items.ToList().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    public RhinoObject? FindId(Guid id) => Items.Find(o => o.Id == id);

    /// <summary>Adds a copy of the geometry; Guid.Empty when it is missing or invalid.</summary>
    public Guid Add(GeometryBase geometry, ObjectAttributes? attributes = null)
    {
        if (geometry == null || !geometry.IsValid) return Guid.Empty;
        var attrs = attributes?.Duplicate() ?? new ObjectAttributes();
        if (attrs.LayerIndex < 0 || attrs.LayerIndex >= _doc.Layers.Count || _doc.Layers.Items[attrs.LayerIndex].IsDeleted)
            attrs.LayerIndex = _doc.Layers.CurrentLayerIndex;
        if (attrs.ObjectId == Guid.Empty || FindId(attrs.ObjectId) != null) attrs.ObjectId = Guid.NewGuid();
        // As in Rhino, a surface is kept in the document as a one-face brep (extrusions and
        // clipping planes keep their own kind).
        var stored = geometry is Surface s and not Extrusion and not ClippingPlaneSurface ? s.ToBrep() ?? geometry.Duplicate() : geometry.Duplicate();
        var o = RhinoObject.Create(_doc, stored, attrs);
        Items.Add(o);
        _doc.Changed();
        _doc.OnAdd(o);
        return o.Id;
    }

    public Guid AddBrep(Brep brep, ObjectAttributes? attributes = null) => Add(brep, attributes);
    public Guid AddCurve(Curve curve, ObjectAttributes? attributes = null) => Add(curve, attributes);
    public Guid AddMesh(Mesh mesh, ObjectAttributes? attributes = null) => Add(mesh, attributes);
    public Guid AddSubD(SubD subd, ObjectAttributes? attributes = null) => Add(subd, attributes);
    public Guid AddHatch(Hatch hatch, ObjectAttributes? attributes = null) => Add(hatch, attributes);
    public Guid AddText(TextEntity text, ObjectAttributes? attributes = null) => Add(text, attributes);
    public Guid AddPoint(Point3d point, ObjectAttributes? attributes = null) => Add(new Point(point), attributes);

    /// <summary>The stand-in has no leader geometry: the leader is kept as the polyline through its
    /// points on the plane, which is the part of it that has a shape.</summary>
    public Guid AddLeader(string text, Plane plane, IEnumerable<Point2d> points) =>
        Add(new PolylineCurve(points.Select(p => plane.Origin + p.X * plane.XAxis + p.Y * plane.YAxis)));

    public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes? attributes = null)
    {
        var definition = _doc.InstanceDefinitions[instanceDefinitionIndex];
        if (definition == null || definition.IsDeleted) return Guid.Empty;
        return Add(new InstanceReferenceGeometry(definition.Id, instanceXform), attributes);
    }

    /// <summary>Adds the definition's objects, placed by the instance transform, as model objects.</summary>
    public Guid[] AddExplodedInstancePieces(InstanceObject instance, bool explodeNestedInstances, bool deleteInstance)
    {
        var ids = new List<Guid>();
        AddPieces(instance.InstanceDefinition, instance.InstanceXform, explodeNestedInstances, ids);
        if (deleteInstance) Delete(instance, true);
        return ids.ToArray();
    }

    private void AddPieces(InstanceDefinition? definition, Transform xform, bool nested, List<Guid> ids)
    {
        foreach (var part in definition?.GetObjects() ?? Array.Empty<RhinoObject>())
        {
            if (nested && part is InstanceObject inner)
            {
                AddPieces(inner.InstanceDefinition, xform * inner.InstanceXform, nested, ids);
                continue;
            }
            var geometry = part.Geometry.Duplicate();
            geometry.Transform(xform);
            var attrs = part.Committed.Duplicate();
            attrs.ObjectId = Guid.Empty;
            var id = Add(geometry, attrs);
            if (id != Guid.Empty) ids.Add(id);
        }
    }

    public bool Replace(ObjRef objref, GeometryBase geometry) => Replace(objref.ObjectId, geometry);

    /// <summary>Swaps in a new object with the same id and attributes; raises ReplaceRhinoObject.</summary>
    public bool Replace(Guid objectId, GeometryBase geometry)
    {
        var old = FindId(objectId);
        if (old == null || geometry == null || !geometry.IsValid) return false;
        Swap(old, RhinoObject.Create(_doc, geometry.Duplicate(), old.Committed.Duplicate()));
        return true;
    }

    public bool ReplaceInstanceObject(Guid objectId, int instanceDefinitionIndex)
    {
        var definition = _doc.InstanceDefinitions[instanceDefinitionIndex];
        if (FindId(objectId) is not InstanceObject old || definition == null || definition.IsDeleted) return false;
        Swap(old, RhinoObject.Create(_doc, new InstanceReferenceGeometry(definition.Id, old.InstanceXform), old.Committed.Duplicate()));
        return true;
    }

    private void Swap(RhinoObject old, RhinoObject replacement)
    {
        Items[Items.IndexOf(old)] = replacement;
        replacement.Selected = old.Selected;
        old.Selected = false;
        old.IsDeleted = true;
        _doc.Changed();
        _doc.OnReplace(old, replacement);
    }

    /// <summary>Transforms the object in place (same id) or adds a transformed copy; returns the
    /// resulting object's id, Guid.Empty on failure.</summary>
    public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal)
    {
        var source = FindId(objectId);
        if (source == null || !xform.IsValid) return Guid.Empty;
        _doc.OnBeforeTransform(new RhinoTransformObjectsEventArgs(new[] { source }, xform, !deleteOriginal));
        var geometry = source.Geometry.Duplicate();
        if (!geometry.Transform(xform)) return Guid.Empty;
        if (!deleteOriginal)
        {
            var attrs = source.Committed.Duplicate();
            attrs.ObjectId = Guid.Empty;
            return Add(geometry, attrs);
        }
        Swap(source, RhinoObject.Create(_doc, geometry, source.Committed.Duplicate()));
        return objectId;
    }

    public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet) =>
        FindId(objectId) is { } o && ModifyAttributes(o, newAttributes, quiet);

    public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
    {
        if (obj == null || obj.IsDeleted || newAttributes == null || !Items.Contains(obj)) return false;
        var attrs = newAttributes.Duplicate();
        attrs.ObjectId = obj.Id;
        if (attrs.LayerIndex < 0 || attrs.LayerIndex >= _doc.Layers.Count) attrs.LayerIndex = obj.Committed.LayerIndex;
        SetAttributes(obj, attrs);
        return true;
    }

    /// <summary>Commits attributes to an object and raises ModifyObjectAttributes (also used by undo).</summary>
    internal void SetAttributes(RhinoObject obj, ObjectAttributes attrs, int? version = null)
    {
        var old = obj.Committed;
        obj.Committed = attrs;
        obj.Attributes = attrs.Duplicate();
        obj.AttributesVersion = version ?? obj.AttributesVersion + 1;
        if (obj.Selected && obj.IsHidden) obj.Selected = false;
        _doc.Changed();
        _doc.OnModifyAttributes(obj, old, attrs);
    }

    public bool Delete(Guid objectId, bool quiet) => FindId(objectId) is { } o && Delete(o, quiet);

    /// <summary>Locked objects are not deleted, as in Rhino.</summary>
    public bool Delete(RhinoObject obj, bool quiet)
    {
        if (obj == null || obj.IsLocked || !Items.Remove(obj)) return false;
        obj.IsDeleted = true;
        obj.Selected = false;
        _doc.Changed();
        _doc.OnDelete(obj);
        return true;
    }

    /// <summary>The layer's live objects (never null).</summary>
    public RhinoObject[] FindByLayer(Layer layer) =>
        layer == null ? Array.Empty<RhinoObject>() : Items.Where(o => o.Committed.LayerIndex == layer.Index).ToArray();

    public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) =>
        Items.Where(o => (settings.HiddenObjects || !o.IsHidden)
                         && (settings.ReferenceObjects || !o.IsReference)
                         && (settings.IncludeLights || o.ObjectType != ObjectType.Light)).ToList();

    public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
        Items.Where(o => o.Selected && (includeLights || o.ObjectType != ObjectType.Light)).ToList();

    /// <summary>Deselects everything; raises DeselectAllObjects when something was selected.</summary>
    public int UnselectAll()
    {
        var selected = Items.Where(o => o.Selected).ToList();
        selected.ForEach(o => o.Selected = false);
        if (selected.Count > 0) _doc.OnDeselectAll();
        return selected.Count;
    }

    /// <summary>The SelAll command: selects every visible, unlocked object.</summary>
    internal int SelectAll()
    {
        var picked = Items.Where(o => !o.Selected && !o.IsHidden && !o.IsLocked).ToArray();
        foreach (var o in picked) o.Selected = true;
        if (picked.Length > 0) _doc.OnSelect(true, picked);
        return picked.Length;
    }
}
