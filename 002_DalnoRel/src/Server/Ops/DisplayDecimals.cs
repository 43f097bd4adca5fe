using System;
using System.Globalization;

namespace DalnoRel.Server.Ops;

/// <summary>
/// The JSON displayDecimals a Rhino document's tolerance implies: the number of decimal places in
/// which a value is displayed.
/// </summary>
public static class DisplayDecimals
{
    /// <summary>The fewest decimal places any rep carries.</summary>
    public const int MinLength = 0;

    /// <summary>The most decimal places any rep carries.</summary>
    public const int MaxLength = 6;

    // Nudge the ceiling down by this exact guard, absorbing log10 round-off at the boundaries.
    private const double LogEpsilon = 1e-09;

    /// <summary>
    /// The decimal places implied by a positive finite tolerance value:
    /// ceil(-log10(value)), nudged down by 1e-09 to absorb log10 round-off at the boundaries,
    /// clamped to [MinLength, MaxLength]. The tolerance value is what is converted, no ruling
    /// scale is folded in.
    /// </summary>
    public static int LengthFor(double tolerance)
    {
        // Zero, negative, NaN and infinite tolerances all fail here, since log10 of them has no
        // usable value.
        if (!IsValidTolerance(tolerance))
        {
            throw new InvalidOperationException(
                "The document tolerance must be a positive finite number, got " +
                tolerance.ToString(CultureInfo.InvariantCulture) + ".");
        }

        // Example: 0.001 gives ceil(3 - 1e-09) = 3, while 0.0015 gives ceil(2.82...) = 3 and 10
        // gives -1, clamped to 0.
        return Math.Clamp(Unclamped(tolerance), MinLength, MaxLength);
    }

    /// <summary>
    /// Which decimal-place bound the implied decimal places pin against, or null when they fall
    /// inside [MinLength, MaxLength] or the tolerance is invalid.
    /// </summary>
    public static DisplayDecimalsBound? ClampedBound(double tolerance)
    {
        if (!IsValidTolerance(tolerance)) return null;

        var unclamped = Unclamped(tolerance);
        // A tolerance above 1 gives a negative count, for example 100 gives -2.
        if (unclamped < MinLength) return DisplayDecimalsBound.Min;
        if (unclamped > MaxLength) return DisplayDecimalsBound.Max;
        return null;
    }

    /// <summary>
    /// The displayDecimals the compare family uses for its 'tolerance' tier: one decimal place
    /// more than the length decimals.
    /// </summary>
    public static int ToleranceCompared(int lengthDecimals) => lengthDecimals + 1;

    /// <summary>10^-LengthFor, the size in model units of one unit in the last place shown.</summary>
    internal static double Step(int lengthDecimals) => Math.Pow(10d, -lengthDecimals);

    internal static bool IsValidTolerance(double tolerance) => double.IsFinite(tolerance) && tolerance > 0d;

    /// <summary>
    /// Without the guard, log10 of 0.001 landing a hair above 3 would round up to 4 decimals.
    /// </summary>
    private static int Unclamped(double tolerance) =>
        (int)Math.Ceiling(-Math.Log10(tolerance) - LogEpsilon);
}
