using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Definition-space collider parts from
/// <see cref="InstanceGeometryCollector.BuildDefinitionParts"/>: kept identical for every
/// occurrence of the definition, so that an occurrence that cannot be placed can never change
/// another occurrence's parts. Placement is one transform of an owned duplicate, performed once
/// per occurrence.
/// </summary>
internal static class DefinitionToWorld
{
    internal static T? Duplicate<T>(T geometry, Transform xform)
        where T : GeometryBase
    {
        // The duplicate is transformed, never the definition geometry itself, so the shared
        // definition parts stay identical for every occurrence.
        var duplicate = (T)geometry.Duplicate();
        if (InstanceGeometryCollector.TryTransform(duplicate, xform)) return duplicate;

        // A duplicate whose transform failed is disposed here, so the caller only ever receives
        // null or a fully placed copy.
        duplicate.Dispose();
        return null;
    }
}

/// <summary>
/// The definition's mesh and the placement transform, kept intact so the MESH <i>form</i> of an
/// occurrence can be derived on demand.
/// </summary>
[StructLayout(LayoutKind.Auto)]
internal readonly record struct DefinitionMeshForm(Mesh DefinitionMesh, Transform Xform);

/// <summary>
/// One collision part of one side in the canonical (world) frame, with its Brep and mesh forms
/// derived lazily.
/// </summary>
internal sealed class CollisionPart(
    GeometryBase source,
    CollisionKind kind,
    bool ownsSource,
    DefinitionMeshForm? meshFormSource = null) : System.IDisposable
{
    private readonly bool _ownsSource = ownsSource;
    private readonly DefinitionMeshForm? _meshFormSource = meshFormSource;
    private Brep? _convertedBrep;
    private UnsupportedSide? _conversionFailure;
    private bool _conversionTried;
    private Mesh? _meshForm;
    private UnsupportedSide? _meshFormFailure;
    private bool _meshFormTried;

    internal GeometryBase Source { get; } = source;
    internal CollisionKind Kind { get; } = kind;
    internal bool HasMeshForm => _meshFormSource is not null;

    /// <summary>
    /// The part's narrow-phase object for BREP_BALANCED: a SubD converts to a Brep;
    /// every other part is paired as-is.
    /// </summary>
    internal GeometryBase? NarrowPhaseGeometry(string geometryType, out UnsupportedSide? failure)
    {
        // Only a SubD needs conversion; any other source is returned as-is and reports no failure.
        if (Source is not SubD subD) { failure = null; return Source; }

        // Conversion runs at most once per part; a null result is remembered along with its
        // failure, so later calls return the same pair without retrying.
        if (!_conversionTried)
        {
            _conversionTried = true;
            _convertedBrep = subD.ToBrep(SubDToBrepOptions.Default);
            if (_convertedBrep is null)
            {
                _conversionFailure = CollisionRunContext.BrepConversionFailure(
                    geometryType, subD.IsValid, subD.IsSolid, subD.Faces.Count);
            }
        }

        failure = _conversionFailure;
        return _convertedBrep;
    }

    /// <summary>
    /// The part's mesh in the world frame, derived once as an owned, transformed duplicate of the
    /// definition's mesh, so many occurrences of one definition can never leak mutation into each
    /// other. A part with no mesh form is never asked for one.
    /// </summary>
    internal Mesh? MeshForm(string geometryType, out UnsupportedSide? failure)
    {
        // Callers check HasMeshForm first; reaching here without a mesh form means that check was
        // skipped.
        if (_meshFormSource is not { } entry) throw new System.Diagnostics.UnreachableException(
            "A collision part without a mesh form was asked for one.");

        // The world-frame mesh is built at most once and owned by this part, so repeated requests
        // share one copy and a failure is reported the same way each time.
        if (!_meshFormTried)
        {
            _meshFormTried = true;
            _meshForm = DefinitionToWorld.Duplicate(entry.DefinitionMesh, entry.Xform);
            _meshFormFailure = _meshForm is null
                ? new UnsupportedSide { GeometryType = geometryType, ReasonCode = "adapt_failed", Conversion = "definition_mesh" }
                : null;
        }

        failure = _meshFormFailure;
        return _meshForm;
    }

    /// <summary>An independently owned copy—used when one geometry ends up paired twice.</summary>
    internal CollisionPart Duplicate() => new(Source.Duplicate(), Kind, ownsSource: true, _meshFormSource);

    public void Dispose()
    {
        // A borrowed source is left to its owner; derived forms are always owned and always
        // disposed.
        if (_ownsSource) Source.Dispose();
        _convertedBrep?.Dispose();
        _meshForm?.Dispose();
    }
}

/// <summary>
/// The geometry parts standing in for one side of one pair, in canonical source order: the Brep
/// part, then the mesh part, then the curve parts.
/// </summary>
internal sealed class CollisionParts : System.IDisposable
{
    private readonly List<CollisionPart> _parts;

    private CollisionParts(List<CollisionPart> parts)
    {
        // An empty side is refused because PrimaryKind reads the first part.
        if (parts.Count == 0) throw new System.ArgumentException("A collision side needs at least one part.", nameof(parts));
        _parts = parts;
    }

    internal IReadOnlyList<CollisionPart> Items => _parts;

    /// <summary>The kind reported for the side: the first part's, the Brep part when there is one.</summary>
    internal CollisionKind PrimaryKind => _parts[0].Kind;

    internal static CollisionParts Single(GeometryBase geometry, CollisionKind kind, bool ownsSource) =>
        new([new CollisionPart(geometry, kind, ownsSource)]);

    /// <summary>
    /// One occurrence's parts: the placed definition parts in canonical order.
    /// Null signals a transform failure on one of the sources, or that no part remains.
    /// </summary>
    /// <param name="definition">Definition-space parts, built once per definition.</param>
    /// <param name="xform">The occurrence's placement transform (canonical = transform x definition source).</param>
    /// <param name="meshForm">
    /// The definition's mesh and the occurrence's transform, for the MESH form of the occurrence.
    /// It is attached to the Brep part only when the definition has no mesh part.
    /// </param>
    internal static CollisionParts? ToWorld(DefinitionParts definition, Transform xform, DefinitionMeshForm? meshForm)
    {
        var parts = new List<CollisionPart>();
        if (definition.Brep is not null)
        {
            var brep = DefinitionToWorld.Duplicate(definition.Brep, xform);
            // Any failed placement discards the parts placed so far and yields null for the whole
            // occurrence, never a partial side.
            if (brep is null) return DisposeAll(parts);
            // An inward-oriented solid is flipped so every placed Brep part faces outward before
            // pairing.
            if (brep.SolidOrientation == BrepSolidOrientation.Inward) brep.Flip();
            // The mesh form rides on the Brep part only when no mesh part exists; otherwise the
            // mesh part already covers the MESH form and a second copy would duplicate it.
            parts.Add(new CollisionPart(brep, CollisionKind.Brep, ownsSource: true, meshFormSource: definition.Mesh is null ? meshForm : null));
        }

        if (definition.Mesh is not null && !TryAddToWorld(parts, definition.Mesh, CollisionKind.Mesh, xform)) return DisposeAll(parts);
        foreach (var curve in definition.Curves)
        {
            if (!TryAddToWorld(parts, curve, CollisionKind.Curve, xform)) return DisposeAll(parts);
        }

        // A definition with no Brep, no mesh and no curves yields null rather than an empty side,
        // which the constructor would reject.
        return parts.Count > 0 ? new CollisionParts(parts) : null;
    }

    private static bool TryAddToWorld(List<CollisionPart> parts, GeometryBase geometry, CollisionKind kind, Transform xform)
    {
        var world = DefinitionToWorld.Duplicate(geometry, xform);
        if (world is null) return false;

        parts.Add(new CollisionPart(world, kind, ownsSource: true));
        return true;
    }

    private static CollisionParts? DisposeAll(List<CollisionPart> parts)
    {
        foreach (var part in parts) part.Dispose();
        return null;
    }

    /// <summary>Independently owned copies, one deep copy per part.</summary>
    internal CollisionParts Duplicate()
    {
        var copies = new List<CollisionPart>(_parts.Count);
        try
        {
            // If copying fails partway, the copies already made are disposed before the exception
            // propagates.
            foreach (var part in _parts) copies.Add(part.Duplicate());
            return new CollisionParts(copies);
        }
        catch
        {
            DisposeAll(copies);
            throw;
        }
    }

    /// <summary>Every ordered pairing of side A's parts with side B's parts.</summary>
    internal static IEnumerable<(CollisionPart PartA, CollisionPart PartB)> PartPairs(
        IReadOnlyList<CollisionPart> a, IReadOnlyList<CollisionPart> b)
    {
        // Pairs come out A-major: for A parts [a1, a2] and B parts [b1, b2] the order is a1b1,
        // a1b2, a2b1, a2b2.
        foreach (var partA in a)
        {
            foreach (var partB in b) yield return (partA, partB);
        }
    }

    public void Dispose()
    {
        foreach (var part in _parts) part.Dispose();
    }
}
