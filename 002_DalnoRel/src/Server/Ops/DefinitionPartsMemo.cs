using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Caches each definition's source-document scan for the length of a run.
/// One definition is often referenced many times, and the source scan copies every mesh and
/// curve it finds.
/// </summary>
internal sealed class DefinitionPartsMemo : System.IDisposable
{
    private readonly Dictionary<System.Guid, DefinitionParts?> _byDefinition = new();

    internal DefinitionParts? Get(InstanceDefinition definition, RhinoDoc doc)
    {
        // The lookup tests presence, not value, so a definition whose build returned null is
        // served from the cache and never rebuilt.
        if (_byDefinition.TryGetValue(definition.Id, out var cached)) return cached;

        var built = InstanceGeometryCollector.BuildDefinitionParts(definition, doc, Log.Warn);
        _byDefinition[definition.Id] = built; // a failure is cached too: the source is stable for the run
        if (built?.Brep is { IsSolid: false }) LogBrepPartNotSolid(definition.Index, built.BrepSourceCount);
        return built;
    }

    private static void LogBrepPartNotSolid(int definitionIndex, int sourceCount) => Log.Debug(new PluginLogEvent(
        "COLLISION_DEFINITION_BREP_NOT_SOLID",
        new Dictionary<string, object?> { ["definition_index"] = definitionIndex, ["brep_source_count"] = sourceCount }));

    public void Dispose()
    {
        // Each cached build is disposed exactly once here; callers only place owned duplicates, so
        // nothing handed out refers to these parts.
        foreach (var built in _byDefinition.Values) built?.Dispose();
        _byDefinition.Clear();
    }
}
