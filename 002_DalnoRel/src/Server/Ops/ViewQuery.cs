using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using DalnoRel.Server.Models;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Handler for the <c>visible</c> view query. Returns the live contents of
/// the active viewport. Occlusion is coarse frustum-only via
/// <see cref="RhinoViewport.IsVisible(BoundingBox)"/>; objects hidden behind
/// others may still be counted. Rows are serialized via the shared
/// <see cref="ObjectRowBuilder.Build"/> shape.
/// </summary>
public static class ViewQuery
{
    private const int MaxDetailedRows = 200;

    private const string OcclusionNote =
        "Objects in the view cone; may include objects hidden behind others. " +
        "Capture the user view when occlusion matters.";

    /// <summary>
    /// Collect visible objects in the active viewport's frustum and
    /// build the response payload.
    /// </summary>
    public static OpResult Run(RhinoDoc doc)
    {
        RhinoView? view = doc.Views.ActiveView;
        if (view == null)
        {
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo
                {
                    Code = "NO_ACTIVE_VIEW",
                    Message = "No active view to read.",
                },
            };
        }

        RhinoViewport viewport = view.ActiveViewport;
        List<RhinoObject> visible = CollectInFrustum(doc, viewport);

        var typeCounts = CountTypes(visible);
        var data = new Dictionary<string, object?>
        {
            ["viewport_name"] = viewport.Name ?? "",
            ["camera"] = CameraPoseFormatter.Build(viewport, DisplayDecimals.LengthFor(doc.ModelAbsoluteTolerance)),
            ["occlusion"] = "frustum_only",
            ["occlusion_note"] = OcclusionNote,
        };

        // Past 200 rows the object and layer listings are dropped entirely, not truncated; only
        // counts are returned.
        bool degraded = visible.Count > MaxDetailedRows;
        var meta = new Dictionary<string, object?>
        {
            ["total_visible"] = visible.Count,
            ["returned"] = degraded ? 0 : visible.Count,
            ["degraded"] = degraded,
            ["type_counts"] = typeCounts,
        };

        if (degraded)
        {
            meta["layer_counts"] = CountByLayer(doc, visible);
        }
        else
        {
            // Layers are resolved only for the detailed path; the degraded path reports per-layer
            // counts in meta instead.
            data["objects"] = ObjectRowBuilder.Build(doc, visible);
            data["layers"] = LayerResolver.BuildLayerDictionary(doc, visible);
        }

        data["_meta"] = meta;

        Log.Debug(new PluginLogEvent("VISIBLE_QUERY_SERVED",
            new Dictionary<string, object?> { ["total_visible"] = visible.Count, ["degraded"] = degraded }));

        return new OpResult { Ok = true, Data = data };
    }

    /// <summary>
    /// Frustum-only collection: includes every visible, non-deleted
    /// object whose bounding box is valid and visible in the viewport.
    /// Returns references in document order.
    /// </summary>
    private static List<RhinoObject> CollectInFrustum(
        RhinoDoc doc, RhinoViewport viewport)
    {
        var results = new List<RhinoObject>();
        foreach (RhinoObject obj in doc.Objects)
        {
            if (obj.IsDeleted) continue;
            // Hidden objects are skipped, but layer visibility is not checked here.
            if (!obj.Visible) continue;

            // ObjectBounds.Of falls back for block instances, whose
            // geometry bounding box can be invalid.
            BoundingBox bb = ObjectBounds.Of(obj);
            if (!bb.IsValid) continue;

            // Frustum test only: an object behind another still passes, as OcclusionNote warns.
            if (viewport.IsVisible(bb)) results.Add(obj);
        }
        return results;
    }

    private static Dictionary<string, int> CountTypes(IReadOnlyList<RhinoObject> objects)
    {
        var result = new Dictionary<string, int>();
        foreach (RhinoObject obj in objects)
        {
            string key = obj.ObjectType.ToString();
            // Keys are the ObjectType enum names; a missing key reads as 0 before increment.
            result[key] = result.GetValueOrDefault(key) + 1;
        }
        return result;
    }

    private static List<Dictionary<string, object?>> CountByLayer(
        RhinoDoc doc, IReadOnlyList<RhinoObject> objects)
    {
        // Grouped by layer Id and sorted by count descending; ties keep first-seen order because
        // OrderByDescending is stable.
        return objects
            .Select(o => doc.Layers[o.Attributes.LayerIndex])
            .GroupBy(layer => layer.Id)
            .Select(group => new Dictionary<string, object?>
            {
                ["layer_id"] = group.Key.ToString(),
                ["layer_path"] = group.First().FullPath,
                ["count"] = group.Count(),
            })
            .OrderByDescending(entry => (int)entry["count"]!)
            .ToList();
    }
}
