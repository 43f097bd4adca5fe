/*
 * Summarises a set of Rhino objects as one definition. A first pass over every object builds the
 * union bounding box, the geometry kinds, the solid flag and the Brep face count. A second pass
 * covers all objects, or only the 20 largest when there are more than 100, and adds up surface
 * area and collects significant faces from GeometryAnalyzer. The oriented box comes from the first
 * object GeometryAnalyzer can fit one to, falling back to the axis-aligned union box.
 */
using System.Text.Json;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

public class DefinitionAnalysisResult
{
    public int ObjectCount { get; init; }
    public BoundingBox? UnionBbox { get; init; }
    public Dictionary<string, object?>? Obb { get; init; }
    public bool IsSolid { get; init; }
    public int FaceCount { get; init; }
    public double SurfaceArea { get; init; }
    public List<Dictionary<string, object?>> SignificantFaces { get; init; } = [];
    public List<string> GeometryTypes { get; init; } = [];
}

public static class DefinitionAnalyzer
{
    /// <summary>
    /// Above this many objects, the second pass runs on a ranked subset instead of on every object.
    /// </summary>
    private const int HeavyAnalysisThreshold = 100;
    /// <summary>
    /// Caps both the size of that subset and the number of significant faces returned.
    /// </summary>
    private const int MaxSubObjects = 20;

    public static DefinitionAnalysisResult Analyze(RhinoObject[] objects)
    {
        // Empty input returns a count of zero, no boxes, not solid and empty lists.
        if (objects.Length == 0)
            return new DefinitionAnalysisResult { ObjectCount = 0 };

        var unionBbox = BoundingBox.Empty;
        bool isSolid = false;
        int faceCount = 0;
        var geometryTypes = new HashSet<string>();

        foreach (var obj in objects)
        {
            var geom = obj.Geometry;
            // The box starts as BoundingBox.Empty, so the first object's box becomes the union.
            // This pass uses the accurate box, unlike the quick box used for ranking below.
            unionBbox.Union(geom.GetBoundingBox(accurate: true));

            if (geom is Brep brep)
            {
                geometryTypes.Add("brep");
                // One solid object is enough to mark the whole definition solid.
                if (brep.IsSolid) isSolid = true;
                faceCount += brep.Faces.Count;
            }
            else if (geom is Extrusion extrusion)
            {
                // Extrusions are reported as the kind "brep" and are converted so that their faces
                // and solidity count like a Brep's. Meshes and curves add only their kind, and
                // other geometry adds nothing.
                geometryTypes.Add("brep");
                var brepFromExtrusion = extrusion.ToBrep();
                if (brepFromExtrusion is not null)
                {
                    if (brepFromExtrusion.IsSolid) isSolid = true;
                    faceCount += brepFromExtrusion.Faces.Count;
                }
            }
            else if (geom is Mesh)
            {
                geometryTypes.Add("mesh");
            }
            else if (geom is Curve)
            {
                geometryTypes.Add("curve");
            }
        }

        // Ranks by the product of the quick box's diagonal components. For example, 150 objects
        // keep only the 20 with the largest boxes, and a flat or invalid box ranks as 0. The face
        // count and solid flag above still cover all objects.
        var subObjects = objects.Length > HeavyAnalysisThreshold
            ? objects
                .OrderByDescending(o =>
                {
                    var bbox = o.Geometry.GetBoundingBox(false);
                    if (!bbox.IsValid) return 0.0;
                    var d = bbox.Diagonal;
                    return Math.Abs(d.X * d.Y * d.Z);
                })
                .Take(MaxSubObjects)
                .ToArray()
            : objects;

        var significantFaces = new List<Dictionary<string, object?>>();
        double totalSurfaceArea = 0;

        foreach (var obj in subObjects)
        {
            var geom = obj.Geometry;

            // Get Brep from Brep or Extrusion
            Brep? brepForFaces = null;
            if (geom is Brep b) brepForFaces = b;
            else if (geom is Extrusion ext) brepForFaces = ext.ToBrep();

            if (brepForFaces is not null)
            {
                // Surface area comes only from Breps and Extrusions in the subset; a null
                // mass-properties result adds nothing.
                var amp = AreaMassProperties.Compute(brepForFaces);
                if (amp is not null) totalSurfaceArea += amp.Area;
            }

            var faces = GeometryAnalyzer.ComputeSignificantFaces(geom);
            if (faces is not null) significantFaces.AddRange(faces);
        }

        // Sort by area descending, take top N
        var sortedFaces = significantFaces
            .OrderByDescending(f => f.TryGetValue("area", out var a) && a is double d ? d : 0.0)
            .Take(MaxSubObjects)
            .ToList();

        var obb = ComputeDefinitionObb(objects, unionBbox);

        return new DefinitionAnalysisResult
        {
            ObjectCount = objects.Length,
            UnionBbox = unionBbox.IsValid ? unionBbox : null,
            Obb = obb,
            IsSolid = isSolid,
            FaceCount = faceCount,
            SurfaceArea = Math.Round(totalSurfaceArea, 1),
            SignificantFaces = sortedFaces,
            GeometryTypes = geometryTypes.OrderBy(t => t).ToList()
        };
    }

    /// <summary>
    /// The first object for which GeometryAnalyzer.ComputeFullObb returns a box decides the result,
    /// so input order matters.
    /// </summary>
    private static Dictionary<string, object?>? ComputeDefinitionObb(RhinoObject[] objects, BoundingBox unionBbox)
    {
        foreach (var obj in objects)
        {
            var obb = GeometryAnalyzer.ComputeFullObb(obj);
            if (obb is not null) return obb;
        }

        // The fallback is the union box with world axes. For example, a union from (0,0,0) to
        // (4,2,6) gives center [2,1,3] and half_extents [2,1,3], each rounded to two decimals.
        if (!unionBbox.IsValid) return null;

        var box = new Box(unionBbox);
        if (!box.IsValid) return null;

        var c = box.Center;
        return new Dictionary<string, object?>
        {
            ["center"] = new[]
                { Math.Round(c.X, 2), Math.Round(c.Y, 2), Math.Round(c.Z, 2) },
            ["axes"] = new[]
            {
                new[] { 1.0, 0.0, 0.0 },
                new[] { 0.0, 1.0, 0.0 },
                new[] { 0.0, 0.0, 1.0 }
            },
            ["half_extents"] = new[]
                { Math.Round(box.X.Length / 2, 2), Math.Round(box.Y.Length / 2, 2), Math.Round(box.Z.Length / 2, 2) }
        };
    }
}
