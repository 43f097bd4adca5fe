using System.Drawing;
using Rhino;
using Rhino.Display;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Captures a Rhino RhinoView to a Bitmap so the AI can see what the user is
/// actually looking at. Uses <c>view.CaptureToBitmap()</c>, which captures the
/// view's rendered buffer; oversized captures are downscaled.
/// </summary>
internal static class ViewportCapture
{
    /// <summary>
    /// Returns null on any failure, never throws; the caller owns and must dispose the returned
    /// bitmap.
    /// </summary>
    internal static Bitmap? Capture(RhinoView view, int maxWidth, int maxHeight)
    {
        Bitmap? sized = null;
        try
        {
            // CaptureToBitmap captures at the view's current rendered pixel
            // size. For AI consumption we downscale to fit in
            // maxWidth × maxHeight while preserving aspect ratio.
            sized = view.CaptureToBitmap();
            if (sized == null)
            {
                Log.Warn("ViewportCapture.Capture: CaptureToBitmap returned null");
                return null;
            }
            // Small captures pass through unscaled, since upscaling would add no detail.
            if (sized.Width <= maxWidth && sized.Height <= maxHeight)
                return sized;

            var resized = Downscale(sized, maxWidth, maxHeight);
            // Only the full-size capture is freed here; the returned copy is independent of it.
            sized.Dispose();
            return resized;
        }
        catch (Exception ex)
        {
            // Frees the capture if the failure came after it was taken, such as during resize.
            sized?.Dispose();
            Log.Warn($"ViewportCapture.Capture failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Capture at the requested resolution without grid, world axes or
    /// construction-plane axes.
    /// </summary>
    internal static Bitmap? CaptureAtResolution(RhinoView view, int width, int height)
    {
        try
        {
            // The three false flags turn off the grid, world axes and construction-plane axes.
            var bmp = view.CaptureToBitmap(new System.Drawing.Size(width, height), false, false, false);
            return bmp;
        }
        catch (Exception ex)
        {
            Log.Warn($"ViewportCapture.CaptureAtResolution failed: {ex.Message}");
            return null;
        }
    }

    // ---- helpers ---------------------------------------------------------

    private static Bitmap Downscale(Bitmap source, int maxWidth, int maxHeight)
    {
        // One factor for both axes keeps the aspect ratio, e.g. 1920x1080 into 800x800 uses
        // 800/1920, giving 800x450.
        double scale = Math.Min(
            (double)maxWidth / source.Width,
            (double)maxHeight / source.Height);
        // Truncation keeps the result within the limits; a very thin source can round a side down
        // to 0.
        int w = (int)(source.Width * scale);
        int h = (int)(source.Height * scale);
        var result = new Bitmap(w, h);
        using var g = System.Drawing.Graphics.FromImage(result);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
        g.DrawImage(source, 0, 0, w, h);
        return result;
    }
}
