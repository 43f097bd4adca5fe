// Stand-in for RhinoCommon's shape value types (Rhino CAD host): arcs, circles, ellipses, boxes,
// spheres, cones, cylinders, tori, rectangles, polylines and mesh faces. Real math; their NURBS
// and Brep forms are built from the exact rational construction.
namespace Rhino.Geometry
{
    /// <summary>
    /// Shapes here turn into curves and solids through shared builders: Circle, Arc and Ellipse
    /// pass their plane and radii to NurbsMath.Arc, and Sphere, Cone, Cylinder and Torus go through
    /// the NurbsSurface revolve factories, while Box goes through Brep.CreateFromBox. Cones and
    /// cylinders then add any caps as planar faces and call OrientOutward. Sphere, Cone, Cylinder
    /// and Torus return null when IsValid is false.
    /// </summary>
    public struct Circle
    {
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
        public Circle(Point3d center, double radius) : this(new Plane(center, Vector3d.ZAxis), radius) { }
        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Point3d Center => Plane.Origin;
        public bool IsValid => Plane.IsValid && Radius > 0;
        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
        public NurbsCurve ToNurbsCurve() => NurbsMath.Arc(Plane, Radius, Radius, 0, 2 * Math.PI);
    }

    public struct Arc
    {
        public Arc(Plane plane, double radius, double angleRadians) { Plane = plane; Radius = radius; AngleDomain = new Interval(0, angleRadians); }
        public Arc(Circle circle, double angleRadians) : this(circle.Plane, circle.Radius, angleRadians) { }
        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Interval AngleDomain { get; set; }
        public double Angle => AngleDomain.Length;
        public Point3d Center => Plane.Origin;
        public bool IsCircle => Math.Abs(Math.Abs(Angle) - 2 * Math.PI) <= RhinoMath.ZeroTolerance;
        public double Length => Math.Abs(Angle * Radius);
        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
        public Point3d EndPoint => PointAt(AngleDomain.T1);
        public NurbsCurve ToNurbsCurve() => NurbsMath.Arc(Plane, Radius, Radius, AngleDomain.T0, Angle);
    }

    public struct Ellipse
    {
        public Ellipse(Plane plane, double radius1, double radius2) { Plane = plane; Radius1 = radius1; Radius2 = radius2; }
        public Plane Plane { get; set; }
        public double Radius1 { get; set; }
        public double Radius2 { get; set; }
        public NurbsCurve ToNurbsCurve() => NurbsMath.Arc(Plane, Radius1, Radius2, 0, 2 * Math.PI);
    }

    public struct Rectangle3d
    {
        public Rectangle3d(Plane plane, Interval width, Interval height) { Plane = plane; X = width; Y = height; }
        public Rectangle3d(Plane plane, double width, double height) : this(plane, new Interval(0, width), new Interval(0, height)) { }
        public Plane Plane { get; set; }
        public Interval X { get; set; }
        public Interval Y { get; set; }
        public double Width => Math.Abs(X.Length);
        public double Height => Math.Abs(Y.Length);
        public Point3d Corner(int index) => index switch
        {
            0 => Plane.PointAt(X.T0, Y.T0), 1 => Plane.PointAt(X.T1, Y.T0), 2 => Plane.PointAt(X.T1, Y.T1), _ => Plane.PointAt(X.T0, Y.T1),
        };
        public Polyline ToPolyline() => new(new[] { Corner(0), Corner(1), Corner(2), Corner(3), Corner(0) });
    }

    public struct Box
    {
        public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize) { Plane = basePlane; X = xSize; Y = ySize; Z = zSize; }
        public Box(BoundingBox bbox) : this(Plane.WorldXY, bbox) { }
        /// <summary>A box in the plane from a bounding box given in the plane's coordinates.</summary>
        public Box(Plane basePlane, BoundingBox box)
            : this(basePlane, new Interval(box.Min.X, box.Max.X), new Interval(box.Min.Y, box.Max.Y), new Interval(box.Min.Z, box.Max.Z)) { }
        public Box(Plane basePlane, IEnumerable<Point3d> points) : this(basePlane, new BoundingBox(points.Select(basePlane.ToLocal))) { }
        public Box(Plane basePlane, GeometryBase geometry) : this(basePlane, geometry.GetBoundingBox(basePlane)) { }
        public Plane Plane { get; set; }
        public Interval X { get; set; }
        public Interval Y { get; set; }
        public Interval Z { get; set; }
        public bool IsValid => Plane.IsValid && X.IsValid && Y.IsValid && Z.IsValid && X.Min <= X.Max && Y.Min <= Y.Max && Z.Min <= Z.Max;
        public Point3d Center => Plane.PointAt(X.Mid, Y.Mid, Z.Mid);
        public double Area => 2 * (Math.Abs(X.Length * Y.Length) + Math.Abs(Y.Length * Z.Length) + Math.Abs(Z.Length * X.Length));
        public BoundingBox BoundingBox => new(GetCorners());
        /// <summary>Corners 0-3 counter-clockwise at Z.Min, 4-7 above them.</summary>
        public Point3d[] GetCorners()
        {
            double x0 = X.Min, x1 = X.Max, y0 = Y.Min, y1 = Y.Max, z0 = Z.Min, z1 = Z.Max;
            var p = Plane;
            return new[]
            {
                p.PointAt(x0, y0, z0), p.PointAt(x1, y0, z0), p.PointAt(x1, y1, z0), p.PointAt(x0, y1, z0),
                p.PointAt(x0, y0, z1), p.PointAt(x1, y0, z1), p.PointAt(x1, y1, z1), p.PointAt(x0, y1, z1),
            };
        }
        public Brep? ToBrep() => Brep.CreateFromBox(this);
    }

    public struct Sphere
    {
        public Sphere(Point3d center, double radius) { EquatorialPlane = new Plane(center, Vector3d.XAxis, Vector3d.YAxis); Radius = radius; }
        public Plane EquatorialPlane { get; set; }
        public Point3d Center => EquatorialPlane.Origin;
        public double Radius { get; set; }
        public bool IsValid => EquatorialPlane.IsValid && Radius > 0;
        public Brep? ToBrep() => IsValid ? Brep.FromFaces(new Surface[] { NurbsSurface.CreateFromSphere(this)! }) : null;
    }

    /// <summary>Apex at the plane origin; the base circle lies Height along the plane's Z axis.</summary>
    public struct Cone
    {
        public Cone(Plane plane, double height, double radius) { Plane = plane; Height = height; Radius = radius; }
        public Plane Plane { get; set; }
        public double Height { get; set; }
        public double Radius { get; set; }
        public Point3d BasePoint => Plane.Origin + Plane.ZAxis * Height;
        public bool IsValid => Plane.IsValid && Height != 0 && Radius > 0;
        public Brep? ToBrep(bool capBottom)
        {
            if (!IsValid) return null;
            var b = Brep.FromFaces(new Surface[] { NurbsSurface.CreateFromCone(this)! });
            if (capBottom) b.AddPlanarFace(new Circle(new Plane(BasePoint, Plane.XAxis, Plane.YAxis), Radius).ToNurbsCurve(), 0);
            b.OrientOutward();
            return b;
        }
    }

    public struct Cylinder
    {
        public Cylinder(Circle baseCircle, double height) { BaseCircle = baseCircle; TotalHeight = height; }
        public Circle BaseCircle { get; set; }
        public double TotalHeight { get; set; }
        public double Radius => BaseCircle.Radius;
        public bool IsValid => BaseCircle.IsValid && TotalHeight != 0;
        public Brep? ToBrep(bool capBottom, bool capTop)
        {
            if (!IsValid) return null;
            var p = BaseCircle.Plane;
            var b = Brep.FromFaces(new Surface[] { NurbsSurface.CreateFromCylinder(this)! });
            if (capBottom) b.AddPlanarFace(BaseCircle.ToNurbsCurve(), 0);
            if (capTop) b.AddPlanarFace(new Circle(new Plane(p.Origin + p.ZAxis * TotalHeight, p.XAxis, p.YAxis), Radius).ToNurbsCurve(), 0);
            b.OrientOutward();
            return b;
        }
    }

    public struct Torus
    {
        public Torus(Plane basePlane, double majorRadius, double minorRadius) { Plane = basePlane; MajorRadius = majorRadius; MinorRadius = minorRadius; }
        public Plane Plane { get; set; }
        public double MajorRadius { get; set; }
        public double MinorRadius { get; set; }
        public bool IsValid => Plane.IsValid && MinorRadius > 0 && MajorRadius > MinorRadius;
        public NurbsSurface? ToNurbsSurface() => IsValid ? NurbsSurface.CreateFromTorus(this) : null;
        public RevSurface? ToRevSurface() => IsValid ? new RevSurface(ToNurbsSurface()!) : null;
    }

    /// <summary>
    /// In this stub Polyline derives from the .NET List&lt;Point3d&gt;, whereas in RhinoCommon it
    /// derives from Point3dList, so members that Point3dList adds are not available here.
    /// </summary>
    public class Polyline : List<Point3d>
    {
        public Polyline() { }
        public Polyline(IEnumerable<Point3d> points) : base(points) { }
        public bool IsClosed => Count > 2 && this[0].DistanceTo(this[^1]) <= RhinoMath.ZeroTolerance;
        public int SegmentCount => Math.Max(0, Count - 1);
        public double Length { get { double l = 0; for (int i = 1; i < Count; i++) l += this[i].DistanceTo(this[i - 1]); return l; } }
        public BoundingBox BoundingBox => new(this);
        public Line SegmentAt(int index) => new(this[index], this[index + 1]);
        public Line[] GetSegments() => Enumerable.Range(0, SegmentCount).Select(SegmentAt).ToArray();
        public Point3d PointAt(double t)
        {
            int i = Math.Clamp((int)Math.Floor(t), 0, Math.Max(0, Count - 2));
            return Count == 1 ? this[0] : SegmentAt(i).PointAt(t - i);
        }
        public double ClosestParameter(Point3d p)
        {
            double best = double.MaxValue, bt = 0;
            for (int i = 0; i + 1 < Count; i++)
            {
                var s = SegmentAt(i);
                double t = Math.Clamp(s.ClosestParameter(p), 0, 1), d = s.PointAt(t).DistanceTo(p);
                if (d < best) { best = d; bt = i + t; }
            }
            return bt;
        }
        public PolylineCurve ToPolylineCurve() => new(this);
    }

    public struct MeshFace
    {
        public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public int A { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        public int D { get; set; }
        public bool IsTriangle => C == D;
        public bool IsQuad => C != D;
        public bool IsValid() => A >= 0 && B >= 0 && C >= 0 && D >= 0 && A != B && B != C && A != C;
    }
}
