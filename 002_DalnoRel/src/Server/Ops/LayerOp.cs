/*
 * Dispatches the manage_layers action argument to create, rename, set_properties, list or delete
 * on the Rhino document's layer table, each returning an OpResult whose Data reports layer_id and
 * layer_path for the layers involved. Create addresses a layer by full path; the other mutating
 * actions look up their target by UUID through LayerResolver. The whole dispatch runs inside
 * GuardNotFound, so a dead ID becomes a NOT_FOUND result instead of an exception. Edits are
 * written back through doc.Layers.Modify, and delete walks a subtree deepest-first, clearing each
 * layer's objects before removing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalnoRel.Server.Models;
using Rhino;

namespace DalnoRel.Server.Ops;

public class LayerOp : IOp
{
    public string Name => "manage_layers";

    public OpResult Execute(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        // GuardNotFound catches only LayerNotFoundException, so ArgumentException from bad
        // arguments, an unknown action or a malformed color still propagates to the caller.
        return LayerResolver.GuardNotFound(() =>
        {
            var action = ArgHelper.GetString(args, "action");

            // The match is ordinal and case-sensitive, so "Create" or "LIST" falls through to the
            // unknown-action ArgumentException.
            return action switch
            {
                "create"  => Create(doc, args),
                "rename"  => Rename(doc, args),
                "set_properties" => SetProperties(doc, args),
                "list"    => ListLayers(doc),
                "delete"  => Delete(doc, args),
                _ => throw new ArgumentException($"Unknown manage_layers action: '{action}'")
            };
        });
    }

    /// <summary>
    /// Create keys on the full path: when a layer already has that path it applies only the
    /// supplied color and visible values and reports already_existed true rather than adding a
    /// second layer.
    /// </summary>
    private static OpResult Create(RhinoDoc doc, Dictionary<string, object> args)
    {
        var name = ArgHelper.GetString(args, "name");

        // Check if exists
        var existingIndex = doc.Layers.FindByFullPath(name, -1);
        // -1 is passed as the not-found return value, so any non-negative index means the path is
        // already taken.
        if (existingIndex >= 0)
        {
            var existing = doc.Layers[existingIndex];
            var touched = false;
            if (ArgHelper.HasNonNull(args, "color"))
            {
                existing.Color = ParseColor(ArgHelper.GetColorString(args));
                touched = true;
            }
            if (ArgHelper.HasNonNull(args, "visible"))
            {
                existing.IsVisible = ArgHelper.GetBool(args, "visible");
                touched = true;
            }
            // Modify runs only when a property was supplied, so a plain existence check leaves the
            // document unchanged and TouchedDocument false.
            if (touched) doc.Layers.Modify(existing, existingIndex, true);
            return new OpResult
            {
                Ok = true,
                TouchedDocument = touched,
                Data = new Dictionary<string, object>
                {
                    ["layer_id"] = existing.Id.ToString(),
                    ["layer_path"] = existing.FullPath,
                    ["already_existed"] = true
                }
            };
        }

        // Create new layer
        var newIndex = doc.Layers.AddPath(name);
        // A negative index means the table did not add the layer; that case is returned as
        // CREATE_FAILED rather than thrown.
        if (newIndex < 0)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "CREATE_FAILED", Message = $"Failed to create layer '{name}'" }
            };

        // The layer is edited locally and only committed to the table by the Modify call below.
        var layer = doc.Layers[newIndex];
        if (ArgHelper.HasNonNull(args, "color"))
            layer.Color = ParseColor(ArgHelper.GetColorString(args));
        if (ArgHelper.HasNonNull(args, "visible"))
            layer.IsVisible = ArgHelper.GetBool(args, "visible");

        // Modify runs even when neither color nor visible was given, and a newly added layer
        // always reports TouchedDocument true.
        doc.Layers.Modify(layer, newIndex, true);

        return new OpResult
        {
            Ok = true,
            TouchedDocument = true,
            Data = new Dictionary<string, object>
            {
                ["layer_id"] = layer.Id.ToString(),
                ["layer_path"] = layer.FullPath,
                ["already_existed"] = false
            }
        };
    }

    private static OpResult Rename(RhinoDoc doc, Dictionary<string, object> args)
    {
        var layer = FindLayer(doc, args, "rename");
        var newName = ArgHelper.GetString(args, "new_name");
        // "::" is the layer path separator, so a value such as "A::B" is rejected; moving a layer
        // goes through set_properties with parent_layer_id.
        if (newName.Contains("::", StringComparison.Ordinal))
            throw new ArgumentException(
                $"new_name must be a leaf name, not a path: '{newName}'. " +
                "Use set_properties parent_layer_id to reparent.");
        // The comparison is ordinal, so a case-only change such as "wall" to "Wall" counts as a
        // change and is written.
        var changed = !string.Equals(layer.Name, newName, StringComparison.Ordinal);
        if (changed)
        {
            layer.Name = newName;
            doc.Layers.Modify(layer, layer.Index, true);
        }
        return new OpResult
        {
            Ok = true,
            TouchedDocument = changed,
            Data = new Dictionary<string, object>
            {
                ["layer_id"] = layer.Id.ToString(),
                ["layer_path"] = layer.FullPath
            }
        };
    }

    /// <summary>
    /// Every supplied non-null key is applied to one layer instance and committed with a single
    /// Modify; absent or null keys leave that property as it was.
    /// </summary>
    private static OpResult SetProperties(RhinoDoc doc, Dictionary<string, object> args)
    {
        var layer = FindLayer(doc, args, "set_properties");
        var touched = false;

        if (ArgHelper.HasNonNull(args, "visible"))
        {
            layer.IsVisible = ArgHelper.GetBool(args, "visible");
            touched = true;
        }
        if (ArgHelper.HasNonNull(args, "locked"))
        {
            layer.IsLocked = ArgHelper.GetBool(args, "locked");
            touched = true;
        }
        if (ArgHelper.HasNonNull(args, "color"))
        {
            layer.Color = ParseColor(ArgHelper.GetColorString(args));
            touched = true;
        }
        if (ArgHelper.HasNonNull(args, "material"))
        {
            var materialIndex = MaterialResolver.Resolve(doc, args, "material",
                "manage_layers.set_properties", Log.Warn);
            layer.RenderMaterialIndex = materialIndex;
            touched = true;
        }
        if (ArgHelper.HasNonNull(args, "parent_layer_id"))
        {
            // The "root" keyword yields Guid.Empty, which places the layer at the top level.
            layer.ParentLayerId = ResolveNewParent(doc, args, layer);
            touched = true;
        }
        if (touched) doc.Layers.Modify(layer, layer.Index, true);

        // The layer is re-read by index so the response reflects the table after Modify, including
        // a FullPath recomputed by reparenting.
        var updated = doc.Layers[layer.Index];
        // Color is formatted as uppercase #RRGGBB, e.g. R 255, G 128, B 0 gives "#FF8000".
        var data = new Dictionary<string, object>
        {
            ["layer_id"] = updated.Id.ToString(),
            ["layer_path"] = updated.FullPath,
            ["visible"] = updated.IsVisible,
            ["locked"] = updated.IsLocked,
            ["color"] = $"#{updated.Color.R:X2}{updated.Color.G:X2}{updated.Color.B:X2}"
        };
        // material_id and material_name are omitted, not set to null, when the index is negative
        // or the material is missing or deleted.
        if (updated.RenderMaterialIndex >= 0)
        {
            var attachedMaterial = doc.Materials[updated.RenderMaterialIndex];
            if (attachedMaterial is not null && !attachedMaterial.IsDeleted)
            {
                data["material_id"] = updated.RenderMaterialIndex;
                data["material_name"] = attachedMaterial.Name ?? "";
            }
        }
        return new OpResult { Ok = true, TouchedDocument = touched, Data = data };
    }

    /// <summary>
    /// Validates a <c>parent_layer_id</c> reparent target (or the <c>"root"</c>
    /// keyword) and returns the new <see cref="Rhino.DocObjects.Layer.ParentLayerId"/>
    /// (<see cref="Guid.Empty"/> for root). Self-ancestry is rejected explicitly.
    /// </summary>
    private static Guid ResolveNewParent(RhinoDoc doc, Dictionary<string, object> args,
        Rhino.DocObjects.Layer layer)
    {
        var parentArg = ArgHelper.GetString(args, "parent_layer_id");
        if (string.Equals(parentArg, "root", StringComparison.Ordinal)) return Guid.Empty;

        // Resolve throws ArgumentException for a non-UUID string and LayerNotFoundException for an
        // ID with no live layer.
        var parent = LayerResolver.Resolve(doc, parentArg, "manage_layers.set_properties");
        if (parent.Id == layer.Id)
            throw new ArgumentException("A layer cannot be its own parent");

        // The subtree excludes the layer itself, which is why the self check above is separate;
        // moving A under its grandchild A::B::C would otherwise form a cycle.
        var descendantIds = LayerResolver.CollectLayerSubtree(doc, layer.Id).ConvertAll(l => l.Id);
        if (descendantIds.Exists(id => id == parent.Id))
            throw new ArgumentException(
                $"Cannot move layer under its own descendant '{parent.FullPath}'");

        return parent.Id;
    }

    /// <summary>
    /// Counts of objects handled while clearing a deleted layer subtree.
    /// <see cref="Rehomed"/> objects were moved to the receiving layer;
    /// <see cref="Deleted"/> objects were deleted because
    /// <c>delete_contents</c> was set.
    /// </summary>
    private sealed class LayerContentCounts
    {
        public int Rehomed { get; set; }
        public int Deleted { get; set; }
    }

    private static OpResult Delete(RhinoDoc doc, Dictionary<string, object> args)
    {
        var layer = FindLayer(doc, args, "delete");
        // Only index 0 is guarded here, and it is rejected before any collection or mutation.
        if (layer.Index == 0)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo
                {
                    Code = "BAD_ARGS",
                    Message = "Cannot delete the default layer"
                }
            };

        var layersToDelete = LayerResolver.CollectLayerSubtree(doc, layer.Id);
        // CollectLayerSubtree excludes the root and returns deepest descendants first, so
        // appending the target last removes children before their parent.
        layersToDelete.Add(layer); // children first, then the parent

        var deleteContents = ArgHelper.GetOptionalBool(args, "delete_contents", false);
        // Every index in the subtree is excluded from the destination search, so objects are never
        // moved onto a layer that is about to be removed.
        var deletedIndices = new HashSet<int>(layersToDelete.Select(l => l.Index));

        // Reject the whole operation before any mutation if no live layer remains
        // to receive reassigned content.
        var layerToDeleteTo = deleteContents
            ? null
            : LayerResolver.FindLiveDestination(doc, deletedIndices);
        if (!deleteContents && layerToDeleteTo is null)
        {
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo
                {
                    Code = "OP_FAILED",
                    Message = "No live layer available to receive objects from the deleted subtree"
                }
            };
        }

        var deletedLayers = new List<Dictionary<string, object>>();
        var counts = new LayerContentCounts();
        // For A with child A::B, the order is A::B then A; each layer's objects are moved to the
        // destination or deleted before the layer itself is deleted, and its id and path are
        // recorded before the delete call.
        foreach (var childLayer in layersToDelete)
        {
            var info = new Dictionary<string, object>
            {
                ["layer_id"] = childLayer.Id.ToString(),
                ["layer_path"] = childLayer.FullPath
            };
            ClearLayerContents(doc, childLayer, layerToDeleteTo, counts);
            // A layer whose Delete returns false is left out of deleted_layers, although its
            // objects have already been moved or deleted.
            if (doc.Layers.Delete(childLayer.Index, true))
                deletedLayers.Add(info);
        }

        // OP_FAILED is returned only when no layer was deleted; a partial run still returns Ok
        // with the smaller deleted_count.
        if (deletedLayers.Count == 0)
        {
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo
                {
                    Code = "OP_FAILED",
                    Message = "Failed to delete layer"
                }
            };
        }

        // The log event carries only counts, not layer names or IDs.
        Log.Info(new PluginLogEvent("LAYER_SUBTREE_DELETED", new()
        {
            ["layers_deleted"] = deletedLayers.Count,
            ["objects_rehomed"] = counts.Rehomed,
            ["objects_deleted"] = counts.Deleted,
        }));
        return new OpResult
        {
            Ok = true,
            TouchedDocument = true,
            Data = new Dictionary<string, object>
            {
                ["deleted_layers"] = deletedLayers,
                ["deleted_count"] = deletedLayers.Count,
                ["objects_rehomed"] = counts.Rehomed,
                ["objects_deleted"] = counts.Deleted
            }
        };
    }

    /// <summary>
    /// Moves every object on <paramref name="layer"/> to
    /// <paramref name="destination"/>, or deletes them when
    /// <paramref name="destination"/> is null. Counts of each outcome are
    /// accumulated into <paramref name="counts"/>.
    /// </summary>
    private static void ClearLayerContents(RhinoDoc doc, Rhino.DocObjects.Layer layer,
        Rhino.DocObjects.Layer? destination, LayerContentCounts counts)
    {
        foreach (var obj in doc.Objects.FindByLayer(layer))
        {
            if (destination is null)
            {
                // Only deletions that succeed are counted.
                if (doc.Objects.Delete(obj, true)) counts.Deleted++;
                continue;
            }
            // Rehomed is incremented after CommitChanges whatever that call returns.
            obj.Attributes.LayerIndex = destination.Index;
            obj.CommitChanges();
            counts.Rehomed++;
        }
    }

    private static OpResult ListLayers(RhinoDoc doc)
    {
        // Object totals keyed by layer index.
        var objectCounts = new Dictionary<int, int>();
        // One pass over live objects builds per-layer totals, so each layer below costs a
        // dictionary lookup, and a layer with no objects gets 0 from GetValueOrDefault.
        foreach (var obj in doc.Objects.Where(o => !o.IsDeleted))
        {
            var layerIndex = obj.Attributes.LayerIndex;
            objectCounts[layerIndex] = objectCounts.GetValueOrDefault(layerIndex) + 1;
        }

        var layers = new List<Dictionary<string, object>>();
        // Deleted layers are skipped; list never sets TouchedDocument.
        foreach (var layer in doc.Layers.Where(l => !l.IsDeleted))
        {
            layers.Add(new Dictionary<string, object>
            {
                ["layer_id"] = layer.Id.ToString(),
                ["layer_path"] = layer.FullPath,
                ["visible"] = layer.IsVisible,
                ["locked"] = layer.IsLocked,
                ["color"] = $"#{layer.Color.R:X2}{layer.Color.G:X2}{layer.Color.B:X2}",
                ["object_count"] = objectCounts.GetValueOrDefault(layer.Index)
            });
        }
        return new OpResult
        {
            Ok = true,
            Data = new Dictionary<string, object>
            {
                ["count"] = layers.Count,
                ["layers"] = layers
            }
        };
    }

    // --- Helpers ---

    private static System.Drawing.Color ParseColor(string hex)
    {
        // TrimStart removes every leading '#', so the prefix is optional; exactly six hex digits
        // must remain, e.g. "#1A2B3C" gives r 26, g 43, b 60.
        hex = hex.TrimStart('#');
        if (hex.Length != 6)
            throw new ArgumentException($"Color must be a 6-digit hex string, got '{hex}'");
        var r = int.Parse(hex[..2], System.Globalization.NumberStyles.HexNumber);
        var g = int.Parse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
        var b = int.Parse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
        // int.Parse throws FormatException on non-hex characters such as "GG0000", and FromArgb
        // without alpha yields a fully opaque color.
        return System.Drawing.Color.FromArgb(r, g, b);
    }

    /// <summary>
    /// Every UUID-addressed action reads the "layer_id" argument and tags rejection logs with
    /// "manage_layers.&lt;action&gt;".
    /// </summary>
    private static Rhino.DocObjects.Layer FindLayer(RhinoDoc doc, Dictionary<string, object> args, string action)
    {
        var layerId = ArgHelper.GetString(args, "layer_id");
        return LayerResolver.Resolve(doc, layerId, $"manage_layers.{action}");
    }
}
