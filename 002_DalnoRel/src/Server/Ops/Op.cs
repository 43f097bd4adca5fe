using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rhino;

namespace DalnoRel.Server.Ops;

/// <summary>
/// An operation is chosen by Name and runs against the document, with refs holding ids that Execute
/// may remap.
/// </summary>
public interface IOp
{
    string Name { get; }
    Models.OpResult Execute(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs);
}

/// <summary>
/// A slice of a collection, as start index and count, given to everything that walks the
/// collection in chunks.
/// </summary>
[StructLayout(LayoutKind.Auto)]
internal readonly struct ChunkRange
{
    /// <summary>
    /// Neither value is checked here; callers keep start and count inside the collection.
    /// </summary>
    public ChunkRange(int start, int count)
    {
        Start = start;
        Count = count;
    }

    public int Start { get; }
    public int Count { get; }
}
