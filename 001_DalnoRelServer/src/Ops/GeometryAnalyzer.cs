using System.Text.Json.Nodes;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Computes descriptive metadata about Rhino geometry objects.
/// Supports compact (single-line JSON) and standard (verbose JSON) output modes.
/// </summary>
public static class GeometryAnalyzer
{
    /// <summary>Maximum number of significant faces to return for standard-mode brep descriptors.</summary>
    private const int MaxSignificantFaces = 20;

    // ═══════════════════════════════════════════════════════════════════════
    // Public API — returns Dictionary (serialized by JsonWrite.Obj)
    // ═══════════════════════════════════════════════════════════════════════

    /// <summary>Generate compact descriptor for geometry.</summary>
    public static Dictionary<string, object> CompactDescriptor(GeometryBase geometry)
    {
        return geometry switch
        {
            Brep brep => CompactBrepDescriptor(brep),
            Extrusion ext => ext.ToBrep() is { } b ? CompactBrepDescriptor(b) : null,
            Curve curve => CompactCurveDescriptor(curve),
            Mesh mesh => CompactMeshDescriptor(mesh),
            _ => null
        };
    }

    /// <summary>Generate compact descriptor for a Rhino object (handles InstanceObject).</summary>
    public static Dictionary<string, object> CompactDescriptor(RhinoObject obj)
    {
        if (obj is InstanceObject instObj)
            return CompactInstanceDescriptor(instObj);
        return CompactDescriptor(obj.Geometry);
    }

    /// <summary>Generate compact descriptor for a Rhino object, reusing a precomputed OBB.</summary>
    public static Dictionary<string, object> CompactDescriptor(RhinoObject obj, Dictionary<string, object> precomputedFullObb)
    {
        return CompactDescriptor(obj, precomputedFullObb, ExtractExtentsFromFullObb(precomputedFullObb), null, null);
    }

    /// <summary>Generate compact descriptor for a Rhino object, reusing precomputed OBB, extents and mass properties.</summary>
    internal static Dictionary<string, object> CompactDescriptor(RhinoObject obj,
        Dictionary<string, object> precomputedFullObb, double[] precomputedExtents,
        AreaMassProperties precomputedAmp = null, VolumeMassProperties precomputedVmp = null)
    {
        if (obj is InstanceObject instObj)
            return CompactInstanceDescriptor(instObj, precomputedFullObb);

        // An extrusion whose conversion fails leaves brep null and falls through to the
        // geometry-only path.
        var brep = obj.Geometry switch
        {
            Brep b => b,
            Extrusion ext => ext.ToBrep(),
            _ => null
        };
        if (brep != null)
        {
            // With no precomputed OBB or extents, all properties are computed from the Brep
            // itself.
            if (precomputedFullObb == null && precomputedExtents == null)
                return CompactBrepDescriptor(brep);

            // A null OBB with extents present gives a null orientation here, so the core computes
            // it from the Brep.
            var orientation = ExtractOrientationFromFullObb(precomputedFullObb);
            var (desc, _, _) = CompactBrepDescriptorCore(brep, precomputedExtents, orientation, precomputedAmp, precomputedVmp);
            return desc;
        }

        if (obj.Geometry is Mesh mesh)
            return CompactMeshDescriptor(mesh, ExtractOrientationFromFullObb(precomputedFullObb));

        return CompactDescriptor(obj.Geometry);
    }

    /// <summary>Generate standard windowsill profile descriptor.</summary>
    public static Dictionary<string, object> StandardDescriptor(GeometryBase geometry)
    {
        return geometry switch
        {
            Brep brep => StandardBrepDescriptor(brep),
            Extrusion ext => ext.ToBrep() is { } b ? StandardBrepDescriptor(b) : null,
            Curve curve => StandardCurveDescriptor(curve),
            Mesh mesh => StandardMeshDescriptor(mesh),
            _ => null
        };
    }

    /// <summary>Generate standard descriptor for a Rhino object (handles InstanceObject).</summary>
    public static Dictionary<string, object> StandardDescriptor(RhinoObject obj)
    {
        // Block instances get the compact instance descriptor even in standard mode, so they lack
        // the standard-only keys.
        if (obj is InstanceObject instObj)
            return CompactInstanceDescriptor(instObj);
        return StandardDescriptor(obj.Geometry);
    }

    /// <summary>Generate standard descriptor for a Rhino object, reusing a precomputed OBB.</summary>
    public static Dictionary<string, object> StandardDescriptor(RhinoObject obj, Dictionary<string, object> precomputedFullObb)
    {
        return StandardDescriptor(obj, precomputedFullObb, ExtractExtentsFromFullObb(precomputedFullObb), null, null);
    }

    /// <summary>Generate standard descriptor for a Rhino object, reusing precomputed OBB, extents and mass properties.</summary>
    internal static Dictionary<string, object> StandardDescriptor(RhinoObject obj,
        Dictionary<string, object> precomputedFullObb, double[] precomputedExtents,
        AreaMassProperties precomputedAmp = null, VolumeMassProperties precomputedVmp = null)
    {
        if (obj is InstanceObject instObj)
            return CompactInstanceDescriptor(instObj, precomputedFullObb);

        var brep = obj.Geometry switch
        {
            Brep b => b,
            Extrusion ext => ext.ToBrep(),
            _ => null
        };
        if (brep != null)
        {
            if (precomputedFullObb == null && precomputedExtents == null)
                return StandardBrepDescriptor(brep);

            var orientation = ExtractOrientationFromFullObb(precomputedFullObb);
            return StandardBrepDescriptor(brep, precomputedExtents, orientation, precomputedAmp, precomputedVmp);
        }

        if (obj.Geometry is Mesh mesh)
        {
            if (precomputedFullObb == null)
                return StandardMeshDescriptor(mesh);

            // The compact mesh descriptor is reused so the precomputed orientation applies; the
            // standard-only flags are then added to match StandardMeshDescriptor.
            var desc = CompactMeshDescriptor(mesh, ExtractOrientationFromFullObb(precomputedFullObb));
            desc["has_normals"] = mesh.Normals.Count > 0;
            desc["has_texture_coords"] = mesh.TextureCoordinates.Count > 0;
            return desc;
        }

        return StandardDescriptor(obj.Geometry);
    }

    // ═══════════════════════════════════════════════════════════════════════
    // Compact descriptors (nano-spline)
    // ═══════════════════════════════════════════════════════════════════════

    /// <summary>Build compact descriptor dict for a Brep.</summary>
    private static Dictionary<string, object> CompactBrepDescriptor(
        Brep brep, Dictionary<string, object> precomputedOrientation = null)
    {
        // Compute OBB extents from the principal axes — used for both thin-solid detection
        // and the obb_extents output in the descriptor.
        var (fullObb, fullExtents, amp) = ComputeFullObbAndExtents(brep);
        var orientation = precomputedOrientation ?? ExtractOrientationFromFullObb(fullObb);
        var vmp = brep.IsSolid ? ComputeVolumeMassProperties(brep) : null;
        var (desc, _, _) = CompactBrepDescriptorCore(brep, fullExtents, orientation, amp, vmp);
        return desc;
    }

    /// <summary>
    /// Internal core shared by Compact, Standard and Instance Brep descriptors.
    /// Returns the descriptor dict plus auxiliary data needed for richer output.
    /// </summary>
    private static (Dictionary<string, object> desc, Dictionary<string, object> thinSolid, List<Dictionary<string, object>> bcutOpenings)
        CompactBrepDescriptorCore(
            Brep brep,
            double[] obb,
            Dictionary<string, object> precomputedOrientation = null,
            AreaMassProperties precomputedAmp = null,
            VolumeMassProperties precomputedVmp = null)
    {
        var isSolid = brep.IsSolid;
        var faceCount = brep.Faces.Count;
        // Each loop after the first on a face is counted as an inner loop (opening); faces with
        // one loop add zero.
        var rbInnerLoopCount = brep.Faces.Sum(f => Math.Max(0, f.Loops.Count - 1));

        // Compute centroid — reuse precomputed mass properties to avoid duplicate computations
        var centroid = ComputeCentroid(brep, isSolid, precomputedAmp, precomputedVmp);

        // Volume — reuse precomputed volume mass properties
        double? volume = isSolid ? ComputeVolume(brep, precomputedVmp) : null;

        // Thin solid detection (uses precomputed OBB extents)
        var thinSolid = DetectThinSolid(brep, obb, precomputedAmp);

        // Boolean-cut openings (void proof from solid difference)
        var bvCutOpenings = DetectBooleanCutOpenings(brep, thinSolid);

        // Total openings = inner loops + boolean-cut openings
        var totalOpenings = rbInnerLoopCount + bvCutOpenings.Count;
        var hasOpenings = totalOpenings > 0;

        var verticallyOriented = IsVerticallyOriented(brep);

        var desc = new Dictionary<string, object>
        {
            ["geometry_type"] = "brep",
            ["is_solid"] = isSolid,
            ["face_count"] = faceCount,
            ["has_openings"] = hasOpenings,
            ["is_vertically_oriented"] = verticallyOriented
        };

        if (hasOpenings) desc["opening_count"] = totalOpenings;

        if (thinSolid != null)
        {
            desc["is_thin_solid"] = true;
            desc["thickness"] = thinSolid["thickness"];
        }
        if (obb != null) desc["obb_extents"] = obb;

        // Orientation vectors (look-at plane from OBB axes)
        var orientation = precomputedOrientation ?? ComputeObbOrientation(brep);
        if (orientation != null) desc["obb_orientation"] = orientation;

        if (centroid != null) desc["centroid"] = centroid;
        // Volume is rounded to one decimal; a failed computation gives 0, not absence.
        if (volume.HasValue) desc["volume"] = Math.Round(volume.Value, 1);

        return (desc, thinSolid, bvCutOpenings);
    }

    /// <summary>Standard descriptor adds normals, naked edges, openings, face groups.</summary>
    private static Dictionary<string, object> StandardBrepDescriptor(Brep brep)
    {
        var (fullObb, fullExtents, amp) = ComputeFullObbAndExtents(brep);
        var orientation = ExtractOrientationFromFullObb(fullObb);
        var vmp = brep.IsSolid ? ComputeVolumeMassProperties(brep) : null;
        return StandardBrepDescriptor(brep, fullExtents, orientation, amp, vmp);
    }

    /// <summary>Standard Brep descriptor built from already computed extents, orientation and mass properties.</summary>
    private static Dictionary<string, object> StandardBrepDescriptor(Brep brep, double[] obb,
        Dictionary<string, object> orientation, AreaMassProperties amp, VolumeMassProperties vmp)
    {
        var (desc, thinSolid, bvCutOpenings) = CompactBrepDescriptorCore(brep, obb, orientation, amp, vmp);

        // Dominant normal directions (top 4 by area, angle-bucketed)
        var normals = ComputeDominantNormals(brep);
        if (normals.Count > 0) desc["dominant_normals"] = normals;

        // Edge metrics
        var edgeCount = brep.Edges.Count;
        var nakedEdges = brep.Edges.Count(e => e.Valence == EdgeAdjacency.Naked);
        desc["edge_count"] = edgeCount;
        desc["naked_edges"] = nakedEdges;

        // Openings from inner loops + boolean-cut voids
        var openings = ExtractOpenings(brep);
        // Trim openings are listed first and void openings after, in the order each was detected.
        openings.AddRange(bvCutOpenings);
        if (openings.Count > 0) desc["openings"] = openings;

        // Face grouping by surface type with normals
        var faceGroups = ClassifyFaceGroups(brep);
        if (faceGroups.Count > 0) desc["face_groups"] = faceGroups;

        // Thin-solid details
        if (thinSolid != null) desc["wall_info"] = thinSolid;

        return desc;
    }

    /// <summary>Compact descriptor for a Curve.</summary>
    private static Dictionary<string, object> CompactCurveDescriptor(Curve curve)
    {
        var start = curve.PointAtStart;
        var end = curve.PointAtEnd;
        var isPlanar = curve.IsPlanar();

        // Type detection
        var curveType = GetCurveTypeName(curve);

        // Length
        var length = curve.GetLength();

        var desc = new Dictionary<string, object>
        {
            ["geometry_type"] = "curve",
            ["curve_type"] = curveType,
            ["length"] = Math.Round(length, 2),
            ["is_closed"] = curve.IsClosed,
            ["is_planar"] = isPlanar,
            ["degree"] = curve.Degree,
            ["point_count"] = curve.ToNurbsCurve()?.Points.Count ?? 0,
            ["domain"] = new[] { Math.Round(curve.Domain.T0, 4), Math.Round(curve.Domain.T1, 4) },
            ["start_point"] = new[]
            {
                Math.Round(start.X, 2), Math.Round(start.Y, 2),
                Math.Round(start.Z, 2)
            },
            ["end_point"] = new[]
            {
                Math.Round(end.X, 2), Math.Round(end.Y, 2),
                Math.Round(end.Z, 2)
            }
        };

        // Orientation from bounding box of planar closed curve
        var orientation = ComputeCurveOrientation(curve, isPlanar);
        if (orientation != null)
            desc["obb_orientation"] = orientation;

        return desc;
    }

    /// <summary>Standard descriptor for a Curve — same as the compact descriptor.</summary>
    private static Dictionary<string, object> StandardCurveDescriptor(Curve curve)
    {
        return CompactCurveDescriptor(curve);
    }

    /// <summary>
    /// For planar closed curves: build a Plane from curve.TryGetPlane and measure
    /// its bounding box in the plane's local frame. The longest in-plane axis gives
    /// a world-space direction vector.
    /// </summary>
    private static Dictionary<string, object> ComputeCurveOrientation(Curve curve, bool isPlanar)
    {
        // Only closed planar curves represent enclosed areas.
        if (!curve.IsClosed || !isPlanar) return null;

        // Try to get the plane the curve lies in
        if (!curve.TryGetPlane(out var plane)) return null;

        // Measure the bounding box of the curve in the plane's local frame.
        var bboxInPlane = curve.GetBoundingBox(plane);
        if (!bboxInPlane.IsValid) return null;

        // Pick the longest XY axis of the planar bounding box as the direction
        var spanX = Math.Abs(bboxInPlane.Diagonal.X);
        var spanY = Math.Abs(bboxInPlane.Diagonal.Y);
        // Ties favour the plane's X axis.
        var longestAxis = spanX >= spanY ? plane.XAxis : plane.YAxis;

        // Use world coordinates for the direction.
        var dirWorld = new[]
        {
            Math.Round(longestAxis.X, 6), Math.Round(longestAxis.Y, 6), Math.Round(longestAxis.Z, 6)
        };

        var canonical = CanonicalizeDirection(dirWorld);
        return new Dictionary<string, object>
        {
            ["longest_dir"] = canonical
        };
    }

    /// <summary>Get curve type name.</summary>
    private static string GetCurveTypeName(Curve curve)
    {
        if (curve is LineCurve) return "line";
        if (curve is PolylineCurve) return "polyline";
        if (curve is ArcCurve arc)
            return arc.Arc.IsCircle ? "circle" : "arc";
        if (curve is PolyCurve) return "polycurve";
        if (curve is NurbsCurve nurbs)
        {
            // Check if it's an ellipse
            if (nurbs.TryGetEllipse(out _))
                return "ellipse";
            return "nurbs";
        }
        return "other";
    }

    /// <summary>Compact descriptor for a Mesh.</summary>
    private static Dictionary<string, object> CompactMeshDescriptor(
        Mesh mesh, Dictionary<string, object> precomputedOrientation = null)
    {
        var desc = new Dictionary<string, object>
        {
            ["geometry_type"] = "mesh",
            ["vertex_count"] = mesh.Vertices.Count,
            ["face_count"] = mesh.Faces.Count,
            ["is_closed"] = mesh.IsClosed,
            ["disjoint_count"] = mesh.DisjointMeshCount
        };

        var orientation = precomputedOrientation ?? ComputeObbOrientation(mesh);
        if (orientation != null) desc["obb_orientation"] = orientation;

        return desc;
    }

    /// <summary>Standard descriptor for a Mesh.</summary>
    private static Dictionary<string, object> StandardMeshDescriptor(Mesh mesh)
    {
        var desc = CompactMeshDescriptor(mesh);

        // Normals info
        var hasNormals = mesh.Normals.Count > 0;
        var hasTextureCoords = mesh.TextureCoordinates.Count > 0;

        desc["has_normals"] = hasNormals;
        desc["has_texture_coords"] = hasTextureCoords;

        return desc;
    }

    // ═══════════════════════════════════════════════════════════════════════
    // Analysis internals
    // ═══════════════════════════════════════════════════════════════════════

    /// <summary>Extract inner loops as openings (windows/doors), with host face normal.</summary>
    private static List<Dictionary<string, object>> ExtractOpenings(Brep brep)
    {
        var openings = new List<Dictionary<string, object>>();

        foreach (var face in brep.Faces)
        {
            if (face.Loops.Count <= 1) continue;

            foreach (var loop in face.Loops)
            {
                if (loop.LoopType != BrepLoopType.Inner) continue;

                var opBbox = BoundingBox.Empty;
                foreach (var trim in loop.Trims)
                {
                    var edge = trim.Edge;
                    if (edge?.EdgeCurve == null) continue;
                    // Edge curves give world-space bounds of the opening; trims lacking an edge
                    // are skipped.
                    opBbox.Union(edge.EdgeCurve.GetBoundingBox(false));
                }

                if (!opBbox.IsValid) continue;

                var center = opBbox.Center;
                var diag = opBbox.Diagonal;

                // Host face normal at opening center — ensures the search band
                // is perpendicular to the wall regardless of building orientation
                face.ClosestPoint(center, out var u, out var v);
                var hostNormal = face.NormalAt(u, v);
                // Reported size is the two largest spans of the opening, largest first, measured in
                // a plane through its centre that faces along the host normal.
                if (hostNormal.IsValid && OpeningDetector.LoopBoxInPlane(loop, new Plane(center, hostNormal)) is { IsValid: true } planeBbox)
                    diag = planeBbox.Diagonal;
                var size = SortedAbsDescending(diag.X, diag.Y, diag.Z);

                var entry = new Dictionary<string, object>
                {
                    ["center"] = RoundPoint(center),
                    ["size"] = new[] { Math.Round(size[0], 1), Math.Round(size[1], 1) },
                    ["loop_edge_count"] = loop.Trims.Count,
                    ["source"] = "trim"
                };

                if (hostNormal.IsValid)
                {
                    entry["host_face_normal"] = new[]
                    {
                        Math.Round(hostNormal.X, 3), Math.Round(hostNormal.Y, 3), Math.Round(hostNormal.Z, 3)
                    };
                }

                openings.Add(entry);
            }
        }

        return openings;
    }

    // ═══════════════════════════════════════════════════════════════════════
    // Boolean-cut void detection
    // ═══════════════════════════════════════════════════════════════════════

    /// <summary>
    /// A face that may be part of a void cut-boundary, carrying its centroid and bbox.
    /// </summary>
    private readonly record struct VoidCandidate(Point3d Centroid, BoundingBox Bbox, double Area, BrepFace Face);

    /// <summary>
    /// Detect openings created by a boolean cut — no trim loops exist in either Brep.
    ///
    /// The dominant normal is taken from the thin-solid plane normal when available,
    /// otherwise from the planar face group with the largest area. A void cut face is
    /// a planar face perpendicular to the dominant normal, with Brep on both sides of
    /// its plane, whose area is smaller than the largest face parallel to it. An
    /// opening = connected cluster of such void faces. The cluster bbox defines the
    /// cutter's footprint = opening bbox.
    /// Clusters whose footprint is below a size tolerance in both directions are dropped.
    /// </summary>
    private static List<Dictionary<string, object>> DetectBooleanCutOpenings(
        Brep brep, Dictionary<string, object> thinSolid)
    {
        // Fewer than four faces cannot hold the planar faces this search needs, so no void
        // openings are reported.
        if (brep.Faces.Count < 4)
            return new List<Dictionary<string, object>>();

        var dominantNormal = ResolveDominantNormal(brep, thinSolid);
        if (!dominantNormal.IsValid)
            return new List<Dictionary<string, object>>();

        // Collect faces that look like void cut-boundaries: normal perpendicular
        // to the dominant axis, and area smaller than the largest face in the
        // parallel group.
        var candidates = CollectVoidCandidateFaces(brep, dominantNormal);
        if (candidates.Count == 0)
            return new List<Dictionary<string, object>>();

        // Cluster candidates by bbox overlap (with small tolerance).
        var clusters = ClusterCandidatesSpatially(candidates, brep);

        // Convert each cluster to a window-opening dict.
        var openings = new List<Dictionary<string, object>>();
        var brepBbox = brep.GetBoundingBox(false);
        // The minimum footprint is 2% of the Brep diagonal but never more than 1.0, e.g. a
        // diagonal of 20 gives 0.4 and a diagonal of 100 gives 1.0.
        var sizeTol = Math.Min(brepBbox.Diagonal.Length * 0.02, 1.0);

        foreach (var cluster in clusters)
        {
            var candidate = BuildOpeningFromCluster(cluster, dominantNormal, sizeTol);
            if (candidate != null)
                openings.Add(candidate);
        }

        return openings;
    }

    /// <summary>Pick the dominant plane normal — preferring the thin-solid plane normal when available.</summary>
    private static Vector3d ResolveDominantNormal(Brep brep, Dictionary<string, object> thinSolid)
    {
        // Prefer the thin-solid plane normal.
        if (thinSolid?.TryGetValue("plane_normal", out var pn) == true
            && pn is double[] pnArr && pnArr.Length == 3)
        {
            var v = new Vector3d(pnArr[0], pnArr[1], pnArr[2]);
            if (v.IsValid && !v.IsTiny(1e-9))
            {
                v.Unitize();
                return v;
            }
        }

        // Fallback: pick the normal of the planar face group with the largest area.
        return DeriveDominantNormalFromFaces(brep);
    }

    /// <summary>Derive the dominant plane normal from the PlaneSurface face group with the largest accumulated area.</summary>
    private static Vector3d DeriveDominantNormalFromFaces(Brep brep)
    {
        var planeNormals = new List<(Vector3d normal, double area)>();

        foreach (var face in brep.Faces)
        {
            if (face.UnderlyingSurface() is not PlaneSurface) continue;

            var amp = AreaMassProperties.Compute(face);
            if (amp == null || amp.Area <= 0) continue;

            if (!face.ClosestPoint(amp.Centroid, out var u, out var v)) continue;
            var normal = face.NormalAt(u, v);
            if (!normal.IsValid) continue;
            normal.Unitize();

            // Accumulate by angular proximity (within ~5°)
            var placed = false;
            for (var i = 0; i < planeNormals.Count; i++)
            {
                var dot = Math.Abs(normal * planeNormals[i].normal);
                // 0.087 radians is about 5°; the absolute value puts opposite-facing normals in
                // the same group, so both sides of a wall add up together.
                if (dot > Math.Cos(0.087))
                {
                    planeNormals[i] = (planeNormals[i].normal, planeNormals[i].area + amp.Area);
                    placed = true;
                    break;
                }
            }
            if (!placed)
                planeNormals.Add((normal, amp.Area));
        }

        if (planeNormals.Count == 0)
            return Vector3d.Unset;

        // The group with the largest accumulated area gives the dominant normal.
        var best = planeNormals[0];
        for (var i = 1; i < planeNormals.Count; i++)
        {
            // Ties keep the earlier group, so the first face seen decides among equal areas.
            if (planeNormals[i].area > best.area)
                best = planeNormals[i];
        }
        return best.normal;
    }

    /// <summary>Collect planar faces perpendicular to the dominant axis, with Brep on both sides of their plane, whose area is smaller than the largest face parallel to it.</summary>
    private static List<VoidCandidate> CollectVoidCandidateFaces(Brep brep, Vector3d dominantNormal)
    {
        var candidates = new List<VoidCandidate>();
        var parallelAreas = new List<double>();

        foreach (var face in brep.Faces)
        {
            if (face.UnderlyingSurface() is not PlaneSurface) continue;

            var amp = AreaMassProperties.Compute(face);
            if (amp == null || amp.Area <= 0) continue;

            if (!face.ClosestPoint(amp.Centroid, out var u, out var v)) continue;
            var normal = face.NormalAt(u, v);
            if (!normal.IsValid) continue;
            normal.Unitize();

            var absDot = Math.Abs(normal * dominantNormal);

            // Perpendicular to the dominant axis — possible void cut face.
            if (absDot < 0.1)
            {
                // The wall's own outer sides, such as its top or ends, are not sides of a cut.
                if (OpeningDetector.IsOuterSide(brep, amp.Centroid, normal)) continue;

                // Its size is checked later against the parallel group.
                var bbox = face.GetBoundingBox(false);
                if (bbox.IsValid)
                    candidates.Add(new VoidCandidate(amp.Centroid, bbox, amp.Area, face));
                continue;
            }

            // Parallel to the dominant axis — track its area for the size comparison.
            if (absDot > 0.9)
                parallelAreas.Add(amp.Area);
        }

        // Without a parallel face there is no reference size, so every candidate is rejected.
        if (candidates.Count == 0 || parallelAreas.Count == 0)
            return new List<VoidCandidate>();

        // The largest parallel face is the reference size for perpendicular faces.
        var largestParallel = 0.0;
        foreach (var a in parallelAreas)
            if (a > largestParallel) largestParallel = a;

        // Keep only perpendicular faces smaller than the reference
        var filtered = new List<VoidCandidate>();
        foreach (var c in candidates)
        {
            if (c.Area < largestParallel)
                filtered.Add(c);
        }
        
        return filtered;
    }

    /// <summary>Cluster void candidates whose bounding boxes overlap (within 1% of Brep diagonal).</summary>
    private static List<List<VoidCandidate>> ClusterCandidatesSpatially(
        List<VoidCandidate> candidates, Brep brep)
    {
        var brepDiag = brep.GetBoundingBox(false).Diagonal.Length;
        // Boxes are inflated by 1% of the Brep diagonal so faces that touch or nearly touch end up
        // in one cluster.
        var tol = brepDiag * 0.01;

        var assigned = new bool[candidates.Count];
        var clusters = new List<List<VoidCandidate>>();

        for (var i = 0; i < candidates.Count; i++)
        {
            // Each candidate joins exactly one cluster; clusters are transitive, so chains of
            // touching faces merge even if the ends do not overlap.
            if (assigned[i]) continue;
            var cluster = new List<VoidCandidate> { candidates[i] };
            assigned[i] = true;

            // BFS frontier expansion
            for (var ci = 0; ci < cluster.Count; ci++)
            {
                var inflatedBbox = cluster[ci].Bbox;
                inflatedBbox.Inflate(tol);

                for (var j = 0; j < candidates.Count; j++)
                {
                    if (assigned[j]) continue;
                    if (GeometryHelper.BboxOverlaps(inflatedBbox, candidates[j].Bbox))
                    {
                        cluster.Add(candidates[j]);
                        assigned[j] = true;
                    }
                }
            }

            clusters.Add(cluster);
        }

        return clusters;
    }

    /// <summary>Convert a void candidate cluster into an opening dict with center + size.</summary>
    private static Dictionary<string, object> BuildOpeningFromCluster(
        List<VoidCandidate> cluster, Vector3d dominantNormal, double minDim)
    {
        var clusterBbox = BoundingBox.Empty;
        foreach (var c in cluster)
            clusterBbox.Union(c.Bbox);

        if (!clusterBbox.IsValid)
            return null;

        var center = clusterBbox.Center;

        // Project the cluster bounding box onto two in-wall axes perpendicular
        // to the dominant normal.

        var horizAxis = Vector3d.ZAxis;
        var extentAlongHoriz = Vector3d.CrossProduct(dominantNormal, horizAxis);
        if (extentAlongHoriz.IsTiny(1e-9))
        {
            horizAxis = Vector3d.YAxis;
            extentAlongHoriz = Vector3d.CrossProduct(dominantNormal, horizAxis);
        }
        extentAlongHoriz.Unitize();
        // The vertical axis is horizontal × normal, so the two in-wall axes and the normal form a
        // right-handed frame.
        var extentAlongVert = Vector3d.CrossProduct(extentAlongHoriz, dominantNormal);
        extentAlongVert.Unitize();

        var minP = double.MaxValue;
        var maxP = double.MinValue;
        var minQ = double.MaxValue;
        var maxQ = double.MinValue;
        // Each face is boxed in the wall's own frame, so projecting those corners measures the
        // faces themselves, also when the wall is not aligned with X or Y.
        foreach (var corner in cluster.SelectMany(c => new Box(new Plane(center, extentAlongHoriz, extentAlongVert), c.Face).GetCorners()))
        {
            var rel = corner - center;
            var p = rel * extentAlongHoriz;
            var q = rel * extentAlongVert;
            if (p < minP) minP = p;
            if (p > maxP) maxP = p;
            if (q < minQ) minQ = q;
            if (q > maxQ) maxQ = q;
        }

        var footprintW = maxP - minP;
        var footprintH = maxQ - minQ;
        // A cluster is dropped only when both sides are below the minimum, so a long, narrow
        // footprint is kept.
        if (footprintW < minDim && footprintH < minDim) return null;

        // Report the opening footprint as [larger, smaller].
        var wallSize = footprintW >= footprintH
            ? new[] { Math.Round(footprintW, 1), Math.Round(footprintH, 1) }
            : new[] { Math.Round(footprintH, 1), Math.Round(footprintW, 1) };

        var op = new Dictionary<string, object>
        {
            ["center"] = RoundPoint(center),
            ["size"] = wallSize,
            ["source"] = "void"
        };

        if (dominantNormal.IsValid)
        {
            op["host_face_normal"] = new[]
            {
                Math.Round(dominantNormal.X, 3), Math.Round(dominantNormal.Y, 3), Math.Round(dominantNormal.Z, 3)
            };
        }

        return op;
    }

    /// <summary>Classify faces by surface type with area grouping.</summary>
    private static List<Dictionary<string, object>> ClassifyFaceGroups(Brep brep)
    {
        var groups = new Dictionary<string, FaceGroupAccumulator>();

        foreach (var face in brep.Faces)
        {
            var surface = face.UnderlyingSurface();
            var amp = AreaMassProperties.Compute(face);
            var area = amp?.Area ?? 0;
            var innerLoopCount = Math.Max(0, face.Loops.Count - 1);

            string groupKey;
            string surfaceTypeName;
            Vector3d? faceNormal = null;

            if (surface is PlaneSurface)
            {
                // Determine normal direction bucket via centroid parameters, then evaluate the normal
                if (amp != null && face.ClosestPoint(amp.Centroid, out var u, out var v))
                {
                    var normal = face.NormalAt(u, v);
                    if (normal.IsValid)
                    {
                        faceNormal = normal;
                        groupKey = $"planar_{BucketNormal(normal)}";
                    }
                    else
                    {
                        groupKey = "planar_unknown";
                    }
                }
                else
                {
                    groupKey = "planar_unknown";
                }
                surfaceTypeName = "planar";
            }
            else
            {
                surfaceTypeName = ClassifySurfaceType(surface);
                groupKey = surfaceTypeName;
            }

            if (!groups.TryGetValue(groupKey, out var acc))
            {
                acc = new FaceGroupAccumulator(surfaceTypeName);
                groups[groupKey] = acc;
            }

            acc.Area += area;
            acc.Count++;
            acc.OpeningCount += innerLoopCount;

            // Track weighted normal sum for planar faces with a valid normal
            if (faceNormal.HasValue) acc.NormalSum += faceNormal.Value * area;
            // Only faces that contributed a normal count toward this area, so groups with no valid
            // normal emit none.
            acc.TotalNormalArea += faceNormal.HasValue ? area : 0;
        }

        // Sort by area descending, emit one descriptor per group.
        return groups.Values
            .OrderByDescending(g => g.Area)
            .Select(g =>
            {
                var fg = new Dictionary<string, object>
                {
                    ["type"] = g.SurfaceType,
                    ["area"] = Math.Round(g.Area, 1),
                    ["count"] = g.Count
                };

                // A group whose normals cancel out exactly has a zero sum, which cannot be unitized,
                // so it gets no normal.
                if (g.SurfaceType == "planar" && g.TotalNormalArea > 0)
                {
                    var unitNormal = g.NormalSum;
                    if (unitNormal.Unitize())
                        fg["normal"] = new[]
                        {
                            Math.Round(unitNormal.X, 3), Math.Round(unitNormal.Y, 3), Math.Round(unitNormal.Z, 3)
                        };
                }

                if (g.OpeningCount > 0)
                {
                    fg["has_openings"] = true;
                    fg["opening_count"] = g.OpeningCount;
                }

                return fg;
            })
            .ToList();
    }

    /// <summary>Classify a surface into type name.</summary>
    private static string ClassifySurfaceType(Surface surface)
    {
        // RevSurface is reported as cylindrical for any profile revolved around an axis, not only
        // true cylinders.
        if (surface is RevSurface) return "cylindrical";
        if (surface is NurbsSurface) return "freeform";
        // Other surface types are named from their class name with "surface" removed, e.g.
        // SumSurface becomes "sum".
        return surface.GetType().Name.ToLowerInvariant().Replace("surface", "");
    }

    /// <summary>Mutable accumulator for face grouping.</summary>
    private sealed class FaceGroupAccumulator
    {
        public string SurfaceType { get; }
        public double Area { get; set; }
        public int Count { get; set; }
        public int OpeningCount { get; set; }
        public Vector3d NormalSum { get; set; } = Vector3d.Zero;
        public double TotalNormalArea { get; set; }

        public FaceGroupAccumulator(string surfaceType) => SurfaceType = surfaceType;
    }

    /// <summary>
    /// Detect thin-solid geometry: solid with 2 large near-parallel faces
    /// whose distance is small relative to the overall dimensions.
    /// Returns thickness and plane normal direction.
    /// </summary>
    private static Dictionary<string, object> DetectThinSolid(Brep brep, double[] obbExtents,
        AreaMassProperties precomputedAmp = null)
    {
        // Must be a closed solid with at most 100 faces and known OBB extents
        if (!brep.IsSolid || brep.Faces.Count > 100 || obbExtents == null || obbExtents.Length < 3) return null;

        // Collect all PlaneSurface faces with normals, origins, and areas
        var planeFaces = new List<(Vector3d normal, Plane plane, double area)>();
        foreach (var face in brep.Faces)
        {
            if (face.UnderlyingSurface() is not PlaneSurface ps) continue;
            if (!ps.TryGetPlane(out var plane)) continue;
            var amp = AreaMassProperties.Compute(face);
            if (amp == null) continue;
            face.ClosestPoint(amp.Centroid, out var u, out var v);
            var normal = face.NormalAt(u, v);
            if (!normal.IsValid) continue;
            planeFaces.Add((normal, plane, amp.Area));
        }

        if (planeFaces.Count < 2) return null;

        var totalSurfaceArea = precomputedAmp?.Area ?? AreaMassProperties.Compute(brep)?.Area ?? 0;
        if (totalSurfaceArea <= 0) return null;

        // Find the two largest near-parallel faces (anti-parallel normals)
        var pairArea = 0.0;
        var maxDist = 0.0;
        var planeNormal = Vector3d.Unset;

        for (var i = 0; i < planeFaces.Count; i++)
        {
            for (var j = i + 1; j < planeFaces.Count; j++)
            {
                // Require anti-parallel normals (can't be same plane — thin solid has 2 distinct outer faces)
                var dot = planeFaces[i].normal * planeFaces[j].normal;
                // A dot of -0.95 or less means the normals point roughly opposite, within about
                // 18°; faces facing the same way never pair.
                if (dot > -0.95) continue;

                var combinedArea = planeFaces[i].area + planeFaces[j].area;
                // Among anti-parallel pairs, only the one with the largest combined area is kept;
                // its distance is the thickness, whether or not it is the smallest.
                if (combinedArea <= pairArea) continue;

                // The distance is measured from one plane to the other plane's origin, which is
                // exact only when the planes are parallel.
                var dist = Math.Abs(planeFaces[i].plane.DistanceTo(planeFaces[j].plane.Origin));
                pairArea = combinedArea;
                maxDist = dist;
                // The normal of the larger face of the pair is reported, so the sign depends on
                // which side is larger.
                planeNormal = planeFaces[i].area >= planeFaces[j].area
                    ? planeFaces[i].normal
                    : planeFaces[j].normal;
            }
        }

        if (pairArea <= 0) return null;

        // Thin-solid test: two large faces must cover most of total surface area
        // AND be separated by a distance that's small relative to the longest
        // OBB extent.
        var areaCoverage = pairArea / totalSurfaceArea;
        // Extents are sorted descending, so index 0 is the longest OBB side.
        var primaryDim = obbExtents[0];
        var thicknessRatio = primaryDim > 0 ? maxDist / primaryDim : 1;

        // Both tests must pass: the pair must cover at least half the total surface area, and the
        // thickness must be under 15% of the longest side, e.g. 0.3 thick on a 5.0 wall gives
        // 0.06.
        if (areaCoverage < 0.5 || thicknessRatio >= 0.15) return null;

        var info = new Dictionary<string, object>
        {
            ["thickness"] = Math.Round(maxDist, 1),
            ["plane_normal"] = new[] { Math.Round(planeNormal.X, 3), Math.Round(planeNormal.Y, 3), Math.Round(planeNormal.Z, 3) }
        };

        // Merge OBB extents (already computed during brep descriptor generation)
        info["width"] = obbExtents[0];
        info["height"] = obbExtents[1];

        return info;
    }

    /// <summary>Sort three values by absolute value descending.</summary>
    private static double[] SortedAbsDescending(double x, double y, double z)
    {
        var arr = new[] { Math.Abs(x), Math.Abs(y), Math.Abs(z) };
        Array.Sort(arr);
        Array.Reverse(arr);
        return arr;
    }

    /// <summary>Round a Point3d to 1 decimal.</summary>
    private static double[] RoundPoint(Point3d pt)
        => new[] { Math.Round(pt.X, 1), Math.Round(pt.Y, 1), Math.Round(pt.Z, 1) };

    // ═══════════════════════════════════════════════════════════════════════
    // Significant-face extraction
    // ═══════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Extract up to 20 significant planar faces (sorted by area, largest first)
    /// from a GeometryBase.
    /// Returns null for non-planar / non-Brep geometry.
    /// </summary>
    public static List<Dictionary<string, object>> ComputeSignificantFaces(GeometryBase geometry)
    {
        var brep = geometry switch
        {
            Brep b => b,
            Extrusion ext => ext.ToBrep(),
            _ => null
        };
        if (brep is null || brep.Faces.Count == 0) return null;
        // Breps without any planar face return null rather than an empty list.
        if (brep.Faces.All(f => f.UnderlyingSurface() is not PlaneSurface)) return null;

        // Extract planar faces with area and centroid
        var planarFaces = new List<(Point3d origin, Vector3d normal, double area)>();
        foreach (var face in brep.Faces)
        {
            if (face.UnderlyingSurface() is not PlaneSurface) continue;
            var amp = AreaMassProperties.Compute(face);
            if (amp is null || amp.Area <= 0) continue;
            if (!face.ClosestPoint(amp.Centroid, out var u, out var v)) continue;
            var normal = face.NormalAt(u, v);
            if (!normal.IsValid) continue;

            planarFaces.Add((amp.Centroid, normal, amp.Area));
        }

        if (planarFaces.Count == 0) return null;

        return planarFaces
            .OrderByDescending(f => f.area)
            .Take(MaxSignificantFaces)
            .Select(f => new Dictionary<string, object>
            {
                ["origin"] = new[] { Math.Round(f.origin.X, 2), Math.Round(f.origin.Y, 2), Math.Round(f.origin.Z, 2) },
                ["normal"] = new[] { Math.Round(f.normal.X, 6), Math.Round(f.normal.Y, 6), Math.Round(f.normal.Z, 6) },
                ["area"] = Math.Round(f.area, 2)
            })
            .ToList();
    }

    // ═══════════════════════════════════════════════════════════════════════
    // Block instance resolution
    // ═══════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Computes the cardinal OBB axis offset for a block definition.
    ///
    /// Flattens the definition's geometry in its local frame, computes its OBB,
    /// takes the OBB's longest direction and measures its angle in the XY plane
    /// from the +X axis. Returns the offset in [0, 180).
    ///
    /// Returns null if the definition has no usable geometry or the longest
    /// direction is vertical.
    /// </summary>
    public static double? ComputeDefinitionAxisOffset(InstanceDefinition def)
    {
        var (brep, mesh) = GetDefinitionGeometry(def);

        // Compute the OBB from the definition's geometry.
        Dictionary<string, object> fullObb = null;
        if (brep != null)
            fullObb = ComputeFullObbFromBrep(brep);
        else if (mesh != null)
            fullObb = ComputeFullObbFromMesh(mesh);

        // Extract orientation (longest OBB direction, canonicalized)
        var orientation = ExtractOrientationFromFullObb(fullObb);
        if (orientation == null) return null;

        // longest_dir is a normalized [x, y, z] direction vector
        var longestDir = orientation["longest_dir"] as double[];
        if (longestDir == null || longestDir.Length < 2) return null;

        var dx = longestDir[0];
        var dy = longestDir[1];

        // A longest direction with no XY component is vertical and has no angle in plan, so no
        // offset is reported.
        if (Math.Abs(dx) < 1e-9 && Math.Abs(dy) < 1e-9) return null;

        var angleRad = Math.Atan2(dy, dx);
        var angleDeg = angleRad * 180.0 / Math.PI;
        // Atan2 gives (-180, 180]; folding by 180 treats a direction and its reverse as one axis,
        // e.g. -30° becomes 150° and exactly 180° becomes 0°, so the result stays in [0, 180).
        if (angleDeg < 0) angleDeg += 180;
        if (angleDeg >= 180) angleDeg -= 180;

        return angleDeg;
    }

    /// <summary>Extract Brep or Mesh geometry from instance definition (flattening nested blocks).</summary>
    private static (Brep brep, Mesh mesh) GetDefinitionGeometry(InstanceDefinition def)
    {
        var breps = new List<Brep>();
        var meshes = new List<Mesh>();

        CollectDefinitionGeometry(def, Transform.Identity, breps, meshes, 0);

        return JoinCollectedGeometry(breps, meshes);
    }

    /// <summary>Recursively flatten block definition, handling nested block instances.</summary>
    private static void CollectDefinitionGeometry(InstanceDefinition def, Transform xform,
        List<Brep> breps, List<Mesh> meshes, int depth)
    {
        // Nesting deeper than ten levels is ignored, so a block that contains itself cannot
        // recurse forever.
        if (depth > 10) return; // infinite recursion guard

        foreach (var rhObj in def.GetObjects())
        {
            var g = rhObj.Geometry;
            switch (g)
            {
                case Brep brep:
                {
                    // Duplicates are transformed so the definition's stored geometry is never
                    // changed.
                    var transformed = brep.DuplicateBrep();
                    if (!xform.IsIdentity)
                        transformed.Transform(xform);
                    breps.Add(transformed);
                    break;
                }
                // ToBrep already returns a new Brep, so it is transformed in place without a
                // further copy.
                case Extrusion ext when ext.ToBrep() is { } extBrep:
                {
                    if (!xform.IsIdentity)
                        extBrep.Transform(xform);
                    breps.Add(extBrep);
                    break;
                }
                case Mesh mesh:
                {
                    var transformed = mesh.DuplicateMesh();
                    if (!xform.IsIdentity)
                        transformed.Transform(xform);
                    meshes.Add(transformed);
                    break;
                }
                case InstanceReferenceGeometry iref:
                {
                    // Nested block instance — recurse with accumulated transform
                    var doc = RhinoDoc.ActiveDoc;
                    // Nested definitions are looked up in the active document, so results depend
                    // on which document is active.
                    var nestedDef = doc?.InstanceDefinitions.FindId(iref.ParentIdefId);
                    if (nestedDef == null || nestedDef.IsDeleted) break;

                    var combined = xform.IsIdentity
                        ? iref.Xform
                        : xform * iref.Xform;
                    CollectDefinitionGeometry(nestedDef, combined, breps, meshes, depth + 1);
                    break;
                }
            }
        }
    }

    /// <summary>Generate compact descriptor for a block instance.</summary>
    private static Dictionary<string, object> CompactInstanceDescriptor(InstanceObject inst,
        Dictionary<string, object> precomputedFullObb = null)
    {
        var (brep, mesh) = GetInstanceGeometry(inst);
        var orientation = ExtractOrientationFromFullObb(precomputedFullObb);

        if (brep != null)
        {
            Dictionary<string, object> desc;

            // Pre-extract extents from FullObb for compact descriptor
            var extents = ExtractExtentsFromFullObb(precomputedFullObb);
            // Extents are derived only from the OBB, so both tests are true together; the branch
            // decides whether the OBB is reused or computed again.
            if (precomputedFullObb != null || extents != null)
            {
                var (d, _, _) = CompactBrepDescriptorCore(brep, extents, orientation);
                desc = d;
            }
            else
            {
                desc = CompactBrepDescriptor(brep, orientation);
            }

            desc["is_block_instance"] = true;
            desc["definition_name"] = inst.InstanceDefinition.Name;
            return desc;
        }

        if (mesh != null)
        {
            var desc = CompactMeshDescriptor(mesh, orientation);
            desc["is_block_instance"] = true;
            desc["definition_name"] = inst.InstanceDefinition.Name;
            return desc;
        }

        return null;
    }

    /// <summary>Extract Brep or Mesh geometry from instance (handling nested blocks).</summary>
    internal static (Brep brep, Mesh mesh) GetInstanceGeometry(InstanceObject inst)
    {
        var breps = new List<Brep>();
        var meshes = new List<Mesh>();

        CollectDefinitionGeometry(inst.InstanceDefinition, inst.InstanceXform, breps, meshes, 0);

        return JoinCollectedGeometry(breps, meshes);
    }

    private static (Brep brep, Mesh mesh) JoinCollectedGeometry(List<Brep> breps, List<Mesh> meshes)
    {
        // Breps take priority: once any Brep is found, the meshes in the same block are ignored.
        if (breps.Count > 0)
        {
            if (breps.Count == 1)
                return (breps[0], null);

            // Breps are joined at a tolerance of 0.01; when several pieces remain only the first
            // is used, and when joining fails the first input Brep is used.
            var joined = Brep.JoinBreps(breps, 0.01);
            return (joined is { Length: > 0 } ? joined[0] : breps[0], null);
        }

        if (meshes.Count > 0)
        {
            if (meshes.Count == 1)
                return (null, meshes[0]);

            // Meshes are appended without welding, so the combined mesh keeps each part's vertices
            // separate.
            var combinedMesh = new Mesh();
            foreach (var m in meshes)
                combinedMesh.Append(m);
            return (null, combinedMesh);
        }

        return (null, null);
    }

    // ═══════════════════════════════════════════════════════════════════════
    // OBB orientation extraction
    // ═══════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Compute look-at orientation vectors for standalone geometry (Brep, Extrusion, Mesh).
    /// Curves use their own <see cref="ComputeCurveOrientation"/> method.
    /// </summary>
    public static Dictionary<string, object> ComputeObbOrientation(GeometryBase geometry)
    {
        return ExtractOrientationFromFullObb(ComputeFullObb(geometry));
    }

    /// <summary>
    /// Compute look-at orientation vectors for block instances.
    /// Flattens nested block geometry and derives orientation from the OBB.
    /// </summary>
    public static Dictionary<string, object> ComputeObbOrientation(RhinoObject obj)
    {
        if (obj is InstanceObject instance)
        {
            var (brep, mesh) = GetInstanceGeometry(instance);
            if (brep != null) return ExtractOrientationFromFullObb(ComputeFullObbFromBrep(brep));
            if (mesh != null) return ExtractOrientationFromFullObb(ComputeFullObbFromMesh(mesh));
            return null;
        }
        return ComputeObbOrientation(obj.Geometry);
    }

    /// <summary>Extract 3-element sorted OBB extents from precomputed OBB data (descending).</summary>
    private static double[] ExtractExtentsFromFullObb(Dictionary<string, object> full)
    {
        if (full == null) return null;
        var halfExtents = full["half_extents"] as double[];
        if (halfExtents == null || halfExtents.Length < 3) return null;
        // Half extents are doubled to full lengths before rounding, so the result matches the
        // extents from ComputeFullObbAndExtents, both largest first.
        var extents = new[] { Math.Round(halfExtents[0] * 2, 1), Math.Round(halfExtents[1] * 2, 1), Math.Round(halfExtents[2] * 2, 1) };
        Array.Sort(extents);
        Array.Reverse(extents);
        return extents;
    }

    /// <summary>Build orientation dict from precomputed OBB data.</summary>
    internal static Dictionary<string, object> ExtractOrientationFromFullObb(Dictionary<string, object> full)
    {
        if (full == null) return null;
        var axes = full["axes"] as double[][];
        var halfExtents = full["half_extents"] as double[];
        if (axes == null || halfExtents == null || axes.Length < 3 || halfExtents.Length < 3)
            return null;

        // Ties prefer the lower index, so a cube-like box with equal half extents always reports
        // its first axis as longest.
        var longestIdx = halfExtents[0] >= halfExtents[1] && halfExtents[0] >= halfExtents[2] ? 0
            : halfExtents[1] >= halfExtents[2] ? 1 : 2;
        var longestDir = CanonicalizeDirection(axes[longestIdx]);

        return new Dictionary<string, object>
        {
            ["longest_dir"] = longestDir,
            ["axes"] = axes
        };
    }

    private static double[] CanonicalizeDirection(double[] dir)
    {
        // Shorter arrays are returned unchanged rather than indexed past their end.
        if (dir.Length < 3) return dir;
        int domIdx = 0;
        double domAbs = Math.Abs(dir[0]);
        for (int i = 1; i < 3; i++)
        {
            var a = Math.Abs(dir[i]);
            if (a > domAbs) { domAbs = a; domIdx = i; }
        }
        // Flipping so the largest-magnitude component is non-negative makes a direction and its
        // reverse produce the same output, e.g. [-0.8, 0.6, 0] becomes [0.8, -0.6, 0].
        if (dir[domIdx] >= 0) return dir;
        return new[] { -dir[0], -dir[1], -dir[2] };
    }

    // ═══════════════════════════════════════════════════════════════════════
    // Full OBB helpers
    // ═══════════════════════════════════════════════════════════════════════

    /// <summary>Compute full OBB descriptor for a Brep, Extrusion or Mesh; other geometry yields null.</summary>
    public static Dictionary<string, object> ComputeFullObb(GeometryBase geometry)
    {
        var brep = geometry switch
        {
            Brep brepDirect => brepDirect,
            Extrusion extOnly when extOnly.ToBrep() is { } extBrep => extBrep,
            _ => null
        };
        return brep != null ? ComputeFullObbFromBrep(brep) : geometry switch
        {
            Mesh meshHandler => ComputeFullObbFromMesh(meshHandler),
            _ => null
        };
    }

    /// <summary>Compute full OBB descriptor for a RhinoObject (handles InstanceObject block resolution).</summary>
    public static Dictionary<string, object> ComputeFullObb(RhinoObject obj)
    {
        if (obj is InstanceObject instance)
        {
            var (brep, mesh) = GetInstanceGeometry(instance);
            return brep switch
            {
                { } brepHandler => ComputeFullObbFromBrep(brepHandler),
                _ => mesh switch
                {
                    { } meshHandler => ComputeFullObbFromMesh(meshHandler),
                    _ => null
                }
            };
        }
        return ComputeFullObb(obj.Geometry);
    }

    /// <summary>Full OBB descriptor for Brep: center, axes, half_extents.</summary>
    private static Dictionary<string, object> ComputeFullObbFromBrep(Brep brep)
    {
        var (result, _, _) = ComputeFullObbAndExtents(brep);
        return result;
    }

    /// <summary>Full OBB descriptor for Mesh: center, axes, half_extents from a principal-plane-aligned Box.</summary>
    private static Dictionary<string, object> ComputeFullObbFromMesh(Mesh mesh)
    {
        try
        {
            if (mesh.Vertices.Count == 0) return null;

            // Face normals are recomputed so every face index has an entry; this modifies the mesh
            // passed in.
            mesh.FaceNormals.ComputeFaceNormals();

            var faceData = new List<FaceNormalArea>(mesh.Faces.Count);
            for (var i = 0; i < mesh.Faces.Count; i++)
            {
                var normal = mesh.FaceNormals[i];
                if (!normal.IsValid) continue;

                var face = mesh.Faces[i];
                var area = face.IsTriangle
                    ? TriangleArea(mesh.Vertices[face.A], mesh.Vertices[face.B], mesh.Vertices[face.C])
                    : QuadArea(mesh.Vertices[face.A], mesh.Vertices[face.B], mesh.Vertices[face.C], mesh.Vertices[face.D]);
                if (area <= 0) continue;

                faceData.Add(new FaceNormalArea(new Vector3d(normal.X, normal.Y, normal.Z), area));
            }

            // When no face has a usable normal and positive area, a world-aligned box of the
            // bounding box is reported instead of a principal-plane box.
            if (faceData.Count == 0)
            {
                var bbox = mesh.GetBoundingBox(true);
                if (!bbox.IsValid) return null;
                var box = new Box(bbox);
                return box.IsValid ? FormatObb(box) : null;
            }

            var centroid = ComputeMeshCentroid(mesh);
            var basePlane = BuildPrincipalPlaneFromFaceData(centroid, faceData, mesh);
            // The box is fitted by measuring the mesh's bounding box in the principal plane, so
            // its extents follow that frame rather than the world axes.
            var bestBox = new Box(basePlane, mesh.GetBoundingBox(basePlane));

            return bestBox.IsValid ? FormatObb(bestBox) : null;
        }
        catch
        {
            return null;
        }
    }

    private static Plane BuildPrincipalPlaneFromFaceData(Point3d centroid, List<FaceNormalArea> faceData, Mesh mesh)
    {
        var normal = FindDominantDirection(faceData);
        if (!normal.IsValid || normal.IsTiny(1e-9)) normal = Vector3d.ZAxis;
        normal.Unitize();

        var inPlane = FindPrimaryInPlaneDirectionFromMesh(mesh, normal);
        if (!inPlane.IsValid || inPlane.IsTiny(1e-9)) inPlane = FindPerpendicularAxis(normal);
        inPlane.Unitize();

        var third = Vector3d.CrossProduct(normal, inPlane);
        if (!third.IsValid || third.IsTiny(1e-9)) third = FindPerpendicularAxis(normal);
        third.Unitize();

        // Recomputing the in-plane axis from the other two makes all three axes mutually
        // perpendicular even when the chosen edge was not exactly perpendicular to the normal.
        inPlane = Vector3d.CrossProduct(third, normal);
        if (!inPlane.IsValid || inPlane.IsTiny(1e-9)) inPlane = FindPerpendicularAxis(normal);
        inPlane.Unitize();

        return new Plane(centroid, inPlane, third);
    }

    private static Vector3d FindPrimaryInPlaneDirectionFromMesh(Mesh mesh, Vector3d normal)
    {
        var bestDir = Vector3d.Unset;
        var bestLen = 0.0;
        var edges = mesh.TopologyEdges;
        for (var i = 0; i < edges.Count; i++)
        {
            var edge = edges.EdgeLine(i);
            var dir = edge.Direction;
            var inPlane = dir - (dir * normal) * normal;
            var len = inPlane.Length;
            // Mesh topology edges follow the same rule as Brep edges: first longest projected edge
            // wins and near-zero projections are skipped.
            if (len <= bestLen || len < 1e-6) continue;
            inPlane.Unitize();
            bestDir = inPlane;
            bestLen = len;
        }
        return bestLen > 0 ? bestDir : Vector3d.Unset;
    }

    /// <summary>Mesh centroid from area mass properties, falling back to the bounding box center.</summary>
    private static Point3d ComputeMeshCentroid(Mesh mesh)
    {
        var areaProps = AreaMassProperties.Compute(mesh);
        if (areaProps != null) return areaProps.Centroid;

        var bbox = mesh.GetBoundingBox(true);
        return bbox.IsValid ? bbox.Center : Point3d.Origin;
    }

    private static double TriangleArea(Point3f a, Point3f b, Point3f c)
    {
        var ab = new Vector3d(b.X - a.X, b.Y - a.Y, b.Z - a.Z);
        var ac = new Vector3d(c.X - a.X, c.Y - a.Y, c.Z - a.Z);
        return Vector3d.CrossProduct(ab, ac).Length * 0.5;
    }

    private static double QuadArea(Point3f a, Point3f b, Point3f c, Point3f d)
    {
        // Split quad into two triangles: a-b-c and a-c-d
        return TriangleArea(a, b, c) + TriangleArea(a, c, d);
    }

    private readonly record struct FaceNormalArea(Vector3d Normal, double Area);

    /// <summary>Convert Box to compact descriptor dict (center, axes, half_extents).</summary>
    private static Dictionary<string, object> FormatObb(Box box)
    {
        var c = box.Center;
        var plane = box.Plane;
        return new Dictionary<string, object>
        {
            ["center"] = new[] { Math.Round(c.X, 2), Math.Round(c.Y, 2), Math.Round(c.Z, 2) },
            ["axes"] = new double[][]
            {
                new[] { Math.Round(plane.XAxis.X, 6), Math.Round(plane.XAxis.Y, 6), Math.Round(plane.XAxis.Z, 6) },
                new[] { Math.Round(plane.YAxis.X, 6), Math.Round(plane.YAxis.Y, 6), Math.Round(plane.YAxis.Z, 6) },
                new[] { Math.Round(plane.ZAxis.X, 6), Math.Round(plane.ZAxis.Y, 6), Math.Round(plane.ZAxis.Z, 6) }
            },
            ["half_extents"] = new[]
            {
                Math.Round(box.X.Length / 2, 2),
                Math.Round(box.Y.Length / 2, 2),
                Math.Round(box.Z.Length / 2, 2)
            }
        };
    }

    /// <summary>
    /// Compute the full OBB descriptor, its sorted extents (descending) and the area mass
    /// properties of a Brep. Falls back to world-aligned extents when the OBB cannot be built.
    /// </summary>
    internal static (Dictionary<string, object> fullObb, double[] extents, AreaMassProperties amp) ComputeFullObbAndExtents(Brep brep)
    {
        try
        {
            var amp = AreaMassProperties.Compute(brep);
            // Without area mass properties there is no centroid to place the plane at, so only
            // world-aligned extents are returned and orientation is unavailable.
            if (amp == null) return (null, FallbackObbExtents(brep), null);

            var faceData = CollectFaceNormalsAndAreas(brep);
            var basePlane = BuildPrincipalPlane(brep, amp.Centroid, faceData);
            var box = new Box(basePlane, brep);
            if (!box.IsValid) return (null, FallbackObbExtents(brep), null);

            var fullObb = FormatObb(box);
            // These are full lengths rounded to 0.1 and sorted descending, e.g. a 5.04 × 0.2 × 3
            // box gives [5.0, 3.0, 0.2].
            var extents = new[] { Math.Round(box.X.Length, 1), Math.Round(box.Y.Length, 1), Math.Round(box.Z.Length, 1) };
            Array.Sort(extents);
            Array.Reverse(extents);
            return (fullObb, extents, amp);
        }
        catch
        {
            return (null, FallbackObbExtents(brep), null);
        }
    }

    /// <summary>Face normals at the parameter midpoint, weighted by parameter-domain size.</summary>
    private static List<FaceNormalArea> CollectFaceNormalsAndAreas(Brep brep)
    {
        var faceData = new List<FaceNormalArea>(brep.Faces.Count);
        foreach (var face in brep.Faces)
        {
            var uDomain = face.Domain(0);
            var vDomain = face.Domain(1);
            var normal = face.NormalAt(uDomain.Mid, vDomain.Mid);
            if (!normal.IsValid) continue;

            // The weight is the square root of the parameter-domain area, not the true face area;
            // it ranks faces only approximately when parameterisation differs from geometry.
            var weight = Math.Sqrt(Math.Abs(uDomain.Length * vDomain.Length));
            if (!double.IsFinite(weight) || weight <= 0) continue;

            faceData.Add(new FaceNormalArea(normal, weight));
        }
        return faceData;
    }

    private static Plane BuildPrincipalPlane(Brep brep, Point3d centroid, List<FaceNormalArea> faceData)
    {
        var normal = FindDominantDirection(faceData);
        if (!normal.IsValid || normal.IsTiny(1e-9)) normal = Vector3d.ZAxis;
        normal.Unitize();

        var inPlane = FindPrimaryInPlaneDirection(brep, normal);
        if (!inPlane.IsValid || inPlane.IsTiny(1e-9)) inPlane = FindPerpendicularAxis(normal);
        inPlane.Unitize();

        var third = Vector3d.CrossProduct(normal, inPlane);
        if (!third.IsValid || third.IsTiny(1e-9)) third = FindPerpendicularAxis(normal);
        third.Unitize();

        // Same re-orthogonalisation as for meshes: the edge direction was projected, but rounding
        // can leave it slightly off the normal, and Plane needs orthogonal axes.
        inPlane = Vector3d.CrossProduct(third, normal);
        if (!inPlane.IsValid || inPlane.IsTiny(1e-9)) inPlane = FindPerpendicularAxis(normal);
        inPlane.Unitize();

        // The plane's Z axis is inPlane × third, which points along the dominant normal, so the
        // box is aligned with the largest face.
        return new Plane(centroid, inPlane, third);
    }

    /// <summary>Normal of the face with the largest weight; Z axis when none is usable.</summary>
    private static Vector3d FindDominantDirection(List<FaceNormalArea> faceData)
    {
        if (faceData.Count == 0) return Vector3d.ZAxis;

        var largest = faceData.OrderByDescending(fd => fd.Area).First();
        var normal = largest.Normal;
        if (!normal.IsValid || normal.IsTiny(1e-9)) return Vector3d.ZAxis;

        normal.Unitize();
        return normal;
    }

    /// <summary>Longest edge direction projected into the plane perpendicular to the normal.</summary>
    private static Vector3d FindPrimaryInPlaneDirection(Brep brep, Vector3d normal)
    {
        var bestDir = Vector3d.Unset;
        var bestLen = 0.0;
        foreach (var edge in brep.Edges)
        {
            var curve = edge.EdgeCurve;
            if (curve == null) continue;

            var dir = curve is LineCurve line
                ? line.Line.Direction
                : curve.PointAtEnd - curve.PointAtStart;
            var inPlane = dir - (dir * normal) * normal;
            var len = inPlane.Length;
            // Only strictly longer projected edges replace the current best, so among equal
            // lengths the first edge wins; edges almost parallel to the normal (under 1e-6) are
            // ignored.
            if (len <= bestLen || len < 1e-6) continue;
            inPlane.Unitize();
            bestDir = inPlane;
            bestLen = len;
        }
        return bestLen > 0 ? bestDir : Vector3d.Unset;
    }

    private static Vector3d FindPerpendicularAxis(Vector3d axis)
    {
        // X is used as the reference unless the axis is within about 26° of X (|dot| ≥ 0.9), where
        // the cross product would be too short, so Y is used instead.
        var reference = Math.Abs(axis * Vector3d.XAxis) < 0.9 ? Vector3d.XAxis : Vector3d.YAxis;
        var perpendicular = Vector3d.CrossProduct(axis, reference);
        perpendicular.Unitize();
        return perpendicular;
    }

    /// <summary>World-aligned bounding box extents, sorted descending.</summary>
    private static double[] FallbackObbExtents(Brep brep)
    {
        var bbox = brep.GetBoundingBox(true);
        if (!bbox.IsValid) return null;

        var diag = bbox.Diagonal;
        var extents = new[]
        {
            Math.Round(Math.Abs(diag.X), 1), Math.Round(Math.Abs(diag.Y), 1), Math.Round(Math.Abs(diag.Z), 1)
        };
        Array.Sort(extents);
        Array.Reverse(extents);
        return extents;
    }

    internal static VolumeMassProperties ComputeVolumeMassProperties(Brep brep)
    {
        try
        {
            return VolumeMassProperties.Compute(brep);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Volume centroid for solids, area centroid otherwise (rounded to 1 decimal).</summary>
    private static double[] ComputeCentroid(Brep brep, bool isSolid,
        AreaMassProperties precomputedAmp = null, VolumeMassProperties precomputedVmp = null)
    {
        try
        {
            if (isSolid)
            {
                // A solid whose volume properties fail falls back to the area centroid.
                var vmp = precomputedVmp ?? VolumeMassProperties.Compute(brep);
                if (vmp != null) return RoundPoint(vmp.Centroid);
            }

            var amp = precomputedAmp ?? AreaMassProperties.Compute(brep);
            if (amp != null) return RoundPoint(amp.Centroid);
        }
        catch
        {
            // Mass properties can fail on degenerate geometry
        }
        return null;
    }

    private static double ComputeVolume(Brep brep, VolumeMassProperties precomputedVmp = null)
    {
        try
        {
            var vmp = precomputedVmp ?? VolumeMassProperties.Compute(brep);
            return vmp?.Volume ?? 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>Top 4 bucketed normal directions by area, each as [x, y, z, percent of total area].</summary>
    private static List<double[]> ComputeDominantNormals(Brep brep)
    {
        var buckets = new Dictionary<string, (Vector3d sum, double area)>();
        var totalArea = 0.0;

        foreach (var face in brep.Faces)
        {
            var amp = AreaMassProperties.Compute(face);
            if (amp == null) continue;

            var faceArea = amp.Area;
            // The total includes faces whose normal could not be evaluated, so the percentages can
            // add up to less than 100.
            totalArea += faceArea;

            if (!face.ClosestPoint(amp.Centroid, out var u, out var v)) continue;
            var normal = face.NormalAt(u, v);
            if (!normal.IsValid) continue;

            var key = BucketNormal(normal);
            if (buckets.TryGetValue(key, out var existing))
                buckets[key] = (existing.sum + normal * faceArea, existing.area + faceArea);
            else
                buckets[key] = (normal * faceArea, faceArea);
        }

        if (totalArea <= 0) return new List<double[]>();

        var top = buckets
            .OrderByDescending(kv => kv.Value.area)
            .Take(4)
            .ToList();

        var result = new List<double[]>();
        foreach (var kv in top)
        {
            var dir = kv.Value.sum;
            if (!dir.Unitize()) continue;
            var percent = (int)Math.Round(100.0 * kv.Value.area / totalArea);
            // Buckets that round below 1% are left out, so fewer than four entries may be
            // returned.
            if (percent < 1) continue;
            result.Add(new double[] { Math.Round(dir.X, 3), Math.Round(dir.Y, 3), Math.Round(dir.Z, 3), percent });
        }
        return result;
    }

    /// <summary>Bucket a normal into up / down / vertical / sloped_{degrees}.</summary>
    private static string BucketNormal(Vector3d n)
    {
        var absZ = Math.Abs(n.Z);
        // Normals within about 18° of straight up or down count as up or down; within about 3° of
        // horizontal count as vertical.
        if (absZ > 0.95) return n.Z > 0 ? "up" : "down";
        if (absZ < 0.05) return "vertical";

        // The label is the slope angle from horizontal rounded to whole degrees, e.g. |Z| = 0.5
        // gives sloped_30.
        var slopeDeg = (int)Math.Round(Math.Asin(absZ) * 180.0 / Math.PI);
        return $"sloped_{slopeDeg}";
    }

    /// <summary>True when the bounding box is taller than it is wide in both X and Y.</summary>
    public static bool IsVerticallyOriented(Brep brep)
    {
        var bbox = brep.GetBoundingBox(false);
        if (!bbox.IsValid) return false;

        var diag = bbox.Diagonal;
        // All three must hold: height must exceed both the X span and the Y span; equal spans
        // count as not vertical.
        return Math.Abs(diag.Z) > Math.Max(Math.Abs(diag.X), Math.Abs(diag.Y));
    }
}
