using System.Linq;
using System.Text.Json;

using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using DalnoRel.Server.Models;

namespace DalnoRel.Server.Ops
{
    // The shared plane-arg + plane-frame decoders.
    // Any op that accepts `origin`/`x_axis`/`y_axis` plane objects (transform `plane_to_plane`) or pins an orientation routes through here.
    public static class TransformHelper
    {
        // Canonical plane spec: `{ origin, x_axis, y_axis }`.
        // Inner vectors are plain `{x,y,z}` objects (no wrapper).
        public static Plane ParsePlaneSpec(Dictionary<string, object?> args, string key)
        {
            // The origin is read from inside the plane object, whereas ParseAxesFrame takes it
            // from the caller.
            var obj = ReadPlaneObject(args, key);
            return ValidPlane(ArgHelper.GetPoint3d(obj, "origin"), obj, key);
        }

        // Decodes only the axes of a plane spec (origin supplied separately by the caller).
        public static Plane ParseAxesFrame(Dictionary<string, object?> args, string key, Point3d origin) =>
            ValidPlane(origin, ReadPlaneObject(args, key), key);

        private static Dictionary<string, object?> ReadPlaneObject(Dictionary<string, object?> args, string key)
        {
            if (!args.TryGetValue(key, out var raw))
                throw new ArgumentException($"Missing required arg '{key}'");
            // Only a JsonElement object is accepted, so a dictionary that was already parsed under
            // this key is rejected as well.
            if (raw is not JsonElement el || el.ValueKind != JsonValueKind.Object)
                throw new ArgumentException($"Arg '{key}' must be a plane object");

            var dict = new Dictionary<string, object?>();
            foreach (var prop in el.EnumerateObject())
                dict[prop.Name] = prop.Value;
            return dict;
        }

        private static Plane ValidPlane(Point3d origin, Dictionary<string, object?> planeArgs, string key)
        {
            var xAxis = ArgHelper.GetVector3d(planeArgs, "x_axis");
            var yAxis = ArgHelper.GetVector3d(planeArgs, "y_axis");
            // This Plane constructor makes the axes orthonormal, so a y_axis that is not
            // perpendicular is only projected, not rejected; only parallel or zero axes fail
            // IsValid.
            var plane = new Plane(origin, xAxis, yAxis);
            if (!plane.IsValid)
                throw new ArgumentException($"Arg '{key}' is not a valid plane — x_axis and y_axis must be non-zero and non-parallel");
            return plane;
        }

        // Builds a right-handed frame whose Z points along `normal`.
        // X is seeded from world X, or from world Y when the normal is close to parallel with world X (|dot| > 0.9).
        public static Plane FrameFromNormal(Point3d origin, Vector3d normal)
        {
            // The cut-off at 0.9 keeps the seed well away from parallel, so the cross product in
            // FrameFromDirection never gets close to zero length. For a normal of (1,0,0) the dot
            // is 1, so world Y is used.
            var seed = Math.Abs(normal * Vector3d.XAxis) > 0.9 ? Vector3d.YAxis : Vector3d.XAxis;
            var seedInPlane = Vector3d.CrossProduct(Vector3d.CrossProduct(normal, seed), normal);
            return FrameFromDirection(origin, seedInPlane, normal);
        }

        // The general form: X from `direction` (placement direction), Y from `up` × X — so the roll around the direction is pinned by `up`.
        // Throws if `up` is parallel to `direction`, leaving the roll undefined.
        public static Plane FrameFromDirection(Point3d origin, Vector3d direction, Vector3d up)
        {
            var x = direction;
            if (!x.Unitize()) throw new ArgumentException("Placement direction must be a non-zero vector");

            // Y is up × X, so Z, which is X × Y, has the same sign as `up`. With direction (1,0,0)
            // and up (0,0,1), Y comes out as (0,1,0).
            var y = Vector3d.CrossProduct(up, x);
            if (!y.Unitize())
                throw new ArgumentException("Placement direction is parallel to the up vector — supply a different 'up' to fix the roll");

            return new Plane(origin, x, y);
        }

        // Decomposes a transform into the instance block's best-fit affine fields.
        // Omits transform_exact and is_mirrored when they are the common case (exact, non-mirrored).
        public static Dictionary<string, object?> DecomposeInstanceTransform(Transform xf, int lengthDecimals)
            {
            // 2. Extract axis scale magnitudes (columns of the linear part)
            var scaleX = Math.Sqrt(xf.M00 * xf.M00 + xf.M10 * xf.M10 + xf.M20 * xf.M20);
            var scaleY = Math.Sqrt(xf.M01 * xf.M01 + xf.M11 * xf.M11 + xf.M21 * xf.M21);
            var scaleZ = Math.Sqrt(xf.M02 * xf.M02 + xf.M12 * xf.M12 + xf.M22 * xf.M22);

            // 3. Extract translation (M03, M13, M23) via DecomposeAffine
            double[] insertionPoint = ExtractTranslation(xf, lengthDecimals);

            double rotationDegrees = ExtractRotationDegrees(xf);

            // 5. Extract scale from affine decompose; fall back to column magnitudes
            double[] scale = ExtractScale(xf, scaleX, scaleY, scaleZ);

            // 6. Determinant for mirror detection (linear part only)
            double det = xf.M00 * (xf.M11 * xf.M22 - xf.M12 * xf.M21)
                       - xf.M01 * (xf.M10 * xf.M22 - xf.M12 * xf.M20)
                       + xf.M02 * (xf.M10 * xf.M21 - xf.M11 * xf.M20);
            // A negative determinant means the orientation is flipped, as with a mirror or a
            // negative scale on an odd number of axes.
            bool isMirrored = det < 0;

            // 7. Quality check: normalized dot products between exported axes
            bool transformExact = ComputeExactness(xf, scaleX, scaleY, scaleZ);

            var result = new Dictionary<string, object?>
            {
                ["insertion_point"] = insertionPoint,
                ["rotation_degrees"] = rotationDegrees,
                ["scale"] = scale,
            };
            // Omit false/zero diagnostics when everything is normal
            if (!transformExact) result["transform_exact"] = false;
            if (isMirrored) result["is_mirrored"] = true;
            return result;
            }

            private static double[] ExtractTranslation(Transform xf, int lengthDecimals)
            {
                if (xf.DecomposeAffine(out var offsetV, out _))
                {
                    return WireNumeric.RoundComponents(offsetV.X, offsetV.Y, offsetV.Z, lengthDecimals);
                }
                return WireNumeric.RoundComponents(xf.M03, xf.M13, xf.M23, lengthDecimals);
            }

            private static double ExtractRotationDegrees(Transform xf)
            {
                // 4. Rotation angle via rigid decomposition (preferred)
                switch (xf.DecomposeRigid(out _, out var rotation, 1e-9)) {
                    case TransformRigidType.Rigid:
                    case TransformRigidType.RigidReversing:
                        // Only the rotation around Z is reported (atan2 of M10, M00); tilts around
                        // X or Y are lost. A quarter turn around Z gives 90.
                        return WireNumeric.Round(Math.Atan2(rotation.M10, rotation.M00) * 180.0 / Math.PI, 2);
                    default: {
                        // Fallback: extract rotation from the affine decomposition, then from the raw linear part.
                        if (xf.DecomposeAffine(out _, out var rotationAffine, out _, out _))
                        {
                            return WireNumeric.Round(Math.Atan2(rotationAffine.M10, rotationAffine.M00) * 180.0 / Math.PI, 2);
                        }
                        var cosEst = Math.Sqrt(xf.M00 * xf.M00 + xf.M10 * xf.M10 + xf.M20 * xf.M20);
                        // If the first column has zero length, the object has collapsed along X
                        // and no angle can be read, so 0 is reported.
                        if (cosEst <= 0.0) return 0.0;
                        // rotation = atan2(M10, M00) — gives a signed angle without clamping.
                        return WireNumeric.Round(Math.Atan2(xf.M10, xf.M00) * 180.0 / Math.PI, 2);
                    }
                }
            }

            private static double[] ExtractScale(Transform xf, double fallbackX, double fallbackY, double fallbackZ)
            {
                if (xf.DecomposeAffine(out _, out _, out _, out var scaleV))
                {
                    // The absolute values are taken so that a mirror shows only through
                    // is_mirrored and not through negative scale.
                    return WireNumeric.RoundComponents(Math.Abs(scaleV.X), Math.Abs(scaleV.Y), Math.Abs(scaleV.Z), 4);
                }
                return WireNumeric.RoundComponents(fallbackX, fallbackY, fallbackZ, 4);
            }

            // Exact when the axes are orthogonal (every normalized dot product below 0.01) and not tilted out of
            // the XY plane. If DecomposeAffine fails entirely we treat it as inexact.
            private static bool ComputeExactness(Transform xf, double scaleX, double scaleY, double scaleZ)
            {
                if (!xf.DecomposeAffine(out _, out _))
                {
                    return false; // decomposition failed → flag inexact rather than lie about exactness
                }

                // dot(col_i, col_j) / (|col_i| * |col_j|), zero when either column has no length.
                double dot01 = scaleX > 0 && scaleY > 0
                    ? (xf.M00 * xf.M01 + xf.M10 * xf.M11 + xf.M20 * xf.M21) / (scaleX * scaleY)
                    : 0.0;
                double dot02 = scaleX > 0 && scaleZ > 0
                    ? (xf.M00 * xf.M02 + xf.M10 * xf.M12 + xf.M20 * xf.M22) / (scaleX * scaleZ)
                    : 0.0;
                double dot12 = scaleY > 0 && scaleZ > 0
                    ? (xf.M01 * xf.M02 + xf.M11 * xf.M12 + xf.M21 * xf.M22) / (scaleY * scaleZ)
                    : 0.0;

                // Only a rotation about Z is carried by rotation_degrees, so the X and Y columns must
                // stay in the XY plane and the Z column on the Z axis.
                bool noTilt = (scaleX == 0 || Math.Abs(xf.M20) / scaleX < 0.01)
                    && (scaleY == 0 || Math.Abs(xf.M21) / scaleY < 0.01)
                    && (scaleZ == 0 || (Math.Abs(xf.M02) / scaleZ < 0.01 && Math.Abs(xf.M12) / scaleZ < 0.01));

                // The limit is 0.01 on a cosine, so up to about 0.57° away from square still
                // counts as exact.
                return Math.Abs(dot01) < 0.01 && Math.Abs(dot02) < 0.01 && Math.Abs(dot12) < 0.01 && noTilt;
            }

    }

    public class TransformOp : IOp
    {
        public string Name => "transform";

        public OpResult Execute(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
        {
            var targetIds = ArgHelper.ResolveTarget(args, refs);

            string type = ArgHelper.GetString(args, "type");
            var xform = type switch
            {
                "translate" => BuildTranslate(args),
                "rotate" => BuildRotate(args),
                "scale" => BuildScale(args),
                "mirror" => BuildMirror(args),
                "plane_to_plane" => BuildPlaneToPlane(args),
                _ => throw new ArgumentException($"Unknown transform type: '{type}'"),
            };

            // "copy" defaults to true only for mirror, so that mirroring keeps the original unless
            // the caller says otherwise.
            bool copy = ArgHelper.GetOptionalBool(args, "copy", type == "mirror");

            // Every target is checked before any transform, so a missing id fails the whole op
            // before the document changes.
            var originIds = new List<Guid>(targetIds);
            foreach (var id in originIds)
            {
                if (doc.Objects.FindId(id) == null)
                    return new OpResult { Ok = false, Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {id} not found" } };
            }
            var mode = copy ? ListApplyIdKind.Created : ListApplyIdKind.Modified;
            return ListApply.CommitAll(originIds, mode, id =>
            {
                var newId = doc.Objects.Transform(id, xform, !copy);
                if (newId == Guid.Empty)
                    return ListApplyCommit.Failed("TRANSFORM_FAILED", $"Failed to transform object {id}");
                // On replace, the id is gone — any later `target` referring to it must resolve to the new id.
                if (!copy) refs.ReplaceId(id, newId);
                return ListApplyCommit.Committed(newId.ToString());
            });
        }

        private static Transform BuildTranslate(Dictionary<string, object?> args)
        {
            var delta = ArgHelper.GetVector3d(args, "delta");
            return Transform.Translation(delta);
        }

        private static Transform BuildRotate(Dictionary<string, object?> args)
        {
            var center = ArgHelper.GetPoint3d(args, "center");
            var axis = ArgHelper.GetVector3d(args, "axis");
            double angleDeg = ArgHelper.GetDouble(args, "angle_degrees");
            // Transform.Rotation takes radians; a zero axis gives an invalid transform, and that
            // is caught just below.
            double angleRad = angleDeg * Math.PI / 180.0;
            var xform = Transform.Rotation(angleRad, axis, center);
            if (!xform.IsValid)
                throw new ArgumentException($"Failed to build rotation transform — check axis is non-zero");
            return xform;
        }

        private static Transform BuildScale(Dictionary<string, object?> args)
        {
            var center = ArgHelper.GetPoint3d(args, "center");
            if (ArgHelper.HasNonNull(args, "factor"))
            {
                double factor = ArgHelper.GetDouble(args, "factor");
                return Transform.Scale(center, factor);
            }
            else
            {
                double[] factors = ArgHelper.GetVec3(args, "factors");
                var plane = new Plane(center, Vector3d.XAxis, Vector3d.YAxis);
                return Transform.Scale(plane, factors[0], factors[1], factors[2]);
            }
        }

        private static Transform BuildMirror(Dictionary<string, object?> args)
        {
            var origin = ArgHelper.GetPoint3d(args, "origin");
            var normal = ArgHelper.GetVector3d(args, "normal");
            // This is a plane built from a normal, and the mirror depends only on the origin and
            // the normal, so its in-plane axes do not matter.
            var plane = new Plane(origin, normal);
            return Transform.Mirror(plane);
        }

        // `plane_to_plane` shares the plane-arg parsing (ParsePlaneSpec) with the other plane consumers, so the agent only learns one shape.
        private static Transform BuildPlaneToPlane(Dictionary<string, object?> args)
        {
            var sourcePlane = TransformHelper.ParsePlaneSpec(args, "source_plane");
            var destPlane = TransformHelper.ParsePlaneSpec(args, "dest_plane");
            // Maps the source frame onto the destination frame; if the two frames differ in
            // handedness, the result mirrors.
            return Transform.PlaneToPlane(sourcePlane, destPlane);
        }
    }
}
