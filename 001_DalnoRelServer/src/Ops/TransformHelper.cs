using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops
{
    /// <summary>
    /// Decomposes RhinoCommon affine transforms (from InstanceObject.Xform) into
    /// parameterized values for ObservableTransformOp scripting.
    ///
    /// Conventions:
    /// - insertion_point: world translation vector
    /// - rotation_degrees: rotation around Z axis in degrees (extracted from X component)
    /// - scale: per-axis scale factors
    /// - transform_exact: false when the linear part has shear or rotation about X or Y
    /// - is_mirrored: true when determinant is negative (mirroring)
    /// </summary>
    public static class TransformHelper
    {
        /// <summary>
        /// Decompose a RhinoCommon Transform into {insertion_point, rotation_degrees, scale,
        /// transform_exact, is_mirrored}.
        /// </summary>
        public static Dictionary<string, object> DecomposeInstanceTransform(Transform xf)
        {
            // Extract scale from column norms (authoritative per-axis scale)
            double sx = Math.Sqrt(xf.M00 * xf.M00 + xf.M10 * xf.M10 + xf.M20 * xf.M20);
            // Column lengths give the scale along each axis. For example, a column (0, 2, 0) gives
            // a scale of 2. These values also serve as the fallback scale and the normalisers for
            // the shear test.
            double sy = Math.Sqrt(xf.M01 * xf.M01 + xf.M11 * xf.M11 + xf.M21 * xf.M21);
            double sz = Math.Sqrt(xf.M02 * xf.M02 + xf.M12 * xf.M12 + xf.M22 * xf.M22);

            // Use DecomposeAffine for translation and shear detection
            double[] translation = ExtractTranslation(xf);
            double rotationDeg = ExtractRotationDegrees(xf);
            double[] scale = ExtractScale(xf, sx, sy, sz);

            // Determinant sign determines handedness
            double det = xf.M00 * (xf.M11 * xf.M22 - xf.M12 * xf.M21)
                       - xf.M01 * (xf.M10 * xf.M22 - xf.M12 * xf.M20)
                       + xf.M02 * (xf.M10 * xf.M21 - xf.M11 * xf.M20);

            // A negative determinant means the orientation flips, i.e. an odd number of mirror
            // axes.
            bool isMirrored = det < 0;

            // Exactness: can this transform be represented by ObservableTransformOp
            // without losing fidelity? Requirement: no shear (orthogonal columns) and no tilt.
            bool exact = ComputeExactness(xf, sx, sy, sz);

            var result = new Dictionary<string, object>
            {
                ["insertion_point"] = translation,
                ["rotation_degrees"] = rotationDeg,
                ["scale"] = scale,
            };

            // The transform_exact and is_mirrored keys are present only when they differ from the
            // default case, so their absence means exact and not mirrored.
            if (!exact)
                result["transform_exact"] = false;

            if (isMirrored)
                result["is_mirrored"] = true;

            return result;
        }

        /// <summary>
        /// Extract translation from the transform.
        /// </summary>
        private static double[] ExtractTranslation(Transform xf)
        {
            if (xf.DecomposeAffine(out Vector3d translation, out _))
            {
                // Translation is rounded to 2 decimals, so values under 0.005 read as 0.
                return new double[]
                {
                    Math.Round(translation.X, 2),
                    Math.Round(translation.Y, 2),
                    Math.Round(translation.Z, 2),
                };
            }

            // Fallback: M03, M13, M23 are translation directly
            return new double[]
            {
                Math.Round(xf.M03, 2),
                Math.Round(xf.M13, 2),
                Math.Round(xf.M23, 2),
            };
        }

        /// <summary>
        /// Extract rotation around Z axis in degrees.
        /// Uses DecomposeRigid which extracts the orthogonal part.
        /// </summary>
        private static double ExtractRotationDegrees(Transform xf)
        {
            // Only the angle in the XY plane is reported. Rotations about other axes are not
            // captured by this single value.
            var type = xf.DecomposeRigid(out _, out var rotXform, 1e-09);

            if (type != TransformRigidType.NotRigid)
            {
                // rotXform is an orthogonal matrix; extract rotation angle from X row
                // For pure Z rotation: M00 = cos(theta), M10 = sin(theta)
                double theta = Math.Atan2(rotXform.M10, rotXform.M00);
                return Math.Round(theta * 180.0 / Math.PI, 2);
            }

            // Try DecomposeAffine if rigid fails (e.g. non-uniform scale)
            if (xf.DecomposeAffine(out _, out var linear, out _, out _))
            {
                double theta = Math.Atan2(linear.M10, linear.M00);
                return Math.Round(theta * 180.0 / Math.PI, 2);
            }

            // Fallback: try to extract from columns
            // Normalize columns to get the rotation component
            double mag = Math.Sqrt(xf.M00 * xf.M00 + xf.M10 * xf.M10 + xf.M20 * xf.M20);
            // A zero-length X column gives no direction, so the angle defaults to 0.
            if (mag > 0)
            {
                double theta = Math.Atan2(xf.M10, xf.M00);
                return Math.Round(theta * 180.0 / Math.PI, 2);
            }

            return 0.0;
        }

        /// <summary>
        /// Extract per-axis scale factors.
        /// </summary>
        private static double[] ExtractScale(Transform xf, double fallbackX, double fallbackY, double fallbackZ)
        {
            // Absolute values are used, so a mirror appears only through is_mirrored, never as a
            // negative scale.
            if (xf.DecomposeAffine(out _, out _, out _, out var scaleVec))
            {
                return new double[]
                {
                    Math.Round(Math.Abs(scaleVec.X), 4),
                    Math.Round(Math.Abs(scaleVec.Y), 4),
                    Math.Round(Math.Abs(scaleVec.Z), 4),
                };
            }

            // Rounded to 4 decimals, unlike translation and angle, which use 2.
            return new double[] { Math.Round(fallbackX, 4), Math.Round(fallbackY, 4), Math.Round(fallbackZ, 4) };
        }

        /// <summary>
        /// Check if transform is exactly representable by ObservableTransformOp.
        /// Requires: orthogonal columns (no shear) and no rotation about X or Y.
        /// </summary>
        private static bool ComputeExactness(Transform xf, double sx, double sy, double sz)
        {
            if (!xf.DecomposeAffine(out Vector3d _, out var affineLinear))
            {
                return false;
            }

            // Check orthogonality: columns should be mutually perpendicular
            double dotXY = 0.0, dotXZ = 0.0, dotYZ = 0.0;
            // Zero-length columns are skipped in the dot products to avoid dividing by zero; they
            // count as orthogonal.
            if (sx > 0 && sy > 0)
                dotXY = (xf.M00 * xf.M01 + xf.M10 * xf.M11 + xf.M20 * xf.M21) / (sx * sy);
            if (sx > 0 && sz > 0)
                dotXZ = (xf.M00 * xf.M02 + xf.M10 * xf.M12 + xf.M20 * xf.M22) / (sx * sz);
            if (sy > 0 && sz > 0)
                dotYZ = (xf.M01 * xf.M02 + xf.M11 * xf.M12 + xf.M21 * xf.M22) / (sy * sz);

            // Normalised dot products below 0.01 count as perpendicular, so columns within about
            // 0.57 degrees of 90 are treated as exact.
            const double eps = 0.01;
            bool noShear = Math.Abs(dotXY) < eps && Math.Abs(dotXZ) < eps && Math.Abs(dotYZ) < eps;

            // Only a rotation about Z is carried by rotation_degrees, so the X and Y columns must
            // stay in the XY plane and the Z column must stay on the Z axis.
            bool noTilt = (sx == 0 || Math.Abs(xf.M20) / sx < eps)
                       && (sy == 0 || Math.Abs(xf.M21) / sy < eps)
                       && (sz == 0 || (Math.Abs(xf.M02) / sz < eps && Math.Abs(xf.M12) / sz < eps));

            return noShear && noTilt;
        }
    }
}
