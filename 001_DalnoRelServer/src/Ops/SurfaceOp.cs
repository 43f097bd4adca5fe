/*
 * Builds surfaces or polysurfaces from existing document curves by lofting, revolving, or sweeping
 * along one or two rails, as chosen by the type argument. Each builder resolves its curves and
 * options and calls the matching RhinoCommon constructor with the document's absolute tolerance.
 * It optionally caps planar openings, then adds every resulting brep with a name derived from one
 * source curve. The source curves stay in the document. SuccessWithDiagnostics then reads the
 * added objects back to report solidity and face count for each id.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using DalnoRel.Server.Models;

namespace DalnoRel.Server.Ops
{
    public class SurfaceOp : IOp
    {
        public string Name => "surface";

        public OpResult Execute(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
        {
            var type = ArgHelper.GetString(args, "type");

            // An unknown type throws ArgumentException instead of returning an OpResult error,
            // unlike the builders' own failure paths.
            return type switch
            {
                "loft" => DoLoft(doc, args, refs),
                "revolve" => DoRevolve(doc, args, refs),
                "sweep1" => DoSweep1(doc, args, refs),
                "sweep2" => DoSweep2(doc, args, refs),
                _ => throw new ArgumentException($"Unknown surface type: '{type}'"),
            };
        }

        private static OpResult DoLoft(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
        {
            var curves = GeometryHelper.ResolveCurves(doc, args, refs, "profiles");
            // Fewer than two profiles returns BAD_ARGS before the document is touched.
            if (curves.Count < 2)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "BAD_ARGS", Message = "Loft requires at least 2 profile curves" }
                };

            bool closed = ArgHelper.GetOptionalBool(args, "closed", false);
            bool cap = ArgHelper.GetOptionalBool(args, "cap", true);
            double tolerance = doc.ModelAbsoluteTolerance;

            // Runs on the same list that is passed to the loft, so any change it makes to curve
            // direction is what the loft sees.
            GeometryHelper.AlignCurveDirections(curves);

            // Point3d.Unset for both end points adds no start or end point beyond the profiles;
            // closed asks the loft to join the last profile back to the first.
            var results = Brep.CreateFromLoft(curves, Point3d.Unset, Point3d.Unset, LoftType.Normal, closed);
            if (results == null || results.Length == 0)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "OP_FAILED", Message = "Loft failed — check that profile curves are valid and not degenerate" }
                };

            // Only the first profile's name feeds the result name; see DescendantAttrs.
            var attrs = DescendantAttrs(doc, ArgHelper.ResolveTargets(args, refs, "profiles")[0], "loft");
            var createdIds = new List<string>();

            foreach (var brep in results)
            {
                var finisher = brep;
                if (cap)
                {
                    // A null from CapPlanarHoles keeps the uncapped brep, so cap=true does not by
                    // itself guarantee a closed solid; is_solid in the diagnostics reports what
                    // was actually added.
                    var capped = finisher.CapPlanarHoles(tolerance);
                    if (capped != null)
                        finisher = capped;
                }
                var id = doc.Objects.AddBrep(finisher, attrs);
                if (id == Guid.Empty)
                    return new OpResult
                    {
                        Ok = false,
                        Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add lofted surface to document" }
                    };
                createdIds.Add(id.ToString());
            }

            return SuccessWithDiagnostics(doc, createdIds);
        }

        private static OpResult DoRevolve(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
        {
            var profile = GeometryHelper.ResolveCurve(doc, args, refs, "profile");
            var axisStart = ArgHelper.GetPoint3d(args, "axis_start");
            var axisEnd = ArgHelper.GetPoint3d(args, "axis_end");
            double startAngle = ArgHelper.GetOptionalDouble(args, "start_angle", 0.0);
            // Angles are given in degrees and default to a full turn from 0 to 360; for example,
            // end_angle 90 becomes about 1.5708 radians, a quarter revolution.
            double endAngle = ArgHelper.GetOptionalDouble(args, "end_angle", 360.0);
            bool cap = ArgHelper.GetOptionalBool(args, "cap", true);
            double tolerance = doc.ModelAbsoluteTolerance;

            var axis = new Line(axisStart, axisEnd);
            double startRad = startAngle * Math.PI / 180.0;
            double endRad = endAngle * Math.PI / 180.0;

            var revSurface = RevSurface.Create(profile, axis, startRad, endRad);
            if (revSurface == null)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "OP_FAILED", Message = "Revolve failed — check that profile curve and axis are valid and not coincident" }
                };

            var brep = revSurface.ToBrep();
            if (brep == null)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "OP_FAILED", Message = "Failed to convert revolution surface to Brep" }
                };

            if (cap)
            {
                var capped = brep.CapPlanarHoles(tolerance);
                if (capped != null)
                    brep = capped;
            }

            // The result is named after the profile curve. ResolveTargetFromKey is used here and
            // for the rails, while the loft uses ResolveTargets for its profile list.
            var attrs = DescendantAttrs(doc, ArgHelper.ResolveTargetFromKey(args, refs, "profile")[0], "revolve");
            var id = doc.Objects.AddBrep(brep, attrs);
            if (id == Guid.Empty)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add revolved surface to document" }
                };

            return SuccessWithDiagnostics(doc, new List<string> { id.ToString() });
        }

        private static OpResult DoSweep1(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
        {
            var rail = GeometryHelper.ResolveCurve(doc, args, refs, "rail");
            var profiles = GeometryHelper.ResolveCurves(doc, args, refs, "profiles");
            bool closed = ArgHelper.GetOptionalBool(args, "closed", false);
            bool cap = ArgHelper.GetOptionalBool(args, "cap", true);
            double tolerance = doc.ModelAbsoluteTolerance;

            // An empty profile list returns BAD_ARGS after the curves are resolved but before any
            // sweep is attempted.
            if (profiles.Count == 0)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "BAD_ARGS", Message = "Sweep1 requires at least 1 profile curve" }
                };

            // Sweep1 first moves each profile onto the rail (its start, or the nearest rail station
            // when there are several profiles), so profiles drawn anywhere still sweep from the rail.
            var reposProfiles = RepositionProfilesToRail(rail, profiles);

            // The sweep uses the moved copies, not the document curves.
            var results = Brep.CreateFromSweep(rail, reposProfiles, closed, tolerance);
            if (results == null || results.Length == 0)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "OP_FAILED", Message = "Sweep1 failed — check that rail and profile curves are valid and non-degenerate" }
                };

            // The result is named after the rail rather than a profile.
            var attrs = DescendantAttrs(doc, ArgHelper.ResolveTargetFromKey(args, refs, "rail")[0], "sweep1");
            var createdIds = new List<string>();

            foreach (var brep in results)
            {
                var finisher = brep;
                if (cap)
                {
                    var capped = finisher.CapPlanarHoles(tolerance);
                    if (capped != null)
                        finisher = capped;
                }
                var id = doc.Objects.AddBrep(finisher, attrs);
                if (id == Guid.Empty)
                    return new OpResult
                    {
                        Ok = false,
                        Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add swept surface to document" }
                    };
                createdIds.Add(id.ToString());
            }

            return SuccessWithDiagnostics(doc, createdIds);
        }

        private static OpResult DoSweep2(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
        {
            var rail1 = GeometryHelper.ResolveCurve(doc, args, refs, "rail1");
            var rail2 = GeometryHelper.ResolveCurve(doc, args, refs, "rail2");
            var profiles = GeometryHelper.ResolveCurves(doc, args, refs, "profiles");
            bool closed = ArgHelper.GetOptionalBool(args, "closed", false);
            bool cap = ArgHelper.GetOptionalBool(args, "cap", true);
            double tolerance = doc.ModelAbsoluteTolerance;

            if (profiles.Count == 0)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "BAD_ARGS", Message = "Sweep2 requires at least 1 profile curve" }
                };

            // Unlike Sweep1, the profiles are passed as drawn, without repositioning, so their
            // placement against the rails is exactly what the document holds.
            var results = Brep.CreateFromSweep(rail1, rail2, profiles, closed, tolerance);
            if (results == null || results.Length == 0)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "OP_FAILED", Message = "Sweep2 failed — check that rails and profiles are valid and intersect properly" }
                };

            var attrs = DescendantAttrs(doc, ArgHelper.ResolveTargetFromKey(args, refs, "rail1")[0], "sweep2");
            var createdIds = new List<string>();

            foreach (var brep in results)
            {
                var finisher = brep;
                if (cap)
                {
                    var capped = finisher.CapPlanarHoles(tolerance);
                    if (capped != null)
                        finisher = capped;
                }
                var id = doc.Objects.AddBrep(finisher, attrs);
                if (id == Guid.Empty)
                    return new OpResult
                    {
                        Ok = false,
                        Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add swept surface to document" }
                    };
                createdIds.Add(id.ToString());
            }

            return SuccessWithDiagnostics(doc, createdIds);
        }

        /// <summary>
        /// Maps each profile's own plane, centred on its bounding box, onto the rail's
        /// perpendicular frame at the start parameter, or with several profiles at the rail
        /// parameter nearest each profile's centre.
        /// Copies are moved, so the document curves stay unchanged.
        /// </summary>
        private static List<Curve> RepositionProfilesToRail(Curve rail, List<Curve> profiles)
        {
            var repos = new List<Curve>(profiles.Count);
            foreach (var profile in profiles)
            {
                Plane profilePlane = GetProfilePlane(profile);
                // With a single profile the rail start is used even if the profile lies nearer
                // some other point; with several, a failed closest-point search also falls back to
                // the start.
                double t = rail.Domain.T0;
                if (profiles.Count > 1 && rail.ClosestPoint(profilePlane.Origin, out double tc))
                    t = tc;
                rail.PerpendicularFrameAt(t, out Plane railFrame);
                // PlaneToPlane sends the profile plane's origin, its bounding-box centre, to the
                // rail point. It turns the plane's normal onto the frame's Z axis, which
                // PerpendicularFrameAt sets along the rail tangent, so the profile ends up
                // crossing the rail.
                var xform = Transform.PlaneToPlane(profilePlane, railFrame);
                var dup = profile.DuplicateCurve();
                dup.Transform(xform);
                repos.Add(dup);
            }
            return repos;
        }

        /// <summary>
        /// Builds the frame that is mapped onto the rail: its origin is the curve's bounding-box
        /// centre, and its normal comes from the curve's plane when the curve is planar, otherwise
        /// world Z. The Plane(origin, normal) constructor derives the in-plane axes from the normal
        /// alone, so the profile's own X direction is not kept.
        /// </summary>
        private static Plane GetProfilePlane(Curve profile)
        {
            var bbox = profile.GetBoundingBox(true);
            var center = bbox.Center;
            if (profile.TryGetPlane(out Plane plane))
                return new Plane(center, plane.Normal);
            return new Plane(center, Vector3d.ZAxis);
        }

        /// <summary>
        /// Looks each created id up again in the document and reports id, is_solid and face_count
        /// for those that are breps. Ids that fail to parse or are not breps are left out of the
        /// details but stay in CreatedIds, and Data is null when no details remain.
        /// </summary>
        private static OpResult SuccessWithDiagnostics(RhinoDoc doc, List<string> createdIds)
        {
            var details = new List<Dictionary<string, object>>();
            foreach (var id in createdIds)
            {
                if (!Guid.TryParse(id, out var guid))
                    continue;
                var obj = doc.Objects.FindId(guid);
                if (obj?.Geometry is Brep brep)
                {
                    details.Add(new Dictionary<string, object>
                    {
                        ["id"] = id,
                        ["is_solid"] = brep.IsSolid,
                        ["face_count"] = brep.Faces.Count
                    });
                }
            }

            return new OpResult
            {
                Ok = true,
                CreatedIds = createdIds,
                Data = details.Count > 0 ? new Dictionary<string, object> { ["results"] = details } : null
            };
        }

        /// <summary>
        /// Returns fresh default attributes carrying only a derived name, so the source's layer,
        /// colour and other settings are not inherited, unlike ShellOp, which copies them. For
        /// example, a source named rim with revolve gives rim_revolve, and a missing or unnamed
        /// source gives unnamed_revolve.
        /// </summary>
        private static ObjectAttributes DescendantAttrs(RhinoDoc doc, Guid sourceId, string opType)
        {
            var obj = doc.Objects.FindId(sourceId);
            var sourceName = obj?.Attributes.Name;
            var attrs = new ObjectAttributes();
            attrs.Name = string.IsNullOrEmpty(sourceName) ? "unnamed_" + opType : sourceName + "_" + opType;
            return attrs;
        }
    }
}
