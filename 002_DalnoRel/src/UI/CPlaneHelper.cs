/*
 * Reads the active viewport's construction plane for the web UI. CaptureViewportState returns a
 * snapshot dictionary. PushChipUpdate posts a short label built by FormatChipLabel, which tries
 * named planes, then the world planes, then a tilt angle, comparing planes with PlaneApproxEqual.
 */
using Rhino;
using Rhino.Geometry;
namespace DalnoRel.UI;
internal static class CPlaneHelper
{
    internal static Dictionary<string, object?> CaptureViewportState(RhinoDoc doc)
    {
        var viewport = doc.Views.ActiveView?.ActiveViewport;
        // Without an active view the snapshot falls back to "Perspective" and world XY instead of
        // failing.
        var activeName = viewport?.Name ?? "Perspective";
        var cp = viewport?.GetConstructionPlane().Plane ?? Plane.WorldXY;
        var names = new List<string>(doc.NamedConstructionPlanes.Count);
        for (int i = 0; i < doc.NamedConstructionPlanes.Count; i++)
            names.Add(doc.NamedConstructionPlanes[i].Name);
        bool universalFlag = false;
        return new Dictionary<string, object?>
        {
            ["active_viewport"] = activeName,
            ["cplane"] = new Dictionary<string, object?>
            {
                ["origin"] = new double[] { cp.Origin.X, cp.Origin.Y, cp.Origin.Z },
                ["x_axis"] = new double[] { cp.XAxis.X, cp.XAxis.Y, cp.XAxis.Z },
                ["y_axis"] = new double[] { cp.YAxis.X, cp.YAxis.Y, cp.YAxis.Z },
            },
            ["universal_cplane"] = universalFlag,
            ["named_cplanes"] = names,
        };
    }
    private static string FormatChipLabel(string viewportName, Plane cplane, RhinoDoc doc)
    {
        var tol = doc.ModelAbsoluteTolerance;
        // Named CPlane match
        for (int i = 0; i < doc.NamedConstructionPlanes.Count; i++)
        {
            var ncp = doc.NamedConstructionPlanes[i];
            if (PlaneApproxEqual(cplane, ncp.Plane, tol))
                return $"{viewportName} · {ncp.Name}";
        }
        if (PlaneApproxEqual(cplane, Plane.WorldXY, tol))
            return $"{viewportName} · world XY";
        var front = new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.ZAxis);
        if (PlaneApproxEqual(cplane, front, tol))
            return $"{viewportName} · world Front";
        var right = new Plane(Point3d.Origin, Vector3d.YAxis, Vector3d.ZAxis);
        if (PlaneApproxEqual(cplane, right, tol))
            return $"{viewportName} · world Right";
        var zAxis = cplane.ZAxis;
        // The dot product is clamped to [-1, 1] because rounding can push it just outside, where
        // Math.Acos returns NaN. For example, Z axis (0, 0.5, 0.866) gives dot 0.866, Acos 30°,
        // and the label "tilted 30°".
        double dot = Math.Max(-1, Math.Min(1, zAxis * Vector3d.ZAxis));
        double angleDeg = Math.Round(Math.Acos(dot) * 180.0 / Math.PI, 0);
        // This is reached by planes parallel to world XY that failed the match above, such as one
        // lifted to z = 5 or rotated about Z.
        if (angleDeg < 1)
            return $"{viewportName} · world XY";
        return $"{viewportName} · tilted {(int)angleDeg}°";
    }
    internal static void PushChipUpdate(HostMessenger messenger, RhinoDoc doc)
    {
        var viewport = doc.Views.ActiveView?.ActiveViewport;
        if (viewport == null) return;
        var name = viewport.Name;
        var cplane = viewport.GetConstructionPlane().Plane;
        var label = FormatChipLabel(name, cplane, doc);
        messenger.Post(HostMessages.UpdateCplaneState(name, label));
    }
    private static bool PlaneApproxEqual(Plane a, Plane b, double tol)
    {
        // Origins compare by model tolerance. Axes compare by a dot product within 1e-4 of 1,
        // which for unit axes means nearly the same direction; opposite axes give -1 and fail.
        if (a.Origin.DistanceTo(b.Origin) > tol) return false;
        bool xMatch = Math.Abs(a.XAxis * b.XAxis - 1) < 1e-4;
        bool yMatch = Math.Abs(a.YAxis * b.YAxis - 1) < 1e-4;
        return xMatch && yMatch;
    }
}
