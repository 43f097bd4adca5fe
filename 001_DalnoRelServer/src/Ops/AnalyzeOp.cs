/*
 * Answers an analysis request for one document object with a dictionary of geometry facts. Execute
 * resolves the "target" argument to exactly one id and looks it up in the document. Block
 * instances then go to AnalyzeBlockInstance, which summarises the definition's contents; any other
 * object goes to AnalyzeGeometry. Both paths start from BuildBaseResult (id, name, type, layer
 * path, bounding box, groups, user strings), then add a "geometry" entry and, when one can be
 * computed, an "obb" entry, so every successful answer has the same outer shape. A missing object
 * or rejected geometry returns Ok=false with an error code, while a wrong target count throws.
 */
using System;
using System.Collections.Generic;
using DalnoRel.Server.Models;
using Rhino.DocObjects;

namespace DalnoRel.Server.Ops;

/// <summary>Dispatcher: given an object id, produce a geometry summary.</summary>
public class AnalyzeOp : IOp
{
    public string Name => "analyze";

    public OpResult Execute(Rhino.RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var resolved = ArgHelper.ResolveTarget(args, refs);
        // Zero ids and several ids both throw here; for example, a target that resolves to two
        // objects reports "got 2".
        if (resolved.Count != 1)
            throw new ArgumentException($"'target' must reference exactly one object, got {resolved.Count}");

        var objId = resolved[0];
        var obj = doc.Objects.FindId(objId);
        // An id that resolves but no longer exists in the document becomes a NOT_FOUND result
        // rather than an exception.
        if (obj == null)
            return new OpResult { Ok = false, Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {objId} not found" } };

        // Instances are tested first so that they are described through their definition's objects
        // rather than through the generic descriptor path.
        if (obj is InstanceObject inst)
            return AnalyzeBlockInstance(doc, inst);

        return AnalyzeGeometry(doc, obj);
    }

    // ------------------------------------------------------------------
    // Standard geometry analysis (curves, surfaces, Brep, Mesh).
    // ------------------------------------------------------------------

    private static OpResult AnalyzeGeometry(Rhino.RhinoDoc doc, RhinoObject obj)
    {
        var geometry = obj.Geometry;
        var desc = GeometryAnalyzer.StandardDescriptor(geometry);
        if (desc == null)
            return new OpResult { Ok = false, Error = new ErrorInfo { Code = "UNSUPPORTED", Message = "Geometry type not supported for analysis" } };

        // Surface area for surfaces and solids.
        if (ToBrepOrNull(geometry) is { } brep)
        {
            // Only Breps and Extrusions reach this point, via ToBrepOrNull; meshes and curves get
            // no surface_area. If Compute returns null the key is simply omitted, and otherwise
            // the area is rounded to one decimal.
            var amp = Rhino.Geometry.AreaMassProperties.Compute(brep);
            if (amp != null)
                desc["surface_area"] = Math.Round(amp.Area, 1);
        }

        var bb = geometry.GetBoundingBox(accurate: true);
        var baseResult = BuildBaseResult(doc, obj, bb);
        baseResult["geometry"] = desc;

        // Object-level OBB — same path block instances use, so agents see
        // the same shape of answer regardless of object type.
        var obb = GeometryAnalyzer.ComputeFullObb(geometry);
        if (obb != null)
            baseResult["obb"] = obb;

        return new OpResult { Ok = true, Data = baseResult };
    }

    // ------------------------------------------------------------------
    // Block instance analysis — analyze definition geometry.
    // ------------------------------------------------------------------

    private static OpResult AnalyzeBlockInstance(Rhino.RhinoDoc doc, InstanceObject inst)
    {
        // The definition is fetched from the document table by the index that the instance
        // carries.
        var def = doc.InstanceDefinitions[inst.InstanceDefinition.Index];
        var defObjects = def.GetObjects();
        var bb = inst.Geometry.GetBoundingBox(accurate: true);

        var baseResult = BuildBaseResult(doc, inst, bb);
        baseResult["definition_name"] = def.Name;
        // The placement matrix is flattened row by row into 16 numbers; see FormatTransform.
        baseResult["instance_xform"] = FormatTransform(inst.InstanceXform);

        // An empty or missing definition still succeeds, reporting a zero object count with no obb
        // or significant faces.
        if (defObjects == null || defObjects.Length == 0)
        {
            baseResult["geometry"] = new Dictionary<string, object>
            {
                ["is_block_instance"] = true,
                ["definition_object_count"] = 0,
            };
            return new OpResult { Ok = true, Data = baseResult };
        }

        var analysis = DefinitionAnalyzer.Analyze(defObjects, doc);

        var geoInfo = new Dictionary<string, object>
        {
            ["is_block_instance"] = true,
            ["definition_object_count"] = analysis.ObjectCount,
            ["is_solid"] = analysis.IsSolid,
            ["face_count"] = analysis.FaceCount,
        };
        // A zero area is left out rather than reported, so definitions without area-bearing
        // geometry carry no surface_area key.
        if (analysis.SurfaceArea > 0)
            geoInfo["surface_area"] = analysis.SurfaceArea;
        if (analysis.GeometryTypes.Count > 0)
            geoInfo["geometry_types"] = analysis.GeometryTypes;

        baseResult["geometry"] = geoInfo;

        // Object-level OBB — instance-space. Falls back to the definition
        // aggregate's OBB if the instance geometry can't produce one.
        var instanceObb = GeometryAnalyzer.ComputeFullObb(inst.Geometry) ?? analysis.Obb;
        if (instanceObb != null)
            baseResult["obb"] = instanceObb;

        if (analysis.SignificantFaces.Count > 0)
            baseResult["significant_faces"] = analysis.SignificantFaces;

        return new OpResult { Ok = true, Data = baseResult };
    }

    // ------------------------------------------------------------------
    // Shared helpers.
    // ------------------------------------------------------------------

    private static Dictionary<string, object> BuildBaseResult(Rhino.RhinoDoc doc, RhinoObject obj, Rhino.Geometry.BoundingBox bb)
    {
        // The group lookup is rebuilt from the whole document on every call; it is then used only
        // for this object's id.
        var groupLookup = QueryOp.BuildGroupLookup(doc);
        var result = new Dictionary<string, object>
        {
            ["id"] = obj.Id.ToString(),
            ["name"] = obj.Attributes.Name ?? "",
            ["type"] = obj.ObjectType.ToString(),
            ["layer"] = doc.Layers[obj.Attributes.LayerIndex].FullPath,
            ["bounding_box"] = QueryOp.FormatBbox(bb),
        };

        // The "groups" key appears only when the object belongs to at least one group.
        if (groupLookup.TryGetValue(obj.Id, out var groups) && groups.Count > 0)
            result["groups"] = groups;

        var userStrings = obj.Attributes.GetUserStrings();
        if (userStrings != null && userStrings.Count > 0)
        {
            var userData = new Dictionary<string, string>();
            foreach (string key in userStrings.AllKeys)
            {
                // Null keys are skipped and null values become empty strings, so "user_data" never
                // holds nulls.
                if (key == null) continue;
                userData[key] = userStrings[key] ?? "";
            }
            result["user_data"] = userData;
        }

        return result;
    }

    /// <summary>
    /// Row-major order puts M00..M03 first, so the translation terms M03, M13 and M23 land at
    /// indices 3, 7 and 11 (a pure move by (5,0,0) gives 5 at index 3).
    /// </summary>
    private static double[] FormatTransform(Rhino.Geometry.Transform xform)
    {
        return new[]
        {
            xform.M00, xform.M01, xform.M02, xform.M03,
            xform.M10, xform.M11, xform.M12, xform.M13,
            xform.M20, xform.M21, xform.M22, xform.M23,
            xform.M30, xform.M31, xform.M32, xform.M33,
        };
    }

    /// <summary>
    /// A Brep is returned as-is, an Extrusion is converted to a new Brep, and anything else yields
    /// null, which makes the caller skip surface area.
    /// </summary>
    private static Rhino.Geometry.Brep ToBrepOrNull(Rhino.Geometry.GeometryBase geometry)
    {
        if (geometry is Rhino.Geometry.Brep brep) return brep;
        if (geometry is Rhino.Geometry.Extrusion ext) return ext.ToBrep();
        return null;
    }
}
