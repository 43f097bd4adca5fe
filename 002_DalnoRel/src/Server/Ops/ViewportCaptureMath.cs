namespace DalnoRel.Server.Ops;

/// <summary>
/// Pure math for capture downscaling and blank-detection probing.
/// No System.Drawing or RhinoCommon dependencies — fully testable.
/// </summary>
internal static class ViewportCaptureMath
{
    /// <summary>
    /// Compute destination dimensions that preserve the aspect ratio of
    /// <paramref name="sourceWidth"/> × <paramref name="sourceHeight"/>
    /// while fitting within <paramref name="maxWidth"/> × <paramref name="maxHeight"/>.
    /// Returns the source dimensions unchanged when the image already fits.
    /// </summary>
    internal static (int Width, int Height) ComputeDownscaleDimensions(
        int sourceWidth,
        int sourceHeight,
        int maxWidth,
        int maxHeight)
    {
        // When the image already fits, no scaling happens, so an image is never enlarged.
        if (sourceWidth <= maxWidth && sourceHeight <= maxHeight)
            return (sourceWidth, sourceHeight);

        double scaleX = (double)maxWidth / sourceWidth;
        double scaleY = (double)maxHeight / sourceHeight;
        // The smaller ratio bounds both axes, e.g. 1920×1080 into 800×800 gives scale 0.4167 and
        // 800×450.
        double scale = Math.Min(scaleX, scaleY);

        // Truncation, not rounding, so results never exceed the box; a very thin source can
        // truncate one side to 0, which a Bitmap cannot be built with.
        int dstWidth = (int)(sourceWidth * scale);
        int dstHeight = (int)(sourceHeight * scale);
        return (dstWidth, dstHeight);
    }

    /// <summary>
    /// Whether downscaling should be applied given source and max dimensions.
    /// </summary>
    internal static bool NeedsDownscale(int sourceWidth, int sourceHeight, int maxWidth, int maxHeight)
        => sourceWidth > maxWidth || sourceHeight > maxHeight;

    /// <summary>
    /// Check whether all probe pixel colors equal <paramref name="refR"/>, <paramref name="refG"/>, <paramref name="refB"/>.
    /// Pure comparison — no GDI. Caller extracts pixels and passes them as tuples.
    /// </summary>
    internal static bool AreProbePixelsUniform(
        int refR, int refG, int refB,
        (int R, int G, int B)[] probes)
    {
        // An empty probe array counts as uniform and returns true.
        foreach (var (r, g, b) in probes)
        {
            if (r != refR || g != refG || b != refB)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Compute the set of probe coordinates for blank-detection.
    /// Returns key points: the three corners other than the top-left,
    /// the center, and the 25% and 75% points along the diagonal.
    /// Returns an empty array for images smaller than 2 × 2.
    /// Caller is responsible for reading actual pixel colors.
    /// </summary>
    internal static (int X, int Y)[] ComputeBlankCheckProbes(int width, int height)
    {
        // Below 2 × 2 the probes would collapse onto the top-left pixel, which is presumably the
        // reference colour.
        if (width < 2 || height < 2)
            return Array.Empty<(int X, int Y)>();

        return new[]
        {
            (width - 1, 0),          // top-right
            (0, height - 1),         // bottom-left
            (width - 1, height - 1), // bottom-right
            (width / 2, height / 2), // center
            (width / 4, height / 4), // quarter
            (width * 3 / 4, height * 3 / 4), // three-quarter
        };
    }
}
