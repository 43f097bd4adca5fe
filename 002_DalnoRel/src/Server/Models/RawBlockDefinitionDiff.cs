namespace DalnoRel.Server.Models;

/// <summary>
/// Raw data from a block definition table event.
/// </summary>
public class RawBlockDefinitionDiff
{
    /// <summary>Event type string.</summary>
    public string Event { get; set; } = "added";
    /// <summary>Block definition name.</summary>
    public string Name { get; set; } = "";
    /// <summary>Instance count after the event.</summary>
    public int InstanceCountAfter { get; set; }
}
