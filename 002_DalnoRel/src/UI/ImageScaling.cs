using System;

namespace DalnoRel.UI
{
    /// <summary>Longest-edge bounds and geometry helpers for pending-image scaling.</summary>
    static class ImageScaling
    {
        /// <summary>
        /// Longest-edge ceiling for any image (viewport capture, file picker, clipboard,
        /// WebView attach) before base64 encoding. Aspect ratio is preserved; sources
        /// already within the bounds are never upscaled.
        /// </summary>
        internal const int MaxImageEdge = 1024;

        internal static bool ExceedsMaxEdge(int width, int height, int maxEdge)
            => width > maxEdge || height > maxEdge;

        /// <summary>
        /// Uniform scale-down so the longest edge fits <paramref name="maxEdge"/>. Returns the
        /// input unchanged when already within bounds, and clamps each side to at least 1 px.
        /// </summary>
        internal static (int Width, int Height) FitToMaxEdge(int width, int height, int maxEdge)
        {
            if (!ExceedsMaxEdge(width, height, maxEdge))
                return (width, height);

            // The ratio comes from the longer edge, e.g. 4000x3000 with maxEdge 1024 gives 0.256
            // and 1024x768.
            var ratio = (double)maxEdge / System.Math.Max(width, height);
            // Max(1, ...) keeps thin images valid, e.g. 5000x2 gives 1024x0.4096, which rounds to
            // 0 and is clamped to 1.
            return (
                System.Math.Max(1, (int)System.Math.Round(width * ratio, MidpointRounding.AwayFromZero)),
                System.Math.Max(1, (int)System.Math.Round(height * ratio, MidpointRounding.AwayFromZero)));
        }

        /// <summary>Decodes base64 to image bytes; false when empty, malformed, or decoding to nothing.</summary>
        internal static bool TryDecodeBase64(string base64, out byte[] bytes)
        {
            bytes = Array.Empty<byte>();
            if (string.IsNullOrEmpty(base64))
                return false;

            // A size of three quarters of the text length is the upper bound for decoded base64;
            // padding only makes the output shorter.
            var buffer = new byte[base64.Length * 3 / 4];
            if (!Convert.TryFromBase64String(base64, buffer, out var written) || written == 0)
                return false;

            // Trimmed to the written length because padding makes the buffer a byte or two longer
            // than the data.
            bytes = buffer.AsSpan(0, written).ToArray();
            return true;
        }
    }
}
