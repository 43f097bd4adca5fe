/*
 * Captures a Rhino viewport as an encoded image plus camera and highlight metadata. Execute gets a
 * CaptureSnapshot from SnapshotOnUiThread. The snapshot either carries a failure OpResult or owns
 * a bitmap, and only a bitmap snapshot is passed to EncodeResult; the using block then disposes
 * the bitmap. Framed mode poses a model view around the inflated union box of the targets, then
 * restores the display mode, camera and selection in a finally block, while user-view mode leaves
 * the camera untouched. Both modes swap the selection for highlight_ids for the duration of the
 * capture and share CaptureAndSnapshot, which retries a blank capture once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using DalnoRel;
using DalnoRel.Server.Models;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

// Viewport capture verb: either frames the target objects from a named or
// perspective camera (restoring the prior camera afterwards) or captures the
// user's current view as it stands.
public partial class CaptureViewportOp : IOp
{
    private const int StandardWidth = 1024;
    private const int StandardHeight = 768;
    private const int HighWidth = 1456;
    private const int HighHeight = 819;
    /// <summary>
    /// Fraction of the box diagonal added on every side before framing: a 0..10 cube has a diagonal
    /// of about 17.32, so it grows by about 2.6 to roughly -2.6..12.6 on each axis.
    /// </summary>
    private const double BBoxInflation = 0.15;

    /// <summary>
    /// Camera look directions pointing from the camera toward the scene, so "top" looks down -Z.
    /// Any view name missing from this table, such as "perspective", takes the perspective branch
    /// of SetupViewportCamera.
    /// </summary>
    private static readonly Dictionary<string, Vector3d> NamedViewDirections =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["top"] = new Vector3d(0, 0, -1),
            ["bottom"] = new Vector3d(0, 0, 1),
            ["front"] = new Vector3d(0, 1, 0),
            ["back"] = new Vector3d(0, -1, 0),
            ["left"] = new Vector3d(1, 0, 0),
            ["right"] = new Vector3d(-1, 0, 0),
        };

    public string Name => "capture_viewport";

    public OpResult Execute(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        // The using disposes the snapshot's bitmap after encoding, and also when a terminal result
        // is returned.
        using var snapshot = SnapshotOnUiThread(doc, args, refs);
        return snapshot.TerminalResult ?? EncodeResult(snapshot);
    }

    /// <summary>
    /// Maps argument problems to BAD_ARGS and every other exception to OP_FAILED, so callers always
    /// get a snapshot rather than an exception. The ArgumentException catch must stay first because
    /// the general catch would otherwise swallow it.
    /// </summary>
    internal static CaptureSnapshot SnapshotOnUiThread(
        RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        try
        {
            // Any mode other than "user_view", including the default, takes the framed path.
            string mode = ArgHelper.GetOptionalEnum(args, "mode", OpArgEnums.CaptureMode, "frame_objects");
            return mode == "user_view"
                ? SnapshotUserView(doc, args)
                : SnapshotFramed(doc, args, refs);
        }
        catch (ArgumentException ex)
        {
            return CaptureSnapshot.Terminal(doc,
                new OpResult { Ok = false, Error = new ErrorInfo { Code = "BAD_ARGS", Message = ex.Message } });
        }
        catch (Exception ex)
        {
            return CaptureSnapshot.Terminal(doc,
                new OpResult { Ok = false, Error = new ErrorInfo { Code = "OP_FAILED", Message = ex.Message } });
        }
    }

    private static CaptureSnapshot SnapshotFramed(
        RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // --- target + knobs ---
        var targetIds = ArgHelper.ResolveTarget(args, refs);
        // An empty target list is reported as BAD_ARGS through the catch in SnapshotOnUiThread.
        if (targetIds.Count == 0)
            throw new ArgumentException("capture_viewport requires at least one target object.");

        string viewName = ArgHelper.GetOptionalEnum(args, "view", OpArgEnums.CaptureView, "perspective");
        string displayModeName = ArgHelper.GetOptionalEnum(args, "display_mode", OpArgEnums.CaptureDisplayMode, "shaded");
        var highlightIds = ParseHighlightIds(args);
        var (width, height) = ResolveResolution(ArgHelper.GetOptionalEnum(args, "quality", OpArgEnums.CaptureQuality, "standard"));

        // --- union bbox of targets ---
        var bbox = ComputeUnionBBox(doc, targetIds);
        if (!bbox.IsValid)
            throw new ArgumentException("Could not compute bounding box for target objects.");

        // Counts ids that still resolve to document objects, duplicates included, purely for the
        // debug payload.
        int resolvedCount = targetIds.Count(id => doc.Objects.FindId(id) != null);
        // Inflation happens before debugInfo is built, so the reported bbox_min, bbox_max and
        // bbox_diagonal describe the padded box rather than the raw target bounds.
        bbox.Inflate(bbox.Diagonal.Length * BBoxInflation);

        // --- select capture view (never a page view) ---
        var captureView = SelectCaptureView(doc, viewName)
            ?? throw new InvalidOperationException("No model view available for capture.");

        // The display mode and a ViewportInfo copy are captured before any change so the finally
        // block can put the view back exactly.
        var vp = captureView.ActiveViewport;
        var savedDisplayMode = vp.DisplayMode;
        var savedVp = new ViewportInfo(vp);

        // Highlight before posing the camera.
        var savedSelection = SaveAndSetHighlight(doc, highlightIds);

        // Tolerance-driven rounding granularity (see DisplayDecimals).
        int lengthDecimals = DisplayDecimals.LengthFor(doc.ModelAbsoluteTolerance);
        var debugInfo = new Dictionary<string, object?>
        {
            ["mode"] = "framed",
            ["requested_ids"] = targetIds.Count,
            ["resolved_ids"] = resolvedCount,
            ["bbox_min"] = WireNumeric.Round(bbox.Min, lengthDecimals),
            ["bbox_max"] = WireNumeric.Round(bbox.Max, lengthDecimals),
            ["bbox_diagonal"] = WireNumeric.Round(bbox.Diagonal.Length, lengthDecimals),
            ["view"] = viewName,
            ["display_mode"] = displayModeName,
            ["capture_method"] = "CaptureToBitmap_live_view",
            ["source_view_name"] = captureView.ActiveViewport.Name,
            ["source_view_is_page"] = captureView is RhinoPageView,
        };

        try
        {
            // Everything that alters the view sits inside the try, so the finally restores it even
            // if posing or capture throws. The finally runs after CaptureAndSnapshot has returned,
            // so the bitmap is already taken.
            vp.DisplayMode = ResolveDisplayMode(displayModeName);
            SetupViewportCamera(vp, bbox, viewName);
            captureView.Redraw();

            return CaptureAndSnapshot(doc, captureView, vp, width, height,
                viewName, displayModeName, bbox, highlightIds, debugInfo, sw);
        }
        finally
        {
            RestoreSelection(doc, savedSelection);
            vp.DisplayMode = savedDisplayMode;
            vp.SetViewProjection(savedVp, true);
            captureView.Redraw();
            // savedVp is disposed only after SetViewProjection has consumed it.
            savedVp.Dispose();
        }
    }

    private static CaptureSnapshot SnapshotUserView(
        RhinoDoc doc, Dictionary<string, object?> args)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // highlight_ids + resolution are layered onto the user's exact camera;
        // no view/display_mode/camera reconfiguration happens here.
        var highlightIds = ParseHighlightIds(args);
        var (width, height) = ResolveResolution(ArgHelper.GetOptionalEnum(args, "quality", OpArgEnums.CaptureQuality, "standard"));

        var captureView = doc.Views.ActiveView
            ?? throw new InvalidOperationException("No active view to capture.");

        var vp = captureView.ActiveViewport;
        // The viewport's own name and display mode are reported because no view or mode arguments
        // are applied in this mode.
        string activeViewName = vp.Name ?? "active";
        // The lowercased display mode name later drives the image format choice in EncodeResult.
        string activeDisplayModeName = vp.DisplayMode?.EnglishName?.ToLowerInvariant() ?? "shaded";

        // The box comes only from highlight ids here; it feeds framed_bbox and the visibility
        // test.
        var bbox = ComputeUnionBBox(doc, highlightIds);

        // Without highlights the selection is left untouched, and null tells the finally block to
        // skip restoring.
        var savedSelection = highlightIds.Count > 0 ? SaveAndSetHighlight(doc, highlightIds) : null;

        var debugInfo = new Dictionary<string, object?>
        {
            ["mode"] = "user_view",
            ["view"] = activeViewName,
            ["display_mode"] = activeDisplayModeName,
            ["capture_method"] = "CaptureToBitmap_live_view",
            ["source_view_name"] = activeViewName,
            ["source_view_is_page"] = captureView is RhinoPageView,
        };

        try
        {
            return CaptureAndSnapshot(doc, captureView, vp, width, height,
                activeViewName, activeDisplayModeName, bbox, highlightIds, debugInfo, sw);
        }
        finally
        {
            if (savedSelection != null)
                RestoreSelection(doc, savedSelection);
            // Redraws so the restored selection shows in the user's view.
            captureView.Redraw();
        }
    }

    private static CaptureSnapshot CaptureAndSnapshot(
        RhinoDoc doc,
        RhinoView captureView, RhinoViewport viewport,
        int captureWidth, int captureHeight,
        string viewName, string displayModeName, BoundingBox bbox,
        List<Guid> highlightIds,
        Dictionary<string, object?> debugInfo,
        System.Diagnostics.Stopwatch sw)
    {
        Bitmap? bitmap = null;
        try
        {
            // A null first capture throws, and the catch at the bottom rethrows it, so it surfaces
            // as OP_FAILED. A null or blank second capture instead becomes BLANK_CAPTURE.
            bitmap = ViewportCapture.CaptureAtResolution(captureView, captureWidth, captureHeight)
                ?? throw new InvalidOperationException("CaptureToBitmap returned null.");

            debugInfo["retry_count"] = 0;
            // A blank frame gets one more capture; the first bitmap is disposed before being
            // replaced so it is not leaked.
            if (IsBitmapBlank(bitmap))
            {
                debugInfo["retry_count"] = 1;
                bitmap.Dispose();
                bitmap = ViewportCapture.CaptureAtResolution(captureView, captureWidth, captureHeight);
                if (bitmap == null || IsBitmapBlank(bitmap))
                {
                    bitmap?.Dispose();
                    bitmap = null;
                    debugInfo["is_blank"] = true;
                    debugInfo["capture_ms"] = sw.ElapsedMilliseconds;
                    return CaptureSnapshot.Terminal(doc,
                        new OpResult
                        {
                            Ok = false,
                            Error = new ErrorInfo
                            {
                                Code = "BLANK_CAPTURE",
                                Message = "Viewport capture produced a blank image after retry.",
                            },
                            Data = new Dictionary<string, object?> { ["_debug"] = debugInfo },
                        });
                }
            }

            // The elapsed time covers argument parsing, view posing and every capture attempt,
            // because the stopwatch starts in the calling snapshot method.
            debugInfo["capture_ms"] = sw.ElapsedMilliseconds;
            int lengthDecimals = DisplayDecimals.LengthFor(doc.ModelAbsoluteTolerance);
            var cameraPose = CameraPoseFormatter.Build(viewport, lengthDecimals);
            var highlightedIdStrings = highlightIds.Select(id => id.ToString()).ToList();
            // Visibility is only computed when there are highlights and a valid box to test them
            // against; otherwise the list is empty.
            var visibleHighlightedIds = highlightIds.Count > 0 && bbox.IsValid
                ? ComputeVisibleHighlightedIds(doc, highlightIds, bbox)
                : new List<string>();

            // Ownership of the bitmap transfers to the snapshot.
            var snapshot = new CaptureSnapshot
            {
                Bitmap = bitmap,
                Bbox = bbox,
                LengthDecimals = lengthDecimals,
                ViewName = viewName,
                DisplayModeName = displayModeName,
                DebugInfo = debugInfo,
                CameraPose = cameraPose,
                HighlightedIdStrings = highlightedIdStrings,
                VisibleHighlightedIds = visibleHighlightedIds,
            };
            // Clearing the local after the handoff means the catch below can never dispose a
            // bitmap the snapshot now owns.
            bitmap = null;
            return snapshot;
        }
        catch
        {
            bitmap?.Dispose();
            throw;
        }
    }

    // Encodes a snapshot's bitmap and metadata into the op's result payload.
    internal static OpResult EncodeResult(CaptureSnapshot snapshot)
    {
        // Only called with a non-terminal snapshot, whose Bitmap is set.
        var bitmap = snapshot.Bitmap;
        var debugInfo = snapshot.DebugInfo;
        // These debug fields are written into the snapshot's own dictionary, so they are added to
        // the same object that CaptureAndSnapshot filled.
        debugInfo["bitmap_size"] = $"{bitmap.Width}x{bitmap.Height}";
        debugInfo["bitmap_pixel_format"] = bitmap.PixelFormat.ToString();
        debugInfo["is_blank"] = false;

        // The encoding format depends only on the display mode name, for example "wireframe"
        // versus "shaded".
        var format = ImageFormatPolicy.FormatForDisplayMode(snapshot.DisplayModeName);
        byte[] bytes = ImageEncoder.Encode(bitmap, format);
        string b64 = Convert.ToBase64String(bytes);
        debugInfo["image_bytes"] = bytes.Length;

        var data = new Dictionary<string, object?>
        {
            ["image_base64"] = b64,
            ["image_format"] = ImageFormatPolicy.FormatToken(format),
            ["resolution"] = new[] { bitmap.Width, bitmap.Height },
            ["view"] = snapshot.ViewName,
            ["display_mode"] = snapshot.DisplayModeName,
            ["_debug"] = debugInfo,
        };

        // A user-view capture without highlights may have no valid box; in that case framed_bbox
        // is omitted rather than sent empty.
        if (snapshot.Bbox.IsValid)
        {
            data["framed_bbox"] = new Dictionary<string, object?>
            {
                ["min"] = WireNumeric.Round(snapshot.Bbox.Min, snapshot.LengthDecimals),
                ["max"] = WireNumeric.Round(snapshot.Bbox.Max, snapshot.LengthDecimals),
            };
        }

        data["camera"] = snapshot.CameraPose;
        data["highlighted_ids"] = snapshot.HighlightedIdStrings;
        data["visible_highlighted_ids"] = snapshot.VisibleHighlightedIds;

        return new OpResult { Ok = true, Data = data };
    }

    // Save the current selection, then select the highlight list instead.
    private static List<Guid> SaveAndSetHighlight(RhinoDoc doc, List<Guid> highlightIds)
    {
        // Records the ids of currently selected objects, leaving out lights and grips, so the
        // selection can be rebuilt afterwards.
        var savedSelection = doc.Objects.GetSelectedObjects(false, false)
            .Select(o => o.Id)
            .ToList();

        doc.Objects.UnselectAll();
        // Ids that no longer resolve are skipped silently, so a stale highlight id does not fail
        // the capture.
        foreach (var id in highlightIds)
            doc.Objects.FindId(id)?.Select(true);
        return savedSelection;
    }

    private static void RestoreSelection(RhinoDoc doc, List<Guid> previousSelection)
    {
        // Objects deleted since the save are skipped by the null check when reselecting.
        doc.Objects.UnselectAll();
        foreach (var id in previousSelection)
            doc.Objects.FindId(id)?.Select(true);
    }

    // --- camera setup ---

    private static void SetupViewportCamera(RhinoViewport vp, BoundingBox bbox, string viewName)
    {
        Point3d center = bbox.Center;
        double diagonal = bbox.Diagonal.Length;

        if (NamedViewDirections.TryGetValue(viewName, out var dir))
        {
            // Top and bottom look along Z, so a Z up vector would be parallel to the view
            // direction; Y is used as up there, and Z for the four side views.
            var up = Math.Abs(dir.Z) > 0.9 ? Vector3d.YAxis : Vector3d.ZAxis;
            vp.SetCameraDirection(dir, false);
            // Passing true moves the camera so the box center becomes the target while keeping the
            // direction just set.
            vp.SetCameraTarget(center, true);
            vp.CameraUp = up;
            vp.ChangeToParallelProjection(true);
            // Zooming to the box after the projection change makes the parallel view fit the
            // padded targets.
            vp.ZoomBoundingBox(bbox);
        }
        else
        {
            // perspective: camera offset from the bbox center along a fixed
            // diagonal, then zoomed to the bbox
            var viewDir = new Point3d(
                center.X + diagonal * 0.9,
                center.Y + diagonal * 0.6,
                center.Z + diagonal * 0.7);

            vp.SetCameraLocation(viewDir, false);
            vp.SetCameraTarget(center, false);
            vp.CameraUp = Vector3d.ZAxis;
            vp.ChangeToPerspectiveProjection(true, 50.0);
            vp.ZoomBoundingBox(bbox);
        }
    }

    // --- display mode / view selection / bitmap helpers ---

    private static DisplayModeDescription ResolveDisplayMode(string name)
    {
        // Every name other than "wireframe" maps to Shaded. If that mode cannot be found by name,
        // the first installed display mode is used.
        string rhinoName = name.Equals("wireframe", StringComparison.OrdinalIgnoreCase) ? "Wireframe" : "Shaded";
        return DisplayModeDescription.FindByName(rhinoName)
            ?? DisplayModeDescription.GetDisplayModes()[0];
    }

    /// <summary>
    /// Tries the matching preset view for a named direction, then the active view, then
    /// "Perspective", then any view. Page views are skipped at every step, and null is returned
    /// only when no model view exists. A fallback view still gets the requested camera direction.
    /// </summary>
    private static RhinoView? SelectCaptureView(RhinoDoc doc, string viewName)
    {
        if (!viewName.Equals("perspective", StringComparison.OrdinalIgnoreCase))
        {
            var matchName = ToRhinoPresetViewName(viewName);
            if (matchName != null)
            {
                var v = doc.Views.Find(matchName, false);
                if (v != null && v is not RhinoPageView) return v;
            }
        }

        var active = doc.Views.ActiveView;
        if (active != null && active is not RhinoPageView)
            return active;

        var persp = doc.Views.Find("Perspective", false);
        if (persp != null && persp is not RhinoPageView)
            return persp;

        foreach (var v in doc.Views)
        {
            if (v is not RhinoPageView)
                return v;
        }

        return null;
    }

    private static (int Width, int Height) ResolveResolution(string? quality)
    {
        // Only "high", after trimming and ignoring case, gives 1456x819; null and every other
        // value give 1024x768.
        return quality?.Trim().Equals("high", StringComparison.OrdinalIgnoreCase) == true
            ? (HighWidth, HighHeight)
            : (StandardWidth, StandardHeight);
    }

    private static string? ToRhinoPresetViewName(string viewName) => viewName switch
    {
        "top" => "Top",
        "bottom" => "Bottom",
        "front" => "Front",
        "back" => "Back",
        "left" => "Left",
        "right" => "Right",
        _ => null,
    };

    /// <summary>
    /// Samples a sparse grid of probe pixels. Returns true if every sample is uniform with the
    /// top-left reference pixel (blank frame).
    /// </summary>
    private static bool IsBitmapBlank(Bitmap bmp)
    {
        var probes = ViewportCaptureMath.ComputeBlankCheckProbes(bmp.Width, bmp.Height);
        // No probe points counts as blank, which triggers the retry and then BLANK_CAPTURE.
        if (probes.Length == 0)
            return true;

        // Only RGB channels are compared, so differences in alpha alone do not make a frame
        // non-blank.
        var reference = bmp.GetPixel(0, 0);
        var samples = new (int R, int G, int B)[probes.Length];
        for (int i = 0; i < probes.Length; i++)
        {
            var p = bmp.GetPixel(probes[i].Item1, probes[i].Item2);
            samples[i] = (p.R, p.G, p.B);
        }

        return ViewportCaptureMath.AreProbePixelsUniform(
            reference.R, reference.G, reference.B, samples);
    }

    /// <summary>
    /// Parse highlight_ids (a JSON array of GUID strings) from the args dict.
    /// </summary>
    private static List<Guid> ParseHighlightIds(Dictionary<string, object?> args)
    {
        var ids = new List<Guid>();
        // A missing key, a value that is not a JSON array, non-string elements and unparsable
        // strings all produce no ids. Duplicates are kept.
        if (!args.TryGetValue("highlight_ids", out var raw)) return ids;

        if (raw is System.Text.Json.JsonElement el && el.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var item in el.EnumerateArray())
            {
                if (item.ValueKind == System.Text.Json.JsonValueKind.String
                    && Guid.TryParse(item.GetString(), out var id))
                    ids.Add(id);
            }
        }

        return ids;
    }

    // Highlight ids whose object bounds overlap the framed bbox.
    private static List<string> ComputeVisibleHighlightedIds(RhinoDoc doc, List<Guid> highlightIds, BoundingBox framedBbox)
    {
        var visible = new List<string>();
        // Output order follows highlightIds. Missing objects and objects with invalid bounds are
        // left out.
        foreach (var id in highlightIds)
        {
            var rhinoObj = doc.Objects.FindId(id);
            if (rhinoObj == null) continue;

            var objBox = ObjectBounds.Of(rhinoObj);
            if (!objBox.IsValid) continue;

            if (BboxOverlaps(framedBbox, objBox))
                visible.Add(id.ToString());
        }
        return visible;
    }

    /// <summary>
    /// The comparisons are inclusive, so boxes that touch on a face, edge or corner count as
    /// overlapping. A flat object lying exactly on the framed box's boundary plane is included.
    /// </summary>
    private static bool BboxOverlaps(BoundingBox a, BoundingBox b)
    {
        // Example: a spans x 0..10 and b spans x 10..12; 0 <= 12 and 10 >= 10 both hold, so the X
        // axis counts as overlapping.
        return a.Min.X <= b.Max.X && a.Max.X >= b.Min.X &&
               a.Min.Y <= b.Max.Y && a.Max.Y >= b.Min.Y &&
               a.Min.Z <= b.Max.Z && a.Max.Z >= b.Min.Z;
    }
}

// What a capture produced, excluding the encoded bytes.
// Ownership: the bitmap is the snapshot's; EncodeResult never disposes it.
internal sealed class CaptureSnapshot : IDisposable
{
    /// <summary>
    /// Set only by CaptureAndSnapshot, after a capture that was not blank.
    /// </summary>
    public Bitmap? Bitmap { get; init; }          // null with a non-null TerminalResult
    public string ViewName { get; init; } = "";
    public string DisplayModeName { get; init; } = "";
    public required int LengthDecimals { get; init; }
    public BoundingBox Bbox { get; init; }
    public Dictionary<string, object?> DebugInfo { get; init; } = new();
    public Dictionary<string, object?> CameraPose { get; init; } = new();
    public List<string> HighlightedIdStrings { get; init; } = new();
    public List<string> VisibleHighlightedIds { get; init; } = new();
    public OpResult? TerminalResult { get; init; } // failure result, no bitmap
    public bool HasBitmap => Bitmap != null;

    /// <summary>
    /// LengthDecimals is required, so failure snapshots still fill it from the document tolerance.
    /// </summary>
    internal static CaptureSnapshot Terminal(RhinoDoc doc, OpResult result) => new()
    {
        TerminalResult = result,
        LengthDecimals = DisplayDecimals.LengthFor(doc.ModelAbsoluteTolerance),
    };

    /// <summary>
    /// Safe to call on failure snapshots because a missing bitmap is skipped.
    /// </summary>
    public void Dispose() => Bitmap?.Dispose();
}
