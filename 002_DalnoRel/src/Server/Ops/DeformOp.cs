/*
 * Turns a request into one RhinoCommon space morph and applies it to the resolved targets in
 * place. Execute reads the "type" argument and resolves the targets through the RefStore. One
 * builder per deform type then reads that type's own arguments and returns a SpaceMorph. The
 * morph's tolerance is set from the document, and GeometryHelper.MorphInPlace applies it and
 * produces the OpResult. Bad input (an unknown type or a zero-length axis) throws
 * ArgumentException before the morph is applied.
 */
namespace DalnoRel.Server.Ops
{
    using System;
    using System.Collections.Generic;
    using Rhino;
    using Rhino.Geometry;
    using Rhino.Geometry.Morphs;
    using DalnoRel.Server.Models;

    public class DeformOp : IOp
    {
        public string Name => "deform";

        public OpResult Execute(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
        {
            string type = ArgHelper.GetString(args, "type");
            var targetIds = ArgHelper.ResolveTarget(args, refs);

            // The switch only chooses and builds the morph. Any type string outside these six
            // throws here, so MorphInPlace is never reached.
            SpaceMorph morph = type switch
            {
                "bend" => BuildBend(args),
                "twist" => BuildTwist(args),
                "taper" => BuildTaper(args),
                "stretch" => BuildStretch(args),
                "flow_along_curve" => BuildFlowAlongCurve(doc, args, refs),
                "flow_along_surface" => BuildFlowAlongSurface(doc, args, refs),
                _ => throw new System.ArgumentException(
                    $"Unknown deform type: '{type}'")
            };

            // The morph approximates geometry to the document's absolute tolerance, so its
            // precision follows the model's units.
            morph.Tolerance = doc.ModelAbsoluteTolerance;

            // Warnings raised while morphing go to Log.Warn. The helper's result is returned
            // unchanged.
            return GeometryHelper.MorphInPlace(
                doc, targetIds, morph, refs,
                Log.Warn);
        }

        private static SpaceMorph BuildBend(
            Dictionary<string, object> args)
        {
            var spineStart = ArgHelper.GetPoint3d(args, "spine_start");
            var spineEnd = ArgHelper.GetPoint3d(args, "spine_end");
            var bendPoint = ArgHelper.GetPoint3d(args, "bend_point");
            // preserveEnds=true, preserveLength=false.
            return new BendSpaceMorph(spineStart, spineEnd, bendPoint, true, false);
        }

        private static SpaceMorph BuildTwist(
            Dictionary<string, object> args)
        {
            var axisStart = ArgHelper.GetPoint3d(args, "axis_start");
            var axisEnd = ArgHelper.GetPoint3d(args, "axis_end");
            double angleDegrees = ArgHelper.GetDouble(args, "angle_degrees");
            // For example, 90 degrees becomes π/2 ≈ 1.5708 radians, and a negative angle twists
            // the other way.
            double angleRadians = angleDegrees * Math.PI / 180.0;

            // A zero-length axis has no direction; reject it up front.
            if (axisStart.DistanceTo(axisEnd) < RhinoMath.ZeroTolerance)
            {
                throw new ArgumentException(
                    "twist axis_start and axis_end coincide — a " +
                    "zero-length axis has no direction to twist about");
            }

            var axis = new Line(axisStart, axisEnd);
            return new TwistSpaceMorph
            {
                TwistAxis = axis,
                TwistAngleRadians = angleRadians
            };
        }

        private static SpaceMorph BuildTaper(
            Dictionary<string, object> args)
        {
            var axisStart = ArgHelper.GetPoint3d(args, "axis_start");
            var axisEnd = ArgHelper.GetPoint3d(args, "axis_end");
            double startRadius = ArgHelper.GetDouble(args, "start_radius");
            double endRadius = ArgHelper.GetDouble(args, "end_radius");

            // A zero-length axis has no direction; reject it up front (same as twist above).
            if (axisStart.DistanceTo(axisEnd) < RhinoMath.ZeroTolerance)
            {
                throw new ArgumentException(
                    "taper axis_start and axis_end coincide — a " +
                    "zero-length axis has no direction to taper along");
            }

            // The two false flags turn off flat tapering and infinite tapering. The taper then
            // reaches only from axis_start to axis_end.
            return new TaperSpaceMorph(
                axisStart, axisEnd,
                startRadius, endRadius,
                false, false);
        }

        private static SpaceMorph BuildStretch(
            Dictionary<string, object> args)
        {
            var axisStart = ArgHelper.GetPoint3d(args, "axis_start");
            var axisEnd = ArgHelper.GetPoint3d(args, "axis_end");
            double length = ArgHelper.GetDouble(args, "length");

            // The target lies `length` along the axis direction from axis_start.
            if (axisStart.DistanceTo(axisEnd) < RhinoMath.ZeroTolerance)
            {
                throw new ArgumentException(
                    "stretch axis_start and axis_end coincide — a " +
                    "zero-length axis has no direction to stretch along");
            }

            // Unitize is safe here because the check above has already rejected a zero-length
            // axis.
            var direction = axisEnd - axisStart;
            direction.Unitize();
            // The target is measured from axis_start, not from axis_end. For example, an axis from
            // (0,0,0) to (0,0,10) with length 25 gives direction (0,0,1) and target (0,0,25).
            Point3d target = axisStart + direction * length;
            return new StretchSpaceMorph(axisStart, axisEnd, target);
        }

        private static SpaceMorph BuildFlowAlongCurve(
            RhinoDoc doc,
            Dictionary<string, object> args,
            RefStore refs)
        {
            Curve? baseCurve =
                GeometryHelper.ResolveCurve(doc, args, refs, "base_curve");
            Curve? targetCurve =
                GeometryHelper.ResolveCurve(doc, args, refs, "target_curve");

            // The false argument leaves stretching allowed, so geometry may lengthen or shorten to
            // follow the target curve's length.
            return new FlowSpaceMorph(baseCurve!, targetCurve!, false);
        }

        private static SpaceMorph BuildFlowAlongSurface(
            RhinoDoc doc,
            Dictionary<string, object> args,
            RefStore refs)
        {
            Surface? baseSurface =
                GeometryHelper.ResolveSurface(doc, args, refs, "base_surface");
            Surface? targetSurface =
                GeometryHelper.ResolveSurface(doc, args, refs, "target_surface");

            // Geometry is mapped from base_surface onto target_surface, with the two surfaces'
            // parameter spaces pairing the points.
            return new SporphSpaceMorph(baseSurface!, targetSurface!);
        }
    }
}
