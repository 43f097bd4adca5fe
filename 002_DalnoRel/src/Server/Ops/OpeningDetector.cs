/*
 * Finds openings in a Brep in two separate ways and reports each one as a dictionary with a
 * rounded center, a two-value size, the host face normal and a source tag. ExtractOpenings reads
 * the inner trim loops of faces and measures each loop in a plane set by the face normal near its
 * centre. DetectBooleanCutOpenings instead settles on a dominant wall normal and collects the
 * planar faces that run across it inside the solid. It then groups those faces by nearby bounding
 * boxes and measures each group along two axes in the wall plane. Both paths give an empty list
 * when nothing qualifies.
 */
using System.Runtime.InteropServices;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

public static class OpeningDetector
{
    /// <summary>
    /// Faces with a single loop have only their outer boundary and are skipped. Every inner loop of
    /// the remaining faces yields one entry with source "trim", unless its edges give no valid box.
    /// </summary>
    internal static List<Dictionary<string, object?>> ExtractOpenings(Brep brep, int lengthDecimals)
    {
        var openings = new List<Dictionary<string, object?>>();

        foreach (var face in brep.Faces)
        {
            if (face.Loops.Count <= 1)
            {
                continue;
            }

            foreach (var loop in face.Loops)
            {
                if (loop.LoopType != BrepLoopType.Inner)
                {
                    continue;
                }

                var entry = BuildTrimOpeningEntry(face, loop, lengthDecimals);
                if (entry is not null)
                {
                    openings.Add(entry);
                }
            }
        }

        return openings;
    }

    private static Dictionary<string, object?>? BuildTrimOpeningEntry(
        BrepFace face,
        BrepLoop loop,
        int lengthDecimals)
    {
        // This is a first estimate from world-axis boxes of the edge curves. Trims without an edge
        // curve are left out, and if none has one the box stays invalid and the loop is dropped.
        var trimBbox = BoundingBox.Empty;
        foreach (var trim in loop.Trims)
        {
            var edge = trim.Edge;
            if (edge?.EdgeCurve is null)
            {
                continue;
            }

            trimBbox.Union(edge.EdgeCurve.GetBoundingBox(accurate: false));
        }

        if (!trimBbox.IsValid)
        {
            return null;
        }

        // The centre stays the world-box centre even when the extent is remeasured below. The
        // normal is taken where the face comes closest to that centre, because the middle of a
        // hole lies off the face.
        var openingCenter = trimBbox.Center;
        var trimExtent = trimBbox.Diagonal;

        face.ClosestPoint(openingCenter, out var cpU, out var cpV);
        var normal = face.NormalAt(cpU, cpV);

        // The extent is measured in a plane through the loop centre that faces along the normal.
        if (normal.IsValid && LoopBoxInPlane(loop, new Plane(openingCenter, normal)) is { IsValid: true } planeBbox)
        {
            trimExtent = planeBbox.Diagonal;
        }

        // In the plane's coordinates the diagonal's Z is the loop's depth along the normal, so the
        // two largest absolute components are taken as width and height. For example, an extent of
        // (1.2, 0.0, 2.1) gives size [2.1, 1.2]. Without a valid normal, the world diagonal is
        // sorted the same way.
        var sorted = GeometryHelper.SortedAbsDescending(
            trimExtent.X,
            trimExtent.Y,
            trimExtent.Z);

        // loop_edge_count counts all trims of the loop, including any skipped above for lacking an
        // edge curve.
        var result = new Dictionary<string, object?>
        {
            ["center"] = WireNumeric.Round(openingCenter, lengthDecimals),
            ["size"] = WireNumeric.RoundArray([sorted[0], sorted[1]], lengthDecimals),
            ["loop_edge_count"] = loop.Trims.Count,
            ["source"] = "trim",
        };

        if (normal.IsValid)
        {
            // The normal is rounded to three decimals whatever lengthDecimals is, since it is a
            // unit direction and not a length.
            result["host_face_normal"] = WireNumeric.Round(normal, 3);
        }

        return result;
    }

    /// <summary>The box of a loop's edge curves in the plane's coordinates; edges with no curve are
    /// skipped, so a loop with none gives an invalid box.</summary>
    internal static BoundingBox LoopBoxInPlane(BrepLoop loop, Plane plane)
    {
        var box = BoundingBox.Empty;
        foreach (var trim in loop.Trims)
        {
            if (trim.Edge?.EdgeCurve is { } edgeCurve)
            {
                box.Union(edgeCurve.GetBoundingBox(plane));
            }
        }
        return box;
    }

    internal static List<Dictionary<string, object?>> DetectBooleanCutOpenings(
        Brep brep,
        Dictionary<string, object?>? thinSolid,
        int lengthDecimals)
    {
        // Breps with fewer than four faces are not examined.
        if (brep.Faces.Count < 4)
        {
            return [];
        }

        var dominantNormal = ResolveDominantNormal(brep, thinSolid);
        if (!dominantNormal.IsValid)
        {
            return [];
        }

        var candidates = CollectVoidCandidateFaces(brep, dominantNormal);
        if (candidates.Count == 0)
        {
            return [];
        }

        var clusters = ClusterCandidatesSpatially(candidates, brep);
        var modelBbox = brep.GetBoundingBox(accurate: false);
        // Clusters smaller than this in both directions are dropped. The limit is 2% of the model
        // diagonal, capped at 1.0: a diagonal of 10 gives 0.2, and one of 100 gives 1.0.
        var minOpeningDim = Math.Min(modelBbox.Diagonal.Length * 0.02, 1.0);
        var openings = new List<Dictionary<string, object?>>();

        foreach (var cluster in clusters)
        {
            var opening = BuildOpeningFromCluster(cluster, dominantNormal, minOpeningDim, lengthDecimals);
            if (opening is not null)
            {
                openings.Add(opening);
            }
        }

        return openings;
    }

    private static Vector3d ResolveDominantNormal(Brep brep, Dictionary<string, object?>? thinSolid)
    {
        // A stored plane_normal wins only when it is a three-element double array of valid,
        // non-tiny length. It is unitized so the later dot-product tests read directly as cosines.
        // Anything else falls back to measuring the faces.
        if (thinSolid?.TryGetValue("plane_normal", out var raw) == true
            && raw is double[] stored
            && stored.Length == 3)
        {
            var normal = new Vector3d(stored[0], stored[1], stored[2]);
            if (normal.IsValid && !normal.IsTiny(1e-9))
            {
                normal.Unitize();
                return normal;
            }
        }

        return DeriveDominantNormalFromFaces(brep);
    }

    private static Vector3d DeriveDominantNormalFromFaces(Brep brep)
    {
        // This is about five degrees in radians. Planar face normals within it of each other, or
        // of each other's opposite, share a group.
        const double planarAngleTolerance = 0.087;
        var cosTolerance = Math.Cos(planarAngleTolerance);
        var groups = new List<(Vector3d Normal, double TotalArea)>();

        foreach (var face in brep.Faces)
        {
            if (face.UnderlyingSurface() is not PlaneSurface)
            {
                continue;
            }

            var props = AreaMassProperties.Compute(face);
            if (props is null || props.Area <= 0)
            {
                continue;
            }

            if (!face.ClosestPoint(props.Centroid, out var u, out var v))
            {
                continue;
            }

            var normal = face.NormalAt(u, v);
            if (!normal.IsValid)
            {
                continue;
            }

            normal.Unitize();
            MergeIntoNormalGroups(groups, normal, props.Area, cosTolerance);
        }

        if (groups.Count == 0)
        {
            return Vector3d.Unset;
        }

        // The group with the most total area wins, and on a tie the earlier group stays. Each
        // group keeps the normal of the first face that formed it.
        var best = groups[0];
        for (var i = 1; i < groups.Count; i++)
        {
            if (groups[i].TotalArea > best.TotalArea)
            {
                best = groups[i];
            }
        }

        return best.Normal;
    }

    private static void MergeIntoNormalGroups(
        List<(Vector3d Normal, double TotalArea)> groups,
        Vector3d normal,
        double area,
        double cosTolerance)
    {
        for (var i = 0; i < groups.Count; i++)
        {
            // Taking the absolute value puts a face and its opposite face in the same group, as
            // with the two skins of a wall. A normal joins the first group it matches, even if a
            // later group is closer, and the group's normal is never updated.
            var cosAngle = Math.Abs(normal * groups[i].Normal);
            if (cosAngle > cosTolerance)
            {
                groups[i] = (groups[i].Normal, groups[i].TotalArea + area);
                return;
            }
        }

        groups.Add((normal, area));
    }

    /// <summary>
    /// One planar face that may bound a cut. Its world box is used for clustering, its area for the
    /// check against the skin, and the face itself for measuring in the wall frame.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private readonly record struct VoidCandidate(
        Point3d Centroid,
        BoundingBox Bbox,
        double Area,
        BrepFace Face);

    /// <summary>
    /// Dominant marks skin faces roughly parallel to the wall, Candidate marks faces running across
    /// it, and Skip covers the rest.
    /// </summary>
    private enum VoidFaceKind
    {
        Skip,
        Candidate,
        Dominant,
    }

    private static List<VoidCandidate> CollectVoidCandidateFaces(Brep brep, Vector3d dominantNormal)
    {
        var candidates = new List<VoidCandidate>();
        // Only the area of the largest dominant face is kept, because it is the threshold that
        // candidates must stay below.
        var dominantArea = 0.0;
        var hasDominant = false;

        foreach (var face in brep.Faces)
        {
            var (kind, candidate, area) = ClassifyVoidFace(face, dominantNormal);

            if (kind == VoidFaceKind.Candidate)
            {
                candidates.Add(candidate);
                continue;
            }

            if (kind == VoidFaceKind.Dominant)
            {
                hasDominant = true;
                if (area > dominantArea)
                {
                    dominantArea = area;
                }
            }
        }

        // With no skin face roughly parallel to the wall there is nothing for a cut to pass
        // through, so no candidates are returned.
        if (candidates.Count == 0 || !hasDominant)
        {
            return [];
        }

        var filtered = new List<VoidCandidate>();
        foreach (var candidate in candidates)
        {
            // Only faces smaller than the largest skin face are kept.
            if (candidate.Area < dominantArea)
            {
                filtered.Add(candidate);
            }
        }

        return filtered;
    }

    private static (VoidFaceKind Kind, VoidCandidate Candidate, double Area) ClassifyVoidFace(
        BrepFace face,
        Vector3d dominantNormal)
    {
        if (face.UnderlyingSurface() is not PlaneSurface)
        {
            return (VoidFaceKind.Skip, default, 0.0);
        }

        var props = AreaMassProperties.Compute(face);
        if (props is null || props.Area <= 0)
        {
            return (VoidFaceKind.Skip, default, 0.0);
        }

        if (!face.ClosestPoint(props.Centroid, out var u, out var v))
        {
            return (VoidFaceKind.Skip, default, 0.0);
        }

        var normal = face.NormalAt(u, v);
        if (!normal.IsValid)
        {
            return (VoidFaceKind.Skip, default, 0.0);
        }

        normal.Unitize();
        var cosAngle = Math.Abs(normal * dominantNormal);

        // Below 0.1 the face is within about 5.7 degrees of perpendicular to the wall plane, so it
        // runs through the thickness like the side of a hole.
        if (cosAngle < 0.1)
        {
            if (IsOuterSide(face.Brep, props.Centroid, normal))
            {
                return (VoidFaceKind.Skip, default, 0.0);
            }

            var bbox = face.GetBoundingBox(accurate: false);
            return bbox.IsValid
                ? (VoidFaceKind.Candidate, new VoidCandidate(props.Centroid, bbox, props.Area, face), props.Area)
                : (VoidFaceKind.Skip, default, 0.0);
        }

        // Above 0.9 the face is within about 26 degrees of the dominant direction and counts as
        // skin. Faces between the two bands are neither.
        return cosAngle > 0.9
            ? (VoidFaceKind.Dominant, default, props.Area)
            : (VoidFaceKind.Skip, default, 0.0);
    }

    /// <summary>A face through <paramref name="onFace"/> with this normal has none of the solid
    /// beyond it on one side, so it is an outer side of a wall, such as its top or end, not a side
    /// of a cut through it.</summary>
    internal static bool IsOuterSide(Brep brep, Point3d onFace, Vector3d normal)
    {
        // This is the brep's box in a frame whose Z is the face normal: Max.Z is how far the solid
        // reaches in front of the face, and -Min.Z how far behind. If the smaller of these is at
        // most a millionth of the total depth, the solid lies on one side only. For example, Z
        // from -0.3 to 2.0 gives 0.3, far above 2.3e-6, so the face is not outer.
        var across = brep.GetBoundingBox(new Plane(onFace, normal));
        return Math.Min(across.Max.Z, -across.Min.Z) <= (across.Max.Z - across.Min.Z) * 1e-6;
    }

    private static List<List<VoidCandidate>> ClusterCandidatesSpatially(
        List<VoidCandidate> candidates,
        Brep brep)
    {
        var brepBbox = brep.GetBoundingBox(accurate: false);
        // Boxes within 1% of the model diagonal of each other count as touching, so the separate
        // faces around one hole can join up.
        var gapTolerance = brepBbox.Diagonal.Length * 0.01;

        var assigned = new bool[candidates.Count];
        var clusters = new List<List<VoidCandidate>>();

        // Each still-unassigned candidate seeds a new cluster in list order, so every candidate
        // ends up in exactly one cluster.
        for (var i = 0; i < candidates.Count; i++)
        {
            if (assigned[i])
            {
                continue;
            }

            var cluster = new List<VoidCandidate> { candidates[i] };
            assigned[i] = true;
            ExpandClusterWithNeighbors(cluster, candidates, assigned, gapTolerance);
            clusters.Add(cluster);
        }

        return clusters;
    }

    private static void ExpandClusterWithNeighbors(
        List<VoidCandidate> cluster,
        List<VoidCandidate> candidates,
        bool[] assigned,
        double gapTolerance)
    {
        // cluster.Count is read again on every pass, so members added during the scan are checked
        // in turn. The cluster therefore grows to every candidate reachable through a chain of
        // nearby boxes.
        for (var i = 0; i < cluster.Count; i++)
        {
            // Each member's own box is inflated, not the cluster's union, so a large cluster does
            // not take in faces that merely fall inside its overall extent.
            var inflatedClusterBbox = cluster[i].Bbox;
            inflatedClusterBbox.Inflate(gapTolerance);

            for (var j = 0; j < candidates.Count; j++)
            {
                if (assigned[j])
                {
                    continue;
                }

                if (GeometryHelper.BboxOverlaps(inflatedClusterBbox, candidates[j].Bbox))
                {
                    cluster.Add(candidates[j]);
                    assigned[j] = true;
                }
            }
        }
    }

    /// <summary>
    /// Width/height are measured along the wall's two in-plane axes — not
    /// per world-axis — so the reported rectangle stays correct when the wall
    /// is rotated away from one of the world axes.
    /// </summary>
    private static Dictionary<string, object?>? BuildOpeningFromCluster(
        List<VoidCandidate> cluster,
        Vector3d dominantNormal,
        double minDim,
        int lengthDecimals)
    {
        // The union of world boxes only fixes the centre; the spans come from the wall-frame
        // measurement.
        var unionBbox = BoundingBox.Empty;
        foreach (var candidate in cluster)
        {
            unionBbox.Union(candidate.Bbox);
        }

        if (!unionBbox.IsValid)
        {
            return null;
        }

        var openingCenter = unionBbox.Center;
        var (hAxis, vAxis) = ComputeInPlaneAxes(dominantNormal);
        var (hSpan, vSpan) = MeasureClusterExtents(cluster, openingCenter, hAxis, vAxis);

        // One span above minDim is enough to keep the cluster, so a long narrow slot survives.
        if (hSpan < minDim && vSpan < minDim)
        {
            return null;
        }

        // The larger span is listed first, as on the trim path: a door with spans of 0.9 across
        // and 2.1 up reports [2.1, 0.9].
        var size = hSpan >= vSpan
            ? WireNumeric.RoundArray([hSpan, vSpan], lengthDecimals)
            : WireNumeric.RoundArray([vSpan, hSpan], lengthDecimals);

        var result = new Dictionary<string, object?>
        {
            ["center"] = WireNumeric.Round(openingCenter, lengthDecimals),
            ["size"] = size,
            ["source"] = "void",
        };

        if (dominantNormal.IsValid)
        {
            result["host_face_normal"] = WireNumeric.Round(dominantNormal, 3);
        }

        return result;
    }

    private static (Vector3d HorizontalAxis, Vector3d VerticalAxis) ComputeInPlaneAxes(Vector3d dominantNormal)
    {
        // Horizontal is the normal crossed with world Z, so for a wall facing Y it is world X and
        // vertical comes out as world Z. For a normal along +Z that product vanishes and world Y
        // is used instead, giving horizontal -X and vertical Y.
        var upAxis = Vector3d.ZAxis;
        var hAxis = Vector3d.CrossProduct(dominantNormal, upAxis);
        if (hAxis.IsTiny(1e-9))
        {
            upAxis = Vector3d.YAxis;
            hAxis = Vector3d.CrossProduct(dominantNormal, upAxis);
        }

        hAxis.Unitize();
        var vAxis = Vector3d.CrossProduct(hAxis, dominantNormal);
        vAxis.Unitize();
        return (hAxis, vAxis);
    }

    private static (double HSpan, double VSpan) MeasureClusterExtents(
        List<VoidCandidate> cluster,
        Point3d center,
        Vector3d hAxis,
        Vector3d vAxis)
    {
        // The extremes start at opposite limits so that the first corner sets both bounds.
        var hMin = double.MaxValue;
        var hMax = double.MinValue;
        var vMin = double.MaxValue;
        var vMax = double.MinValue;

        // Each face is boxed in the wall's own frame, so projecting those corners onto the in-plane
        // axes measures the faces themselves, also for a wall rotated away from the world axes.
        foreach (var corner in cluster.SelectMany(c => new Box(new Plane(center, hAxis, vAxis), c.Face).GetCorners()))
        {
            // Offsets are taken from the cluster centre, so h and v are signed; only their
            // differences enter the spans.
            var offset = corner - center;
            var h = offset * hAxis;
            var v = offset * vAxis;

            if (h < hMin) hMin = h;
            if (h > hMax) hMax = h;
            if (v < vMin) vMin = v;
            if (v > vMax) vMax = v;
        }

        return (hMax - hMin, vMax - vMin);
    }
}
