using System;
using Rhino;

namespace DalnoRel.Server
{
    /// Server and authentication settings. The server URL override is
    /// stored in the plugin's settings.
    public static class Config
    {
        // Plugin settings key for the stored server URL.
        private const string ServerUrlSettingKey = "server_url";

        public const string LocalServerUrl = "ws://127.0.0.1:10000/ws";
        public const string StagingServerUrl = "wss://staging-server.example/ws";
        /// LAN file-server port co-located on the agent server.
        public const int LanServerPort = 10000;
        /// Persisted "Other server…" sentinel.
        public const string LanSentinel = "lan://custom";

        public const string DefaultServerUrl = "wss://prod-server.example/ws";

        /// Auth0 application settings.
        public const string Auth0Domain    = "auth.example";
        public const string Auth0ClientId  = "YOUR_AUTH0_CLIENT_ID";
        public const string Auth0Audience  = "YOUR_AUTH0_AUDIENCE";

        /// Effective server URL.
        /// Override order: env var → stored setting → DefaultServerUrl.
        public static string ServerUrl
        {
            // The environment variable is read first, then the URL stored by SetServerUrl.
            get
            {
                string env = Environment.GetEnvironmentVariable("DALNOREL_SERVER_URL");
                if (!string.IsNullOrEmpty(env)) return env;
                DalnoRelPlugin plugin = DalnoRelPlugin.Instance;
                string stored = plugin == null ? null : plugin.Settings.GetString(ServerUrlSettingKey, null);
                if (!string.IsNullOrEmpty(stored)) return stored;
                return DefaultServerUrl;
            }
        }

        /// Stores the server URL in the plugin settings.
        public static void SetServerUrl(string url)
        {
            DalnoRelPlugin plugin = DalnoRelPlugin.Instance;
            if (plugin == null) return;

            // The URL is trimmed before storing. A null url throws. Nothing is stored when the
            // plugin instance is not loaded.
            plugin.Settings.SetString(ServerUrlSettingKey, url.Trim());
        }
    }
}
