using System;

namespace DalnoRel.Server
{
    /// <summary>
    /// <see cref="ICredentialSettings"/> implemented once over Rhino's per-plugin Settings. Each
    /// call resolves the plugin's singleton at invocation time — never cached — so this type holds
    /// no reference to settings that could go stale. The caller provides the locking via
    /// <see cref="PluginSettingsGate"/>. <see cref="Save"/> is what moves changes out of the
    /// singleton's memory and onto disk.
    /// </summary>
    internal sealed class RhinoCredentialSettings : ICredentialSettings
    {
        /// <summary>
        /// Resolved on every call instead of being cached; using the settings before the plugin
        /// exists throws instead of silently doing nothing.
        /// </summary>
        private static DalnoRelPlugin Plugin =>
            DalnoRelPlugin.Instance
            ?? throw new InvalidOperationException("DalnoRelPlugin is not constructed.");

        public bool TryGetString(string key, out string value) => Plugin.Settings.TryGetString(key, out value);

        /// <summary>
        /// This changes only memory; nothing reaches disk until Save is called.
        /// </summary>
        public void SetString(string key, string value) => Plugin.Settings.SetString(key, value);

        public void DeleteItem(string key) => Plugin.Settings.DeleteItem(key);

        public void Save() => Plugin.SaveSettings();
    }
}
