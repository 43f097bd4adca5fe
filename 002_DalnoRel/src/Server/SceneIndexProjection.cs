/*
 * Converts RhinoCommon objects and layers into the plain SceneIndex records, so the index itself
 * never holds Rhino types. SceneIndexScan and SceneIndexCollection carry batches of converted
 * records together with failure counts.
 */
using System;
using System.Collections.Generic;
using Rhino.DocObjects;
using Rhino.Geometry;
using DalnoRel.Server.Ops;

namespace DalnoRel.Server;

internal static class SceneIndexProjection
{
    internal static SceneIndexEntry ToEntry(RhinoObject obj, Layer layer)
    {
        var bbox = ObjectBounds.Of(obj);
        // Both arrays are always [X, Y, Z] of length 3, the shape that BboxEquals and BboxDelta
        // compare element by element.
        var (bboxMin, bboxMax) = (new[] { bbox.Min.X, bbox.Min.Y, bbox.Min.Z }, new[] { bbox.Max.X, bbox.Max.Y, bbox.Max.Z });
        // LayerId comes from the layer argument and not from the object, so callers must pass the
        // object's containing layer.
        return new SceneIndexEntry(
            id: obj.Id,
            bboxMin: bboxMin,
            bboxMax: bboxMax,
            layerId: layer.Id,
            objectType: obj.ObjectType.ToString(),
            name: obj.Attributes.Name ?? "",
            visible: obj.Visible);
    }

    internal static SceneIndexLayer ToLayer(Layer layer) => new(
        id: layer.Id,
        path: layer.FullPath ?? "",
        visible: layer.IsVisible);

    internal static SceneIndexDelta ToUpsertDelta(RhinoObject obj, Layer layer)
    {
        // Going through ToEntry gives upsert deltas the same normalization as full-scan entries.
        var entry = ToEntry(obj, layer);
        return new SceneIndexDelta(entry.Id, entry.BboxMin, entry.BboxMax, entry.LayerId, entry.ObjectType, entry.Name, entry.Visible, false);
    }
}

internal sealed record SceneIndexScan(
    IReadOnlyList<SceneIndexLayer> Layers,
    IReadOnlyList<SceneIndexEntry> Entries,
    long BboxMs,
    int FailedObjectCount,
    string? FirstErrorType)
{
    /// <summary>
    /// This is a single shared instance with zero timing, no failures and no error type.
    /// </summary>
    public static SceneIndexScan Empty { get; } = new(Array.Empty<SceneIndexLayer>(), Array.Empty<SceneIndexEntry>(), 0, 0, null);
}

internal readonly record struct SceneIndexCollection(IReadOnlyList<SceneIndexEntry> Entries, int FailedCount, string? FirstErrorType);
