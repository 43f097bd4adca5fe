/*
 * Geometry checks on 3-D points held as double arrays, reading only the first three components.
 * FilterCoincidentPoints drops points that lie within epsilon of the last point kept. AreCoplanar
 * fixes a plane from the first non-degenerate cross product and measures later points against it.
 * CollinearFallbackNormal returns a unit vector perpendicular to a direction.
 */
namespace DalnoRel.Server.Ops;

internal static class AnnotateHelper
{
    public const double SqrtEpsilon = 1.4901161193847656E-08;

    public static double[][] FilterCoincidentPoints(double[][] points, double epsilon = SqrtEpsilon)
    {
        if (points.Length == 0)
            throw new ArgumentException("Leader requires at least 2 points");

        var filtered = new List<double[]> { points[0] };
        for (var i = 1; i < points.Length; i++)
        {
            // Each point is compared with the last kept point, not the previous input point. With
            // steps of 0.6e-8, the second and third points (0.6e-8 and 1.2e-8 from the first) are
            // dropped, and the fourth (1.8e-8) is kept.
            if (!AreCoincident(filtered[^1], points[i], epsilon))
                filtered.Add(points[i]);
        }

        // A single input point gets past the empty check above and is rejected here.
        if (filtered.Count < 2)
            throw new ArgumentException(
                "Leader requires at least 2 distinct points — all provided points are coincident");

        return filtered.ToArray();
    }

    private static bool AreCoincident(double[] a, double[] b, double epsilon)
    {
        var dx = a[0] - b[0];
        var dy = a[1] - b[1];
        var dz = a[2] - b[2];
        return Math.Sqrt(dx * dx + dy * dy + dz * dz) < epsilon;
    }

    public static bool AreCoplanar(double[][] points, double epsilon = SqrtEpsilon)
    {
        if (points.Length <= 3)
            return true;

        double[]? normal = null;
        for (var i = 2; i < points.Length; i++)
        {
            var p1 = Subtract(points[1], points[0]);
            var p2 = Subtract(points[i], points[0]);
            var cross = Cross(p1, p2);
            // The first point whose cross product is long enough fixes the normal. If none is, no
            // plane is fixed and the set counts as coplanar.
            if (Length(cross) >= epsilon)
            {
                normal = cross;
                break;
            }
        }

        if (normal is null)
            return true;

        var len = Length(normal);
        for (var i = 3; i < points.Length; i++)
        {
            var diff = Subtract(points[i], points[0]);
            // This is the point-to-plane distance. For example, (0,0,0),(1,0,0),(0,1,0) give
            // normal (0,0,1), so point (0,0,1) lies at distance 1 and the method returns false.
            var dist = Math.Abs(Dot(diff, normal)) / len;
            if (dist > epsilon)
                return false;
        }

        return true;
    }

    public static double[] CollinearFallbackNormal(double[] direction, double[]? hint = null)
    {
        hint ??= new[] { 0.0, 0.0, 1.0 };
        var cross = Cross(direction, hint);
        // A direction parallel to the hint, e.g. (0,0,1) with the default Z hint, falls back to
        // the X axis and yields (0,1,0).
        if (Length(cross) < SqrtEpsilon)
        {
            var xAxis = new[] { 1.0, 0.0, 0.0 };
            cross = Cross(direction, xAxis);
        }

        var len = Length(cross);
        return new[] { cross[0] / len, cross[1] / len, cross[2] / len };
    }

    private static double[] Subtract(double[] a, double[] b) =>
        new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };

    private static double[] Cross(double[] a, double[] b) =>
        new[]
        {
            a[1] * b[2] - a[2] * b[1],
            a[2] * b[0] - a[0] * b[2],
            a[0] * b[1] - a[1] * b[0],
        };

    private static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

    private static double Length(double[] v) => Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
}
