/*
 * Builds meshes, SubDs and Breps in a Rhino document from request arguments, picking one of six
 * handlers by the string `type`. Each handler resolves its inputs from `args` and `refs`, builds
 * the geometry, adds it to `doc` and reports the new object ids in an `OpResult`. Handlers that
 * loop over several targets return on the first failure. Objects already added for earlier targets
 * in that loop stay in the document. The smoothing path for point sets and the Brep-to-SubD path
 * share `QuadRemeshToSubd`, which quad-remeshes a mesh and then promotes it to SubD.
 */
using DalnoRel.Server;
using DalnoRel.Server.Models;
using Rhino;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Holds no state: every handler is static and works only on the `doc`, `args` and `refs` handed to
/// `Execute`.
/// </summary>
public class MeshSubdOp : IOp
{
    public string Name => "mesh_subd";

    /// <summary>
    /// An unrecognised `type` value throws `ArgumentException` rather than returning a BAD_ARGS
    /// result, so the caller sees an exception instead of an `OpResult`.
    /// </summary>
    public OpResult Execute(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var subType = ArgHelper.GetString(args, "type");

        return subType switch
        {
            "mesh_from_points" => DoMeshFromPoints(doc, args, refs),
            "mesh_from_brep" => DoMeshFromBrep(doc, args, refs),
            "subd_from_mesh" => DoSubdFromMesh(doc, args, refs),
            "subd_from_loft" => DoSubdFromLoft(doc, args, refs),
            "subd_to_brep" => DoSubdToBrep(doc, args, refs),
            "subd_from_brep" => DoSubdFromBrep(doc, args, refs),
            _ => throw new ArgumentException($"Unknown mesh_subd type: '{subType}'"),
        };
    }

    // --- mesh_from_points ---
    //
    // Accepts EITHER `vertices` (raw coordinates) OR `points` (ref ids of
    // Point/PointCloud objects).
    // With `faces` (0-based index quads/tris) → real mesh; without → planar tessellation.
    // With `smooth=true` → QuadRemesh + SubD for smooth results.
    private static OpResult DoMeshFromPoints(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var smooth = ArgHelper.GetOptionalBool(args, "smooth", false);
        // A non-null `earlyResult` means the vertex list must not be used, so it is returned
        // before any mesh is built.
        var (vertices, earlyResult) = CollectVertices(doc, args, refs);
        if (earlyResult != null) return earlyResult;

        Mesh mesh;
        OpResult? buildError;
        // If `faces` is present and non-null, the caller's explicit connectivity is used.
        // Otherwise the points are triangulated in a fitted plane.
        if (!ArgHelper.HasNonNull(args, "faces"))
        {
            (mesh, buildError) = Tessellate(vertices);
        }
        else
        {
            (mesh, buildError) = BuildMeshFromFaces(vertices, ArgHelper.GetFaceArray(args, "faces"));
        }

        // When `buildError` is set the mesh is null, so this return must come before anything
        // touches `mesh`.
        if (buildError != null) return buildError;

        // The attributes are fresh defaults because there is no single source object to inherit
        // from. The Brep and mesh handlers instead derive attributes from their input object.
        var attrs = new Rhino.DocObjects.ObjectAttributes();

        // If smooth=true, convert to SubD via QuadRemesh for organic smooth results
        return smooth ? AddSmoothedMesh(doc, mesh, attrs) : AddMesh(doc, mesh, attrs);
    }

    /// <summary>
    /// Returns the vertex list together with an optional error, and callers must check the error
    /// first. Exactly one of `vertices` or `points` must be given. Both or neither gives BAD_ARGS.
    /// </summary>
    private static (List<Point3d>, OpResult?) CollectVertices(
        RhinoDoc doc,
        Dictionary<string, object?> args,
        RefStore refs)
    {
        var hasVertices = ArgHelper.HasNonNull(args, "vertices");
        var hasPoints = ArgHelper.HasNonNull(args, "points");
        if (hasVertices == hasPoints)
            return (new List<Point3d>(), BadArgs(
                "mesh_from_points needs exactly one of 'vertices' (raw coordinates) or 'points' (point objects)"));

        List<Point3d> vertices;
        if (hasVertices)
        {
            vertices = ArgHelper.GetPointArray(args, "vertices");
        }
        else
        {
            // Each id's geometry contributes its positions, so one PointCloud of five points plus
            // one Point gives six vertices.
            vertices = CollectPointObjects(doc, ArgHelper.ResolveTargets(args, refs, "points"), out var pointError);
            if (pointError != null) return (vertices, pointError);
        }

        // The count is checked after collection, so two Point objects fail with "got 2" even
        // though two ids were supplied. A single cloud of three points passes.
        if (vertices.Count < 3)
            return (vertices, BadArgs($"mesh_from_points needs at least 3 points, got {vertices.Count}"));
        return (vertices, null);
    }

    // Reads positions out of Point and PointCloud document objects, preserving
    // document order (and, for PointClouds, the cloud's internal point order).
    private static List<Point3d> CollectPointObjects(
        RhinoDoc doc,
        List<Guid> ids,
        out OpResult? error)
    {
        // The capacity is only a starting size: each PointCloud adds all of its points, so the
        // list can grow past `ids.Count`.
        var vertices = new List<Point3d>(ids.Count);
        foreach (var id in ids)
        {
            var obj = doc.Objects.FindId(id);
            // The first missing id stops collection. The partially filled list is still returned,
            // which is why callers test `error` before using it.
            if (obj == null)
            {
                error = new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {id} not found" },
                };
                return vertices;
            }

            switch (obj.Geometry)
            {
                case Point point:
                    vertices.Add(point.Location);
                    break;
                case PointCloud pointCloud:
                    foreach (var item in pointCloud)
                        vertices.Add(item.Location);
                    break;
                // Any other geometry type, such as a curve, stops collection with BAD_ARGS and
                // leaves `error` set.
                default:
                    error = BadArgs(
                        $"Object {id} is {obj.ObjectType}, expected a Point or PointCloud");
                    return vertices;
            }
        }

        error = null;
        return vertices;
    }

    /// <summary>
    /// Face arrays of length 3 become triangles and of length 4 become quads. Any other length adds
    /// nothing, so a five-index face is dropped without an error.
    /// </summary>
    private static (Mesh?, OpResult?) BuildMeshFromFaces(List<Point3d> vertices, List<int[]> faces)
    {
        var mesh = new Mesh();
        foreach (var v in vertices) mesh.Vertices.Add(v);
        foreach (var f in faces)
        {
            if (f.Length == 3) mesh.Faces.AddFace(f[0], f[1], f[2]);
            else if (f.Length == 4) mesh.Faces.AddFace(f[0], f[1], f[2], f[3]);
        }

        // UnifyNormals flips faces so their orientation agrees. Normals are computed after it so
        // that the vertex normals kept for display follow the final face orientation.
        mesh.UnifyNormals();
        mesh.Normals.ComputeNormals();
        // `Compact` removes vertices that no face refers to, so `vertex_count` reported later can
        // be lower than the number of points supplied.
        mesh.Compact();

        // Index problems in `faces` are caught here, after building, rather than per face. An
        // invalid mesh gives OP_FAILED, not BAD_ARGS.
        if (!mesh.IsValid)
            return (null, new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "OP_FAILED", Message = "Created mesh is invalid — check vertex indices and face winding" },
            });

        return (mesh, null);
    }

    private static (Mesh?, OpResult?) Tessellate(List<Point3d> vertices)
    {
        // The plane is a best fit, so the points need not be exactly coplanar. Any result other
        // than `Success` is reported as a bad-argument error.
        var fitResult = Plane.FitPlaneToPoints(vertices, out var plane);
        if (fitResult != PlaneFitResult.Success)
            return (null, BadArgs(
                "Could not fit a plane through the points — they are collinear or degenerate. " +
                "Supply 'faces' explicitly for non-planar point sets."));

        // The points form the outer boundary and the empty array means no inner holes are
        // supplied.
        var tessellated = Mesh.CreateFromTessellation(
            vertices,
            Array.Empty<IEnumerable<Point3d>>(),
            plane,
            false);

        // A null or faceless result means the points gave no triangles.
        if (tessellated == null || tessellated.Faces.Count == 0)
            return (null, new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "OP_FAILED", Message = "Tessellation produced no faces — check for duplicate or collinear points" },
            });

        tessellated.Normals.ComputeNormals();
        tessellated.UnifyNormals();
        tessellated.Compact();
        return (tessellated, null);
    }

    /// <summary>
    /// The counts reported are read from the mesh object passed in, after it has been added to the
    /// document.
    /// </summary>
    private static OpResult AddMesh(RhinoDoc doc, Rhino.Geometry.Mesh mesh, Rhino.DocObjects.ObjectAttributes attrs)
    {
        var id = doc.Objects.AddMesh(mesh, attrs);
        if (id == Guid.Empty)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add mesh to document" },
            };

        return new OpResult
        {
            Ok = true,
            CreatedIds = new List<string> { id.ToString() },
            Data = new Dictionary<string, object?>
            {
                ["result_type"] = "mesh",
                ["vertex_count"] = mesh.Vertices.Count,
                ["face_count"] = mesh.Faces.Count,
            },
        };
    }

    /// <summary>
    /// The input mesh itself is never added to the document; only the SubD made from it is. Its
    /// result carries `result_type` "subd" and a face count but no vertex count.
    /// </summary>
    private static OpResult AddSmoothedMesh(RhinoDoc doc, Rhino.Geometry.Mesh mesh, Rhino.DocObjects.ObjectAttributes attrs)
    {
        // `sourceLabel` only changes the wording of error messages, for example "Quad remesh
        // failed for point set".
        var (subd, smoothError) = QuadRemeshToSubd(mesh, "point set");
        if (smoothError != null) return smoothError;

        var id = doc.Objects.AddSubD(subd!, attrs);
        if (id == Guid.Empty)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add SubD to document" },
            };

        return new OpResult
        {
            Ok = true,
            CreatedIds = new List<string> { id.ToString() },
            Data = new Dictionary<string, object?>
            {
                ["result_type"] = "subd",
                ["face_count"] = subd!.Faces.Count,
            },
        };
    }

    // Shared by `smooth=true` on points (above) and subd_from_brep below.
    // Quad-remesh a mesh into a mostly-quad mesh and promote to SubD.
    private static (SubD?, OpResult?) QuadRemeshToSubd(Rhino.Geometry.Mesh mesh, string sourceLabel)
    {
        // Default remesh parameters are used, so no target face count or other setting can be
        // passed in from `args`.
        var parameters = new Rhino.Geometry.QuadRemeshParameters();
        var quadMesh = mesh.QuadRemesh(parameters);
        if (quadMesh == null)
            return (null, new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "OP_FAILED", Message = $"Quad remesh failed for {sourceLabel}" },
            });

        var subd = Rhino.Geometry.SubD.CreateFromMesh(quadMesh);
        // A SubD with zero faces is treated as a failure as well, so callers may rely on a
        // non-null, non-empty SubD when no error is returned.
        if (subd == null || subd.Faces.Count == 0)
            return (null, new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "OP_FAILED", Message = $"SubD creation failed for {sourceLabel} — remesh produced no usable quads" },
            });

        return (subd, null);
    }

    /// <summary>
    /// Shared builder for BAD_ARGS results, so this error code has one construction point.
    /// </summary>
    private static OpResult BadArgs(string message) => new()
    {
        Ok = false,
        Error = new ErrorInfo { Code = "BAD_ARGS", Message = message },
    };

    // --- mesh_from_brep ---
    // Mesh a Brep using Rhino's mesher
    private static OpResult DoMeshFromBrep(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var targetIds = ArgHelper.ResolveTarget(args, refs);
        // Only a positive `max_edge_length` overrides the default meshing parameters. The default
        // of 0, or a negative value, keeps them unchanged.
        var maxEdgeLength = ArgHelper.GetOptionalDouble(args, "max_edge_length", 0.0);

        var resultIds = new List<string>();
        var results = new List<Dictionary<string, object?>>();
        foreach (var id in targetIds)
        {
            // Each target is meshed and added to the document before the next one is read. A
            // failure on the third target returns that error, and the first two meshes remain in
            // the document.
            var (error, meshId, info) = MeshFromBrepObject(doc, id, maxEdgeLength);
            if (error != null) return error;

            resultIds.Add(meshId!);
            results.Add(info!);
        }

        var result = new OpResult
        {
            Ok = true,
            CreatedIds = resultIds
        };
        // `Data` is null when there were no targets, rather than an empty `results` list.
        result.Data = results.Count > 0
            ? new Dictionary<string, object?>
            {
                ["results"] = results
            }
            : null;
    
        return result;
    }

    private static (OpResult?, string?, Dictionary<string, object?>?) MeshFromBrepObject(
        RhinoDoc doc,
        Guid id,
        double maxEdgeLength)
    {
        var obj = doc.Objects.FindId(id);
        if (obj == null)
            return (new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {id} not found" },
            }, null, null);

        if (obj.Geometry is not Brep brep)
            return (new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "BAD_ARGS", Message = $"Object {id} is {obj.ObjectType}, expected a Brep" },
            }, null, null);

        var mp = MeshingParameters.Default;
        if (maxEdgeLength > 0) mp.MaximumEdgeLength = maxEdgeLength;

        // The mesher returns an array of meshes, typically one per Brep face. An empty or null
        // array is reported as a meshing failure for that object.
        var meshes = Rhino.Geometry.Mesh.CreateFromBrep(brep, mp);
        if (meshes == null || meshes.Length == 0)
            return (new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "OP_FAILED", Message = $"Meshing failed for object {id}" },
            }, null, null);

        // All the pieces are appended into one mesh, so each Brep yields exactly one mesh object
        // in the document.
        var combined = new Rhino.Geometry.Mesh();
        foreach (var m in meshes) combined.Append(m);
        combined.Normals.ComputeNormals();
        combined.Compact();

        // The new mesh's attributes are built from the source object together with the tag "mesh".
        var attrs = GeometryHelper.DescendantAttributes(obj, "mesh");
        var outId = doc.Objects.AddMesh(combined, attrs);
        if (outId == Guid.Empty)
            return (new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add mesh to document" },
            }, null, null);

        // On success the error slot is null and both the id and the info are set, which is what
        // the caller's null-forgiving reads depend on.
        return (
            null,
            outId.ToString(),
            new Dictionary<string, object?>
            {
                ["id"] = outId.ToString(),
                ["vertex_count"] = combined.Vertices.Count,
                ["face_count"] = combined.Faces.Count,
            }
        );
    }

    // --- subd_from_mesh ---
    // Convert existing Mesh to SubD
    private static OpResult DoSubdFromMesh(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var targetIds = ArgHelper.ResolveTarget(args, refs);

        var resultIds = new List<string>();
        foreach (var id in targetIds)
        {
            var obj = doc.Objects.FindId(id);
            if (obj == null)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {id} not found" },
                };

            if (obj.Geometry is not Rhino.Geometry.Mesh mesh)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "BAD_ARGS", Message = $"Object {id} is {obj.ObjectType}, expected a Mesh" },
                };

            // The mesh is converted directly with no quad remesh, unlike `subd_from_brep`, so the
            // SubD's control net follows the input mesh's own faces.
            var subd = Rhino.Geometry.SubD.CreateFromMesh(mesh);
            if (subd == null)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "OP_FAILED", Message = $"SubD creation from mesh failed for object {id}" },
                };

            var attrs = GeometryHelper.DescendantAttributes(obj, "subd");

            var outId = doc.Objects.AddSubD(subd, attrs);
            if (outId == Guid.Empty)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add SubD to document" },
                };

            resultIds.Add(outId.ToString());
        }

        // Unlike the Brep handlers, this result has no `Data`, only the created ids.
        return new OpResult { Ok = true, CreatedIds = resultIds };
    }

    // --- subd_from_loft ---
    // Create SubD from profile curves (like lofting a SubD)
    private static OpResult DoSubdFromLoft(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var curves = GeometryHelper.ResolveNurbsCurves(doc, args, refs, "profiles");
        var closed = ArgHelper.GetOptionalBool(args, "closed", false);
        var addCorners = ArgHelper.GetOptionalBool(args, "add_corners", false);
        var addCreases = ArgHelper.GetOptionalBool(args, "add_creases", false);
        // The cast truncates toward zero, so `divisions` 2.9 becomes 2. The default of 0 is passed
        // straight to `CreateFromLoft`.
        var divisions = (int)ArgHelper.GetOptionalDouble(args, "divisions", 0);

        // The count check runs after resolution, so it counts the curves the helper could actually
        // return.
        if (curves.Count < 2)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "BAD_ARGS", Message = "SubD loft requires at least 2 profile curves" },
            };

        var subd = Rhino.Geometry.SubD.CreateFromLoft(curves, closed, addCorners, addCreases, divisions);
        if (subd == null)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "OP_FAILED", Message = "SubD loft failed — check that profile curves are valid" },
            };

        // A non-null loft can still have no faces, so that case is rejected separately.
        if (subd.Faces.Count == 0)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "OP_FAILED", Message = "SubD loft produced empty geometry" },
            };

        // Validate geometry is non-degenerate
        var bbox = subd.GetBoundingBox(true);
        // `IsDegenerate` returns 0 only for a box with extent in all three directions at the model
        // tolerance. A loft that collapses to a flat sheet, a line or a point is therefore
        // rejected, as is an invalid box.
        if (!bbox.IsValid || bbox.IsDegenerate(doc.ModelAbsoluteTolerance) != 0)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "OP_FAILED", Message = "SubD loft produced degenerate geometry — ensure all profile curves have the same control point count. Mixing polygon types (e.g., hexagons with circles) causes this." },
            };

        // The profiles are resolved a second time as ids so that the first profile's object can
        // supply the attributes for the lofted SubD.
        var targetIds = ArgHelper.ResolveTargets(args, refs, "profiles");
        var firstObj = doc.Objects.FindId(targetIds[0]);
        var attrs = GeometryHelper.DescendantAttributes(firstObj, "subd_loft");
        var id = doc.Objects.AddSubD(subd, attrs);
        if (id == Guid.Empty)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add SubD to document" },
            };

        return new OpResult
        {
            Ok = true,
            CreatedIds = new List<string> { id.ToString() }
        };
    }

    // --- subd_to_brep ---
    // Convert SubD to Brep for downstream NURBS operations
    private static OpResult DoSubdToBrep(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var targetIds = ArgHelper.ResolveTarget(args, refs);

        var resultIds = new List<string>();
        var results = new List<Dictionary<string, object?>>();

        foreach (var id in targetIds)
        {
            var obj = doc.Objects.FindId(id);
            if (obj == null)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {id} not found" },
                };

            if (obj.Geometry is not Rhino.Geometry.SubD subd)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "BAD_ARGS", Message = $"Object {id} is {obj.ObjectType}, expected a SubD" },
                };

            // Default conversion options are used, so the shape of the output Brep cannot be
            // controlled through `args`.
            var opts = new SubDToBrepOptions();
            var brep = subd.ToBrep(opts);
            if (brep == null)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "OP_FAILED", Message = $"SubD to Brep conversion failed for object {id}" },
                };

            var attrs = GeometryHelper.DescendantAttributes(obj, "brep");
            var outId = doc.Objects.AddBrep(brep, attrs);
            if (outId == Guid.Empty)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add Brep to document" },
                };

            resultIds.Add(outId.ToString());
            // `is_solid` lets a caller check whether the converted Brep is closed before it runs
            // solid operations.
            results.Add(new Dictionary<string, object?>
            {
                ["id"] = outId.ToString(),
                ["is_solid"] = brep.IsSolid,
                ["face_count"] = brep.Faces.Count,
            });
        }

        var result = new OpResult { Ok = true, CreatedIds = resultIds };
        result.Data = results.Count > 0 ? new Dictionary<string, object?> { ["results"] = results } : null;
        return result;
    }

    // --- subd_from_brep ---
    // Convert Brep (like a loft or boolean result) to smooth SubD surface
    private static OpResult DoSubdFromBrep(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var targetIds = ArgHelper.ResolveTarget(args, refs);

        var resultIds = new List<string>();
        foreach (var id in targetIds)
        {
            // Each Brep is handled and added in turn. On the first error the ids collected so far
            // are discarded from the result, but those objects remain in the document.
            var (error, outId) = SubdFromBrepObject(doc, id);
            if (error != null) return error;
            resultIds.Add(outId!);
        }

        return new OpResult { Ok = true, CreatedIds = resultIds };
    }

    private static (OpResult?, string?) SubdFromBrepObject(RhinoDoc doc, Guid id)
    {
        var obj = doc.Objects.FindId(id);
        if (obj == null)
            return (new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {id} not found" },
            }, null);

        if (obj.Geometry is not Brep brep)
            return (BadArgs($"Object {id} is {obj.ObjectType}, expected a Brep"), null);

        // Default meshing parameters are used here; the `max_edge_length` option of
        // `mesh_from_brep` is not read by this path.
        var mp = MeshingParameters.Default;
        var meshes = Rhino.Geometry.Mesh.CreateFromBrep(brep, mp);
        if (meshes == null || meshes.Length == 0)
            return (new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "OP_FAILED", Message = $"Failed to mesh Brep {id} for SubD conversion" },
            }, null);

        var combined = new Rhino.Geometry.Mesh();

        // The combined mesh is only an intermediate; the SubD is what gets added. `finally`
        // disposes it on every return, including the remesh and add-failure returns inside the
        // block.
        try
        {
            foreach (var m in meshes) combined.Append(m);
            combined.Normals.ComputeNormals();
            combined.Compact();

            // The label embeds the Brep id, so a remesh failure names which target failed.
            var (subd, smoothError) = QuadRemeshToSubd(combined, $"Brep {id}");
            if (smoothError != null) return (smoothError, null);

            var attrs = GeometryHelper.DescendantAttributes(obj, "subd");
            var outId = doc.Objects.AddSubD(subd!, attrs);
            if (outId == Guid.Empty)
                return (new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add SubD to document" },
                }, null);

            return (null, outId.ToString());
        }
        finally
        {
            combined.Dispose();
        }
    }
}
