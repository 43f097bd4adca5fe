using DalnoRel.Core.Types;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Squared distance between a 3D segment (a point swept over one step) and a
/// triangle.
/// <para>
/// When the segment strictly crosses the triangle the distance is zero. Otherwise
/// the closest approach is the minimum of the two endpoint-to-triangle distances
/// (skipped for degenerate triangles) and the three segment-to-edge distances.
/// </para>
/// </summary>
internal static class SegmentTriangleDistance
{
    /// <summary>Squared distance between segment <c>p0–p1</c> and the triangle <c>a–b–c</c>; <c>segmentT</c> receives the closest segment parameter in <c>[0, 1]</c> (the crossing point's parameter when the two intersect, else the closest-point parameter), so a caller keeping the minimum over several triangles can recover the pose at the closest approach.</summary>
    internal static double DistanceSquared(Vec3 p0, Vec3 p1, Vec3 a, Vec3 b, Vec3 c, out double segmentT)
    {
        // A crossing gives zero distance immediately. The endpoint and edge tests below only cover
        // the non-crossing case.
        if (TryCrossing(p0, p1, a, b, c, out segmentT))
            return 0.0;

        double best = double.PositiveInfinity;
        segmentT = 0.0;

        // Only a non-degenerate triangle has a plane to project the endpoints onto;
        // a zero cross product would make the closest-point division meaningless.
        if ((b - a).Cross(c - a).LengthSquared > 0.0)
        {
            Vec3 deltaA = ClosestPointOnTriangle(p0, a, b, c) - p0;
            // Endpoint candidates record t = 0 or 1. Keep uses a strict less-than, so on ties the
            // earlier candidate's t stays.
            Keep(ref best, ref segmentT, deltaA.LengthSquared, 0.0);
            Vec3 deltaB = ClosestPointOnTriangle(p1, a, b, c) - p1;
            Keep(ref best, ref segmentT, deltaB.LengthSquared, 1.0);
        }

        // Segment-to-edge distances never depend on the triangle's plane, so they
        // run for degenerate triangles too.
        Keep(ref best, ref segmentT, SegmentSegmentDistanceSquared(p0, p1, a, b, out double tAB), tAB);
        Keep(ref best, ref segmentT, SegmentSegmentDistanceSquared(p0, p1, b, c, out double tBC), tBC);
        Keep(ref best, ref segmentT, SegmentSegmentDistanceSquared(p0, p1, c, a, out double tCA), tCA);

        return best;
    }

    /// <summary>Closest point on triangle <c>a–b–c</c> to <c>p</c> — Voronoi-region algorithm (Real-Time Collision Detection §5.1.5): test <c>p</c> against each vertex region and each edge region, falling back to the interior only when all fail.</summary>
    internal static Vec3 ClosestPointOnTriangle(Vec3 p, Vec3 a, Vec3 b, Vec3 c)
    {
        Vec3 ab = b - a;
        Vec3 ac = c - a;
        Vec3 ap = p - a;
        double d1 = ab.Dot(ap);
        double d2 = ac.Dot(ap);
        // Each early return tests a vertex or edge Voronoi region in turn. The order matters,
        // because later tests assume the earlier regions were ruled out.
        if (d1 <= 0.0 && d2 <= 0.0) return a; // vertex region A

        Vec3 bp = p - b;
        double d3 = ab.Dot(bp);
        double d4 = ac.Dot(bp);
        if (d3 >= 0.0 && d4 <= d3) return b; // vertex region B

        double vc = d1 * d4 - d3 * d2;
        if (vc <= 0.0 && d1 >= 0.0 && d3 <= 0.0) // edge region AB
            return a + ab * (d1 / (d1 - d3));

        Vec3 cp = p - c;
        double d5 = ab.Dot(cp);
        double d6 = ac.Dot(cp);
        if (d6 >= 0.0 && d5 <= d6) return c; // vertex region C

        double vb = d5 * d2 - d1 * d6;
        if (vb <= 0.0 && d2 >= 0.0 && d6 <= 0.0) // edge region AC
            return a + ac * (d2 / (d2 - d6));

        double va = d3 * d6 - d5 * d4;
        if (va <= 0.0 && d4 - d3 >= 0.0 && d5 - d6 >= 0.0) // edge region BC
            return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));

        // The interior case uses barycentric weights: v = vb/sum and w = vc/sum.
        double denominator = 1.0 / (va + vb + vc);
        return a + ab * (vb * denominator) + ac * (vc * denominator);
    }

    /// <summary>Squared distance between segment <c>p1–q1</c> and segment <c>p2–q2</c> plus the closest parameter on the first segment (RTCD's closestPtSegmentSegment).</summary>
    internal static double SegmentSegmentDistanceSquared(Vec3 p1, Vec3 q1, Vec3 p2, Vec3 q2, out double s)
    {
        Vec3 d1 = q1 - p1;
        Vec3 d2 = q2 - p2;
        double t = ClosestParameters(d1, d2, p1 - p2, out s);
        return (p1 + d1 * s - (p2 + d2 * t)).LengthSquared;
    }

    /// <summary>RTCD segment–segment closest parameters; <paramref name="s"/> lands on segment 1, the return value on segment 2.</summary>
    private static double ClosestParameters(Vec3 d1, Vec3 d2, Vec3 r, out double s)
    {
        double a = d1.LengthSquared;
        double e = d2.LengthSquared;
        double f = d2.Dot(r);

        // A zero-length first segment is a point. Only the parameter on the second segment is
        // solved, clamped to [0, 1].
        if (a <= 0.0)
        {
            s = 0.0;
            return e <= 0.0 ? 0.0 : Clamp01(f / e);
        }

        double c = d1.Dot(r);
        if (e <= 0.0)
        {
            s = Clamp01(-c / a);
            return 0.0;
        }

        double b = d1.Dot(d2);
        double denom = a * e - b * b;
        // For parallel segments (denom 0), s is set to 0 and t is then derived and clamped through
        // the branches below.
        s = denom > 0.0 ? Clamp01((b * f - c * e) / denom) : 0.0;

        double t = (b * s + f) / e;
        // When t is clamped to an end of the second segment, s is recomputed against that
        // endpoint.
        if (t < 0.0)
        {
            s = Clamp01(-c / a);
            return 0.0;
        }
        if (t > 1.0)
        {
            s = Clamp01((b - c) / a);
            return 1.0;
        }
        return t;
    }

    /// <summary>
    /// Möller–Trumbore crossing test: solve
    /// P0 + (P1-P0)·t = A + (B-A)·u + (C-A)·v for (t, u, v) and accept the
    /// intersection when u, v, u + v and t all lie within their ranges. A segment
    /// parallel to (or in) the triangle's plane is never a crossing. On success
    /// <c>segmentT</c> receives the intersection's segment parameter <c>t</c>.
    /// </summary>
    private static bool TryCrossing(Vec3 p0, Vec3 p1, Vec3 a, Vec3 b, Vec3 c, out double segmentT)
    {
        segmentT = 0.0;

        Vec3 d = p1 - p0;
        Vec3 e1 = b - a;
        Vec3 e2 = c - a;
        Vec3 h = d.Cross(e2);

        double det = e1.Dot(h);
        // Exact equality is used, so nearly parallel segments still go through the division and
        // can produce very large values.
        if (det == 0.0) return false; // segment runs in (or parallel to) the triangle's plane

        double inverseDet = 1.0 / det;
        Vec3 s = p0 - a;
        double u = s.Dot(h) * inverseDet;
        if (u < 0.0 || u > 1.0) return false;

        Vec3 q = s.Cross(e1);
        double v = d.Dot(q) * inverseDet;
        if (v < 0.0 || u + v > 1.0) return false;

        double t = e2.Dot(q) * inverseDet;
        // Hits past either endpoint are rejected, so only the swept step counts, not the infinite
        // line.
        if (t < 0.0 || t > 1.0) return false;

        segmentT = t;
        return true;
    }

    private static void Keep(ref double best, ref double bestT, double candidate, double t)
    {
        if (candidate < best)
        {
            best = candidate;
            bestT = t;
        }
    }

    private static double Clamp01(double value) => Math.Clamp(value, 0.0, 1.0);
}
