// Stand-in for Rhino.PlugIns.PlugIn and Rhino.PersistentSettings: the plug-in base Rhino loads
// and its settings, kept in one JSON file per plug-in so they survive a restart.
using System.Text.Json;

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

    /// <summary>
    /// Rhino's PlugInLoadTime has more values than these three, including
    /// WhenNeededIgnoreDockingBars, WhenNeededOrOptionsDialog and WhenNeededOrTabbedDockBar.
    /// </summary>
    public enum PlugInLoadTime { Disabled, AtStartup, WhenNeeded }

    public abstract class PlugIn
    {
        private PersistentSettings? _settings;

        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        /// <summary>The plug-in's name: its assembly name.</summary>
        internal string Name => GetType().Assembly.GetName().Name ?? GetType().Name;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        protected virtual void OnShutdown() { }

        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);

        internal void Shutdown() => OnShutdown();

        /// <summary>Read from the settings file on first use.</summary>
        public PersistentSettings Settings => _settings ??= PersistentSettings.Load(SettingsPath);

        public void SaveSettings() => _settings?.Save(SettingsPath);

        /// <summary>$RHINO_STANDIN_SETTINGS_DIR, else ~/.config/RhinoStandIn; one file per plug-in.</summary>
        private string SettingsPath => Path.Combine(
            Environment.GetEnvironmentVariable("RHINO_STANDIN_SETTINGS_DIR") is { Length: > 0 } dir
                ? dir
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "RhinoStandIn"),
            Name + ".settings.json");
    }
}

namespace Rhino
{
    /// <summary>
    /// This stub keeps only string and bool values, stored as strings in one dictionary, unlike
    /// Rhino's PersistentSettings, which also has getters and setters for integers, doubles, colors
    /// and other types.
    /// </summary>
    public class PersistentSettings
    {
        private readonly Dictionary<string, string> _values;

        private PersistentSettings(Dictionary<string, string> values) => _values = values;

        public ICollection<string> Keys => _values.Keys;

        public void DeleteItem(string key) => _values.Remove(key);

        public void SetString(string key, string value) => _values[key] = value;

        public void SetBool(string key, bool value) => _values[key] = value ? "true" : "false";

        public bool TryGetString(string key, out string value)
        {
            var found = _values.TryGetValue(key, out var stored);
            value = stored ?? "";
            return found;
        }

        public bool TryGetBool(string key, out bool value)
        {
            value = false;
            return _values.TryGetValue(key, out var stored) && bool.TryParse(stored, out value);
        }

        internal static PersistentSettings Load(string path) =>
            new(File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
                : new());

        internal void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(_values));
            File.Move(temp, path, overwrite: true);
        }
    }
}
