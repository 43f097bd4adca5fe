using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

// Welds the vertices of a combined mesh and tidies its normals.
internal static class MeshWeld
{
    // Weld angle in radians.
    private const double WeldAngleRadians = Math.PI;

    internal static void WeldCombined(Rhino.Geometry.Mesh combined)
    {
        combined.Normals.ComputeNormals();

        // π radians (180°) means edges at every crease angle are welded, so all coincident
        // vertices are merged.
        combined.Weld(WeldAngleRadians);

        // Orientation is unified after welding so that faces sharing merged vertices agree.
        combined.UnifyNormals();
        combined.Compact();
    }
}
