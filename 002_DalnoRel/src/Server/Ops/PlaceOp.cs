/*
 * Places objects at a set of target frames. The mode arg chooses how those frames, as planes, are
 * built: stations along a curve or a grid across a surface. Only then does the operation create
 * anything, either by inserting block instances or by copying target objects. Each placement comes
 * from one plane-to-plane transform from a source plane onto a frame. Every creation goes through
 * ListApply.CommitAll, whose result data carries the placement count.
 */
using DalnoRel.Server.Models;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

/// <summary>One-to-many placement: copies of existing geometry, or instances of a block definition, laid along a path or across a surface at evenly spaced stations. A path station is a curve length from its start; a surface station is a normalized grid coordinate. The source plane is resolved once and reused for every placement.</summary>
public partial class PlaceOp : IOp
{
    public string Name => "place";

    /// <summary>
    /// All frames are built before the placement kind is chosen, so a bad mode, path or surface
    /// throws before any object is added to the document.
    /// </summary>
    public OpResult Execute(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var mode = ArgHelper.GetString(args, "mode");
        var frames = mode switch
        {
            "path" => BuildPathFrames(doc, args, refs),
            "surface" => BuildSurfaceFrames(doc, args, refs),
            _ => throw new ArgumentException($"Unknown place mode: '{mode}'"),
        };

        return ArgHelper.HasNonNull(args, "definition_name")
            ? InsertInstances(doc, args, frames)
            : CopyObjects(doc, args, refs, frames);
    }

    // ------------------------------------------------------------------
    // Mode: path — stations along a curve, optionally aligned to its flow
    // ------------------------------------------------------------------

    private static List<Plane> BuildPathFrames(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var curve = GeometryHelper.ResolveCurve(doc, args, refs, "path");
        var align = ArgHelper.GetOptionalEnum(args, "align", OpArgEnums.PlaceAlign, "none");
        var up = ReadUp(args);
        // Stations are arc lengths measured on the curve's full length, so offsets and spacing are
        // in model units rather than curve parameters.
        var stations = ReadStations(args, curve.GetLength());

        var frames = new List<Plane>(stations.Length);
        foreach (var station in stations)
        {
            // LengthParameter turns an arc length into a curve parameter. If this fails at any
            // station, the whole operation throws and no frames are used.
            if (!curve.LengthParameter(station, out var t))
                throw new ArgumentException($"Could not evaluate the path {station} units along it");
            frames.Add(PathFrame(curve, t, align, up));
        }
        return frames;
    }

    /// <summary>
    /// When spacing is given it wins, and count is never read. Both offsets default to 0.
    /// </summary>
    private static double[] ReadStations(Dictionary<string, object?> args, double length)
    {
        var start = ArgHelper.GetOptionalDouble(args, "start_offset", 0.0);
        var end = ArgHelper.GetOptionalDouble(args, "end_offset", 0.0);
        return ArgHelper.HasNonNull(args, "spacing")
            ? PlacementMath.StationsBySpacing(length, start, end, ArgHelper.GetDouble(args, "spacing"))
            : PlacementMath.StationsByCount(length, start, end, ArgHelper.GetInt(args, "count"));
    }

    private static Plane PathFrame(Curve curve, double t, string align, Vector3d up)
    {
        var origin = curve.PointAt(t);
        // With no alignment the frame keeps the world axes, so a placement is a pure translation
        // from the source plane's axes.
        if (string.Equals(align, "none", StringComparison.Ordinal))
            return new Plane(origin, Vector3d.XAxis, Vector3d.YAxis);

        var tangent = curve.TangentAt(t);
        if (string.Equals(align, "tangent", StringComparison.Ordinal))
            return TransformHelper.FrameFromDirection(origin, tangent, up);

        var curvature = curve.CurvatureAt(t);   // zero vector on a straight station
        // One straight station anywhere along the path makes the whole "normal" placement fail,
        // not just that station.
        if (curvature.Length < 1e-9)
            throw new ArgumentException(
                "align \"normal\" needs a bending path — this station is straight, so the curve normal is undefined. Use align \"tangent\".");
        return TransformHelper.FrameFromDirection(origin, tangent, curvature);
    }

    // ------------------------------------------------------------------
    // Mode: surface — a u×v grid of stations across one surface
    // ------------------------------------------------------------------

    private static List<Plane> BuildSurfaceFrames(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var surface = GeometryHelper.ResolveSurface(doc, args, refs, "surface");
        var align = ArgHelper.GetOptionalEnum(args, "align", OpArgEnums.PlaceAlign, "none");
        var up = ReadUp(args);
        // Grid values are normalized and mapped through the domain. For example, ParameterAt(0.5)
        // on a domain of [2, 10] gives 2 + 0.5 × 8 = 6.
        var uGrid = PlacementMath.NormalizedGrid(ArgHelper.GetInt(args, "u_count"));
        var vGrid = PlacementMath.NormalizedGrid(ArgHelper.GetInt(args, "v_count"));
        var domainU = surface.Domain(0);
        var domainV = surface.Domain(1);

        var frames = new List<Plane>(uGrid.Length * vGrid.Length);
        // With v as the outer loop, frames are ordered row by row. With u_count 3 and v_count 2,
        // frame index = vIndex × 3 + uIndex, for 6 frames.
        foreach (var v in vGrid)
            foreach (var u in uGrid)
            {
                var su = domainU.ParameterAt(u);
                var sv = domainV.ParameterAt(v);
                frames.Add(SurfaceFrame(surface, su, sv, align, up));
            }
        return frames;
    }

    private static Plane SurfaceFrame(Surface surface, double u, double v, string align, Vector3d up)
    {
        var origin = surface.PointAt(u, v);
        if (string.Equals(align, "none", StringComparison.Ordinal))
            return new Plane(origin, Vector3d.XAxis, Vector3d.YAxis);

        // FrameAt is only evaluated for the aligned modes. Its X axis follows the surface's u
        // direction and its Z axis is the surface normal.
        if (!surface.FrameAt(u, v, out var frame))
            throw new ArgumentException($"Could not evaluate the surface frame at ({u}, {v})");

        // "tangent" pairs the u direction with the caller's up vector. Any other aligned value
        // uses the surface normal instead.
        return string.Equals(align, "tangent", StringComparison.Ordinal)
            ? TransformHelper.FrameFromDirection(origin, frame.XAxis, up)
            : TransformHelper.FrameFromDirection(origin, frame.XAxis, frame.ZAxis);
    }

    // ------------------------------------------------------------------
    // Placements
    // ------------------------------------------------------------------

    private static Vector3d ReadUp(Dictionary<string, object?> args)
    {
        // Up defaults to world Z. Unitize returns false for a zero-length vector, which is
        // rejected here.
        var raw = ArgHelper.GetOptionalVector3d(args, "up", Vector3d.ZAxis);
        if (!raw.Unitize()) throw new ArgumentException("Arg 'up' must be a non-zero vector");
        return raw;
    }

    private static OpResult CopyObjects(
        RhinoDoc doc, Dictionary<string, object?> args, RefStore refs, List<Plane> frames)
    {
        var targetIds = ArgHelper.ResolveTarget(args, refs);
        if (targetIds.Count == 0) throw new ArgumentException("'target' must reference at least one object");

        var hasSourcePlane = ArgHelper.HasNonNull(args, "source_plane");
        var hasBasePoint = ArgHelper.HasNonNull(args, "base_point");
        // Giving both would leave the source plane ambiguous. With neither, a base point is read
        // from the targets and given world axes.
        if (hasSourcePlane && hasBasePoint)
            throw new ArgumentException(
                "'source_plane' and 'base_point' are mutually exclusive — provide one or neither, not both");

        // Source side resolved once, before any copy is placed.
        var basePlane = hasSourcePlane
            ? TransformHelper.ParsePlaneSpec(args, "source_plane")
            : new Plane(ReadBasePoint(doc, args, targetIds), Vector3d.XAxis, Vector3d.YAxis);

        // Every target is checked before any copy is made, so a missing object returns NOT_FOUND
        // with nothing created.
        foreach (var id in targetIds)
            if (doc.Objects.FindId(id) is null)
                return new OpResult { Ok = false, Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {id} not found" } };

        // Every (placement, target) pair becomes one copy.
        var pairs = new List<(Transform Xform, Guid SourceId)>(frames.Count * targetIds.Count);
        foreach (var frame in frames)
        {
            // PlaneToPlane carries the base plane's origin and axes onto the frame, so the
            // geometry keeps its offset from the base point.
            var xform = Transform.PlaneToPlane(basePlane, frame);
            foreach (var id in targetIds)
                pairs.Add((xform, id));
        }

        return ListApply.CommitAll(pairs, ListApplyIdKind.Created, pair =>
        {
            // deleteOriginal: false leaves the source in place and adds a transformed duplicate.
            // Guid.Empty marks a failed add.
            var newId = doc.Objects.Transform(pair.SourceId, pair.Xform, deleteOriginal: false);
            return newId == Guid.Empty
                ? ListApplyCommit.Failed("OP_FAILED", $"Failed to place a copy of object {pair.SourceId}")
                : ListApplyCommit.Committed(newId.ToString(), diagnostic: null);
        },
        _ => PlacementData(frames.Count, pairs.Count));
    }

    private static OpResult InsertInstances(
        RhinoDoc doc, Dictionary<string, object?> args, List<Plane> frames)
    {
        // A block instance is placed from its definition's own origin, so a separate base point is
        // refused rather than ignored.
        if (ArgHelper.HasNonNull(args, "base_point"))
            throw new ArgumentException(
                "base_point is not accepted with definition_name — the block definition carries its own base point");

        var definitionName = ArgHelper.GetString(args, "definition_name");
        var def = doc.InstanceDefinitions.Find(definitionName);
        // A definition can still be found by name after it has been deleted, so IsDeleted is
        // checked as well.
        if (def is null || def.IsDeleted)
            return new OpResult { Ok = false, Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Block definition '{definitionName}' not found" } };

        return ListApply.CommitAll(frames, ListApplyIdKind.Created, frame =>
        {
            // Mapping from world XY puts the definition's origin at each frame's origin and turns
            // its axes to match the frame.
            var xform = Transform.PlaneToPlane(Plane.WorldXY, frame);
            var newId = doc.Objects.AddInstanceObject(def.Index, xform);
            return newId == Guid.Empty
                ? ListApplyCommit.Failed("OP_FAILED", $"Failed to place an instance of '{definitionName}'")
                : ListApplyCommit.Committed(newId.ToString(), diagnostic: null);
        },
        _ => PlacementData(frames.Count, frames.Count));
    }

    /// <summary>
    /// The log records both placement and created counts, but the returned data holds only
    /// placements. In copy mode created is frames × targets, for example 3 × 2 = 6, while for block
    /// instances the two counts are equal.
    /// </summary>
    private static Dictionary<string, object?> PlacementData(int placementCount, int created)
    {
        Log.Info(new PluginLogEvent("OBJECTS_PLACED", new Dictionary<string, object?>
        {
            ["placements"] = placementCount,
            ["created"] = created,
        }));
        return new Dictionary<string, object?> { ["placements"] = placementCount };
    }
}
