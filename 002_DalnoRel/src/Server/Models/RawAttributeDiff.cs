namespace DalnoRel.Server.Models;

/// <summary>
/// Raw data preserved by the plugin for an object attribute modification event.
/// </summary>
public class RawAttributeDiff
{
    /// <summary>Object ID.</summary>
    public Guid Id { get; set; }
    /// <summary>Object type.</summary>
    public string ObjectType { get; set; } = "Unknown";
    /// <summary>Object name.</summary>
    public string Name { get; set; } = "";
    /// <summary>Command instance tag.</summary>
    public string? CommandInstanceTag { get; set; }
    /// <summary>Layer ID.</summary>
    public Guid LayerId { get; set; }
    /// <summary>Previous layer ID.</summary>
    public Guid? OldLayerId { get; set; }
    /// <summary>Previous layer path.</summary>
    public string? OldLayerPath { get; set; }
    /// <summary>New layer ID.</summary>
    public Guid? NewLayerId { get; set; }
    /// <summary>New layer path.</summary>
    public string? NewLayerPath { get; set; }
    /// <summary>Layer path.</summary>
    public string LayerPath { get; set; } = "";
    /// <summary>Previous name.</summary>
    public string? OldName { get; set; }
    /// <summary>New name.</summary>
    public string? NewName { get; set; }
    /// <summary>Previous color.</summary>
    public string? OldColor { get; set; }
    /// <summary>New color.</summary>
    public string? NewColor { get; set; }
    /// <summary>Previous color source.</summary>
    public string? OldColorSource { get; set; }
    /// <summary>New color source.</summary>
    public string? NewColorSource { get; set; }
    /// <summary>Previous material.</summary>
    public string? OldMaterial { get; set; }
    /// <summary>New material.</summary>
    public string? NewMaterial { get; set; }
    /// <summary>Previous visibility.</summary>
    public bool? OldVisible { get; set; }
    /// <summary>New visibility.</summary>
    public bool? NewVisible { get; set; }
    /// <summary>Previous locked state.</summary>
    public bool? OldLocked { get; set; }
    /// <summary>New locked state.</summary>
    public bool? NewLocked { get; set; }
    /// <summary>Previous plot weight.</summary>
    public double? OldPlotWeight { get; set; }
    /// <summary>New plot weight.</summary>
    public double? NewPlotWeight { get; set; }
    /// <summary>Per-key user-text changes.</summary>
    public List<UserTextChangeRecord>? UserTextChanges { get; set; }
    /// <summary>Object bounding box minimum.</summary>
    public double[] BboxMin { get; set; } = Array.Empty<double>();
    /// <summary>Object bounding box maximum.</summary>
    public double[] BboxMax { get; set; } = Array.Empty<double>();
}

/// <summary>
/// Record for a single key's user-text change.
/// </summary>
public class UserTextChangeRecord
{
    /// <summary>User-text key.</summary>
    public string Key { get; set; } = "";
    /// <summary>Value before the change, or null if the key was added.</summary>
    public string? OldValue { get; set; }
    /// <summary>Value after the change, or null if the key was removed.</summary>
    public string? NewValue { get; set; }
}
