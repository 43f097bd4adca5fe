/*
 * Handles "mesh_subd" requests by dispatching on the "type" argument to one of six builders that
 * create meshes, SubDs or Breps and add them to the Rhino document. Inputs come either from raw
 * vertex and face arrays or from existing objects, which are resolved through RefStore and looked
 * up by id; loft profiles come through GeometryHelper. Each builder checks its input and its
 * result, then names the new object. The name is the source object's name plus a suffix, or a
 * fixed name. Each builder returns the new ids in CreatedIds. The multi-target builders stop at
 * the first failing object and return only the error. Objects added for earlier targets stay in
 * the document, but their ids are not in that failed result.
 */
using System;
using System.Collections.Generic;
using DalnoRel.Server.Models;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace DalnoRel.Server.Ops;

public class MeshSubdOp : IOp
{
    public string Name => "mesh_subd";

    public OpResult Execute(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var type = ArgHelper.GetString(args, "type");
        // An unknown type throws rather than returning a failed OpResult.
        return type switch
        {
            "mesh_from_points" => DoMeshFromPoints(doc, args),
            "mesh_from_brep" => DoMeshFromBrep(doc, args, refs),
            "subd_from_mesh" => DoSubdFromMesh(doc, args, refs),
            "subd_from_loft" => DoSubdFromLoft(doc, args, refs),
            "subd_to_brep" => DoSubdToBrep(doc, args, refs),
            "subd_from_surface" => DoSubdFromSurface(doc, args, refs),
            _ => throw new ArgumentException($"Unknown mesh_subd type: '{type}'"),
        };
    }

    private static OpResult DoMeshFromPoints(RhinoDoc doc, Dictionary<string, object> args)
    {
        var name = ArgHelper.GetString(args, "name");
        var vertices = ArgHelper.GetPointArray(args, "vertices");
        var faces = ArgHelper.GetFaceArray(args, "faces");

        var mesh = new Mesh();
        foreach (var v in vertices)
            mesh.Vertices.Add(v);

        // Faces with a length other than 3 or 4 are skipped silently. Indices are not checked
        // here, so the IsValid test below is the only check on the finished mesh.
        foreach (var face in faces)
        {
            if (face.Length == 3)
                mesh.Faces.AddFace(face[0], face[1], face[2]);
            else if (face.Length == 4)
                mesh.Faces.AddFace(face[0], face[1], face[2], face[3]);
        }

        // UnifyNormals gives each face a consistent orientation and normals are computed after it,
        // so they follow the final faces; Compact then removes vertices no face uses, which changes
        // the counts reported back.
        mesh.UnifyNormals();
        mesh.Normals.ComputeNormals();
        mesh.Compact();

        // An invalid mesh is reported as OP_FAILED and is never added to the document.
        if (!mesh.IsValid)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "OP_FAILED", Message = "Created mesh is invalid — check vertex indices and face winding" },
            };

        var attribs = new ObjectAttributes { Name = name };
        var resultId = doc.Objects.AddMesh(mesh, attribs);
        // AddMesh returns Guid.Empty when the document does not accept the object.
        if (resultId == Guid.Empty)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add mesh to document" },
            };

        // The counts are read after Compact, so they can be lower than the number of vertices
        // supplied.
        return new OpResult
        {
            Ok = true,
            CreatedIds = new List<string> { resultId.ToString() },
            Data = new Dictionary<string, object>
            {
                ["vertex_count"] = mesh.Vertices.Count,
                ["face_count"] = mesh.Faces.Count,
            },
        };
    }

    private static OpResult DoMeshFromBrep(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var refIds = ArgHelper.ResolveTarget(args, refs);
        // The default of 0 keeps the default meshing settings. Only a positive value sets a
        // maximum edge length; zero or a negative value is ignored.
        var maxEdgeLength = ArgHelper.GetOptionalDouble(args, "max_edge_length", 0);

        var createdIds = new List<string>();
        var resultData = new List<Dictionary<string, object>>();

        foreach (var refId in refIds)
        {
            var obj = doc.Objects.FindId(refId);
            if (obj == null)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {refId} not found" },
                };

            if (obj.Geometry is not Brep brep)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "BAD_ARGS", Message = $"Object {refId} is {obj.ObjectType}, expected a Brep" },
                };

            var meshParams = MeshingParameters.Default;
            if (maxEdgeLength > 0)
                meshParams.MaximumEdgeLength = maxEdgeLength;

            // CreateFromBrep returns an array of meshes; a null or empty array means meshing
            // failed.
            var meshes = Mesh.CreateFromBrep(brep, meshParams);
            if (meshes == null || meshes.Length == 0)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "OP_FAILED", Message = $"Meshing failed for object {refId}" },
                };

            // The pieces are appended into one mesh so each Brep yields a single document object.
            // Normals are recomputed for the joined mesh, and Compact drops unused vertices before
            // the counts are read.
            var combined = new Mesh();
            foreach (var m in meshes) combined.Append(m);
            combined.Normals.ComputeNormals();
            combined.Compact();

            var name = obj.Attributes.Name;
            // A source named "wall" gives "wall_mesh"; a null or empty name gives "unnamed_mesh".
            var meshName = string.IsNullOrEmpty(name) ? "unnamed_mesh" : $"{name}_mesh";
            var attribs = new ObjectAttributes { Name = meshName };
            var resultId = doc.Objects.AddMesh(combined, attribs);
            if (resultId == Guid.Empty)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add mesh to document" },
                };

            createdIds.Add(resultId.ToString());
            resultData.Add(new Dictionary<string, object>
            {
                ["id"] = resultId.ToString(),
                ["vertex_count"] = combined.Vertices.Count,
                ["face_count"] = combined.Faces.Count,
            });
        }

        // When no targets resolve, the loop adds nothing, so the result is Ok with an empty id
        // list and null Data.
        return new OpResult
        {
            Ok = true,
            CreatedIds = createdIds,
            Data = resultData.Count > 0 ? new Dictionary<string, object> { ["results"] = resultData } : null,
        };
    }

    private static OpResult DoSubdFromMesh(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var refIds = ArgHelper.ResolveTarget(args, refs);
        var createdIds = new List<string>();

        foreach (var refId in refIds)
        {
            var obj = doc.Objects.FindId(refId);
            if (obj == null)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {refId} not found" },
                };

            if (obj.Geometry is not Mesh mesh)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "BAD_ARGS", Message = $"Object {refId} is {obj.ObjectType}, expected a Mesh" },
                };

            // CreateFromMesh is called without options; a null result is treated as a failed
            // conversion.
            var subd = SubD.CreateFromMesh(mesh);
            if (subd == null)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "OP_FAILED", Message = $"SubD creation from mesh failed for object {refId}" },
                };

            var name = obj.Attributes.Name;
            // Naming follows the same rule as the other builders, e.g. "cup" becomes "cup_subd".
            var subdName = string.IsNullOrEmpty(name) ? "unnamed_subd" : $"{name}_subd";
            var attribs = new ObjectAttributes { Name = subdName };
            var resultId = doc.Objects.AddSubD(subd, attribs);
            if (resultId == Guid.Empty)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add SubD to document" },
                };

            createdIds.Add(resultId.ToString());
        }

        // This builder returns ids only, with no per-object Data.
        return new OpResult { Ok = true, CreatedIds = createdIds };
    }

    private static OpResult DoSubdFromLoft(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        // Profiles are resolved as NURBS curves under the "profiles" key before anything is
        // validated.
        var profiles = GeometryHelper.ResolveNurbsCurves(doc, args, refs, "profiles");
        var closed = ArgHelper.GetOptionalBool(args, "closed", false);
        var addCorners = ArgHelper.GetOptionalBool(args, "add_corners", false);
        var addCreases = ArgHelper.GetOptionalBool(args, "add_creases", false);
        // divisions arrives as a double and the cast truncates it toward zero, e.g. 2.9 becomes 2.
        // It defaults to 0 when absent.
        var divisions = (int)ArgHelper.GetOptionalDouble(args, "divisions", 0);

        // At least two profiles are required before the loft is attempted.
        if (profiles.Count < 2)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "BAD_ARGS", Message = "SubD loft requires at least 2 profile curves" },
            };

        var subd = SubD.CreateFromLoft(profiles, closed, addCorners, addCreases, divisions);
        if (subd == null)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "OP_FAILED", Message = "SubD loft failed — check that profile curves are valid" },
            };

        // A non-null SubD with no faces is still rejected, so an empty object is never added.
        if (subd.Faces.Count == 0)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "OP_FAILED", Message = "SubD loft produced empty geometry" },
            };

        // Reject a loft whose bounding box is invalid or degenerate
        var bbox = subd.GetBoundingBox(true);
        // BoundingBox.IsDegenerate returns 0 only when the box has extent along all three axes
        // within the model tolerance. A loft lying entirely in one plane therefore gives a nonzero
        // value and is rejected here too.
        if (!bbox.IsValid || bbox.IsDegenerate(doc.ModelAbsoluteTolerance) != 0)
        {
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "OP_FAILED", Message = "SubD loft produced degenerate geometry — ensure all profile curves have the same control point count. Mixing polygon types (e.g., hexagons with circles) causes this." },
            };
        }

        // The name is always "subd_loft", whatever the profile curves are called.
        var attribs = new ObjectAttributes { Name = "subd_loft" };
        var resultId = doc.Objects.AddSubD(subd, attribs);
        if (resultId == Guid.Empty)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add SubD to document" },
            };

        return new OpResult { Ok = true, CreatedIds = new List<string> { resultId.ToString() } };
    }

    private static OpResult DoSubdToBrep(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var refIds = ArgHelper.ResolveTarget(args, refs);
        var createdIds = new List<string>();
        var resultData = new List<Dictionary<string, object>>();

        foreach (var refId in refIds)
        {
            var obj = doc.Objects.FindId(refId);
            if (obj == null)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {refId} not found" },
                };

            if (obj.Geometry is not SubD subd)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "BAD_ARGS", Message = $"Object {refId} is {obj.ObjectType}, expected a SubD" },
                };

            // The conversion uses default SubDToBrepOptions; no option from args reaches it.
            var options = new SubDToBrepOptions();
            var brep = subd.ToBrep(options);
            if (brep == null)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "OP_FAILED", Message = $"SubD to Brep conversion failed for object {refId}" },
                };

            var name = obj.Attributes.Name;
            var brepName = string.IsNullOrEmpty(name) ? "unnamed_brep" : $"{name}_brep";
            var attribs = new ObjectAttributes { Name = brepName };
            var resultId = doc.Objects.AddBrep(brep, attribs);
            if (resultId == Guid.Empty)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add Brep to document" },
                };

            createdIds.Add(resultId.ToString());
            // Each entry reports whether the new Brep is a closed solid and how many faces it has.
            resultData.Add(new Dictionary<string, object>
            {
                ["id"] = resultId.ToString(),
                ["is_solid"] = brep.IsSolid,
                ["face_count"] = brep.Faces.Count,
            });
        }

        return new OpResult
        {
            Ok = true,
            CreatedIds = createdIds,
            Data = resultData.Count > 0 ? new Dictionary<string, object> { ["results"] = resultData } : null,
        };
    }

    /// <summary>
    /// Builds a SubD from a Brep by meshing it with default parameters and converting that mesh.
    /// There is no max_edge_length option here, unlike mesh_from_brep.
    /// </summary>
    private static OpResult DoSubdFromSurface(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var refIds = ArgHelper.ResolveTarget(args, refs);
        var createdIds = new List<string>();

        foreach (var refId in refIds)
        {
            var obj = doc.Objects.FindId(refId);
            if (obj == null)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {refId} not found" },
                };

            if (obj.Geometry is not Brep brep)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "BAD_ARGS", Message = $"Object {refId} is {obj.ObjectType}, expected a Brep" },
                };

            // Convert Brep to mesh, then mesh to SubD.
            var meshes = Mesh.CreateFromBrep(brep, MeshingParameters.Default);
            if (meshes == null || meshes.Length == 0)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "OP_FAILED", Message = $"Failed to mesh Brep {refId} for SubD conversion" },
                };

            // The pieces are joined as in DoMeshFromBrep, so a multi-face Brep becomes one control
            // mesh before SubD conversion.
            var combined = new Mesh();
            foreach (var m in meshes) combined.Append(m);
            combined.Normals.ComputeNormals();
            combined.Compact();

            var subd = SubD.CreateFromMesh(combined);
            if (subd == null)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "OP_FAILED", Message = $"SubD creation from surface failed for object {refId}" },
                };

            // An empty SubD is rejected, mirroring the loft builder's check.
            if (subd.Faces.Count == 0)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "OP_FAILED", Message = $"SubD creation from surface produced empty geometry for object {refId}" },
                };

            // Only box validity is tested here, with no degeneracy test. A flat surface is
            // therefore accepted, while a flat loft is rejected.
            var bbox = subd.GetBoundingBox(true);
            if (!bbox.IsValid)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "OP_FAILED", Message = $"SubD creation from surface produced invalid geometry for object {refId}" },
                };

            var sourceName = obj.Attributes.Name;
            // An unnamed source gives "unnamed_subd", otherwise the source name plus "_subd".
            var subdName = string.IsNullOrEmpty(sourceName) ? "unnamed_subd" : $"{sourceName}_subd";
            var attribs = new ObjectAttributes { Name = subdName };
            var resultId = doc.Objects.AddSubD(subd, attribs);
            if (resultId == Guid.Empty)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add SubD to document" },
                };

            createdIds.Add(resultId.ToString());
        }

        // Like subd_from_mesh, this returns the created ids with no Data.
        return new OpResult { Ok = true, CreatedIds = createdIds };
    }
}
