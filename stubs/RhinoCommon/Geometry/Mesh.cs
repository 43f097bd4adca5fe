// Stand-in for RhinoCommon's Mesh and SubD (Rhino CAD host). A mesh keeps its vertices (double
// precision), faces, normals and texture coordinates; topology, closedness, areas, volumes,
// closest points and inside tests are computed from them for real. A SubD is represented by its
// control net (a mesh), which stands in for its limit surface.
using System.Collections.ObjectModel;
using Rhino.DocObjects;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry.Collections
{
    public class MeshVertexList
    {
        private readonly Mesh _m;
        internal MeshVertexList(Mesh m) { _m = m; }
        public int Count => _m.V.Count;
        public Point3f this[int index] { get => (Point3f)_m.V[index]; set => _m.V[index] = value; }
        public Point3d Point3dAt(int index) => _m.V[index];
        public int Add(Point3d vertex) { _m.V.Add(vertex); return _m.V.Count - 1; }
    }

    public class MeshFaceList
    {
        private readonly Mesh _m;
        internal MeshFaceList(Mesh m) { _m = m; }
        public int Count => _m.F.Count;
        public MeshFace this[int index] { get => _m.F[index]; set => _m.F[index] = value; }
        public int AddFace(MeshFace face) { _m.F.Add(face); return _m.F.Count - 1; }
        public int AddFace(int a, int b, int c) => AddFace(new MeshFace(a, b, c));
        public int AddFace(int a, int b, int c, int d) => AddFace(new MeshFace(a, b, c, d));
        public Point3d GetFaceCenter(int index)
        {
            var f = _m.F[index];
            var idx = f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C };
            var c = Point3d.Origin;
            foreach (var i in idx) c += (Vector3d)_m.V[i];
            return c / idx.Length;
        }
    }

    public class MeshVertexNormalList : Collection<Vector3f>
    {
        private readonly Mesh _m;
        internal MeshVertexNormalList(Mesh m) { _m = m; }
        /// <summary>Area-weighted average of the normals of the faces around each vertex.</summary>
        public bool ComputeNormals()
        {
            var sums = new Vector3d[_m.V.Count];
            for (int i = 0; i < _m.F.Count; i++)
            {
                var n = _m.FaceNormalAt(i) * _m.FaceArea(i);
                foreach (var v in Mesh.Corners(_m.F[i])) sums[v] += n;
            }
            Clear();
            foreach (var s in sums) Add((Vector3f)s.Unit());
            return true;
        }
    }

    public class MeshFaceNormalList : Collection<Vector3f>
    {
        private readonly Mesh _m;
        internal MeshFaceNormalList(Mesh m) { _m = m; }
        public bool ComputeFaceNormals() { Clear(); for (int i = 0; i < _m.F.Count; i++) Add((Vector3f)_m.FaceNormalAt(i)); return true; }
    }

    public class MeshTextureCoordinateList : Collection<Point2d> { }

    public class MeshTopologyEdgeList
    {
        private readonly List<(Point3d A, Point3d B, List<int> Faces)> _edges;
        internal MeshTopologyEdgeList(List<(Point3d, Point3d, List<int>)> edges) { _edges = edges; }
        public int Count => _edges.Count;
        public Line EdgeLine(int topologyEdgeIndex) => new(_edges[topologyEdgeIndex].A, _edges[topologyEdgeIndex].B);
    }

    public class SubDVertexList { internal SubDVertexList(int n) { Count = n; } public int Count { get; } }
    public class SubDEdgeList { internal SubDEdgeList(int n) { Count = n; } public int Count { get; } }
    public class SubDFaceList { internal SubDFaceList(int n) { Count = n; } public int Count { get; } }
}

namespace Rhino.Geometry
{
    public enum MeshType { Default = 0, Render = 1, Analysis = 2, Preview = 3, Any = 4 }

    public class MeshingParameters
    {
        /// <summary>
        /// Both presets give the same blank settings in this stub, unlike RhinoCommon, where the
        /// fast render preset is coarser than the default; CreateFromBrep ignores the settings here
        /// in any case.
        /// </summary>
        public static MeshingParameters Default => new();
        public static MeshingParameters FastRenderMesh => new();
        public double MaximumEdgeLength { get; set; }
    }

    public class QuadRemeshParameters { }

    public class MeshPoint
    {
        internal MeshPoint(Mesh mesh, int faceIndex, Point3d point) { Mesh = mesh; FaceIndex = faceIndex; Point = point; }
        public Mesh Mesh { get; }
        public int FaceIndex { get; }
        public Point3d Point { get; }
    }

    public class Mesh : GeometryBase
    {
        internal readonly List<Point3d> V = new();
        internal readonly List<MeshFace> F = new();
        private readonly MeshVertexNormalList _normals;
        private readonly MeshFaceNormalList _faceNormals;
        public Mesh() { _normals = new(this); _faceNormals = new(this); }

        public override ObjectType ObjectType => ObjectType.Mesh;
        public MeshVertexList Vertices => new(this);
        public MeshFaceList Faces => new(this);
        public MeshVertexNormalList Normals => _normals;
        public MeshFaceNormalList FaceNormals => _faceNormals;
        public MeshTextureCoordinateList TextureCoordinates { get; } = new();
        public override bool IsValid => V.Count > 0 && F.Count > 0 && F.All(f => f.IsValid() && f.A < V.Count && f.B < V.Count && f.C < V.Count && f.D < V.Count);

        internal static int[] Corners(MeshFace f) => f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C };
        internal IEnumerable<(int Face, Point3d A, Point3d B, Point3d C)> Triangles()
        {
            for (int i = 0; i < F.Count; i++)
            {
                var f = F[i];
                yield return (i, V[f.A], V[f.B], V[f.C]);
                if (f.IsQuad) yield return (i, V[f.A], V[f.C], V[f.D]);
            }
        }
        internal Vector3d FaceNormalAt(int i)
        {
            var f = F[i];
            return (f.IsQuad ? Vector3d.CrossProduct(V[f.C] - V[f.A], V[f.D] - V[f.B]) : Vector3d.CrossProduct(V[f.B] - V[f.A], V[f.C] - V[f.A])).Unit();
        }
        internal double FaceArea(int i) => Triangles().Where(t => t.Face == i).Sum(t => Vector3d.CrossProduct(t.B - t.A, t.C - t.A).Length / 2);
        /// <summary>Per triangle, the three edge midpoints with a third of its oriented area each (exact for quadratic integrands).</summary>
        internal IEnumerable<(Point3d P, Vector3d dA)> Quadrature()
        {
            foreach (var (_, a, b, c) in Triangles())
            {
                var da = Vector3d.CrossProduct(b - a, c - a) / 6;
                yield return (a + (b - a) / 2, da);
                yield return (b + (c - b) / 2, da);
                yield return (c + (a - c) / 2, da);
            }
        }

        /// <summary>Vertex index to welded (coincident within tolerance) vertex id.</summary>
        internal int[] WeldMap(out int count)
        {
            double tol = 1e-9 * (1 + GetBoundingBox(false).Diagonal.Length);
            var cells = new Dictionary<(long, long, long), List<int>>();
            var map = new int[V.Count];
            var reps = new List<Point3d>();
            for (int i = 0; i < V.Count; i++)
            {
                var p = V[i];
                (long, long, long) k = ((long)Math.Floor(p.X / tol / 4), (long)Math.Floor(p.Y / tol / 4), (long)Math.Floor(p.Z / tol / 4));
                int found = -1;
                for (long dx = -1; dx <= 1 && found < 0; dx++)
                    for (long dy = -1; dy <= 1 && found < 0; dy++)
                        for (long dz = -1; dz <= 1 && found < 0; dz++)
                            if (cells.TryGetValue((k.Item1 + dx, k.Item2 + dy, k.Item3 + dz), out var l))
                                found = l.FirstOrDefault(r => reps[r].DistanceTo(p) <= tol, -1);
                if (found < 0)
                {
                    found = reps.Count; reps.Add(p);
                    if (!cells.TryGetValue(k, out var list)) cells[k] = list = new List<int>();
                    list.Add(found);
                }
                map[i] = found;
            }
            count = reps.Count;
            return map;
        }
        /// <summary>Edges between welded vertices, with the faces using each (and whether the face runs it a to b).</summary>
        internal Dictionary<(int, int), List<(int Face, bool Forward)>> EdgeMap(int[] weld)
        {
            var edges = new Dictionary<(int, int), List<(int, bool)>>();
            for (int i = 0; i < F.Count; i++)
            {
                var c = Corners(F[i]);
                for (int k = 0; k < c.Length; k++)
                {
                    int a = weld[c[k]], b = weld[c[(k + 1) % c.Length]];
                    if (a == b) continue;
                    var key = (Math.Min(a, b), Math.Max(a, b));
                    if (!edges.TryGetValue(key, out var l)) edges[key] = l = new List<(int, bool)>();
                    l.Add((i, a < b));
                }
            }
            return edges;
        }
        public MeshTopologyEdgeList TopologyEdges
        {
            get
            {
                var weld = WeldMap(out _);
                var rep = new Dictionary<int, Point3d>();
                for (int i = 0; i < V.Count; i++) rep.TryAdd(weld[i], V[i]);
                return new MeshTopologyEdgeList(EdgeMap(weld).Select(e => (rep[e.Key.Item1], rep[e.Key.Item2], e.Value.Select(x => x.Face).ToList())).ToList());
            }
        }
        public bool IsClosed => F.Count > 0 && EdgeMap(WeldMap(out _)).Values.All(l => l.Count == 2);
        /// <summary>
        /// topologicalTest is ignored, so coincident vertices are always merged through WeldMap;
        /// RhinoCommon treats coincident vertices as one only when the flag is true.
        /// </summary>
        public bool IsManifold(bool topologicalTest, out bool isOriented, out bool hasBoundary)
        {
            var edges = EdgeMap(WeldMap(out _)).Values;
            isOriented = edges.All(l => l.Count != 2 || l[0].Forward != l[1].Forward);
            hasBoundary = edges.Any(l => l.Count == 1);
            return edges.All(l => l.Count <= 2);
        }
        public bool IsSolid => IsClosed && IsManifold(true, out var oriented, out _) && oriented;
        public int SolidOrientation() => !IsSolid ? 0 : SignedVolume() >= 0 ? 1 : -1;
        internal double SignedVolume() => Triangles().Sum(t => (Vector3d)t.A * Vector3d.CrossProduct((Vector3d)t.B, (Vector3d)t.C)) / 6;
        public int DisjointMeshCount
        {
            get
            {
                var weld = WeldMap(out int n);
                var parent = Enumerable.Range(0, n).ToArray();
                int Find(int x) => parent[x] == x ? x : parent[x] = Find(parent[x]);
                foreach (var f in F) { var c = Corners(f); foreach (var k in c) parent[Find(weld[k])] = Find(weld[c[0]]); }
                return F.SelectMany(Corners).Select(k => Find(weld[k])).Distinct().Count();
            }
        }

        public void Append(Mesh other)
        {
            int offset = V.Count;
            V.AddRange(other.V);
            foreach (var f in other.F) F.Add(new MeshFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset));
            if (_normals.Count == offset && other._normals.Count == other.V.Count) foreach (var n in other._normals) _normals.Add(n);
            else _normals.Clear();
            _faceNormals.Clear();
        }
        public Mesh DuplicateMesh() => (Mesh)Copy();
        /// <summary>Drops vertices no face uses.</summary>
        public bool Compact()
        {
            var used = F.SelectMany(Corners).Distinct().OrderBy(i => i).ToList();
            if (used.Count == V.Count) return true;
            var remap = new Dictionary<int, int>();
            var nv = used.Select((old, i) => { remap[old] = i; return V[old]; }).ToList();
            var nn = _normals.Count == V.Count ? used.Select(i => _normals[i]).ToList() : null;
            V.Clear(); V.AddRange(nv);
            for (int i = 0; i < F.Count; i++) { var f = F[i]; F[i] = new MeshFace(remap[f.A], remap[f.B], remap[f.C], remap[f.D]); }
            _normals.Clear();
            if (nn != null) foreach (var n in nn) _normals.Add(n);
            return true;
        }
        /// <summary>Merges coincident vertices (the angle is not used by this stand-in).</summary>
        public void Weld(double angleToleranceRadians)
        {
            var weld = WeldMap(out _);
            for (int i = 0; i < F.Count; i++)
            {
                var f = F[i];
                int First(int k) => Array.IndexOf(weld, weld[k]);
                F[i] = new MeshFace(First(f.A), First(f.B), First(f.C), First(f.D));
            }
            Compact();
            _normals.ComputeNormals();
        }
        /// <summary>Flips faces so neighbours agree, spreading from the first face of each piece.</summary>
        public int UnifyNormals()
        {
            var edges = EdgeMap(WeldMap(out _));
            var adj = new List<(int Other, bool Same)>[F.Count];
            for (int i = 0; i < F.Count; i++) adj[i] = new();
            foreach (var l in edges.Values.Where(l => l.Count == 2))
            {
                adj[l[0].Face].Add((l[1].Face, l[0].Forward == l[1].Forward));
                adj[l[1].Face].Add((l[0].Face, l[0].Forward == l[1].Forward));
            }
            var flip = new bool?[F.Count];
            int flipped = 0;
            for (int s = 0; s < F.Count; s++)
            {
                if (flip[s] != null) continue;
                flip[s] = false;
                var queue = new Queue<int>(new[] { s });
                while (queue.Count > 0)
                {
                    int f = queue.Dequeue();
                    foreach (var (o, same) in adj[f])
                        if (flip[o] == null) { flip[o] = flip[f] ^ same; queue.Enqueue(o); }
                }
            }
            for (int i = 0; i < F.Count; i++)
                if (flip[i] == true) { var f = F[i]; F[i] = f.IsQuad ? new MeshFace(f.A, f.D, f.C, f.B) : new MeshFace(f.A, f.C, f.B); flipped++; }
            if (flipped > 0 && _normals.Count > 0) _normals.ComputeNormals();
            return flipped;
        }
        public void Flip(bool vertexNormals, bool faceNormals, bool faceOrientation)
        {
            if (faceOrientation)
                for (int i = 0; i < F.Count; i++) { var f = F[i]; F[i] = f.IsQuad ? new MeshFace(f.A, f.D, f.C, f.B) : new MeshFace(f.A, f.C, f.B); }
            if (vertexNormals) for (int i = 0; i < _normals.Count; i++) { var n = _normals[i]; _normals[i] = new Vector3f(-n.X, -n.Y, -n.Z); }
            if (faceNormals) for (int i = 0; i < _faceNormals.Count; i++) { var n = _faceNormals[i]; _faceNormals[i] = new Vector3f(-n.X, -n.Y, -n.Z); }
        }

        public int ClosestPoint(Point3d testPoint, out Point3d pointOnMesh, double maximumDistance)
        {
            pointOnMesh = Point3d.Unset;
            int face = -1; double best = double.MaxValue;
            foreach (var (i, a, b, c) in Triangles())
            {
                var p = Intersect.Intersection.ClosestOnTriangle(testPoint, a, b, c);
                double d = p.DistanceTo(testPoint);
                if (d < best) { best = d; face = i; pointOnMesh = p; }
            }
            if (maximumDistance > 0 && best > maximumDistance) { pointOnMesh = Point3d.Unset; return -1; }
            return face;
        }
        public Point3d ClosestPoint(Point3d testPoint) { ClosestPoint(testPoint, out var p, 0); return p; }
        public MeshPoint? ClosestMeshPoint(Point3d testPoint, double maximumDistance)
        {
            int face = ClosestPoint(testPoint, out var p, maximumDistance);
            return face < 0 ? null : new MeshPoint(this, face, p);
        }
        public Point3d PointAt(MeshPoint meshPoint) => meshPoint.Point;
        public Vector3d NormalAt(MeshPoint meshPoint) => FaceNormalAt(meshPoint.FaceIndex);
        /// <summary>Parity of crossings along a skewed ray; points within tolerance of the mesh count as inside unless strict.</summary>
        public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn)
        {
            if (!IsClosed) return false;
            if (ClosestPoint(point).DistanceTo(point) <= Math.Max(tolerance, 0)) return !strictlyIn;
            return Intersect.Intersection.RayHits(this, point, new Vector3d(0.4123, 0.5371, 0.7351)).Count % 2 == 1;
        }

        /// <summary>Stand-in remesh: the mesh comes back as it is.</summary>
        public Mesh QuadRemesh(QuadRemeshParameters parameters) => DuplicateMesh();

        public override bool Transform(Transform xform)
        {
            if (!base.Transform(xform)) return false;
            if (_normals.Count > 0) _normals.ComputeNormals();
            if (_faceNormals.Count > 0) _faceNormals.ComputeFaceNormals();
            return true;
        }
        internal override void Apply(Func<Point3d, Point3d> map) { for (int i = 0; i < V.Count; i++) V[i] = map(V[i]); }
        internal override IEnumerable<Point3d> Samples() => V;
        internal override GeometryBase Copy()
        {
            var m = new Mesh();
            m.V.AddRange(V); m.F.AddRange(F);
            foreach (var n in _normals) m._normals.Add(n);
            foreach (var n in _faceNormals) m._faceNormals.Add(n);
            foreach (var t in TextureCoordinates) m.TextureCoordinates.Add(t);
            return m;
        }

        /// <summary>One mesh per face: untrimmed faces on a grid (one cell a straight span, eight a curved one), trimmed planar faces by ear clipping.</summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters) =>
            brep.FaceList.Select(f => f.FaceMesh()).ToArray();
        /// <summary>The SubD's control net (density is not used by this stand-in).</summary>
        public static Mesh? CreateFromSubD(SubD subd, int displayDensity) => subd.Net.DuplicateMesh();
        /// <summary>Delaunay triangulation (Bowyer-Watson) of the points projected to the plane; holes and new vertices are not supported.</summary>
        public static Mesh? CreateFromTessellation(IEnumerable<Point3d> points, IEnumerable<IEnumerable<Point3d>> edges, Plane plane, bool allowNewVertices)
        {
            var pts = points.ToList();
            if (pts.Count < 3) return null;
            var p2 = pts.Select(p => plane.ToLocal(p)).Select(l => new Point2d(l.X, l.Y)).ToList();
            var bb = new BoundingBox(p2.Select(p => new Point3d(p.X, p.Y, 0)));
            double size = Math.Max(bb.Diagonal.X, bb.Diagonal.Y) * 20 + 1;
            var c = bb.Center;
            var all = p2.ToList();
            all.Add(new Point2d(c.X - size, c.Y - size)); all.Add(new Point2d(c.X + size, c.Y - size)); all.Add(new Point2d(c.X, c.Y + size));
            int n = p2.Count;
            var tris = new List<(int A, int B, int C)> { (n, n + 1, n + 2) };
            bool InCircle((int A, int B, int C) t, Point2d p)
            {
                Point2d a = all[t.A], b = all[t.B], cc = all[t.C];
                double ax = a.X - p.X, ay = a.Y - p.Y, bx = b.X - p.X, by = b.Y - p.Y, cx = cc.X - p.X, cy = cc.Y - p.Y;
                double det = (ax * ax + ay * ay) * (bx * cy - cx * by) - (bx * bx + by * by) * (ax * cy - cx * ay) + (cx * cx + cy * cy) * (ax * by - bx * ay);
                double orient = (b.X - a.X) * (cc.Y - a.Y) - (b.Y - a.Y) * (cc.X - a.X);
                return orient > 0 ? det > 0 : det < 0;
            }
            for (int i = 0; i < n; i++)
            {
                var bad = tris.Where(t => InCircle(t, all[i])).ToList();
                var boundary = bad.SelectMany(t => new[] { (t.A, t.B), (t.B, t.C), (t.C, t.A) })
                    .GroupBy(e => (Math.Min(e.Item1, e.Item2), Math.Max(e.Item1, e.Item2))).Where(g => g.Count() == 1).Select(g => g.First());
                tris.RemoveAll(bad.Contains);
                foreach (var (a, b) in boundary) tris.Add((a, b, i));
            }
            var mesh = new Mesh();
            mesh.V.AddRange(pts);
            foreach (var t in tris.Where(t => t.A < n && t.B < n && t.C < n))
            {
                double orient = (all[t.B].X - all[t.A].X) * (all[t.C].Y - all[t.A].Y) - (all[t.B].Y - all[t.A].Y) * (all[t.C].X - all[t.A].X);
                if (Math.Abs(orient) < 1e-14) continue;
                mesh.F.Add(orient > 0 ? new MeshFace(t.A, t.B, t.C) : new MeshFace(t.A, t.C, t.B));
            }
            return mesh;
        }
    }

    public class SubDToBrepOptions
    {
        public static SubDToBrepOptions Default => new();
    }

    public class SubD : GeometryBase
    {
        internal Mesh Net;
        internal SubD(Mesh net) { Net = net; }
        public override ObjectType ObjectType => ObjectType.SubD;
        public SubDVertexList Vertices { get { Net.WeldMap(out int n); return new(n); } }
        public SubDEdgeList Edges => new(Net.EdgeMap(Net.WeldMap(out _)).Count);
        public SubDFaceList Faces => new(Net.F.Count);
        public bool IsSolid => Net.IsClosed;
        /// <summary>A planar-faced brep of the control net: one trimmed face per net face (non-planar quads split in two).</summary>
        public Brep? ToBrep(SubDToBrepOptions options)
        {
            var loops = new List<Curve>();
            foreach (var f in Net.F)
            {
                var c = Mesh.Corners(f).Select(i => Net.V[i]).ToList();
                var quad = new PolylineCurve(c.Append(c[0]));
                if (c.Count == 3 || quad.IsPlanar(1e-9)) loops.Add(quad);
                else { loops.Add(new PolylineCurve(new[] { c[0], c[1], c[2], c[0] })); loops.Add(new PolylineCurve(new[] { c[0], c[2], c[3], c[0] })); }
            }
            var b = new Brep();
            foreach (var pb in Brep.CreatePlanarBreps(loops, 1e-9)) b.Append(pb);
            b.OrientOutward();
            return b.FaceList.Count == 0 ? null : b;
        }
        public static SubD? CreateFromMesh(Mesh mesh) => mesh == null || mesh.F.Count == 0 ? null : new SubD(mesh.DuplicateMesh());
        /// <summary>The net is a quad strip mesh through the curves, each divided into the given number of segments.</summary>
        public static SubD? CreateFromLoft(IEnumerable<NurbsCurve> curves, bool closed, bool addCorners, bool addCreases, int divisions)
        {
            var list = curves.ToList();
            if (list.Count < 2) return null;
            // Divisions below 1 (the op's default): as many segments as the first curve has control-point spans.
            if (divisions < 1) divisions = Math.Max(1, list[0].Points.Count - 1);
            var m = new Mesh();
            foreach (var c in list)
                for (int k = 0; k <= divisions; k++) m.Vertices.Add(c.PointAt(c.Domain.ParameterAt((double)k / divisions)));
            int rows = closed ? list.Count : list.Count - 1, w = divisions + 1;
            for (int r = 0; r < rows; r++)
                for (int k = 0; k < divisions; k++)
                {
                    int r2 = (r + 1) % list.Count;
                    m.Faces.AddFace(r * w + k, r * w + k + 1, r2 * w + k + 1, r2 * w + k);
                }
            return new SubD(m);
        }
        internal override void Apply(Func<Point3d, Point3d> map) => Net.Apply(map);
        internal override IEnumerable<Point3d> Samples() => Net.V;
        internal override GeometryBase Copy() => new SubD(Net.DuplicateMesh());
    }
}
