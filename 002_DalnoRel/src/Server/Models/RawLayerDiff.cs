namespace DalnoRel.Server.Models;

/// <summary>
/// Raw data from a layer table event.
/// </summary>
public class RawLayerDiff
{
    /// <summary>
    /// Event type string.
    /// </summary>
    public string Event { get; set; } = "";
    /// <summary>Layer ID.</summary>
    public Guid LayerId { get; set; }
    /// <summary>Layer path.</summary>
    public string LayerPath { get; set; } = "";
    /// <summary>Changed properties.</summary>
    public Dictionary<string, object>? Changes { get; set; }
    /// <summary>Object count after the event, or -1 if unknown.</summary>
    public int ObjectCountAfter { get; set; } = -1;
    /// <summary>Object count before the event, or -1 if unknown.</summary>
    public int ObjectCountBefore { get; set; } = -1;
}
