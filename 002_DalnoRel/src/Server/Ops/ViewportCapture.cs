using System.Diagnostics;
using Rhino.Display;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Native capture wrappers around <see cref="Rhino.Display.RhinoView.CaptureToBitmap()"/>.
/// </summary>
internal static class ViewportCapture
{
    /// <summary>
    /// Capture the active <paramref name="view"/> bitmap at native size.
    /// Returns null on any capture error — callers must handle null.
    /// </summary>
    internal static System.Drawing.Bitmap? CaptureNative(RhinoView view)
    {
        try
        {
            // A null bitmap is logged but passed through, so callers see the same null as for a
            // thrown exception.
            System.Drawing.Bitmap? bmp = view.CaptureToBitmap();
            if (bmp == null)
                Log.Warn(new PluginLogEvent("VIEWPORT_CAPTURE_NULL"));
            return bmp;
        }
        catch (Exception)
        {
            Log.Warn(new PluginLogEvent("VIEWPORT_CAPTURE_FAILED"));
            return null;
        }
    }

    /// <summary>
    /// Capture the active <paramref name="view"/> bitmap directly at the
    /// requested dimensions using Rhino's native resolution-scaling API.
    /// Uses the size overload of CaptureToBitmap with its three drawing
    /// flags all set to false. Returns null on any capture error.
    /// </summary>
    internal static System.Drawing.Bitmap? CaptureAtResolution(
        RhinoView view,
        int width,
        int height)
    {
        // Timing covers only the capture call and is logged on success; the failure path logs no
        // elapsed time.
        var sw = Stopwatch.StartNew();
        try
        {
            System.Drawing.Bitmap? bmp = view.CaptureToBitmap(
                new System.Drawing.Size(width, height),
                false,
                false,
                false);
            Log.Debug($"ViewportCapture.CaptureAtResolution: {sw.ElapsedMilliseconds}ms, " +
                      $"size={width}x{height}, result={(bmp != null ? "ok" : "null")}");
            return bmp;
        }
        catch (Exception)
        {
            Log.Warn(new PluginLogEvent("VIEWPORT_CAPTURE_RESOLUTION_FAILED"));
            return null;
        }
    }

    /// <summary>
    /// Downscale <paramref name="source"/> so it fits within the
    /// <c>maxWidth</c> × <c>maxHeight</c> box using high-quality bicubic
    /// resampling. Returns a new bitmap; caller owns it.
    /// </summary>
    internal static System.Drawing.Bitmap Downscale(System.Drawing.Bitmap source, int maxWidth, int maxHeight)
    {
        (int destWidth, int destHeight) = ViewportCaptureMath
            .ComputeDownscaleDimensions(source.Width, source.Height, maxWidth, maxHeight);

        // The caller still owns and must dispose source; only dst is new, and it is returned
        // undisposed.
        var dst = new System.Drawing.Bitmap(destWidth, destHeight);
        using (var g = System.Drawing.Graphics.FromImage(dst))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.DrawImage(source, 0, 0, destWidth, destHeight);
        }
        return dst;
    }
}
