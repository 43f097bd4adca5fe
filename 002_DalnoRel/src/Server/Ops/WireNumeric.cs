using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Single-sourced wire-numeric rounding. JSON-serialized numerics a
/// query returns go through one of these primitives — no per-type
/// digit counts, no hand-rolled Math.Round at call sites.
///
/// Domain (length) rounding is driven by <see cref="DisplayDecimals.LengthFor"/>;
/// the angle domain has no document dependency. Sits in Ops (not Models)
/// because it takes Rhino Point3d/Vector3d.
/// </summary>
internal static class WireNumeric
{
    // Non-finite values map to 0 so no query reaches the wire with a
    // non-finite number, regardless of caller.
    internal static double Round(double value, int digits) =>
        double.IsFinite(value) ? Math.Round(value, digits) : 0;

    internal static double[] RoundComponents(double x, double y, double z, int digits) =>
        new[] { Round(x, digits), Round(y, digits), Round(z, digits) };

    internal static double[] RoundArray(double[] values, int digits)
    {
        double[] result = new double[values.Length];
        // A zero-length input yields a zero-length output.
        for (int i = 0; i < values.Length; i++) result[i] = Round(values[i], digits);
        return result;
    }

    internal static double[] RoundBox(
        double minX, double minY, double minZ,
        double maxX, double maxY, double maxZ,
        int digits) =>
        new[]
        {
            Round(minX, digits), Round(minY, digits), Round(minZ, digits),
            Round(maxX, digits), Round(maxY, digits), Round(maxZ, digits),
        };

    /// <summary>
    /// Tiny-value-preserving length rounding. Rounds to
    /// <paramref name="decimals"/> (the document display length precision),
    /// but when that collapses a positive value straight to zero, widens
    /// the digits until the value is representable again. The widening is
    /// capped at 15, the maximum Math.Round accepts for double; if the value
    /// still rounds to zero, the raw value is returned. A positive finite
    /// input therefore never rounds to zero.
    /// </summary>
    internal static double RoundMeasure(double value, int decimals)
    {
        double rounded = Round(value, decimals);
        // Zero, negatives and non-finite inputs keep the plain result; only a positive value
        // rounded to 0 is widened.
        if (rounded > 0 || value <= 0 || !double.IsFinite(value)) return rounded;
        // Digits chosen to keep the first significant figure, e.g. 0.00042 at 2 decimals gives
        // ceil(3.38)+1 = 5, rounding to 0.00042.
        int digits = Math.Min(15, (int)Math.Ceiling(-Math.Log10(value)) + 1);
        double tiny = Round(value, digits);
        // Beyond 15 digits the raw value is returned unrounded so it still reads positive.
        return tiny > 0 ? tiny : value;
    }

    /// <summary>
    /// Extent (bounding-box dimension) rounding with an epsilon snap:
    /// extents below <paramref name="tol"/> are snapped to exactly zero
    /// before rounding, so a flat axis reads a clean 0.0 rather than
    /// floating-point noise. Other extents go through <see cref="RoundMeasure"/>.
    /// </summary>
    internal static double RoundExtent(double extent, int lengthDecimals, double tol) =>
        extent < tol ? 0.0 : RoundMeasure(extent, lengthDecimals);

    /// <summary>
    /// Finite-guarding fallback for nullable values: returns the value when
    /// present and finite, otherwise <paramref name="fallback"/>.
    /// </summary>
    internal static double FiniteOr(double? value, double fallback = 0.0) =>
        value.HasValue && double.IsFinite(value.Value) ? value.Value : fallback;

    // RhinoCommon wrappers — thin convenience for query builders.

    internal static double[] Round(Point3d p, int digits) =>
        RoundComponents(p.X, p.Y, p.Z, digits);

    internal static double[] Round(Vector3d v, int digits) =>
        RoundComponents(v.X, v.Y, v.Z, digits);

    internal static double[] RoundBox(BoundingBox bb, int digits) =>
        RoundBox(bb.Min.X, bb.Min.Y, bb.Min.Z, bb.Max.X, bb.Max.Y, bb.Max.Z, digits);
}
