/*
 * Tests whether two oriented boxes overlap with the separating axis test. Obb holds a center,
 * three axis directions and an extent along each. Transformed moves a box, and SeparatedFrom
 * flattens both boxes into scalars for SatHelper.Separated. That method checks fifteen candidate
 * axes, the three axes of each box and nine cross products of axis pairs, and returns true at the
 * first axis that separates the boxes.
 */
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

internal readonly record struct Obb(
    Point3d Center,
    Vector3d AxisX,
    Vector3d AxisY,
    Vector3d AxisZ,
    double ExtentX,
    double ExtentY,
    double ExtentZ)
{
    /// <summary>
    /// Axes are transformed and re-unitized, but all three extents scale by the transformed length
    /// of AxisX alone; for a unit AxisX under a uniform scale of 2, that length is 2 and every
    /// extent doubles.
    /// </summary>
    internal Obb Transformed(Transform xform)
    {
        var center = Center;
        center = xform * center;
        var ax = AxisX;
        ax.Transform(xform);
        ax.Unitize();
        var ay = AxisY;
        ay.Transform(xform);
        ay.Unitize();
        var az = AxisZ;
        az.Transform(xform);
        az.Unitize();
        var lenX = AxisX;
        lenX.Transform(xform);
        var scale = lenX.Length;
        return new Obb(center, ax, ay, az, ExtentX * scale, ExtentY * scale, ExtentZ * scale);
    }

    /// <summary>
    /// True means some axis separates the boxes; false means they overlap or just touch, because
    /// every test is a strict greater-than.
    /// </summary>
    internal bool SeparatedFrom(Obb other)
    {
        return SatHelper.Separated(
            Center.X, Center.Y, Center.Z,
            AxisX.X, AxisX.Y, AxisX.Z,
            AxisY.X, AxisY.Y, AxisY.Z,
            AxisZ.X, AxisZ.Y, AxisZ.Z,
            ExtentX, ExtentY, ExtentZ,
            other.Center.X, other.Center.Y, other.Center.Z,
            other.AxisX.X, other.AxisX.Y, other.AxisX.Z,
            other.AxisY.X, other.AxisY.Y, other.AxisY.Z,
            other.AxisZ.X, other.AxisZ.Y, other.AxisZ.Z,
            other.ExtentX, other.ExtentY, other.ExtentZ);
    }
}

internal static class SatHelper
{
    internal static bool Separated(
        double cax, double cay, double caz,
        double a0x, double a0y, double a0z,
        double a1x, double a1y, double a1z,
        double a2x, double a2y, double a2z,
        double ea0, double ea1, double ea2,
        double cbx, double cby, double cbz,
        double b0x, double b0y, double b0z,
        double b1x, double b1y, double b1z,
        double b2x, double b2y, double b2z,
        double eb0, double eb1, double eb2)
    {
        // t is the offset from A's center to B's; t0 to t2 below give that offset along A's axes.
        var tx = cbx - cax;
        var ty = cby - cay;
        var tz = cbz - caz;

        // rij is the cosine between A axis i and B axis j, expressing B's axes in A's frame; the
        // formulas hold only when each axis set is unit length and mutually perpendicular.
        var r00 = Dot(a0x, a0y, a0z, b0x, b0y, b0z);
        var r01 = Dot(a0x, a0y, a0z, b1x, b1y, b1z);
        var r02 = Dot(a0x, a0y, a0z, b2x, b2y, b2z);
        var r10 = Dot(a1x, a1y, a1z, b0x, b0y, b0z);
        var r11 = Dot(a1x, a1y, a1z, b1x, b1y, b1z);
        var r12 = Dot(a1x, a1y, a1z, b2x, b2y, b2z);
        var r20 = Dot(a2x, a2y, a2z, b0x, b0y, b0z);
        var r21 = Dot(a2x, a2y, a2z, b1x, b1y, b1z);
        var r22 = Dot(a2x, a2y, a2z, b2x, b2y, b2z);

        // The 1e-9 keeps near-parallel edges from reporting separation when both sides of a
        // cross-product test shrink to rounding noise.
        var abs00 = Math.Abs(r00) + 1e-9;
        var abs01 = Math.Abs(r01) + 1e-9;
        var abs02 = Math.Abs(r02) + 1e-9;
        var abs10 = Math.Abs(r10) + 1e-9;
        var abs11 = Math.Abs(r11) + 1e-9;
        var abs12 = Math.Abs(r12) + 1e-9;
        var abs20 = Math.Abs(r20) + 1e-9;
        var abs21 = Math.Abs(r21) + 1e-9;
        var abs22 = Math.Abs(r22) + 1e-9;

        var t0 = Dot(tx, ty, tz, a0x, a0y, a0z);
        var t1 = Dot(tx, ty, tz, a1x, a1y, a1z);
        var t2 = Dot(tx, ty, tz, a2x, a2y, a2z);

        // With axis-aligned boxes of extent 1 whose centers are 3 apart on X, |t0| = 3 exceeds
        // about 2, so they separate; at 1.5 apart every test fails and the method returns false.
        if (Math.Abs(t0) > ea0 + eb0 * abs00 + eb1 * abs01 + eb2 * abs02) return true;
        if (Math.Abs(t1) > ea1 + eb0 * abs10 + eb1 * abs11 + eb2 * abs12) return true;
        if (Math.Abs(t2) > ea2 + eb0 * abs20 + eb1 * abs21 + eb2 * abs22) return true;

        if (Math.Abs(Dot(tx, ty, tz, b0x, b0y, b0z)) > ea0 * abs00 + ea1 * abs10 + ea2 * abs20 + eb0) return true;
        if (Math.Abs(Dot(tx, ty, tz, b1x, b1y, b1z)) > ea0 * abs01 + ea1 * abs11 + ea2 * abs21 + eb1) return true;
        if (Math.Abs(Dot(tx, ty, tz, b2x, b2y, b2z)) > ea0 * abs02 + ea1 * abs12 + ea2 * abs22 + eb2) return true;

        // The last nine tests use cross products of A axis i with B axis j, written through t and
        // r without building the cross vectors.
        if (Math.Abs(t2 * r10 - t1 * r20) > ea1 * abs20 + ea2 * abs10 + eb1 * abs02 + eb2 * abs01) return true;
        if (Math.Abs(t2 * r11 - t1 * r21) > ea1 * abs21 + ea2 * abs11 + eb0 * abs02 + eb2 * abs00) return true;
        if (Math.Abs(t2 * r12 - t1 * r22) > ea1 * abs22 + ea2 * abs12 + eb0 * abs01 + eb1 * abs00) return true;

        if (Math.Abs(t0 * r20 - t2 * r00) > ea0 * abs20 + ea2 * abs00 + eb1 * abs12 + eb2 * abs11) return true;
        if (Math.Abs(t0 * r21 - t2 * r01) > ea0 * abs21 + ea2 * abs01 + eb0 * abs12 + eb2 * abs10) return true;
        if (Math.Abs(t0 * r22 - t2 * r02) > ea0 * abs22 + ea2 * abs02 + eb0 * abs11 + eb1 * abs10) return true;

        if (Math.Abs(t1 * r00 - t0 * r10) > ea0 * abs10 + ea1 * abs00 + eb1 * abs22 + eb2 * abs21) return true;
        if (Math.Abs(t1 * r01 - t0 * r11) > ea0 * abs11 + ea1 * abs01 + eb0 * abs22 + eb2 * abs20) return true;
        if (Math.Abs(t1 * r02 - t0 * r12) > ea0 * abs12 + ea1 * abs02 + eb0 * abs21 + eb1 * abs20) return true;

        return false;
    }

    private static double Dot(double ax, double ay, double az, double bx, double by, double bz)
        => ax * bx + ay * by + az * bz;
}
