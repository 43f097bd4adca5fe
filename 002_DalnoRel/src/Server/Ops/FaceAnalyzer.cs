using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Brep face-classifier payloads. The op decides what shape the brep is better summarized as, this helps
/// carry that shape out of Rhino.
/// </summary>
public static class FaceAnalyzer
{
    // A normal bucket below this coherence is reported as unknown rather than pointing everywhere.
    private const double MinNormalCoherence = 0.01;

    // Cap on the number of faces the significant-face payload lists.
    private const int MaxSignificantFaces = 20;

    /// <summary>
    /// The face-group payload for one brep, sorted by descending area. Planar faces carry a
    /// dominant outward normal as a three-decimal per-axis vector, all other faces stay out of
    /// the normal role.
    /// </summary>
    internal static List<Dictionary<string, object?>> ClassifyFaceGroups(
        Brep brep, int lengthDecimals, Action<PluginLogEvent> warn)
    {
        var accumulators = new Dictionary<string, FaceGroupAccumulator>();
        var nonFinite = new NonFiniteTermCounter();
        foreach (var face in brep.Faces)
        {
            var amp = AreaMassProperties.Compute(face);
            // Faces whose area is missing or not finite add zero and are counted for one warning
            // after the loop.
            var area = nonFinite.FiniteOr(amp?.Area);
            // The first loop is the outer boundary; each further loop is one opening.
            var openings = Math.Max(0, face.Loops.Count - 1);
            var (key, surfaceType, normal) = ComputeFaceGroupKey(face, amp);

            // Non-planar faces group by surface type alone, planar ones by normal bucket as well.
            if (!accumulators.TryGetValue(key, out var acc))
            {
                acc = new FaceGroupAccumulator(surfaceType);
                accumulators[key] = acc;
            }

            acc.Area += area;
            acc.Count++;
            acc.OpeningCount += openings;
            if (normal.HasValue)
                acc.AddWeightedNormal(normal.Value.X, normal.Value.Y, normal.Value.Z, area);
        }

        nonFinite.Report("classify_face_groups", warn);
        return accumulators.Values
            .OrderByDescending(g => g.Area)
            .Select(g => BuildFaceGroupEntry(g, lengthDecimals))
            .ToList();
    }

    private static (string key, string surfaceType, Vector3d? normal) ComputeFaceGroupKey(BrepFace face, AreaMassProperties? amp)
    {
        if (!face.IsPlanar())
        {
            var surfaceType = ClassifySurfaceType(face.UnderlyingSurface());
            return (surfaceType, surfaceType, null);
        }

        // The normal is read at the face point nearest the centroid, since the centroid itself may
        // lie off a trimmed face.
        if (amp != null && face.ClosestPoint(amp.Centroid, out var u, out var v))
        {
            var normal = face.NormalAt(u, v);
            if (normal.IsValid) return ("planar_" + BucketNormal(normal), "planar", normal);
        }

        return ("planar_unknown", "planar", null);
    }

    internal static Dictionary<string, object?> BuildFaceGroupEntry(FaceGroupAccumulator g, int lengthDecimals)
    {
        var entry = new Dictionary<string, object?>
        {
            ["type"] = g.SurfaceType,
            // Round the same decimals rep counters use; the raw sum otherwise carries
            // float noise.
            ["area"] = WireNumeric.RoundMeasure(g.Area, lengthDecimals),
            ["count"] = g.Count,
        };
        if (g.SurfaceType == "planar" && g.TotalNormalArea > 0)
        {
            var normal = AverageUnitNormal(g.NormalSumX, g.NormalSumY, g.NormalSumZ, g.TotalNormalArea);
            if (normal != null) entry["normal"] = normal;
        }
        if (g.OpeningCount > 0)
        {
            entry["has_openings"] = true;
            entry["opening_count"] = g.OpeningCount;
        }
        return entry;
    }

    private static string ClassifySurfaceType(Surface surface)
    {
        if (surface is RevSurface) return "cylindrical";
        if (surface is NurbsSurface) return "freeform";
        // Other surface classes fall back to their lowercased class name with "surface" removed,
        // for example PlaneSurface becomes "plane".
        return surface.GetType().Name.ToLowerInvariant().Replace("surface", "");
    }

    /// <summary>
    /// Area-weighted unit normal sum as a [x, y, z] array rounded to three decimals per axis, null
    /// when the weight sum implies no dominant (coherent) normal.
    /// </summary>
    internal static double[]? AverageUnitNormal(double sumX, double sumY, double sumZ, double totalWeight)
    {
        if (totalWeight <= 0 || !double.IsFinite(totalWeight)) return null;
        var magnitude = Math.Sqrt(sumX * sumX + sumY * sumY + sumZ * sumZ);
        // Opposite normals cancel in the sum, for example equal up and down faces give magnitude
        // near zero and no normal.
        if (!double.IsFinite(magnitude) || magnitude < totalWeight * MinNormalCoherence)
            return null;
        return WireNumeric.RoundComponents(sumX / magnitude, sumY / magnitude, sumZ / magnitude, 3);
    }

    /// <summary>
    /// Detects a thin solid plate, or null when the brep is not one. Takes precomputed OBB
    /// extents and optional AMP data to avoid redundant geometry scans.
    /// </summary>
    internal static Dictionary<string, object?>? DetectThinSolid(
        Brep brep, double[]? obbExtents, int lengthDecimals, double tol,
        AreaMassProperties? precomputedAmp = null)
    {
        // Over 100 faces is skipped because the pair search below is quadratic in planar faces.
        if (!brep.IsSolid || brep.Faces.Count > 100 || obbExtents == null || obbExtents.Length < 3)
            return null;

        var planarFaces = CollectPlanarFaceInfo(brep);
        if (planarFaces.Count < 2) return null;

        var ampData = precomputedAmp ?? AreaMassProperties.Compute(brep);
        var totalArea = WireNumeric.FiniteOr(ampData?.Area, 0d);
        if (totalArea <= 0d) return null;

        var (bestThickness, bestArea, bestNormal) = FindBestAntiParallelPair(planarFaces);
        if (bestArea <= 0d) return null;
        // obbExtents[0] is taken as the longest extent for the thickness ratio.
        if (!IsThinSolid(bestArea, totalArea, bestThickness, obbExtents[0])) return null;

        return ThinSolidEntry(
            bestThickness, bestNormal.X, bestNormal.Y, bestNormal.Z,
            obbExtents, lengthDecimals, tol);
    }

    internal static bool IsThinSolid(double bestArea, double totalArea,
        double bestThickness, double longestExtent)
    {
        // A zero longest extent gives ratio 1, which never counts as thin.
        var thicknessRatio = longestExtent > 0 ? bestThickness / longestExtent : 1.0;
        return IsThinSolidRatio(bestArea / totalArea, thicknessRatio);
    }

    internal static Dictionary<string, object?> ThinSolidEntry(
        double thickness, double normalX, double normalY, double normalZ,
        double[] obbExtents, int lengthDecimals, double tol) =>
        new()
        {
            ["thickness"] = WireNumeric.RoundExtent(thickness, lengthDecimals, tol),
            ["plane_normal"] = WireNumeric.RoundComponents(normalX, normalY, normalZ, 3),
            ["width"] = WireNumeric.RoundExtent(obbExtents[0], lengthDecimals, tol),
            ["height"] = WireNumeric.RoundExtent(obbExtents[1], lengthDecimals, tol),
        };

    internal static bool IsThinSolidRatio(double areaRatio, double thicknessRatio) =>
        areaRatio >= 0.5 && thicknessRatio < 0.15;

    private static List<(Vector3d Normal, Plane Plane, double Area)> CollectPlanarFaceInfo(Brep brep)
    {
        var result = new List<(Vector3d, Plane, double)>();
        foreach (var face in brep.Faces)
        {
            if (!face.IsPlanar()) continue;
            if (!face.TryGetPlane(out var plane)) continue;
            var amp = AreaMassProperties.Compute(face);
            if (amp == null) continue;
            // The ClosestPoint result is not checked here; an invalid normal is what drops the
            // face.
            face.ClosestPoint(amp.Centroid, out var u, out var v);
            var normal = face.NormalAt(u, v);
            if (!normal.IsValid) continue;
            var area = WireNumeric.FiniteOr(amp.Area, 0d);
            result.Add((normal, plane, area));
        }
        return result;
    }

    private static (double thickness, double area, Vector3d normal) FindBestAntiParallelPair(
        List<(Vector3d Normal, Plane Plane, double Area)> planarFaces)
    {
        var bestThickness = 0.0;
        var bestArea = 0.0;
        var bestNormal = Vector3d.Unset;

        for (var i = 0; i < planarFaces.Count; i++)
        {
            for (var j = i + 1; j < planarFaces.Count; j++)
            {
                var dot = planarFaces[i].Normal * planarFaces[j].Normal;
                // Only anti-parallel pairs (dot at or below -0.95) can be the two sides of a plate.
                if (dot > -0.95) continue;

                var area = planarFaces[i].Area + planarFaces[j].Area;
                // The pair with the largest combined area wins; ties keep the earlier pair.
                if (area <= bestArea) continue;

                // Distance from one plane to the other's origin is the plate thickness, as the
                // planes are nearly parallel.
                bestThickness = Math.Abs(planarFaces[i].Plane.DistanceTo(planarFaces[j].Plane.Origin));
                bestArea = area;
                // The plate normal is taken from the larger face of the pair.
                bestNormal = planarFaces[i].Area >= planarFaces[j].Area
                    ? planarFaces[i].Normal
                    : planarFaces[j].Normal;
            }
        }

        return (bestThickness, bestArea, bestNormal);
    }

    private static string BucketNormal(Vector3d n) => BucketNormalKey(n.Z);

    /// <summary>
    /// Bins a face normal by its angle from horizontal. The bucket depends on Z alone, so it does
    /// not change when a face is rotated in plan, and normals whose Z differs only in sign fall
    /// into the same sloped bucket.
    /// </summary>
    internal static string BucketNormalKey(double normalZ)
    {
        var angle = Math.Abs(normalZ);
        // Example: Z 0.5 is about 30 degrees, so sloped_30; rounding may give buckets "sloped_3"
        // through "sloped_72".
        if (angle > 0.95) return normalZ > 0 ? "up" : "down";
        if (angle < 0.05) return "vertical";
        var degrees = (int)Math.Round(Math.Asin(angle) * 180.0 / Math.PI);
        return $"sloped_{degrees}";
    }

    /// <summary>
    /// Computes top significant faces by area for JSON serialization. Returns null when the
    /// geometry is neither an extrusion nor a brep, or has no usable planar face.
    /// </summary>
    public static List<Dictionary<string, object?>>? ComputeSignificantFaces(GeometryBase geometry, int lengthDecimals)
    {
        Brep? brep = null;
        if (geometry is Extrusion ex)
        {
            brep = ex.ToBrep();
            // The brep built from the extrusion is owned here and disposed after the payload is
            // computed.
            using (brep)
                return brep is not null ? ComputeFacePayload(brep, lengthDecimals) : null;
        }
        else if (geometry is Brep b)
        {
            return ComputeFacePayload(b, lengthDecimals);
        }
        return null;
    }

    internal static bool IsVerticallyOriented(Brep brep)
    {
        var bbox = brep.GetBoundingBox(false);
        if (!bbox.IsValid) return false;
        var diag = bbox.Diagonal;
        return Math.Abs(diag.Z) > Math.Max(Math.Abs(diag.X), Math.Abs(diag.Y));
    }

    internal static List<Dictionary<string, object?>>? ComputeFacePayload(Brep brep, int lengthDecimals)
    {
        if (brep.Faces.Count == 0) return null;
        if (brep.Faces.All(f => !f.IsPlanar())) return null;

        var faceInfoList = new List<(Point3d Origin, Vector3d Normal, double Area)>();
        foreach (var face in brep.Faces)
        {
            if (!face.IsPlanar()) continue;
            var amp = AreaMassProperties.Compute(face);
            if (amp == null) continue;
            var area = WireNumeric.FiniteOr(amp.Area, 0d);
            if (area <= 0d) continue;
            if (!face.ClosestPoint(amp.Centroid, out var u, out var v)) continue;
            var normal = face.NormalAt(u, v);
            if (!normal.IsValid) continue;
            faceInfoList.Add((amp.Centroid, normal, area));
        }
        if (faceInfoList.Count == 0) return null;

        return faceInfoList
            .OrderByDescending(f => f.Area)
            .Take(MaxSignificantFaces)
            .Select(f => new Dictionary<string, object?>
            {
                ["origin"] = WireNumeric.RoundComponents(f.Origin.X, f.Origin.Y, f.Origin.Z, lengthDecimals),
                ["normal"] = WireNumeric.RoundComponents(f.Normal.X, f.Normal.Y, f.Normal.Z, 6),
                ["area"] = WireNumeric.RoundMeasure(f.Area, lengthDecimals)
            })
            .ToList();
    }

    /// <summary>
    /// Running totals for one face group: area, face count, openings and the area-weighted
    /// normal sum.
    /// </summary>
    internal sealed class FaceGroupAccumulator
    {
        public FaceGroupAccumulator(string surfaceType)
        {
            SurfaceType = surfaceType;
        }

        public string SurfaceType { get; }
        public double Area { get; set; }
        public int Count { get; set; }
        public int OpeningCount { get; set; }
        public double NormalSumX { get; private set; }
        public double NormalSumY { get; private set; }
        public double NormalSumZ { get; private set; }
        public double TotalNormalArea { get; private set; }

        public void AddWeightedNormal(double x, double y, double z, double area)
        {
            NormalSumX += x * area;
            NormalSumY += y * area;
            NormalSumZ += z * area;
            TotalNormalArea += area;
        }
    }
}
