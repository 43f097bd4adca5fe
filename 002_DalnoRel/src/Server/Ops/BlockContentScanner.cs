namespace DalnoRel.Server.Ops;

/// <summary>
/// The authoring decision for a block, decided by what it's made of rather than
/// what it's named.
/// </summary>
readonly record struct BlockContent(bool HasMeshable, bool HasCurves)
{
    /// True when the block makes something the Shape pipeline can author —
    /// it has a mesh, or it has no curves at all. A block of only curves
    /// belongs to Spline and must not be consumed by the Shape path.
    internal bool PairsInDiscover => HasMeshable || !HasCurves;

    /// The reason to give when a block has no authorable geometry.
    internal string EmptyReason => EmptyDefinitionWarnings.ReasonFor(HasMeshable);
}

/// <summary>What one definition member is, at the granularity the scan needs.</summary>
readonly record struct BlockContentItem(BlockContentKind Kind, Guid NestedDefinitionId)
{
    /// A meshable member short-circuits the whole walk: a block with any mesh
    /// part is pairable no matter what else it holds, so there is no point
    /// stat-ing a thousand grip spheres once the first part is found.
    internal static BlockContentItem Meshable { get; } = new(BlockContentKind.Meshable, Guid.Empty);
    internal static BlockContentItem Curve { get; } = new(BlockContentKind.Curve, Guid.Empty);
    internal static BlockContentItem Nested(Guid definitionId) => new(BlockContentKind.NestedBlock, definitionId);
}

/// <summary>
/// Walks a block definition — and every block nested inside it — looking for
/// what it is actually made of.
///
/// The walk is the whole point. A block of
/// LetterE{PrestressingTendon + ContinuitySpline} is a Spline rig; a block of
/// ColumnShape{Hull} is an authored shape, and nesting is the normal way to
/// compose one. Scanning only the top definition would call the second one
/// empty, because its members are instance references, not meshes.
/// </summary>
internal sealed class BlockContentScanner
{
    private readonly Func<Guid, IEnumerable<BlockContentItem>> _membersOf;
    private readonly Dictionary<Guid, BlockContent> _byDefinition = new();

    internal BlockContentScanner(Func<Guid, IEnumerable<BlockContentItem>> membersOf)
    {
        _membersOf = membersOf;
    }

    internal BlockContent Scan(Guid definitionId)
    {
        // The cache is keyed only by definition id and never invalidated, so a definition edited
        // after its first scan keeps its old answer for the life of this scanner.
        if (_byDefinition.TryGetValue(definitionId, out var cached)) return cached;

        var hasMeshable = false;
        var hasCurves = false;
        Walk(definitionId, 0, ref hasMeshable, ref hasCurves);

        var content = new BlockContent(hasMeshable, hasCurves);
        // Nested definitions are walked inline, not through Scan, so only the top-level id is
        // cached.
        _byDefinition[definitionId] = content;
        return content;
    }

    private void Walk(Guid definitionId, int depth, ref bool hasMeshable, ref bool hasCurves)
    {
        // Depth counts nesting levels from the scanned definition, so members ten levels below it
        // are still read. A self-referencing block therefore reports whatever its first eleven
        // levels hold instead of recursing forever.
        if (depth > 10) return; // a pathological self-reference must not hang the scan

        IEnumerable<BlockContentItem>? members = _membersOf(definitionId);
        // A definition with no member list counts as holding nothing, which reads as pairable
        // unless curves were found elsewhere.
        if (members is null) return;

        foreach (var member in members)
        {
            switch (member.Kind)
            {
                case BlockContentKind.Meshable:
                    hasMeshable = true;
                    // Returning skips the remaining members, so hasCurves may stay false even when
                    // curves follow. That is harmless because PairsInDiscover is already true.
                    return;                     // settled
                case BlockContentKind.Curve:
                    hasCurves = true;
                    break;
                case BlockContentKind.NestedBlock:
                    Walk(member.NestedDefinitionId, depth + 1, ref hasMeshable, ref hasCurves);
                    // Meshable is terminal: once any nested level sets it, every enclosing loop
                    // stops too, so the early return here unwinds the whole walk.
                    if (hasMeshable) return;
                    break;
            }
        }
    }
}
