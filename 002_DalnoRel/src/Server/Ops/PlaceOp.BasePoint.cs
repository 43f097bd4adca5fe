using Rhino;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

public partial class PlaceOp
{
    /// <summary>
    /// The source point copies are placed from: an explicit <c>base_point</c>, else the bottom
    /// centre of the targets' union bounding box, so each copy stands on its station frame. Missing
    /// targets are skipped here; CopyObjects reports them as NOT_FOUND.
    /// </summary>
    private static Point3d ReadBasePoint(RhinoDoc doc, Dictionary<string, object?> args, List<Guid> targetIds)
    {
        if (ArgHelper.HasNonNull(args, "base_point"))
            return ArgHelper.GetPoint3d(args, "base_point");

        var bbox = ObjectBounds.Union(targetIds.Select(id => doc.Objects.FindId(id)));
        return bbox.IsValid ? new Point3d(bbox.Center.X, bbox.Center.Y, bbox.Min.Z) : Point3d.Origin;
    }
}
