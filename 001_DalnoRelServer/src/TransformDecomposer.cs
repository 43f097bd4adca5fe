using System;
using DalnoRel.Server.Models;
using Rhino.Geometry;

namespace DalnoRel.Server;

/// <summary>
/// Pure-math decomposition of a 4x4 affine matrix (as Float64Array) into
/// human/agent-readable transformation descriptions. No Rhino document
/// access — just Transform algebra.
/// </summary>
internal static class TransformDecomposer
{
    private const double Tol = 1e-10;

    /// <summary>
    /// Decompose a row-major 16-element matrix into one of:
    /// grip, translation, rotation, scale, mirror, compound, or null (identity).
    /// </summary>
    public static TransformDiffResult Decompose(double[] matrixElements, bool isGripEdit)
    {
        // Extra trailing elements are ignored; only the first 16 are read, in row-major order.
        if (matrixElements.Length < 16)
            return null;

        var xform = new Transform
        {
            M00 = matrixElements[0], M01 = matrixElements[1], M02 = matrixElements[2], M03 = matrixElements[3],
            M10 = matrixElements[4], M11 = matrixElements[5], M12 = matrixElements[6], M13 = matrixElements[7],
            M20 = matrixElements[8], M21 = matrixElements[9], M22 = matrixElements[10], M23 = matrixElements[11],
            M30 = matrixElements[12], M31 = matrixElements[13], M32 = matrixElements[14], M33 = matrixElements[15],
        };

        // Identity returns null before the grip check, so a no-op grip edit is also reported as no
        // change.
        if (IsIdentity(xform))
            return null;

        // Grip edits are reported as such without decomposing the matrix.
        if (isGripEdit)
        {
            return new TransformDiffResult
            {
                Kind = "grip",
            };
        }

        // Pure translation: sub-matrix is identity, translation is not.
        if (IsSubMatrixIdentity(xform))
        {
            // Delta is the last column: row-major indices 3, 7, 11 map to M03, M13, M23.
            return new TransformDiffResult
            {
                Kind = "translation",
                Delta = new[] { xform.M03, xform.M13, xform.M23 },
            };
        }

        // Check for mirror (determinant ≈ -1).
        if (xform.SimilarityType == TransformSimilarityType.OrientationReversing)
        {
            // Orientation reversal alone also covers mirrors combined with scaling; only a
            // determinant near -1 (within 0.01) counts as a pure mirror, anything else falls
            // through to decomposition.
            var det = SubMatrixDeterminant(xform);
            if (Math.Abs(det + 1.0) < 0.01)
            {
                return new TransformDiffResult { Kind = "mirror" };
            }
        }

        // Try the standard decomposition.
        xform.DecomposeAffine(out Vector3d scaleFactors, out Transform shear,
            out Transform rotation, out Vector3d translation);

        // Scale and translation flags use the tight 1e-10 tolerance, so tiny float noise from the
        // caller can push a transform into "compound".
        bool hasScale = Math.Abs(scaleFactors.X - 1) > Tol
                     || Math.Abs(scaleFactors.Y - 1) > Tol
                     || Math.Abs(scaleFactors.Z - 1) > Tol;
        bool hasTranslation = Math.Abs(translation.X) > Tol
                           || Math.Abs(translation.Y) > Tol
                           || Math.Abs(translation.Z) > Tol;

        // Pure rotation: scale is identity, rotation is not identity.
        if (!hasScale && !IsIdentity(rotation))
        {
            // Translation is not checked here, so a rotation about a point off the origin is still
            // reported as "rotation" with no delta.
            ExtractAxisAngle(rotation, out Vector3d rotAxis, out double rotAngle);
            return new TransformDiffResult
            {
                Kind = "rotation",
                Axis = new[] { rotAxis.X, rotAxis.Y, rotAxis.Z },
                AngleDeg = Math.Round(rotAngle, 4),
            };
        }

        // Pure scale: rotation is identity, scale is not identity.
        if (hasScale && IsIdentity(rotation))
        {
            var sx = scaleFactors.X;
            var sy = scaleFactors.Y;
            var sz = scaleFactors.Z;

            // Only classify as scale if the factors look plausible (not wild shear artifacts).
            if (IsPlausibleScaleFactor(sx) && IsPlausibleScaleFactor(sy) && IsPlausibleScaleFactor(sz))
            {
                return new TransformDiffResult
                {
                    Kind = "scale",
                    Factors = new[] { Round(sx), Round(sy), Round(sz) },
                };
            }
        }

        // Compound: includes combinations, perspective, or shear — report translation but no claim.
        var result = new TransformDiffResult { Kind = "compound" };
        // Compound results carry a delta only when translation is nonzero; otherwise only the kind
        // is sent.
        if (hasTranslation)
        {
            result.Delta = new[]
            {
                Math.Round(translation.X, 6),
                Math.Round(translation.Y, 6),
                Math.Round(translation.Z, 6),
            };
        }
        return result;
    }

    private static bool IsIdentity(Transform xf)
    {
        return Math.Abs(xf.M00 - 1) < Tol && Math.Abs(xf.M11 - 1) < Tol && Math.Abs(xf.M22 - 1) < Tol
            && Math.Abs(xf.M01) < Tol && Math.Abs(xf.M02) < Tol && Math.Abs(xf.M03) < Tol
            && Math.Abs(xf.M10) < Tol && Math.Abs(xf.M12) < Tol && Math.Abs(xf.M13) < Tol
            && Math.Abs(xf.M20) < Tol && Math.Abs(xf.M21) < Tol && Math.Abs(xf.M23) < Tol
            && Math.Abs(xf.M30) < Tol && Math.Abs(xf.M31) < Tol && Math.Abs(xf.M32) < Tol
            && Math.Abs(xf.M33 - 1) < Tol;
    }

    private static bool IsSubMatrixIdentity(Transform xf)
    {
        return Math.Abs(xf.M00 - 1) < Tol && Math.Abs(xf.M11 - 1) < Tol && Math.Abs(xf.M22 - 1) < Tol
            && Math.Abs(xf.M01) < Tol && Math.Abs(xf.M02) < Tol
            && Math.Abs(xf.M10) < Tol && Math.Abs(xf.M12) < Tol
            && Math.Abs(xf.M20) < Tol && Math.Abs(xf.M21) < Tol;
    }

    private static double SubMatrixDeterminant(Transform xf)
    {
        return xf.M00 * (xf.M11 * xf.M22 - xf.M12 * xf.M21)
             - xf.M01 * (xf.M10 * xf.M22 - xf.M12 * xf.M20)
             + xf.M02 * (xf.M10 * xf.M21 - xf.M11 * xf.M20);
    }

    /// <summary>
    /// Extract axis + angle (degrees) from a pure rotation Transform.
    /// </summary>
    private static void ExtractAxisAngle(Transform rot, out Vector3d axis, out double angleDeg)
    {
        var trace = rot.M00 + rot.M11 + rot.M22;
        // Clamping keeps Acos defined when rounding pushes the cosine slightly past ±1; the angle
        // is always in 0..180 degrees.
        var cosAngle = Math.Clamp((trace - 1) / 2.0, -1, 1);
        angleDeg = Math.Acos(cosAngle) * (180.0 / Math.PI);

        // The skew-symmetric part gives the axis scaled by 2·sin(angle); e.g. 90° about Z gives
        // M10 - M01 = 2, normalised to (0,0,1).
        var ax = rot.M21 - rot.M12;
        var ay = rot.M02 - rot.M20;
        var az = rot.M10 - rot.M01;
        var len = Math.Sqrt(ax * ax + ay * ay + az * az);

        // Near 0° or 180° the skew part vanishes, so Z is used as a placeholder axis; at 180° the
        // real axis is lost.
        if (len > Tol)
        {
            axis = new Vector3d(ax / len, ay / len, az / len);
        }
        else
        {
            axis = Vector3d.ZAxis;
            // Angles under 0.01° are snapped to exactly zero.
            if (Math.Abs(angleDeg) < 0.01)
                angleDeg = 0;
        }
    }

    private static bool IsPlausibleScaleFactor(double v)
    {
        var abs = Math.Abs(v);
        return abs > 0.001 && abs < 1000;
    }

    private static double Round(double v) => Math.Round(v, 6);
}
