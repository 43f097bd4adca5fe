namespace DalnoRel.Server.Ops;

public static class PlacementMath
{
    /// <summary>
    /// <paramref name="count"/> instances on a path, the ends inclusive: one sits
    /// at the start, the last at the end, and the rest are spread evenly between —
    /// the spacing is whatever makes that true.
    /// <para>
    /// Fit to the ends, never cropping either one. Spacing is the length divided by
    /// <paramref name="count"/> − 1, so the gap between neighbours stretches or
    /// shrinks as the path length or endpoints change. A count that doesn't divide the
    /// length evenly just means an uneven gap: the same instance count every time,
    /// the ends always flush with the path, and the rest give way instead of being
    /// cut off. The single-instance case puts the object at the start.
    /// </para>
    /// </summary>
    public static double[] StationsByCount(
        double curveLength,
        double startOffset,
        double endOffset,
        int count)
    {
        // Any count of 1 or more is accepted, so a zero or negative count never reaches the
        // division below.
        if (count < 1)
        {
            throw new ArgumentException($"count must be at least 1, got {count}");
        }

        var usable = UsableLength(curveLength, startOffset, endOffset);

        if (count == 1)
        {
            return [startOffset];
        }

        // Four instances on a usable length of 9 with start offset 1 give spacing 3 and stations
        // 1, 4, 7, 10.
        var spacing = usable / (count - 1);
        var stations = new double[count];
        for (var i = 0; i < count; i++)
        {
            stations[i] = startOffset + (spacing * i);
        }

        return stations;
    }

    /// <summary>
    /// An instance every <paramref name="spacing"/>, from the start; the run stops
    /// at the last one that fits, leaving any remainder at the end. Its length
    /// is the instance count — the one request shape where the spacing is asked
    /// for rather than derived.
    /// </summary>
    public static double[] StationsBySpacing(
        double curveLength,
        double startOffset,
        double endOffset,
        double spacing)
    {
        if (spacing <= 0)
        {
            throw new ArgumentException($"spacing must be positive, got {spacing}");
        }

        var usable = UsableLength(curveLength, startOffset, endOffset);
        // The 1e-9 keeps an exact fit from losing its last station to rounding; a usable length of
        // 10 and spacing 2.5 gives 5 stations.
        var count = (int)Math.Floor((usable / spacing) + 1e-9) + 1;

        var stations = new double[count];
        for (var i = 0; i < count; i++)
        {
            stations[i] = startOffset + (spacing * i);
        }

        return stations;
    }

    /// <summary>
    /// <paramref name="count"/> parameters spread evenly over the unit interval,
    /// the ends inclusive.
    /// </summary>
    public static double[] NormalizedGrid(int count)
    {
        if (count < 1)
        {
            throw new ArgumentException($"count must be at least 1, got {count}");
        }

        // Best-effort against a single instance putting 0/0: sitting at the start
        // is the same answer "spread over the interval" gives every smaller count.
        var last = Math.Max(count - 1, 1);
        var cells = new double[count];
        for (var i = 0; i < count; i++)
        {
            cells[i] = (double)i / last;
        }

        return cells;
    }

    /// <summary>
    /// Cumulative rotations for a polar array — one per added copy, in ascending
    /// order. A <paramref name="totalAngleDegrees"/> of a full 360° (or a multiple
    /// of one) is split into <paramref name="count"/> steps, so the last copy stops
    /// a step short of the original instead of landing on it.
    /// </summary>
    public static double[] PolarCopyAnglesDegrees(double totalAngleDegrees, int count)
    {
        if (count < 1)
        {
            throw new ArgumentException($"count must be at least 1, got {count}");
        }

        var copyCount = count - 1;
        var angles = new double[copyCount];
        if (copyCount == 0)
        {
            return angles;
        }

        // A full ring is split into count parts because the last copy would otherwise overlap the
        // original; an arc uses count - 1 so its last copy lands at the arc end. For 360 degrees
        // and count 4 the copies sit at 90, 180 and 270; for 180 degrees and count 3 they sit at
        // 90 and 180.
        var divisions = IsFullRing(totalAngleDegrees) ? count : count - 1;
        var step = totalAngleDegrees / divisions;
        for (var i = 0; i < copyCount; i++)
        {
            angles[i] = step * (i + 1);
        }

        return angles;
    }

    private static bool IsFullRing(double totalAngleDegrees)
    {
        // The remainder is compared against both 0 and 360 so that values just below a multiple of
        // 360 also count as a full ring.
        var remainder = Math.Abs(totalAngleDegrees) % 360.0;
        return remainder < 1e-6 || Math.Abs(remainder - 360.0) < 1e-6;
    }

    private static double UsableLength(double curveLength, double startOffset, double endOffset)
    {
        if (curveLength <= 0)
        {
            throw new ArgumentException("Path has no measurable length");
        }

        if (startOffset < 0 || endOffset < 0)
        {
            throw new ArgumentException("start_offset and end_offset must not be negative");
        }

        // Offsets are measured inward from each end; a usable length of zero or less is rejected
        // before any spacing is divided by it.
        var usable = curveLength - startOffset - endOffset;
        if (usable <= 0)
        {
            throw new ArgumentException(
                $"start_offset + end_offset ({startOffset + endOffset}) leaves no room on a path of length {curveLength}");
        }

        return usable;
    }
}
