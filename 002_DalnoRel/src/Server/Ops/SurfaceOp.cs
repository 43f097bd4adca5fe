/*
 * Runs the "surface" operation. The "type" argument picks one of six builders: loft, revolve,
 * sweep1, sweep2, planar or patch. Each builder resolves its input curves or points from the
 * document through args and refs, and builds Breps at the document's absolute tolerance. Loft,
 * revolve and the sweeps can also cap planar holes. Every result is added with attributes
 * descended from the first source object, and the ids come back through SuccessWithDiagnostics.
 * Bad input, a failed build or a failed add returns an OpResult with Ok false, while an unknown
 * type throws.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using DalnoRel.Server.Models;

namespace DalnoRel.Server.Ops
{
    public class SurfaceOp : IOp
    {
        /// <summary>
        /// Span count used for each patch direction when "u_spans" or "v_spans" is absent, so a
        /// bare patch call builds a 15 by 15 span surface.
        /// </summary>
        private const int DefaultPatchSpans = 15;

        public string Name => "surface";

        /// <summary>
        /// Capping is on by default because "cap_mode" falls back to "flat", and every other value
        /// accepted by OpArgEnums.CapMode turns it off. Only loft, revolve, sweep1 and sweep2 read
        /// this, so planar and patch ignore it.
        /// </summary>
        private static bool ShouldCap(Dictionary<string, object> args) =>
            ArgHelper.GetOptionalEnum(args, "cap_mode", OpArgEnums.CapMode, "flat") == "flat";

        /// <summary>
        /// "type" is required. An unrecognised value escapes as an ArgumentException instead of an
        /// OpResult with Ok false, so the caller sees an exception rather than an error code.
        /// </summary>
        public OpResult Execute(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
        {
            string type = ArgHelper.GetString(args, "type");

            return type switch
            {
                "loft" => DoLoft(doc, args, refs),
                "revolve" => DoRevolve(doc, args, refs),
                "sweep1" => DoSweep1(doc, args, refs),
                "sweep2" => DoSweep2(doc, args, refs),
                "planar" => DoPlanar(doc, args, refs),
                "patch" => DoPatch(doc, args, refs),
                _ => throw new ArgumentException($"Unknown surface type: '{type}'"),
            };
        }

        private static OpResult DoPlanar(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
        {
            var curves = GeometryHelper.ResolveCurves(doc, args, refs, "targets");
            if (curves.Count == 0)
                return new OpResult { Ok = false, Error = new ErrorInfo { Code = "BAD_ARGS", Message = "Planar surface requires at least 1 curve" } };

            // All curves go to CreatePlanarBreps in one call, so the number of resulting Breps
            // need not match the number of input curves.
            var breps = Brep.CreatePlanarBreps(curves, doc.ModelAbsoluteTolerance);
            if (breps == null || breps.Length == 0)
                return new OpResult { Ok = false, Error = new ErrorInfo { Code = "OP_FAILED", Message = "Planar surface failed — every curve must be closed and planar, and coplanar with the others" } };

            // Attributes are taken from the first resolved target only, and every resulting Brep
            // shares them.
            var planarAttrs = DescendantAttrs(doc, ArgHelper.ResolveTargets(args, refs, "targets")[0], "planar");
            var createdIds = new List<string>();
            foreach (var brep in breps)
            {
                var id = doc.Objects.AddBrep(brep, planarAttrs);
                // AddBrep signals failure with Guid.Empty, and the loop returns at once. Breps
                // added on earlier iterations stay in the document without being reported.
                if (id == Guid.Empty)
                    return new OpResult { Ok = false, Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add planar surface to document" } };
                createdIds.Add(id.ToString());
            }

            return SuccessWithDiagnostics(doc, createdIds);
        }

        private static OpResult DoPatch(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
        {
            var targetIds = ArgHelper.ResolveTargets(args, refs, "targets");
            var inputs = new List<GeometryBase>(targetIds.Count);
            // Every target is checked for existence and kind before any geometry is built, so a
            // single bad id rejects the whole call and nothing is added.
            foreach (var targetId in targetIds)
            {
                var obj = doc.Objects.FindId(targetId);
                if (obj == null)
                    return new OpResult { Ok = false, Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {targetId} not found" } };
                // Point here is the document point object, not Point3d. Curves and points may be
                // mixed in one patch.
                if (obj.Geometry is not (Curve or Point))
                    return new OpResult { Ok = false, Error = new ErrorInfo { Code = "BAD_ARGS", Message = $"Object {targetId} is {obj.ObjectType}, expected a Curve or Point" } };
                inputs.Add(obj.Geometry);
            }

            int uSpans = ArgHelper.GetOptionalInt(args, "u_spans", DefaultPatchSpans);
            int vSpans = ArgHelper.GetOptionalInt(args, "v_spans", DefaultPatchSpans);
            // Both span counts and the model tolerance go straight to CreatePatch, and a null
            // result becomes OP_FAILED. Spans that are too low for widely spread inputs are one
            // cause named in the error.
            var patch = Brep.CreatePatch(inputs, uSpans, vSpans, doc.ModelAbsoluteTolerance);
            if (patch == null)
                return new OpResult { Ok = false, Error = new ErrorInfo { Code = "OP_FAILED", Message = "Patch failed — the inputs may be collinear, or the span counts too low for their spread" } };

            var patchAttrs = DescendantAttrs(doc, targetIds[0], "patch");
            var id = doc.Objects.AddBrep(patch, patchAttrs);
            if (id == Guid.Empty)
                return new OpResult { Ok = false, Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add patch surface to document" } };

            return SuccessWithDiagnostics(doc, new List<string> { id.ToString() });
        }

        private static OpResult DoLoft(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
        {
            var curves = GeometryHelper.ResolveCurves(doc, args, refs, "profiles");
            // A loft needs at least two profiles, so a single curve returns BAD_ARGS before any
            // alignment or lofting happens.
            if (curves.Count < 2)
                return new OpResult { Ok = false, Error = new ErrorInfo { Code = "BAD_ARGS", Message = "Loft requires at least 2 profile curves" } };

            bool closed = ArgHelper.GetOptionalBool(args, "closed", false);
            bool shouldCap = ShouldCap(args);
            double tolerance = doc.ModelAbsoluteTolerance;

            // Its result is not reassigned, so it works on the list it is given, making the
            // profiles run the same way before lofting. Opposed directions would give the loft a
            // twist.
            GeometryHelper.AlignCurveDirections(curves);
            // Point3d.Unset for both end points means the loft has no start or end point. With
            // "closed" set, the surface wraps from the last profile back to the first.
            var breps = Brep.CreateFromLoft(curves, Point3d.Unset, Point3d.Unset, LoftType.Normal, closed);
            if (breps == null || breps.Length == 0)
                return new OpResult { Ok = false, Error = new ErrorInfo { Code = "OP_FAILED", Message = "Loft failed — check that profile curves are valid and not degenerate" } };

            var firstLoftSource = ArgHelper.ResolveTargets(args, refs, "profiles")[0];
            var attrs = DescendantAttrs(doc, firstLoftSource, "loft");
            var createdIds = new List<string>();
            foreach (var brep in breps)
            {
                Brep? closedBrep = null;
                try
                {
                    // CapPlanarHoles returns a new Brep, or null when it cannot cap. In that case
                    // the uncapped brep is added instead.
                    if (shouldCap) closedBrep = brep.CapPlanarHoles(tolerance);
                    var id = doc.Objects.AddBrep(closedBrep ?? brep, attrs);
                    if (id == Guid.Empty)
                        return new OpResult { Ok = false, Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add lofted surface to document" } };
                    createdIds.Add(id.ToString());
                }
                finally
                {
                    // The capped copy is disposed after it has been handed to AddBrep, including
                    // on the early ADD_FAILED return.
                    closedBrep?.Dispose();
                }
            }

            return SuccessWithDiagnostics(doc, createdIds);
        }

        private static OpResult DoRevolve(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
        {
            var profile = GeometryHelper.ResolveCurve(doc, args, refs, "profile");
            var axisStart = ArgHelper.GetPoint3d(args, "axis_start");
            var axisEnd = ArgHelper.GetPoint3d(args, "axis_end");
            double startAngle = ArgHelper.GetOptionalDouble(args, "start_angle", 0.0);
            double endAngle = ArgHelper.GetOptionalDouble(args, "end_angle", 360.0);
            bool shouldCap = ShouldCap(args);
            double tolerance = doc.ModelAbsoluteTolerance;

            // Create the revolution axis
            var revAxis = new Line(axisStart, axisEnd);
            // Angles arrive in degrees and are converted to radians for RevSurface.Create. With
            // the defaults of 0 and 360 the revolve is a full turn, and an end_angle of 90 gives
            // π/2.
            double startAngleRad = startAngle * Math.PI / 180.0;
            double endAngleRad = endAngle * Math.PI / 180.0;

            // Create the revolution surface
            using var revSurface = RevSurface.Create(profile, revAxis, startAngleRad, endAngleRad);
            if (revSurface == null)
                return new OpResult { Ok = false, Error = new ErrorInfo { Code = "OP_FAILED", Message = "Revolve failed — check that profile curve and axis are valid and not coincident" } };

            // Convert to brep
            using var baseBrep = revSurface.ToBrep();
            if (baseBrep == null)
                return new OpResult { Ok = false, Error = new ErrorInfo { Code = "OP_FAILED", Message = "Failed to convert revolution surface to Brep" } };

            // Apply capping if requested
            Brep? finalBrep = null;
            try
            {
                // finalBrep stays null when capping is off or fails, and then baseBrep is added.
                // baseBrep is freed by its using declaration, so only finalBrep needs the finally
                // block.
                finalBrep = shouldCap ? baseBrep.CapPlanarHoles(tolerance) : null;
                
                // descendant: inherits from the profile.
                var revAttrs = DescendantAttrs(doc, ArgHelper.ResolveTargetFromKey(args, refs, "profile")[0], "revolve");
                // The profile, not the axis, supplies the attributes. The axis is given as two
                // points and has no source object.
                var id = doc.Objects.AddBrep(finalBrep ?? baseBrep, revAttrs);
                if (id == Guid.Empty)
                    return new OpResult { Ok = false, Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add revolved surface to document" } };

                return SuccessWithDiagnostics(doc, new List<string> { id.ToString() });
            }
            finally
            {
                finalBrep?.Dispose();
            }
        }

        private static OpResult DoSweep1(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
        {
            var rail = GeometryHelper.ResolveCurve(doc, args, refs, "rail");
            var profiles = GeometryHelper.ResolveCurves(doc, args, refs, "profiles");
            bool closed = ArgHelper.GetOptionalBool(args, "closed", false);
            bool shouldCap = ShouldCap(args);
            double tolerance = doc.ModelAbsoluteTolerance;

            // This check runs after the rail and profiles are resolved, so any error from
            // resolving them takes precedence over this BAD_ARGS.
            if (profiles.Count == 0)
                return new OpResult { Ok = false, Error = new ErrorInfo { Code = "BAD_ARGS", Message = "Sweep1 requires at least 1 profile curve" } };

            // Reposition profiles onto the rail: its start, or with several profiles each one's nearest station
            var repositionedProfiles = RepositionProfilesToRail(rail, profiles);

            // The sweep uses the moved duplicates, so the original profile curves in the document
            // are never moved.
            var breps = Brep.CreateFromSweep(rail, repositionedProfiles, closed, tolerance);
            if (breps == null || breps.Length == 0)
                return new OpResult { Ok = false, Error = new ErrorInfo { Code = "OP_FAILED", Message = "Sweep1 failed — check that rail and profile curves are valid and non-degenerate" } };

            // Attributes come from the rail, unlike loft and revolve, which use their first
            // profile.
            var sweepAttrs = DescendantAttrs(doc, ArgHelper.ResolveTargetFromKey(args, refs, "rail")[0], "sweep1");
            var createdIds = new List<string>();
            foreach (var brep in breps)
            {
                Brep? closedBrep = null;
                try
                {
                    if (shouldCap) closedBrep = brep.CapPlanarHoles(tolerance);
                    var id = doc.Objects.AddBrep(closedBrep ?? brep, sweepAttrs);
                    if (id == Guid.Empty)
                        return new OpResult { Ok = false, Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add swept surface to document" } };
                    createdIds.Add(id.ToString());
                }
                finally
                {
                    closedBrep?.Dispose();
                }
            }

            return SuccessWithDiagnostics(doc, createdIds);
        }

        private static OpResult DoSweep2(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
        {
            var rail1 = GeometryHelper.ResolveCurve(doc, args, refs, "rail1");
            var rail2 = GeometryHelper.ResolveCurve(doc, args, refs, "rail2");
            var profiles = GeometryHelper.ResolveCurves(doc, args, refs, "profiles");
            bool closed = ArgHelper.GetOptionalBool(args, "closed", false);
            bool shouldCap = ShouldCap(args);
            double tolerance = doc.ModelAbsoluteTolerance;

            if (profiles.Count == 0)
                return new OpResult { Ok = false, Error = new ErrorInfo { Code = "BAD_ARGS", Message = "Sweep2 requires at least 1 profile curve" } };

            // Profiles are passed as given, with no repositioning, so they must already meet both
            // rails for the sweep to succeed.
            var breps = Brep.CreateFromSweep(rail1, rail2, profiles, closed, tolerance);
            if (breps == null || breps.Length == 0)
                return new OpResult { Ok = false, Error = new ErrorInfo { Code = "OP_FAILED", Message = "Sweep2 failed — check that rails and profiles are valid and intersect properly" } };

            // Only rail1 supplies attributes, and rail2 and the profiles are treated as raw
            // inputs.
            var sweep2Attrs = DescendantAttrs(doc, ArgHelper.ResolveTargetFromKey(args, refs, "rail1")[0], "sweep2");
            var createdIds = new List<string>();
            foreach (var brep in breps)
            {
                Brep? closedBrep = null;
                try
                {
                    if (shouldCap) closedBrep = brep.CapPlanarHoles(tolerance);
                    var id = doc.Objects.AddBrep(closedBrep ?? brep, sweep2Attrs);
                    if (id == Guid.Empty)
                        return new OpResult { Ok = false, Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add swept surface to document" } };
                    createdIds.Add(id.ToString());
                }
                finally
                {
                    closedBrep?.Dispose();
                }
            }

            return SuccessWithDiagnostics(doc, createdIds);
        }

        private static List<Curve> RepositionProfilesToRail(Curve rail, List<Curve> profiles)
        {
            // Get the rail's perpendicular frame at start
            rail.PerpendicularFrameAt(rail.Domain.T0, out var railPlane);

            // railPlane starts as the perpendicular frame at the rail's start, whose Z axis
            // follows the rail tangent. A single profile is always placed there. With several
            // profiles, each one's plane origin is projected to its closest rail parameter and the
            // frame at that point is used. If ClosestPoint fails, the frame left from the start or
            // from the previous profile is reused.
            var repositioned = new List<Curve>(profiles.Count);
            foreach (var profile in profiles)
            {
                // Get profile's current plane
                var profilePlane = GetProfilePlane(profile);

                // With several profiles, each one keeps its own place along the rail
                if (profiles.Count > 1 && rail.ClosestPoint(profilePlane.Origin, out double railT))
                    rail.PerpendicularFrameAt(railT, out railPlane);

                // Transform profile from its plane to the rail's plane
                var xform = Transform.PlaneToPlane(profilePlane, railPlane);
                // Transform acts in place, so the profile is duplicated first. That keeps the
                // caller's curve unchanged.
                var dup = profile.DuplicateCurve();
                // PlaneToPlane moves the profile's bounding-box centre onto the rail point and
                // turns its normal to the rail tangent. For example, a planar profile centred at
                // (10,0,0) on a rail starting at the origin is moved so its centre lies at
                // (0,0,0), facing along the rail.
                dup.Transform(xform);
                repositioned.Add(dup);
            }
            return repositioned;
        }

        private static Plane GetProfilePlane(Curve profile)
        {
            // Get the profile's bounding box center as a reference point
            var bbox = profile.GetBoundingBox(true);
            // Passing true asks for an accurate bounding box, so its centre is a stable reference
            // point even for curves with control points far from the curve.
            var origin = bbox.Center;

            // Use the curve's own plane normal if the curve is planar
            if (profile.TryGetPlane(out var curvePlane))
            {
                // The Plane constructor derives the X axis from the normal alone, so the profile's
                // rotation about the rail tangent after repositioning follows from that choice and
                // not from the curve.
                return new Plane(origin, curvePlane.Normal);
            }

            // Fallback: use world Z axis if not planar
            return new Plane(origin, Vector3d.ZAxis);
        }

        // Successful surface ops attach per-new-solid topology so the agent can sanity-check immediately.
        private static OpResult SuccessWithDiagnostics(RhinoDoc doc, List<string> createdIds)
        {
            // Each id is looked up again in the document to report whether the added Brep is solid
            // and how many faces it has.
            var results = new List<Dictionary<string, object?>>();
            foreach (var idString in createdIds)
            {
                if (!Guid.TryParse(idString, out var id)) continue;
                var obj = doc.Objects.FindId(id);
                // Ids that fail to parse, or that no longer resolve to a Brep, are skipped in the
                // diagnostics. They still appear in CreatedIds.
                if (obj?.Geometry is not Brep brep) continue;
                results.Add(new Dictionary<string, object?>
                {
                    ["id"] = idString,
                    ["is_solid"] = brep.IsSolid,
                    ["face_count"] = brep.Faces.Count,
                });
            }

            // Data is null rather than an empty results list when no diagnostics were gathered.
            return new OpResult
            {
                Ok = true,
                CreatedIds = createdIds,
                Data = results.Count > 0 ? new Dictionary<string, object?> { ["results"] = results } : null,
            };
        }

        // The surface's descendant applies only to the first profile/rail — profiles 2..n and
        // secondary rails are raw inputs.
        private static ObjectAttributes DescendantAttrs(RhinoDoc doc, Guid sourceId, string opType) =>
            GeometryHelper.DescendantAttributes(doc.Objects.FindId(sourceId), opType);
    }
}
