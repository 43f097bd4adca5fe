/*
 * Unions the bounding boxes of the listed document objects into one box.
 */
using Rhino;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

// Copied from 001_DalnoRelServer/src/Ops/CaptureViewportOp.cs.
public partial class CaptureViewportOp
{
    private static BoundingBox ComputeUnionBBox(RhinoDoc doc, List<Guid> ids)
    {
        var unionBbox = BoundingBox.Empty;
        foreach (var id in ids)
        {
            var obj = doc.Objects.FindId(id);
            // Ids the document no longer finds are skipped, so an empty or all-missing list
            // returns BoundingBox.Empty.
            if (obj == null) continue;
            // Passing false asks for the fast box, which may be looser than the exact one.
            var objBbox = obj.Geometry.GetBoundingBox(false);
            unionBbox.Union(objBbox);
        }
        return unionBbox;
    }
}
