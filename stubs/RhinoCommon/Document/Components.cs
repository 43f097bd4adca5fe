// Stand-in for Rhino.DocObjects' table entries: layers, groups, materials, block (instance)
// definitions, hatch patterns, dimension styles and named construction planes.
using System.Drawing;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino.DocObjects;

public class Layer : ModelComponent
{
    internal Layer() { }
    public Color Color { get; set; } = Color.Black;
    public bool IsVisible { get; set; } = true;
    public bool IsLocked { get; set; }
    public Guid ParentLayerId { get; set; }
    public int RenderMaterialIndex { get; set; } = -1;

    /// <summary>Reference layers come from linked files (worksessions), which the stand-in has not.</summary>
    public bool IsReference => false;

    internal LayerTable? Table;

    /// <summary>Names joined with "::" from the root, following the layer's name and parent.</summary>
    public string FullPath => Table?.PathOf(this) ?? Name;
}

public class Group : ModelComponent
{
    internal Group() { }
}

public class Material : ModelComponent
{
    internal MaterialTable? Table;

    internal Material() { }
    public const double MaxShine = 255.0;
    public Color DiffuseColor { get; set; } = Color.FromArgb(128, 128, 128);
    public double Shine { get; set; }
    public double Transparency { get; set; }

    /// <summary>Copies this material's settings into the document's table.</summary>
    public bool CommitChanges() => Table?.Commit(this) ?? false;
}

public class InstanceDefinition : ModelComponent
{
    internal RhinoDoc Document;
    internal List<RhinoObject> Objects = new();

    internal InstanceDefinition(RhinoDoc doc) => Document = doc;

    public string Description { get; internal set; } = "";
    public int ObjectCount => Objects.Count;

    public RhinoObject[] GetObjects() => Objects.ToArray();

    /// <summary>The instances in the model that use this definition directly.</summary>
    public InstanceObject[] GetReferences(int wheretoLook) =>
        Document.Objects.Items.OfType<InstanceObject>()
            .Where(o => ((InstanceReferenceGeometry)o.Geometry).ParentIdefId == Id).ToArray();

    internal override ModelComponent Clone()
    {
        var copy = (InstanceDefinition)base.Clone();
        copy.Objects = new List<RhinoObject>(Objects);
        return copy;
    }
}

public class HatchPattern : ModelComponent
{
    private HatchPattern(string name) => Name = name;

    /// <summary>The patterns Rhino ships with; each call makes a new, unattached pattern.</summary>
    public static class Defaults
    {
        public static HatchPattern Solid => new("Solid");
        public static HatchPattern Hatch1 => new("Hatch1");
        public static HatchPattern Hatch2 => new("Hatch2");
        public static HatchPattern Hatch3 => new("Hatch3");
        public static HatchPattern HatchDash => new("Dash");
        public static HatchPattern Grid => new("Grid");
        public static HatchPattern Grid60 => new("Grid60");
        public static HatchPattern Plus => new("Plus");
        public static HatchPattern Squares => new("Squares");
    }
}

public class DimensionStyle : ModelComponent
{
    internal DimensionStyle(string name) => Name = name;
}

public class ConstructionPlane
{
    public string Name { get; set; } = "";
    public Plane Plane { get; set; } = Plane.WorldXY;
}
