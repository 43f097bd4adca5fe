using System.Collections.Generic;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using DalnoRel.Server.Models;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Op that changes the visible camera state of the active viewport.
/// Reads (visible) live in <see cref="ViewQuery"/> — this op
/// only mutates the camera. Validates args, performs the change and
/// returns a uniform <see cref="OpResult"/>.
/// </summary>
public class ViewOp : IOp
{
    private static readonly string[] Actions = new[] { "zoom_extents" };

    /// <summary>
    /// Fraction of the scene bbox diagonal by which the bbox is inflated
    /// before zooming, so the scene is not flush against the viewport edges.
    /// </summary>
    private const double BBoxInflation = 0.15;

    public string Name => "view";

    public OpResult Execute(
        RhinoDoc doc,
        Dictionary<string, object?> args,
        RefStore refs)
    {
        // GetEnum restricts action to the Actions list, so the default arm below is reached only
        // if that list gains an entry with no matching case.
        string action = ArgHelper.GetEnum(args, "action", Actions);
        return action switch
        {
            "zoom_extents" => ZoomExtents(doc),
            _ => throw new ArgumentException($"Unhandled view action '{action}'."),
        };
    }

    private static OpResult ZoomExtents(RhinoDoc doc)
    {
        RhinoView? view = doc.Views.ActiveView;
        if (view == null)
        {
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo
                {
                    Code = "OP_FAILED",
                    Message = "No active view to zoom.",
                },
            };
        }

        RhinoViewport viewport = view.ActiveViewport;
        BoundingBox bb = ComputeSceneBBox(doc);

        // An invalid box is the empty-scene result of ObjectBounds.Union; inflating or zooming to
        // it would be meaningless.
        if (!bb.IsValid)
        {
            // Empty scene — fall back to ZoomExtents in the parallel Top
            // projection so the user keeps a useful working view.
            viewport.SetProjection(DefinedViewportProjection.Top, null, false);

            bool changed = viewport.ZoomExtents();
            view.Redraw();
            return new OpResult
            {
                Ok = true,
                Data = new Dictionary<string, object?>
                {
                    ["zoomed"] = changed,
                },
            };
        }

        // Inflation scales with the diagonal, e.g. a 10 × 0 × 0 box grows by 1.5 on every side, so
        // the scene sits away from the viewport edges.
        bb.Inflate(bb.Diagonal.Length * BBoxInflation);

        // Top-down parallel projection looking along -Z with Y up.
        viewport.SetCameraDirection(new Vector3d(0, 0, -1), updateTargetLocation: false);
        viewport.SetCameraTarget(bb.Center, updateCameraLocation: true);
        viewport.CameraUp = Vector3d.YAxis;
        viewport.ChangeToParallelProjection(true);

        // "zoomed" reports the viewport's own success flag; Ok stays true even when it returns
        // false.
        bool zoomed = viewport.ZoomBoundingBox(bb);
        view.Redraw();

        return new OpResult
        {
            Ok = true,
            Data = new Dictionary<string, object?>
            {
                ["zoomed"] = zoomed,
            },
        };
    }

    /// <summary>
    /// Union bounding box over the document's objects. Returns an
    /// invalid <see cref="BoundingBox"/> when the scene is empty. Delegates
    /// to <see cref="ObjectBounds.Union"/> — the single shared implementation.
    /// </summary>
    private static BoundingBox ComputeSceneBBox(RhinoDoc doc) =>
        ObjectBounds.Union(doc.Objects);
}
