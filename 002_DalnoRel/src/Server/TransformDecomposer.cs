using System.Text.Json;
using DalnoRel.Server.Models;
using DalnoRel.Server.Ops;
using Rhino.Geometry;

namespace DalnoRel.Server;

internal static class TransformDecomposer
{
    /// <summary>
    /// Used for identity, translation and no-scale checks; rotation and plausible-scale tests use
    /// their own looser bounds.
    /// </summary>
    private const double Tol = 1e-10;

    /// <summary>
    /// Decompose a Rhino transformation matrix into a kind: grip, translation, mirror, rotation,
    /// scale or compound. A grip edit is surfaced directly as "grip".
    /// </summary>
    public static TransformDiffResult? Decompose(double[] matrixElements, bool isGripEdit)
    {
        // Entries are row-major: element 3 is M03 and 15 is M33, and anything past 16 is ignored.
        if (matrixElements.Length < 16) return null;

        var xform = new Transform
        {
            M00 = matrixElements[0],  M01 = matrixElements[1],  M02 = matrixElements[2],  M03 = matrixElements[3],
            M10 = matrixElements[4],  M11 = matrixElements[5],  M12 = matrixElements[6],  M13 = matrixElements[7],
            M20 = matrixElements[8],  M21 = matrixElements[9],  M22 = matrixElements[10], M23 = matrixElements[11],
            M30 = matrixElements[12], M31 = matrixElements[13], M32 = matrixElements[14], M33 = matrixElements[15],
        };

        // An identity matrix returns null even for grip edits, so a no-op change reports nothing.
        if (IsIdentity(xform)) return null;

        if (isGripEdit)
            return new TransformDiffResult { Kind = "grip" };

        // A unit 3x3 block means pure translation; the delta is taken from the last column
        // unrounded, unlike the compound delta.
        if (IsSubMatrixIdentity(xform))
            return new TransformDiffResult { Kind = "translation", Delta = new[] { xform.M03, xform.M13, xform.M23 } };

        // Mirror: orientation-reversing, and the 3×3 linear part has determinant ≈ -1 (reflection).
        if (xform.SimilarityType == TransformSimilarityType.OrientationReversing &&
            Math.Abs(SubMatrixDeterminant(xform) + 1.0) < 0.01)
            return new TransformDiffResult { Kind = "mirror" };

        // Ignoring the out parameter discards the non-rotational part of the decomposition.
        xform.DecomposeAffine(out var translate, out var rot, out _, out var linear);

        var isNoScale    = Math.Abs(linear.X - 1) < Tol && Math.Abs(linear.Y - 1) < Tol && Math.Abs(linear.Z - 1) < Tol;
        var hasTranslate = Math.Abs(translate.X) > Tol || Math.Abs(translate.Y) > Tol || Math.Abs(translate.Z) > Tol;

        // Rotation is reported even when translation also exists; the translation is dropped in
        // that case.
        if (isNoScale && !IsIdentity(rot))
        {
            // pure rotation — extract axis-angle from the 3×3 rotation sub-matrix.
            ExtractAxisAngle(rot, out var axis, out var angleDegrees);
            // The angle is rounded to 4 decimals, and the axis is returned unrounded.
            return new TransformDiffResult
            {
                Kind     = "rotation",
                Axis     = new[] { axis.X, axis.Y, axis.Z },
                AngleDeg = WireNumeric.Round(angleDegrees, 4),
            };
        }

        // Scale with translation still counts as scale here; only implausible factors reach the
        // compound path.
        if (!isNoScale && IsIdentity(rot))
        {
            // Report a scale only when every factor is physically plausible; degenerate factors
            // returned by DecomposeAffine fall through to "compound".
            var sx = linear.X;
            var sy = linear.Y;
            var sz = linear.Z;
            if (IsPlausibleScaleFactor(sx) && IsPlausibleScaleFactor(sy) && IsPlausibleScaleFactor(sz))
            {
                return new TransformDiffResult
                {
                    Kind    = "scale",
                    Factors = new[]
                    {
                        WireNumeric.Round(sx, 6),
                        WireNumeric.Round(sy, 6),
                        WireNumeric.Round(sz, 6),
                    },
                };
            }
        }

        // Compound: anything with both scale and rotation, or scale+translation, or pure translation
        // already returned earlier. Hand back the delta vector for the translation component when present.
        var compound = new TransformDiffResult { Kind = "compound" };
        if (hasTranslate)
        {
            compound.Delta = new[]
            {
                WireNumeric.Round(translate.X, 6),
                WireNumeric.Round(translate.Y, 6),
                WireNumeric.Round(translate.Z, 6),
            };
        }
        // Scale with rotation and any leftover case end here, with a delta only when translation
        // exceeds Tol.
        return compound;
    }

    // ---- Helpers --------------------------------------------------------------------------------

    private static bool IsIdentity(Transform xf)
    {
        return Math.Abs(xf.M00 - 1) < Tol && Math.Abs(xf.M11 - 1) < Tol && Math.Abs(xf.M22 - 1) < Tol &&
               Math.Abs(xf.M01) < Tol && Math.Abs(xf.M02) < Tol && Math.Abs(xf.M03) < Tol &&
               Math.Abs(xf.M10) < Tol && Math.Abs(xf.M12) < Tol && Math.Abs(xf.M13) < Tol &&
               Math.Abs(xf.M20) < Tol && Math.Abs(xf.M21) < Tol && Math.Abs(xf.M23) < Tol &&
               Math.Abs(xf.M30) < Tol && Math.Abs(xf.M31) < Tol && Math.Abs(xf.M32) < Tol && Math.Abs(xf.M33 - 1) < Tol;
    }

    /// <summary>
    /// M33 and the bottom row are not checked, so a projective matrix with a unit 3x3 block is
    /// still classed as translation.
    /// </summary>
    private static bool IsSubMatrixIdentity(Transform xf)
    {
        return Math.Abs(xf.M00 - 1) < Tol && Math.Abs(xf.M11 - 1) < Tol && Math.Abs(xf.M22 - 1) < Tol &&
               Math.Abs(xf.M01) < Tol && Math.Abs(xf.M02) < Tol &&
               Math.Abs(xf.M10) < Tol && Math.Abs(xf.M12) < Tol &&
               Math.Abs(xf.M20) < Tol && Math.Abs(xf.M21) < Tol;
    }

    private static double SubMatrixDeterminant(Transform xf)
    {
        return xf.M00 * (xf.M11 * xf.M22 - xf.M12 * xf.M21)
             - xf.M01 * (xf.M10 * xf.M22 - xf.M12 * xf.M20)
             + xf.M02 * (xf.M10 * xf.M21 - xf.M11 * xf.M20);
    }

    private static void ExtractAxisAngle(Transform rot, out Vector3d axis, out double angleDeg)
    {
        // For a 90-degree turn about Z the trace is 1, so cos is 0 and the angle is 90.
        var trace = rot.M00 + rot.M11 + rot.M22;
        // Rounding can push the trace slightly past 3; clamp so acos never returns NaN.
        var cosTheta = Math.Clamp((trace - 1.0) / 2.0, -1.0, 1.0);
        angleDeg = Math.Acos(cosTheta) * (180.0 / Math.PI);

        // These differences equal 2*sin(angle)*axis, so they vanish at both 0 and 180 degrees.
        var ax = rot.M21 - rot.M12;
        var ay = rot.M02 - rot.M20;
        var az = rot.M10 - rot.M01;
        var len = Math.Sqrt(ax * ax + ay * ay + az * az);

        if (len > Tol)
        {
            axis = new Vector3d(ax / len, ay / len, az / len);
        }
        else
        {
            // Near 180 degrees the axis cannot be taken from these terms, so Z is used while the
            // angle stays about 180.
            axis = Vector3d.ZAxis;
            if (Math.Abs(angleDeg) < 0.01) angleDeg = 0;
        }
    }

    /// <summary>
    /// Bounds for physically plausible scale factors; rejects degenerate ones
    /// (|s| &lt;= 0.001) that DecomposeAffine sometimes returns, and huge ones (|s| &gt;= 1000).
    /// </summary>
    private static bool IsPlausibleScaleFactor(double v)
    {
        var abs = Math.Abs(v);
        return abs > 0.001 && abs < 1000.0;
    }
}
