/*
 * Turns Rhino geometry and document objects into string-keyed dictionaries that summarize shape
 * properties. There are two tiers, Compact and Standard, and Standard adds keys onto the Compact
 * result. The RhinoObject overloads handle block instances and resolve hatch pattern names, then
 * defer to the GeometryBase overloads, which dispatch on runtime type; extrusions and surfaces are
 * converted to temporary Breps and described through the Brep path. The Brep path computes
 * oriented-box extents and mass properties once and shares them with the thin-solid, opening and
 * centroid steps; internal overloads accept these precomputed. Mass-property failures become
 * omitted keys, logged warnings or a zero volume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace DalnoRel.Server.Ops
{
    /// <summary>
    /// Builds geometry descriptor dictionaries from Rhino geometry.
    /// Descriptors summarize geometry properties for AI analysis.
    /// </summary>
    /// <note>Each geometry kind has a Compact and a Standard descriptor. Both share one core; the Standard
    /// variant adds detail keys on top of the Compact result (for breps: edge_count, naked_edges, openings,
    /// wall_info; for meshes: has_normals, has_texture_coords; for SubDs: edge_count; for point clouds:
    /// has_normals, has_colors).</note>
    public static class DescriptorBuilder
    {
        /// <summary>
        /// Cap on annotation text, counted in UTF-16 chars by string.Length. Longer text keeps its
        /// first 200 chars and gets TextTruncationMarker appended, so the result can exceed 200
        /// chars.
        /// </summary>
        private const int MaxAnnotationTextLength = 200;
        private const string TextTruncationMarker = "…[truncated]";

        // ---------------------------------------------------------------------
        // Compact entry points
        // ---------------------------------------------------------------------
        public static Dictionary<string, object> CompactDescriptor(GeometryBase geometry, int lengthDecimals, double tol, string hatchPatternName)
        {
            // Type checks run in order and the first match wins. Extrusion is tested before
            // Surface because RhinoCommon's Extrusion derives from Surface; with the order
            // reversed, extrusions would take the surface path and be reported as "surface".
            if (geometry is Brep brep)
                return CompactBrepDescriptor(brep, lengthDecimals, tol);
            // The converted Brep is disposed when the using block ends, after the descriptor has
            // been built from it. A failed conversion yields null rather than a partial
            // dictionary.
            if (geometry is Extrusion extrusion)
            {
                // Convert to a Brep and reuse the Brep path.
                using (var extBrep = extrusion.ToBrep())
                    return extBrep != null ? CompactBrepDescriptor(extBrep, lengthDecimals, tol) : null;
            }
            if (geometry is Curve curve) return CompactCurveDescriptor(curve, lengthDecimals);
            if (geometry is Mesh mesh) return CompactMeshDescriptor(mesh, lengthDecimals, tol);
            if (geometry is AnnotationBase annotation) return AnnotationDescriptor(annotation);
            // A text dot gets only its type here; its text comes from AnnotationText.
            if (geometry is TextDot) return new Dictionary<string, object> { ["geometry_type"] = "text_dot" };
            if (geometry is SubD subd) return CompactSubDDescriptor(subd, lengthDecimals, tol);
            if (geometry is Point point) return PointDescriptor(point, lengthDecimals);
            if (geometry is PointCloud cloud) return CompactPointCloudDescriptor(cloud, lengthDecimals, tol);
            // A hatch needs a pattern name from the caller; a null name makes
            // RequireHatchPatternName throw ArgumentException, not return a descriptor without the
            // key.
            if (geometry is Hatch hatch) return CompactHatchDescriptor(hatch, lengthDecimals, RequireHatchPatternName(hatchPatternName));
            if (geometry is Surface surface) return CompactSurfaceDescriptor(surface, lengthDecimals, tol);
            // Geometry types not matched above produce null, so callers must handle a missing
            // descriptor.
            return null;
        }

        /// <summary>
        /// Instances are checked first so that they are described through their definition
        /// geometry. For every other object, the hatch pattern name is resolved from the object and
        /// passed down; it is null for non-hatches, which the non-hatch paths ignore.
        /// </summary>
        public static Dictionary<string, object> CompactDescriptor(RhinoObject obj, int lengthDecimals, double tol)
        {
            if (obj is InstanceObject inst)
                return CompactInstanceDescriptor(inst, lengthDecimals, tol);
            return CompactDescriptor(obj.Geometry, lengthDecimals, tol, HatchPatternNameOf(obj));
        }

        /// <summary>Internal Compact overload with per-object memoization hooks:
        /// <paramref name="precomputedRawExtents"/> skips the OBB recompute, and
        /// <paramref name="precomputedAmp"/> / <paramref name="precomputedVmp"/> skip the per-Brep mass
        /// property computes. When no extents are supplied, the plain Brep path computes everything itself.</summary>
        internal static Dictionary<string, object> CompactDescriptor(RhinoObject obj, int lengthDecimals, double tol,
            double[] precomputedRawExtents, AreaMassProperties precomputedAmp = null,
            VolumeMassProperties precomputedVmp = null)
        {
            // The precomputed path is chosen only by the extents array. Passing precomputedAmp or
            // precomputedVmp without extents still takes the plain path, which ignores them and
            // computes its own.
            bool memoized = precomputedRawExtents != null;
            var lengthDecimalsCapture = lengthDecimals;
            var tolCapture = tol;
            var ampCapture = precomputedAmp;
            var vmpCapture = precomputedVmp;
            if (obj is InstanceObject inst)
                return CompactInstanceDescriptor(inst, lengthDecimalsCapture, tolCapture);
            // A null extrusion conversion returns nothing inside this block and falls through to
            // the general overload at the end, which tries the conversion again.
            if (obj.Geometry is Extrusion extrusion)
            {
                using (var b = extrusion.ToBrep())
                    if (b is not null) return memoized
                        ? CompactBrepDescriptorCore(b, lengthDecimalsCapture, tolCapture, precomputedRawExtents, ampCapture, vmpCapture).Item1
                        : CompactBrepDescriptor(b, lengthDecimalsCapture, tolCapture);
            }
            else if (obj.Geometry is Brep brep)
            {
                // With precomputed values, only the first tuple item of the core is kept; the
                // thin-solid and opening parts matter only to the Standard tier.
                return memoized
                    ? CompactBrepDescriptorCore(brep, lengthDecimalsCapture, tolCapture, precomputedRawExtents, ampCapture, vmpCapture).Item1
                    : CompactBrepDescriptor(brep, lengthDecimalsCapture, tolCapture);
            }
            // Meshes reuse supplied extents; a null array makes CompactMeshDescriptor compute them
            // itself. Mesh mass properties are never taken from the precomputed arguments.
            if (obj.Geometry is Mesh mesh) return CompactMeshDescriptor(mesh, lengthDecimalsCapture, tolCapture, precomputedRawExtents);
            return CompactDescriptor(obj.Geometry, lengthDecimalsCapture, tolCapture, HatchPatternNameOf(obj));
        }

        // ---------------------------------------------------------------------
        // Standard entry points
        // ---------------------------------------------------------------------
        public static Dictionary<string, object> StandardDescriptor(GeometryBase geometry, int lengthDecimals, double tol, string hatchPatternName)
        {
            // Same dispatch order as CompactDescriptor, and for the same reasons; only the
            // per-type builders differ.
            if (geometry is Brep brep)
                return StandardBrepDescriptor(brep, lengthDecimals, tol);
            if (geometry is Extrusion extrusion)
            {
                // Convert to a Brep and reuse the Brep path (mirrors CompactDescriptor).
                using (var extBrep = extrusion.ToBrep())
                    return extBrep != null ? StandardBrepDescriptor(extBrep, lengthDecimals, tol) : null;
            }
            if (geometry is Curve curve) return StandardCurveDescriptor(curve, lengthDecimals);
            if (geometry is Mesh mesh) return StandardMeshDescriptor(mesh, lengthDecimals, tol);
            if (geometry is AnnotationBase annotation) return AnnotationDescriptor(annotation);
            if (geometry is TextDot) return new Dictionary<string, object> { ["geometry_type"] = "text_dot" };
            if (geometry is SubD subd) return StandardSubDDescriptor(subd, lengthDecimals, tol);
            if (geometry is Point point) return PointDescriptor(point, lengthDecimals);
            if (geometry is PointCloud cloud) return StandardPointCloudDescriptor(cloud, lengthDecimals, tol);
            if (geometry is Hatch hatch) return StandardHatchDescriptor(hatch, lengthDecimals, RequireHatchPatternName(hatchPatternName));
            if (geometry is Surface surface) return StandardSurfaceDescriptor(surface, lengthDecimals, tol);
            return null;
        }

        /// <summary>
        /// Instances get the Compact instance descriptor in this tier as well, so they never carry
        /// Standard-only keys.
        /// </summary>
        public static Dictionary<string, object> StandardDescriptor(RhinoObject obj, int lengthDecimals, double tol)
        {
            if (obj is InstanceObject inst)
                return CompactInstanceDescriptor(inst, lengthDecimals, tol);
            return StandardDescriptor(obj.Geometry, lengthDecimals, tol, HatchPatternNameOf(obj));
        }

        internal static Dictionary<string, object> StandardDescriptor(RhinoObject obj, int lengthDecimals, double tol,
            double[] precomputedRawExtents, AreaMassProperties precomputedAmp = null,
            VolumeMassProperties precomputedVmp = null)
        {
            // As in the Compact overload, only a non-null extents array selects the precomputed
            // path.
            bool memoized = precomputedRawExtents != null;
            var lengthDecimalsCapture = lengthDecimals;
            var tolCapture = tol;
            var ampCapture = precomputedAmp;
            var vmpCapture = precomputedVmp;
            if (obj is InstanceObject inst)
                return CompactInstanceDescriptor(inst, lengthDecimalsCapture, tolCapture);
            if (obj.Geometry is Extrusion extrusion)
            {
                // As in the Compact overload, a null conversion falls through to the general
                // overload at the end.
                using (var b = extrusion.ToBrep())
                    if (b is not null) return memoized
                        ? SpillStandardBrepCore(b, lengthDecimalsCapture, tolCapture, precomputedRawExtents, ampCapture, vmpCapture)
                        : StandardBrepDescriptor(b, lengthDecimalsCapture, tolCapture);
            }
            else if (obj.Geometry is Brep brep)
            {
                return memoized
                    ? SpillStandardBrepCore(brep, lengthDecimalsCapture, tolCapture, precomputedRawExtents, ampCapture, vmpCapture)
                    : StandardBrepDescriptor(brep, lengthDecimalsCapture, tolCapture);
            }

            // Built as Compact plus mesh detail rather than via StandardMeshDescriptor, because
            // that method cannot take precomputed extents.
            if (obj.Geometry is Mesh mesh)
                return AttachStandardMeshDetail(CompactMeshDescriptor(mesh, lengthDecimalsCapture, tolCapture, precomputedRawExtents), mesh);
            return StandardDescriptor(obj.Geometry, lengthDecimalsCapture, tolCapture, HatchPatternNameOf(obj));
        }

        // ---------------------------------------------------------------------
        // Brep: shared core + Standard detail
        // ---------------------------------------------------------------------
        private static Dictionary<string, object> CompactBrepDescriptor(Brep brep, int lengthDecimals, double tol)
        {
            // Compute the full OBB (which yields the raw extents) once and reuse those extents for the
            // thin-solid / opening detectors.
            var (_, rawObbExtents, amp) = ObbComputer.ComputeFullObbAndExtents(brep, lengthDecimals, tol, Log.Warn);
            // Volume properties are computed only for solids. The area properties come from the
            // OBB computation, so neither the centroid nor the thin-solid check needs to compute
            // them again.
            var vmp = brep.IsSolid ? ComputeVolumeMassProperties(brep) : null;
            return CompactBrepDescriptorCore(brep, lengthDecimals, tol, rawObbExtents, amp, vmp).Item1;
        }

        /// <summary>Compact brep core that reuses the raw OBB extents. Returns the compact base dictionary,
        /// the raw thin-solid descriptor (null if not a thin solid), and the boolean-cut opening list
        /// so the Standard wrapper can attach them without re-detecting.</summary>
        private static (Dictionary<string, object> result, Dictionary<string, object> thinSolid, List<Dictionary<string, object>> booleanOpenings)
            CompactBrepDescriptorCore(Brep brep, int lengthDecimals, double tol, double[] rawObbExtents,
                AreaMassProperties precomputedAmp = null, VolumeMassProperties precomputedVmp = null)
        {
            // IsSolid is read once and reused for the centroid and volume choices.
            var isSolid = brep.IsSolid;
            var faceCount = brep.Faces.Count;
            // A face's first loop is its outer boundary and each further loop is a hole. A face
            // with 3 loops contributes 2; Math.Max keeps a face with no loops from contributing
            // -1.
            var holeCount = brep.Faces.Sum(f => Math.Max(0, f.Loops.Count - 1));

            // Solids take the volume centroid and other Breps the area centroid; see
            // ComputeCentroid.
            var centroid = ComputeCentroid(brep, isSolid, lengthDecimals, precomputedAmp, precomputedVmp);
            // Volume is only attempted for solids. ComputeVolume returns a plain double, so for
            // any solid the value is present, even when the computation failed and returned 0.0.
            double? volume = isSolid ? ComputeVolume(brep, precomputedVmp) : null;

            // Must run before opening detection, because its result is passed to
            // DetectBooleanCutOpenings; a null result means the Brep is not treated as a thin
            // solid.
            var thinSolid = FaceAnalyzer.DetectThinSolid(brep, rawObbExtents, lengthDecimals, tol, precomputedAmp);

            // Boolean-cut opening detection is shared by both tiers; the Standard wrapper reuses the result.
            var booleanOpenings = OpeningDetector.DetectBooleanCutOpenings(brep, thinSolid, lengthDecimals);
            // Example: one face with 3 loops, other faces with 1 loop, and one boolean-cut opening
            // gives holeCount 2 and totalOpenings 3.
            var totalOpenings = holeCount + booleanOpenings.Count;
            // has_openings / opening_count include boolean-cut openings so that thin walls without inner
            // loops still report their cuts.
            var hasOpenings = totalOpenings > 0;
            // Computed by FaceAnalyzer from the Brep and stored unchanged.
            var isVerticallyOriented = FaceAnalyzer.IsVerticallyOriented(brep);

            var result = new Dictionary<string, object>
            {
                ["geometry_type"] = "brep",
                ["is_solid"] = isSolid,
                ["face_count"] = faceCount,
                ["has_openings"] = hasOpenings,
                ["is_vertically_oriented"] = isVerticallyOriented
            };
            // opening_count is present only when has_openings is true; with no openings the key is
            // omitted rather than set to 0.
            if (hasOpenings) result["opening_count"] = totalOpenings;
            if (thinSolid != null)
            {
                result["is_thin_solid"] = true;
                // Requires the thin-solid dictionary to carry a "thickness" key; the Dictionary
                // indexer throws KeyNotFoundException if it does not.
                result["thickness"] = thinSolid["thickness"];
            }
            // Rotation-invariant extents instead of the world bounding box.
            if (rawObbExtents != null)
                result["obb_extents"] = ObbComputer.RoundExtents(rawObbExtents, lengthDecimals, tol);
            // The centroid is omitted when ComputeCentroid returned null after failures.
            if (centroid != null) result["centroid"] = centroid;
            // Volume goes through RoundMeasure, while the centroid and extents use their own
            // rounding helpers.
            if (volume.HasValue) result["volume"] = WireNumeric.RoundMeasure(volume.Value, lengthDecimals);

            return (result, thinSolid, booleanOpenings);
        }

        /// <summary>
        /// Computes the same inputs as CompactBrepDescriptor, but keeps the whole core tuple so the
        /// thin-solid and boolean-opening results can be reused instead of detected again.
        /// </summary>
        private static Dictionary<string, object> StandardBrepDescriptor(Brep brep, int lengthDecimals, double tol)
        {
            // Routes through the same core as CompactBrepDescriptor, then adds the Standard detail.
            var (_, rawObbExtents, amp) = ObbComputer.ComputeFullObbAndExtents(brep, lengthDecimals, tol, Log.Warn);
            // As in the Compact path, volume properties are computed only for solid Breps.
            var vmp = brep.IsSolid ? ComputeVolumeMassProperties(brep) : null;
            var compact = CompactBrepDescriptorCore(brep, lengthDecimals, tol, rawObbExtents, amp, vmp);
            AttachStandardBrepDetail(compact.result, brep, compact.thinSolid, compact.booleanOpenings, lengthDecimals);
            return compact.result;
        }

        /// <summary>Standard brep descriptor built from precomputed OBB extents and mass properties.</summary>
        private static Dictionary<string, object> SpillStandardBrepCore(Brep brep, int lengthDecimals, double tol,
            double[] rawObbExtents, AreaMassProperties precomputedAmp, VolumeMassProperties precomputedVmp)
        {
            // Same as StandardBrepDescriptor, but it uses the caller's OBB extents and mass
            // properties and computes none of them itself.
            var compact = CompactBrepDescriptorCore(brep, lengthDecimals, tol, rawObbExtents, precomputedAmp, precomputedVmp);
            AttachStandardBrepDetail(compact.result, brep, compact.thinSolid, compact.booleanOpenings, lengthDecimals);
            return compact.result;
        }

        /// <summary>
        /// Mutates the Compact dictionary in place; it must receive the thin-solid and
        /// boolean-opening results from the same core call so the two tiers agree.
        /// </summary>
        private static void AttachStandardBrepDetail(
            Dictionary<string, object> result,
            Brep brep,
            Dictionary<string, object> thinSolid,
            List<Dictionary<string, object>> booleanOpenings,
            int lengthDecimals)
        {
            result["edge_count"] = brep.Edges.Count;
            // Counts edges that border only one face; a closed solid Brep would report 0.
            result["naked_edges"] = brep.Edges.Count(e => e.Valence == EdgeAdjacency.Naked);

            // The returned list is extended with the boolean-cut openings, so openings lists
            // extracted loop openings first and boolean-cut ones after them.
            var openings = OpeningDetector.ExtractOpenings(brep, lengthDecimals);
            openings.AddRange(booleanOpenings);
            // The openings key is omitted when both sources are empty.
            if (openings.Count > 0) result["openings"] = openings;

            // wall_info is the same thin-solid dictionary whose thickness was already copied into
            // the Compact keys.
            if (thinSolid != null)
                result["wall_info"] = thinSolid;
        }

        // ---------------------------------------------------------------------
        // Curve descriptors
        // ---------------------------------------------------------------------
        private static Dictionary<string, object> CompactCurveDescriptor(Curve curve, int lengthDecimals)
        {
            var startPoint = curve.PointAtStart;
            var endPoint = curve.PointAtEnd;
            // Computed once and shared with ComputeCurveOrientation, so planarity is not tested
            // twice.
            var isPlanar = curve.IsPlanar();

            // Curve descriptors have no tier difference; StandardCurveDescriptor returns this
            // result unchanged.
            var result = new Dictionary<string, object>
            {
                ["geometry_type"] = "curve",
                ["curve_type"] = GetCurveTypeName(curve),
                ["length"] = WireNumeric.Round(curve.GetLength(), lengthDecimals),
                ["is_closed"] = curve.IsClosed,
                ["is_planar"] = isPlanar,
                ["degree"] = curve.Degree,
                ["point_count"] = curve.ToNurbsCurve()?.Points.Count ?? 0,
                ["domain"] = new[] { WireNumeric.Round(curve.Domain.T0, 4), WireNumeric.Round(curve.Domain.T1, 4) },
                ["start_point"] = WireNumeric.Round(startPoint, lengthDecimals),
                ["end_point"] = WireNumeric.Round(endPoint, lengthDecimals)
            };

            var orientation = ComputeCurveOrientation(curve, isPlanar);
            // obb_orientation appears only for closed planar curves whose plane and bounding box
            // could be obtained.
            if (orientation != null) result["obb_orientation"] = orientation;

            return result;
        }

        // The Compact and Standard curve descriptors are identical.
        private static Dictionary<string, object> StandardCurveDescriptor(Curve curve, int lengthDecimals)
        {
            return CompactCurveDescriptor(curve, lengthDecimals);
        }

        private static Dictionary<string, object> ComputeCurveOrientation(Curve curve, bool isPlanar)
        {
            // Open or non-planar curves get no orientation; a preferred direction is only derived
            // within a curve's own plane.
            if (!curve.IsClosed || !isPlanar) return null;

            if (!curve.TryGetPlane(out var plane)) return null;

            // The box is measured in the curve plane's coordinates, so its diagonal's X and Y are
            // extents along plane.XAxis and plane.YAxis.
            var bb = curve.GetBoundingBox(plane);
            if (!bb.IsValid) return null;

            var diag = bb.Diagonal;
            var absX = Math.Abs(diag.X);
            var absY = Math.Abs(diag.Y);
            // Example: a diagonal of (4, 10, 0) gives absY > absX, so plane.YAxis is chosen. When
            // the two are equal, XAxis wins because the test uses >=.
            var horizontalDir = absX >= absY ? plane.XAxis : plane.YAxis;
            // The axis is rounded to 6 decimals before ObbComputer canonicalizes it, so nearly
            // equal directions produce the same output.
            var canonical = ObbComputer.CanonicalizeDirection(WireNumeric.Round(horizontalDir, 6));
            return new Dictionary<string, object> { ["longest_dir"] = canonical };
        }

        private static string GetCurveTypeName(Curve curve)
        {
            if (curve is LineCurve) return "line";
            if (curve is PolylineCurve) return "polyline";
            // A closed full arc reports "circle"; any partial arc reports "arc".
            if (curve is ArcCurve arc) return arc.Arc.IsCircle ? "circle" : "arc";
            if (curve is PolyCurve) return "polycurve";
            // Only NurbsCurve is tested for an ellipse shape; other curve classes that match none
            // of the checks fall to "other".
            if (curve is NurbsCurve nurbs)
            {
                // TryGetEllipse is identification-only and does not modify the document.
                if (nurbs.TryGetEllipse(out _)) return "ellipse";
                return "nurbs";
            }
            return "other";
        }

        // ---------------------------------------------------------------------
        // Mesh descriptors
        //   The Compact core owns vertex/face counts, closed/solid flags, disjoint count, OBB extents,
        //   centroid and volume; the Standard variant adds has_normals/has_texture_coords.
        // ---------------------------------------------------------------------
        private static Dictionary<string, object> CompactMeshDescriptor(Mesh mesh, int lengthDecimals, double tol,
            double[] precomputedRawExtents = null)
        {
            // Mirrors the Brep path's rotation-invariant OBB extents.
            double[] rawObbExtents = precomputedRawExtents ?? ObbComputer.RawObbExtentsFromMesh(mesh, Log.Warn);

            // Mesh solidity decides whether volume properties are computed; open meshes get an
            // area centroid and no volume.
            var isSolid = mesh.IsSolid;
            var volumeMp = isSolid ? ComputeVolumeMassProperties(mesh) : null;

            var result = new Dictionary<string, object>
            {
                ["geometry_type"] = "mesh",
                ["vertex_count"] = mesh.Vertices.Count,
                ["face_count"] = mesh.Faces.Count,
                ["is_closed"] = mesh.IsClosed,
                ["is_solid"] = isSolid,
                ["disjoint_count"] = mesh.DisjointMeshCount
            };

            // When extents are unavailable the obb_extents key is omitted rather than set to null.
            AttachObbExtents(result, rawObbExtents, lengthDecimals, tol);

            var centroid = ComputeMeshCentroid(mesh, isSolid, lengthDecimals, volumeMp);
            if (centroid != null) result["centroid"] = centroid;
            // volume is added only when the mesh is solid and the volume computation succeeded;
            // otherwise the key is absent.
            if (isSolid && volumeMp != null)
                result["volume"] = WireNumeric.RoundMeasure(volumeMp.Volume, lengthDecimals);

            return result;
        }

        /// <summary>
        /// Shared by the mesh and SubD paths, so extents are rounded the same way as in the Brep
        /// core.
        /// </summary>
        private static void AttachObbExtents(Dictionary<string, object> result, double[] rawExtents, int lengthDecimals, double tol)
        {
            if (rawExtents != null)
                result["obb_extents"] = ObbComputer.RoundExtents(rawExtents, lengthDecimals, tol);
        }

        private static Dictionary<string, object> StandardMeshDescriptor(Mesh mesh, int lengthDecimals, double tol)
        {
            // Passes null extents so the Compact core computes them from the mesh.
            return AttachStandardMeshDetail(CompactMeshDescriptor(mesh, lengthDecimals, tol, precomputedRawExtents: null), mesh);
        }

        /// <summary>
        /// Mutates and returns the same dictionary. The flags show only whether normal or
        /// texture-coordinate arrays are non-empty, not whether every vertex has one.
        /// </summary>
        private static Dictionary<string, object> AttachStandardMeshDetail(Dictionary<string, object> result, Mesh mesh)
        {
            result["has_normals"] = mesh.Normals.Count > 0;
            result["has_texture_coords"] = mesh.TextureCoordinates.Count > 0;
            return result;
        }

        // ---------------------------------------------------------------------
        // SubD descriptors
        //   The Compact core owns vertices/faces/IsSolid/OBB extents/centroid/volume; Standard adds edge_count.
        // ---------------------------------------------------------------------
        private static Dictionary<string, object> CompactSubDDescriptor(SubD subd, int lengthDecimals, double tol)
        {
            var resultCompact = new Dictionary<string, object>
            {
                ["geometry_type"] = "subd",
                ["vertex_count"] = subd.Vertices.Count,
                ["face_count"] = subd.Faces.Count,
                ["is_solid"] = subd.IsSolid
            };

            // The extents come from the SubD itself, while centroid and volume below come from a
            // temporary Brep.
            AttachObbExtents(resultCompact, ObbComputer.RawObbExtentsFromSubD(subd, Log.Warn), lengthDecimals, tol);

            // The area value is discarded here; only volume and centroid are reported for SubDs.
            var (volume, centroid, _) = ComputeSubDMassProperties(subd, lengthDecimals);
            if (centroid != null) resultCompact["centroid"] = centroid;
            // The volume is already rounded by ComputeSubDMassProperties, so it is stored as is.
            if (volume.HasValue) resultCompact["volume"] = volume.Value;

            return resultCompact;
        }

        private static Dictionary<string, object> StandardSubDDescriptor(SubD subd, int lengthDecimals, double tol)
        {
            // Builds on the Compact dictionary, adding only the edge count.
            var resultStandard = CompactSubDDescriptor(subd, lengthDecimals, tol);
            resultStandard["edge_count"] = subd.Edges.Count;
            return resultStandard;
        }

        /// <summary>Shared SubD mass-properties logic.
        ///
        /// The SubD is converted to a temporary Brep with the default conversion options, and mass properties
        /// are computed on that Brep, which is disposed afterwards.
        /// A failed conversion or area computation is reported as <c>SUBD_MASS_PROPERTIES_UNAVAILABLE</c>;
        /// unavailable values are returned as null so the caller can omit the keys.</summary>
        internal static (double? volume, double[] centroid, double? area) ComputeSubDMassProperties(SubD subd, int lengthDecimals)
        {
            // Declared outside the try so a throwing conversion and a null result both end up on
            // the same null check below.
            Brep brepFromSubD = null;
            try
            {
                brepFromSubD = subd.ToBrep(SubDToBrepOptions.Default);
            }
            catch
            {
                brepFromSubD = null;
            }

            // On a failed conversion all three values are null and nothing is disposed, because no
            // Brep exists.
            if (brepFromSubD == null)
            {
                Log.Warn(new PluginLogEvent("SUBD_MASS_PROPERTIES_UNAVAILABLE", new Dictionary<string, object>
                {
                    ["reason_code"] = "to_brep_failed",
                    ["face_count"] = subd.Faces.Count,
                    ["vertex_count"] = subd.Vertices.Count
                }));
                return (null, null, null);
            }

            try
            {
                var isSolid = brepFromSubD.IsSolid;
                // Volume properties are computed only when the converted Brep is solid; an open
                // SubD yields no volume.
                VolumeMassProperties volumeMp = isSolid
                    ? ComputeVolumeMassProperties(brepFromSubD)
                    : null;
                var result = ComputeAreaMassProperties(brepFromSubD);
                // A failed area computation is only logged; volume and centroid are still
                // returned, with the centroid coming from volume properties when the Brep is
                // solid.
                if (result == null)
                    Log.Warn(new PluginLogEvent("SUBD_MASS_PROPERTIES_UNAVAILABLE", new Dictionary<string, object>
                    {
                        ["reason_code"] = "area_mass_properties_failed",
                        ["face_count"] = subd.Faces.Count
                    }));
                var volume = isSolid && volumeMp != null
                    ? (double?)WireNumeric.RoundMeasure(volumeMp.Volume, lengthDecimals)
                    : null;
                // The area and volume properties just computed are reused, so the centroid does
                // not recompute them.
                var centroid = ComputeCentroid(brepFromSubD, isSolid, lengthDecimals, result, volumeMp);
                var area = result != null ? (double?)WireNumeric.RoundMeasure(result.Area, lengthDecimals) : null;
                return (volume, centroid, area);
            }
            finally
            {
                // The temporary Brep is disposed on every exit from this block, including
                // exceptions thrown while computing.
                brepFromSubD?.Dispose();
            }
        }

        /// <summary>
        /// Exceptions from the computation are reported as null, the same as a null result.
        /// </summary>
        private static AreaMassProperties ComputeAreaMassProperties(Brep brep)
        {
            try
            {
                return AreaMassProperties.Compute(brep);
            }
            catch
            {
                return null;
            }
        }

        // ---------------------------------------------------------------------
        // Point / PointCloud
        // ---------------------------------------------------------------------
        private static Dictionary<string, object> PointDescriptor(Point point, int lengthDecimals)
        {
            var loc = point.Location;
            return new Dictionary<string, object>
            {
                ["geometry_type"] = "point",
                ["location"] = WireNumeric.Round(loc, lengthDecimals)
            };
        }

        private static Dictionary<string, object> CompactPointCloudDescriptor(PointCloud cloud, int lengthDecimals, double tol)
        {
            // Compact tier surfaces extents from the cloud's bounding box. Standard adds has_normals/has_colors.
            var resultCompact = new Dictionary<string, object>
            {
                ["geometry_type"] = "point_cloud",
                ["point_count"] = cloud.Count
            };
            // The box is the cloud's world-aligned bounding box, not an oriented one, though it is
            // stored under obb_extents. A null result from ExtentsFromBoundingBox leaves the key
            // out.
            var ext = ObbComputer.ExtentsFromBoundingBox(cloud.GetBoundingBox(true), lengthDecimals, tol);
            if (ext != null) resultCompact["obb_extents"] = ext;
            return resultCompact;
        }

        private static Dictionary<string, object> StandardPointCloudDescriptor(PointCloud cloud, int lengthDecimals, double tol)
        {
            var result = CompactPointCloudDescriptor(cloud, lengthDecimals, tol);
            // Like the mesh flags, these only report whether the cloud carries normal and color
            // data.
            result["has_normals"] = cloud.ContainsNormals;
            result["has_colors"] = cloud.ContainsColors;
            return result;
        }

        // ---------------------------------------------------------------------
        // Surface
        // ---------------------------------------------------------------------
        private static Dictionary<string, object> CompactSurfaceDescriptor(Surface surface, int lengthDecimals, double tol)
        {
            // The temporary Brep is disposed when the block ends, after the result has been built
            // from it.
            using (var brep = surface.ToBrep())
            {
                // A failed conversion still yields a descriptor, holding only the type key.
                if (brep == null) return new Dictionary<string, object> { ["geometry_type"] = "surface" };
                var result = CompactBrepDescriptor(brep, lengthDecimals, tol);
                // Overwrites the "brep" type set by the Brep core, so surfaces keep their own type
                // while carrying all Brep keys.
                result["geometry_type"] = "surface";
                return result;
            }
        }

        private static Dictionary<string, object> StandardSurfaceDescriptor(Surface surface, int lengthDecimals, double tol)
        {
            using (var brep = surface.ToBrep())
            {
                if (brep == null) return new Dictionary<string, object> { ["geometry_type"] = "surface" };
                // Same as the Compact surface path, but with the Standard Brep keys.
                var result = StandardBrepDescriptor(brep, lengthDecimals, tol);
                result["geometry_type"] = "surface";
                return result;
            }
        }

        // ---------------------------------------------------------------------
        // Hatch
        // ---------------------------------------------------------------------
        /// <summary>Hatch descriptor shared by both tiers. The pattern name is resolved by the caller and
        /// passed in.</summary>
        private static Dictionary<string, object> CompactHatchDescriptor(Hatch hatch, int lengthDecimals, string patternName)
        {
            // pattern_name holds whatever name the caller passed; this method does no lookup of
            // its own.
            var result = new Dictionary<string, object>
            {
                ["geometry_type"] = "hatch",
                ["boundary_count"] = CountHatchBoundaries(hatch),
                ["scale"] = WireNumeric.Round(hatch.PatternScale, 6),
                ["rotation"] = WireNumeric.Round(RhinoMath.ToDegrees(hatch.PatternRotation), 6),
                ["pattern_name"] = patternName
            };

            var area = ComputeHatchArea(hatch);
            // The area key is omitted when the area computation failed or returned nothing.
            if (area.HasValue) result["area"] = WireNumeric.RoundMeasure(area.Value, lengthDecimals);

            return result;
        }

        // The Compact and Standard hatch descriptors are identical.
        private static Dictionary<string, object> StandardHatchDescriptor(Hatch hatch, int lengthDecimals, string patternName) =>
            CompactHatchDescriptor(hatch, lengthDecimals, patternName);

        /// <summary>Counts the outer and inner boundary curves of a hatch.</summary>
        private static int CountHatchBoundaries(Hatch hatch)
        {
            // true asks for the outer boundary curves and false for the inner ones; a null array
            // counts as 0, so the sum is never negative.
            var outerCurves = hatch.Get3dCurves(true);
            var innerCurves = hatch.Get3dCurves(false);
            return (outerCurves?.Length ?? 0) + (innerCurves?.Length ?? 0);
        }

        /// <summary>Throws <see cref="ArgumentException"/> if the caller did not resolve a pattern name.</summary>
        private static string RequireHatchPatternName(string hatchPatternName) =>
            hatchPatternName ?? throw new ArgumentException(
                "A hatch descriptor needs the pattern name resolved on the UI thread.",
                nameof(hatchPatternName));

        /// <summary>Resolves the hatch pattern name of a document object via <c>HatchPatternNames.OfObject</c>;
        /// returns null when the object is not a hatch.</summary>
        private static string HatchPatternNameOf(RhinoObject obj)
        {
            // Non-hatch objects yield null, which the non-hatch descriptor paths never read.
            if (obj.Geometry is not Hatch hatch) return null;
            // The pattern index comes from the hatch geometry and the lookup also receives the
            // owning object.
            return HatchPatternNames.OfObject(obj, hatch.PatternIndex);
        }

        /// <summary>Computes the hatch area via AreaMassProperties. Returns null when the computation
        /// fails or yields nothing.</summary>
        private static double? ComputeHatchArea(Hatch hatch)
        {
            try
            {
                // A null result and a thrown exception both leave the area null.
                var result = AreaMassProperties.Compute(hatch);
                return result?.Area;
            }
            catch
            {
                return null;
            }
        }

        // ---------------------------------------------------------------------
        // Annotation
        // ---------------------------------------------------------------------
        private static Dictionary<string, object> AnnotationDescriptor(AnnotationBase annotation) =>
            // Just {geometry_type, annotation_type}; the annotation text is provided separately by AnnotationText.
            new()
            {
                ["geometry_type"] = "annotation",
                ["annotation_type"] = annotation.AnnotationType.ToString()
            };

        /// <summary>Raw annotation text. Returns null when the geometry carries no text.
        /// AnnotationBase provides PlainText; TextDot exposes .Text. Text longer than
        /// MaxAnnotationTextLength is truncated and marked with TextTruncationMarker.</summary>
        public static string AnnotationText(GeometryBase geometry)
        {
            // Annotations and text dots expose their text through different members. Any other
            // geometry yields null, as do empty strings.
            string raw = geometry switch
            {
                AnnotationBase ab => ab.PlainText,
                TextDot td => td.Text,
                _ => null
            };
            if (string.IsNullOrEmpty(raw))
                return null;
            // Example: 250 chars of text give the first 200 chars followed by the marker; exactly
            // 200 chars are returned unchanged.
            return raw.Length <= MaxAnnotationTextLength
                ? raw
                : string.Concat(raw.AsSpan(0, MaxAnnotationTextLength), TextTruncationMarker);
        }

        // ---------------------------------------------------------------------
        // Instances
        // ---------------------------------------------------------------------
        /// <summary>Describes an InstanceObject through its collected definition Brep or Mesh and adds the
        /// block-specific is_block_instance/definition_name/definition_object_count fields.</summary>
        private static Dictionary<string, object> CompactInstanceDescriptor(InstanceObject inst, int lengthDecimals, double tol)
        {
            // The collector returns Brep and Mesh copies of the definition geometry, and either
            // may be null.
            var (brep, mesh) = InstanceGeometryCollector.GetInstanceGeometry(inst, inst.Document, Log.Warn);

            // Both are disposed when the block ends; C# using accepts a null resource.
            using (brep)
            using (mesh)
            {
                // A Brep takes precedence over a mesh; when neither was collected the instance
                // gets no descriptor.
                if (brep is not null) return AttachInstanceIdentity(CompactBrepDescriptor(brep, lengthDecimals, tol), inst);
                if (mesh is not null) return AttachInstanceIdentity(CompactMeshDescriptor(mesh, lengthDecimals, tol, null), inst);
                return null;
            }
        }

        private static Dictionary<string, object> AttachInstanceIdentity(Dictionary<string, object> result, InstanceObject inst)
        {
            // Tag the result as a block instance so the model can tell it apart from a loose brep / mesh.
            result["geometry_type"] = "block";
            result["is_block_instance"] = true;
            result["definition_name"] = inst.InstanceDefinition.Name;
            // Taken from the instance's definition, not from the geometry collected above.
            result["definition_object_count"] = inst.InstanceDefinition.ObjectCount;

            return result;
        }

        // ---------------------------------------------------------------------
        // Mass Properties Helpers
        // ---------------------------------------------------------------------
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

        internal static VolumeMassProperties ComputeVolumeMassProperties(Mesh mesh)
        {
            try
            {
                return VolumeMassProperties.Compute(mesh);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A solid mesh uses the volume centroid already computed by the caller; otherwise, or when
        /// that is null, the area centroid is computed here.
        /// </summary>
        private static double[] ComputeMeshCentroid(Mesh mesh, bool isSolid, int lengthDecimals, VolumeMassProperties precomputedVmp)
        {
            try
            {
                if (isSolid && precomputedVmp != null)
                    return WireNumeric.Round(precomputedVmp.Centroid, lengthDecimals);

                var amp = AreaMassProperties.Compute(mesh);
                if (amp != null) return WireNumeric.Round(amp.Centroid, lengthDecimals);
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Solids prefer the volume centroid, computing it if none was passed. If that is
        /// unavailable they fall back to the area centroid, as every non-solid does.
        /// </summary>
        private static double[] ComputeCentroid(
            Brep brep,
            bool isSolid,
            int lengthDecimals,
            AreaMassProperties precomputedAmp = null,
            VolumeMassProperties precomputedVmp = null)
        {
            try
            {
                if (isSolid)
                {
                    // Reuse a precomputed VMP when the caller has one.
                    var vmp = precomputedVmp ?? VolumeMassProperties.Compute(brep);
                    if (vmp != null) return WireNumeric.Round(vmp.Centroid, lengthDecimals);
                }

                // A supplied area result is reused; otherwise the area properties are computed
                // here.
                var amp = precomputedAmp ?? AreaMassProperties.Compute(brep);
                if (amp != null) return WireNumeric.Round(amp.Centroid, lengthDecimals);
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Always returns a number. A null volume result is passed to FiniteOr with 0.0 as the
        /// fallback, and an exception is logged and gives 0.0.
        /// </summary>
        private static double ComputeVolume(Brep brep, VolumeMassProperties precomputedVmp = null)
        {
            try
            {
                // Reuse the volume properties already computed by the caller when available.
                var vmp = precomputedVmp ?? VolumeMassProperties.Compute(brep);
                return WireNumeric.FiniteOr(vmp?.Volume, 0.0);
            }
            catch
            {
                // The event carries no details, only the event name.
                Log.Warn(new PluginLogEvent("VOLUME_COMPUTE_FAILED", null));
                return 0.0;
            }
        }
    }
}
