// Stand-in for RhinoCommon's Brep (Rhino CAD host): boundary representations made of faces (a
// surface, optionally trimmed by one closed planar curve), with edges, vertices, loops and trims
// derived from the face boundaries. Areas, volumes, meshes, closest points and inside tests are
// computed from the faces. Kernel-only operations (booleans, fillets, shells, offsets, lofts,
// sweeps, patches) use the plain rules noted on each.
using System.Collections.ObjectModel;
using Rhino.DocObjects;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry.Collections
{
    public class BrepFaceList : ReadOnlyCollection<BrepFace>
    {
        internal BrepFaceList(IList<BrepFace> l) : base(l) { }
        /// <summary>Faces are split at their kinks when a brep is made, so there is nothing left to split.</summary>
        public bool SplitKinkyFaces(double kinkTolerance, bool joinIdenticalAdjacentSrfs) => true;
    }
    public class BrepEdgeList : ReadOnlyCollection<BrepEdge> { internal BrepEdgeList(IList<BrepEdge> l) : base(l) { } }
    public class BrepVertexList : ReadOnlyCollection<BrepVertex> { internal BrepVertexList(IList<BrepVertex> l) : base(l) { } }
    public class BrepLoopList : ReadOnlyCollection<BrepLoop> { internal BrepLoopList(IList<BrepLoop> l) : base(l) { } }
    public class BrepTrimList : ReadOnlyCollection<BrepTrim> { internal BrepTrimList(IList<BrepTrim> l) : base(l) { } }
}

namespace Rhino.Geometry
{
    public enum BrepSolidOrientation { Unknown = -2, Inward = -1, None = 0, Outward = 1 }
    public enum BrepLoopType { Unknown = 0, Outer = 1, Inner = 2, Slit = 3 }
    public enum EdgeAdjacency { None = 0, Naked = 1, Interior = 2, NonManifold = 3 }
    public enum PointFaceRelation { Exterior = 0, Interior = 1, Boundary = 2 }
    public enum LoftType { Normal = 0, Loose = 1, Tight = 2, Straight = 3, Uniform = 5 }
    public enum BlendType { Fillet = 0, Chamfer = 1, Blend = 2 }
    public enum RailType { DistanceFromEdge = 0, RollingBall = 1, DistanceBetweenRails = 2 }

    public class BrepVertex : Point
    {
        internal BrepVertex(Point3d location, int index) : base(location) { VertexIndex = index; }
        public int VertexIndex { get; }
    }

    public class BrepEdge : CurveProxy
    {
        internal readonly List<BrepTrim> TrimList = new();
        internal BrepEdge(Curve curve, int index) : base(curve) { EdgeIndex = index; }
        public int EdgeIndex { get; }
        public Curve EdgeCurve => Inner;
        public BrepVertex StartVertex { get; internal set; }
        public BrepVertex EndVertex { get; internal set; }
        public EdgeAdjacency Valence => TrimList.Count switch { 0 => EdgeAdjacency.None, 1 => EdgeAdjacency.Naked, 2 => EdgeAdjacency.Interior, _ => EdgeAdjacency.NonManifold };
    }

    /// <summary>
    /// Here a trim holds the face's 3D loop curve, whereas Rhino's trims are curves in the face's
    /// 2D parameter space.
    /// </summary>
    public class BrepTrim : CurveProxy
    {
        internal BrepTrim(Curve curve, BrepEdge edge, BrepFace face, BrepLoop loop) : base(curve) { Edge = edge; Face = face; Loop = loop; }
        public BrepEdge Edge { get; }
        public BrepFace Face { get; }
        public BrepLoop Loop { get; }
    }

    public class BrepLoop : GeometryBase
    {
        internal readonly List<BrepTrim> TrimList = new();
        internal BrepLoop(BrepFace face) { Face = face; }
        public BrepFace Face { get; }
        /// <summary>
        /// In this stub every loop reports Outer, and each face gets exactly one loop; Rhino
        /// reports Inner for the loops that bound holes.
        /// </summary>
        public BrepLoopType LoopType => BrepLoopType.Outer;
        public BrepTrimList Trims => new(TrimList);
        public Curve? To3dCurve()
        {
            var joined = Curve.JoinCurves(TrimList.Select(t => t.Inner), 1e-6);
            return joined.Length == 1 ? joined[0] : null;
        }
        public override ObjectType ObjectType => ObjectType.BrepLoop;
        internal override void Apply(Func<Point3d, Point3d> map) { }
        internal override IEnumerable<Point3d> Samples() => TrimList.SelectMany(t => t.Samples());
        internal override GeometryBase Copy() => To3dCurve() ?? (GeometryBase)new PolyCurve();
    }

    public class BrepFace : Surface
    {
        internal Surface Srf;
        /// <summary>Closed planar boundary of a trimmed planar face; null when the whole surface is the face.</summary>
        internal Curve? TrimCurve;
        internal Brep Owner;
        internal BrepFace(Brep owner, Surface srf, Curve? trim, bool reversed) { Owner = owner; Srf = srf; TrimCurve = trim; OrientationIsReversed = reversed; }
        public bool OrientationIsReversed { get; set; }
        public Brep Brep => Owner;
        public int FaceIndex => Owner.FaceList.IndexOf(this);
        public Surface UnderlyingSurface() => Srf;
        public BrepLoopList Loops => new(Owner.Topology().Loops.Where(l => l.Face == this).ToList());
        public BrepLoop? OuterLoop => Loops.FirstOrDefault();
        public override Interval Domain(int direction) => Srf.Domain(direction);
        public override Point3d PointAt(double u, double v) => Srf.PointAt(u, v);
        internal override double[] Breaks(int direction) => Srf.Breaks(direction);
        internal override int Degree(int direction) => Srf.Degree(direction);
        internal override Curve Boundary(int side) => Srf.Boundary(side);
        public override Vector3d NormalAt(double u, double v) => OrientationIsReversed ? -Srf.NormalAt(u, v) : Srf.NormalAt(u, v);
        internal override IEnumerable<Point3d> Samples() => TrimCurve?.Samples() ?? Srf.Samples();
        /// <summary>
        /// This stub only ever answers Interior or Exterior. Unlike Rhino, it never returns
        /// Boundary for a point on the face's edge.
        /// </summary>
        public PointFaceRelation IsPointOnFace(double u, double v)
        {
            Interval du = Domain(0), dv = Domain(1);
            if (!du.IncludesParameter(u) || !dv.IncludesParameter(v)) return PointFaceRelation.Exterior;
            if (TrimCurve == null) return PointFaceRelation.Interior;
            return Poly2D.Inside(Poly2D.Flatten(TrimCurve, out _), Poly2D.ToPlane(TrimCurve, PointAt(u, v))) ? PointFaceRelation.Interior : PointFaceRelation.Exterior;
        }
        public override bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            if (TrimCurve == null) return Srf.ClosestPoint(testPoint, out u, out v);
            var p = FaceMesh().ClosestPoint(testPoint);
            return Srf.ClosestPoint(p, out u, out v);
        }
        /// <summary>Loop curves: the trim curve's segments, or the surface's non-degenerate edge iso-curves.</summary>
        internal IEnumerable<Curve> LoopCurves()
        {
            var curves = TrimCurve != null ? new[] { TrimCurve } : Enumerable.Range(0, 4).Select(Srf.Boundary).Where(c => !IsPoint(c));
            return curves.SelectMany(Pieces);
        }
        /// <summary>A curve split at its kinks: polyline segments, polycurve segments.</summary>
        internal static IEnumerable<Curve> Pieces(Curve c)
        {
            if (c is PolyCurve pc) return pc.Explode().SelectMany(Pieces);
            if (c.Degree == 1 && c.TryGetPolyline(out var pl) && pl.Count > 2)
                return pl.GetSegments().Where(l => l.Length > 0).Select(l => (Curve)new LineCurve(l));
            return new[] { c.DuplicateCurve() };
        }
        internal Mesh FaceMesh()
        {
            var m = new Mesh();
            if (TrimCurve != null)
            {
                var poly = Poly2D.Flatten(TrimCurve, out var pts);
                foreach (var p in pts) m.Vertices.Add(p);
                foreach (var (a, b, c) in Poly2D.Triangulate(poly)) m.Faces.AddFace(a, b, c);
            }
            else
            {
                var us = Srf.Params(0, 8); var vs = Srf.Params(1, 8);
                foreach (var u in us) foreach (var v in vs) m.Vertices.Add(Srf.PointAt(u, v));
                int nv = vs.Count;
                for (int i = 0; i + 1 < us.Count; i++)
                    for (int j = 0; j + 1 < nv; j++)
                    {
                        var q = new[] { i * nv + j, (i + 1) * nv + j, (i + 1) * nv + j + 1, i * nv + j + 1 };
                        var distinct = q.Where((k, n) => m.Vertices.Point3dAt(k).DistanceTo(m.Vertices.Point3dAt(q[(n + 1) % 4])) > 1e-12).ToArray();
                        if (distinct.Length == 4) m.Faces.AddFace(q[0], q[1], q[2], q[3]);
                        else if (distinct.Length == 3) m.Faces.AddFace(distinct[0], distinct[1], distinct[2]);
                    }
            }
            if (OrientationIsReversed) m.Flip(true, true, true);
            m.Normals.ComputeNormals();
            return m;
        }
        /// <summary>Quadrature over the face: points and outward area elements.</summary>
        internal IEnumerable<(Point3d P, Vector3d dA)> FaceQuadrature()
        {
            if (TrimCurve == null)
                return Srf.Quadrature().Select(q => (q.P, OrientationIsReversed ? -q.dA : q.dA));
            // The triangulated trim polygon, scaled to the exact area inside the trim curve (Green's theorem).
            var q = FaceMesh().Quadrature().ToList();
            double approx = q.Sum(x => x.dA.Length), exact = AreaMassProperties.Compute(TrimCurve)?.Area ?? approx;
            double k = approx > 0 ? exact / approx : 1;
            return q.Select(x => (x.P, x.dA * k));
        }
        internal override void Apply(Func<Point3d, Point3d> map) { Srf.Apply(map); TrimCurve?.Apply(map); }
        internal override GeometryBase Copy() => new BrepFace(Owner, (Surface)Srf.Copy(), TrimCurve?.DuplicateCurve(), OrientationIsReversed);
    }

    public class Brep : GeometryBase
    {
        internal readonly List<BrepFace> FaceList = new();
        private (List<BrepEdge> Edges, List<BrepVertex> Vertices, List<BrepLoop> Loops, List<BrepTrim> Trims)? _topo;
        private Mesh? _mesh;

        public Brep() { }
        public override ObjectType ObjectType => ObjectType.Brep;
        /// <summary>
        /// In this stub a brep is valid as soon as it has one face, whereas Rhino checks the whole
        /// topology and geometry.
        /// </summary>
        public override bool IsValid => FaceList.Count > 0;
        public override bool HasBrepForm => true;
        public BrepFaceList Faces => new(FaceList);
        public BrepEdgeList Edges => new(Topology().Edges);
        public BrepVertexList Vertices => new(Topology().Vertices);
        public bool IsSolid => FaceList.Count > 0 && Topology().Edges.All(e => e.TrimList.Count == 2);
        public bool IsManifold => Topology().Edges.All(e => e.TrimList.Count <= 2);
        public BrepSolidOrientation SolidOrientation => !IsSolid ? BrepSolidOrientation.None
            : SignedVolume() >= 0 ? BrepSolidOrientation.Outward : BrepSolidOrientation.Inward;

        internal void AddFace(Surface srf, Curve? trim, bool reversed) { FaceList.Add(new BrepFace(this, srf, trim, reversed)); Changed(); }
        private void Changed() { _topo = null; _mesh = null; }

        internal static Brep FromFaces(IEnumerable<Surface> surfaces)
        {
            var b = new Brep();
            foreach (var s in surfaces.SelectMany(x => x.SplitAtKinks())) b.AddFace(s, null, false);
            b.OrientOutward();
            return b;
        }
        /// <summary>On a closed brep, turns each face so its normal leads out: a ray from the face along it crosses the brep an even number of times.</summary>
        internal void OrientOutward()
        {
            if (!IsSolid) return;
            var mesh = RenderMesh();
            var nudge = new Vector3d(1.234e-4, 2.345e-4, 3.456e-4);
            foreach (var f in FaceList)
            {
                var fm = f.FaceMesh();
                if (fm.Faces.Count == 0) continue;
                var p = fm.Faces.GetFaceCenter(0);
                var n = fm.FaceNormalAt(0);
                int hits = Intersect.Intersection.RayHits(mesh, p + n * 1e-7, n + nudge).Count(h => h.DistanceTo(p) > 1e-6);
                if (hits % 2 == 1) f.OrientationIsReversed = !f.OrientationIsReversed;
            }
            _mesh = null;
        }

        internal (List<BrepEdge> Edges, List<BrepVertex> Vertices, List<BrepLoop> Loops, List<BrepTrim> Trims) Topology()
        {
            if (_topo is { } t) return t;
            var edges = new List<BrepEdge>(); var vertices = new List<BrepVertex>(); var loops = new List<BrepLoop>(); var trims = new List<BrepTrim>();
            double tol = 1e-7 * (1 + GetBoundingBox(false).Diagonal.Length);
            bool Near(Point3d a, Point3d b) => a.DistanceTo(b) <= tol;
            BrepVertex VertexAt(Point3d p)
            {
                var v = vertices.FirstOrDefault(x => Near(x.Location, p));
                if (v == null) vertices.Add(v = new BrepVertex(p, vertices.Count));
                return v;
            }
            foreach (var face in FaceList)
            {
                var loop = new BrepLoop(face);
                loops.Add(loop);
                foreach (var c in face.LoopCurves())
                {
                    Point3d s = c.PointAtStart, e = c.PointAtEnd, m = c.PointAt(c.Domain.Mid);
                    var edge = edges.FirstOrDefault(x =>
                        Near(x.PointAt(x.Domain.Mid), m) && (Near(x.PointAtStart, s) && Near(x.PointAtEnd, e) || Near(x.PointAtStart, e) && Near(x.PointAtEnd, s)));
                    if (edge == null)
                    {
                        edges.Add(edge = new BrepEdge(c, edges.Count));
                        edge.StartVertex = VertexAt(s);
                        edge.EndVertex = VertexAt(e);
                    }
                    var trim = new BrepTrim(c, edge, face, loop);
                    edge.TrimList.Add(trim); loop.TrimList.Add(trim); trims.Add(trim);
                }
            }
            _topo = (edges, vertices, loops, trims);
            return _topo.Value;
        }

        /// <summary>One mesh of all faces (cached until the brep changes).</summary>
        internal Mesh RenderMesh()
        {
            if (_mesh != null) return _mesh;
            var m = new Mesh();
            foreach (var f in FaceList) m.Append(f.FaceMesh());
            return _mesh = m;
        }
        internal IEnumerable<(Point3d P, Vector3d dA)> Quadrature() => FaceList.SelectMany(f => f.FaceQuadrature());
        internal double SignedVolume() => Quadrature().Sum(q => (Vector3d)q.P * q.dA) / 3;

        internal override void Apply(Func<Point3d, Point3d> map) { foreach (var f in FaceList) f.Apply(map); Changed(); }
        internal override IEnumerable<Point3d> Samples() => FaceList.SelectMany(f => f.Samples());
        internal override GeometryBase Copy()
        {
            var b = new Brep();
            foreach (var f in FaceList) b.AddFace((Surface)f.Srf.Copy(), f.TrimCurve?.DuplicateCurve(), f.OrientationIsReversed);
            return b;
        }
        public Brep DuplicateBrep() => (Brep)Copy();
        public void Append(Brep other) { foreach (var f in other.FaceList) AddFace((Surface)f.Srf.Copy(), f.TrimCurve?.DuplicateCurve(), f.OrientationIsReversed); }
        public void Flip() { foreach (var f in FaceList) f.OrientationIsReversed = !f.OrientationIsReversed; _mesh = null; }
        /// <summary>
        /// In this stub nothing is removed and the result is always true, whereas Rhino discards
        /// unreferenced components.
        /// </summary>
        public bool Compact() => true;
        public double GetArea() => Quadrature().Sum(q => q.dA.Length);
        public Curve[] DuplicateEdgeCurves(bool nakedOnly) =>
            Topology().Edges.Where(e => !nakedOnly || e.TrimList.Count == 1).Select(e => e.Inner.DuplicateCurve()).ToArray();
        /// <summary>
        /// The inner argument is ignored here. With outer set, every naked edge is returned,
        /// because all loops are outer; without it, none are. Rhino picks naked edges by the type
        /// of their loop.
        /// </summary>
        public Curve[] DuplicateNakedEdgeCurves(bool outer, bool inner) =>
            outer ? Topology().Edges.Where(e => e.TrimList.Count == 1).Select(e => e.Inner.DuplicateCurve()).ToArray() : Array.Empty<Curve>();

        public Point3d ClosestPoint(Point3d testPoint) { ClosestPoint(testPoint, out var p, out _, out _, out _, double.MaxValue, out _); return p; }
        public bool ClosestPoint(Point3d testPoint, out Point3d closestPoint, out ComponentIndex ci, out double s, out double t, double maximumDistance, out Vector3d normal)
        {
            closestPoint = Point3d.Unset; ci = ComponentIndex.Unset; s = t = 0; normal = Vector3d.Zero;
            double best = double.MaxValue;
            for (int i = 0; i < FaceList.Count; i++)
            {
                var f = FaceList[i];
                f.ClosestPoint(testPoint, out var u, out var v);
                var p = f.TrimCurve == null ? f.PointAt(u, v) : f.FaceMesh().ClosestPoint(testPoint);
                double d = p.DistanceTo(testPoint);
                if (d >= best) continue;
                best = d; closestPoint = p; s = u; t = v; normal = f.NormalAt(u, v);
                ci = new ComponentIndex(ComponentIndexType.BrepFace, i);
            }
            return best <= maximumDistance && closestPoint.IsValid;
        }
        /// <summary>Parity of ray crossings with the brep's mesh; points within tolerance of the surface count as inside unless strict.</summary>
        public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn)
        {
            if (!IsSolid) return false;
            var m = RenderMesh();
            if (m.ClosestPoint(point).DistanceTo(point) <= tolerance) return !strictlyIn;
            return m.IsPointInside(point, tolerance, strictlyIn);
        }

        /// <summary>Fills each closed planar loop of naked edges with a trimmed planar face; null when no hole could be capped.</summary>
        public Brep? CapPlanarHoles(double tolerance)
        {
            var naked = DuplicateNakedEdgeCurves(true, false);
            if (naked.Length == 0) return DuplicateBrep();
            var result = DuplicateBrep();
            int capped = 0;
            foreach (var loop in Curve.JoinCurves(naked, Math.Max(tolerance, 1e-7)))
                if (result.AddPlanarFace(loop, tolerance)) capped++;
            if (capped == 0) return null;
            result.OrientOutward();
            return result;
        }
        /// <summary>Adds a planar face trimmed by a closed planar curve, on a plane surface spanning it.</summary>
        internal bool AddPlanarFace(Curve loop, double tolerance)
        {
            if (!loop.IsClosed || !loop.TryGetPlane(out var plane, Math.Max(tolerance, 1e-7))) return false;
            // The surface's normal follows the loop's winding, as the face mesh's triangles do.
            if (Poly2D.Area(Poly2D.Flatten(loop, out _)) < 0) plane = new Plane(plane.Origin, plane.YAxis, plane.XAxis);
            var bb = loop.GetBoundingBox(plane);
            AddFace(new PlaneSurface(plane, new Interval(bb.Min.X, bb.Max.X), new Interval(bb.Min.Y, bb.Max.Y)), loop.DuplicateCurve(), false);
            return true;
        }

        public static Brep? CreateFromBox(Box box)
        {
            if (!box.IsValid) return null;
            var c = box.GetCorners();
            PlaneSurface Quad(Point3d o, Point3d x, Point3d y) =>
                new(new Plane(o, x - o, y - o), new Interval(0, o.DistanceTo(x)), new Interval(0, o.DistanceTo(y)));
            var b = new Brep();
            b.AddFace(Quad(c[0], c[3], c[1]), null, false); // bottom
            b.AddFace(Quad(c[4], c[5], c[7]), null, false); // top
            b.AddFace(Quad(c[0], c[1], c[4]), null, false);
            b.AddFace(Quad(c[1], c[2], c[5]), null, false);
            b.AddFace(Quad(c[2], c[3], c[6]), null, false);
            b.AddFace(Quad(c[3], c[0], c[7]), null, false);
            return b;
        }
        /// <summary>One trimmed planar face per closed planar curve (nested curves are not made into holes).</summary>
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            var result = new List<Brep>();
            foreach (var c in inputLoops) { var b = new Brep(); if (b.AddPlanarFace(c, tolerance)) result.Add(b); }
            return result.ToArray();
        }
        /// <summary>Groups breps that share an edge into one brep each.</summary>
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
        {
            var groups = new List<Brep>();
            foreach (var b in brepsToJoin.Where(b => b != null))
            {
                var joined = b.DuplicateBrep();
                for (int i = groups.Count - 1; i >= 0; i--)
                    if (SharesEdge(groups[i], joined, Math.Max(tolerance, 1e-7))) { groups[i].Append(joined); joined = groups[i]; groups.RemoveAt(i); }
                groups.Add(joined);
            }
            return groups.ToArray();
        }
        private static bool SharesEdge(Brep a, Brep b, double tol) =>
            a.Topology().Edges.Any(x => b.Topology().Edges.Any(y =>
                x.PointAt(x.Domain.Mid).DistanceTo(y.PointAt(y.Domain.Mid)) <= tol &&
                (x.PointAtStart.DistanceTo(y.PointAtStart) <= tol || x.PointAtStart.DistanceTo(y.PointAtEnd) <= tol)));

        /// <summary>Stand-in union: the inputs joined into one brep (no trimming).</summary>
        public static Brep[] CreateBooleanUnion(IEnumerable<Brep> breps, double tolerance)
        {
            var list = breps.Where(b => b != null).ToList();
            if (list.Count == 0) return Array.Empty<Brep>();
            var r = list[0].DuplicateBrep();
            foreach (var b in list.Skip(1)) r.Append(b);
            return new[] { r };
        }
        /// <summary>Stand-in difference: the first operands are kept as they are.</summary>
        public static Brep[] CreateBooleanDifference(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance) =>
            firstSet.Where(b => b != null).Select(b => b.DuplicateBrep()).ToArray();
        public static Brep[] CreateBooleanDifference(Brep firstBrep, Brep secondBrep, double tolerance) =>
            CreateBooleanDifference(new[] { firstBrep }, new[] { secondBrep }, tolerance);
        /// <summary>Stand-in intersection: for each pair whose meshes clash or nest, the overlap of their bounding boxes as a box brep.</summary>
        public static Brep[] CreateBooleanIntersection(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance)
        {
            var result = new List<Brep>();
            foreach (var a in firstSet)
                foreach (var b in secondSet)
                {
                    var box = BoundingBox.Intersection(a.GetBoundingBox(true), b.GetBoundingBox(true));
                    if (!box.IsValid || box.IsDegenerate(tolerance) != 0) continue;
                    Mesh ma = a.RenderMesh(), mb = b.RenderMesh();
                    bool touch = Intersect.MeshClash.Search(ma, mb, tolerance, 1).Length > 0
                        || mb.Vertices.Count > 0 && a.IsPointInside(mb.Vertices.Point3dAt(0), tolerance, false)
                        || ma.Vertices.Count > 0 && b.IsPointInside(ma.Vertices.Point3dAt(0), tolerance, false);
                    if (touch && CreateFromBox(new Box(box)) is { } r) result.Add(r);
                }
            return result.ToArray();
        }
        public static Brep[] CreateBooleanIntersection(Brep firstBrep, Brep secondBrep, double tolerance) =>
            CreateBooleanIntersection(new[] { firstBrep }, new[] { secondBrep }, tolerance);

        /// <summary>Stand-in fillet/chamfer: the brep comes back with its edges untreated.</summary>
        public static Brep[] CreateFilletEdges(Brep brep, IEnumerable<int> edgeIndices, IEnumerable<double> startRadii, IEnumerable<double> endRadii,
            BlendType blendType, RailType railType, double tolerance) => new[] { brep.DuplicateBrep() };
        /// <summary>Stand-in shell: the kept faces, their copies offset inward by the distance (CreateOffsetBrep's
        /// rule) and reversed, and a wall from each edge of the opening to its inward copy, so the result is closed.</summary>
        public static Brep[] CreateShell(Brep brep, IEnumerable<int> facesToRemove, double distance, double tolerance)
        {
            var remove = facesToRemove.ToHashSet();
            var r = new Brep();
            for (int i = 0; i < brep.FaceList.Count; i++)
                if (!remove.Contains(i)) { var f = brep.FaceList[i]; r.AddFace((Surface)f.Srf.Copy(), f.TrimCurve?.DuplicateCurve(), f.OrientationIsReversed); }
            if (r.FaceList.Count == 0 || OffsetScale(brep.GetBoundingBox(true), -distance) is not { } inward) return Array.Empty<Brep>();
            var opening = r.Topology().Edges.Where(e => e.TrimList.Count == 1).Select(e => e.Inner.DuplicateCurve()).ToList();
            var inner = r.DuplicateBrep();
            inner.Transform(inward);
            inner.Flip();
            r.Append(inner);
            foreach (var c in opening)
            {
                var copy = c.DuplicateCurve();
                copy.Transform(inward);
                r.AddFace(new LoftSurface(new List<Curve> { c, copy }), null, false);
            }
            r.OrientOutward();
            return new[] { r };
        }
        /// <summary>Stand-in offset: the brep scaled about its box centre so the box grows by the distance on every side (exact for boxes and spheres).</summary>
        public static Brep[] CreateOffsetBrep(Brep brep, double distance, bool solid, bool extend, double tolerance, out Brep[] outBlends, out Brep[] outWalls)
        {
            // The solid, extend and tolerance arguments are ignored, and both out arrays always
            // come back empty. Rhino uses solid to close the gap between the input and the offset
            // surfaces.
            outBlends = Array.Empty<Brep>(); outWalls = Array.Empty<Brep>();
            if (OffsetScale(brep.GetBoundingBox(true), distance) is not { } xform) return Array.Empty<Brep>();
            var r = brep.DuplicateBrep();
            r.Transform(xform);
            return new[] { r };
        }
        /// <summary>The scale about the box centre that grows the box by the distance on every side; null when it would vanish.</summary>
        private static Geometry.Transform? OffsetScale(BoundingBox bb, double distance)
        {
            var d = bb.Diagonal;
            double Factor(double size) => size <= 0 ? 1 : (size + 2 * distance) / size;
            if (d.X + 2 * distance <= 0 || d.Y + 2 * distance <= 0 || d.Z + 2 * distance <= 0) return null;
            return Geometry.Transform.Scale(new Plane(bb.Center, Vector3d.XAxis, Vector3d.YAxis), Factor(d.X), Factor(d.Y), Factor(d.Z));
        }
        /// <summary>The face swept along its normal by the distance; with createSolid the two ends are kept as caps.</summary>
        public static Brep? CreateFromOffsetFace(BrepFace face, double offsetDistance, double offsetTolerance, bool bothSides, bool createSolid)
        {
            // Only planar faces are offset in this stub, and bothSides and offsetTolerance are
            // ignored. Rhino offsets curved faces as well.
            if (!face.TryGetPlane(out var plane, 1e-6) || offsetDistance == 0) return null;
            var dir = face.NormalAt(face.Domain(0).Mid, face.Domain(1).Mid) * offsetDistance;
            var r = new Brep();
            var start = (BrepFace)face.Copy();
            var end = (BrepFace)face.Copy();
            end.Translate(dir);
            if (createSolid) r.AddFace(start.Srf, start.TrimCurve, !face.OrientationIsReversed);
            r.AddFace(end.Srf, end.TrimCurve, face.OrientationIsReversed);
            foreach (var c in face.LoopCurves())
                r.AddFace(new Extrusion(c, new LineCurve(Point3d.Origin, (Point3d)dir)), null, false);
            r.OrientOutward();
            return r;
        }
        /// <summary>Stand-in patch: a plane fitted through the inputs, spanning their extent in it.</summary>
        public static Brep? CreatePatch(IEnumerable<GeometryBase> geometry, int uSpans, int vSpans, double tolerance)
        {
            // The uSpans, vSpans and tolerance arguments are ignored, so curved input still gives
            // a single flat face.
            var pts = geometry.SelectMany(g => g.Samples()).ToList();
            if (Plane.FitPlaneToPoints(pts, out var plane) != PlaneFitResult.Success) return null;
            var bb = new BoundingBox(pts.Select(plane.ToLocal));
            if (bb.Diagonal.X <= 0 || bb.Diagonal.Y <= 0) return null;
            return new PlaneSurface(plane, new Interval(bb.Min.X, bb.Max.X), new Interval(bb.Min.Y, bb.Max.Y)).ToBrep();
        }
        /// <summary>Stand-in loft: straight sections between consecutive curves (start/end points and loft type are ignored).</summary>
        public static Brep[] CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed)
        {
            var list = curves.Select(c => c.DuplicateCurve()).ToList();
            if (list.Count < 2) return Array.Empty<Brep>();
            if (closed) list.Add(list[0].DuplicateCurve());
            return new[] { FromFaces(new Surface[] { new LoftSurface(list) }) };
        }
        /// <summary>Stand-in sweep: the first profile translated along the rail (no rotation to follow it).</summary>
        public static Brep[] CreateFromSweep(Curve rail, IEnumerable<Curve> crossSections, bool closed, double tolerance)
        {
            // The closed and tolerance arguments are ignored in this stub.
            var profile = crossSections.FirstOrDefault();
            return profile == null ? Array.Empty<Brep>() : new[] { FromFaces(new Surface[] { new Extrusion(profile.DuplicateCurve(), rail.DuplicateCurve()) }) };
        }
        /// <summary>
        /// The second rail is ignored, and the sweep follows rail1 alone; Rhino's two-rail sweep
        /// uses both rails.
        /// </summary>
        public static Brep[] CreateFromSweep(Curve rail1, Curve rail2, IEnumerable<Curve> crossSections, bool closed, double tolerance) =>
            CreateFromSweep(rail1, crossSections, closed, tolerance);
    }

    /// <summary>Planar polygon helpers: flattening a closed planar curve, point-in-polygon, ear-clipping.</summary>
    internal static class Poly2D
    {
        public static Point2d ToPlane(Curve loop, Point3d p)
        {
            loop.TryGetPlane(out var plane);
            var l = plane.ToLocal(p);
            return new Point2d(l.X, l.Y);
        }
        public static List<Point2d> Flatten(Curve loop, out List<Point3d> points)
        {
            loop.TryGetPlane(out var plane);
            points = loop.PolylinePoints().ToList();
            if (points.Count > 1 && points[0].DistanceTo(points[^1]) < 1e-9) points.RemoveAt(points.Count - 1);
            return points.Select(p => { var l = plane.ToLocal(p); return new Point2d(l.X, l.Y); }).ToList();
        }
        public static double Area(List<Point2d> p)
        {
            double a = 0;
            for (int i = 0; i < p.Count; i++) { var q = p[(i + 1) % p.Count]; a += p[i].X * q.Y - q.X * p[i].Y; }
            return a / 2;
        }
        public static bool Inside(List<Point2d> poly, Point2d p)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                    inside = !inside;
            return inside;
        }
        /// <summary>Ear clipping; triangles keep the polygon's winding.</summary>
        public static List<(int, int, int)> Triangulate(List<Point2d> poly)
        {
            var idx = Enumerable.Range(0, poly.Count).ToList();
            double sign = Math.Sign(Area(poly));
            var tris = new List<(int, int, int)>();
            double Cross(Point2d a, Point2d b, Point2d c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
            while (idx.Count > 3)
            {
                bool clipped = false;
                for (int i = 0; i < idx.Count && !clipped; i++)
                {
                    int a = idx[(i - 1 + idx.Count) % idx.Count], b = idx[i], c = idx[(i + 1) % idx.Count];
                    if (Cross(poly[a], poly[b], poly[c]) * sign <= 0) continue;
                    var tri = new List<Point2d> { poly[a], poly[b], poly[c] };
                    if (idx.Any(k => k != a && k != b && k != c && Inside(tri, poly[k]))) continue;
                    tris.Add((a, b, c)); idx.RemoveAt(i); clipped = true;
                }
                if (!clipped) { tris.Add((idx[0], idx[1], idx[2])); idx.RemoveAt(1); }
            }
            if (idx.Count == 3) tris.Add((idx[0], idx[1], idx[2]));
            return tris;
        }
    }
}
