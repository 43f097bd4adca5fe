/*
 * Dispatches the "block" operation on its "action" argument to handlers that create, insert,
 * update and list Rhino instance definitions and their instances. Create and update copy geometry
 * and attributes from target objects, which are resolved through ArgHelper and the optional
 * RefStore, and write the copies into a definition. They delete the source objects only after that
 * write succeeds, and they report as consumed only the objects actually deleted. Insert builds a
 * transform from point, scale and rotation, then sets the name and layer, with EnsureLayer finding
 * or creating the layer. Lookup and Rhino failures return Ok=false with an error code; an unknown
 * action, or an empty target on create, throws.
 */
using System.Collections.Generic;
using System.Linq;
using DalnoRel.Server.Models;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Guid = System.Guid;

namespace DalnoRel.Server.Ops;

/// <summary>
/// BlockOp manages Rhino instance definitions (blocks).
///
/// Rhino refers to reusable geometry as "instance definitions" (definitions).
/// An instance definition contains geometry that can be placed multiple times
/// in the model as "instance references" (instances). When a definition is
/// modified, all instances that reference it update simultaneously — this is
/// how you simulate linked blocks.
///
/// Actions:
/// - create_definition: make existing objects into a reusable def
/// - insert_instance:   place an instance of a definition at a point
/// - update_definition: modify a definition's geometry (updates all instances)
/// - list_definitions:  enumerate all definitions with LLM-friendly metadata
/// - list_instances:    enumerate all instances of a given definition
/// </summary>
public class BlockOp : IOp
{
    public string Name => "block";

    public OpResult Execute(RhinoDoc doc, Dictionary<string, object> args, RefStore? refs)
    {
        var action = ArgHelper.GetString(args, "action");

        // An unrecognised action throws rather than returning an Ok=false result.
        return action switch
        {
            "create_definition" => CreateDefinition(doc, args, refs),
            "insert_instance" => InsertInstance(doc, args),
            "update_definition" => UpdateDefinition(doc, args, refs),
            "list_definitions" => ListDefinitions(doc),
            "list_instances" => ListInstances(doc, args),
            _ => throw new System.ArgumentException($"Unknown block action: '{action}'")
        };
    }

    // ── create_definition ──────────────────────────────────────
    //
    // Captures a batch of objects (typically a tree or group) as a reusable
    // definition. The original objects are deleted and reported as consumed.

    private static OpResult CreateDefinition(RhinoDoc doc, Dictionary<string, object> args, RefStore? refs)
    {
        var blockName = ArgHelper.GetString(args, "name");
        var basePoint = ArgHelper.GetPoint3d(args, "base_point");
        var targetIds = ArgHelper.ResolveTarget(args, refs);

        // Create throws on an empty target list, whereas update reports NO_GEOMETRY for the same
        // input.
        if (targetIds.Count == 0)
            throw new System.ArgumentException("'target' must reference at least one object");

        // Check if a definition with this name already exists
        var existing = doc.InstanceDefinitions.Find(blockName);
        // Only a live definition blocks the name; a deleted definition with the same name does
        // not.
        if (existing != null && !existing.IsDeleted)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "ALREADY_EXISTS", Message = $"Block definition '{blockName}' already exists" }
            };

        // Collect geometry and attributes from the target objects
        var geometry = new List<GeometryBase>();
        var attributes = new List<ObjectAttributes>();
        // IDs that no longer resolve are skipped silently. Geometry and attributes are appended
        // together, so the two lists stay parallel. The duplicates give the definition copies that
        // are independent of the originals deleted below.
        foreach (var id in targetIds)
        {
            var obj = doc.Objects.FindId(id);
            if (obj == null) continue;
            geometry.Add(obj.Geometry.Duplicate());
            attributes.Add(obj.Attributes.Duplicate());
        }

        // If no ID resolved, nothing is created and nothing is deleted.
        if (geometry.Count == 0)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "NO_GEOMETRY", Message = "No valid geometry found in target objects" }
            };

        // Create the definition relative to the base point
        var defIdx = doc.InstanceDefinitions.Add(
            blockName,
            description: "",
            basePoint,
            geometry,
            attributes);

        // A negative index means Add failed; the original objects are left untouched.
        if (defIdx < 0)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "CREATE_FAILED", Message = $"Failed to create block definition '{blockName}'" }
            };

        // Delete the original objects
        var consumed = new List<string>();
        // Only IDs whose deletion succeeds are reported as consumed. object_count is the number of
        // resolved objects, which can be smaller than the number of targets.
        foreach (var id in targetIds)
        {
            if (doc.Objects.Delete(id, delete: true))
                consumed.Add(id.ToString());
        }

        return new OpResult
        {
            Ok = true,
            ConsumedIds = consumed,
            Data = new Dictionary<string, object>
            {
                ["block_name"] = blockName,
                ["definition_index"] = defIdx,
                ["object_count"] = geometry.Count
            }
        };
    }

    // ── insert_instance ─────────────────────────────────────────

    private static OpResult InsertInstance(RhinoDoc doc, Dictionary<string, object> args)
    {
        var blockName = ArgHelper.GetString(args, "block_name");
        var insertionPoint = ArgHelper.GetPoint3d(args, "insertion_point");

        var def = doc.InstanceDefinitions.Find(blockName);
        if (def == null || def.IsDeleted)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Block definition '{blockName}' not found" }
            };

        // Build the instance transform: translation + optional scale + optional rotation
        var xform = Transform.Translation(insertionPoint.X, insertionPoint.Y, insertionPoint.Z);

        // The final transform is translation * scale * rotation, so a point is rotated first, then
        // scaled, then moved. With rotation 90, scale (2,1,1) and insertion (10,0,0), definition
        // point (1,0,0) rotates to (0,1,0), stays (0,1,0) after scaling X, and lands at (10,1,0).
        var scale = ArgHelper.GetOptionalPoint3d(args, "scale");
        if (scale.HasValue)
        {
            var s = scale.Value;
            // The X, Y and Z of the "scale" point are per-axis factors, applied along the world
            // axes through the origin.
            var scaleXform = Transform.Scale(new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis), s.X, s.Y, s.Z);
            xform = xform * scaleXform;
        }

        var rotation = ArgHelper.GetOptionalDouble(args, "rotation_degrees", 0);
        // Rotations within 0.001 degrees of zero are ignored. Otherwise degrees are converted to
        // radians and the rotation turns about the Z axis through the origin.
        if (System.Math.Abs(rotation) > 0.001)
        {
            var rotXform = Transform.Rotation(
                rotation * System.Math.PI / 180.0,
                Vector3d.ZAxis,
                Point3d.Origin);
            xform = xform * rotXform;
        }

        var instId = doc.Objects.AddInstanceObject(def!.Index, xform);
        // An empty Guid signals that the instance could not be added.
        if (instId == Guid.Empty)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "INSERT_FAILED", Message = $"Failed to insert instance of '{blockName}'" }
            };

        // Apply optional name and layer
        var instObj = doc.Objects.FindId(instId);
        if (instObj != null)
        {
            var attrModified = false;
            // Changes go to a copy of the attributes, which is written back in a single
            // ModifyAttributes call only if the name or layer changed.
            var layerAttrs = instObj.Attributes.Duplicate();

            var newName = ArgHelper.GetOptionalString(args, "name");
            // An empty string is treated the same as an absent argument.
            if (!string.IsNullOrEmpty(newName))
            {
                layerAttrs.Name = newName;
                attrModified = true;
            }

            var layerName = ArgHelper.GetOptionalString(args, "layer");
            if (!string.IsNullOrEmpty(layerName))
            {
                // EnsureLayer may create the layer here, and it throws if creation fails, after
                // the instance already exists.
                layerAttrs.LayerIndex = EnsureLayer(doc, layerName);
                attrModified = true;
            }

            if (attrModified)
                doc.Objects.ModifyAttributes(instObj, layerAttrs, ignoreDocPermissions: true);
        }

        // The echoed insertion point is rounded to two decimals, so 1.234 becomes 1.23. Scale and
        // rotation are not echoed.
        return new OpResult
        {
            Ok = true,
            CreatedIds = new List<string> { instId.ToString() },
            Data = new Dictionary<string, object>
            {
                ["block_name"] = blockName,
                ["instance_id"] = instId.ToString(),
                ["insertion_point"] = new double[]
                {
                    System.Math.Round(insertionPoint.X, 2),
                    System.Math.Round(insertionPoint.Y, 2),
                    System.Math.Round(insertionPoint.Z, 2)
                }
            }
        };
    }

    // ── update_definition ──────────────────────────────────────

    private static OpResult UpdateDefinition(RhinoDoc doc, Dictionary<string, object> args, RefStore? refs)
    {
        var blockName = ArgHelper.GetString(args, "block_name");
        // Replacement objects come from the "new_geometry_target" key rather than "target".
        var targetIds = ArgHelper.ResolveTargetFromKey(args, refs, "new_geometry_target");

        var def = doc.InstanceDefinitions.Find(blockName);
        if (def == null || def.IsDeleted)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Block definition '{blockName}' not found" }
            };

        // Gather new geometry and attributes from target
        var geometry = new List<GeometryBase>();
        var attributes = new List<ObjectAttributes>();
        // Same collection as in create: unresolved IDs are skipped, and the parallel lists hold
        // duplicates.
        foreach (var id in targetIds)
        {
            var obj = doc.Objects.FindId(id);
            if (obj == null) continue;
            geometry.Add(obj.Geometry.Duplicate());
            attributes.Add(obj.Attributes.Duplicate());
        }

        if (geometry.Count == 0)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "NO_GEOMETRY", Message = "No valid geometry found in target objects" }
            };

        // ModifyGeometry replaces the definition's content, which is why the sources can be
        // deleted afterwards.
        var success = doc.InstanceDefinitions.ModifyGeometry(def.Index, geometry, attributes);

        if (!success)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "UPDATE_FAILED", Message = $"Failed to update block definition '{blockName}'" }
            };

        // Delete the temporary source objects
        var consumed = new List<string>();
        foreach (var id in targetIds)
        {
            if (doc.Objects.Delete(id, delete: true))
                consumed.Add(id.ToString());
        }

        // The definition is read again by index after the change, and a null reference array
        // counts as zero instances.
        var instanceCount = doc.InstanceDefinitions[def.Index].GetReferences(0)?.Length ?? 0;

        return new OpResult
        {
            Ok = true,
            ConsumedIds = consumed,
            Data = new Dictionary<string, object>
            {
                ["block_name"] = blockName,
                ["object_count"] = geometry.Count,
                ["instances_updated"] = instanceCount
            }
        };
    }

    // ── list_definitions ───────────────────────────────────────

    private static OpResult ListDefinitions(RhinoDoc doc)
    {
        var definitions = new List<Dictionary<string, object?>>();

        // Deleted definitions are excluded from both the list and the total count.
        foreach (var def in doc.InstanceDefinitions.Where(d => !d.IsDeleted))
        {
            var refs = def.GetReferences(0);

            // BoundingBox.Empty is invalid, so a definition with no objects keeps an invalid box
            // and reports its center as the origin.
            var bbox = BoundingBox.Empty;
            foreach (var obj in def.GetObjects())
                bbox.Union(obj.Geometry.GetBoundingBox(accurate: true));

            var center = bbox.IsValid ? bbox.Center : Point3d.Origin;
            // The axis offset may have no value; in that case the entry carries null rather than
            // omitting the key.
            var defAxisOffset = GeometryAnalyzer.ComputeDefinitionAxisOffset(def);

            var entry = new Dictionary<string, object?>
            {
                ["name"] = def.Name,
                ["description"] = def.Description ?? "",
                ["object_count"] = def.ObjectCount,
                ["instance_count"] = refs?.Length ?? 0,
                ["geometry_center"] = new double[]
                {
                    System.Math.Round(center.X, 2),
                    System.Math.Round(center.Y, 2),
                    System.Math.Round(center.Z, 2)
                },
                ["definition_axis_offset"] = defAxisOffset.HasValue ? System.Math.Round(defAxisOffset.Value, 2) : null,
            };

            definitions.Add(entry);
        }

        return new OpResult
        {
            Ok = true,
            Data = new Dictionary<string, object>
            {
                ["definitions"] = definitions,
                ["_meta"] = new Dictionary<string, object>
                {
                    ["total_definitions"] = definitions.Count
                }
            }
        };
    }

    // ── Helpers ─────────────────────────────────────────────────

    private static int EnsureLayer(RhinoDoc doc, string name)
    {
        // Lookup order: exact full path first (-1 is the not-found value), then plain name, then
        // creation with AddPath.
        var idx = doc.Layers.FindByFullPath(name, -1);
        if (idx >= 0) return idx;

        var existing = doc.Layers.FindName(name);
        if (existing != null) return existing.Index;

        idx = doc.Layers.AddPath(name);
        if (idx < 0)
            throw new System.ArgumentException($"Failed to create layer '{name}'");
        return idx;
    }

    // ── list_instances ─────────────────────────────────────────

    private static OpResult ListInstances(RhinoDoc doc, Dictionary<string, object> args)
    {
        var definitionName = ArgHelper.GetString(args, "definition_name");

        var def = doc.InstanceDefinitions.Find(definitionName);
        if (def == null || def.IsDeleted)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Block definition '{definitionName}' not found" }
            };

        var refs = def.GetReferences(0);
        // A definition with no instances is a successful, empty result, not an error.
        if (refs == null || refs.Length == 0)
            return new OpResult
            {
                Ok = true,
                Data = new Dictionary<string, object>
                {
                    ["definition_name"] = definitionName,
                    ["instances"] = new List<Dictionary<string, object>>(),
                    ["_meta"] = new Dictionary<string, object> { ["total_instances"] = 0 }
                }
            };

        // The group lookup is built once per call and then queried by instance ID.
        var groupLookup = QueryOp.BuildGroupLookup(doc);

        var instances = new List<Dictionary<string, object>>();
        var defAxisOffset = GeometryAnalyzer.ComputeDefinitionAxisOffset(def);
        // The axis offset depends only on the definition, so it is computed once and repeated in
        // every entry.
        var offsetRounded = defAxisOffset.HasValue ? System.Math.Round(defAxisOffset.Value, 2) : (object?)null;

        foreach (var rhinoObj in refs)
        {
            // References that are not InstanceObject are skipped, so total_instances can be lower
            // than the reference count.
            if (rhinoObj is not InstanceObject inst) continue;

            // Uses the fast, less accurate box, unlike list_definitions, which asks for accurate
            // boxes.
            var instGeoBbox = inst.Geometry.GetBoundingBox(accurate: false);

            var xformInfo = TransformHelper.DecomposeInstanceTransform(inst.InstanceXform);

            var entry = new Dictionary<string, object>
            {
                ["instance_id"] = inst.Id.ToString(),
                ["name"] = inst.Attributes.Name ?? "",
                ["layer"] = doc.Layers[inst.Attributes.LayerIndex].FullPath,
                ["bounding_box"] = QueryOp.FormatBbox(instGeoBbox),
                ["definition_axis_offset"] = offsetRounded,
            };

            // Keys from the decomposed transform are merged into the entry and overwrite any base
            // key with the same name.
            foreach (var kvp in xformInfo)
                entry[kvp.Key] = kvp.Value;

            // The "groups" key is added only when the instance belongs to at least one group.
            if (groupLookup.TryGetValue(inst.Id, out var groups) && groups.Count > 0)
                entry["groups"] = groups;

            instances.Add(entry);
        }

        return new OpResult
        {
            Ok = true,
            Data = new Dictionary<string, object>
            {
                ["definition_name"] = definitionName,
                ["instances"] = instances,
                ["_meta"] = new Dictionary<string, object>
                {
                    ["total_instances"] = instances.Count
                }
            }
        };
    }
}
