// Stand-in for RhinoCommon's intersection, clash, R-tree and mass-property tools (Rhino CAD host).
// Intersections work on the geometry's polyline and mesh forms (curves sampled at 32 points a
// curved span, breps through their face meshes), so results are exact for straight and planar
// geometry and sampled otherwise. Areas, volumes and centroids integrate the exact surfaces.
using Rhino.Geometry.Intersect;

namespace Rhino.FileIO
{
    /// <summary>Text sink some Rhino calls write diagnostics to.</summary>
    public class TextLog
    {
        private readonly System.Text.StringBuilder _text = new();
        public override string ToString() => _text.ToString();
    }
}

namespace Rhino.Geometry.Intersect
{
    public class IntersectionEvent
    {
        public bool IsOverlap { get; internal set; }
        public Point3d PointA { get; internal set; }
        public Point3d PointA2 { get; internal set; }
        public Point3d PointB { get; internal set; }
        public Point3d PointB2 { get; internal set; }
        public double ParameterA { get; internal set; }
        public double ParameterB { get; internal set; }
        public Interval OverlapA { get; internal set; }
        public Interval OverlapB { get; internal set; }
    }

    public class CurveIntersections : System.Collections.ObjectModel.ReadOnlyCollection<IntersectionEvent>, IDisposable
    {
        internal CurveIntersections(IList<IntersectionEvent> events) : base(events) { }
        public void Dispose() { }
    }

    public class MeshClash
    {
        public Mesh MeshA { get; internal set; }
        public Mesh MeshB { get; internal set; }
        public Point3d ClashPoint { get; internal set; }
        public double ClashRadius { get; internal set; }
        /// <summary>Face pairs that cross, or where a vertex of one lies within the distance of the other's face.</summary>
        public static MeshClash[] Search(Mesh meshA, Mesh meshB, double distance, int maxEventCount)
        {
            var result = new List<MeshClash>();
            var ta = meshA.Triangles().ToList();
            var tb = meshB.Triangles().ToList();
            var boxB = tb.Select(t => Intersection.Box(t.A, t.B, t.C, distance)).ToList();
            foreach (var a in ta)
            {
                var boxA = Intersection.Box(a.A, a.B, a.C, 0);
                for (int j = 0; j < tb.Count; j++)
                {
                    if (!BoundingBox.Intersection(boxA, boxB[j]).IsValid) continue;
                    var b = tb[j];
                    Point3d? hit = Intersection.TriTri(a.A, a.B, a.C, b.A, b.B, b.C, out var p, out _) ? p : null;
                    foreach (var v in new[] { a.A, a.B, a.C })
                        if (hit == null && Intersection.ClosestOnTriangle(v, b.A, b.B, b.C).DistanceTo(v) <= distance) hit = v;
                    foreach (var v in new[] { b.A, b.B, b.C })
                        if (hit == null && Intersection.ClosestOnTriangle(v, a.A, a.B, a.C).DistanceTo(v) <= distance) hit = v;
                    if (hit == null) continue;
                    result.Add(new MeshClash { MeshA = meshA, MeshB = meshB, ClashPoint = hit.Value, ClashRadius = distance });
                    if (maxEventCount > 0 && result.Count >= maxEventCount) return result.ToArray();
                }
            }
            return result.ToArray();
        }
    }

    public static class Intersection
    {
        internal static BoundingBox Box(Point3d a, Point3d b, Point3d c, double inflate)
        {
            var bb = new BoundingBox(new[] { a, b, c });
            bb.Inflate(inflate);
            return bb;
        }
        /// <summary>Closest point on triangle abc (Voronoi regions of its vertices, edges and face).</summary>
        internal static Point3d ClosestOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c)
        {
            Vector3d ab = b - a, ac = c - a, ap = p - a;
            double d1 = ab * ap, d2 = ac * ap;
            if (d1 <= 0 && d2 <= 0) return a;
            var bp = p - b; double d3 = ab * bp, d4 = ac * bp;
            if (d3 >= 0 && d4 <= d3) return b;
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            var cp = p - c; double d5 = ab * cp, d6 = ac * cp;
            if (d6 >= 0 && d5 <= d6) return c;
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6));
            double den = va + vb + vc;
            if (Math.Abs(den) < 1e-300) return a;
            return a + ab * (vb / den) + ac * (vc / den);
        }
        /// <summary>Ray/segment against triangle (Moller-Trumbore): t along origin + t * dir.</summary>
        internal static bool RayTri(Point3d o, Vector3d d, Point3d a, Point3d b, Point3d c, out double t)
        {
            t = 0;
            Vector3d e1 = b - a, e2 = c - a, p = Vector3d.CrossProduct(d, e2);
            double det = e1 * p;
            if (Math.Abs(det) < 1e-14 * e1.Length * e2.Length * d.Length) return false;
            var s = o - a;
            double u = s * p / det;
            if (u < -1e-12 || u > 1 + 1e-12) return false;
            var q = Vector3d.CrossProduct(s, e1);
            double v = d * q / det;
            if (v < -1e-12 || u + v > 1 + 1e-12) return false;
            t = e2 * q / det;
            return true;
        }
        internal static List<Point3d> RayHits(Mesh mesh, Point3d origin, Vector3d direction)
        {
            var hits = new List<Point3d>();
            foreach (var (_, a, b, c) in mesh.Triangles())
                if (RayTri(origin, direction, a, b, c, out var t) && t > 1e-12) hits.Add(origin + direction * t);
            return hits;
        }
        /// <summary>Crossing of two triangles: where the edges of each pierce the other. Coplanar overlaps are not reported.</summary>
        internal static bool TriTri(Point3d a0, Point3d a1, Point3d a2, Point3d b0, Point3d b1, Point3d b2, out Point3d p, out Point3d q)
        {
            var pts = new List<Point3d>();
            void Edges(Point3d[] e, Point3d x, Point3d y, Point3d z)
            {
                for (int i = 0; i < 3; i++)
                {
                    Point3d s = e[i], f = e[(i + 1) % 3];
                    if (RayTri(s, f - s, x, y, z, out var t) && t >= -1e-12 && t <= 1 + 1e-12) pts.Add(s + (f - s) * t);
                }
            }
            Edges(new[] { a0, a1, a2 }, b0, b1, b2);
            Edges(new[] { b0, b1, b2 }, a0, a1, a2);
            p = q = Point3d.Unset;
            if (pts.Count == 0) return false;
            p = pts[0]; q = pts[0];
            foreach (var x in pts) if (x.DistanceTo(p) > q.DistanceTo(p)) q = x;
            return true;
        }
        /// <summary>Joins segments end to end into polylines.</summary>
        internal static List<Polyline> Chain(List<(Point3d A, Point3d B)> segments, double tol)
        {
            var pool = segments.Where(s => s.A.DistanceTo(s.B) > tol).ToList();
            var result = new List<Polyline>();
            while (pool.Count > 0)
            {
                var pl = new Polyline { pool[0].A, pool[0].B };
                pool.RemoveAt(0);
                for (bool grew = true; grew;)
                {
                    grew = false;
                    for (int i = 0; i < pool.Count && !grew; i++)
                    {
                        var (a, b) = pool[i];
                        if (a.DistanceTo(pl[^1]) <= tol) pl.Add(b);
                        else if (b.DistanceTo(pl[^1]) <= tol) pl.Add(a);
                        else if (b.DistanceTo(pl[0]) <= tol) pl.Insert(0, a);
                        else if (a.DistanceTo(pl[0]) <= tol) pl.Insert(0, b);
                        else continue;
                        pool.RemoveAt(i); grew = true;
                    }
                }
                result.Add(pl);
            }
            return result;
        }
        private static List<(Point3d, Point3d)> MeshSegments(Mesh a, Mesh b)
        {
            var segs = new List<(Point3d, Point3d)>();
            var tb = b.Triangles().Select(t => (t, Box(t.A, t.B, t.C, 1e-9))).ToList();
            foreach (var x in a.Triangles())
            {
                var box = Box(x.A, x.B, x.C, 1e-9);
                foreach (var (y, yb) in tb)
                    if (BoundingBox.Intersection(box, yb).IsValid && TriTri(x.A, x.B, x.C, y.A, y.B, y.C, out var p, out var q)) segs.Add((p, q));
            }
            return segs;
        }

        /// <summary>
        /// Overlaps are never computed in this stub. Whatever overlapsPolylines and overlapsMesh
        /// ask for, the overlap outputs come back as an empty array and an empty mesh, and textLog
        /// and progress are not used. Rhino returns overlap polylines and an overlap mesh when they
        /// are requested.
        /// </summary>
        public static bool MeshMesh(IList<Mesh> meshes, double tolerance, out Polyline[] intersections, bool overlapsPolylines, out Polyline[] overlapsPolylinesResult,
            bool overlapsMesh, out Mesh overlapsMeshResult, FileIO.TextLog textLog, CancellationToken cancel, IProgress<double> progress)
        {
            var segs = new List<(Point3d, Point3d)>();
            for (int i = 0; i < meshes.Count && !cancel.IsCancellationRequested; i++)
                for (int j = i + 1; j < meshes.Count; j++) segs.AddRange(MeshSegments(meshes[i], meshes[j]));
            intersections = Chain(segs, Math.Max(tolerance, 1e-9)).ToArray();
            overlapsPolylinesResult = Array.Empty<Polyline>();
            overlapsMeshResult = new Mesh();
            return !cancel.IsCancellationRequested;
        }
        /// <summary>
        /// This stub always returns true and always gives an empty intersectionPoints array. Rhino
        /// also reports isolated intersection points and returns false when the intersection fails.
        /// </summary>
        public static bool BrepBrep(Brep brepA, Brep brepB, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            intersectionCurves = Chain(MeshSegments(brepA.RenderMesh(), brepB.RenderMesh()), Math.Max(tolerance, 1e-9)).Select(p => (Curve)p.ToPolylineCurve()).ToArray();
            intersectionPoints = Array.Empty<Point3d>();
            return true;
        }
        public static Point3d[] MeshLine(Mesh mesh, Line line, out int[] faceIds)
        {
            var hits = new List<(double T, Point3d P, int Face)>();
            foreach (var (f, a, b, c) in mesh.Triangles())
                if (RayTri(line.From, line.Direction, a, b, c, out var t) && t >= -1e-12 && t <= 1 + 1e-12) hits.Add((t, line.PointAt(t), f));
            hits.Sort((x, y) => x.T.CompareTo(y.T));
            faceIds = hits.Select(h => h.Face).ToArray();
            return hits.Select(h => h.P).ToArray();
        }
        /// <summary>
        /// overlapCurves is always empty here, and the stub always returns true. Rhino returns the
        /// parts of the curve that lie on the brep as overlap curves.
        /// </summary>
        public static bool CurveBrep(Curve curve, Brep brep, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints)
        {
            overlapCurves = Array.Empty<Curve>();
            var mesh = brep.RenderMesh();
            var pts = curve.PolylinePoints();
            var hits = new List<Point3d>();
            for (int i = 0; i + 1 < pts.Length; i++)
                foreach (var p in MeshLine(mesh, new Line(pts[i], pts[i + 1]), out _))
                    if (!hits.Any(h => h.DistanceTo(p) <= tolerance)) hits.Add(p);
            intersectionPoints = hits.ToArray();
            return true;
        }
        public static Point3d[] ProjectPointsToMeshes(IEnumerable<Mesh> meshes, IEnumerable<Point3d> points, Vector3d direction, double tolerance)
        {
            var ms = meshes.ToList();
            var result = new List<Point3d>();
            foreach (var p in points)
                foreach (var m in ms)
                    foreach (var h in RayHits(m, p - direction * 1e9, direction))
                        if (!result.Any(r => r.DistanceTo(h) <= tolerance)) result.Add(h);
            return result.ToArray();
        }
        public static Point3d[] ProjectPointsToBreps(IEnumerable<Brep> breps, IEnumerable<Point3d> points, Vector3d direction, double tolerance) =>
            ProjectPointsToMeshes(breps.Select(b => b.RenderMesh()), points, direction, tolerance);

        /// <summary>Closest points of segments p0-p1 and q0-q1 as fractions s and t.</summary>
        private static void SegSeg(Point3d p0, Point3d p1, Point3d q0, Point3d q1, out double s, out double t)
        {
            Vector3d d1 = p1 - p0, d2 = q1 - q0, r = p0 - q0;
            double a = d1 * d1, e = d2 * d2, f = d2 * r, c = d1 * r, b = d1 * d2, den = a * e - b * b;
            s = den > 1e-20 * a * e ? Math.Clamp((b * f - c * e) / den, 0, 1) : 0;
            t = e > 0 ? (b * s + f) / e : 0;
            if (t < 0) { t = 0; s = a > 0 ? Math.Clamp(-c / a, 0, 1) : 0; }
            else if (t > 1) { t = 1; s = a > 0 ? Math.Clamp((b - c) / a, 0, 1) : 0; }
        }
        private static List<IntersectionEvent> Crossings(Curve a, Curve b, double tolerance, bool self)
        {
            var ta = a.SampleParameters(a.PerSpan); var tb = b.SampleParameters(b.PerSpan);
            var events = new List<IntersectionEvent>();
            double tol = Math.Max(tolerance, 1e-9);
            for (int i = 0; i + 1 < ta.Count; i++)
                for (int j = self ? i + 2 : 0; j + 1 < tb.Count; j++)
                {
                    if (self && a.IsClosed && i == 0 && j == tb.Count - 2) continue;
                    Point3d p0 = a.PointAt(ta[i]), p1 = a.PointAt(ta[i + 1]), q0 = b.PointAt(tb[j]), q1 = b.PointAt(tb[j + 1]);
                    SegSeg(p0, p1, q0, q1, out var s, out var t);
                    double pa = ta[i] + s * (ta[i + 1] - ta[i]), pb = tb[j] + t * (tb[j + 1] - tb[j]);
                    for (int k = 0; k < 5; k++) { a.ClosestPoint(b.PointAt(pb), out pa); b.ClosestPoint(a.PointAt(pa), out pb); }
                    Point3d ea = a.PointAt(pa), eb = b.PointAt(pb);
                    if (ea.DistanceTo(eb) > tol || events.Any(x => x.PointA.DistanceTo(ea) <= tol)) continue;
                    if (self && Math.Abs(pa - pb) < 1e-9) continue;
                    events.Add(new IntersectionEvent { PointA = ea, PointA2 = ea, PointB = eb, PointB2 = eb, ParameterA = pa, ParameterB = pb,
                        OverlapA = new Interval(pa, pa), OverlapB = new Interval(pb, pb) });
                }
            return events;
        }
        /// <summary>
        /// overlapTolerance is ignored and no overlap events are produced, so IsOverlap stays false
        /// on every event. Rhino reports overlapping stretches of the two curves as overlap events.
        /// </summary>
        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance) =>
            new(Crossings(curveA, curveB, tolerance, false));
        /// <summary>Null when the curve does not cross itself, as Rhino answers.</summary>
        public static CurveIntersections? CurveSelf(Curve curve, double tolerance) =>
            Crossings(curve, curve, tolerance, true) is { Count: > 0 } events ? new(events) : null;
    }

    public class RTreeEventArgs : EventArgs
    {
        internal RTreeEventArgs(int id, BoundingBox box) { Id = id; SearchBoundingBox = box; }
        public int Id { get; }
        public bool Cancel { get; set; }
        public BoundingBox SearchBoundingBox { get; }
    }
}

namespace Rhino.Geometry
{
    /// <summary>Spatial index of boxes by id (searched linearly).</summary>
    public class RTree : IDisposable
    {
        private readonly List<(BoundingBox Box, int Id)> _items = new();
        public bool Insert(BoundingBox box, int elementId) { _items.Add((box, elementId)); return true; }
        public bool Search(BoundingBox box, EventHandler<RTreeEventArgs> callback)
        {
            foreach (var (b, id) in _items.ToList())
            {
                if (!BoundingBox.Intersection(b, box).IsValid) continue;
                var e = new RTreeEventArgs(id, box);
                callback(this, e);
                if (e.Cancel) break;
            }
            return true;
        }
        public static RTree? CreateMeshFaceTree(Mesh mesh)
        {
            if (mesh == null) return null;
            var t = new RTree();
            for (int i = 0; i < mesh.F.Count; i++) t.Insert(new BoundingBox(Mesh.Corners(mesh.F[i]).Select(k => mesh.V[k])), i);
            return t;
        }
        public void Dispose() { }
    }

    public class AreaMassProperties : IDisposable
    {
        private AreaMassProperties(double area, Point3d centroid) { Area = area; Centroid = centroid; }
        public double Area { get; }
        public Point3d Centroid { get; }
        public void Dispose() { }
        private static AreaMassProperties? From(IEnumerable<(Point3d P, Vector3d dA)> q)
        {
            double a = 0; var c = Vector3d.Zero;
            foreach (var (p, da) in q) { double l = da.Length; a += l; c += (Vector3d)p * l; }
            return a > 0 ? new AreaMassProperties(a, (Point3d)(c / a)) : null;
        }
        public static AreaMassProperties? Compute(Brep brep) => From(brep.Quadrature());
        public static AreaMassProperties? Compute(Surface surface) => From(surface is BrepFace f ? f.FaceQuadrature() : surface.Quadrature());
        public static AreaMassProperties? Compute(Mesh mesh) => From(mesh.Quadrature());
        /// <summary>
        /// Each curve from Get3dCurves(true) is measured on its own, and the areas are added
        /// together. Nothing is subtracted for holes, whereas Rhino's hatch area leaves the holes
        /// out.
        /// </summary>
        public static AreaMassProperties? Compute(Hatch hatch)
        {
            var parts = hatch.Get3dCurves(true).Select(Compute).Where(p => p != null).ToList();
            double a = parts.Sum(p => p!.Area);
            return a > 0 ? new AreaMassProperties(a, (Point3d)(parts.Aggregate(Vector3d.Zero, (s, p) => s + (Vector3d)p!.Centroid * p.Area) / a)) : null;
        }
        /// <summary>Region enclosed by a closed planar curve, by Green's theorem along the curve.</summary>
        public static AreaMassProperties? Compute(Curve closedPlanarCurve)
        {
            if (!closedPlanarCurve.IsClosed || !closedPlanarCurve.TryGetPlane(out var plane, 1e-6)) return null;
            double a = 0, mx = 0, my = 0;
            foreach (var (p, d, w) in closedPlanarCurve.Gauss(double.MinValue, double.MaxValue))
            {
                var l = plane.ToLocal(p);
                double dx = d * plane.XAxis * w, dy = d * plane.YAxis * w;
                a += (l.X * dy - l.Y * dx) / 2; mx += l.X * l.X * dy / 2; my -= l.Y * l.Y * dx / 2;
            }
            if (Math.Abs(a) < 1e-300) return null;
            return new AreaMassProperties(Math.Abs(a), plane.PointAt(mx / a, my / a));
        }
    }

    public class VolumeMassProperties : IDisposable
    {
        private VolumeMassProperties(double volume, Point3d centroid) { Volume = volume; Centroid = centroid; }
        public double Volume { get; }
        public Point3d Centroid { get; }
        public void Dispose() { }
        /// <summary>Divergence theorem over the closed boundary: V = 1/3 sum P.dA, centroid_i = sum P_i^2 dA_i / 2V.</summary>
        private static VolumeMassProperties? From(IEnumerable<(Point3d P, Vector3d dA)> q)
        {
            double v = 0, cx = 0, cy = 0, cz = 0;
            foreach (var (p, da) in q)
            {
                v += (Vector3d)p * da / 3;
                cx += p.X * p.X * da.X / 2; cy += p.Y * p.Y * da.Y / 2; cz += p.Z * p.Z * da.Z / 2;
            }
            return Math.Abs(v) < 1e-300 ? null : new VolumeMassProperties(Math.Abs(v), new Point3d(cx / v, cy / v, cz / v));
        }
        public static VolumeMassProperties? Compute(Brep brep) => brep.IsSolid ? From(brep.Quadrature()) : null;
        public static VolumeMassProperties? Compute(Mesh mesh) => mesh.IsClosed ? From(mesh.Quadrature()) : null;
    }
}
