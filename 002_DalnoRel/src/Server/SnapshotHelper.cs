using System.Diagnostics;
using System.Drawing;
using DalnoRel.Server.Ops;
using Rhino.Display;

namespace DalnoRel.Server;

internal static class SnapshotHelper
{
    /// <summary>
    /// Bounding size for the encoded snapshot. Larger captures are downscaled first, then
    /// encoded, so the base64 payload stays small.
    /// </summary>
    private const int SnapshotWidth = 960;
    /// <summary>
    /// A capture is downscaled only if it exceeds this 960x720 box; smaller captures are encoded at
    /// their own size.
    /// </summary>
    private const int SnapshotHeight = 720;

    /// <summary>
    /// Main-thread half: delegates to ViewportCapture.CaptureNative. Null if the capture
    /// failed. The display-mode name is sampled here, on the main thread, alongside the capture.
    /// </summary>
    internal static (Bitmap bitmap, string displayModeName)? CaptureViewportBitmap(RhinoView view)
    {
        try
        {
            var bitmap = ViewportCapture.CaptureNative(view);
            if (bitmap is null) return null;
            // The mode name is read here because the encoder runs off the main thread and must not
            // touch the viewport; a null mode falls back to "Shaded".
            var displayModeName = view.ActiveViewport.DisplayMode?.EnglishName
                                  ?? "Shaded";
            return (bitmap, displayModeName);
        }
        catch (Exception)
        {
            // No exception detail is logged, only the event code.
            Log.Warn(new PluginLogEvent("SNAPSHOT_CAPTURE_FAILED", null));
            return null;
        }
    }

    /// <summary>
    /// Worker-thread half: format-by-display-mode + downscale + encode + base64; a downscaled
    /// copy is disposed afterward. No Rhino SDK calls.
    /// </summary>
    internal static string? EncodeViewportBitmap(Bitmap bitmap, string displayModeName)
    {
        var timer = Stopwatch.StartNew();
        try
        {
            var needsDownscale = ViewportCaptureMath.NeedsDownscale(
                bitmap.Width, bitmap.Height, SnapshotWidth, SnapshotHeight);
            // When no downscale is needed the caller's bitmap is encoded directly and stays owned
            // by the caller.
            var encodeBitmap = needsDownscale
                ? ViewportCapture.Downscale(bitmap, SnapshotWidth, SnapshotHeight)
                : bitmap;
            try
            {
                var format = ImageFormatPolicy.FormatForDisplayMode(displayModeName);
                var bytes = ImageEncoder.Encode(encodeBitmap, format);
                var base64 = Convert.ToBase64String(bytes);

                // Integer division rounds down, so a 1,500-byte payload is logged as 1KB and
                // anything under 1,024 bytes as 0KB.
                var sizeKb = bytes.Length / 1024;
                Log.Debug($"SnapshotHelper: encode={timer.ElapsedMilliseconds}ms, {sizeKb}KB {ImageFormatPolicy.FormatToken(format)}{(needsDownscale ? $", downscaled to {encodeBitmap.Width}x{encodeBitmap.Height}" : "")}");
                return base64;
            }
            finally
            {
                // Only the copy made here is disposed, never the caller's bitmap.
                if (needsDownscale) encodeBitmap.Dispose();
            }
        }
        catch (Exception)
        {
            Log.Warn(new PluginLogEvent("SNAPSHOT_ENCODE_FAILED", null));
            return null;
        }
    }
}
