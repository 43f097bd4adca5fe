// Stand-in for RhinoCommon's surfaces (Rhino CAD host): Surface, PlaneSurface, NurbsSurface,
// RevSurface and Extrusion. Planes and NURBS (tensor-product, rational) are evaluated for real;
// spheres, cylinders, cones and tori are exact rational revolves. Normals, frames, closest points
// and areas are computed numerically from the surface data.
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public abstract class Surface : GeometryBase
    {
        public override ObjectType ObjectType => ObjectType.Surface;
        public abstract Interval Domain(int direction);
        public abstract Point3d PointAt(double u, double v);
        internal abstract double[] Breaks(int direction);
        internal virtual int Degree(int direction) => 3;
        /// <summary>Edge iso-curve: side 0 = v min, 1 = u max, 2 = v max, 3 = u min (running counter-clockwise in uv).</summary>
        internal abstract Curve Boundary(int side);

        internal List<double> Params(int dir, int perSpan)
        {
            var b = Breaks(dir);
            int n = Degree(dir) == 1 ? 1 : perSpan;
            var ts = new List<double> { b[0] };
            for (int i = 0; i + 1 < b.Length; i++)
                for (int k = 1; k <= n; k++) ts.Add(b[i] + (b[i + 1] - b[i]) * k / n);
            return ts;
        }
        internal override IEnumerable<Point3d> Samples()
        {
            var us = Params(0, 16); var vs = Params(1, 16);
            foreach (var u in us) foreach (var v in vs) yield return PointAt(u, v);
        }
        internal virtual (Vector3d su, Vector3d sv) Derivatives(double u, double v)
        {
            Interval du = Domain(0), dv = Domain(1);
            double hu = 1e-6 * du.Length, hv = 1e-6 * dv.Length;
            double u0 = Math.Max(du.Min, u - hu), u1 = Math.Min(du.Max, u + hu), v0 = Math.Max(dv.Min, v - hv), v1 = Math.Min(dv.Max, v + hv);
            return ((PointAt(u1, v) - PointAt(u0, v)) / (u1 - u0), (PointAt(u, v1) - PointAt(u, v0)) / (v1 - v0));
        }
        /// <summary>
        /// In this stub the normal comes from finite differences with a step of a millionth of the
        /// domain, one-sided at the domain ends, so it is close to, but not exactly, the analytic
        /// normal that RhinoCommon evaluates.
        /// </summary>
        public virtual Vector3d NormalAt(double u, double v)
        {
            var (su, sv) = Derivatives(u, v);
            var n = Vector3d.CrossProduct(su, sv);
            if (n.Length <= 1e-12 * (su.Length + sv.Length + 1e-300))
            {
                // Singular point (a pole): take the normal just inside the domain.
                Interval du = Domain(0), dv = Domain(1);
                (su, sv) = Derivatives(u + (du.Mid - u) * 1e-4, v + (dv.Mid - v) * 1e-4);
                n = Vector3d.CrossProduct(su, sv);
            }
            return n.Unit();
        }
        public bool FrameAt(double u, double v, out Plane frame)
        {
            var n = NormalAt(u, v);
            var (su, _) = Derivatives(u, v);
            if (su.IsTiny(1e-14)) su.PerpendicularTo(n);
            frame = new Plane(PointAt(u, v), su, Vector3d.CrossProduct(n, su));
            return !n.IsZero;
        }
        /// <summary>
        /// In this stub the closest point comes from a grid search refined by a shrinking pattern
        /// search, which can settle on a local minimum. It always returns true, whereas RhinoCommon
        /// returns false when it finds no closest point.
        /// </summary>
        public virtual bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            var us = Params(0, 8); var vs = Params(1, 8);
            double best = double.MaxValue; u = us[0]; v = vs[0];
            foreach (var a in us) foreach (var b in vs)
            {
                double d = PointAt(a, b).DistanceToSquared(testPoint);
                if (d < best) { best = d; u = a; v = b; }
            }
            Interval du = Domain(0), dv = Domain(1);
            double stepU = du.Length / (us.Count - 1), stepV = dv.Length / (vs.Count - 1);
            for (int it = 0; it < 400 && stepU + stepV > 1e-13 * (du.Length + dv.Length); it++)
            {
                double bu = u, bv = v;
                for (int i = -2; i <= 2; i++)
                    for (int j = -2; j <= 2; j++)
                    {
                        double a = Math.Clamp(bu + i * stepU / 2, du.Min, du.Max), b = Math.Clamp(bv + j * stepV / 2, dv.Min, dv.Max);
                        double d = PointAt(a, b).DistanceToSquared(testPoint);
                        if (d < best) { best = d; u = a; v = b; }
                    }
                if (u == bu && v == bv) { stepU /= 2; stepV /= 2; }
            }
            return true;
        }
        public bool IsPlanar() => IsPlanar(RhinoMath.ZeroTolerance);
        public bool IsPlanar(double tolerance) => TryGetPlane(out _, tolerance);
        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.ZeroTolerance);
        public virtual bool TryGetPlane(out Plane plane, double tolerance)
        {
            var pts = Samples().ToList();
            if (Plane.FitPlaneToPoints(pts, out plane) != PlaneFitResult.Success) return false;
            var pl = plane;
            double tol = Math.Max(tolerance, 1e-9 * (1 + new BoundingBox(pts).Diagonal.Length));
            if (!pts.All(p => Math.Abs(pl.DistanceTo(p)) <= tol)) return false;
            Interval du = Domain(0), dv = Domain(1);
            var n = NormalAt(du.Mid, dv.Mid);
            plane = new Plane(PointAt(du.Mid, dv.Mid), n * pl.ZAxis < 0 ? -pl.XAxis : pl.XAxis, pl.YAxis);
            return true;
        }
        public bool IsClosed(int direction)
        {
            Curve a = Boundary(direction == 0 ? 3 : 0), b = Boundary(direction == 0 ? 1 : 2);
            return a.PolylinePoints().Zip(b.PolylinePoints()).All(p => p.First.DistanceTo(p.Second) < 1e-8);
        }
        internal bool IsSingular(int side) => IsPoint(Boundary(side));
        /// <summary>A boundary collapsed to a point (a pole or an apex).</summary>
        internal static bool IsPoint(Curve c)
        {
            var s = c.PointAtStart;
            double tol = 1e-10 * (1 + ((Vector3d)s).Length);
            return c.PolylinePoints().All(p => p.DistanceTo(s) <= tol);
        }
        public virtual bool IsSolid =>
            (IsClosed(0) || IsSingular(1) && IsSingular(3)) && (IsClosed(1) || IsSingular(0) && IsSingular(2));
        public Brep? ToBrep() => Brep.FromFaces(new[] { (Surface)Copy() });
        /// <summary>The surface as brep faces: split where it has kinks.</summary>
        internal virtual IEnumerable<Surface> SplitAtKinks() => new[] { this };

        private static readonly double[] Gx = { -0.9061798459386640, -0.5384693101056831, 0, 0.5384693101056831, 0.9061798459386640 };
        private static readonly double[] Gw = { 0.2369268850561891, 0.4786286704993665, 0.5688888888888889, 0.4786286704993665, 0.2369268850561891 };
        /// <summary>Gauss points over the domain: point and oriented area element (normal times area).</summary>
        internal IEnumerable<(Point3d P, Vector3d dA)> Quadrature()
        {
            var us = Params(0, 4); var vs = Params(1, 4);
            for (int i = 0; i + 1 < us.Count; i++)
                for (int j = 0; j + 1 < vs.Count; j++)
                {
                    double hu = (us[i + 1] - us[i]) / 2, hv = (vs[j + 1] - vs[j]) / 2;
                    for (int a = 0; a < 5; a++)
                        for (int b = 0; b < 5; b++)
                        {
                            double u = us[i] + hu * (1 + Gx[a]), v = vs[j] + hv * (1 + Gx[b]);
                            var (su, sv) = Derivatives(u, v);
                            yield return (PointAt(u, v), Vector3d.CrossProduct(su, sv) * (Gw[a] * Gw[b] * hu * hv));
                        }
                }
        }

        public static Surface? CreateExtrusion(Curve profile, Vector3d direction) =>
            direction.IsTiny() ? null : new Extrusion(profile.DuplicateCurve(), new LineCurve(Point3d.Origin, (Point3d)direction));
        public static Surface? CreateExtrusionToPoint(Curve profile, Point3d apexPoint) =>
            new LoftSurface(new List<Curve> { profile.DuplicateCurve(), new LineCurve(apexPoint, apexPoint) });
    }

    public class PlaneSurface : Surface
    {
        private Point3d _o;          // point at (x.T0, y.T0)
        private Vector3d _dx, _dy;   // per unit of parameter
        private Interval _x, _y;
        public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents)
        {
            _x = xExtents; _y = yExtents;
            _o = plane.PointAt(xExtents.T0, yExtents.T0); _dx = plane.XAxis; _dy = plane.YAxis;
        }
        private PlaneSurface(PlaneSurface s) { _o = s._o; _dx = s._dx; _dy = s._dy; _x = s._x; _y = s._y; }
        public override Interval Domain(int direction) => direction == 0 ? _x : _y;
        public override Point3d PointAt(double u, double v) => _o + (u - _x.T0) * _dx + (v - _y.T0) * _dy;
        internal override double[] Breaks(int direction) => direction == 0 ? new[] { _x.T0, _x.T1 } : new[] { _y.T0, _y.T1 };
        internal override int Degree(int direction) => 1;
        public override Vector3d NormalAt(double u, double v) => Vector3d.CrossProduct(_dx, _dy).Unit();
        internal override (Vector3d su, Vector3d sv) Derivatives(double u, double v) => (_dx, _dy);
        public override bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            // Least squares in the (possibly sheared) parameter axes, clamped to the domain.
            var d = testPoint - _o;
            double a = _dx * _dx, b = _dx * _dy, c = _dy * _dy, det = a * c - b * b;
            u = _x.T0 + (c * (d * _dx) - b * (d * _dy)) / det;
            v = _y.T0 + (a * (d * _dy) - b * (d * _dx)) / det;
            u = Math.Clamp(u, _x.Min, _x.Max); v = Math.Clamp(v, _y.Min, _y.Max);
            return det > 0;
        }
        public override bool TryGetPlane(out Plane plane, double tolerance) { plane = new Plane(PointAt(_x.Mid, _y.Mid), _dx, _dy); return true; }
        internal override Curve Boundary(int side) => side switch
        {
            0 => new LineCurve(PointAt(_x.T0, _y.T0), PointAt(_x.T1, _y.T0)),
            1 => new LineCurve(PointAt(_x.T1, _y.T0), PointAt(_x.T1, _y.T1)),
            2 => new LineCurve(PointAt(_x.T1, _y.T1), PointAt(_x.T0, _y.T1)),
            _ => new LineCurve(PointAt(_x.T0, _y.T1), PointAt(_x.T0, _y.T0)),
        };
        internal override void Apply(Func<Point3d, Point3d> map) { var o = map(_o); _dx = map(_o + _dx) - o; _dy = map(_o + _dy) - o; _o = o; }
        internal override GeometryBase Copy() => new PlaneSurface(this);
        /// <summary>The same rectangle as a degree-1 NURBS patch through its four corners.</summary>
        internal NurbsSurface ToBilinear() => new(1, 1,
            new[,] { { PointAt(_x.T0, _y.T0), PointAt(_x.T0, _y.T1) }, { PointAt(_x.T1, _y.T0), PointAt(_x.T1, _y.T1) } },
            new double[,] { { 1, 1 }, { 1, 1 } }, new[] { _x.T0, _x.T0, _x.T1, _x.T1 }, new[] { _y.T0, _y.T0, _y.T1, _y.T1 });
    }

    public class ClippingPlaneSurface : PlaneSurface
    {
        public ClippingPlaneSurface(Plane plane, Interval x, Interval y) : base(plane, x, y) { }
        public override ObjectType ObjectType => ObjectType.ClipPlane;
    }

    public class NurbsSurface : Surface
    {
        internal int Pu, Pv;
        internal Point3d[,] Cv;
        internal double[,] W;
        internal double[] U, V;
        internal NurbsSurface(int pu, int pv, Point3d[,] cv, double[,] w, double[] u, double[] v) { Pu = pu; Pv = pv; Cv = cv; W = w; U = u; V = v; }
        private int Nu => Cv.GetLength(0);
        private int Nv => Cv.GetLength(1);
        public override Interval Domain(int direction) => direction == 0 ? new(U[Pu], U[Nu]) : new(V[Pv], V[Nv]);
        internal override double[] Breaks(int direction) => direction == 0
            ? U.Skip(Pu).Take(Nu - Pu + 1).Distinct().ToArray() : V.Skip(Pv).Take(Nv - Pv + 1).Distinct().ToArray();
        internal override int Degree(int direction) => direction == 0 ? Pu : Pv;
        public override Point3d PointAt(double u, double v)
        {
            int su = NurbsMath.Span(U, Pu, Nu, u), sv = NurbsMath.Span(V, Pv, Nv, v);
            var bu = NurbsMath.Basis(U, Pu, su, u);
            var bv = NurbsMath.Basis(V, Pv, sv, v);
            double x = 0, y = 0, z = 0, w = 0;
            for (int i = 0; i <= Pu; i++)
                for (int j = 0; j <= Pv; j++)
                {
                    int a = su - Pu + i, b = sv - Pv + j;
                    double c = bu[i] * bv[j] * W[a, b];
                    x += c * Cv[a, b].X; y += c * Cv[a, b].Y; z += c * Cv[a, b].Z; w += c;
                }
            return new Point3d(x / w, y / w, z / w);
        }
        internal override Curve Boundary(int side)
        {
            bool alongU = side % 2 == 0;
            int fixedIndex = side is 1 ? Nu - 1 : side is 2 ? Nv - 1 : 0;
            int n = alongU ? Nu : Nv;
            var cv = new Point3d[n]; var w = new double[n];
            for (int k = 0; k < n; k++)
            {
                cv[k] = alongU ? Cv[k, fixedIndex] : Cv[fixedIndex, k];
                w[k] = alongU ? W[k, fixedIndex] : W[fixedIndex, k];
            }
            var c = new NurbsCurve(alongU ? Pu : Pv, cv, w, (double[])(alongU ? U : V).Clone());
            if (side >= 2) c.Reverse();
            return c;
        }
        internal override void Apply(Func<Point3d, Point3d> map)
        {
            for (int i = 0; i < Nu; i++) for (int j = 0; j < Nv; j++) Cv[i, j] = map(Cv[i, j]);
        }
        internal override GeometryBase Copy() => new NurbsSurface(Pu, Pv, (Point3d[,])Cv.Clone(), (double[,])W.Clone(), (double[])U.Clone(), (double[])V.Clone());

        /// <summary>Exact revolve of a NURBS profile about an axis: rational circle in u, the profile in v.</summary>
        internal static NurbsSurface Revolve(NurbsCurve profile, Point3d axisPoint, Vector3d axis, double startAngle, double angle)
        {
            var z = axis.Unit();
            var arc = NurbsMath.Arc(Plane.WorldXY, 1, 1, startAngle, angle);
            int nu = arc.Cv.Length, nv = profile.Cv.Length;
            var cv = new Point3d[nu, nv];
            var w = new double[nu, nv];
            for (int j = 0; j < nv; j++)
            {
                var p = profile.Cv[j];
                var o = axisPoint + ((p - axisPoint) * z) * z;
                Vector3d r = p - o, s = Vector3d.CrossProduct(z, r);
                for (int i = 0; i < nu; i++) { cv[i, j] = o + arc.Cv[i].X * r + arc.Cv[i].Y * s; w[i, j] = arc.W[i] * profile.W[j]; }
            }
            return new NurbsSurface(2, profile.P, cv, w, arc.U, profile.U);
        }

        public static NurbsSurface? CreateFromSphere(Sphere sphere)
        {
            var p = sphere.EquatorialPlane;
            var meridian = NurbsMath.Arc(new Plane(p.Origin, p.XAxis, p.ZAxis), sphere.Radius, sphere.Radius, -Math.PI / 2, Math.PI);
            return sphere.IsValid ? Revolve(meridian, p.Origin, p.ZAxis, 0, 2 * Math.PI) : null;
        }
        public static NurbsSurface? CreateFromCylinder(Cylinder cylinder)
        {
            var p = cylinder.BaseCircle.Plane;
            var start = p.Origin + p.XAxis * cylinder.Radius;
            var line = new LineCurve(start, start + p.ZAxis * cylinder.TotalHeight).ToNurbsCurve();
            return cylinder.IsValid ? Revolve(line, p.Origin, p.ZAxis, 0, 2 * Math.PI) : null;
        }
        public static NurbsSurface? CreateFromCone(Cone cone)
        {
            var p = cone.Plane;
            var line = new LineCurve(p.Origin, cone.BasePoint + p.XAxis * cone.Radius).ToNurbsCurve();
            return cone.IsValid ? Revolve(line, p.Origin, p.ZAxis, 0, 2 * Math.PI) : null;
        }
        public static NurbsSurface? CreateFromTorus(Torus torus)
        {
            var p = torus.Plane;
            var tube = NurbsMath.Arc(new Plane(p.Origin + p.XAxis * torus.MajorRadius, p.XAxis, p.ZAxis), torus.MinorRadius, torus.MinorRadius, 0, 2 * Math.PI);
            return torus.IsValid ? Revolve(tube, p.Origin, p.ZAxis, 0, 2 * Math.PI) : null;
        }
    }

    public class RevSurface : Surface
    {
        private NurbsSurface _n;
        internal RevSurface(NurbsSurface n) { _n = n; }
        public override Interval Domain(int direction) => _n.Domain(direction);
        public override Point3d PointAt(double u, double v) => _n.PointAt(u, v);
        internal override double[] Breaks(int direction) => _n.Breaks(direction);
        internal override int Degree(int direction) => _n.Degree(direction);
        internal override Curve Boundary(int side) => _n.Boundary(side);
        internal override void Apply(Func<Point3d, Point3d> map) => _n.Apply(map);
        internal override GeometryBase Copy() => new RevSurface((NurbsSurface)_n.Copy());
        public static RevSurface? Create(Curve revoluteCurve, Line axisOfRevolution, double startAngleRadians, double endAngleRadians)
        {
            if (!axisOfRevolution.IsValid || endAngleRadians <= startAngleRadians) return null;
            return new RevSurface(NurbsSurface.Revolve(revoluteCurve.ToNurbsCurve(), axisOfRevolution.From, axisOfRevolution.Direction,
                startAngleRadians, Math.Min(endAngleRadians - startAngleRadians, 2 * Math.PI)));
        }
    }

    /// <summary>A profile swept by translation along a path curve (a straight path is an extrusion).</summary>
    public class Extrusion : Surface
    {
        private readonly Curve _profile, _path;
        internal Extrusion(Curve profile, Curve path) { _profile = profile; _path = path; }
        public override ObjectType ObjectType => ObjectType.Extrusion;
        /// <summary>
        /// Fixed at 1 in this stub, whereas in RhinoCommon the count includes the outer profile and
        /// any inner hole profiles.
        /// </summary>
        public int ProfileCount => 1;
        public override Interval Domain(int direction) => direction == 0 ? _profile.Domain : _path.Domain;
        public override Point3d PointAt(double u, double v) => _profile.PointAt(u) + (_path.PointAt(v) - _path.PointAtStart);
        internal override double[] Breaks(int direction) => direction == 0 ? _profile.Breaks() : _path.Breaks();
        internal override int Degree(int direction) => direction == 0 ? _profile.Degree : _path.Degree;
        internal override Curve Boundary(int side)
        {
            Curve c = side % 2 == 0 ? _profile.DuplicateCurve() : _path.DuplicateCurve();
            var shift = side switch { 0 => Vector3d.Zero, 2 => _path.PointAtEnd - _path.PointAtStart, 1 => _profile.PointAtEnd - _path.PointAtStart, _ => _profile.PointAtStart - _path.PointAtStart };
            c.Translate(shift);
            if (side >= 2) c.Reverse();
            return c;
        }
        internal override void Apply(Func<Point3d, Point3d> map)
        {
            // The path is a set of offsets, so it moves with the linear part of the map only.
            var o = map(Point3d.Origin);
            _profile.Apply(map);
            _path.Apply(p => (Point3d)(map(p) - o));
        }
        internal override GeometryBase Copy() => new Extrusion(_profile.DuplicateCurve(), _path.DuplicateCurve());
        internal override IEnumerable<Surface> SplitAtKinks() =>
            BrepFace.Pieces(_profile).SelectMany(p => BrepFace.Pieces(_path).Select(r => (Surface)new Extrusion(p, r)));
    }

    /// <summary>Stand-in loft: straight (ruled) sections between consecutive curves at matching normalised parameters.</summary>
    internal class LoftSurface : Surface
    {
        private readonly List<Curve> _curves;
        internal LoftSurface(List<Curve> curves) { _curves = curves; }
        public override Interval Domain(int direction) => direction == 0 ? new Interval(0, 1) : new Interval(0, _curves.Count - 1);
        private static Point3d At(Curve c, double s) => c.PointAt(c.Domain.ParameterAt(s));
        public override Point3d PointAt(double u, double v)
        {
            int i = Math.Clamp((int)Math.Floor(v), 0, _curves.Count - 2);
            Point3d a = At(_curves[i], u), b = At(_curves[i + 1], u);
            return a + (b - a) * (v - i);
        }
        internal override double[] Breaks(int direction) => direction == 0
            ? _curves.SelectMany(c => c.Breaks().Select(c.Domain.NormalizedParameterAt)).Append(0).Append(1).Select(t => Math.Round(t, 12)).Distinct().OrderBy(t => t).ToArray()
            : Enumerable.Range(0, _curves.Count).Select(i => (double)i).ToArray();
        internal override int Degree(int direction) => direction == 0 ? _curves.Max(c => c.Degree) : 1;
        internal override Curve Boundary(int side)
        {
            Curve c = side switch
            {
                0 => _curves[0].DuplicateCurve(),
                2 => _curves[^1].DuplicateCurve(),
                1 => new PolylineCurve(_curves.Select(k => k.PointAtEnd)),
                _ => new PolylineCurve(_curves.Select(k => k.PointAtStart)),
            };
            if (side >= 2) c.Reverse();
            return c;
        }
        internal override void Apply(Func<Point3d, Point3d> map) { foreach (var c in _curves) c.Apply(map); }
        internal override GeometryBase Copy() => new LoftSurface(_curves.Select(c => c.DuplicateCurve()).ToList());
    }
}
