using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using DalnoRel.Server.Models;

namespace DalnoRel.Server.Ops
{
    /// <summary>
    /// Shared geometry utilities used across multiple op classes.
    /// Centralizes bbox math, geometry resolution, and curve conversion
    /// so ops don't duplicate the same boilerplate.
    /// </summary>
    public static class GeometryHelper
    {
        // ---- Bounding Box Utilities ----

        /// <summary>
        /// AABB overlap test (axis-aligned).
        /// </summary>
        public static bool BboxOverlaps(BoundingBox a, BoundingBox b)
        {
            // Closed intervals on every axis, so boxes that only share a face, edge or corner
            // count as overlapping.
            return a.Min.X <= b.Max.X && a.Max.X >= b.Min.X
                && a.Min.Y <= b.Max.Y && a.Max.Y >= b.Min.Y
                && a.Min.Z <= b.Max.Z && a.Max.Z >= b.Min.Z;
        }

        /// <summary>
        /// Compute the edge-to-edge distance between two bounding boxes.
        /// Returns the Euclidean gap when boxes are separated, or 0 when
        /// they touch or overlap.
        /// </summary>
        public static double BboxEdgeDistance(BoundingBox a, BoundingBox b)
        {
            // Per-axis gap is the positive distance between facing sides, or 0 when the intervals
            // overlap. Example: a spans X 0..2 and b spans X 5..7, so dx = max(0, max(0-7, 5-2)) =
            // 3.
            double dx = Math.Max(0, Math.Max(a.Min.X - b.Max.X, b.Min.X - a.Max.X));
            double dy = Math.Max(0, Math.Max(a.Min.Y - b.Max.Y, b.Min.Y - a.Max.Y));
            double dz = Math.Max(0, Math.Max(a.Min.Z - b.Max.Z, b.Min.Z - a.Max.Z));
            // Only separated axes contribute. Example: dx = 3, dy = 4, dz = 0 gives a
            // corner-to-corner gap of 5, not the largest single-axis gap.
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        // ---- Plane / Geometry Resolution ----

        /// <summary>
        /// Build a Rhino Plane from standard {origin, normal} args.
        /// </summary>
        public static Plane PlaneFromArgs(Dictionary<string, object> args,
            string originKey = "origin", string normalKey = "normal")
        {
            var origin = ArgHelper.GetPoint3d(args, originKey);
            // The normal is optional; without it the plane lies flat in world XY through the
            // origin point.
            if (args.ContainsKey(normalKey))
            {
                var normal = ArgHelper.GetVector3d(args, normalKey);
                return new Plane(origin, normal);
            }
            return new Plane(origin, Vector3d.ZAxis);
        }

        /// <summary>
        /// Build a Rhino Plane from standard {center, normal} args.
        /// </summary>
        public static Plane PlaneFromCenter(Dictionary<string, object> args,
            string normalKey = "normal")
        {
            var center = ArgHelper.GetPoint3d(args, "center");
            // Same fallback as PlaneFromArgs: with no normal the plane is parallel to world XY
            // through the center.
            if (args.ContainsKey(normalKey))
            {
                var normal = ArgHelper.GetVector3d(args, normalKey);
                return new Plane(center, normal);
            }
            return new Plane(center, Vector3d.ZAxis);
        }

        /// <summary>
        /// Resolve a Curve from a reference key (e.g. "curve").
        /// </summary>
        public static Curve ResolveCurve(RhinoDoc doc,
            Dictionary<string, object> args, RefStore refs, string key = "curve")
        {
            var targetGuids = ArgHelper.ResolveTargetFromKey(args, refs, key);
            // Zero or several matches are both rejected, so callers can index [0] without
            // checking.
            if (targetGuids.Count != 1)
                throw new ArgumentException($"'{key}' must reference exactly one object, got {targetGuids.Count}");

            var obj = doc.Objects.FindId(targetGuids[0])
                ?? throw new ArgumentException($"Object {targetGuids[0]} not found");

            // Returns the document's own geometry instance, not a copy; callers that mutate it
            // change what the object holds.
            if (obj.Geometry is Curve crv)
                return crv;

            throw new ArgumentException($"Object {targetGuids[0]} is {obj.ObjectType}, expected a Curve");
        }

        /// <summary>
        /// Resolve the surface from a reference key (e.g. "surface").
        /// Accepts Surface or single-face Brep.
        /// </summary>
        public static Surface ResolveSurface(RhinoDoc doc,
            Dictionary<string, object> args, RefStore refs, string key = "surface")
        {
            var targetGuids = ArgHelper.ResolveTargetFromKey(args, refs, key);
            if (targetGuids.Count != 1)
                throw new ArgumentException($"'{key}' must reference exactly one object, got {targetGuids.Count}");

            var obj = doc.Objects.FindId(targetGuids[0])
                ?? throw new ArgumentException($"Object {targetGuids[0]} not found");

            // A plain Surface object is returned before the Brep check is tried.
            if (obj.Geometry is Surface surf)
                return surf;

            // Only a Brep with exactly one face is accepted; a multi-face Brep fails, because no
            // single face could be chosen.
            if (obj.Geometry is Brep brp && brp.Faces.Count == 1)
                return brp.Faces[0];

            throw new ArgumentException($"Object {targetGuids[0]} is {obj.ObjectType}, expected a Surface");
        }

        /// <summary>
        /// Resolve a list of curves from a target list arg (e.g. profiles).
        /// </summary>
        public static List<Curve> ResolveCurves(RhinoDoc doc,
            Dictionary<string, object> args, RefStore refs, string key = "profiles")
        {
            var targetGuids = ArgHelper.ResolveTargets(args, refs, key);
            var curves = new List<Curve>();

            // The result keeps the order of the target list. The first missing or non-curve object
            // aborts the whole call with nothing returned.
            foreach (var guid in targetGuids)
            {
                var obj = doc.Objects.FindId(guid)
                    ?? throw new ArgumentException($"Object {guid} not found");

                if (obj.Geometry is Curve crv)
                    curves.Add(crv);
                else
                    throw new ArgumentException(
                        $"Object {guid} is {obj.ObjectType}, expected a Curve");
            }

            return curves;
        }

        /// <summary>
        /// Resolve curves from a target list and convert each to NurbsCurve.
        /// </summary>
        public static List<NurbsCurve> ResolveNurbsCurves(RhinoDoc doc,
            Dictionary<string, object> args, RefStore refs, string key = "profiles")
        {
            var curves = ResolveCurves(doc, args, refs, key);
            var nurbs = new List<NurbsCurve>();

            foreach (var crv in curves)
            {
                // A failure names no object; every resolved curve must convert, or the call
                // throws.
                var nc = crv.ToNurbsCurve()
                    ?? throw new ArgumentException($"Failed to convert curve to NurbsCurve");
                nurbs.Add(nc);
            }

            return nurbs;
        }

        /// <summary>
        /// Ensure all curves share the same parameter direction (first curve's dir).
        /// Prevents twisted blends when curves have opposite directions.
        /// </summary>
        public static void AlignCurveDirections(List<Curve> curves)
        {
            if (curves.Count < 2) return;

            // Every curve is compared against curves[0], so the first curve sets the direction for
            // all. Reverse flips the list entries in place.
            for (int i = 1; i < curves.Count; i++)
            {
                if (!Curve.DoDirectionsMatch(curves[0], curves[i]))
                    curves[i].Reverse();
            }
        }

        // ---- Space Morph / Warp Utilities ----

        /// <summary>
        /// Apply a SpaceMorph to each target object in-place: duplicate geometry,
        /// morph the copy, then replace in the document.
        /// </summary>
        public static OpResult MorphInPlace(RhinoDoc doc, List<Guid> targets, SpaceMorph morph, RefStore refs)
        {
            var morphedIds = new List<string>();

            foreach (var guid in targets)
            {
                var obj = doc.Objects.FindId(guid);
                if (obj == null)
                    return new OpResult
                    {
                        Ok = false,
                        Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {guid} not found" }
                    };

                // Morphing is done on a copy so that a failed morph leaves the document object
                // unchanged.
                var geom = obj.Geometry.Duplicate();

                // Stops at the first failure. Objects earlier in the list stay morphed and
                // replaced, so a failed result can still follow partial edits.
                if (!morph.Morph(geom))
                    return new OpResult
                    {
                        Ok = false,
                        Error = new ErrorInfo { Code = "OP_FAILED",
                            Message = $"Morph failed on object {guid}" }
                    };

                // Replace is given the geometry copy, not a new object, so each object keeps its
                // id in ModifiedIds.
                var objRef = new ObjRef(doc, guid);
                if (!doc.Objects.Replace(objRef, geom, false))
                    return new OpResult
                    {
                        Ok = false,
                        Error = new ErrorInfo { Code = "OP_FAILED",
                            Message = $"Failed to replace object {guid} with morphed geometry" }
                    };

                morphedIds.Add(guid.ToString());
            }

            return new OpResult { Ok = true, ModifiedIds = morphedIds };
        }
    }
}
