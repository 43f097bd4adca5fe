/*
 * Captures an image of a Rhino model view framed around one or more target objects and returns it
 * as base64 PNG with camera and framing details. Execute resolves the targets, builds an inflated
 * union bounding box and picks a non-page view. It then changes that live viewport's display mode,
 * camera and selection, captures at a fixed size, and retries once if the image looks blank. A
 * finally block puts the selection, display mode and projection back. Highlighting works by
 * selecting the highlight objects during capture, and one debug dictionary gathers details across
 * every step into the result.
 */
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using DalnoRel.Server.Models;

namespace DalnoRel.Server.Ops;

public class CaptureViewportOp : IOp
{
    public string Name => "capture_viewport";

    /// <summary>
    /// Each vector is the direction the camera looks, from camera toward target, so "top" looks
    /// down along -Z. Only these six names get a parallel camera; any other name falls through to
    /// the perspective setup.
    /// </summary>
    private static readonly Dictionary<string, Vector3d> NamedViewDirections = new(StringComparer.OrdinalIgnoreCase)
    {
        ["top"] = new Vector3d(0, 0, -1),
        ["bottom"] = new Vector3d(0, 0, 1),
        ["front"] = new Vector3d(0, 1, 0),
        ["back"] = new Vector3d(0, -1, 0),
        ["left"] = new Vector3d(1, 0, 0),
        ["right"] = new Vector3d(-1, 0, 0),
    };

    /// <summary>
    /// The reported "resolution" always uses these constants, while debug "bitmap_size" records
    /// what the capture actually returned.
    /// </summary>
    private const int CaptureWidth = 1024;
    private const int CaptureHeight = 768;
    /// <summary>
    /// Fraction of the box diagonal added as margin on every side: a box from 0 to 10 in X with
    /// diagonal 20 grows by 3, to -3 to 13.
    /// </summary>
    private const double BBoxInflation = 0.15;

    public OpResult Execute(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var targetIds = ArgHelper.ResolveTarget(args, refs);
        if (targetIds.Count == 0)
            throw new ArgumentException("capture_viewport requires at least one target object.");

        var viewName = NormalizeViewName(ArgHelper.GetOptionalString(args, "view", null));
        var displayModeName = NormalizeDisplayModeName(ArgHelper.GetOptionalString(args, "display_mode", null));
        var highlightIds = ParseHighlightIds(args);

        // Ids that no longer exist are skipped, so if none resolve the box stays empty and invalid
        // and the call fails here.
        var bbox = ComputeUnionBBox(doc, targetIds);
        if (!bbox.IsValid)
            throw new ArgumentException("Could not compute bounding box for target objects.");

        // This count feeds only the debug output; unresolved ids are otherwise ignored silently.
        var resolvedCount = 0;
        foreach (var id in targetIds)
        {
            if (doc.Objects.FindId(id) != null) resolvedCount++;
        }

        // Inflation happens before the debug block, so the reported min, max and diagonal describe
        // the padded frame, not the raw objects.
        bbox.Inflate(bbox.Diagonal.Length * BBoxInflation);

        var view = SelectCaptureView(doc, viewName);
        if (view == null)
            throw new InvalidOperationException("No model view available for capture.");

        var vp = view.ActiveViewport;

        // The display mode and projection are saved before anything changes so the finally block
        // can restore them; PopViewProjection there pairs with this push.
        var originalDisplayMode = vp.DisplayMode;
        vp.PushViewProjection();

        var debugInfo = new Dictionary<string, object>
        {
            ["requested_ids"] = targetIds.Count,
            ["resolved_ids"] = resolvedCount,
            ["bbox_min"] = FormatPoint(bbox.Min),
            ["bbox_max"] = FormatPoint(bbox.Max),
            ["bbox_diagonal"] = Math.Round(bbox.Diagonal.Length, 1),
            ["view"] = viewName,
            ["display_mode"] = displayModeName,
            ["capture_method"] = "CaptureToBitmap_live_view",
            ["source_view_name"] = view.ActiveViewport.Name,
            ["source_view_is_page"] = view is RhinoPageView,
        };

        // The user's selection is recorded because highlighting reuses selection and would
        // otherwise overwrite it.
        var originalSelectedIds = doc.Objects
            .GetSelectedObjects(false, false)
            .Select(o => o.Id)
            .ToList();

        // Clearing first means only highlight objects show as selected in the image; unknown
        // highlight ids are skipped.
        doc.Objects.UnselectAll();
        if (highlightIds.Count > 0)
        {
            foreach (var id in highlightIds)
            {
                doc.Objects.FindId(id)?.Select(true);
            }
        }

        try
        {
            // Temporarily modify the live viewport.
            vp.DisplayMode = ResolveDisplayMode(displayModeName);
            SetupViewportCamera(vp, bbox, viewName);

            // Capture happens after camera setup so the framed camera is what gets rendered; the
            // bitmap is disposed when the try block exits.
            using var bitmap = ViewportCapture.CaptureAtResolution(view, CaptureWidth, CaptureHeight);
            if (bitmap == null)
                throw new InvalidOperationException("CaptureToBitmap returned null.");

            var isBlank = IsBitmapBlank(bitmap);
            debugInfo["retry_count"] = 0;

            // One retry only. If the retry is null or also blank, an error result with debug data
            // is returned instead of throwing.
            if (isBlank)
            {
                debugInfo["retry_count"] = 1;
                using var retryBitmap = ViewportCapture.CaptureAtResolution(view, CaptureWidth, CaptureHeight);

                if ((retryBitmap != null) && (!IsBitmapBlank(retryBitmap)))
                {
                    // Retry succeeded — use this one
                    debugInfo["capture_ms"] = sw.ElapsedMilliseconds;
                    // The retry bitmap is encoded here, before its using scope ends, so it is
                    // still valid while BuildSuccessResult reads it.
                    return BuildSuccessResult(
                        retryBitmap,
                        bbox,
                        viewName,
                        displayModeName,
                        debugInfo,
                        vp,
                        highlightIds,
                        doc);
                }

                debugInfo["is_blank"] = true;
                debugInfo["capture_ms"] = sw.ElapsedMilliseconds;

                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo
                    {
                        Code = "BLANK_CAPTURE",
                        Message = "Viewport capture produced a blank image after retry.",
                    },
                    Data = new Dictionary<string, object> { ["_debug"] = debugInfo },
                };
            }

            debugInfo["capture_ms"] = sw.ElapsedMilliseconds;
            return BuildSuccessResult(bitmap, bbox, viewName, displayModeName, debugInfo, vp, highlightIds, doc);
        }
        finally
        {
            // Always restore original viewport state
            doc.Objects.UnselectAll();
            // Objects deleted meanwhile are skipped by the null check rather than failing the
            // restore.
            foreach (var id in originalSelectedIds)
            {
                doc.Objects.FindId(id)?.Select(true);
            }

            vp.DisplayMode = originalDisplayMode;
            vp.PopViewProjection();
            // Redraw comes last so the view shows the restored mode and camera, not the capture
            // camera.
            view.Redraw();
        }
    }

    private static BoundingBox ComputeUnionBBox(RhinoDoc doc, List<Guid> ids)
    {
        // Union starts from the empty box, so the first found object's box becomes the result and
        // missing ids add nothing.
        var unionBbox = BoundingBox.Empty;
        foreach (var id in ids)
        {
            var obj = doc.Objects.FindId(id);
            if (obj == null) continue;
            var objBbox = obj.Geometry.GetBoundingBox(false);
            unionBbox.Union(objBbox);
        }
        return unionBbox;
    }

    private static void SetupViewportCamera(RhinoViewport vp, BoundingBox bbox, string viewName)
    {
        var center = bbox.Center;
        var diagonal = bbox.Diagonal.Length;

        // For top and bottom the direction is along Z, so Y is used as up; an up vector parallel
        // to the view direction would leave the camera's roll undefined.
        if (NamedViewDirections.TryGetValue(viewName, out var dir))
        {
            var up = Math.Abs(dir.Z) > 0.9 ? Vector3d.YAxis : Vector3d.ZAxis;
            vp.SetCameraDirection(dir, false);
            vp.SetCameraTarget(center, false);
            vp.CameraUp = up;
            vp.ChangeToParallelProjection(true);
            vp.ZoomBoundingBox(bbox);
        }
        else
        {
            // With no named direction, the camera sits above and to one side at offsets scaled by
            // the padded diagonal: a diagonal of 100 around the origin puts it at (90, 60, 70)
            // with a 50 mm lens, and ZoomBoundingBox then fits the box.
            var camPos = new Point3d(
                center.X + diagonal * 0.9,
                center.Y + diagonal * 0.6,
                center.Z + diagonal * 0.7);

            vp.SetCameraLocation(camPos, false);
            vp.SetCameraTarget(center, false);
            vp.CameraUp = Vector3d.ZAxis;
            vp.ChangeToPerspectiveProjection(true, 50.0);
            vp.ZoomBoundingBox(bbox);
        }
    }

    private static DisplayModeDescription ResolveDisplayMode(string name)
    {
        // Any name other than "wireframe" maps to Shaded. If that mode is not found, the first
        // installed mode is used.
        var modeName = name.Equals("wireframe", StringComparison.OrdinalIgnoreCase) ? "Wireframe" : "Shaded";
        var mode = DisplayModeDescription.FindByName(modeName);
        if (mode != null) return mode;

        var allModes = DisplayModeDescription.GetDisplayModes();
        return allModes[0];
    }

    /// <summary>
    /// Preference order is the matching named preset view, then the active view, then the view
    /// named Perspective, then any view. Page layouts are excluded at every step.
    /// </summary>
    private static RhinoView? SelectCaptureView(RhinoDoc doc, string viewName)
    {
        if (!viewName.Equals("perspective", StringComparison.OrdinalIgnoreCase))
        {
            var presetViewName = ToRhinoPresetViewName(viewName);
            if (presetViewName != null)
            {
                var presetView = doc.Views.Find(presetViewName, false);
                if (presetView != null && presetView is not RhinoPageView)
                {
                    return presetView;
                }
            }
        }

        var activeView = doc.Views.ActiveView;
        if (activeView != null && activeView is not RhinoPageView)
            return activeView;

        var perspectiveView = doc.Views.Find("Perspective", false);
        if (perspectiveView != null && perspectiveView is not RhinoPageView)
            return perspectiveView;

        foreach (var v in doc.Views)
        {
            if (v is not RhinoPageView)
                return v;
        }

        return null;
    }

    /// <summary>
    /// Null or whitespace becomes "perspective"; otherwise the value is trimmed and lowercased, so
    /// " Top " becomes "top" and matches both lookup tables.
    /// </summary>
    private static string NormalizeViewName(string? raw)
    {
        var normalized = raw?.Trim();
        if (string.IsNullOrWhiteSpace(normalized)) return "perspective";
        return normalized.ToLowerInvariant();
    }

    private static string NormalizeDisplayModeName(string? raw)
    {
        var normalized = raw?.Trim();
        if (string.IsNullOrWhiteSpace(normalized)) return "shaded";
        return normalized.ToLowerInvariant();
    }

    /// <summary>
    /// Maps normalized names to Rhino's standard view titles. "perspective" and unknown names give
    /// null, which sends SelectCaptureView on to its fallbacks.
    /// </summary>
    private static string? ToRhinoPresetViewName(string viewName)
    {
        return viewName switch
        {
            "top" => "Top",
            "bottom" => "Bottom",
            "front" => "Front",
            "back" => "Back",
            "left" => "Left",
            "right" => "Right",
            _ => null,
        };
    }

    private static OpResult BuildSuccessResult(
        Bitmap bitmap,
        BoundingBox bbox,
        string viewName,
        string displayModeName,
        Dictionary<string, object> debugInfo,
        RhinoViewport viewport,
        List<Guid> highlightIds,
        RhinoDoc doc)
    {
        debugInfo["bitmap_size"] = $"{bitmap.Width}x{bitmap.Height}";
        debugInfo["bitmap_pixel_format"] = bitmap.PixelFormat.ToString();
        debugInfo["is_blank"] = false;

        using var ms = new MemoryStream();
        bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        var base64 = Convert.ToBase64String(ms.ToArray());

        // Read after ToArray, so this is the full encoded PNG length before base64 expansion.
        debugInfo["png_bytes"] = ms.Length;

        var resultData = new Dictionary<string, object>
        {
            ["image_base64"] = base64,
            ["image_format"] = "png",
            ["resolution"] = new[] { CaptureWidth, CaptureHeight },
            ["view"] = viewName,
            ["display_mode"] = displayModeName,
            ["framed_bbox"] = new Dictionary<string, object>
            {
                ["min"] = FormatPoint(bbox.Min),
                ["max"] = FormatPoint(bbox.Max),
            },
            ["_debug"] = debugInfo,
        };

        // Camera info is read while the capture camera is still in place, before the finally block
        // pops the projection.
        if (viewport != null)
        {
            resultData["camera"] = BuildCameraInfo(viewport);
        }

        resultData["highlighted_ids"] = highlightIds.Select(id => id.ToString()).ToList();
        // "Visible" means only that an object's bounding box overlaps the framed box. Occlusion
        // and the exact view frustum are not checked.
        resultData["visible_highlighted_ids"] = highlightIds.Count > 0
            ? ComputeVisibleHighlightedIds(doc, highlightIds, bbox)
            : new List<string>();

        return new OpResult
        {
            Ok = true,
            Data = resultData,
        };
    }

    private static Dictionary<string, object> BuildCameraInfo(RhinoViewport vp)
    {
        var projection = vp.IsPerspectiveProjection ? "perspective" : "parallel";
        return new Dictionary<string, object>
        {
            ["location"] = FormatPoint(vp.CameraLocation),
            ["target"] = FormatPoint(vp.CameraTarget),
            ["projection"] = projection,
            ["is_plan_view"] = vp.IsPlanView,
            ["is_two_point_perspective"] = vp.IsTwoPointPerspectiveProjection,
            ["viewport_name"] = vp.Name ?? "",
        };
    }

    /// <summary>
    /// Samples seven pixels: the four corners, the center, and the quarter and three-quarter points
    /// (at 1024x768, these are (512,384), (256,192) and (768,576)). The image counts as blank when
    /// all seven match the top-left pixel's RGB, with alpha ignored. Images under 2 pixels wide or
    /// tall are treated as blank.
    /// </summary>
    private static bool IsBitmapBlank(Bitmap bmp)
    {
        if (bmp.Width < 2 || bmp.Height < 2) return true;

        var topLeft = bmp.GetPixel(0, 0);
        var corners = new[]
        {
            bmp.GetPixel(bmp.Width - 1, 0),
            bmp.GetPixel(0, bmp.Height - 1),
            bmp.GetPixel(bmp.Width - 1, bmp.Height - 1),
            bmp.GetPixel(bmp.Width / 2, bmp.Height / 2),
            bmp.GetPixel(bmp.Width / 4, bmp.Height / 4),
            bmp.GetPixel(bmp.Width * 3 / 4, bmp.Height * 3 / 4),
        };

        foreach (var corner in corners)
        {
            if (corner.R != topLeft.R || corner.G != topLeft.G || corner.B != topLeft.B)
                return false;
        }

        return true;
    }

    private static List<Guid> ParseHighlightIds(Dictionary<string, object> args)
    {
        var result = new List<Guid>();
        // A missing key or a value that is not an enumerable of objects yields an empty list,
        // which means no highlighting.
        if (!args.TryGetValue("highlight_ids", out var raw) || raw is not IEnumerable<object> arr)
            return result;

        foreach (var item in arr)
        {
            // Non-string entries and strings that do not parse as a Guid are dropped without
            // error.
            if (item is string s && Guid.TryParse(s, out var id))
                result.Add(id);
        }

        return result;
    }

    private static List<string> ComputeVisibleHighlightedIds(RhinoDoc doc, List<Guid> highlightIds, BoundingBox framedBbox)
    {
        var visibleIds = new List<string>();
        foreach (var id in highlightIds)
        {
            var obj = doc.Objects.FindId(id);
            // Missing objects and invalid geometry boxes are left out of the visible list rather
            // than raising.
            if (obj == null) continue;

            var objBbox = obj.Geometry.GetBoundingBox(false);
            if (!objBbox.IsValid) continue;

            if (BboxOverlaps(framedBbox, objBbox))
                visibleIds.Add(id.ToString());
        }
        return visibleIds;
    }

    private static bool BboxOverlaps(BoundingBox a, BoundingBox b)
    {
        // Inclusive comparisons, so boxes that touch at a face, and a flat object, count as overlapping.
        return a.Min.X <= b.Max.X && a.Max.X >= b.Min.X &&
               a.Min.Y <= b.Max.Y && a.Max.Y >= b.Min.Y &&
               a.Min.Z <= b.Max.Z && a.Max.Z >= b.Min.Z;
    }

    /// <summary>
    /// Coordinates are rounded to one decimal for compact output, so 12.345 is reported as 12.3.
    /// </summary>
    private static double[] FormatPoint(Point3d pt) => new[]
    {
        Math.Round(pt.X, 1),
        Math.Round(pt.Y, 1),
        Math.Round(pt.Z, 1),
    };
}
