// Stand-in for RhinoCommon's value types (Rhino CAD host): points, vectors, intervals, boxes,
// planes and 4x4 transforms, written from what DalnoRel calls. The math is real.
namespace Rhino
{
    public static class RhinoMath
    {
        public const double ZeroTolerance = 2.3283064365386963e-10;
        public const double UnsetValue = -1.23432101234321e+308;
        public const double SqrtEpsilon = 1.490116119385e-8;
        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
        public static double ToDegrees(double radians) => radians * 180.0 / Math.PI;
        public static bool IsValidDouble(double x) => x != UnsetValue && double.IsFinite(x);
    }
}

namespace Rhino.Geometry
{
    public enum PlaneFitResult { Success, Inconsistent, Failure }
    public enum TransformRigidType { NotRigid = 0, Rigid = 1, RigidReversing = -1 }
    public enum TransformSimilarityType { NotSimilarity = 0, OrientationPreserving = 1, OrientationReversing = -1 }

    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Point3f
    {
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public bool IsValid => float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Z);
        public static implicit operator Point3d(Point3f p) => new(p.X, p.Y, p.Z);
        public override string ToString() => $"{X},{Y},{Z}";
    }

    public struct Vector3f
    {
        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public bool IsValid => float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Z);
        public static implicit operator Vector3d(Vector3f v) => new(v.X, v.Y, v.Z);
    }

    public struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(Point3f p) : this(p.X, p.Y, p.Z) { }
        public Point3d(Vector3d v) : this(v.X, v.Y, v.Z) { }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Point3d Origin => new(0, 0, 0);
        public static Point3d Unset => new(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        /// <summary>
        /// Any index other than 0 or 1 gives Z in this stub, unlike RhinoCommon, whose Point3d
        /// indexer throws IndexOutOfRangeException for an index outside 0 to 2. This indexer is
        /// also read-only here.
        /// </summary>
        public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;
        public double DistanceTo(Point3d o) => (this - o).Length;
        public double DistanceToSquared(Point3d o) => (this - o).SquareLength;
        public void Transform(Transform x) => this = x * this;
        public static Point3d operator +(Point3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator +(Point3d a, Point3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator -(Point3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator -(Point3d a) => new(-a.X, -a.Y, -a.Z);
        public static Point3d operator *(Point3d a, double s) => new(a.X * s, a.Y * s, a.Z * s);
        public static Point3d operator *(double s, Point3d a) => new(a.X * s, a.Y * s, a.Z * s);
        public static Point3d operator /(Point3d a, double s) => new(a.X / s, a.Y / s, a.Z / s);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public static explicit operator Vector3d(Point3d p) => new(p.X, p.Y, p.Z);
        public static explicit operator Point3f(Point3d p) => new((float)p.X, (float)p.Y, (float)p.Z);
        public bool Equals(Point3d o) => this == o;
        public override bool Equals(object? o) => o is Point3d p && this == p;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"{X},{Y},{Z}";
    }

    public struct Vector3d : IEquatable<Vector3d>
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Vector3d Zero => new(0, 0, 0);
        public static Vector3d XAxis => new(1, 0, 0);
        public static Vector3d YAxis => new(0, 1, 0);
        public static Vector3d ZAxis => new(0, 0, 1);
        public static Vector3d Unset => new(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double SquareLength => X * X + Y * Y + Z * Z;
        public bool IsZero => X == 0 && Y == 0 && Z == 0;
        public bool IsTiny(double tol) => Math.Abs(X) <= tol && Math.Abs(Y) <= tol && Math.Abs(Z) <= tol;
        public bool IsTiny() => IsTiny(RhinoMath.ZeroTolerance);
        public bool Unitize() { double l = Length; if (!IsValid || l <= 0) return false; X /= l; Y /= l; Z /= l; return true; }
        public void Transform(Transform x) =>
            this = new(x.M00 * X + x.M01 * Y + x.M02 * Z, x.M10 * X + x.M11 * Y + x.M12 * Z, x.M20 * X + x.M21 * Y + x.M22 * Z);
        public bool PerpendicularTo(Vector3d v)
        {
            var a = Math.Abs(v.X) <= Math.Abs(v.Y) && Math.Abs(v.X) <= Math.Abs(v.Z) ? XAxis : Math.Abs(v.Y) <= Math.Abs(v.Z) ? YAxis : ZAxis;
            this = CrossProduct(v, a);
            return !IsZero;
        }
        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            double l = a.Length * b.Length;
            return l <= 0 ? RhinoMath.UnsetValue : Math.Acos(Math.Clamp(a * b / l, -1, 1));
        }
        public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new(-a.X, -a.Y, -a.Z);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator *(Vector3d a, double s) => new(a.X * s, a.Y * s, a.Z * s);
        public static Vector3d operator *(double s, Vector3d a) => new(a.X * s, a.Y * s, a.Z * s);
        public static Vector3d operator /(Vector3d a, double s) => new(a.X / s, a.Y / s, a.Z / s);
        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
        public static explicit operator Point3d(Vector3d v) => new(v.X, v.Y, v.Z);
        public static explicit operator Vector3f(Vector3d v) => new((float)v.X, (float)v.Y, (float)v.Z);
        public bool Equals(Vector3d o) => this == o;
        public override bool Equals(object? o) => o is Vector3d v && this == v;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"{X},{Y},{Z}";
        internal Vector3d Unit() { var v = this; v.Unitize(); return v; }
    }

    public struct Interval
    {
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public double T0 { get; set; }
        public double T1 { get; set; }
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        public double Mid => (T0 + T1) / 2;
        public double Length => T1 - T0;
        public bool IsValid => RhinoMath.IsValidDouble(T0) && RhinoMath.IsValidDouble(T1);
        public double ParameterAt(double normalized) => T0 + normalized * (T1 - T0);
        public double NormalizedParameterAt(double t) => T1 == T0 ? 0 : (t - T0) / (T1 - T0);
        public bool IncludesParameter(double t) => t >= Min && t <= Max;
        public override string ToString() => $"{T0},{T1}";
    }

    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public BoundingBox(IEnumerable<Point3d> points) { this = Empty; foreach (var p in points) Union(p); }
        public Point3d Min { get; set; }
        public Point3d Max { get; set; }
        public static BoundingBox Empty => new(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        public static BoundingBox Unset => new(Point3d.Unset, Point3d.Unset);
        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Point3d Center => new((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);
        public Vector3d Diagonal => Max - Min;
        /// <summary>Number of box dimensions not longer than the tolerance (0 = a real box).</summary>
        public int IsDegenerate(double tolerance)
        {
            if (!IsValid) return 4;
            var d = Diagonal;
            return (d.X <= tolerance ? 1 : 0) + (d.Y <= tolerance ? 1 : 0) + (d.Z <= tolerance ? 1 : 0);
        }
        public Point3d[] GetCorners()
        {
            Point3d a = Min, b = Max;
            return new[]
            {
                new Point3d(a.X, a.Y, a.Z), new Point3d(b.X, a.Y, a.Z), new Point3d(b.X, b.Y, a.Z), new Point3d(a.X, b.Y, a.Z),
                new Point3d(a.X, a.Y, b.Z), new Point3d(b.X, a.Y, b.Z), new Point3d(b.X, b.Y, b.Z), new Point3d(a.X, b.Y, b.Z),
            };
        }
        public void Inflate(double amount) => Inflate(amount, amount, amount);
        public void Inflate(double x, double y, double z)
        {
            if (!IsValid) return;
            Min = new Point3d(Min.X - x, Min.Y - y, Min.Z - z);
            Max = new Point3d(Max.X + x, Max.Y + y, Max.Z + z);
        }
        public void Union(Point3d p)
        {
            if (!p.IsValid) return;
            if (!IsValid) { Min = p; Max = p; return; }
            Min = new Point3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
            Max = new Point3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
        }
        public void Union(BoundingBox b) { if (!b.IsValid) return; Union(b.Min); Union(b.Max); }
        public static BoundingBox Intersection(BoundingBox a, BoundingBox b)
        {
            if (!a.IsValid || !b.IsValid) return Empty;
            var r = new BoundingBox(
                new Point3d(Math.Max(a.Min.X, b.Min.X), Math.Max(a.Min.Y, b.Min.Y), Math.Max(a.Min.Z, b.Min.Z)),
                new Point3d(Math.Min(a.Max.X, b.Max.X), Math.Min(a.Max.Y, b.Max.Y), Math.Min(a.Max.Z, b.Max.Z)));
            return r.IsValid ? r : Empty;
        }
        public Point3d PointAt(double tx, double ty, double tz) =>
            new(Min.X + tx * (Max.X - Min.X), Min.Y + ty * (Max.Y - Min.Y), Min.Z + tz * (Max.Z - Min.Z));
        public bool Transform(Transform x)
        {
            if (!IsValid) return false;
            var b = Empty;
            foreach (var c in GetCorners()) b.Union(x * c);
            this = b;
            return true;
        }
        public override string ToString() => $"{Min} - {Max}";
    }

    public struct Plane
    {
        private Vector3d _x, _y, _z;
        public Plane(Point3d origin, Vector3d normal)
        {
            Origin = origin;
            _z = normal.Unit();
            _x = default; _x.PerpendicularTo(_z); _x.Unitize();
            _y = Vector3d.CrossProduct(_z, _x);
        }
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Origin = origin;
            _x = xDirection.Unit();
            _z = Vector3d.CrossProduct(xDirection, yDirection).Unit();
            _y = Vector3d.CrossProduct(_z, _x);
        }
        public Plane(Point3d origin, Point3d xPoint, Point3d yPoint) : this(origin, xPoint - origin, yPoint - origin) { }
        public Point3d Origin { get; set; }
        public Vector3d XAxis { get => _x; set => _x = value; }
        public Vector3d YAxis { get => _y; set => _y = value; }
        public Vector3d ZAxis { get => _z; set => _z = value; }
        public Vector3d Normal => _z;
        public static Plane WorldXY => new(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public static Plane Unset => new() { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset };
        public bool IsValid => Origin.IsValid && _z.IsValid && Math.Abs(_x.Length - 1) < 1e-8 && Math.Abs(_y.Length - 1) < 1e-8
            && Math.Abs(_z.Length - 1) < 1e-8 && Math.Abs(_x * _y) < 1e-8;
        public Point3d PointAt(double u, double v) => Origin + u * _x + v * _y;
        public Point3d PointAt(double u, double v, double w) => Origin + u * _x + v * _y + w * _z;
        public bool ClosestParameter(Point3d p, out double s, out double t) { var d = p - Origin; s = d * _x; t = d * _y; return true; }
        public double DistanceTo(Point3d p) => (p - Origin) * _z;
        /// <summary>Local (x, y, z) coordinates of a world point.</summary>
        internal Point3d ToLocal(Point3d p) { var d = p - Origin; return new Point3d(d * _x, d * _y, d * _z); }
        public bool Transform(Transform x)
        {
            var o = x * Origin;
            var px = x * (Origin + _x); var py = x * (Origin + _y);
            this = new Plane(o, px - o, py - o);
            return IsValid;
        }
        public bool Rotate(double angle, Vector3d axis, Point3d center) => Transform(Geometry.Transform.Rotation(angle, axis, center));
        public bool Rotate(double angle, Vector3d axis) => Rotate(angle, axis, Origin);
        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane)
        {
            var pts = points.ToList();
            plane = Unset;
            if (pts.Count < 3) return PlaneFitResult.Failure;
            var c = Point3d.Origin;
            foreach (var p in pts) c += (Vector3d)p;
            c /= pts.Count;
            var m = new double[3, 3];
            foreach (var p in pts) { var d = p - c; for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) m[i, j] += d.Get(i) * d.Get(j); }
            Geometry.Transform.Eigen(m, out var values, out var vectors);
            int k = values[0] <= values[1] && values[0] <= values[2] ? 0 : values[1] <= values[2] ? 1 : 2;
            var n = new Vector3d(vectors[0, k], vectors[1, k], vectors[2, k]);
            if (n.IsTiny()) return PlaneFitResult.Failure;
            int big = (k + 1) % 3;
            plane = new Plane(c, new Vector3d(vectors[0, big], vectors[1, big], vectors[2, big]), Vector3d.CrossProduct(n, new Vector3d(vectors[0, big], vectors[1, big], vectors[2, big])));
            return PlaneFitResult.Success;
        }
    }

    internal static class VectorIndex
    {
        public static double Get(this Vector3d v, int i) => i == 0 ? v.X : i == 1 ? v.Y : v.Z;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
    public struct Transform
    {
        // Fields in row order, so the indexer can address them as one block.
        public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;

        public Transform(double diagonal) : this() { M00 = M11 = M22 = M33 = diagonal; }

        /// <summary>
        /// The index row * 4 + col is not bounds-checked in this stub, so a row or column outside 0
        /// to 3 reads or writes memory past the struct. RhinoCommon's Transform indexer throws
        /// IndexOutOfRangeException instead.
        /// </summary>
        public double this[int row, int col]
        {
            get => System.Runtime.CompilerServices.Unsafe.Add(ref M00, row * 4 + col);
            set => System.Runtime.CompilerServices.Unsafe.Add(ref M00, row * 4 + col) = value;
        }

        public static Transform Identity => new(1);
        public static Transform ZeroTransformation => new(0);
        /// <summary>
        /// Only the four diagonal entries hold UnsetValue here and the other twelve are zero,
        /// unlike RhinoCommon, whose Transform.Unset has all sixteen entries set to UnsetValue.
        /// IsValid still reports false, because the diagonal entries fail the check.
        /// </summary>
        public static Transform Unset => new(RhinoMath.UnsetValue);
        public bool IsValid
        {
            get { for (int i = 0; i < 16; i++) if (!RhinoMath.IsValidDouble(this[i / 4, i % 4])) return false; return true; }
        }
        public bool IsIdentity
        {
            get { for (int i = 0; i < 16; i++) if (this[i / 4, i % 4] != (i % 5 == 0 ? 1 : 0)) return false; return true; }
        }
        /// <summary>
        /// Only the upper-left 3x3 block is used, unlike RhinoCommon, which takes the determinant
        /// of the whole 4x4 matrix. The two agree when the bottom row is 0, 0, 0, 1, but not for
        /// projective transforms.
        /// </summary>
        public double Determinant => M00 * (M11 * M22 - M12 * M21) - M01 * (M10 * M22 - M12 * M20) + M02 * (M10 * M21 - M11 * M20);

        public static Transform Translation(Vector3d v) => Translation(v.X, v.Y, v.Z);
        public static Transform Translation(double dx, double dy, double dz) { var t = Identity; t.M03 = dx; t.M13 = dy; t.M23 = dz; return t; }
        public static Transform Rotation(double angle, Vector3d axis, Point3d center)
        {
            if (!axis.Unitize()) return Unset;
            double c = Math.Cos(angle), s = Math.Sin(angle), k = 1 - c, x = axis.X, y = axis.Y, z = axis.Z;
            var r = Identity;
            r.M00 = c + x * x * k; r.M01 = x * y * k - z * s; r.M02 = x * z * k + y * s;
            r.M10 = y * x * k + z * s; r.M11 = c + y * y * k; r.M12 = y * z * k - x * s;
            r.M20 = z * x * k - y * s; r.M21 = z * y * k + x * s; r.M22 = c + z * z * k;
            return Translation((Vector3d)center) * r * Translation(-(Vector3d)center);
        }
        public static Transform Scale(Point3d anchor, double factor) => Scale(new Plane(anchor, Vector3d.XAxis, Vector3d.YAxis), factor, factor, factor);
        public static Transform Scale(Plane plane, double x, double y, double z)
        {
            var s = Identity; s.M00 = x; s.M11 = y; s.M22 = z;
            return PlaneToPlane(Plane.WorldXY, plane) * s * PlaneToPlane(plane, Plane.WorldXY);
        }
        public static Transform Mirror(Plane plane) => Mirror(plane.Origin, plane.Normal);
        public static Transform Mirror(Point3d point, Vector3d normal)
        {
            var n = normal.Unit();
            var m = Identity;
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) m[i, j] -= 2 * n.Get(i) * n.Get(j);
            return Translation((Vector3d)point) * m * Translation(-(Vector3d)point);
        }
        public static Transform PlaneToPlane(Plane from, Plane to)
        {
            var a = Identity; // world -> from-local
            var b = Identity; // to-local -> world
            for (int i = 0; i < 3; i++)
            {
                a[0, i] = from.XAxis.Get(i); a[1, i] = from.YAxis.Get(i); a[2, i] = from.ZAxis.Get(i);
                b[i, 0] = to.XAxis.Get(i); b[i, 1] = to.YAxis.Get(i); b[i, 2] = to.ZAxis.Get(i); b[i, 3] = to.Origin[i];
            }
            return b * a * Translation(-(Vector3d)from.Origin);
        }

        public static Transform operator *(Transform a, Transform b)
        {
            var r = new Transform();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
            return r;
        }
        public static Point3d operator *(Transform m, Point3d p)
        {
            double w = m.M30 * p.X + m.M31 * p.Y + m.M32 * p.Z + m.M33;
            if (w == 0) w = 1;
            return new Point3d((m.M00 * p.X + m.M01 * p.Y + m.M02 * p.Z + m.M03) / w,
                (m.M10 * p.X + m.M11 * p.Y + m.M12 * p.Z + m.M13) / w, (m.M20 * p.X + m.M21 * p.Y + m.M22 * p.Z + m.M23) / w);
        }
        public static Vector3d operator *(Transform m, Vector3d v) { v.Transform(m); return v; }

        public Transform Transpose()
        {
            var r = new Transform();
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) r[i, j] = this[j, i];
            return r;
        }

        public bool TryGetInverse(out Transform inverse)
        {
            // Gauss-Jordan elimination with partial pivoting on the 4x4 matrix.
            var a = this; inverse = Identity;
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                if (Math.Abs(a[p, c]) < 1e-14) { inverse = ZeroTransformation; return false; }
                for (int j = 0; j < 4; j++) { (a[c, j], a[p, j]) = (a[p, j], a[c, j]); (inverse[c, j], inverse[p, j]) = (inverse[p, j], inverse[c, j]); }
                double d = a[c, c];
                for (int j = 0; j < 4; j++) { a[c, j] /= d; inverse[c, j] /= d; }
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    double f = a[r, c];
                    for (int j = 0; j < 4; j++) { a[r, j] -= f * a[c, j]; inverse[r, j] -= f * inverse[c, j]; }
                }
            }
            return true;
        }

        private bool IsAffine => M30 == 0 && M31 == 0 && M32 == 0 && M33 == 1;
        private Transform Linear() { var l = this; l.M03 = l.M13 = l.M23 = 0; return l; }

        public TransformSimilarityType SimilarityType
        {
            get
            {
                if (!IsAffine) return TransformSimilarityType.NotSimilarity;
                var l = Linear();
                double det = l.Determinant;
                if (Math.Abs(det) < 1e-14) return TransformSimilarityType.NotSimilarity;
                double s = Math.Cbrt(Math.Abs(det));
                var q = l.Transpose() * l;
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++)
                        if (Math.Abs(q[i, j] - (i == j ? s * s : 0)) > 1e-9 * Math.Max(1, s * s)) return TransformSimilarityType.NotSimilarity;
                return det > 0 ? TransformSimilarityType.OrientationPreserving : TransformSimilarityType.OrientationReversing;
            }
        }

        public TransformRigidType DecomposeRigid(out Vector3d translation, out Transform rotation, double tolerance)
        {
            translation = new Vector3d(M03, M13, M23);
            rotation = Linear();
            if (!IsAffine) return TransformRigidType.NotRigid;
            var q = rotation.Transpose() * rotation;
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    if (Math.Abs(q[i, j] - (i == j ? 1 : 0)) > tolerance) return TransformRigidType.NotRigid;
            return rotation.Determinant > 0 ? TransformRigidType.Rigid : TransformRigidType.RigidReversing;
        }

        public bool DecomposeAffine(out Vector3d translation, out Transform linear)
        {
            translation = new Vector3d(M03, M13, M23);
            linear = Linear();
            return IsAffine;
        }

        /// <summary>this = Translation * rotation * orthogonal * diagonal * orthogonal^T (polar, then spectral, decomposition).</summary>
        public bool DecomposeAffine(out Vector3d translation, out Transform rotation, out Transform orthogonal, out Vector3d diagonal)
        {
            translation = new Vector3d(M03, M13, M23);
            rotation = orthogonal = Identity; diagonal = new Vector3d(1, 1, 1);
            var l = Linear();
            if (!IsAffine || Math.Abs(l.Determinant) < 1e-14) return false;
            var r = l;
            for (int it = 0; it < 100; it++)
            {
                r.TryGetInverse(out var inv);
                var next = new Transform(1);
                var invT = inv.Transpose();
                for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) next[i, j] = (r[i, j] + invT[i, j]) / 2;
                double change = 0;
                for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) change += Math.Abs(next[i, j] - r[i, j]);
                r = next;
                if (change < 1e-15) break;
            }
            rotation = r;
            var s = r.Transpose() * l;
            var m = new double[3, 3];
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) m[i, j] = (s[i, j] + s[j, i]) / 2;
            Eigen(m, out var values, out var vectors);
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) orthogonal[i, j] = vectors[i, j];
            diagonal = new Vector3d(values[0], values[1], values[2]);
            return true;
        }

        /// <summary>Jacobi eigen decomposition of a symmetric 3x3 matrix; eigenvectors are the columns.</summary>
        internal static void Eigen(double[,] a, out double[] values, out double[,] vectors)
        {
            a = (double[,])a.Clone();
            vectors = new double[3, 3] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            for (int sweep = 0; sweep < 50; sweep++)
            {
                double off = Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]);
                if (off < 1e-15) break;
                for (int p = 0; p < 2; p++)
                    for (int q = p + 1; q < 3; q++)
                    {
                        if (Math.Abs(a[p, q]) < 1e-300) continue;
                        double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                        double t = Math.Sign(theta == 0 ? 1 : theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                        double c = 1 / Math.Sqrt(t * t + 1), s = t * c;
                        for (int k = 0; k < 3; k++) { double akp = a[k, p], akq = a[k, q]; a[k, p] = c * akp - s * akq; a[k, q] = s * akp + c * akq; }
                        for (int k = 0; k < 3; k++) { double apk = a[p, k], aqk = a[q, k]; a[p, k] = c * apk - s * aqk; a[q, k] = s * apk + c * aqk; }
                        for (int k = 0; k < 3; k++)
                        {
                            double vkp = vectors[k, p], vkq = vectors[k, q];
                            vectors[k, p] = c * vkp - s * vkq; vectors[k, q] = s * vkp + c * vkq;
                        }
                    }
            }
            values = new[] { a[0, 0], a[1, 1], a[2, 2] };
        }
    }

    public struct Line
    {
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Line(Point3d start, Vector3d span) : this(start, start + span) { }
        public Point3d From { get; set; }
        public Point3d To { get; set; }
        public Vector3d Direction => To - From;
        public double Length => Direction.Length;
        public bool IsValid => From.IsValid && To.IsValid && From != To;
        public BoundingBox BoundingBox => new(new[] { From, To });
        public Point3d PointAt(double t) => From + t * Direction;
        public double ClosestParameter(Point3d p) { double l2 = Direction.SquareLength; return l2 <= 0 ? 0 : (p - From) * Direction / l2; }
        public Point3d ClosestPoint(Point3d p, bool limitToFiniteSegment)
        {
            double t = ClosestParameter(p);
            return PointAt(limitToFiniteSegment ? Math.Clamp(t, 0, 1) : t);
        }
        public void Flip() => (From, To) = (To, From);
    }
}
