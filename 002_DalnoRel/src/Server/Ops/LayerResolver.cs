using System;
using System.Collections.Generic;
using System.Linq;
using DalnoRel.Server.Models;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Thrown when a layer UUID parses but matches no live layer in the current
/// document. Caught at the <c>manage_layers</c> Execute boundary (via
/// <see cref="LayerResolver.GuardNotFound"/>) and translated into a stable
/// <c>NOT_FOUND</c> error code, so clients can re-enumerate instead of
/// retrying a dead ID.
/// </summary>
internal sealed class LayerNotFoundException : Exception
{
    public LayerNotFoundException(string layerId) : base($"Layer {layerId} not found")
    {
        LayerId = layerId;
    }

    public string LayerId { get; }
}

/// <summary>
/// Resolves the canonical layer identifier — a Rhino <b>Layer UUID</b> — to a
/// <see cref="Layer"/> in the live document, for every layer-consuming tool.
/// Rhino layer <i>names</i> are documented as non-unique, so an ID is the only
/// reference that cannot silently bind to a different same-named layer.
///
/// No name fallback, no creation of a missing layer, no silent re-home of an
/// unknown ID to a default layer.
/// </summary>
internal static class LayerResolver
{
    /// <summary>
    /// Resolves a layer UUID string to a live layer, rejecting anything that
    /// fails validation.
    /// </summary>
    /// <param name="doc">Live document.</param>
    /// <param name="layerId">Layer UUID string (callers pass the raw UUID).</param>
    /// <param name="operation">Calling operation, used for stable rejection logging.</param>
    /// <returns>The matching live layer.</returns>
    /// <exception cref="ArgumentException">The ID is not a parseable UUID.</exception>
    /// <exception cref="LayerNotFoundException">No live layer has that ID.</exception>
    public static Layer Resolve(RhinoDoc doc, string layerId, string operation)
    {
        // A malformed UUID throws ArgumentException, which GuardNotFound does not catch; only a
        // well-formed UUID that matches no layer becomes NOT_FOUND.
        if (!Guid.TryParse(layerId, out var id))
        {
            // Bounded summary only — the raw value is never logged.
            Log.Warn(new PluginLogEvent("LAYER_REFERENCE_REJECTED", new()
            {
                ["op"] = operation,
                ["reason_code"] = "invalid_id",
                ["layer_id_length"] = layerId.Length,
            }));
            throw new ArgumentException($"layer_id must be a UUID: '{layerId}'");
        }

        return Resolve(doc, id, operation);
    }

    /// <summary>
    /// Resolves a layer UUID to a live layer.
    /// </summary>
    /// <param name="doc">Live document.</param>
    /// <param name="layerId">Layer UUID.</param>
    /// <param name="operation">Calling operation, used for stable rejection logging.</param>
    /// <returns>The matching live layer.</returns>
    /// <exception cref="LayerNotFoundException">No live layer has that ID.</exception>
    public static Layer Resolve(RhinoDoc doc, Guid layerId, string operation)
    {
        var layer = doc.Layers.FindId(layerId);
        // FindId can return a soft-deleted layer, so IsDeleted is checked too and such a layer
        // counts as not found.
        if (layer is not null && !layer.IsDeleted) return layer;

        // Bounded summary only.
        Log.Warn(new PluginLogEvent("LAYER_ID_NOT_FOUND", new()
        {
            ["op"] = operation,
            ["reason_code"] = "not_found",
            ["layer_id"] = layerId.ToString(),
        }));
        throw new LayerNotFoundException(layerId.ToString());
    }

    /// <summary>
    /// Runs <paramref name="action"/> and converts a stale-ID miss into a
    /// stable <c>NOT_FOUND</c> result rather than an opaque unhandled
    /// exception. Wrap an op's dispatch in this so every
    /// <c>manage_layers</c> action translates a dead ID the same way.
    /// </summary>
    /// <param name="action">The op body to run.</param>
    /// <returns>The op's result, or a <c>NOT_FOUND</c> error result.</returns>
    public static OpResult GuardNotFound(Func<OpResult> action)
    {
        // Only LayerNotFoundException is translated; every other exception passes through to the
        // caller.
        try
        {
            return action();
        }
        catch (LayerNotFoundException ex)
        {
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "NOT_FOUND", Message = ex.Message }
            };
        }
    }

    /// <summary>
    /// Collects the layer index set for targeted enumeration. When
    /// <paramref name="includeSublayers"/> is <c>false</c> the set contains
    /// only the target layer's index; when <c>true</c> it also contains every
    /// descendant encountered while walking
    /// <see cref="Layer.ParentLayerId"/> downward. The target is resolved by
    /// UUID, so same-named siblings under another parent are never swept in.
    /// </summary>
    public static HashSet<int> CollectSubtreeIndices(RhinoDoc doc, Guid layerId,
        bool includeSublayers, string operation)
    {
        var layer = Resolve(doc, layerId, operation);
        // The target index is always included, even when includeSublayers is false.
        var indices = new HashSet<int> { layer.Index };
        if (!includeSublayers) return indices;

        CollectDescendantIndices(doc, layerId, indices);
        return indices;
    }

    /// <summary>
    /// Collects the full subtree of layers rooted at <paramref name="parentId"/>
    /// in <b>post-order</b> (deepest descendants first). Destructive callers
    /// (delete) consume this order.
    /// </summary>
    public static List<Layer> CollectLayerSubtree(RhinoDoc doc, Guid parentId)
    {
        var result = new List<Layer>();
        // Scans the whole layer table at each level, so the cost is roughly the number of layers
        // times the subtree size. The root itself is excluded; a Guid.Empty parentId collects
        // every top-level tree.
        foreach (var child in doc.Layers.Where(l => !l.IsDeleted && l.ParentLayerId == parentId))
        {
            result.AddRange(CollectLayerSubtree(doc, child.Id));
            result.Add(child);
        }
        return result;
    }


    /// <summary>
    /// Finds the first live layer not in <paramref name="deletedIndices"/> so
    /// selected-layer deletion can reassign content to an explicit destination
    /// before the bulk delete.
    /// </summary>
    public static Layer? FindLiveDestination(RhinoDoc doc, HashSet<int> deletedIndices)
    {
        // Returns the first live layer in table order that is outside the deleted set, not
        // necessarily the default layer.
        foreach (var candidate in doc.Layers)
        {
            if (candidate.IsDeleted) continue;
            if (deletedIndices.Contains(candidate.Index)) continue;
            return candidate;
        }
        return null;
    }

    /// <summary>
    /// Builds the common <c>layers</c> array (<c>layer_id</c> + structured
    /// <c>layer_path</c>) materialised for the given objects, ordered by path.
    /// </summary>
    public static List<Dictionary<string, object>> BuildLayerDictionary(RhinoDoc doc,
        IEnumerable<RhinoObject> objects)
    {
        // Groups by layer ID so that many objects on one layer produce a single entry; ties in
        // path are left in grouping order.
        return objects
            .Select(o => doc.Layers[o.Attributes.LayerIndex])
            .GroupBy(layer => layer.Id)
            .Select(group => new Dictionary<string, object>
            {
                ["layer_id"] = group.Key.ToString(),
                ["layer_path"] = group.First().FullPath
            })
            .OrderBy(layer => (string)layer["layer_path"])
            .ToList();
    }

    /// <summary>
    /// Recursively walks the layer table collecting the indices of every
    /// <b>live</b> descendant of <paramref name="parentId"/> via
    /// <see cref="Layer.ParentLayerId"/>. Deleted layers and their subtrees are
    /// excluded.
    /// </summary>
    private static void CollectDescendantIndices(RhinoDoc doc, Guid parentId,
        HashSet<int> indices)
    {
        foreach (var child in doc.Layers.Where(l => !l.IsDeleted && l.ParentLayerId == parentId))
        {
            indices.Add(child.Index);
            CollectDescendantIndices(doc, child.Id, indices);
        }
    }
}
