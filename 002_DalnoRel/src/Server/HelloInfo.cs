namespace DalnoRel.Server;

// Non-identifying diagnostic context about the plugin's runtime environment.
public sealed record HelloInfo(
    string? PluginVersion,
    string? RhinoVersion,
    int RhinoSr,
    string? Platform,
    string? EtoVersion,
    string? DotnetVersion,
    string? BuildConfig);
