using System;
using Rhino;

namespace DalnoRel.Server
{
    public static class Log
    {
        private const string Prefix = "[DalnoRel]";

        private static string? _etoVersion;

        // Reentrance gates. Forwarding can itself Warn (send fail, reconnect);
        // that must not recurse.
        private static bool _forwarding;
        /// <summary>
        /// Once set, nothing is written to the console or forwarded.
        /// </summary>
        internal static volatile bool ShuttingDown;

        public static void Debug(string message)
        {
            Write($"{Prefix} DEBUG {Timestamp()} {message}");
        }

        public static void Info(string message)
        {
            Write($"{Prefix} {Timestamp()} {message}");
        }

        public static void Warn(string message)
        {
            Write($"{Prefix} WARN {Timestamp()} {message}");
            ForwardToServer("warn", message);
        }

        public static void Error(string message)
        {
            Write($"{Prefix} ERROR {Timestamp()} {message}");
            ForwardToServer("error", message);
        }

        public static void Error(string message, Exception ex)
        {
            string line = message + ": " + ex.Message;
            Write($"{Prefix} ERROR {Timestamp()} {line}");
            ForwardToServer("error", line);
        }

        /// Forwards a warn/error to the server. Best-effort: a no-op when
        /// disconnected or shutting down.
        private static void ForwardToServer(string level, string message)
        {
            // The flag is a plain static, not synchronized. It stops a Warn raised inside
            // NotifyPluginError from forwarding again on the same call chain.
            if (ShuttingDown || _forwarding) return;
            _forwarding = true;
            try
            {
                // Best-effort: send failure drops the forward, the original
                // Write above already landed.
                try
                {
                    var connection = DalnoRelPlugin.Instance?.ServerConnection;
                    if (connection == null || !connection.IsConnected) return;
                    // The Eto version is looked up once and then reused for every forward.
                    _etoVersion ??= typeof(Eto.Forms.Application).Assembly.GetName().Version?.ToString();
                    connection.NotifyPluginError(level, message, _etoVersion);
                }
                catch { /* swallow */ }
            }
            finally
            {
                _forwarding = false;
            }
        }

        private static void Write(string line)
        {
            // No console output once shutdown has started.
            if (ShuttingDown) return;
            try { RhinoApp.WriteLine(line); }
            catch { /* never let logging fail the call site */ }
        }

        private static string Timestamp() => DateTime.Now.ToString("HH:mm:ss.fff");
    }
}
