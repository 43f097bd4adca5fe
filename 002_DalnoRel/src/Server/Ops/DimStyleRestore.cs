namespace DalnoRel.Server.Ops;

/// <summary>Rollback decision for the document's current dimension style, free of Rhino.</summary>
internal static class DimStyleRestore
{
    /// <summary>True when the batch left a different dimension style current than it found.</summary>
    internal static bool NeedsRestore(int currentIndex, int priorIndex) => currentIndex != priorIndex;
}
