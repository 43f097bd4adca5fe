using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Data-only result of a definition's render geometry analysis. The handler shapes an error
/// envelope around it and resolves unit-bearing fields.
/// </summary>
public class DefinitionAnalysisResult
{
    public int ObjectCount { get; init; }
    public bool IsSolid { get; init; }
    public int FaceCount { get; init; }
    public double SurfaceArea { get; init; }
    /// <summary>Union of per-object world bounds (unrounded).</summary>
    public BoundingBox? UnionBbox { get; init; }
    /// <summary>
    /// Combined full OBB in world space when the combined mesh produced one, otherwise the
    /// union AABB on identity axes; <see langword="null"/> when neither was usable.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, object?>? Obb { get; init; }
    public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object?>> SignificantFaces { get; init; } = [];
    public List<string> GeometryTypes { get; init; } = [];
}

/// <summary>
/// Analyses the INSTANCE DEFINITION's render geometry, in world space (an instance reference
/// has no separate shape of its own).
/// </summary>
public static class DefinitionAnalyzer
{
    /// <summary>
    /// Above this many objects only the largest few are built — the count is honest
    /// (<see cref="DefinitionAnalysisResult.ObjectCount"/> is always the real number) but the
    /// face analysis is bounded.
    /// </summary>
    private const int HeavyAnalysisThreshold = 100;
    /// <summary>
    /// How many of the largest objects a heavy definition analyses, and how many significant
    /// faces are kept.
    /// </summary>
    private const int MaxSubObjects = 20;

    public static DefinitionAnalysisResult Analyze(RhinoObject[] objects, RhinoDoc doc)
    {
        // An empty definition returns defaults: no bounds, no OBB, zero area and no faces.
        if (objects.Length == 0) return new DefinitionAnalysisResult { ObjectCount = 0 };

        var lengthDecimals = DisplayDecimals.LengthFor(doc.ModelAbsoluteTolerance);

        // Face count and solidity cover every object, even when area and significant faces are
        // limited to the largest subset.
        var (boxes, unionBbox, isSolid, faceCount, geometryTypes) = ClassifyAndUnionBounds(objects);

        // Heavy definitions: surface area and significant faces only from the largest subset.
        var heavyObjects = SelectHeavyObjects(objects, boxes);

        var (surfaceArea, significantFaces) = ComputeHeavyMetrics(heavyObjects, lengthDecimals);

        // The OBB uses all objects, not just the heavy subset.
        var definitionObb = ComputeDefinitionObb(objects, doc, unionBbox, lengthDecimals);

        return new DefinitionAnalysisResult
        {
            ObjectCount = objects.Length,
            IsSolid = isSolid,
            FaceCount = faceCount,
            SurfaceArea = WireNumeric.RoundMeasure(surfaceArea, lengthDecimals),
            UnionBbox = unionBbox.IsValid ? unionBbox : null,
            Obb = definitionObb,
            SignificantFaces = significantFaces,
            GeometryTypes = geometryTypes.OrderBy(t => t).ToList(),
        };
    }

    /// <summary>
    /// One pass over the objects: per-object bounds, world union bounds, solid/face counts,
    /// and the distinct render-geometry classes.
    /// </summary>
    private static (BoundingBox[] Boxes, BoundingBox UnionBbox, bool IsSolid, int FaceCount, HashSet<string> GeometryTypes) ClassifyAndUnionBounds(RhinoObject[] objects)
    {
        var boxes = new BoundingBox[objects.Length];
        var unionBbox = BoundingBox.Empty;
        // The result is solid if any one object is solid, not only when all are.
        var isSolid = false;
        var faceCount = 0;
        var geometryTypes = new HashSet<string>();

        for (var i = 0; i < objects.Length; i++)
        {
            var obj = objects[i];
            boxes[i] = ObjectBounds.Of(obj);
            unionBbox.Union(boxes[i]);

            var (classKey, solid, faces) = ClassifyGeometry(obj.Geometry);
            if (classKey is not null) geometryTypes.Add(classKey);
            if (solid) isSolid = true;
            faceCount += faces;
        }

        return (boxes, unionBbox, isSolid, faceCount, geometryTypes);
    }

    /// <summary>An extrusion's converted brep is owned here and disposed before returning.</summary>
    private static (string? Key, bool IsSolid, int FaceCount) ClassifyGeometry(GeometryBase geom)
    {
        switch (geom)
        {
            case Brep brep:
                return ("brep", brep.IsSolid, brep.Faces.Count);
            // ToBrep may return null; the extrusion still counts as a brep type, with no faces and
            // not solid.
            case Extrusion e:
                using (var ebrep = e.ToBrep())
                {
                    return ebrep is null ? ("brep", false, 0) : ("brep", ebrep.IsSolid, ebrep.Faces.Count);
                }
            case Mesh mesh:
                return ("mesh", mesh.IsSolid, mesh.Faces.Count);
            case SubD sd:
                return ("subd", sd.IsSolid, sd.Faces.Count);
            // Curves are listed as a geometry type but add no faces and never make the result
            // solid.
            case Curve:
                return ("curve", false, 0);
            // Unrecognised geometry adds no type name, which keeps it out of GeometryTypes.
            default:
                return (null, false, 0);
        }
    }

    private static RhinoObject[] SelectHeavyObjects(RhinoObject[] objects, BoundingBox[] boxes)
    {
        // At or below the threshold every object is analysed; above it, only the MaxSubObjects
        // objects with the largest box volume.
        if (objects.Length <= HeavyAnalysisThreshold) return objects;

        return Enumerable.Range(0, objects.Length)
            .OrderByDescending(i => BoundingBoxVolume(boxes[i]))
            .Take(MaxSubObjects)
            .Select(i => objects[i])
            .ToArray();
    }

    private static double BoundingBoxVolume(BoundingBox bb)
    {
        // An invalid box gets volume zero, so it sorts last among the heavy candidates.
        if (!bb.IsValid) return 0;
        var diag = bb.Diagonal;
        // The absolute value keeps the ordering right if a diagonal component comes out negative.
        return Math.Abs(diag.X * diag.Y * diag.Z);
    }

    /// <summary>
    /// Surface area and per-face significance over the heavy subset only; bounded so a big
    /// block does not explode.
    /// </summary>
    private static (double SurfaceArea, List<Dictionary<string, object?>> SignificantFaces) ComputeHeavyMetrics(RhinoObject[] heavyObjects, int lengthDecimals)
    {
        var significantFaces = new List<Dictionary<string, object?>>();
        var totalSurfaceArea = 0.0;
        var metricTerms = new NonFiniteTermCounter();

        foreach (var obj in heavyObjects)
        {
            var geom = obj.Geometry;
            // A missing or non-finite area is counted and replaced by FiniteOr rather than
            // poisoning the total; SubD and curves contribute no area.
            totalSurfaceArea += metricTerms.FiniteOr(SurfaceAreaOf(geom));

            var faces = FaceAnalyzer.ComputeSignificantFaces(geom, lengthDecimals);
            if (faces is not null) significantFaces.AddRange(faces);
        }

        metricTerms.Report("definition_surface_area", Log.Warn);

        var topFaces = significantFaces
            .OrderByDescending(f => f.TryGetValue("area", out var area) && area is double a ? a : 0.0)
            .Take(MaxSubObjects)
            .ToList();

        return (totalSurfaceArea, topFaces);
    }

    private static double? SurfaceAreaOf(GeometryBase geom)
    {
        if (geom is Extrusion e)
        {
            using var extrusionBrep = e.ToBrep();
            return extrusionBrep is null ? null : AreaMassProperties.Compute(extrusionBrep)?.Area;
        }

        AreaMassProperties? properties = geom switch
        {
            Brep brep => AreaMassProperties.Compute(brep),
            Mesh mesh => AreaMassProperties.Compute(mesh),
            _ => null,
        };
        return properties?.Area;
    }

    /// <summary>
    /// Full OBB from the combined mesh (PCA on whole definition). Falls back to the union AABB
    /// on identity axes, or <see langword="null"/> when nothing usable exists.
    /// </summary>
    private static Dictionary<string, object?>? ComputeDefinitionObb(RhinoObject[] objects, RhinoDoc doc, BoundingBox unionBbox, int lengthDecimals)
    {
        // Top PCA frame from the combined mesh; one shared pass builds the operation-local
        // combined mesh for it.
        using var combinedMesh = InstanceGeometryCollector.BuildCombinedMesh(objects, doc, Log.Warn);
        if (combinedMesh is not null)
        {
            var combinedObb = ObbComputer.ComputeFullObbFromMesh(combinedMesh, lengthDecimals, doc.ModelAbsoluteTolerance, Log.Warn);
            if (combinedObb is not null) return combinedObb;
        }

        // The identity-axis fallback runs only when the combined mesh is missing or yields no OBB.
        if (!unionBbox.IsValid) return null;

        var box = new Box(unionBbox);
        if (!box.IsValid) return null;

        var center = box.Center;
        var squashTolerance = doc.ModelAbsoluteTolerance;

        return new Dictionary<string, object?>
        {
            ["center"] = WireNumeric.Round(center, lengthDecimals),
            ["axes"] = new[]
            {
                new[] { 1.0, 0.0, 0.0 },
                new[] { 0.0, 1.0, 0.0 },
                new[] { 0.0, 0.0, 1.0 },
            },
            ["half_extents"] = new[]
            {
                ObbComputer.WireHalfExtent(box.X.Length, lengthDecimals, squashTolerance),
                ObbComputer.WireHalfExtent(box.Y.Length, lengthDecimals, squashTolerance),
                ObbComputer.WireHalfExtent(box.Z.Length, lengthDecimals, squashTolerance),
            },
        };
    }
}
