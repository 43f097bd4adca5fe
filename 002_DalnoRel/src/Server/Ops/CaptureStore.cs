using System;
using System.IO;

namespace DalnoRel.Server.Ops
{
    /// <summary>
    /// Per-session temp directory for view captures. Saves decoded capture
    /// images into it and owns the directory lifecycle (created on first use,
    /// removed by <see cref="ClearSession"/>).
    /// </summary>
    public static class CaptureStore
    {
        /// <summary>
        /// Static state holds one session folder per process, which all callers share until
        /// ClearSession runs.
        /// </summary>
        private static string? _sessionDir;

        /// <summary>
        /// Returns the per-session capture directory, creating it on first use.
        /// Always under %TEMP%/DalnoRel/captures/ with a session subfolder
        /// keyed by start time + random suffix, e.g.
        /// %TEMP%/DalnoRel/captures/20260522_150406_a1b2c3d4/.
        /// Calling twice returns the same path.
        /// </summary>
        public static string EnsureSessionDir()
        {
            // If the folder was deleted externally, a new one is created with a new name rather
            // than the old path being reused.
            if (_sessionDir != null && Directory.Exists(_sessionDir))
                return _sessionDir;

            var parent = Path.Combine(Path.GetTempPath(), "DalnoRel", "captures");
            // The 8 hex characters from a new Guid keep two sessions started in the same second in
            // separate folders.
            var sessionName = DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" +
                              Guid.NewGuid().ToString("N").Substring(0, 8);
            _sessionDir = Path.Combine(parent, sessionName);
            Directory.CreateDirectory(_sessionDir);
            return _sessionDir;
        }

        /// <summary>
        /// Decode a base64 image and save it to the capture store with a
        /// descriptive tag, using ".jpg" for JPEG-encoded bytes and ".png"
        /// otherwise (see <see cref="SniffExtension"/>).
        /// Returns the full path.
        /// Example file names: capture_143052_123_top.png,
        /// capture_143058_456_wide_shot.jpg.
        /// </summary>
        public static string SaveCapture(string base64Image, string viewName)
        {
            var dir = EnsureSessionDir();
            // Invalid base64 throws here, before any file is written. By this point the session
            // folder already exists.
            byte[] bytes = Convert.FromBase64String(base64Image);
            // The timestamp has millisecond resolution. Two captures with the same view name in
            // the same millisecond resolve to the same path, and the later one overwrites the
            // earlier.
            var timestamp = DateTime.Now.ToString("HHmmss_fff");
            var extension = SniffExtension(bytes);
            // Characters not allowed in a file name, including path separators, are replaced in
            // `viewName` before it is used inside the file name.
            var safeName = viewName ?? string.Empty;
            foreach (var c in Path.GetInvalidFileNameChars())
                safeName = safeName.Replace(c, '_');
            safeName = safeName.Replace('/', '_').Replace('\\', '_');
            var filename = $"capture_{timestamp}_{safeName}.{extension}";
            var filepath = Path.Combine(dir, filename);
            File.WriteAllBytes(filepath, bytes);
            return filepath;
        }

        /// <summary>
        /// JPEG signature (SOI + marker begin): FF D8 FF. A PNG never starts
        /// with these bytes, so a match means the capture is a JPEG.
        /// </summary>
        private static readonly byte[] JpegSignature = { 0xFF, 0xD8, 0xFF };

        /// <summary>Sniff a capture's actual image format from its first bytes
        /// — see <see cref="JpegSignature"/>.</summary>
        private static string SniffExtension(byte[] bytes)
        {
            // The length check keeps the index reads in range. Inputs shorter than 3 bytes,
            // including empty ones, get "png".
            if (bytes.Length >= JpegSignature.Length &&
                bytes[0] == JpegSignature[0] &&
                bytes[1] == JpegSignature[1] &&
                bytes[2] == JpegSignature[2])
            {
                return "jpg";
            }
            return "png";
        }

        /// <summary>
        /// Delete the entire per-session capture directory and reset.
        /// Idempotent — no-op if no session was created. Best-effort: a
        /// failing delete is swallowed and logged rather than propagated.
        /// </summary>
        public static void ClearSession()
        {
            if (_sessionDir == null) return;
            try
            {
                if (Directory.Exists(_sessionDir))
                    Directory.Delete(_sessionDir, recursive: true);
            }
            catch (Exception)
            {
                Log.Warn(new PluginLogEvent("CAPTURE_SESSION_CLEAR_FAILED", null));
            }
            // The path is reset even when the delete failed, so the next EnsureSessionDir creates
            // a new folder.
            _sessionDir = null;
        }
    }
}
