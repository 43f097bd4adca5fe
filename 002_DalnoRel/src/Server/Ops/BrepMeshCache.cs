/*
 * Meshes a brep with the collision settings once per token, joins the parts into one mesh and
 * keeps it until Dispose releases each cached mesh.
 */
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Caches one joined collision mesh per geometry token; disposes all meshes on dispose.
/// </summary>
internal sealed class BrepMeshCache : IDisposable
{
    private readonly Dictionary<GeometryToken, Mesh> _cache = new();

    internal Mesh? GetOrMesh(GeometryToken token, Brep brep)
    {
        // A hit returns the stored mesh whatever brep is passed, so the token alone decides.
        if (_cache.TryGetValue(token, out Mesh? cached)) return cached;

        Mesh[]? parts = Mesh.CreateFromBrep(brep, DiscoverPipeline.CollisionMeshParameters);
        // A failure is not cached, so a later call for the same token meshes again.
        if (parts is null || parts.Length == 0) return null;

        var joined = new Mesh();
        foreach (Mesh part in parts) joined.Append(part);
        _cache[token] = joined;
        return joined;
    }

    public void Dispose()
    {
        foreach (Mesh mesh in _cache.Values) mesh.Dispose();
        _cache.Clear();
    }
}
