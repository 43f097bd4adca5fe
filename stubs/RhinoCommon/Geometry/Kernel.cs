// Stand-in for RhinoCommon's geometry base classes (Rhino CAD host): CommonObject, GeometryBase,
// ObjectType, and the small geometry kinds (points, clouds, dots, text, hatches, block references,
// lights). Geometry keeps the data it was made from; transforms move that data.
using Rhino.Geometry;

namespace Rhino.Runtime
{
    public abstract class CommonObject : IDisposable
    {
        public bool Disposed { get; private set; }
        /// <summary>
        /// Dispose only raises the flag in this stub; RhinoCommon also releases the native object
        /// behind the managed one.
        /// </summary>
        public void Dispose() { Disposed = true; GC.SuppressFinalize(this); }
    }
}

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0, Point = 1, PointSet = 2, Curve = 4, Surface = 8, Brep = 16, Mesh = 32, Light = 256,
        Annotation = 512, InstanceDefinition = 2048, InstanceReference = 4096, TextDot = 8192, Grip = 16384,
        Detail = 32768, Hatch = 65536, MorphControl = 131072, SubD = 262144, BrepLoop = 524288,
        ClipPlane = 536870912, Extrusion = 1073741824, AnyObject = 4294967295,
    }
}

namespace Rhino.Collections
{
    /// <summary>Nothing of Rhino.Collections is called; this keeps the namespace the code imports.</summary>
    internal static class NamespaceMarker { }
}

namespace Rhino.Geometry
{
    using Rhino.DocObjects;

    public enum ComponentIndexType { InvalidType = 0, BrepVertex = 1, BrepEdge = 2, BrepFace = 3, BrepTrim = 4, BrepLoop = 5, MeshVertex = 11, MeshFace = 14 }

    public struct ComponentIndex
    {
        public ComponentIndex(ComponentIndexType type, int index) { ComponentIndexType = type; Index = index; }
        public ComponentIndexType ComponentIndexType { get; }
        public int Index { get; }
        public static ComponentIndex Unset => new(ComponentIndexType.InvalidType, -1);
    }

    public abstract class GeometryBase : Runtime.CommonObject
    {
        public abstract ObjectType ObjectType { get; }
        public virtual bool IsValid => true;

        /// <summary>Moves every point the geometry is defined by (control points, vertices, corners).</summary>
        internal abstract void Apply(Func<Point3d, Point3d> map);
        /// <summary>Points on the geometry dense enough to bound it.</summary>
        internal abstract IEnumerable<Point3d> Samples();
        internal abstract GeometryBase Copy();

        public virtual bool Transform(Transform xform) { if (!xform.IsValid) return false; Apply(p => xform * p); return true; }
        public bool Translate(Vector3d v) => Transform(Geometry.Transform.Translation(v));
        public GeometryBase Duplicate() => Copy();
        /// <summary>
        /// The accurate flag is ignored here, so the box always comes from the sample points; in
        /// RhinoCommon, false may give a looser box that is faster to compute.
        /// </summary>
        public BoundingBox GetBoundingBox(bool accurate) => new(Samples());
        public BoundingBox GetBoundingBox(Transform xform) => new(Samples().Select(p => xform * p));
        /// <summary>The box in the plane's own coordinates.</summary>
        public BoundingBox GetBoundingBox(Plane plane) => new(Samples().Select(plane.ToLocal));
        public virtual bool HasBrepForm => false;
    }

    public class Point : GeometryBase
    {
        public Point(Point3d location) { Location = location; }
        public Point3d Location { get; set; }
        public override ObjectType ObjectType => ObjectType.Point;
        internal override void Apply(Func<Point3d, Point3d> map) => Location = map(Location);
        internal override IEnumerable<Point3d> Samples() => new[] { Location };
        internal override GeometryBase Copy() => new Point(Location);
    }

    public class PointCloudItem
    {
        internal PointCloudItem(Point3d location) { Location = location; }
        public Point3d Location { get; set; }
    }

    public class PointCloud : GeometryBase, IEnumerable<PointCloudItem>
    {
        private readonly List<PointCloudItem> _items = new();
        public PointCloud() { }
        public PointCloud(IEnumerable<Point3d> points) { foreach (var p in points) Add(p); }
        public void Add(Point3d p) => _items.Add(new PointCloudItem(p));
        public int Count => _items.Count;
        public PointCloudItem this[int index] => _items[index];
        /// <summary>
        /// ContainsNormals and ContainsColors are fixed at false here because the cloud keeps only
        /// locations, while RhinoCommon reports whether the cloud actually holds normals or colors.
        /// </summary>
        public bool ContainsNormals => false;
        public bool ContainsColors => false;
        public Point3d[] GetPoints() => _items.Select(i => i.Location).ToArray();
        public int ClosestPoint(Point3d p)
        {
            int best = -1; double d = double.MaxValue;
            for (int i = 0; i < _items.Count; i++)
            {
                double di = _items[i].Location.DistanceToSquared(p);
                if (di < d) { d = di; best = i; }
            }
            return best;
        }
        public override ObjectType ObjectType => ObjectType.PointSet;
        internal override void Apply(Func<Point3d, Point3d> map) { foreach (var i in _items) i.Location = map(i.Location); }
        internal override IEnumerable<Point3d> Samples() => GetPoints();
        internal override GeometryBase Copy() => new PointCloud(GetPoints());
        public IEnumerator<PointCloudItem> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class TextDot : GeometryBase
    {
        public TextDot(string text, Point3d location) { Text = text; Point = location; }
        public string Text { get; set; }
        public Point3d Point { get; set; }
        public override ObjectType ObjectType => ObjectType.TextDot;
        internal override void Apply(Func<Point3d, Point3d> map) => Point = map(Point);
        internal override IEnumerable<Point3d> Samples() => new[] { Point };
        internal override GeometryBase Copy() => new TextDot(Text, Point);
    }

    public enum AnnotationType { Unset = 0, Aligned = 1, Angular = 2, Diameter = 3, Radius = 4, Rotated = 5, Ordinate = 6, ArcLen = 7, CenterMark = 8, Text = 9, Leader = 10, Angular3pt = 11 }
    public enum TextJustification { None = 0, Left = 1, Center = 2, Right = 4 }

    public abstract class AnnotationBase : GeometryBase
    {
        public abstract AnnotationType AnnotationType { get; }
        public Plane Plane { get; set; } = Plane.WorldXY;
        public string PlainText { get; set; } = "";
        public double TextHeight { get; set; } = 1.0;
        public override ObjectType ObjectType => ObjectType.Annotation;
        internal override void Apply(Func<Point3d, Point3d> map)
        {
            var o = map(Plane.Origin);
            Plane = new Plane(o, map(Plane.Origin + Plane.XAxis) - o, map(Plane.Origin + Plane.YAxis) - o);
        }
        /// <summary>Stand-in extent: a text box of TextHeight per character wide and TextHeight tall.</summary>
        internal override IEnumerable<Point3d> Samples()
        {
            double w = Math.Max(1, PlainText.Length) * TextHeight * 0.6;
            return new[] { Plane.Origin, Plane.PointAt(w, 0), Plane.PointAt(w, TextHeight), Plane.PointAt(0, TextHeight) };
        }
    }

    public class TextEntity : AnnotationBase
    {
        public override AnnotationType AnnotationType => AnnotationType.Text;
        public TextJustification Justification { get; set; } = TextJustification.Left;
        /// <summary>
        /// Only the text, plane and rotation are used here, and the text height stays at 1.0; the
        /// style, wrapping and rectangle width are ignored, though RhinoCommon lays the text out
        /// with them.
        /// </summary>
        public static TextEntity Create(string text, Plane plane, DimensionStyle style, bool wrapped, double rectWidth, double rotationRadians)
        {
            var p = plane;
            if (rotationRadians != 0) p.Rotate(rotationRadians, p.ZAxis);
            return new TextEntity { PlainText = text, Plane = p };
        }
        internal override GeometryBase Copy() => new TextEntity { PlainText = PlainText, Plane = Plane, TextHeight = TextHeight, Justification = Justification };
    }

    public class Hatch : GeometryBase
    {
        private readonly List<Curve> _boundaries;
        internal Hatch(Curve boundary, int patternIndex, double rotation, double scale)
        {
            _boundaries = new List<Curve> { boundary };
            PatternIndex = patternIndex; PatternRotation = rotation; PatternScale = scale;
        }
        public int PatternIndex { get; set; }
        public double PatternRotation { get; set; }
        public double PatternScale { get; set; }
        public Curve[] Get3dCurves(bool outer) => outer ? _boundaries.Select(c => c.DuplicateCurve()).ToArray() : Array.Empty<Curve>();
        /// <summary>One hatch per closed planar boundary curve (no hole nesting).</summary>
        public static Hatch[] Create(IEnumerable<Curve> curves, int hatchPatternIndex, double rotationRadians, double scale, double tolerance) =>
            curves.Where(c => c.IsClosed && c.IsPlanar(tolerance))
                .Select(c => new Hatch(c.DuplicateCurve(), hatchPatternIndex, rotationRadians, scale)).ToArray();
        public override ObjectType ObjectType => ObjectType.Hatch;
        internal override void Apply(Func<Point3d, Point3d> map) { foreach (var c in _boundaries) c.Apply(map); }
        internal override IEnumerable<Point3d> Samples() => _boundaries.SelectMany(c => c.Samples());
        internal override GeometryBase Copy() => new Hatch(_boundaries[0].DuplicateCurve(), PatternIndex, PatternRotation, PatternScale);
    }

    public class InstanceReferenceGeometry : GeometryBase
    {
        public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform) { ParentIdefId = instanceDefinitionId; Xform = transform; }
        public Guid ParentIdefId { get; }
        public Transform Xform { get; private set; }
        public override ObjectType ObjectType => ObjectType.InstanceReference;
        public override bool Transform(Transform xform) { Xform = xform * Xform; return true; }
        /// <summary>The document whose definition table holds the definition; set when the instance is made an object.</summary>
        internal RhinoDoc? Document;
        internal override void Apply(Func<Point3d, Point3d> map) { }
        /// <summary>The definition's geometry placed by the instance transform (the insertion point
        /// while the definition is not found).</summary>
        internal override IEnumerable<Point3d> Samples() =>
            Document?.InstanceDefinitions.FindId(ParentIdefId)?.GetObjects() is { Length: > 0 } parts
                ? parts.SelectMany(part => part.Geometry.Samples()).Select(p => Xform * p)
                : new[] { Xform * Point3d.Origin };
        internal override GeometryBase Copy() => new InstanceReferenceGeometry(ParentIdefId, Xform) { Document = Document };
    }

    public enum LightStyle { None = 0, CameraDirectional = 4, CameraPoint = 5, CameraSpot = 6, WorldDirectional = 7, WorldPoint = 8, WorldSpot = 9, Ambient = 10, WorldLinear = 11, WorldRectangular = 12 }

    public class Light : GeometryBase
    {
        public bool IsEnabled { get; set; } = true;
        public LightStyle LightStyle { get; set; } = LightStyle.WorldPoint;
        public Point3d Location { get; set; }
        public override ObjectType ObjectType => ObjectType.Light;
        internal override void Apply(Func<Point3d, Point3d> map) => Location = map(Location);
        internal override IEnumerable<Point3d> Samples() => new[] { Location };
        internal override GeometryBase Copy() => new Light { IsEnabled = IsEnabled, LightStyle = LightStyle, Location = Location };
    }
}
