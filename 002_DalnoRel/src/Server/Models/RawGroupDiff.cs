namespace DalnoRel.Server.Models;

/// <summary>
/// Raw data from a group table event.
/// </summary>
public class RawGroupDiff
{
    /// <summary>Event type string.</summary>
    public string Event { get; set; } = "";
    /// <summary>Group index.</summary>
    public int Index { get; set; }
    /// <summary>Group name, or empty when the group no longer resolves.</summary>
    public string Name { get; set; } = "";
    /// <summary>Member object IDs; empty for a deleted group.</summary>
    public List<string> Members { get; set; } = new();
}
