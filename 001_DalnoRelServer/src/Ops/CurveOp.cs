/*
 * Applies one curve edit chosen by "type" (fillet, offset, blend, join or extend) to document
 * curves and records the new curves in an OpResult. Handlers resolve target ids from the arguments
 * and the ref store, look each object up, require Curve geometry, compute the result with
 * RhinoCommon and add it to the document. The first missing object, non-curve, failed computation
 * or failed add ends the call with NOT_FOUND, BAD_ARGS, OP_FAILED or ADD_FAILED, and curves
 * already added for earlier targets in the same call are not removed. Fillet, offset and extend
 * keep their sources and name results after them through DescendantAttrs, while join deletes its
 * sources, drops them from the ref store and lists them in ConsumedIds.
 */
using DalnoRel.Server.Models;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

public class CurveOp : IOp
{
    public string Name => "curve";

    public OpResult Execute(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var type = ArgHelper.GetString(args, "type");

        // The type string alone selects the handler; any other value throws instead of returning
        // an error result.
        return type switch
        {
            "fillet" => DoFillet(doc, args, refs),
            "offset" => DoOffset(doc, args, refs),
            "blend" => DoBlend(doc, args, refs),
            "join" => DoJoin(doc, args, refs),
            "extend" => DoExtend(doc, args, refs),
            _ => throw new ArgumentException($"Unknown curve type: '{type}'")
        };
    }

    // --- Fillet ---

    private static OpResult DoFillet(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var targetIds = ArgHelper.ResolveTarget(args, refs);
        var radius = ArgHelper.GetDouble(args, "radius");
        // The document's absolute tolerance is used for every target in this call.
        var tolerance = doc.ModelAbsoluteTolerance;

        var createdIds = new List<string>();

        foreach (var targetId in targetIds)
        {
            var rhinoObj = doc.Objects.FindId(targetId);
            if (rhinoObj is null)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {targetId} not found" }
                };

            var curve = rhinoObj.Geometry as Curve;
            if (curve is null)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo
                    {
                        Code = "BAD_ARGS", Message = $"Object {targetId} is {rhinoObj.ObjectType}, expected a Curve"
                    }
                };

            // The same absolute tolerance is passed both as the distance tolerance and as the
            // angle tolerance argument. A null result means the corners could not be rounded with
            // this radius.
            var filleted = Curve.CreateFilletCornersCurve(curve, radius, tolerance, tolerance);
            if (filleted is null)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo
                    {
                        Code = "OP_FAILED",
                        Message = $"Fillet failed for object {targetId} — radius may be too large for the curve geometry"
                    }
                };

            // The result is a new object named after its source; the source curve stays in the
            // document.
            var attrs = DescendantAttrs(rhinoObj, "fillet");
            var newId = doc.Objects.AddCurve(filleted, attrs);
            if (newId == Guid.Empty)
                return new OpResult
                {
                    Ok = false, Error = new ErrorInfo
                        { Code = "ADD_FAILED", Message = "Failed to add filleted curve to document" }
                };

            createdIds.Add(newId.ToString());
        }

        return new OpResult { Ok = true, CreatedIds = createdIds };
    }

    // --- Offset ---

    private static OpResult DoOffset(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var targetIds = ArgHelper.ResolveTarget(args, refs);
        var distance = ArgHelper.GetDouble(args, "distance");
        // The plane normal defaults to world Z, and any corner_style other than round, smooth or
        // chamfer falls through to Sharp.
        var normal = ArgHelper.GetOptionalVector3d(args, "plane_normal", Vector3d.ZAxis);
        var cornerAttr = ArgHelper.GetOptionalString(args, "corner_style", "sharp");
        var tolerance = doc.ModelAbsoluteTolerance;

        var cornerStyle = cornerAttr switch
        {
            "round" => CurveOffsetCornerStyle.Round,
            "smooth" => CurveOffsetCornerStyle.Smooth,
            "chamfer" => CurveOffsetCornerStyle.Chamfer,
            _ => CurveOffsetCornerStyle.Sharp
        };

        var createdIds = new List<string>();

        foreach (var targetId in targetIds)
        {
            var rhinoObj = doc.Objects.FindId(targetId);
            if (rhinoObj is null)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {targetId} not found" }
                };

            var curve = rhinoObj.Geometry as Curve;
            if (curve is null)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo
                    {
                        Code = "BAD_ARGS", Message = $"Object {targetId} is {rhinoObj.ObjectType}, expected a Curve"
                    }
                };

            // Compute plane centered on the curve's bounding box center
            var midpoint = curve.GetBoundingBox(true).Center;
            // The offset plane passes through the curve's bounding-box center with the requested
            // normal; the plane's orientation decides which side a positive distance lands on.
            var plane = new Plane(midpoint, normal);

            var offsets = curve.Offset(plane, distance, tolerance, cornerStyle);
            // Rhino can return null or an empty array when no offset exists at this distance, and
            // either one stops the whole call.
            if (offsets is null || offsets.Length == 0)
                return new OpResult
                {
                    Ok = false, Error = new ErrorInfo { Code = "OP_FAILED", Message = $"Offset failed for object {targetId}" }
                };

            // Only closed curves are checked for side, because only they enclose an area that can
            // be compared.
            if (curve.IsClosed)
                offsets = NormalizeClosedCurveOffset(curve, plane, distance, tolerance, cornerStyle, offsets);

            var attrs = DescendantAttrs(rhinoObj, "offset");
            // An offset can split into several curves; each one is added as its own object, and
            // all of them share the same name.
            foreach (var offsetCurve in offsets)
            {
                var newId = doc.Objects.AddCurve(offsetCurve, attrs);
                if (newId == Guid.Empty)
                    return new OpResult
                    {
                        Ok = false, Error = new ErrorInfo
                            { Code = "ADD_FAILED", Message = "Failed to add offset curve to document" }
                    };

                createdIds.Add(newId.ToString());
            }
        }

        return new OpResult { Ok = true, CreatedIds = createdIds };
    }

    /// <summary>
    /// Decide whether the closed-curve offsets Rhino produced land on the
    /// wrong side (the inner version of an outward offset request, or the
    /// outer version of an inward request) and re-run the offset with a
    /// negated distance if so.
    /// </summary>
    private static Curve[] NormalizeClosedCurveOffset(
        Curve original, Plane plane, double distance, double tolerance,
        CurveOffsetCornerStyle cornerStyle, Curve[] offsets)
    {
        // When the original's area cannot be computed, the offsets are kept as Rhino returned
        // them.
        var origArea = AreaMassProperties.Compute(original);
        if (origArea is null) return offsets;

        // A result of -1 means no offset curve is closed with a computable area, so there is
        // nothing to compare.
        var largestArea = LargestClosedArea(offsets);
        if (largestArea < 0) return offsets;

        // A positive distance is meant to grow the curve. Example: original area 100, largest
        // offset area 80 and distance 2 make outwardByArea false while the request is true, so the
        // offset is run again with -2.
        var outwardByArea = largestArea > origArea.Area;
        var outwardByRequest = distance > 0;
        if (outwardByArea == outwardByRequest) return offsets;

        var flipped = original.Offset(plane, -distance, tolerance, cornerStyle);
        // The flipped offset is used only if it produced curves; otherwise the first result is
        // kept.
        return flipped is { Length: > 0 } ? flipped : offsets;
    }

    private static double LargestClosedArea(Curve[] curves)
    {
        // -1 is the sentinel for "no closed curve with a computable area", because any real area
        // is at least zero.
        var largest = -1.0;
        foreach (var c in curves)
        {
            if (!c.IsClosed) continue;
            var amp = AreaMassProperties.Compute(c);
            if (amp is not null && amp.Area > largest) largest = amp.Area;
        }

        return largest;
    }

    // --- Blend ---

    private static OpResult DoBlend(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var curveA = GeometryHelper.ResolveCurve(doc, args, refs, "curve_a");
        var curveB = GeometryHelper.ResolveCurve(doc, args, refs, "curve_b");
        // Continuity defaults to tangent, and any value other than position or curvature gives
        // Tangency.
        var continuityStr = ArgHelper.GetOptionalString(args, "continuity", "tangent");

        var continuity = continuityStr switch
        {
            "position" => BlendContinuity.Position,
            "curvature" => BlendContinuity.Curvature,
            _ => BlendContinuity.Tangency
        };

        var blendCurve = Curve.CreateBlendCurve(curveA, curveB, continuity);
        if (blendCurve is null)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo
                    { Code = "OP_FAILED", Message = "Blend curve creation failed — check that curves have valid endpoints" }
            };

        // The blend curve gets a fixed name rather than one derived from either source, and both
        // source curves stay in the document.
        var attrs = new ObjectAttributes { Name = "blend_curve" };
        var newId = doc.Objects.AddCurve(blendCurve, attrs);
        if (newId == Guid.Empty)
            return new OpResult
            {
                Ok = false, Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add blend curve to document" }
            };

        return new OpResult { Ok = true, CreatedIds = [newId.ToString()] };
    }

    // --- Join ---

    private static OpResult DoJoin(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var targetIds = ArgHelper.ResolveTargets(args, refs, "targets");
        var tolerance = doc.ModelAbsoluteTolerance;

        // The count is checked after resolving, so the request is rejected if "targets" resolves
        // to fewer than two ids.
        if (targetIds.Count < 2)
            return new OpResult
            {
                Ok = false, Error = new ErrorInfo { Code = "BAD_ARGS", Message = "Join requires at least 2 curves" }
            };

        var curves = new List<Curve>();
        string? sourceName = null;

        foreach (var targetId in targetIds)
        {
            var rhinoObj = doc.Objects.FindId(targetId);
            if (rhinoObj is null)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {targetId} not found" }
                };

            var curve = rhinoObj.Geometry as Curve;
            if (curve is null)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo
                    {
                        Code = "BAD_ARGS", Message = $"Object {targetId} is {rhinoObj.ObjectType}, expected a Curve"
                    }
                };

            curves.Add(curve);
            // The name comes from the first source whose Name is not null; names on later sources
            // are ignored.
            sourceName ??= rhinoObj.Attributes.Name;
        }

        // JoinCurves returns one curve per connected chain, so sources that do not touch within
        // tolerance give several results instead of failing.
        var joined = Curve.JoinCurves(curves, tolerance);
        if (joined is null || joined.Length == 0)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "OP_FAILED", Message = "Join failed — curves may have gaps larger than tolerance" }
            };

        var createdIds = new List<string>();
        // Example: a first source named "rail" gives "rail_join" for every joined curve; without a
        // name, "unnamed_join" is used.
        var baseName = string.IsNullOrEmpty(sourceName) ? "unnamed_join" : $"{sourceName}_join";
        var attrs = new ObjectAttributes { Name = baseName };

        foreach (var joinedCurve in joined)
        {
            var newId = doc.Objects.AddCurve(joinedCurve, attrs);
            if (newId == Guid.Empty)
                return new OpResult
                {
                    Ok = false, Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add joined curve to document" }
                };

            createdIds.Add(newId.ToString());
        }

        // Consume the old curves (join absorbs its sources, like boolean)
        var consumed = new List<string>();
        // Sources are deleted only after every joined curve has been added, so an earlier return
        // leaves them in place. Every target id is listed as consumed.
        foreach (var id in targetIds)
        {
            doc.Objects.Delete(id, true);
            consumed.Add(id.ToString());
        }

        // The deleted ids are also removed from the ref store, which keeps it in step with the
        // document.
        refs.RemoveIds(targetIds);

        return new OpResult { Ok = true, CreatedIds = createdIds, ConsumedIds = consumed };
    }

    // --- Extend ---

    private static OpResult DoExtend(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var targetIds = ArgHelper.ResolveTarget(args, refs);
        // "end" takes start, end or both; any other value extends neither end, and an unchanged
        // copy is added.
        var endStr = ArgHelper.GetString(args, "end");
        var length = ArgHelper.GetDouble(args, "length");

        // The extension style is fixed to Smooth; no argument changes it.
        CurveExtensionStyle extStyle = CurveExtensionStyle.Smooth;

        var createdIds = new List<string>();

        foreach (var targetId in targetIds)
        {
            var rhinoObj = doc.Objects.FindId(targetId);
            if (rhinoObj is null)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {targetId} not found" }
                };

            var curve = rhinoObj.Geometry as Curve;
            if (curve is null)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo
                    {
                        Code = "BAD_ARGS", Message = $"Object {targetId} is {rhinoObj.ObjectType}, expected a Curve"
                    }
                };

            // Extending works on a copy, so the source object's geometry is not modified. Extend
            // returns a new curve, or null on failure.
            var extended = curve.DuplicateCurve();

            if (endStr is "start" or "both")
            {
                // With "both", the start is extended first, and the end extension is applied to
                // that result.
                extended = extended.Extend(CurveEnd.Start, length, extStyle);
                if (extended is null)
                    return new OpResult
                    {
                        Ok = false,
                        Error = new ErrorInfo
                            { Code = "OP_FAILED", Message = $"Extend at start failed for object {targetId}" }
                    };
            }

            if (endStr is "end" or "both")
            {
                extended = extended.Extend(CurveEnd.End, length, extStyle);
                if (extended is null)
                    return new OpResult
                    {
                        Ok = false,
                        Error = new ErrorInfo
                            { Code = "OP_FAILED", Message = $"Extend at end failed for object {targetId}" }
                    };
            }

            // The extended curve is added as a new object, and the original curve stays in the
            // document.
            var attrs = DescendantAttrs(rhinoObj, "extend");
            var newId = doc.Objects.AddCurve(extended, attrs);
            if (newId == Guid.Empty)
                return new OpResult
                {
                    Ok = false, Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add extended curve to document" }
                };

            createdIds.Add(newId.ToString());
        }

        return new OpResult { Ok = true, CreatedIds = createdIds };
    }

    // --- Shared helpers ---

    private static ObjectAttributes DescendantAttrs(RhinoObject source, string opType)
    {
        // Only the name is carried over, and every other attribute keeps its default. Example:
        // parent "profile" with opType "offset" gives "profile_offset", while a null or empty name
        // gives "unnamed_offset".
        var parentName = source.Attributes.Name;
        return new ObjectAttributes
        {
            Name = string.IsNullOrEmpty(parentName) ? $"unnamed_{opType}" : $"{parentName}_{opType}"
        };
    }
}
