// Stand-in for Rhino.DocObjects.Tables: the document's layer, group, material, block
// definition, hatch pattern, dimension style, string and named construction plane tables, with
// the table events Rhino raises when layers, groups and block definitions change.
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables;

public enum LayerTableEventType { Added, Deleted, Undeleted, Modified, Sorted, Current }
public enum GroupTableEventType { Added, Deleted, Undeleted, Modified, Sorted }
public enum InstanceDefinitionTableEventType { Added, Deleted, Undeleted, Modified, Sorted }

public class LayerTableEventArgs : EventArgs
{
    public LayerTableEventType EventType { get; init; }
    public Layer? OldState { get; init; }
    public Layer? NewState { get; init; }
}

public class GroupTableEventArgs : EventArgs
{
    public GroupTableEventType EventType { get; init; }
    public int GroupIndex { get; init; }
}

public class InstanceDefinitionTableEventArgs : EventArgs
{
    public InstanceDefinitionTableEventType EventType { get; init; }
    public InstanceDefinition? OldState { get; init; }
    public InstanceDefinition? NewState { get; init; }
}

/// <summary>A table of model components, indexed from 0; deleted entries keep their slot.</summary>
public abstract class RhinoDocCommonTable<T> : IEnumerable<T> where T : ModelComponent
{
    internal List<T> Items = new();

    public int Count => Items.Count;

    /// <summary>Null when the index is out of range.</summary>
    public T? this[int index] => index >= 0 && index < Items.Count ? Handout(Items[index]) : null;

    public IEnumerator<T> GetEnumerator() => Items.Select(Handout).ToList().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>What callers get for a stored entry: the entry itself, or a detached copy where
    /// Rhino applies changes only through Modify/CommitChanges.</summary>
    internal virtual T Handout(T stored) => stored;

    internal int Append(T item)
    {
        item.Index = Items.Count;
        Items.Add(item);
        return item.Index;
    }

    internal List<T> Capture() => Items.Select(i => (T)i.Clone()).ToList();
}

public sealed class LayerTable : RhinoDocCommonTable<Layer>
{
    private readonly RhinoDoc _doc;

    internal LayerTable(RhinoDoc doc)
    {
        _doc = doc;
        Append(new Layer { Name = "Default" });
    }

    public int CurrentLayerIndex { get; internal set; }
    public Layer CurrentLayer => this[CurrentLayerIndex]!;

    internal override Layer Handout(Layer stored)
    {
        var copy = (Layer)stored.Clone();
        copy.Table = this;
        return copy;
    }

    internal string PathOf(Layer layer)
    {
        var parent = layer.ParentLayerId == Guid.Empty ? null : Items.Find(l => l.Id == layer.ParentLayerId);
        return parent == null ? layer.Name : PathOf(parent) + "::" + layer.Name;
    }

    public Layer? FindId(Guid layerId) => Items.Find(l => l.Id == layerId && !l.IsDeleted) is { } l ? Handout(l) : null;

    public Layer? FindIndex(int index) => this[index];

    public int FindByFullPath(string layerPath, int notFoundReturnValue) =>
        Items.Find(l => !l.IsDeleted && string.Equals(PathOf(l), layerPath, StringComparison.OrdinalIgnoreCase))?.Index
        ?? notFoundReturnValue;

    /// <summary>Adds the layers of a "::" path that do not exist yet; returns the last one's index.</summary>
    public int AddPath(string layerPath)
    {
        var names = layerPath.Split("::");
        if (names.Any(string.IsNullOrWhiteSpace)) return -1;
        Layer? parent = null;
        foreach (var name in names)
        {
            var parentId = parent?.Id ?? Guid.Empty;
            var layer = Items.Find(l => !l.IsDeleted && l.ParentLayerId == parentId
                                        && string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
            if (layer == null)
            {
                layer = new Layer { Name = name, ParentLayerId = parentId };
                Append(layer);
                _doc.Changed();
                Raise(LayerTableEventType.Added, layer.Index, null, Handout(layer));
            }
            parent = layer;
        }
        return parent!.Index;
    }

    public bool Modify(Layer newSettings, int layerIndex, bool quiet)
    {
        // Only the six settings copied below reach the stored layer, so any other Layer property
        // set on newSettings is dropped, unlike Rhino's LayerTable.Modify, which takes all of the
        // new layer's settings.
        if (newSettings == null || this[layerIndex] is not { IsDeleted: false } old) return false;
        var stored = Items[layerIndex];
        stored.Name = newSettings.Name;
        stored.Color = newSettings.Color;
        stored.IsVisible = newSettings.IsVisible;
        stored.IsLocked = newSettings.IsLocked;
        stored.ParentLayerId = newSettings.ParentLayerId;
        stored.RenderMaterialIndex = newSettings.RenderMaterialIndex;
        stored.Version++;
        _doc.Changed();
        Raise(LayerTableEventType.Modified, layerIndex, old, Handout(stored));
        return true;
    }

    /// <summary>As in Rhino, the current layer and layers holding objects or sublayers are kept.</summary>
    public bool Delete(int layerIndex, bool quiet)
    {
        if (this[layerIndex] is not { IsDeleted: false } old || layerIndex == CurrentLayerIndex) return false;
        if (_doc.Objects.Items.Any(o => o.Committed.LayerIndex == layerIndex)) return false;
        if (Items.Any(l => !l.IsDeleted && l.ParentLayerId == old.Id)) return false;
        Items[layerIndex].IsDeleted = true;
        Items[layerIndex].Version++;
        _doc.Changed();
        Raise(LayerTableEventType.Deleted, layerIndex, old, Handout(Items[layerIndex]));
        return true;
    }

    internal void Raise(LayerTableEventType type, int index, Layer? oldState, Layer? newState) =>
        _doc.OnLayerTable(new LayerTableEventArgs { EventType = type, OldState = oldState, NewState = newState });
}

public sealed class GroupTable : RhinoDocCommonTable<Group>
{
    private readonly RhinoDoc _doc;

    internal GroupTable(RhinoDoc doc) => _doc = doc;

    public int Add()
    {
        var index = Append(new Group());
        _doc.Changed();
        Raise(GroupTableEventType.Added, index);
        return index;
    }

    public int Find(string groupName) =>
        Items.Find(g => !g.IsDeleted && string.Equals(g.Name, groupName, StringComparison.OrdinalIgnoreCase))?.Index ?? -1;

    public Group? FindIndex(int groupIndex) => this[groupIndex];

    public bool ChangeGroupName(int groupIndex, string newName)
    {
        if (this[groupIndex] is not { IsDeleted: false } group) return false;
        group.Name = newName;
        _doc.Changed();
        Raise(GroupTableEventType.Modified, groupIndex);
        return true;
    }

    /// <summary>Puts the object in the group by changing its attributes.</summary>
    public bool AddToGroup(int groupIndex, Guid objectId)
    {
        if (this[groupIndex] is not { IsDeleted: false } || _doc.Objects.FindId(objectId) is not { } o) return false;
        var attrs = o.Committed.Duplicate();
        attrs.AddToGroup(groupIndex);
        return _doc.Objects.ModifyAttributes(o, attrs, true);
    }

    /// <summary>Live objects in the group (never null for a valid index).</summary>
    public RhinoObject[] GroupMembers(int groupIndex) =>
        _doc.Objects.Items.Where(o => o.Committed.GetGroupList()?.Contains(groupIndex) == true).ToArray();

    /// <summary>Takes the members out of the group, then marks the group deleted.</summary>
    public bool Delete(int groupIndex)
    {
        if (this[groupIndex] is not { IsDeleted: false } group) return false;
        foreach (var member in GroupMembers(groupIndex))
        {
            var attrs = member.Committed.Duplicate();
            attrs.RemoveFromGroup(groupIndex);
            _doc.Objects.ModifyAttributes(member, attrs, true);
        }
        group.IsDeleted = true;
        _doc.Changed();
        Raise(GroupTableEventType.Deleted, groupIndex);
        return true;
    }

    private void Raise(GroupTableEventType type, int index) =>
        _doc.OnGroupTable(new GroupTableEventArgs { EventType = type, GroupIndex = index });
}

public sealed class MaterialTable : RhinoDocCommonTable<Material>
{
    private readonly RhinoDoc _doc;

    internal MaterialTable(RhinoDoc doc) => _doc = doc;

    /// <summary>
    /// No table event is raised for the added material, while Rhino raises
    /// RhinoDoc.MaterialTableEvent when a material is added.
    /// </summary>
    public int Add()
    {
        _doc.Changed();
        return Append(new Material());
    }

    internal override Material Handout(Material stored)
    {
        var copy = (Material)stored.Clone();
        copy.Table = this;
        return copy;
    }

    internal bool Commit(Material material)
    {
        if (material.Index < 0 || material.Index >= Items.Count || Items[material.Index].IsDeleted) return false;
        var stored = (Material)material.Clone();
        stored.Table = null;
        stored.Version = Items[material.Index].Version + 1;
        Items[material.Index] = stored;
        _doc.Changed();
        return true;
    }
}

public sealed class InstanceDefinitionTable : RhinoDocCommonTable<InstanceDefinition>
{
    private readonly RhinoDoc _doc;

    internal InstanceDefinitionTable(RhinoDoc doc) => _doc = doc;

    /// <summary>Names are compared ignoring case; deleted definitions are not found.</summary>
    public InstanceDefinition? Find(string instanceDefinitionName) =>
        Items.Find(d => !d.IsDeleted && string.Equals(d.Name, instanceDefinitionName, StringComparison.OrdinalIgnoreCase));

    public InstanceDefinition? FindId(Guid id) => Items.Find(d => !d.IsDeleted && d.Id == id);

    /// <summary>The definition keeps copies of the geometry, moved so the base point is its origin.</summary>
    public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
    {
        if (string.IsNullOrWhiteSpace(name) || Find(name) != null) return -1;
        var definition = new InstanceDefinition(_doc) { Name = name, Description = description ?? "" };
        definition.Objects = Parts(basePoint, geometry, attributes);
        if (definition.Objects.Count == 0) return -1;
        var index = Append(definition);
        _doc.Changed();
        Raise(InstanceDefinitionTableEventType.Added, index, null, definition);
        return index;
    }

    public bool ModifyGeometry(int idefIndex, IEnumerable<GeometryBase> newGeometry, IEnumerable<ObjectAttributes> newAttributes)
    {
        if (this[idefIndex] is not { IsDeleted: false } definition) return false;
        var parts = Parts(Point3d.Origin, newGeometry, newAttributes);
        if (parts.Count == 0) return false;
        var old = (InstanceDefinition)definition.Clone();
        definition.Objects = parts;
        definition.Version++;
        _doc.Changed();
        Raise(InstanceDefinitionTableEventType.Modified, idefIndex, old, definition);
        return true;
    }

    public bool Modify(int idefIndex, string newName, string newDescription, bool quiet)
    {
        if (this[idefIndex] is not { IsDeleted: false } definition) return false;
        if (Find(newName) is { } other && other != definition) return false;
        var old = (InstanceDefinition)definition.Clone();
        definition.Name = newName;
        definition.Description = newDescription ?? "";
        definition.Version++;
        _doc.Changed();
        Raise(InstanceDefinitionTableEventType.Modified, idefIndex, old, definition);
        return true;
    }

    /// <summary>Fails while instances use the definition, unless they are deleted with it.</summary>
    public bool Delete(int idefIndex, bool deleteReferences, bool quiet)
    {
        if (this[idefIndex] is not { IsDeleted: false } definition) return false;
        var references = definition.GetReferences(0);
        if (references.Length > 0 && !deleteReferences) return false;
        foreach (var instance in references) _doc.Objects.Delete(instance, true);
        var old = (InstanceDefinition)definition.Clone();
        definition.IsDeleted = true;
        definition.Version++;
        _doc.Changed();
        Raise(InstanceDefinitionTableEventType.Deleted, idefIndex, old, definition);
        return true;
    }

    private List<RhinoObject> Parts(Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
    {
        var parts = new List<RhinoObject>();
        var toOrigin = Transform.Translation(Point3d.Origin - basePoint);
        using var attrs = (attributes ?? Enumerable.Empty<ObjectAttributes>()).GetEnumerator();
        foreach (var g in geometry)
        {
            var a = attrs.MoveNext() && attrs.Current != null ? attrs.Current.Duplicate() : new ObjectAttributes();
            if (g == null || !g.IsValid) continue;
            var copy = g.Duplicate();
            copy.Transform(toOrigin);
            a.ObjectId = Guid.NewGuid();
            parts.Add(RhinoObject.Create(_doc, copy, a));
        }
        return parts;
    }

    private void Raise(InstanceDefinitionTableEventType type, int index, InstanceDefinition? old, InstanceDefinition? now) =>
        _doc.OnInstanceDefinitionTable(new InstanceDefinitionTableEventArgs
            { EventType = type, OldState = old, NewState = now });
}

public sealed class HatchPatternTable : RhinoDocCommonTable<HatchPattern>
{
    private readonly RhinoDoc _doc;

    internal HatchPatternTable(RhinoDoc doc) => _doc = doc;

    /// <summary>Adds a copy; -1 when a pattern of that name is already in the table.</summary>
    public int Add(HatchPattern pattern)
    {
        if (pattern == null || Items.Any(p => !p.IsDeleted && string.Equals(p.Name, pattern.Name, StringComparison.OrdinalIgnoreCase)))
            return -1;
        var copy = (HatchPattern)pattern.Clone();
        copy.Id = Guid.NewGuid();
        _doc.Changed();
        return Append(copy);
    }
}

public sealed class DimStyleTable : RhinoDocCommonTable<DimensionStyle>
{
    internal DimStyleTable() => Append(new DimensionStyle("Default"));

    public int CurrentIndex { get; private set; }
    public DimensionStyle Current => Items[CurrentIndex];

    public bool SetCurrent(int index, bool quiet)
    {
        if (this[index] is not { IsDeleted: false }) return false;
        CurrentIndex = index;
        return true;
    }
}

/// <summary>Document user text. A "section\entry" pair is stored under that joined key.</summary>
public sealed class StringTable
{
    private readonly RhinoDoc _doc;
    internal List<KeyValuePair<string, string>> Items = new();

    internal StringTable(RhinoDoc doc) => _doc = doc;

    public int Count => Items.Count;
    public string? GetKey(int i) => i >= 0 && i < Items.Count ? Items[i].Key : null;
    public string? GetValue(int i) => i >= 0 && i < Items.Count ? Items[i].Value : null;
    public string? GetValue(string key) => Items.Find(kv => kv.Key == key).Value;
    public string? GetValue(string section, string entry) => GetValue(section + "\\" + entry);
    public string? SetString(string section, string entry, string value) => SetString(section + "\\" + entry, value);

    /// <summary>Returns the previous value.</summary>
    public string? SetString(string key, string value)
    {
        var i = Items.FindIndex(kv => kv.Key == key);
        var previous = i >= 0 ? Items[i].Value : null;
        if (i >= 0) Items[i] = new(key, value);
        else Items.Add(new(key, value));
        _doc.Changed();
        return previous;
    }

    public void Delete(string key)
    {
        if (Items.RemoveAll(kv => kv.Key == key) > 0) _doc.Changed();
    }
}

public sealed class NamedConstructionPlaneTable
{
    private readonly RhinoDoc _doc;
    internal List<ConstructionPlane> Items = new();

    internal NamedConstructionPlaneTable(RhinoDoc doc) => _doc = doc;

    public int Count => Items.Count;
    public ConstructionPlane? this[int index] => index >= 0 && index < Items.Count ? Items[index] : null;

    public int Add(string name, Plane plane)
    {
        Items.Add(new ConstructionPlane { Name = name, Plane = plane });
        _doc.Changed();
        return Items.Count - 1;
    }

    public int Find(string name) => Items.FindIndex(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

    public bool Delete(int index)
    {
        if (index < 0 || index >= Items.Count) return false;
        Items.RemoveAt(index);
        _doc.Changed();
        return true;
    }
}
