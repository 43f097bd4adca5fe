// Stand-in for RhinoCommon's space morphs (Rhino CAD host). Each morph maps points by its own
// real formula; Morph moves the points a geometry is defined by (control points, vertices,
// corners) through that map, which is how the stand-in deforms curves, surfaces and meshes.
namespace Rhino.Geometry
{
    public abstract class SpaceMorph
    {
        public double Tolerance { get; set; }
        public abstract Point3d MorphPoint(Point3d point);
        public bool Morph(GeometryBase geometry)
        {
            // A plane surface holds only a corner and two axes, which a bending map cannot move:
            // untrimmed plane faces are first made bilinear patches through their four corners.
            if (geometry is Brep brep)
                foreach (var face in brep.FaceList)
                    if (face.Srf is PlaneSurface plane && face.TrimCurve == null) face.Srf = plane.ToBilinear();
            geometry.Apply(MorphPoint);
            if (geometry is Mesh m && m.Normals.Count > 0) m.Normals.ComputeNormals();
            return true;
        }
    }
}

namespace Rhino.Geometry.Morphs
{
    /// <summary>Bends the spine start-end into the circular arc tangent to it at start that passes through the bend point.</summary>
    public class BendSpaceMorph : SpaceMorph
    {
        private readonly Point3d _s;
        private readonly Vector3d _d, _n, _b;
        private readonly double _len, _r;
        public BendSpaceMorph(Point3d start, Point3d end, Point3d point, bool straight, bool symmetric)
        {
            _s = start; _d = (end - start).Unit(); _len = start.DistanceTo(end);
            var off = point - start;
            _n = off - (off * _d) * _d;
            double h = _n.Length;
            _n = _n.Unit(); _b = Vector3d.CrossProduct(_d, _n);
            _r = h < 1e-12 ? double.PositiveInfinity : off.SquareLength / (2 * h);
        }
        public override Point3d MorphPoint(Point3d point)
        {
            var v = point - _s;
            double s = v * _d, h = v * _n, z = v * _b;
            if (double.IsInfinity(_r) || s <= 0) return point;
            double arc = Math.Min(s, _len), theta = arc / _r;
            var center = _s + _n * _r;
            var tangent = _d * Math.Cos(theta) + _n * Math.Sin(theta);
            var inward = _n * Math.Cos(theta) - _d * Math.Sin(theta);
            var onArc = center - inward * _r;
            return onArc + inward * h + _b * z + tangent * (s - arc);
        }
    }

    /// <summary>Moves points from a frame along the first curve to the frame at the same arc length (or fraction, when stretching) on the second.</summary>
    public class FlowSpaceMorph : SpaceMorph
    {
        private readonly Curve _a, _b;
        private readonly bool _keepLength;
        public FlowSpaceMorph(Curve curve0, Curve curve1, bool preventStretching) { _a = curve0.DuplicateCurve(); _b = curve1.DuplicateCurve(); _keepLength = preventStretching; }
        private static Plane Frame(Curve c, double t)
        {
            var x = c.TangentAt(t);
            var up = Math.Abs(x * Vector3d.ZAxis) > 0.99 ? Vector3d.XAxis : Vector3d.ZAxis;
            var y = Vector3d.CrossProduct(up, x);
            return new Plane(c.PointAt(t), x, y);
        }
        public override Point3d MorphPoint(Point3d point)
        {
            _a.ClosestPoint(point, out var ta);
            var local = Frame(_a, ta).ToLocal(point);
            double s = _a.GetLength(new Interval(_a.Domain.T0, ta));
            double target = _keepLength ? s : s / Math.Max(_a.GetLength(), 1e-300) * _b.GetLength();
            if (!_b.LengthParameter(Math.Min(target, _b.GetLength()), out var tb)) tb = _b.Domain.T1;
            return Frame(_b, tb).PointAt(0, local.Y, local.Z);
        }
    }

    /// <summary>Maps a point's (u, v, height along the normal) on the first surface to the same normalised (u, v) and height on the second.</summary>
    public class SporphSpaceMorph : SpaceMorph
    {
        private readonly Surface _a, _b;
        public SporphSpaceMorph(Surface surface0, Surface surface1) { _a = surface0; _b = surface1; }
        public override Point3d MorphPoint(Point3d point)
        {
            _a.ClosestPoint(point, out var u, out var v);
            double h = (point - _a.PointAt(u, v)) * _a.NormalAt(u, v);
            double u1 = _b.Domain(0).ParameterAt(_a.Domain(0).NormalizedParameterAt(u)), v1 = _b.Domain(1).ParameterAt(_a.Domain(1).NormalizedParameterAt(v));
            return _b.PointAt(u1, v1) + _b.NormalAt(u1, v1) * h;
        }
    }

    /// <summary>Stretches along the axis so the axis end moves to the target's position along it.</summary>
    public class StretchSpaceMorph : SpaceMorph
    {
        private readonly Point3d _s;
        private readonly Vector3d _d;
        private readonly double _len, _k;
        public StretchSpaceMorph(Point3d start, Point3d end, Point3d point)
        {
            _s = start; _d = (end - start).Unit(); _len = start.DistanceTo(end);
            _k = _len <= 0 ? 1 : ((point - start) * _d) / _len;
        }
        public override Point3d MorphPoint(Point3d point)
        {
            double s = (point - _s) * _d;
            double moved = s <= 0 ? 0 : s <= _len ? s * (_k - 1) : _len * (_k - 1);
            return point + _d * moved;
        }
    }

    /// <summary>Scales distances from the axis linearly from 1 at the start to endRadius/startRadius at the end.</summary>
    public class TaperSpaceMorph : SpaceMorph
    {
        private readonly Point3d _s;
        private readonly Vector3d _d;
        private readonly double _len, _r0, _r1;
        private readonly bool _infinite;
        public TaperSpaceMorph(Point3d start, Point3d end, double startRadius, double endRadius, bool bFlat, bool infiniteTaper)
        {
            _s = start; _d = (end - start).Unit(); _len = start.DistanceTo(end); _r0 = startRadius; _r1 = endRadius; _infinite = infiniteTaper;
        }
        public override Point3d MorphPoint(Point3d point)
        {
            var v = point - _s;
            double s = v * _d;
            double f = _len <= 0 || _r0 == 0 ? 1 : (_r0 + (_r1 - _r0) * (_infinite ? s / _len : Math.Clamp(s / _len, 0, 1))) / _r0;
            var axisPoint = _s + _d * s;
            return axisPoint + (point - axisPoint) * f;
        }
    }

    /// <summary>Rotates about the axis by an angle growing linearly from 0 at its start to TwistAngleRadians at its end.</summary>
    public class TwistSpaceMorph : SpaceMorph
    {
        public Line TwistAxis { get; set; }
        public double TwistAngleRadians { get; set; }
        public bool InfiniteTwist { get; set; }
        public override Point3d MorphPoint(Point3d point)
        {
            var d = TwistAxis.Direction;
            double len = d.Length;
            if (len <= 0) return point;
            double f = (point - TwistAxis.From) * d / (len * len);
            if (!InfiniteTwist) f = Math.Clamp(f, 0, 1);
            return Transform.Rotation(TwistAngleRadians * f, d, TwistAxis.From) * point;
        }
    }
}
