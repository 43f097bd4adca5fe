namespace DalnoRel.Server;

/// <summary>The finished state snapshot needed to issue a coalesced scene diff.</summary>
/// <param name="Kind">Which overlapping document open reached its true end.</param>
/// <param name="AddedObjectCount">Objects added by the merge or the outermost reference read, or zero otherwise.</param>
/// <param name="RebuildIndex">Rebuild the scene index once now that the open has ended.</param>
/// <param name="ClearCaches">Clear file-analysis caches once after the outermost reference read.</param>
/// <param name="Unmatched">An ending read had no matching begin event.</param>
internal readonly record struct DocumentOpenEnd(
    DocumentOpenKind Kind,
    int AddedObjectCount,
    bool RebuildIndex,
    bool ClearCaches,
    bool Unmatched);
