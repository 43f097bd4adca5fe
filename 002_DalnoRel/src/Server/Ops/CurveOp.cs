using DalnoRel.Server.Models;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

public class CurveOp : IOp
{
    public string Name => "curve";

    // A source whose midpoint sits off its chord by no more than this fraction of the
    // chord length (and no more than the model tolerance) counts as straight, so
    // "outward"/"inward" has nothing to measure.
    private const double MinRelativeBulge = 0.01;

    /// <summary>
    /// This is kept as a single constant so that every malformed-direction path reports the same
    /// accepted forms.
    /// </summary>
    private const string DirectionUsage = "Arg 'direction' must be \"outward\", \"inward\", {\"toward\":[x,y,z]} or {\"away_from\":[x,y,z]}.";

    // Upper bound on points one divide may return. DivideByLength over a long
    // curve with a small spacing would otherwise hand back tens of thousands of
    // points.
    private const int MaxDividePoints = 1000;

    public OpResult Execute(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var type = ArgHelper.GetString(args, "type");
        // Unknown types throw rather than returning an OpResult, so the caller's exception
        // handling produces the error.
        return type switch
        {
            "fillet" => DoFillet(doc, args, refs),
            "offset" => DoOffset(doc, args, refs),
            "blend" => DoBlend(doc, args, refs),
            "join" => DoJoin(doc, args, refs),
            "extend" => DoExtend(doc, args, refs),
            "divide" => DoDivide(doc, args, refs),
            "split" => DoSplit(doc, args, refs),
            _ => throw new ArgumentException($"Unknown curve type: '{type}'")
        };
    }

    private static OpResult DoFillet(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var targetIds = ArgHelper.ResolveTarget(args, refs);
        var radius = ArgHelper.GetDouble(args, "radius");
        var tol = doc.ModelAbsoluteTolerance;

        var createdIds = new List<string>();
        var consumedIds = new List<string>();

        foreach (var id in targetIds)
        {
            var rhinoObj = doc.Objects.FindId(id);
            if (rhinoObj == null)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {id} not found" }
                };

            if (rhinoObj.Geometry is not Curve curve)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "BAD_ARGS", Message = $"Object {id} is {rhinoObj.ObjectType}, expected a Curve" }
                };

            // The same model tolerance is used both for fitting the fillet and for its angle
            // argument.
            var filletCurve = Curve.CreateFilletCornersCurve(curve, radius, tol, tol);
            if (filletCurve == null)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "OP_FAILED", Message = $"Fillet failed for object {id} — radius may be too large for the curve geometry" }
                };

            var attrs = GeometryHelper.DescendantAttributes(rhinoObj, "fillet");
            var newId = doc.Objects.AddCurve(filletCurve, attrs);
            if (newId == Guid.Empty)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add filleted curve to document" }
                };

            // The source is consumed only after its replacement has been added, so a failed fillet
            // or add leaves that source in place. Earlier ids in the batch stay replaced.
            ConsumeSource(doc, refs, id, newId);
            createdIds.Add(newId.ToString());
            consumedIds.Add(id.ToString());
        }

        return new OpResult { Ok = true, CreatedIds = createdIds, ConsumedIds = consumedIds };
    }

    // The op replaces its source with the result, and the source id keeps meaning
    // the result in later references — chaining an op onto another op's product no
    // longer silently reprocesses the original input.
    private static void ConsumeSource(RhinoDoc doc, RefStore refs, Guid sourceId, Guid newId)
    {
        // The delete comes before the ref update, so the store never points at both the old and
        // the new object for the same id.
        doc.Objects.Delete(sourceId, true);
        refs.ReplaceId(sourceId, newId);
    }

    private static OpResult DoOffset(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var targetIds = ArgHelper.ResolveTarget(args, refs);
        var distance = ArgHelper.GetDouble(args, "distance");
        // Positive distance only. The side comes from "direction" (see OffsetOne) — never
        // from distance's sign, which RhinoCommon `Curve.Offset` uses to pick the side.
        if (distance <= 0)
            throw new ArgumentException("Offset 'distance' must be positive — the side comes from 'direction'");

        var planeNormal = ArgHelper.GetVector3d(args, "plane_normal");
        var cornerStyle = ParseCornerStyle(ArgHelper.GetOptionalEnum(args, "corner_style", OpArgEnums.CornerStyle, "sharp"));
        var direction = ParseDirection(args);
        var tol = doc.ModelAbsoluteTolerance;

        var createdIds = new List<string>();
        // Which side the curve was moved to, per input curve — "outward" depends on the
        // source's own geometry, so a batch offset can legitimately pick different sides.
        var results = new List<Dictionary<string, object?>>();

        foreach (var id in targetIds)
        {
            // A failure on a later id returns early, while curves already added for earlier ids
            // stay in the document. Unlike fillet and extend, offset never consumes its source.
            var (failure, addedIds, side) = OffsetOne(doc, id, distance, planeNormal, cornerStyle, tol, direction);
            if (failure != null)
                return failure;

            createdIds.AddRange(addedIds);
            results.Add(new Dictionary<string, object?>
            {
                ["source_id"] = id.ToString(),
                ["resolved_side"] = side.Side,
                ["basis"] = side.Basis
            });
        }

        return new OpResult
        {
            Ok = true,
            CreatedIds = createdIds,
            Data = new Dictionary<string, object?> { ["results"] = results }
        };
    }

    private static CurveOffsetCornerStyle ParseCornerStyle(string style) => style switch
    {
        "round" => CurveOffsetCornerStyle.Round,
        "smooth" => CurveOffsetCornerStyle.Smooth,
        "chamfer" => CurveOffsetCornerStyle.Chamfer,
        _ => CurveOffsetCornerStyle.Sharp
    };

    // Offsets one curve and returns the added curve ids. A non-null `failure` is a hard
    // fail with an `error` code: a missing source object, a non-curve, no offset geometry
    // on either side, or a side that can't be resolved (such as "outward" on a nearly
    // straight open curve). The side is resolved by ChooseSide from the request's
    // direction and reported back as `resolved_side`/`basis`.
    private static (OpResult? failure, List<string> addedIds, SideResolution side) OffsetOne(
        RhinoDoc doc,
        Guid id,
        double distance,
        Vector3d planeNormal,
        CurveOffsetCornerStyle cornerStyle,
        double tolerance,
        OffsetDirectionRequest direction)
    {
        var addedIds = new List<string>();

        var rhinoObj = doc.Objects.FindId(id);
        if (rhinoObj == null)
            return (Fail("NOT_FOUND", $"Object {id} not found"), addedIds, SideResolution.None);
        if (rhinoObj.Geometry is not Curve curve)
            return (Fail("BAD_ARGS", $"Object {id} is {rhinoObj.ObjectType}, expected a Curve"), addedIds, SideResolution.None);

        // Offset in the plane through the curve's own bounding box center — for a planar
        // curve that puts the result in the same plane.
        var center = curve.GetBoundingBox(true).Center;
        var plane = new Plane(center, planeNormal);

        // Both sides are computed; which one to keep is decided from the request and the
        // source's own geometry, not from RhinoCommon's sign convention.
        var both = curve.Offset(plane, distance, tolerance, cornerStyle);
        var negative = curve.Offset(plane, -distance, tolerance, cornerStyle);
        // The request fails only when both sides are empty. If just one side exists, Pick falls
        // back to it.
        if (IsEmpty(both) && IsEmpty(negative))
            return (Fail("OP_FAILED", $"Offset failed for object {id}"), addedIds, SideResolution.None);

        var (chosen, side, ambiguity) = ChooseSide(curve, both, negative, direction, tolerance);
        if (ambiguity != null)
            return (Fail("AMBIGUOUS_OFFSET_DIRECTION", $"Object {id}: {ambiguity}"), addedIds, SideResolution.None);

        var attrs = GeometryHelper.DescendantAttributes(rhinoObj, "offset");
        foreach (var curveResult in chosen)
        {
            var newId = doc.Objects.AddCurve(curveResult, attrs);
            if (newId == Guid.Empty)
                return (Fail("ADD_FAILED", "Failed to add offset curve to document"), addedIds, side);
            addedIds.Add(newId.ToString());
        }

        return (null, addedIds, side);
    }

    // Which Curve[] an offset keeps, and how that was decided.
    //   {toward} / {away_from}: the side whose geometry sits closer to / farther from the
    //     reference. Works for any curve, including straight lines, whose both sides are
    //     geometrically valid.
    //   "outward" / "inward": closed curves compare enclosed area; open curves measure the
    //     bulge of the source's own midpoint off its chord. An open curve too close to
    //     straight for that measure yields a reason naming the geometric-reference forms.
    // `reason` carries that failure message (null otherwise); the caller maps it to the
    // AMBIGUOUS_OFFSET_DIRECTION code.
    private static (Curve[] chosen, SideResolution side, string? reason) ChooseSide(
        Curve curve,
        Curve[] positive,
        Curve[] negative,
        OffsetDirectionRequest direction,
        double tolerance)
    {
        if (direction.Reference is { } reference)
        {
            // Each side is scored by its nearest piece to the reference point. On a tie the
            // negative side counts as "toward".
            var positiveIsToward = MinDistanceTo(positive, reference) < MinDistanceTo(negative, reference);
            // away_from is just the inverse of the toward test, so both forms share one distance
            // comparison.
            var keepPositive = direction.AwayFrom ? !positiveIsToward : positiveIsToward;
            return (Pick(positive, negative, keepPositive),
                    new SideResolution(direction.AwayFrom ? "away_from" : "toward", "reference_point"),
                    null);
        }

        var outward = direction.Named == "outward";

        if (curve.IsClosed)
        {
            // The side enclosing the larger area is the outward one.
            var positiveIsOutward = LargestClosedArea(positive) > LargestClosedArea(negative);
            // Named is always set here, because ParseDirection fills Named whenever Reference is
            // absent. A closed curve whose offsets give no closed area scores -1 on both sides, so
            // the negative side wins.
            return (Pick(positive, negative, positiveIsOutward == outward), new SideResolution(direction.Named!, "enclosed_area"), null);
        }

        var bulge = MeasureBulge(curve, tolerance);
        if (bulge == null)
            return (null!, SideResolution.None, "the curve is too close to straight for \"outward\"/\"inward\" to mean anything — pass direction:{toward:[x,y,z]} or {away_from:[x,y,z]}");

        // Whichever side bulges the same way as the source counts as outward. "inward" keeps the
        // other side.
        var positiveBulges = BulgeScore(positive, curve, bulge.Value) > BulgeScore(negative, curve, bulge.Value);
        return (Pick(positive, negative, positiveBulges == outward), new SideResolution(direction.Named!, "curve_bulge"), null);
    }

    // How far the source's midpoint sits off its own chord, as a vector
    // whose direction marks "outward" (null for a near-straight curve).
    private static Vector3d? MeasureBulge(Curve curve, double tolerance)
    {
        var start = curve.PointAtStart;
        var end = curve.PointAtEnd;
        var chordMidpoint = new Point3d((start.X + end.X) * 0.5, (start.Y + end.Y) * 0.5, (start.Z + end.Z) * 0.5);
        // This compares the source's parameter midpoint, not its arc-length midpoint, with the
        // chord's midpoint.
        var bulge = curve.PointAt(curve.Domain.Mid) - chordMidpoint;
        // The floor scales with chord length. For a chord of 200 and a tolerance of 0.001, the
        // floor is max(0.001, 0.01 × 200) = 2, so a midpoint 1.5 off the chord counts as straight.
        // When the ends coincide, the floor is the tolerance alone.
        var floor = Math.Max(tolerance, MinRelativeBulge * start.DistanceTo(end));
        return bulge.Length > floor ? bulge : null;
    }

    // Positive when `candidate`'s middle extends away from the source curve along `bulge`.
    // An empty candidate (RhinoCommon returned no geometry) always loses.
    private static double BulgeScore(Curve[] candidate, Curve source, Vector3d bulge)
    {
        if (IsEmpty(candidate))
            return double.NegativeInfinity;
        // Only the first piece is scored. A multi-piece offset is judged by its first curve's
        // parameter midpoint.
        var middle = candidate[0].PointAt(candidate[0].Domain.Mid);
        // This is a dot product. A positive value means the candidate's middle lies on the bulge
        // side of the source's middle.
        return (middle - source.PointAt(source.Domain.Mid)) * bulge;
    }

    // Shortest distance from the reference point to the nearest of the pieces an offset
    // produced — double.MaxValue for an empty result, which therefore can't win "toward".
    private static double MinDistanceTo(Curve[] candidate, Point3d reference)
    {
        if (IsEmpty(candidate))
            return double.MaxValue;

        var nearest = double.MaxValue;
        foreach (var piece in candidate)
        {
            // A piece whose closest point can't be computed is ignored rather than failing the
            // whole comparison.
            if (!piece.ClosestPoint(reference, out var t))
                continue;
            nearest = Math.Min(nearest, piece.PointAt(t).DistanceTo(reference));
        }

        return nearest;
    }

    // Prefers the wanted side, but keeps the other when that one produced nothing, so a
    // valid curve is always returned when RhinoCommon produced any geometry at all.
    private static Curve[] Pick(Curve[] positive, Curve[] negative, bool takePositive)
    {
        var preferred = takePositive ? positive : negative;
        // The fallback means the returned side can differ from the side reported in
        // `resolved_side` when the wanted side came back empty.
        return IsEmpty(preferred) ? (takePositive ? negative : positive) : preferred;
    }

    private static bool IsEmpty(Curve[]? curves) => curves == null || curves.Length == 0;

    private static double LargestClosedArea(Curve[] curves)
    {
        // The sentinel -1 sits below any real area, which is never negative, so an empty or
        // all-open result always loses the comparison.
        if (IsEmpty(curves))
            return -1.0;

        var largest = -1.0;
        foreach (var curve in curves)
        {
            // Open pieces enclose nothing and are skipped. If every piece is open, the result
            // stays at -1.
            if (!curve.IsClosed)
                continue;
            var massProperties = AreaMassProperties.Compute(curve);
            if (massProperties != null && massProperties.Area > largest)
                largest = massProperties.Area;
        }

        return largest;
    }

    // Reads `args["direction"]`. Absent is an error rather than a default, so a caller's
    // intended side is never chosen silently.
    private static OffsetDirectionRequest ParseDirection(Dictionary<string, object?> args)
    {
        // Only a JsonElement is accepted. A value already converted to another CLR type is
        // rejected with the usage message.
        if (!args.TryGetValue("direction", out var value) || value is not System.Text.Json.JsonElement element)
            throw new ArgumentException(DirectionUsage);

        if (element.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            var named = element.GetString()!;
            if (named is not ("outward" or "inward"))
                throw new ArgumentException($"Arg 'direction' must be \"outward\", \"inward\", {{\"toward\":[x,y,z]}} or {{\"away_from\":[x,y,z]}}. Got '{named}'.");
            return new OffsetDirectionRequest { Named = named };
        }

        if (element.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            // When both keys are present, "toward" is read and "away_from" is ignored.
            if (element.TryGetProperty("toward", out var toward))
                return new OffsetDirectionRequest { Reference = ReadPoint(toward, "toward") };
            if (element.TryGetProperty("away_from", out var awayFrom))
                return new OffsetDirectionRequest { Reference = ReadPoint(awayFrom, "away_from"), AwayFrom = true };
        }

        throw new ArgumentException(DirectionUsage);
    }

    private static Point3d ReadPoint(System.Text.Json.JsonElement element, string key)
    {
        if (element.ValueKind != System.Text.Json.JsonValueKind.Array)
            throw new ArgumentException($"'{key}' must be an [x,y,z] array");
        var components = new List<double>(3);
        foreach (var component in element.EnumerateArray())
            components.Add(component.GetDouble());
        // Exactly three numbers are required. Both [x,y] and [x,y,z,w] are rejected.
        if (components.Count != 3)
            throw new ArgumentException($"'{key}' must have 3 elements, got {components.Count}");
        return new Point3d(components[0], components[1], components[2]);
    }

    private static OpResult Fail(string code, string message) => new()
    {
        Ok = false,
        Error = new ErrorInfo { Code = code, Message = message }
    };

    // The side an offset request asks for.
    private sealed class OffsetDirectionRequest
    {
        // Exactly one of Named / Reference is set: "outward"/"inward" on this payload.
        public string? Named { get; init; }

        // {toward} or {away_from} on this payload.
        public Point3d? Reference { get; init; }
        public bool AwayFrom { get; init; }
    }

    // Where one offset was sent, and why. `SideResolution.None` marks the paths that
    // failed before a side was chosen (carried alongside a failing OpResult).
    private sealed class SideResolution
    {
        public SideResolution(string side, string basis)
        {
            Side = side;
            Basis = basis;
        }

        public string Side { get; }
        public string Basis { get; }

        public static SideResolution None { get; } = new("unresolved", "none");
    }

    private static OpResult DoBlend(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var curveA = GeometryHelper.ResolveCurve(doc, args, refs, "curve_a");
        var curveB = GeometryHelper.ResolveCurve(doc, args, refs, "curve_b");
        var continuity = ArgHelper.GetOptionalEnum(args, "continuity", OpArgEnums.CurveContinuity, "tangent") switch
        {
            "position" => BlendContinuity.Position,
            "curvature" => BlendContinuity.Curvature,
            _ => BlendContinuity.Tangency
        };

        // Blending runs between each curve's nearest ends as RhinoCommon chooses them. The
        // argument order here sets which curve the blend starts from.
        var blendCurve = Curve.CreateBlendCurve(curveA, curveB, continuity);
        if (blendCurve == null)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "OP_FAILED", Message = "Blend curve creation failed — check that curves have valid endpoints" }
            };

        // The blend inherits its attributes from curve_a only. Neither input is consumed.
        var refId = ArgHelper.ResolveTargetFromKey(args, refs, "curve_a")[0];
        var refObj = doc.Objects.FindId(refId);
        var attrs = GeometryHelper.DescendantAttributes(refObj, "blend");
        var newId = doc.Objects.AddCurve(blendCurve, attrs);
        if (newId == Guid.Empty)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add blend curve to document" }
            };

        return new OpResult { Ok = true, CreatedIds = new List<string> { newId.ToString() } };
    }

    private static OpResult DoJoin(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var targetIds = ArgHelper.ResolveTargets(args, refs, "targets");
        var tol = doc.ModelAbsoluteTolerance;

        // The count is checked before any lookup, so a single id fails with BAD_ARGS even if that
        // id doesn't exist.
        if (targetIds.Count < 2)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "BAD_ARGS", Message = "Join requires at least 2 curves" }
            };

        var curves = new List<Curve>();
        RhinoObject? firstObj = null;
        foreach (var id in targetIds)
        {
            var rhinoObj = doc.Objects.FindId(id);
            if (rhinoObj == null)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {id} not found" }
                };
            if (rhinoObj.Geometry is not Curve c)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "BAD_ARGS", Message = $"Object {id} is {rhinoObj.ObjectType}, expected a Curve" }
                };
            curves.Add(c);
            // The joined curves take the attributes of the first target in request order.
            if (firstObj == null) firstObj = rhinoObj;
        }

        var joined = Curve.JoinCurves(curves, tol);
        // JoinCurves hands back one curve per connected chain, so getting as many curves out as
        // went in means nothing joined. For example, 3 inputs giving 2 outputs is a partial join
        // and is accepted, but 3 giving 3 fails.
        if (joined == null || joined.Length == 0 || joined.Length >= curves.Count)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "OP_FAILED", Message = "Join failed — curves may have gaps larger than tolerance" }
            };

        var createdIds = new List<string>();
        var attrs = GeometryHelper.DescendantAttributes(firstObj!, "join");
        foreach (var c in joined)
        {
            var newId = doc.Objects.AddCurve(c, attrs);
            if (newId == Guid.Empty)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add joined curve to document" }
                };
            createdIds.Add(newId.ToString());
        }

        var consumedIds = new List<string>();
        // Sources are deleted only after every joined curve has been added, so a failure while
        // adding leaves all the inputs in the document.
        foreach (var id in targetIds)
        {
            doc.Objects.Delete(id, quiet: true);
            consumedIds.Add(id.ToString());
        }
        // The sources are removed from the ref store rather than redirected, because several
        // inputs can collapse into fewer outputs and no one-to-one mapping exists.
        refs.RemoveIds(targetIds);

        return new OpResult { Ok = true, CreatedIds = createdIds, ConsumedIds = consumedIds };
    }

    private static OpResult DoExtend(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var targetIds = ArgHelper.ResolveTarget(args, refs);
        var end = ArgHelper.GetEnum(args, "end", OpArgEnums.CurveEnd);
        var length = ArgHelper.GetDouble(args, "length");

        var createdIds = new List<string>();
        var consumedIds = new List<string>();

        foreach (var id in targetIds)
        {
            var (failure, newId) = ExtendOne(doc, id, end, length);
            if (failure != null)
                return failure;

            // newId is non-null whenever failure is null, so both the parse and the null-forgiving
            // operator hold.
            ConsumeSource(doc, refs, id, Guid.Parse(newId!));
            createdIds.Add(newId!);
            consumedIds.Add(id.ToString());
        }

        return new OpResult { Ok = true, CreatedIds = createdIds, ConsumedIds = consumedIds };
    }

    // One extend; returns the new curve's id, or the failing op.
    private static (OpResult? failure, string? newId) ExtendOne(RhinoDoc doc, Guid id, string end, double length)
    {
        var rhinoObj = doc.Objects.FindId(id);
        if (rhinoObj == null)
            return (new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {id} not found" }
            }, null);
        if (rhinoObj.Geometry is not Curve curve)
            return (new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "BAD_ARGS", Message = $"Object {id} is {rhinoObj.ObjectType}, expected a Curve" }
            }, null);

        var style = CurveExtensionStyle.Smooth;
        // Extending works on a copy because Extend returns a new curve. The source geometry stays
        // intact until ConsumeSource deletes it.
        var dup = curve.DuplicateCurve();

        if (end is "start" or "both")
        {
            // For "both", the end extension is applied to the already start-extended copy, so the
            // two steps chain rather than branch.
            dup = dup.Extend(CurveEnd.Start, length, style);
            if (dup == null)
                return (new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "OP_FAILED", Message = $"Extend at start failed for object {id}" }
                }, null);
        }
        if (end is "end" or "both")
        {
            dup = dup.Extend(CurveEnd.End, length, style);
            if (dup == null)
                return (new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "OP_FAILED", Message = $"Extend at end failed for object {id}" }
                }, null);
        }

        var attrs = GeometryHelper.DescendantAttributes(rhinoObj, "extend");
        var newId = doc.Objects.AddCurve(dup, attrs);
        if (newId == Guid.Empty)
            return (new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add extended curve to document" }
            }, null);

        return (null, newId.ToString());
    }

    // Exactly one of `count` (segments) / `spacing` (distance along the curve), validated
    // once for the batch so a bad request isn't reported per id.
    private sealed class DivideRequest
    {
        public DivideRequest(bool byCount, int count, double spacing, bool createPoints)
        {
            ByCount = byCount;
            Count = count;
            Spacing = spacing;
            CreatePoints = createPoints;
        }

        public bool ByCount { get; }
        public int Count { get; }
        public double Spacing { get; }
        public bool CreatePoints { get; }
    }

    private static OpResult DoDivide(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var targetIds = ArgHelper.ResolveTarget(args, refs);
        var request = ParseDivideRequest(args);

        var createdIds = new List<string>();
        var results = new List<Dictionary<string, object?>>();

        foreach (var id in targetIds)
        {
            var (failure, divideResult) = DivideOne(doc, id, request, createdIds);
            if (failure != null)
                return failure;

            results.Add(divideResult!);
        }

        return new OpResult
        {
            Ok = true,
            CreatedIds = createdIds,
            Data = new Dictionary<string, object?> { ["results"] = results }
        };
    }

    private static DivideRequest ParseDivideRequest(Dictionary<string, object?> args)
    {
        var hasCount = ArgHelper.HasNonNull(args, "count");
        var hasSpacing = ArgHelper.HasNonNull(args, "spacing");
        // Equal flags mean either both keys or neither were given, and both cases are rejected.
        if (hasCount == hasSpacing)
            throw new ArgumentException("Divide needs exactly one of 'count' (segments) or 'spacing' (distance along the curve)");

        return new DivideRequest(
            byCount: hasCount,
            count: hasCount ? ArgHelper.GetInt(args, "count") : 0,
            spacing: hasSpacing ? ArgHelper.GetDouble(args, "spacing") : 0,
            createPoints: ArgHelper.GetOptionalBool(args, "create_points", false));
    }

    // One divide; the result holds the source id and the computed points (as
    // coordinate arrays), or the failing op.
    private static (OpResult? failure, Dictionary<string, object?>? divideResult) DivideOne(
        RhinoDoc doc, Guid id, DivideRequest request, List<string> created)
    {
        var rhinoObj = doc.Objects.FindId(id);
        if (rhinoObj == null)
            return (new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {id} not found" }
            }, null);

        if (rhinoObj.Geometry is not Curve curve)
            return (new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "BAD_ARGS", Message = $"Object {id} is {rhinoObj.ObjectType}, expected a Curve" }
            }, null);

        var points = DividePoints(curve, request, doc.ModelAbsoluteTolerance);
        if (points == null)
            return (new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "OP_FAILED", Message = $"Divide failed for object {id} — the curve may be shorter than the requested spacing" }
            }, null);
        // The limit is checked before any point object is added, so an oversize divide changes
        // nothing in the document.
        if (points.Count > MaxDividePoints)
            return (Fail("TOO_MANY_POINTS", $"Object {id} would divide into {points.Count} points, over the limit of {MaxDividePoints} — raise 'spacing' or lower 'count'"), null);

        // Points are added only on request. Without create_points, divide is read-only and returns
        // coordinates alone.
        if (request.CreatePoints)
        {
            var failure = AddDividePoints(doc, rhinoObj, points, created);
            if (failure != null)
                return (failure, null);
        }

        var lengthDecimals = DisplayDecimals.LengthFor(doc.ModelAbsoluteTolerance);
        // Rounding affects only the reported coordinates. Point objects are added at full
        // precision.
        var asArrays = points.ConvertAll(p => WireNumeric.Round(p, lengthDecimals));
        return (null, new Dictionary<string, object?>
        {
            ["source_id"] = id.ToString(),
            ["point_count"] = points.Count,
            ["points"] = asArrays
        });
    }

    private static OpResult? AddDividePoints(RhinoDoc doc, RhinoObject source, List<Point3d> points, List<string> created)
    {
        var attrs = GeometryHelper.DescendantAttributes(source, "divide");
        foreach (var point in points)
        {
            // A failed add partway through leaves the points already added in the document and
            // listed in `created`.
            var newId = doc.Objects.AddPoint(point, attrs);
            if (newId == Guid.Empty)
                return Fail("ADD_FAILED", "Failed to add divide point to document");
            created.Add(newId.ToString());
        }
        return null;
    }

    private static List<Point3d>? DividePoints(Curve curve, DivideRequest request, double tolerance)
    {
        var parameters = request.ByCount
            ? curve.DivideByCount(request.Count, true)
            : curve.DivideByLength(request.Spacing, true);
        if (parameters == null || parameters.Length == 0)
            return null;

        var points = new List<Point3d>(parameters.Length);
        foreach (var t in parameters)
            points.Add(curve.PointAt(t));

        // On a closed curve the last division point may coincide with the first;
        // drop the duplicate.
        if (curve.IsClosed && points.Count > 1 && points[0].DistanceTo(points[^1]) <= tolerance)
            points.RemoveAt(points.Count - 1);

        return points;
    }

    // One split target's plan: the Curve.Split parameters and which request points
    // matched it. Nothing is added until every target's plan is built, so a request
    // whose points miss every curve fails with the targets untouched.
    private sealed class SplitPlan
    {
        public SplitPlan(RhinoObject source, Curve curve, List<double> parameters, List<int> matchedPoints, double maxDeviation)
        {
            Source = source;
            Curve = curve;
            Parameters = parameters;
            MatchedPoints = matchedPoints;
            MaxDeviation = maxDeviation;
        }

        public RhinoObject Source { get; }
        public Curve Curve { get; }
        public List<double> Parameters { get; }
        public List<int> MatchedPoints { get; }
        public double MaxDeviation { get; }
    }

    private static OpResult DoSplit(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var targetIds = ArgHelper.ResolveTarget(args, refs);
        var (points, failure) = ResolveSplitPoints(doc, args, refs);
        if (failure != null)
            return failure;

        var lengthDecimals = DisplayDecimals.LengthFor(doc.ModelAbsoluteTolerance);
        // A request point may sit off its curve by up to this much and still count as on it.
        var snapTolerance = Math.Max(doc.ModelAbsoluteTolerance, DisplayDecimals.Step(lengthDecimals));

        var plans = new List<SplitPlan>(targetIds.Count);
        var usedPoints = new HashSet<int>();
        foreach (var id in targetIds)
        {
            var rhinoObj = doc.Objects.FindId(id);
            if (rhinoObj == null)
                return Fail("NOT_FOUND", $"Object {id} not found");
            if (rhinoObj.Geometry is not Curve curve)
                return Fail("BAD_ARGS", $"Object {id} is {rhinoObj.ObjectType}, expected a Curve");

            // A point near several targets matches each of them and splits all of them.
            var plan = PlanSplit(rhinoObj, curve, points, snapTolerance);
            foreach (var index in plan.MatchedPoints)
                usedPoints.Add(index);
            plans.Add(plan);
        }

        // A point that landed on no curve is an error, not a silent no-op.
        var failureAfterCheck = FindStrayPoint(points, usedPoints, plans, lengthDecimals);
        if (failureAfterCheck != null)
            return failureAfterCheck;

        return ApplySplits(doc, refs, plans, lengthDecimals);
    }

    private static SplitPlan PlanSplit(RhinoObject source, Curve curve, List<Point3d> points, double snapTolerance)
    {
        var parameters = new List<double>();
        var matchedPoints = new List<int>();
        var maxDeviation = 0.0;
        for (var i = 0; i < points.Count; i++)
        {
            // A point that isn't on this curve adds no split here — in a multi-id
            // batch another target may take it.
            if (!curve.ClosestPoint(points[i], out var t))
                continue;
            var deviation = curve.PointAt(t).DistanceTo(points[i]);
            if (deviation > snapTolerance)
                continue;
            parameters.Add(t);
            matchedPoints.Add(i);
            maxDeviation = Math.Max(maxDeviation, deviation);
        }
        return new SplitPlan(source, curve, parameters, matchedPoints, maxDeviation);
    }

    private static OpResult? FindStrayPoint(
        List<Point3d> points, HashSet<int> matched, List<SplitPlan> plans, int lengthDecimals)
    {
        for (var i = 0; i < points.Count; i++)
        {
            if (matched.Contains(i))
                continue;

            var nearest = double.MaxValue;
            var anyClosest = false;
            foreach (var plan in plans)
            {
                if (!plan.Curve.ClosestPoint(points[i], out var t))
                    continue;
                nearest = Math.Min(nearest, plan.Curve.PointAt(t).DistanceTo(points[i]));
                anyClosest = true;
            }

            // The reported distance is the closest approach across all targets, rounded at the
            // precision used for tolerance comparisons.
            var gap = anyClosest
                ? $"nearest curve is {WireNumeric.RoundMeasure(nearest, DisplayDecimals.ToleranceCompared(lengthDecimals))} away"
                : "no closest point could be computed";
            return Fail("POINT_NOT_ON_CURVE",
                $"Split point {i} at [{WireNumeric.Round(points[i].X, lengthDecimals)},{WireNumeric.Round(points[i].Y, lengthDecimals)},{WireNumeric.Round(points[i].Z, lengthDecimals)}] is not on any target curve — {gap}");
        }
        return null;
    }

    // Performs the planned splits: one new curve per piece, then delete the source
    // and point its refs at the pieces.
    private static OpResult? ApplySplits(RhinoDoc doc, RefStore refs, List<SplitPlan> plans, int lengthDecimals)
    {
        var created = new List<string>();
        var consumed = new List<string>();
        var results = new List<Dictionary<string, object?>>();
        var sourcesUnchanged = 0;

        foreach (var plan in plans)
        {
            // A target that no point matched keeps its id and isn't consumed, and it is counted in
            // `sources_unchanged`.
            if (plan.Parameters.Count == 0)
            {
                // Legal, but a batch of several ids with mixed points would otherwise
                // look identical to a clean success.
                sourcesUnchanged++;
                continue;
            }

            var sourceId = plan.Source.Id;
            // Split orders its own parameters, so points given out of curve order still cut
            // correctly.
            var pieces = plan.Curve.Split(plan.Parameters);
            if (pieces == null || pieces.Length == 0)
                return Fail("SPLIT_FAILED", $"Split produced no segments for object {sourceId} — the points may coincide with the curve's own ends");
            // A closed curve cut at one parameter opens into a single piece, which is a real
            // change. An open curve needs at least two pieces.
            if (!plan.Curve.IsClosed && pieces.Length < 2)
                return Fail("SPLIT_FAILED", $"Split produced no division for object {sourceId} — the split point coincides with the curve's own endpoint");

            var attrs = GeometryHelper.DescendantAttributes(plan.Source, "split");
            var newIds = new List<Guid>(pieces.Length);
            var lengths = new List<double>(pieces.Length);
            foreach (var piece in pieces)
            {
                var newId = doc.Objects.AddCurve(piece, attrs);
                if (newId == Guid.Empty)
                    return Fail("ADD_FAILED", "Failed to add split segment to document");
                newIds.Add(newId);
                lengths.Add(WireNumeric.RoundMeasure(piece.GetLength(), lengthDecimals));
                created.Add(newId.ToString());
            }

            // Each source is deleted only after all its pieces have been added. A failure on a
            // later plan leaves earlier targets already split.
            doc.Objects.Delete(sourceId, quiet: true);
            // One source id now stands for all of its pieces, in split order.
            refs.ReplaceIdWithMany(sourceId, newIds);
            consumed.Add(sourceId.ToString());

            results.Add(new Dictionary<string, object?>
            {
                ["source_id"] = sourceId.ToString(),
                ["segment_count"] = pieces.Length,
                ["lengths"] = lengths,
                ["max_deviation"] = WireNumeric.RoundMeasure(plan.MaxDeviation, DisplayDecimals.ToleranceCompared(lengthDecimals))
            });
        }

        return new OpResult
        {
            Ok = true,
            CreatedIds = created,
            ConsumedIds = consumed,
            Data = new Dictionary<string, object?>
            {
                ["results"] = results,
                ["sources_unchanged"] = sourcesUnchanged
            }
        };
    }

    // Exactly one of `at` (raw point coordinates) / `at_points` (point objects) names
    // where to cut. Validated once for the batch.
    private static (List<Point3d> Points, OpResult? Failure) ResolveSplitPoints(
        RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var hasAt = ArgHelper.HasNonNull(args, "at");
        var hasAtPoints = ArgHelper.HasNonNull(args, "at_points");
        if (hasAt == hasAtPoints)
            throw new ArgumentException("Split needs exactly one of 'at' (raw [x,y,z] coordinates) or 'at_points' (point objects)");

        if (hasAt)
            return (ArgHelper.GetPointArray(args, "at"), null);

        var points = new List<Point3d>();
        foreach (var id in ArgHelper.ResolveTargets(args, refs, "at_points"))
        {
            var rhinoObj = doc.Objects.FindId(id);
            if (rhinoObj == null)
                return (points, Fail("NOT_FOUND", $"Object {id} not found"));
            // Only point objects are accepted here. A curve or any other object fails rather than
            // being sampled.
            if (rhinoObj.Geometry is not Point pointGeometry)
                return (points, Fail("BAD_ARGS", $"Object {id} is {rhinoObj.ObjectType}, expected a Point — 'at_points' takes point objects"));
            points.Add(pointGeometry.Location);
        }
        return (points, null);
    }
}
