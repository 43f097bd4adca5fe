using System;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Resolves a hatch <c>pattern_index</c> to its human name for the
/// <c>pattern_name</c> field on emitted hatch attributes. Two entry points:
/// one takes the <see cref="RhinoDoc"/> directly, the other the object whose
/// owning document holds the pattern table.
/// </summary>
internal static class HatchPatternNames
{
    /// <summary>
    /// The shared range-check + name-lookup core. An index outside the table,
    /// or a pattern without a name, resolves to <c>""</c>.
    /// </summary>
    internal static string Resolve(int patternIndex, int patternCount, Func<int, string?> nameAt) =>
        patternIndex is >= 0 and var i && i < patternCount ? nameAt(i) ?? "" : "";

    internal static string Of(RhinoDoc doc, int patternIndex)
    {
        // The assert runs before the null check, so a call from the wrong thread is reported even
        // when the argument is also null.
        UiThreadGuard.Assert("HatchPatternNames.Of");
        ArgumentNullException.ThrowIfNull(doc);
        return ResolveIn(doc, patternIndex);
    }

    /// <summary>Resolves against the object's owning document, or returns
    /// <c>""</c> when the object has no document.</summary>
    internal static string OfObject(RhinoObject obj, int patternIndex)
    {
        UiThreadGuard.Assert("HatchPatternNames.OfObject");
        ArgumentNullException.ThrowIfNull(obj);
        RhinoDoc? doc = obj.Document;
        // An object that is not attached to a document yields "", the same value as an
        // out-of-range index.
        return doc is null ? "" : ResolveIn(doc, patternIndex);
    }

    private static string ResolveIn(RhinoDoc doc, int patternIndex)
    {
        HatchPatternTable table = doc.HatchPatterns;
        // The pattern table is captured once, so the count and the lookup both read the same
        // table.
        return Resolve(patternIndex, table.Count, i => table[i]?.Name);
    }
}
