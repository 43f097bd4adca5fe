using System;
using System.Collections.Generic;
using Rhino.Geometry;
using DalnoRel.Server.Ops;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Converts each solid Brep to a Mesh at most once per discover pass, memoizing by
/// object id (failures included), and welds the converted parts into a single mesh.
/// </summary>
internal sealed class BrepMeshResolver : IDisposable
{
    private readonly UnsupportedGeometryReporter _reporter;
    private int _openWeldCount;
    /// <summary>Resolver-owned mesh + failure, keyed by object id.</summary>
    private readonly Dictionary<string, (Mesh? Mesh, UnsupportedSide? Failure)> _results = new();

    internal BrepMeshResolver(UnsupportedGeometryReporter reporter) => _reporter = reporter;

    /// <summary>Returns the memoized mesh for the brep, converting and welding it on first request.</summary>
    internal Mesh? Resolve(string brepId, Brep brep, string geometryType, out UnsupportedSide? failure)
    {
        // Failures are memoized too, so a brep that failed to convert is reported only once per
        // pass and never retried.
        if (_results.TryGetValue(brepId, out var entry)) { failure = entry.Failure; return entry.Mesh; }
        var parts = Mesh.CreateFromBrep(brep, DiscoverPipeline.CollisionMeshParameters);
        if (parts is null || parts.Length == 0)
        {
            failure = DescribeFailure(brep, geometryType);
            _results[brepId] = (null, failure);
            _reporter.Report(failure);
            return null;
        }
        // Append all parts, then weld once.
        var mesh = new Mesh();
        // Each part is disposed right after being copied in; only the combined mesh is kept and
        // owned by the resolver.
        foreach (var part in parts) { mesh.Append(part); part.Dispose(); }
        // Welding once after appending joins seams between parts, which welding each part
        // separately would leave open.
        MeshWeld.WeldCombined(mesh);
        // An open mesh from a solid brep is still stored and returned; it is only counted so a
        // warning can be logged.
        if (brep.IsSolid && !mesh.IsClosed) NoteOpenWeld(brepId, brep.Faces.Count);
        _results[brepId] = (mesh, null);
        failure = null;
        return mesh;
    }

    /// <summary>Tallies open welds per pass and logs each at debug level; the total is
    /// reported once as a warning on dispose.</summary>
    private void NoteOpenWeld(string brepId, int faceCount)
    {
        _openWeldCount++;
        Log.Debug(new PluginLogEvent("COLLISION_BREP_WELD_OPEN", new Dictionary<string, object?>
        {
            ["brep_id"] = brepId,
            ["face_count"] = faceCount
        }));
    }

    private void ReportOpenWelds()
    {
        if (_openWeldCount == 0) return;
        Log.Warn(new PluginLogEvent("COLLISION_BREP_MESH_NOT_CLOSED", new Dictionary<string, object?>
        {
            ["open_weld_count"] = _openWeldCount
        }));
        // Resetting the count keeps a second Dispose from warning again.
        _openWeldCount = 0;
    }

    private static UnsupportedSide DescribeFailure(Brep brep, string geometryType) => new()
    {
        GeometryType = geometryType,
        ReasonCode = "adapt_failed",
        Conversion = "to_mesh",
        IsValid = brep.IsValid,
        IsSolid = brep.IsSolid,
        FaceCount = brep.Faces.Count
    };

    public void Dispose()
    {
        ReportOpenWelds();
        // Callers must not use returned meshes after Dispose, since the resolver disposes every
        // mesh it returned.
        foreach (var (mesh, _) in _results.Values) mesh?.Dispose();
        _results.Clear();
    }
}
