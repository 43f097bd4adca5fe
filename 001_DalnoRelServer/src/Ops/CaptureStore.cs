using System;
using System.IO;

namespace DalnoRel.Server.Ops
{
    public static class CaptureStore
    {
        private static string _sessionDir;

        /// <summary>
        /// Ensure the session's capture directory exists and return the path.
        /// Each DalnoRel session gets its own subdirectory under captures/.
        /// </summary>
        public static string EnsureSessionDir()
        {
            // The directory is recreated under a new session name if it was removed since the last
            // call.
            if (_sessionDir != null && Directory.Exists(_sessionDir))
                return _sessionDir;

            string capturesRoot = Path.Combine(Path.GetTempPath(), "DalnoRel", "captures");
            // Time to the second plus eight GUID hex characters keeps two sessions started in the
            // same second apart.
            string sessionId = DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_"
                               + Guid.NewGuid().ToString("N").Substring(0, 8);
            _sessionDir = Path.Combine(capturesRoot, sessionId);
            Directory.CreateDirectory(_sessionDir);
            return _sessionDir;
        }

        /// <summary>
        /// Decode a base64 PNG and write it into the session's capture
        /// directory. Returns the full path of the written file.
        /// </summary>
        public static string SaveCapture(string base64Png, string viewName)
        {
            string dir = EnsureSessionDir();
            // Millisecond timestamps can repeat; a second capture of the same view in the same
            // millisecond overwrites the first file.
            string timestamp = DateTime.Now.ToString("HHmmss_fff");
            string fileName = $"capture_{timestamp}_{ToFileNamePart(viewName)}.png";
            string path = Path.Combine(dir, fileName);
            byte[] bytes = Convert.FromBase64String(base64Png);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// An empty or null name is returned as is, giving a file name ending in "_.png".
        /// </summary>
        private static string ToFileNamePart(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            var chars = value.ToCharArray();
            var invalid = Path.GetInvalidFileNameChars();
            for (int i = 0; i < chars.Length; i++)
            {
                // Separators are replaced explicitly as well, so a view name cannot create
                // subfolders.
                if (Array.IndexOf(invalid, chars[i]) >= 0
                    || chars[i] == Path.DirectorySeparatorChar
                    || chars[i] == Path.AltDirectorySeparatorChar)
                    chars[i] = '_';
            }
            return new string(chars);
        }

        /// <summary>Clear all captures in the current session dir (for tests).</summary>
        public static void ClearSession()
        {
            if (_sessionDir == null) return;
            try
            {
                if (Directory.Exists(_sessionDir))
                    Directory.Delete(_sessionDir, recursive: true);
            }
            catch (Exception ex)
            {
                Log.Warn("Failed to clear capture session dir: " + ex.Message);
            }
            // Reset even when deletion failed, so the next call starts a new session directory.
            _sessionDir = null;
        }
    }
}
