/*
 * Applies one space morph, chosen by the "type" argument, to the target objects in place. Each
 * Build method reads its own arguments into a RhinoCommon SpaceMorph. Execute then sets the
 * morph's tolerance, and GeometryHelper.MorphInPlace applies it to the targets resolved through
 * the reference store.
 */
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Morphs;
using DalnoRel.Server.Models;

namespace DalnoRel.Server.Ops;

public class DeformOp : IOp
{
    public string Name => "deform";

    public OpResult Execute(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var deformType = ArgHelper.GetString(args, "type");
        // Targets resolve before the type is dispatched. An unknown type then throws
        // ArgumentException instead of returning an error result.
        var targetIds = ArgHelper.ResolveTarget(args, refs);

        var morph = deformType switch
        {
            "bend" => BuildBend(args),
            "twist" => BuildTwist(args),
            "taper" => BuildTaper(args),
            "stretch" => BuildStretch(args),
            "flow_along_curve" => BuildFlowAlongCurve(doc, args, refs),
            "flow_along_surface" => BuildFlowAlongSurface(doc, args, refs),
            _ => throw new ArgumentException($"Unknown deform type: '{deformType}'")
        };

        // Every morph kind gets the same tolerance, taken from the document's absolute model
        // tolerance.
        morph.Tolerance = doc.ModelAbsoluteTolerance;
        return GeometryHelper.MorphInPlace(doc, targetIds, morph, refs);
    }

    private static SpaceMorph BuildBend(Dictionary<string, object?> args)
    {
        var spineStart = ArgHelper.GetPoint3d(args, "spine_start");
        var spineEnd = ArgHelper.GetPoint3d(args, "spine_end");
        var bendPoint = ArgHelper.GetPoint3d(args, "bend_point");
        return new BendSpaceMorph(spineStart, spineEnd, bendPoint, true, false);
    }

    private static SpaceMorph BuildTwist(Dictionary<string, object?> args)
    {
        var axisStart = ArgHelper.GetPoint3d(args, "axis_start");
        var axisEnd = ArgHelper.GetPoint3d(args, "axis_end");
        var angleDegrees = ArgHelper.GetDouble(args, "angle_degrees");
        // Degrees are converted to the radians TwistSpaceMorph takes; for example, 90 becomes
        // about 1.5708.
        var angleRadians = angleDegrees * Math.PI / 180.0;
        var axis = new Line(axisStart, axisEnd);
        return new TwistSpaceMorph { TwistAxis = axis, TwistAngleRadians = angleRadians };
    }

    private static SpaceMorph BuildTaper(Dictionary<string, object?> args)
    {
        var axisStart = ArgHelper.GetPoint3d(args, "axis_start");
        var axisEnd = ArgHelper.GetPoint3d(args, "axis_end");
        var startRadius = ArgHelper.GetDouble(args, "start_radius");
        var endRadius = ArgHelper.GetDouble(args, "end_radius");
        return new TaperSpaceMorph(axisStart, axisEnd, startRadius, endRadius, false, false);
    }

    private static SpaceMorph BuildStretch(Dictionary<string, object?> args)
    {
        var axisStart = ArgHelper.GetPoint3d(args, "axis_start");
        var axisEnd = ArgHelper.GetPoint3d(args, "axis_end");
        var length = ArgHelper.GetDouble(args, "length");
        // The axis direction is unitized and scaled by length, so length is the new absolute
        // distance from axis_start, not a factor. For example, axis (0,0,0)-(0,0,10) with length
        // 15 maps the end to (0,0,15), a stretch of 1.5.
        var dir = axisEnd - axisStart;
        dir.Unitize();
        var endMapped = axisStart + dir * length;
        return new StretchSpaceMorph(axisStart, axisEnd, endMapped);
    }

    private static SpaceMorph BuildFlowAlongCurve(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        // Base and target curves are looked up by GeometryHelper.ResolveCurve under their own
        // argument keys. Geometry is carried from the base curve onto the target curve.
        var baseCurve = GeometryHelper.ResolveCurve(doc, args, refs, "base_curve");
        var targetCurve = GeometryHelper.ResolveCurve(doc, args, refs, "target_curve");
        return new FlowSpaceMorph(baseCurve, targetCurve, false);
    }

    private static SpaceMorph BuildFlowAlongSurface(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        // The same pattern applies to surfaces: geometry is mapped from the base surface onto the
        // target surface.
        var baseSurf = GeometryHelper.ResolveSurface(doc, args, refs, "base_surface");
        var targetSurf = GeometryHelper.ResolveSurface(doc, args, refs, "target_surface");
        return new SporphSpaceMorph(baseSurf, targetSurf);
    }
}
