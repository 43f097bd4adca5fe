// Stand-in for RhinoCommon's curves (Rhino CAD host): Curve and its kinds. Lines, polylines, arcs
// and NURBS keep their real data and are evaluated for real (NURBS by de Boor); lengths, closest
// points, divisions and frames are computed numerically from that data. Kernel-only operations
// (offset of curved curves, fillets, blends, projections) use the plain rules noted on each.
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public enum CurveEnd { None = 0, Start = 1, End = 2, Both = 3 }
    public enum CurveExtensionStyle { Line = 0, Arc = 1, Smooth = 2 }
    public enum CurveOffsetCornerStyle { None = 0, Sharp = 1, Round = 2, Smooth = 3, Chamfer = 4 }
    public enum BlendContinuity { Position = 0, Tangency = 1, Curvature = 2 }

    public abstract class Curve : GeometryBase
    {
        public override ObjectType ObjectType => ObjectType.Curve;
        public abstract Interval Domain { get; }
        public abstract Point3d PointAt(double t);
        public virtual int Degree => 3;
        /// <summary>Span breaks, domain ends included.</summary>
        internal abstract double[] Breaks();
        public abstract NurbsCurve ToNurbsCurve();
        public abstract bool Reverse();
        public abstract Curve? Trim(double t0, double t1);

        public Point3d PointAtStart => PointAt(Domain.T0);
        public Point3d PointAtEnd => PointAt(Domain.T1);
        public virtual bool IsClosed => PointAtStart.DistanceTo(PointAtEnd) <= 1e-8;
        public Curve DuplicateCurve() => (Curve)Copy();

        internal int PerSpan => Degree == 1 ? 1 : 32;
        internal List<double> SampleParameters(int perSpan)
        {
            var b = Breaks();
            var ts = new List<double> { b[0] };
            for (int i = 0; i + 1 < b.Length; i++)
                for (int k = 1; k <= perSpan; k++) ts.Add(b[i] + (b[i + 1] - b[i]) * k / perSpan);
            return ts;
        }
        internal override IEnumerable<Point3d> Samples() => SampleParameters(PerSpan).Select(PointAt);
        internal Point3d[] PolylinePoints() => Samples().ToArray();

        internal Vector3d DerivativeAt(double t)
        {
            var d = Domain;
            double h = 1e-6 * Math.Max(d.Length, 1e-9);
            double a = Math.Max(d.Min, t - h), b = Math.Min(d.Max, t + h);
            return (PointAt(b) - PointAt(a)) / (b - a);
        }
        public Vector3d TangentAt(double t) => DerivativeAt(t).Unit();
        public Vector3d CurvatureAt(double t)
        {
            var d = Domain;
            double h = 1e-4 * Math.Max(d.Length, 1e-9);
            double m = Math.Clamp(t, d.Min + h, d.Max - h);
            var d1 = DerivativeAt(t);
            var d2 = ((Vector3d)PointAt(m + h) - 2 * (Vector3d)PointAt(m) + (Vector3d)PointAt(m - h)) / (h * h);
            double l2 = d1.SquareLength;
            if (l2 <= 0) return Vector3d.Zero;
            var tan = d1 / Math.Sqrt(l2);
            var k = (d2 - (d2 * tan) * tan) / l2;
            return k.Length < 1e-8 ? Vector3d.Zero : k;
        }
        public bool FrameAt(double t, out Plane plane)
        {
            var x = TangentAt(t);
            var y = CurvatureAt(t);
            if (y.IsTiny(1e-12)) y.PerpendicularTo(x);
            plane = new Plane(PointAt(t), x, y);
            return x.IsValid && !x.IsZero;
        }
        /// <summary>
        /// The frame's X axis is whatever the Plane-from-normal constructor picks at each
        /// parameter, with nothing tying it to the frame at a neighbouring parameter. RhinoCommon
        /// computes perpendicular frames so that they turn as little as possible from one frame to
        /// the next.
        /// </summary>
        public bool PerpendicularFrameAt(double t, out Plane plane) { var z = TangentAt(t); plane = new Plane(PointAt(t), z); return !z.IsZero; }

        private static readonly double[] GaussX = { -0.9061798459386640, -0.5384693101056831, 0, 0.5384693101056831, 0.9061798459386640 };
        private static readonly double[] GaussW = { 0.2369268850561891, 0.4786286704993665, 0.5688888888888889, 0.4786286704993665, 0.2369268850561891 };
        public double GetLength() => GetLength(Domain);
        public virtual double GetLength(Interval subdomain)
        {
            if (Degree != 1) return Gauss(subdomain.Min, subdomain.Max).Sum(g => g.D.Length * g.W);
            var ts = Breaks().Where(t => t > subdomain.Min && t < subdomain.Max).Prepend(Math.Max(subdomain.Min, Domain.Min)).Append(Math.Min(subdomain.Max, Domain.Max)).ToList();
            double l = 0;
            for (int i = 0; i + 1 < ts.Count; i++) l += PointAt(ts[i]).DistanceTo(PointAt(ts[i + 1]));
            return l;
        }
        /// <summary>Gauss-Legendre nodes over [lo, hi] (5 points on each eighth of a span): point, derivative, weight.</summary>
        internal IEnumerable<(Point3d P, Vector3d D, double W)> Gauss(double lo, double hi)
        {
            var b = Breaks();
            for (int i = 0; i + 1 < b.Length; i++)
            {
                double a = Math.Max(lo, b[i]), c = Math.Min(hi, b[i + 1]);
                if (c <= a) continue;
                int pieces = Degree == 1 ? 1 : 8;
                for (int k = 0; k < pieces; k++)
                {
                    double p0 = a + (c - a) * k / pieces, p1 = a + (c - a) * (k + 1) / pieces;
                    for (int g = 0; g < 5; g++)
                    {
                        double t = (p0 + p1) / 2 + GaussX[g] * (p1 - p0) / 2;
                        yield return (PointAt(t), DerivativeAt(t), GaussW[g] * (p1 - p0) / 2);
                    }
                }
            }
        }
        public bool LengthParameter(double segmentLength, out double t)
        {
            t = Domain.T0;
            double total = GetLength();
            if (segmentLength < -1e-9 || segmentLength > total + 1e-9) return false;
            double lo = Domain.Min, hi = Domain.Max;
            for (int i = 0; i < 60 && hi - lo > 1e-13 * Math.Max(1, Math.Abs(hi)); i++)
            {
                double mid = (lo + hi) / 2;
                if (GetLength(new Interval(Domain.Min, mid)) < segmentLength) lo = mid; else hi = mid;
            }
            t = (lo + hi) / 2;
            return true;
        }
        public double[] DivideByCount(int segmentCount, bool includeEnds)
        {
            if (segmentCount < 1) return Array.Empty<double>();
            double total = GetLength();
            var ts = new List<double>();
            int last = IsClosed ? segmentCount - 1 : includeEnds ? segmentCount : segmentCount - 1;
            for (int i = includeEnds ? 0 : 1; i <= last; i++)
                ts.Add(i == 0 ? Domain.T0 : i == segmentCount ? Domain.T1 : LengthParameter(total * i / segmentCount, out var t) ? t : Domain.T1);
            return ts.ToArray();
        }
        public double[] DivideByLength(double segmentLength, bool includeEnds)
        {
            double total = GetLength();
            if (segmentLength <= 0 || segmentLength > total) return Array.Empty<double>();
            var ts = new List<double>();
            if (includeEnds) ts.Add(Domain.T0);
            for (double s = segmentLength; s < total - 1e-9; s += segmentLength)
                if (LengthParameter(s, out var t)) ts.Add(t);
            return ts.ToArray();
        }

        public virtual bool ClosestPoint(Point3d testPoint, out double t)
        {
            var ts = SampleParameters(Degree == 1 ? 1 : 16);
            int best = 0; double bd = double.MaxValue;
            for (int i = 0; i < ts.Count; i++)
            {
                double d = PointAt(ts[i]).DistanceToSquared(testPoint);
                if (d < bd) { bd = d; best = i; }
            }
            double lo = ts[Math.Max(0, best - 1)], hi = ts[Math.Min(ts.Count - 1, best + 1)];
            t = Numeric.Minimize(x => PointAt(x).DistanceToSquared(testPoint), lo, hi);
            // Polish: bisect on (C(t) - P).C'(t), which changes sign at the minimum.
            double F(double x) => (PointAt(x) - testPoint) * DerivativeAt(x);
            double w = 1e-6 * Domain.Length, a = Math.Max(lo, t - w), c = Math.Min(hi, t + w);
            if (F(a) < 0 && F(c) > 0)
                for (int i = 0; i < 60; i++) { double m = (a + c) / 2; if (F(m) < 0) a = m; else c = m; }
            double polished = (a + c) / 2;
            if (PointAt(polished).DistanceToSquared(testPoint) <= PointAt(t).DistanceToSquared(testPoint) * (1 + 1e-12)) t = polished;
            if (PointAt(ts[best]).DistanceToSquared(testPoint) < PointAt(t).DistanceToSquared(testPoint)) t = ts[best];
            return true;
        }

        public bool IsPlanar() => IsPlanar(RhinoMath.SqrtEpsilon);
        public bool IsPlanar(double tolerance) => TryGetPlane(out _, tolerance);
        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.SqrtEpsilon);
        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            var pts = PolylinePoints();
            if (Plane.FitPlaneToPoints(pts, out plane) != PlaneFitResult.Success)
            {
                // A straight curve lies in many planes: pick the one through it and a perpendicular.
                var d = PointAtEnd - PointAtStart;
                if (d.IsTiny()) return false;
                var y = new Vector3d(); y.PerpendicularTo(d);
                plane = new Plane(PointAtStart, d, y);
                return true;
            }
            var pl = plane;
            return pts.All(p => Math.Abs(pl.DistanceTo(p)) <= Math.Max(tolerance, 1e-9));
        }
        public virtual bool TryGetPolyline(out Polyline polyline) { polyline = new Polyline(PolylinePoints()); return Degree == 1; }
        /// <summary>Polyline through samples of the curve (span breaks for straight spans, 32 per curved span).</summary>
        public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength)
        {
            // The tolerance, angleTolerance and minimumLength arguments are ignored. The vertices
            // are the fixed samples, and only maximumLength splits longer chords into equal parts.
            // RhinoCommon instead adds vertices until the chords meet the distance and angle
            // tolerances, and it honours minimumLength.
            var pts = new List<Point3d> { PointAtStart };
            foreach (var p in PolylinePoints().Skip(1))
            {
                var a = pts[^1];
                int n = maximumLength > 0 ? (int)Math.Ceiling(a.DistanceTo(p) / maximumLength) : 1;
                for (int k = 1; k <= n; k++) pts.Add(a + (p - a) * ((double)k / n));
            }
            return new PolylineCurve(pts);
        }
        public Curve[] Split(IEnumerable<double> t)
        {
            var d = Domain;
            var cuts = t.Where(x => x > d.Min + 1e-12 && x < d.Max - 1e-12).OrderBy(x => x).Distinct().ToList();
            var bounds = new List<double> { d.Min };
            bounds.AddRange(cuts);
            bounds.Add(d.Max);
            var pieces = new List<Curve>();
            for (int i = 0; i + 1 < bounds.Count; i++)
                if (Trim(bounds[i], bounds[i + 1]) is { } c) pieces.Add(c);
            if (IsClosed && pieces.Count > 1 && cuts.Count > 0)
            {
                // On a closed curve the pieces either side of the seam are one piece.
                var joined = JoinCurves(new[] { pieces[^1], pieces[0] }, 1e-8, true);
                if (joined.Length == 1) { pieces.RemoveAt(pieces.Count - 1); pieces[0] = joined[0]; }
            }
            return pieces.ToArray();
        }
        /// <summary>Stand-in: every style extends by a straight line along the end tangent.</summary>
        public Curve? Extend(CurveEnd side, double length, CurveExtensionStyle style)
        {
            if (length <= 0 || IsClosed) return null;
            Curve result = DuplicateCurve();
            if (side is CurveEnd.Start or CurveEnd.Both)
            {
                var p = PointAtStart;
                result = JoinCurves(new Curve[] { new LineCurve(p - TangentAt(Domain.T0) * length, p), result }, 1e-8, true)[0];
            }
            if (side is CurveEnd.End or CurveEnd.Both)
            {
                var p = PointAtEnd;
                result = JoinCurves(new Curve[] { result, new LineCurve(p, p + TangentAt(Domain.T1) * length) }, 1e-8, true)[0];
            }
            return result;
        }
        /// <summary>
        /// Mitred offset of the curve's polyline form in the plane: exact for lines and polylines
        /// with sharp corners; curved curves are offset through 32 samples a span (stand-in); every
        /// corner style is treated as sharp. Positive distance goes to tangent x plane normal.
        /// </summary>
        public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
        {
            var pts = PolylinePoints().ToList();
            bool closed = IsClosed;
            if (closed) pts.RemoveAt(pts.Count - 1);
            int n = pts.Count;
            if (n < 2) return Array.Empty<Curve>();
            var normals = new Vector3d[closed ? n : n - 1];
            for (int i = 0; i < normals.Length; i++)
                normals[i] = Vector3d.CrossProduct(pts[(i + 1) % n] - pts[i], plane.Normal).Unit();
            var result = new List<Point3d>();
            for (int i = 0; i < n; i++)
            {
                Vector3d a = closed ? normals[(i - 1 + n) % n] : normals[Math.Max(0, i - 1)];
                Vector3d b = closed ? normals[i] : normals[Math.Min(normals.Length - 1, i)];
                double c = 1 + a * b;
                result.Add(pts[i] + (c < 1e-9 ? a : (a + b) / c) * distance);
            }
            if (closed) result.Add(result[0]);
            return new Curve[] { this is LineCurve ? new LineCurve(result[0], result[1]) : new PolylineCurve(result) };
        }

        /// <summary>
        /// RhinoCommon computes one smooth interpolating spline of the requested degree. Here the
        /// points are joined by C1 cubic pieces, so the shape and control points differ from
        /// Rhino's even though both curves pass through the same points.
        /// </summary>
        public static Curve? CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree) =>
            NurbsCurve.Interpolate(points.ToList(), degree);
        /// <summary>Position: a line; otherwise a cubic Bezier matching the end tangents of both curves (G1 blend).</summary>
        public static Curve CreateBlendCurve(Curve curveA, Curve curveB, BlendContinuity continuity)
        {
            Point3d a = curveA.PointAtEnd, b = curveB.PointAtStart;
            // BlendContinuity.Curvature falls through to the same tangent-only cubic as Tangency.
            // RhinoCommon's Curvature blend also matches curvature at both ends.
            if (continuity == BlendContinuity.Position) return new LineCurve(a, b);
            double d = a.DistanceTo(b) / 3;
            var cv = new[] { a, a + curveA.TangentAt(curveA.Domain.T1) * d, b - curveB.TangentAt(curveB.Domain.T0) * d, b };
            return new NurbsCurve(3, cv, new double[] { 1, 1, 1, 1 }, new double[] { 0, 0, 0, 0, 1, 1, 1, 1 });
        }
        /// <summary>Polylines get real tangent arcs at each corner; other curves come back unchanged (stand-in).</summary>
        public static Curve? CreateFilletCornersCurve(Curve curve, double radius, double tolerance, double angleTolerance)
        {
            if (!curve.TryGetPolyline(out var pl) || pl.Count < 3) return curve.DuplicateCurve();
            bool closed = pl.IsClosed;
            var pts = pl.ToList();
            if (closed) pts.RemoveAt(pts.Count - 1);
            int n = pts.Count;
            var pieces = new List<Curve>();
            Point3d? first = null; Point3d cursor = pts[0];
            for (int i = closed ? 0 : 1; i < (closed ? n : n - 1); i++)
            {
                Point3d prev = pts[(i - 1 + n) % n], p = pts[i], next = pts[(i + 1) % n];
                var u = (prev - p).Unit(); var v = (next - p).Unit();
                double angle = Vector3d.VectorAngle(u, v);
                if (angle >= Math.PI - 1e-9 || angle < 1e-9) continue;
                double cut = radius / Math.Tan(angle / 2);
                if (cut > p.DistanceTo(prev) / 2 + 1e-9 || cut > p.DistanceTo(next) / 2 + 1e-9) return null;
                Point3d s = p + u * cut, e = p + v * cut;
                var center = p + (u + v).Unit() * (radius / Math.Sin(angle / 2));
                if (first == null) first = s; else pieces.Add(new LineCurve(cursor, s));
                if (!closed && first == s && pieces.Count == 0) pieces.Add(new LineCurve(pts[0], s));
                var arcPlane = new Plane(center, s - center, e - center);
                pieces.Add(new ArcCurve(new Arc(arcPlane, radius, Math.PI - angle)));
                cursor = e;
            }
            if (first == null) return curve.DuplicateCurve();
            pieces.Add(new LineCurve(cursor, closed ? first.Value : pts[^1]));
            var joined = JoinCurves(pieces.Where(c => c.GetLength() > 1e-12), 1e-8, true);
            return joined.Length == 1 ? joined[0] : null;
        }
        public static bool DoDirectionsMatch(Curve curveA, Curve curveB) =>
            curveA.TangentAt(curveA.Domain.Mid) * curveB.TangentAt(curveB.Domain.Mid) >= 0;

        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance) => JoinCurves(inputCurves, joinTolerance, false);
        /// <summary>Chains curves end to end (reversing pieces unless preserveDirection) into polycurves.</summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance, bool preserveDirection)
        {
            var pool = inputCurves.Where(c => c != null).Select(c => c.DuplicateCurve()).ToList();
            double tol = Math.Max(joinTolerance, 1e-10);
            var result = new List<Curve>();
            while (pool.Count > 0)
            {
                var chain = new List<Curve> { pool[0] };
                pool.RemoveAt(0);
                for (bool grew = true; grew && !(chain.Count > 1 && chain[^1].PointAtEnd.DistanceTo(chain[0].PointAtStart) <= tol);)
                {
                    grew = false;
                    for (int i = 0; i < pool.Count; i++)
                    {
                        var c = pool[i];
                        Point3d end = chain[^1].PointAtEnd, start = chain[0].PointAtStart;
                        if (c.PointAtStart.DistanceTo(end) <= tol) chain.Add(c);
                        else if (!preserveDirection && c.PointAtEnd.DistanceTo(end) <= tol) { c.Reverse(); chain.Add(c); }
                        else if (c.PointAtEnd.DistanceTo(start) <= tol) chain.Insert(0, c);
                        else if (!preserveDirection && c.PointAtStart.DistanceTo(start) <= tol) { c.Reverse(); chain.Insert(0, c); }
                        else continue;
                        pool.RemoveAt(i); grew = true; break;
                    }
                }
                if (chain.Count == 1) { result.Add(chain[0]); continue; }
                var poly = new PolyCurve();
                foreach (var c in chain) poly.Append(c);
                result.Add(poly);
            }
            return result.ToArray();
        }

        /// <summary>Stand-in projection: the curve's samples are shot along the direction onto the breps' meshes.</summary>
        public static Curve[] ProjectToBrep(Curve curve, IEnumerable<Brep> breps, Vector3d direction, double tolerance) =>
            ProjectToMesh(curve, breps.SelectMany(b => Mesh.CreateFromBrep(b, MeshingParameters.Default) ?? Array.Empty<Mesh>()), direction, tolerance);
        public static Curve[] ProjectToMesh(Curve curve, IEnumerable<Mesh> meshes, Vector3d direction, double tolerance)
        {
            // The tolerance argument is ignored. Each sample point is cast along the direction on
            // its own, and its nearest hit is kept. All hits on one mesh are strung into a single
            // polyline, so a curve that leaves a mesh and comes back is bridged across the gap.
            // RhinoCommon returns such projected pieces as separate curves.
            var list = meshes.ToList();
            var result = new List<Curve>();
            foreach (var mesh in list)
            {
                var hits = new List<Point3d>();
                foreach (var p in curve.PolylinePoints())
                    if (Intersect.Intersection.RayHits(mesh, p, direction) is { Count: > 0 } h) hits.Add(h.OrderBy(x => x.DistanceTo(p)).First());
                if (hits.Count >= 2) result.Add(new PolylineCurve(hits));
            }
            return result.ToArray();
        }
    }

    internal static class Numeric
    {
        /// <summary>Golden-section search for the minimum of f on [a, b].</summary>
        public static double Minimize(Func<double, double> f, double a, double b)
        {
            const double g = 0.6180339887498949;
            double c = b - g * (b - a), d = a + g * (b - a), fc = f(c), fd = f(d);
            for (int i = 0; i < 100 && Math.Abs(b - a) > 1e-14 * Math.Max(1, Math.Abs(a)); i++)
            {
                if (fc < fd) { b = d; d = c; fd = fc; c = b - g * (b - a); fc = f(c); }
                else { a = c; c = d; fc = fd; d = a + g * (b - a); fd = f(d); }
            }
            return (a + b) / 2;
        }
    }

    public abstract class CurveProxy : Curve
    {
        internal Curve Inner;
        internal CurveProxy(Curve inner) { Inner = inner; }
        public override Interval Domain => Inner.Domain;
        public override Point3d PointAt(double t) => Inner.PointAt(t);
        public override int Degree => Inner.Degree;
        internal override double[] Breaks() => Inner.Breaks();
        public override NurbsCurve ToNurbsCurve() => Inner.ToNurbsCurve();
        public override bool Reverse() => false;
        public override Curve? Trim(double t0, double t1) => Inner.Trim(t0, t1);
        internal override void Apply(Func<Point3d, Point3d> map) => Inner.Apply(map);
        internal override GeometryBase Copy() => Inner.Copy();
    }

    public class LineCurve : Curve
    {
        private Interval _domain;
        public LineCurve(Point3d from, Point3d to) : this(new Line(from, to)) { }
        public LineCurve(Line line) : this(line, new Interval(0, line.Length)) { }
        internal LineCurve(Line line, Interval domain) { Line = line; _domain = domain; }
        public Line Line { get; set; }
        public override Interval Domain => _domain;
        public override int Degree => 1;
        public override Point3d PointAt(double t) => Line.PointAt(_domain.NormalizedParameterAt(t));
        internal override double[] Breaks() => new[] { _domain.T0, _domain.T1 };
        public override bool ClosestPoint(Point3d testPoint, out double t)
        {
            t = _domain.ParameterAt(Math.Clamp(Line.ClosestParameter(testPoint), 0, 1));
            return true;
        }
        public override NurbsCurve ToNurbsCurve() =>
            new(1, new[] { Line.From, Line.To }, new double[] { 1, 1 }, new[] { _domain.T0, _domain.T0, _domain.T1, _domain.T1 });
        public override bool Reverse() { var l = Line; l.Flip(); Line = l; _domain = new Interval(-_domain.T1, -_domain.T0); return true; }
        public override Curve? Trim(double t0, double t1) => t1 <= t0 ? null : new LineCurve(new Line(PointAt(t0), PointAt(t1)), new Interval(t0, t1));
        internal override void Apply(Func<Point3d, Point3d> map) => Line = new Line(map(Line.From), map(Line.To));
        internal override GeometryBase Copy() => new LineCurve(Line, _domain);
    }

    public class PolylineCurve : Curve
    {
        private List<Point3d> _pts;
        private List<double> _ts;
        public PolylineCurve(IEnumerable<Point3d> points)
        {
            _pts = points.ToList();
            _ts = Enumerable.Range(0, _pts.Count).Select(i => (double)i).ToList();
        }
        internal PolylineCurve(List<Point3d> points, List<double> parameters) { _pts = points; _ts = parameters; }
        public Polyline ToPolyline() => new(_pts);
        public override Interval Domain => new(_ts[0], _ts[^1]);
        public override int Degree => 1;
        internal override double[] Breaks() => _ts.ToArray();
        public override Point3d PointAt(double t)
        {
            if (_pts.Count == 1) return _pts[0];
            int i = 0;
            while (i < _ts.Count - 2 && t > _ts[i + 1]) i++;
            double s = (t - _ts[i]) / (_ts[i + 1] - _ts[i]);
            return _pts[i] + (_pts[i + 1] - _pts[i]) * s;
        }
        public override bool TryGetPolyline(out Polyline polyline) { polyline = ToPolyline(); return true; }
        public override NurbsCurve ToNurbsCurve()
        {
            var knots = new List<double> { _ts[0] };
            knots.AddRange(_ts);
            knots.Add(_ts[^1]);
            return new NurbsCurve(1, _pts.ToArray(), _pts.Select(_ => 1.0).ToArray(), knots.ToArray());
        }
        public override bool Reverse() { _pts.Reverse(); _ts = _ts.Select(t => -t).Reverse().ToList(); return true; }
        public override Curve? Trim(double t0, double t1)
        {
            if (t1 <= t0) return null;
            var pts = new List<Point3d> { PointAt(t0) };
            var ts = new List<double> { t0 };
            for (int i = 0; i < _ts.Count; i++)
                if (_ts[i] > t0 + 1e-12 && _ts[i] < t1 - 1e-12) { pts.Add(_pts[i]); ts.Add(_ts[i]); }
            pts.Add(PointAt(t1)); ts.Add(t1);
            return new PolylineCurve(pts, ts);
        }
        internal override void Apply(Func<Point3d, Point3d> map) => _pts = _pts.Select(map).ToList();
        internal override GeometryBase Copy() => new PolylineCurve(_pts.ToList(), _ts.ToList());
    }

    public class ArcCurve : Curve
    {
        public ArcCurve(Arc arc) { Arc = arc; }
        public Arc Arc { get; private set; }
        public override bool IsClosed => Arc.IsCircle;
        public override Interval Domain => Arc.AngleDomain;
        public override int Degree => 2;
        public override Point3d PointAt(double t) => Arc.PointAt(t);
        internal override double[] Breaks() => new[] { Arc.AngleDomain.T0, Arc.AngleDomain.T1 };
        public override double GetLength(Interval subdomain) => Arc.Radius * Math.Abs(subdomain.Length);
        public override NurbsCurve ToNurbsCurve() => Arc.ToNurbsCurve();
        public override bool Reverse()
        {
            var end = Arc.EndPoint;
            var c = Arc.Center;
            var z = -Arc.Plane.ZAxis;
            var x = end - c;
            Arc = new Arc(new Plane(c, x, Vector3d.CrossProduct(z, x)), Arc.Radius, Arc.Angle);
            return true;
        }
        public override Curve? Trim(double t0, double t1)
        {
            if (t1 <= t0) return null;
            var p = Arc.Plane;
            p.Rotate(t0 - Arc.AngleDomain.T0, p.ZAxis);
            return new ArcCurve(new Arc(p, Arc.Radius, t1 - t0));
        }
        /// <summary>Maps centre and axes; the radius follows the mapped X axis (exact for similarities).</summary>
        internal override void Apply(Func<Point3d, Point3d> map)
        {
            var p = Arc.Plane;
            var c = map(p.Origin);
            var x = map(p.Origin + p.XAxis * Arc.Radius) - c;
            var y = map(p.Origin + p.YAxis * Arc.Radius) - c;
            Arc = new Arc(new Plane(c, x, y), x.Length, Arc.Angle) { AngleDomain = Arc.AngleDomain };
        }
        internal override GeometryBase Copy() => new ArcCurve(Arc);
    }

    public class NurbsCurvePointList
    {
        private readonly NurbsCurve _c;
        internal NurbsCurvePointList(NurbsCurve c) { _c = c; }
        public int Count => _c.Cv.Length;
    }

    public class NurbsCurve : Curve
    {
        internal int P;
        internal Point3d[] Cv;
        internal double[] W;
        internal double[] U; // full knot vector: Cv.Length + P + 1 values

        internal NurbsCurve(int degree, Point3d[] cv, double[] weights, double[] knots) { P = degree; Cv = cv; W = weights; U = knots; }
        public override int Degree => P;
        public NurbsCurvePointList Points => new(this);
        public bool IsRational => W.Any(w => Math.Abs(w - 1) > 1e-12);
        public override Interval Domain => new(U[P], U[Cv.Length]);
        public override Point3d PointAt(double t) => NurbsMath.Eval(P, U, Cv, W, t);
        internal override double[] Breaks() => U.Skip(P).Take(Cv.Length - P + 1).Distinct().ToArray();
        public override NurbsCurve ToNurbsCurve() => (NurbsCurve)Copy();
        public override bool TryGetPolyline(out Polyline polyline)
        {
            polyline = new Polyline(PolylinePoints());
            return P == 1 || Cv.Length == 2 && !IsRational;
        }
        public override bool Reverse()
        {
            Array.Reverse(Cv); Array.Reverse(W);
            double a = U[0], b = U[^1];
            U = U.Select(u => a + b - u).Reverse().ToArray();
            return true;
        }
        public override Curve? Trim(double t0, double t1)
        {
            if (t1 <= t0) return null;
            var c = (NurbsCurve)Copy();
            c.Refine(t0, P); c.Refine(t1, P);
            int first = Array.FindLastIndex(c.U, u => Math.Abs(u - t0) < 1e-12) - c.P;
            int last = Array.FindIndex(c.U, u => Math.Abs(u - t1) < 1e-12) - 1;
            var knots = new List<double>();
            for (int i = 0; i <= c.P; i++) knots.Add(t0);
            knots.AddRange(c.U.Where(u => u > t0 + 1e-12 && u < t1 - 1e-12));
            for (int i = 0; i <= c.P; i++) knots.Add(t1);
            return new NurbsCurve(c.P, c.Cv[first..(last + 1)], c.W[first..(last + 1)], knots.ToArray());
        }
        /// <summary>Inserts knot t until its multiplicity reaches m.</summary>
        internal void Refine(double t, int m) { while (U.Count(u => Math.Abs(u - t) < 1e-12) < m) NurbsMath.Insert(P, ref U, ref Cv, ref W, t); }
        /// <summary>Recognises the 9-point rational ellipse form (Circle/Ellipse.ToNurbsCurve) and checks samples against it.</summary>
        public bool TryGetEllipse(out Ellipse ellipse)
        {
            ellipse = default;
            if (P != 2 || Cv.Length != 9 || !IsClosed) return false;
            var c = Cv[0] + (Cv[4] - Cv[0]) / 2;
            Vector3d a = Cv[0] - c, b = Cv[2] - c;
            if (Math.Abs(a * b) > 1e-9 * a.Length * b.Length || a.IsTiny() || b.IsTiny()) return false;
            var e = new Ellipse(new Plane(c, a, b), a.Length, b.Length);
            foreach (var p in PolylinePoints())
            {
                var l = e.Plane.ToLocal(p);
                if (Math.Abs(l.X * l.X / (e.Radius1 * e.Radius1) + l.Y * l.Y / (e.Radius2 * e.Radius2) - 1) > 1e-6 || Math.Abs(l.Z) > 1e-8) return false;
            }
            ellipse = e;
            return true;
        }
        /// <summary>Spiral sampled at 32 points a turn (radius blends linearly) and interpolated.</summary>
        public static NurbsCurve? CreateSpiral(Point3d axisStart, Vector3d axisDir, Point3d radiusPoint, double pitch, double turnCount, double radius0, double radius1)
        {
            var z = axisDir.Unit();
            var x = radiusPoint - (axisStart + ((radiusPoint - axisStart) * z) * z);
            if (x.IsTiny() || turnCount <= 0) return null;
            var plane = new Plane(axisStart, x, Vector3d.CrossProduct(z, x));
            int n = Math.Max(8, (int)Math.Ceiling(turnCount * 32));
            var pts = new List<Point3d>();
            for (int i = 0; i <= n; i++)
            {
                double f = (double)i / n, a = 2 * Math.PI * turnCount * f, r = radius0 + (radius1 - radius0) * f;
                pts.Add(plane.PointAt(r * Math.Cos(a), r * Math.Sin(a), pitch * turnCount * f));
            }
            return Interpolate(pts, 3);
        }
        /// <summary>
        /// Curve through the points: degree 1 gives the polyline; otherwise C1 cubic (Catmull-Rom)
        /// segments on chord-length parameters, degree-elevated when a higher degree is asked.
        /// </summary>
        internal static NurbsCurve? Interpolate(List<Point3d> q, int degree)
        {
            if (q.Count < 2) return null;
            var ts = new List<double> { 0 };
            for (int i = 1; i < q.Count; i++) ts.Add(ts[^1] + Math.Max(q[i].DistanceTo(q[i - 1]), 1e-12));
            if (degree <= 1 || q.Count == 2) return new PolylineCurve(q, ts).ToNurbsCurve();
            bool closed = q[0].DistanceTo(q[^1]) < 1e-12;
            int n = q.Count;
            Vector3d Tan(int i)
            {
                if (closed && (i == 0 || i == n - 1)) return (q[1] - q[n - 2]) / (ts[1] - ts[0] + ts[n - 1] - ts[n - 2]);
                if (i == 0) return (q[1] - q[0]) / (ts[1] - ts[0]);
                if (i == n - 1) return (q[n - 1] - q[n - 2]) / (ts[n - 1] - ts[n - 2]);
                return (q[i + 1] - q[i - 1]) / (ts[i + 1] - ts[i - 1]);
            }
            var segs = new List<Point3d[]>();
            for (int i = 0; i + 1 < n; i++)
            {
                double h = (ts[i + 1] - ts[i]) / 3;
                segs.Add(new[] { q[i], q[i] + Tan(i) * h, q[i + 1] - Tan(i + 1) * h, q[i + 1] });
            }
            return NurbsMath.FromBeziers(segs.Select(s => (s, s.Select(_ => 1.0).ToArray())).ToList(), ts, Math.Max(3, degree));
        }
        internal override void Apply(Func<Point3d, Point3d> map) => Cv = Cv.Select(map).ToArray();
        internal override GeometryBase Copy() => new NurbsCurve(P, (Point3d[])Cv.Clone(), (double[])W.Clone(), (double[])U.Clone());
    }

    public class PolyCurve : Curve
    {
        private readonly List<Curve> _segs = new();
        public PolyCurve() { }
        public int SegmentCount => _segs.Count;
        public Curve[] Explode() => _segs.Select(s => s.DuplicateCurve()).ToArray();
        /// <summary>Appends a segment, re-parameterised to continue this curve's domain.</summary>
        public bool Append(Curve curve)
        {
            if (curve is PolyCurve pc) { foreach (var s in pc._segs) Append(s.DuplicateCurve()); return true; }
            double start = _segs.Count == 0 ? curve.Domain.T0 : Domain.T1;
            _segs.Add(Shifted(curve, start - curve.Domain.T0));
            return true;
        }
        private static Curve Shifted(Curve c, double dt)
        {
            if (dt == 0) return c;
            var n = c.ToNurbsCurve();
            n.U = n.U.Select(u => u + dt).ToArray();
            return n;
        }
        public override Interval Domain => new(_segs[0].Domain.T0, _segs[^1].Domain.T1);
        public override int Degree => _segs.Max(s => s.Degree);
        private Curve SegmentAt(double t) => _segs.FirstOrDefault(s => t <= s.Domain.T1) ?? _segs[^1];
        public override Point3d PointAt(double t) => SegmentAt(t).PointAt(t);
        internal override double[] Breaks() => _segs.SelectMany(s => s.Breaks()).Distinct().ToArray();
        internal override IEnumerable<Point3d> Samples() => _segs.SelectMany(s => s.Samples());
        public override double GetLength(Interval subdomain) =>
            _segs.Sum(s => Math.Max(subdomain.Min, s.Domain.T0) < Math.Min(subdomain.Max, s.Domain.T1)
                ? s.GetLength(new Interval(Math.Max(subdomain.Min, s.Domain.T0), Math.Min(subdomain.Max, s.Domain.T1))) : 0);
        public override bool TryGetPolyline(out Polyline polyline)
        {
            polyline = new Polyline(PolylinePoints());
            return _segs.All(s => s.TryGetPolyline(out _));
        }
        public override bool ClosestPoint(Point3d testPoint, out double t)
        {
            t = Domain.T0; double best = double.MaxValue;
            foreach (var s in _segs)
                if (s.ClosestPoint(testPoint, out var ts) && s.PointAt(ts).DistanceTo(testPoint) < best) { best = s.PointAt(ts).DistanceTo(testPoint); t = ts; }
            return true;
        }
        /// <summary>Segments as one NURBS: Bezier pieces raised to a common degree, joined with C0 knots.</summary>
        public override NurbsCurve ToNurbsCurve()
        {
            var nurbs = _segs.Select(s => s.ToNurbsCurve()).ToList();
            int p = nurbs.Max(n => n.P);
            var beziers = new List<(Point3d[], double[])>();
            var ts = new List<double> { nurbs[0].Domain.T0 };
            foreach (var n in nurbs)
            {
                var b = n.Breaks();
                foreach (var t in b.Skip(1).SkipLast(1)) n.Refine(t, n.P);
                for (int i = 0; i + 1 < b.Length; i++)
                {
                    beziers.Add((n.Cv[(i * n.P)..(i * n.P + n.P + 1)], n.W[(i * n.P)..(i * n.P + n.P + 1)]));
                    ts.Add(b[i + 1]);
                }
            }
            return NurbsMath.FromBeziers(beziers, ts, p);
        }
        public override bool Reverse()
        {
            var segs = _segs.ToList();
            _segs.Clear();
            segs.Reverse();
            foreach (var s in segs) { s.Reverse(); Append(s); }
            return true;
        }
        public override Curve? Trim(double t0, double t1)
        {
            if (t1 <= t0) return null;
            var r = new PolyCurve();
            foreach (var s in _segs)
            {
                double a = Math.Max(t0, s.Domain.T0), b = Math.Min(t1, s.Domain.T1);
                if (b - a > 1e-12 && s.Trim(a, b) is { } piece) r._segs.Add(piece);
            }
            return r._segs.Count == 0 ? null : r._segs.Count == 1 ? r._segs[0] : r;
        }
        internal override void Apply(Func<Point3d, Point3d> map) { foreach (var s in _segs) s.Apply(map); }
        internal override GeometryBase Copy() { var r = new PolyCurve(); r._segs.AddRange(_segs.Select(s => s.DuplicateCurve())); return r; }
    }

    internal static class NurbsMath
    {
        public static int Span(double[] u, int p, int n, double t)
        {
            if (t >= u[n]) { int s = n - 1; while (s > p && u[s] >= u[n]) s--; return s; }
            if (t <= u[p]) { int s = p; while (s < n - 1 && u[s + 1] <= u[p]) s++; return s; }
            int lo = p, hi = n;
            while (hi - lo > 1) { int mid = (lo + hi) / 2; if (t < u[mid]) hi = mid; else lo = mid; }
            return lo;
        }
        public static double[] Basis(double[] u, int p, int span, double t)
        {
            var n = new double[p + 1];
            var left = new double[p + 1];
            var right = new double[p + 1];
            n[0] = 1;
            for (int j = 1; j <= p; j++)
            {
                left[j] = t - u[span + 1 - j];
                right[j] = u[span + j] - t;
                double saved = 0;
                for (int r = 0; r < j; r++)
                {
                    double den = right[r + 1] + left[j - r];
                    double tmp = den == 0 ? 0 : n[r] / den;
                    n[r] = saved + right[r + 1] * tmp;
                    saved = left[j - r] * tmp;
                }
                n[j] = saved;
            }
            return n;
        }
        public static Point3d Eval(int p, double[] u, Point3d[] cv, double[] w, double t)
        {
            int s = Span(u, p, cv.Length, t);
            var n = Basis(u, p, s, t);
            double x = 0, y = 0, z = 0, ww = 0;
            for (int j = 0; j <= p; j++) { int k = s - p + j; double c = n[j] * w[k]; x += c * cv[k].X; y += c * cv[k].Y; z += c * cv[k].Z; ww += c; }
            return new Point3d(x / ww, y / ww, z / ww);
        }
        /// <summary>Boehm single knot insertion (homogeneous coordinates).</summary>
        public static void Insert(int p, ref double[] u, ref Point3d[] cv, ref double[] w, double t)
        {
            int n = cv.Length, k = Span(u, p, n, t);
            if (t >= u[n]) k = n - 1;
            var q = new Point3d[n + 1];
            var qw = new double[n + 1];
            for (int i = 0; i <= n; i++)
            {
                if (i <= k - p) { q[i] = cv[i]; qw[i] = w[i]; continue; }
                if (i > k) { q[i] = cv[i - 1]; qw[i] = w[i - 1]; continue; }
                double den = u[i + p] - u[i];
                double a = den == 0 ? 0 : (t - u[i]) / den;
                double wa = a * w[i], wb = (1 - a) * w[i - 1];
                qw[i] = wa + wb;
                q[i] = (cv[i] * wa + cv[i - 1] * wb) / qw[i];
            }
            var nu = u.ToList();
            nu.Insert(k + 1, t);
            u = nu.ToArray(); cv = q; w = qw;
        }
        /// <summary>Joins Bezier pieces (breakpoints ts) into one clamped NURBS of degree p, raising lower degrees.</summary>
        public static NurbsCurve FromBeziers(List<(Point3d[] Cv, double[] W)> segs, List<double> ts, int p)
        {
            var cv = new List<Point3d>();
            var w = new List<double>();
            var u = new List<double>();
            for (int i = 0; i <= p; i++) u.Add(ts[0]);
            for (int s = 0; s < segs.Count; s++)
            {
                var (bp, bw) = segs[s];
                while (bp.Length - 1 < p) (bp, bw) = Elevate(bp, bw);
                for (int i = s == 0 ? 0 : 1; i < bp.Length; i++) { cv.Add(bp[i]); w.Add(bw[i]); }
                for (int i = 0; i < (s == segs.Count - 1 ? p + 1 : p); i++) u.Add(ts[s + 1]);
            }
            return new NurbsCurve(p, cv.ToArray(), w.ToArray(), u.ToArray());
        }
        private static (Point3d[], double[]) Elevate(Point3d[] cv, double[] w)
        {
            int p = cv.Length - 1;
            var q = new Point3d[p + 2];
            var qw = new double[p + 2];
            for (int i = 0; i <= p + 1; i++)
            {
                double a = (double)i / (p + 1);
                double wa = i > 0 ? a * w[i - 1] : 0, wb = i <= p ? (1 - a) * w[i] : 0;
                qw[i] = wa + wb;
                var sum = (i > 0 ? (Vector3d)cv[i - 1] * wa : Vector3d.Zero) + (i <= p ? (Vector3d)cv[i] * wb : Vector3d.Zero);
                q[i] = (Point3d)(sum / qw[i]);
            }
            return (q, qw);
        }
        /// <summary>Rational quadratic arc in the plane from angle a0 spanning angle (at most 4 quarter pieces).</summary>
        public static NurbsCurve Arc(Plane plane, double rx, double ry, double a0, double angle)
        {
            int segs = Math.Max(1, (int)Math.Ceiling(Math.Abs(angle) / (Math.PI / 2) - 1e-9));
            double d = angle / segs, wm = Math.Cos(d / 2);
            var cv = new List<Point3d>();
            var w = new List<double>();
            var u = new List<double> { a0, a0, a0 };
            Point3d At(double a, double r) => plane.PointAt(rx * r * Math.Cos(a), ry * r * Math.Sin(a));
            for (int i = 0; i < segs; i++)
            {
                double a = a0 + i * d;
                if (i == 0) { cv.Add(At(a, 1)); w.Add(1); }
                cv.Add(At(a + d / 2, 1 / wm)); w.Add(wm);
                cv.Add(At(a + d, 1)); w.Add(1);
                u.Add(a + d); u.Add(a + d);
            }
            u.Add(a0 + angle);
            return new NurbsCurve(2, cv.ToArray(), w.ToArray(), u.ToArray());
        }
    }
}
