/*
 * Runs block operations on a Rhino document, chosen by the string `action` argument: creating,
 * inserting, updating, renaming, deleting, exploding, re-pointing and listing block definitions
 * and their instances. Execute wraps the dispatch in LayerResolver.GuardNotFound and hands the
 * document, arguments and RefStore to one static handler. Handlers read arguments through
 * ArgHelper, look definitions up by name through FindDefinition, change the document, and return
 * an OpResult that carries either an error code or created, consumed and data entries. The
 * RefStore is the only state shared across calls: handlers that remove instances from the document
 * (delete and explode) also remove those ids from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.FileIO;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;

namespace DalnoRel.Server.Ops
{
    /// <summary>
    /// Holds no fields; every handler is static, so all state lives in the RhinoDoc and RefStore
    /// passed to Execute.
    /// </summary>
    public class BlockOp : IOp
    {
        public string Name => "block";

        public Models.OpResult Execute(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
        {
            // The whole dispatch, including the ArgumentException thrown for an unknown action,
            // runs inside the GuardNotFound callback.
            return LayerResolver.GuardNotFound(() =>
            {
            var action = ArgHelper.GetString(args, "action");

            return action switch
            {
                "create_definition" => CreateDefinition(doc, args, refs),
                "insert_instance" => InsertInstance(doc, args),
                "update_definition" => UpdateDefinition(doc, args, refs),
                "rename_definition" => RenameDefinition(doc, args),
                "delete_definition" => DeleteDefinition(doc, args, refs),
                "explode_instance" => ExplodeInstance(doc, args, refs),
                "replace_instance" => ReplaceInstance(doc, args, refs),
                "list_definitions" => ListDefinitions(doc),
                "list_instances" => ListInstances(doc, args),
                _ => throw new ArgumentException($"Unknown block action: '{action}'")
            };
            });
        }

        /// <summary>
        /// A definition flagged IsDeleted counts as no match, so every name lookup in this class
        /// treats it as missing, and CreateDefinition does not report ALREADY_EXISTS for its name.
        /// </summary>
        private static InstanceDefinition? FindDefinition(RhinoDoc doc, string definitionName)
        {
            var definition = doc.InstanceDefinitions.Find(definitionName);
            return definition is null || definition.IsDeleted ? null : definition;
        }

        private static Models.OpResult DefinitionNotFound(string definitionName) => new()
        {
            Ok = false,
            Error = new Models.ErrorInfo { Code = "NOT_FOUND", Message = $"Block definition '{definitionName}' not found" }
        };

        /// <summary>
        /// Throws instead of returning an error result; handlers call it in a first pass over all
        /// targets so one bad id aborts the request before anything is changed.
        /// </summary>
        private static InstanceObject RequireInstance(RhinoDoc doc, Guid id)
        {
            var obj = doc.Objects.FindId(id);
            if (obj is null) throw new ArgumentException($"Object {id} not found");
            if (obj is not InstanceObject instance)
                throw new ArgumentException($"Object {id} is {obj.ObjectType}, expected a block instance");
            return instance;
        }

        // ========== Create Definition ==========

        private static Models.OpResult CreateDefinition(RhinoDoc doc, Dictionary<string, object> args,
            RefStore refs)
        {
            var definitionName = ArgHelper.GetString(args, "definition_name");
            var basePoint = ArgHelper.GetPoint3d(args, "base_point");
            // Targets are resolved through the ref store, so they may be given as stored refs
            // rather than raw ids.
            var targetIds = ArgHelper.ResolveTarget(args, refs);

            if (targetIds.Count == 0)
                throw new ArgumentException("'target' must reference at least one object");

            // The name check runs before any geometry is copied, so a clash returns without
            // touching the document.
            if (FindDefinition(doc, definitionName) is not null)
            {
                return new Models.OpResult
                {
                    Ok = false,
                    Error = new Models.ErrorInfo { Code = "ALREADY_EXISTS", Message = $"Block definition '{definitionName}' already exists" }
                };
            }

            var geometry = new List<GeometryBase>();
            var attributes = new List<ObjectAttributes>();

            // Ids that no longer resolve are skipped silently. Geometry and attributes are added
            // in pairs, so entry i of both lists comes from the same object. They are copies, so
            // deleting the source objects afterwards leaves the definition's contents intact.
            foreach (var id in targetIds)
            {
                var obj = doc.Objects.FindId(id);
                if (obj is null) continue;
                geometry.Add(obj.Geometry.Duplicate());
                attributes.Add(obj.Attributes.Duplicate());
            }

            // Reached only when every target id failed to resolve.
            if (geometry.Count == 0)
            {
                return new Models.OpResult
                {
                    Ok = false,
                    Error = new Models.ErrorInfo { Code = "NO_GEOMETRY", Message = "No valid geometry found in target objects" }
                };
            }

            // A negative index is how a failed Add is reported; the source objects are still in
            // the document at this point.
            var index = doc.InstanceDefinitions.Add(definitionName, "", basePoint, geometry, attributes);
            if (index < 0)
            {
                return new Models.OpResult
                {
                    Ok = false,
                    Error = new Models.ErrorInfo { Code = "CREATE_FAILED", Message = $"Failed to create block definition '{definitionName}'" }
                };
            }

            // Sources are deleted only after the definition exists, so a failure above leaves them
            // in place. Only ids whose delete succeeds are reported as consumed, so skipped ids
            // never appear.
            var consumedIds = new List<string>();
            foreach (var id in targetIds)
            {
                if (doc.Objects.Delete(id, true))
                    consumedIds.Add(id.ToString());
            }

            // object_count counts copied objects, not requested targets: three targets with one
            // missing give object_count 2.
            return new Models.OpResult
            {
                Ok = true,
                ConsumedIds = consumedIds,
                Data = new Dictionary<string, object?>
                {
                    ["definition_name"] = definitionName,
                    ["definition_index"] = index,
                    ["object_count"] = geometry.Count
                }
            };
        }

        // ========== Insert Instance ==========

        private static Models.OpResult InsertInstance(RhinoDoc doc, Dictionary<string, object> args)
        {
            var definitionName = ArgHelper.GetString(args, "definition_name");
            var insertionPoint = ArgHelper.GetPoint3d(args, "insertion_point");

            var definition = FindDefinition(doc, definitionName);
            if (definition is null) return DefinitionNotFound(definitionName);

            // Builds the full placement (frame plus optional scale) before the insert, so the
            // instance is created already positioned.
            var transform = BuildInsertTransform(args, insertionPoint);

            var instanceId = doc.Objects.AddInstanceObject(definition.Index, transform);
            // Guid.Empty is the failure signal from AddInstanceObject.
            if (instanceId == Guid.Empty)
            {
                return new Models.OpResult
                {
                    Ok = false,
                    Error = new Models.ErrorInfo { Code = "INSERT_FAILED", Message = $"Failed to insert instance of '{definitionName}'" }
                };
            }

            // Output coordinates are rounded to a decimal count derived from the model's absolute
            // tolerance.
            var decimals = DisplayDecimals.LengthFor(doc.ModelAbsoluteTolerance);
            return new Models.OpResult
            {
                Ok = true,
                CreatedIds = new List<string> { instanceId.ToString() },
                Data = new Dictionary<string, object?>
                {
                    ["definition_name"] = definitionName,
                    ["instance_id"] = instanceId.ToString(),
                    ["insertion_point"] = WireNumeric.Round(insertionPoint, decimals)
                }
            };
        }

        private static Transform BuildInsertTransform(Dictionary<string, object> args, Point3d insertionPoint)
        {
            // Map the definition's base plane onto the placed frame, then scale non-uniformly
            // about that frame's origin (the insertion point) so the definition keeps its
            // orientation under a non-uniform scale.
            var placementFrame = BuildPlacementFrame(args, insertionPoint);
            // With no scale argument, this plane-to-plane mapping is the whole placement: world
            // origin lands on the frame origin and world X/Y/Z on the frame axes.
            var transform = Transform.PlaneToPlane(Plane.WorldXY, placementFrame);

            var scale = ArgHelper.GetOptionalPoint3d(args, "scale");
            // A missing scale returns the pure placement.
            if (scale is not Point3d s) return transform;

            // In Rhino, A * B applies B first, so the scale acts along world axes before
            // placement. For scale (2,1,1) under a 90° rotation, the stretch follows the
            // definition's own X axis, which ends up along world Y.
            return transform * Transform.Scale(Plane.WorldXY, s.X, s.Y, s.Z);
        }

        // Precedence: full `plane` > `normal` (plus `rotation_degrees`) > world XY (plus `rotation_degrees`).

        private static Plane BuildPlacementFrame(Dictionary<string, object> args, Point3d insertionPoint)
        {
            // In this branch rotation_degrees and normal are ignored, and insertionPoint is not
            // passed on, so the frame's origin comes from the plane spec alone.
            if (ArgHelper.HasNonNull(args, "plane"))
                return TransformHelper.ParsePlaneSpec(args, "plane");

            // Defaults to 0, which skips the rotation step below.
            var rotationDegrees = ArgHelper.GetOptionalDouble(args, "rotation_degrees", 0);
            var hasNormal = ArgHelper.HasNonNull(args, "normal");
            // Vector3d.ZAxis here is only a placeholder; it is used only when hasNormal is true,
            // and then the argument value replaces it.
            var normal = hasNormal ? ArgHelper.GetVector3d(args, "normal") : Vector3d.ZAxis;

            // No `normal` means the caller wants rotation about the world XY plane's normal,
            // so seed the frame with world XY at the insertion point.
            var frame = hasNormal
                ? TransformHelper.FrameFromNormal(insertionPoint, normal)
                : new Plane(insertionPoint, Vector3d.XAxis, Vector3d.YAxis);

            // Values within 0.001 degrees of zero are treated as no rotation. Otherwise degrees
            // become radians (90 → π/2), and the frame spins about its own Z axis through the
            // insertion point, so the origin stays put.
            if (Math.Abs(rotationDegrees) > 0.001)
                frame.Rotate(rotationDegrees * Math.PI / 180.0, frame.ZAxis, insertionPoint);

            return frame;
        }

        // ========== Update Definition ==========

        private static Models.OpResult UpdateDefinition(RhinoDoc doc, Dictionary<string, object> args,
            RefStore refs)
        {
            var definitionName = ArgHelper.GetString(args, "definition_name");
            // New contents come from the `new_geometry_target` key rather than `target`.
            var newTargetIds = ArgHelper.ResolveTargetFromKey(args, refs, "new_geometry_target");

            var definition = FindDefinition(doc, definitionName);
            if (definition is null) return DefinitionNotFound(definitionName);

            var geometry = new List<GeometryBase>();
            var attributes = new List<ObjectAttributes>();

            // Same pairing and skipping rules as in CreateDefinition: copies, one attribute entry
            // per geometry entry, missing ids ignored.
            foreach (var id in newTargetIds)
            {
                var obj = doc.Objects.FindId(id);
                if (obj is null) continue;
                geometry.Add(obj.Geometry.Duplicate());
                attributes.Add(obj.Attributes.Duplicate());
            }

            if (geometry.Count == 0)
            {
                return new Models.OpResult
                {
                    Ok = false,
                    Error = new Models.ErrorInfo { Code = "NO_GEOMETRY", Message = "No valid geometry found in target objects" }
                };
            }

            // Replaces the definition's contents in place by index; every existing instance keeps
            // pointing at it.
            var modified = doc.InstanceDefinitions.ModifyGeometry(definition.Index, geometry, attributes);
            if (!modified)
            {
                return new Models.OpResult
                {
                    Ok = false,
                    Error = new Models.ErrorInfo { Code = "UPDATE_FAILED", Message = $"Failed to update block definition '{definitionName}'" }
                };
            }

            // Source objects are deleted only after the modify succeeded, so a failed update
            // leaves them in the document.
            var consumedIds = new List<string>();
            foreach (var id in newTargetIds)
            {
                if (doc.Objects.Delete(id, true))
                    consumedIds.Add(id.ToString());
            }

            // The definition is read again from the table by index rather than reusing the earlier
            // reference.
            var updatedDefinition = doc.InstanceDefinitions[definition.Index];
            // Reports how many references GetReferences(0) returns, or 0 when it returns null.
            var instancesUpdated = updatedDefinition.GetReferences(0)?.Length ?? 0;

            return new Models.OpResult
            {
                Ok = true,
                ConsumedIds = consumedIds,
                Data = new Dictionary<string, object?>
                {
                    ["definition_name"] = definitionName,
                    ["object_count"] = geometry.Count,
                    ["instances_updated"] = instancesUpdated
                }
            };
        }

        // ========== Rename Definition ==========

        private static Models.OpResult RenameDefinition(RhinoDoc doc, Dictionary<string, object> args)
        {
            var definitionName = ArgHelper.GetString(args, "definition_name");
            var newDefinitionName = ArgHelper.GetString(args, "new_definition_name");

            var definition = FindDefinition(doc, definitionName);
            if (definition is null) return DefinitionNotFound(definitionName);

            // Renaming to a name that resolves to this same definition is fine; a clash with
            // a *different* definition is refused.
            var clash = FindDefinition(doc, newDefinitionName);
            // Comparing indices, not names, is what lets a lookup that resolves back to this same
            // definition pass.
            if (clash is not null && clash.Index != definition.Index)
            {
                return new Models.OpResult
                {
                    Ok = false,
                    Error = new Models.ErrorInfo { Code = "ALREADY_EXISTS", Message = $"Block definition '{newDefinitionName}' already exists" }
                };
            }

            // The comparison is ordinal, so a case-only change such as "Door" to "door" still
            // calls Modify. An identical name skips Modify and reports TouchedDocument false.
            var touchedDocument = !string.Equals(definitionName, newDefinitionName, StringComparison.Ordinal);
            if (touchedDocument
                && !doc.InstanceDefinitions.Modify(definition.Index, newDefinitionName, definition.Description ?? "", quiet: true))
            {
                return new Models.OpResult
                {
                    Ok = false,
                    Error = new Models.ErrorInfo { Code = "UPDATE_FAILED", Message = $"Failed to rename block definition '{definitionName}'" }
                };
            }

            // Success is returned even when nothing changed; previous_definition_name lets the
            // caller tell old from new.
            return new Models.OpResult
            {
                Ok = true,
                TouchedDocument = touchedDocument,
                Data = new Dictionary<string, object?>
                {
                    ["definition_name"] = newDefinitionName,
                    ["previous_definition_name"] = definitionName
                }
            };
        }

        // ========== Delete Definition ==========

        private static Models.OpResult DeleteDefinition(RhinoDoc doc, Dictionary<string, object> args,
            RefStore refs)
        {
            var definitionName = ArgHelper.GetString(args, "definition_name");

            var definition = FindDefinition(doc, definitionName);
            if (definition is null) return DefinitionNotFound(definitionName);

            // A null reference list becomes empty, so a definition with no instances goes straight
            // to deletion whatever delete_instances says.
            var instances = definition.GetReferences(0) ?? Array.Empty<RhinoObject>();
            var deleteInstances = ArgHelper.GetOptionalBool(args, "delete_instances", false);

            // Deleting a definition that still has instances requires an explicit opt-in.
            if (instances.Length > 0 && !deleteInstances)
            {
                return new Models.OpResult
                {
                    Ok = false,
                    Error = new Models.ErrorInfo
                    {
                        Code = "HAS_INSTANCES",
                        Message = $"Block definition '{definitionName}' still has {instances.Length} instance(s). " +
                                  "Pass delete_instances: true to remove them with it."
                    }
                };
            }

            // Capture the instance ids before the delete runs, so any matching ref-store
            // entries can be reaped too.
            var instanceIds = instances.Select(r => r.Id).ToList();

            // deleteInstances is passed through, so when it is true the instances are removed
            // together with the definition.
            if (!doc.InstanceDefinitions.Delete(definition.Index, deleteInstances, quiet: true))
            {
                return new Models.OpResult
                {
                    Ok = false,
                    Error = new Models.ErrorInfo { Code = "DELETE_FAILED", Message = $"Failed to delete block definition '{definitionName}'" }
                };
            }

            // Refs are reaped only after the delete succeeded, so a failed delete leaves the ref
            // store unchanged.
            refs.RemoveIds(instanceIds);
            Log.Info(new PluginLogEvent("BLOCK_DEFINITION_DELETED", new Dictionary<string, object?>
            {
                ["instances_deleted"] = instanceIds.Count
            }));

            // ConsumedIds lists the removed instances, not the definition itself, which has no
            // object id.
            return new Models.OpResult
            {
                Ok = true,
                ConsumedIds = instanceIds.Select(id => id.ToString()).ToList(),
                Data = new Dictionary<string, object?>
                {
                    ["definition_name"] = definitionName,
                    ["instances_deleted"] = instanceIds.Count
                }
            };
        }

        // ========== Explode Instance ==========

        private static Models.OpResult ExplodeInstance(RhinoDoc doc, Dictionary<string, object> args,
            RefStore refs)
        {
            var instanceIds = ArgHelper.ResolveTarget(args, refs);
            var explodeNested = ArgHelper.GetOptionalBool(args, "explode_nested", false);

            // Validate every id up front, before anything is exploded.
            foreach (var targetId in instanceIds) RequireInstance(doc, targetId);

            var createdIds = new List<string>();
            var consumedIds = new List<string>();
            // Each target is looked up again here rather than reusing objects from the validation
            // pass.
            foreach (var targetId in instanceIds)
            {
                var instanceObject = RequireInstance(doc, targetId);
                var pieces = doc.Objects.AddExplodedInstancePieces(instanceObject, explodeNested, true);
                // On a mid-list failure, earlier targets stay exploded. With targets A, B, C where
                // B fails, A's pieces appear in CreatedIds, A is consumed and its ref is dropped,
                // and C is never touched.
                if (pieces is null || pieces.Length == 0)
                {
                    // Instances exploded before this target are already gone, so their refs are stale.
                    refs.RemoveIds(consumedIds.Select(Guid.Parse).ToList());
                    return new Models.OpResult
                    {
                        Ok = false,
                        CreatedIds = createdIds,
                        ConsumedIds = consumedIds,
                        Error = new Models.ErrorInfo { Code = "OP_FAILED", Message = $"Failed to explode instance {targetId}" }
                    };
                }
                // A single instance can yield many pieces, so piece_count can exceed
                // exploded_instances.
                createdIds.AddRange(pieces.Select(p => p.ToString()));
                consumedIds.Add(targetId.ToString());
            }

            // Exploding deletes the parent instances, so their refs are stale.
            refs.RemoveIds(instanceIds);
            return new Models.OpResult
            {
                Ok = true,
                CreatedIds = createdIds,
                ConsumedIds = consumedIds,
                Data = new Dictionary<string, object?>
                {
                    ["exploded_instances"] = consumedIds.Count,
                    ["piece_count"] = createdIds.Count
                }
            };
        }

        // ========== Replace Instance ==========

        private static Models.OpResult ReplaceInstance(RhinoDoc doc, Dictionary<string, object> args,
            RefStore refs)
        {
            var targets = ArgHelper.ResolveTarget(args, refs);
            var definitionName = ArgHelper.GetString(args, "definition_name");

            var definition = FindDefinition(doc, definitionName);
            if (definition is null) return DefinitionNotFound(definitionName);

            // Validate every id up front, before anything is re-pointed.
            foreach (var targetId in targets) RequireInstance(doc, targetId);

            // ReplaceInstanceObject re-points an existing instance in place, preserving its
            // id; if the id did not survive, the item result is an OP_FAILED with that reason.
            return ListApply.CommitAll(
                targets,
                ListApplyIdKind.Modified,
                id =>
                {
                    // A false return means the instance was not re-pointed; the callback stops
                    // there for this id.
                    if (!doc.Objects.ReplaceInstanceObject(id, definition.Index))
                        return ListApplyCommit.Failed("OP_FAILED", $"Failed to re-point instance {id} at '{definitionName}'");
                    // A successful replace is checked again by id, since callers rely on the id
                    // they sent still existing.
                    if (doc.Objects.FindId(id) is null)
                    {
                        Log.Warn(new PluginLogEvent("BLOCK_INSTANCE_ID_NOT_PRESERVED", new Dictionary<string, object?>
                        {
                            ["definition_index"] = definition.Index
                        }));
                        return ListApplyCommit.Failed("OP_FAILED", $"Instance {id} was replaced but its id did not survive — re-query the definition's instances.");
                    }
                    return ListApplyCommit.Committed(id.ToString());
                },
                committedIds => new Dictionary<string, object?>
                {
                    ["definition_name"] = definitionName,
                    ["instances_replaced"] = targets.Count
                });
        }

        // ========== List Definitions ==========

        private static Models.OpResult ListDefinitions(RhinoDoc doc)
        {
            var definitions = new List<Dictionary<string, object?>>();

            var decimals = DisplayDecimals.LengthFor(doc.ModelAbsoluteTolerance);
            // Deleted definitions are filtered out, matching how FindDefinition treats them.
            foreach (var definition in doc.InstanceDefinitions.Where(d => !d.IsDeleted))
            {
                var instances = definition.GetReferences(0);
                // When the union of the definition's objects gives invalid bounds, such as for an
                // empty definition, the center is reported as the world origin.
                var geometryBounds = ObjectBounds.Union(definition.GetObjects());
                var geometryCenter = geometryBounds.IsValid ? geometryBounds.Center : Point3d.Origin;
                // The offset may be null; Log.Warn is passed in as the callback for warnings
                // raised while computing it.
                var axisOffset = InstanceGeometryCollector.ComputeDefinitionAxisOffset(definition, doc, Log.Warn);

                var info = new Dictionary<string, object?>
                {
                    ["name"] = definition.Name,
                    ["description"] = definition.Description ?? "",
                    ["object_count"] = definition.ObjectCount,
                    ["instance_count"] = instances?.Length ?? 0,
                    ["geometry_center"] = WireNumeric.Round(geometryCenter, decimals)
                };
                // Omitted rather than reported as 0 when no axis offset is available.
                if (axisOffset is double offset) info["definition_axis_offset"] = WireNumeric.Round(offset, 2);
                definitions.Add(info);
            }

            // total_definitions equals the length of the definitions list, which contains only
            // non-deleted entries.
            return new Models.OpResult
            {
                Ok = true,
                Data = new Dictionary<string, object?>
                {
                    ["definitions"] = definitions,
                    ["_meta"] = new Dictionary<string, object?>
                    {
                        ["total_definitions"] = definitions.Count
                    }
                }
            };
        }

        // ========== List Instances ==========

        private static Models.OpResult ListInstances(RhinoDoc doc, Dictionary<string, object> args)
        {
            var definitionName = ArgHelper.GetString(args, "definition_name");

            var definition = FindDefinition(doc, definitionName);
            if (definition is null) return DefinitionNotFound(definitionName);

            var instances = definition.GetReferences(0);
            // The empty result carries the same keys as the full one, so callers can read it
            // without special-casing.
            if (instances is null || instances.Length == 0)
            {
                return new Models.OpResult
                {
                    Ok = true,
                    Data = new Dictionary<string, object?>
                    {
                        ["definition_name"] = definitionName,
                        ["instances"] = new List<Dictionary<string, object?>?>(),
                        ["layers"] = new List<Dictionary<string, object?>>(),
                        ["_meta"] = new Dictionary<string, object?> { ["total_instances"] = 0 }
                    }
                };
            }

            // Maps object ids to their groups; used below to attach group membership per instance.
            var groupLookup = QueryOp.BuildGroupLookup(doc);
            var instancesList = new List<Dictionary<string, object?>?>();
            var decimals = DisplayDecimals.LengthFor(doc.ModelAbsoluteTolerance);
            // Every instance of a given definition shares the definition's axis offset.
            var definitionAxisOffset = InstanceGeometryCollector.ComputeDefinitionAxisOffset(definition, doc, Log.Warn);
            // Rounded once outside the loop, since the value is identical for every instance.
            var roundedDefinitionAxisOffset = definitionAxisOffset is double axisOffset
                ? (double?)WireNumeric.Round(axisOffset, 2)
                : null;

            foreach (var instanceRef in instances)
            {
                // References that are not InstanceObject are skipped, so total_instances can be
                // smaller than the number of references.
                if (instanceRef is not InstanceObject instanceObj) continue;

                var worldBbox = ObjectBounds.Of(instanceObj);
                var xformInfo = TransformHelper.DecomposeInstanceTransform(instanceObj.InstanceXform, decimals);

                var info = new Dictionary<string, object?>
                {
                    ["instance_id"] = instanceObj.Id.ToString(),
                    ["name"] = instanceObj.Attributes.Name ?? "",
                    ["layer_id"] = doc.Layers[instanceObj.Attributes.LayerIndex].Id.ToString(),
                    ["bounding_box"] = WireNumeric.RoundBox(worldBbox, decimals)
                };
                if (roundedDefinitionAxisOffset is double nonFactoredOffset)
                    info["definition_axis_offset"] = nonFactoredOffset;
                // Decomposed transform entries are copied last, so any key they share with the
                // fields above replaces that field.
                foreach (var kvp in xformInfo)
                    info[kvp.Key] = kvp.Value;
                // The groups key is added only when the instance belongs to at least one group.
                if (groupLookup.TryGetValue(instanceObj.Id, out var groups) && groups.Count > 0)
                    info["groups"] = groups;

                instancesList.Add(info);
            }

            return new Models.OpResult
            {
                Ok = true,
                Data = new Dictionary<string, object?>
                {
                    ["definition_name"] = definitionName,
                    // layer_id resolved via top-level `layers`.
                    ["layers"] = LayerResolver.BuildLayerDictionary(doc, instances),
                    ["instances"] = instancesList,
                    ["_meta"] = new Dictionary<string, object?> { ["total_instances"] = instancesList.Count }
                }
            };
        }
    }
}
