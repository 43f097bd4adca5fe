/*
 * Implements "manage_layers". Execute dispatches on "action" to five handlers that find layers by
 * full path with FindByFullPath, edit the Layer object, and write it back with doc.Layers.Modify
 * at the same index. Delete cascades: it gathers the target's descendant layers depth-first, moves
 * every object on them to the Default layer, and then deletes children before parents. Colors are
 * read as 6-digit hex strings through ParseColor and reported back in the same "#RRGGBB" form.
 * Unknown actions throw ArgumentException.
 */
using Rhino;
using Rhino.DocObjects;
using System;
using System.Collections.Generic;
using System.Linq;
using DalnoRel.Server.Models;

namespace DalnoRel.Server.Ops
{
    /// <summary>
    /// Manage Rhino layers: create, rename, set properties, list, or delete.
    ///
    /// Action: {"action": "create", "name": "my_layer", "color": "#FF0000", "visible": true}
    /// Action: {"action": "rename", "name": "old_name", "new_name": "new_name"}
    /// Action: {"action": "set_properties", "name": "my_layer", "visible": false}
    /// Action: {"action": "list"}
    /// Action: {"action": "delete", "name": "my_layer"}
    /// </summary>
    public class LayerOp : IOp
    {
        public string Name => "manage_layers";

        public OpResult Execute(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
        {
            var action = ArgHelper.GetString(args, "action");

            return action switch
            {
                "create" => Create(doc, args),
                "rename" => Rename(doc, args),
                "set_properties" => SetProperties(doc, args),
                "list" => ListLayers(doc),
                "delete" => Delete(doc, args),
                _ => throw new ArgumentException($"Unknown manage_layers action: '{action}'")
            };
        }

        /// <summary>
        /// Creating a layer that already exists is not an error: the optional color and visible
        /// values are applied to the existing layer, and already_existed is returned as true.
        /// </summary>
        private static OpResult Create(RhinoDoc doc, Dictionary<string, object> args)
        {
            var name = ArgHelper.GetString(args, "name");

            // Check if layer already exists
            int existingIndex = doc.Layers.FindByFullPath(name, -1);
            if (existingIndex >= 0)
            {
                var existing = doc.Layers[existingIndex];

                // Apply optional properties on the existing layer
                var existingColor = ArgHelper.GetOptionalString(args, "color");
                if (existingColor != null)
                    existing.Color = ParseColor(existingColor);
                if (ArgHelper.HasNonNull(args, "visible"))
                    existing.IsVisible = ArgHelper.GetBool(args, "visible");

                doc.Layers.Modify(existing, existingIndex, true);

                return new OpResult
                {
                    Ok = true,
                    Data = new Dictionary<string, object>
                    {
                        ["layer_name"] = existing.FullPath,
                        ["layer_index"] = existingIndex,
                        ["already_existed"] = true
                    }
                };
            }

            // Create the new layer
            int index = doc.Layers.AddPath(name);
            // AddPath returns a negative index on failure, and that becomes CREATE_FAILED before
            // any property is set.
            if (index < 0)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "CREATE_FAILED", Message = $"Failed to create layer '{name}'" }
                };

            // Get the full layer reference (AddPath may have created parent layers too)
            var layer = doc.Layers[index];

            // Apply optional properties
            var color = ArgHelper.GetOptionalString(args, "color");
            // color and visible are applied only when supplied, and visible must also be non-null;
            // any other layer property keeps its default.
            if (color != null)
                layer.Color = ParseColor(color);

            if (ArgHelper.HasNonNull(args, "visible"))
                layer.IsVisible = ArgHelper.GetBool(args, "visible");

            // Re-commit the properties to the document
            doc.Layers.Modify(layer, index, true);

            return new OpResult
            {
                Ok = true,
                Data = new Dictionary<string, object>
                {
                    ["layer_name"] = layer.FullPath,
                    ["layer_index"] = index
                }
            };
        }

        /// <summary>
        /// Renames by full path but keeps the layer under its current parent. Only the last "::"
        /// segment of new_name is used.
        /// </summary>
        private static OpResult Rename(RhinoDoc doc, Dictionary<string, object> args)
        {
            var currentName = ArgHelper.GetString(args, "name");
            var newName = ArgHelper.GetString(args, "new_name");

            int index = doc.Layers.FindByFullPath(currentName, -1);
            if (index < 0)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Layer '{currentName}' not found" }
                };

            var layer = doc.Layers[index];
            // Handle nested path: "parent::child" → just rename the child portion
            var parts = newName.Split("::");
            // new_name "A::B" on layer "X::Old" sets Name to "B", giving full path "X::B"; the "A"
            // part is dropped rather than re-parenting the layer.
            layer.Name = parts.Length > 1 ? parts[^1] : newName;
            doc.Layers.Modify(layer, index, true);

            return new OpResult
            {
                Ok = true,
                Data = new Dictionary<string, object>
                {
                    ["old_name"] = currentName,
                    ["new_name"] = layer.FullPath
                }
            };
        }

        /// <summary>
        /// visible, locked and color are each optional, and any that are absent keep their current
        /// values.
        /// </summary>
        private static OpResult SetProperties(RhinoDoc doc, Dictionary<string, object> args)
        {
            var name = ArgHelper.GetString(args, "name");

            int index = doc.Layers.FindByFullPath(name, -1);
            if (index < 0)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Layer '{name}' not found" }
                };

            var layer = doc.Layers[index];

            // Apply optional properties
            if (ArgHelper.HasNonNull(args, "visible"))
                layer.IsVisible = ArgHelper.GetBool(args, "visible");

            if (ArgHelper.HasNonNull(args, "locked"))
                layer.IsLocked = ArgHelper.GetBool(args, "locked");

            var color = ArgHelper.GetOptionalString(args, "color");
            if (color != null)
                layer.Color = ParseColor(color);

            doc.Layers.Modify(layer, index, true);

            // The result reports the layer's state after Modify for all three properties, changed
            // or not. The color is written as two uppercase hex digits per channel, so R=255, G=0,
            // B=16 gives "#FF0010".
            return new OpResult
            {
                Ok = true,
                Data = new Dictionary<string, object>
                {
                    ["layer_name"] = layer.FullPath,
                    ["visible"] = layer.IsVisible,
                    ["locked"] = layer.IsLocked,
                    ["color"] = $"#{layer.Color.R:X2}{layer.Color.G:X2}{layer.Color.B:X2}"
                }
            };
        }

        private static OpResult Delete(RhinoDoc doc, Dictionary<string, object> args)
        {
            var name = ArgHelper.GetString(args, "name");

            int index = doc.Layers.FindByFullPath(name, -1);
            if (index < 0)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Layer '{name}' not found" }
                };

            var layer = doc.Layers[index];
            // The layer at index 0 is refused outright, whatever its name.
            if (layer.Index == 0)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "BAD_ARGS", Message = "Cannot delete the default layer" }
                };

            // Rhino's doc.Layers.Delete() fails on layers that contain objects
            // or have child layers. Cascade: move every object on the target
            // and its descendants to Default, then delete bottom-up so children
            // go before parents.
            int defaultLayerIndex = doc.Layers.FindByFullPath("Default", 0);

            // defaultLayerIndex falls back to 0 when no layer has the full path "Default", because
            // that is the not-found value passed to FindByFullPath.
            var deletedNames = new List<string>();
            int movedObjects = 0;

            // Walk the target and its descendants bottom-up (children first) so
            // the document state stays consistent at every delete step.
            var subtree = CollectLayerSubtree(doc, layer.Id);
            // For target P with child C, which itself has child G, the list is [G, C, P], so each
            // layer is emptied and deleted only after all of its children.
            subtree.Add(layer);   // target itself > process last

            foreach (var sub in subtree)
            {
                // Objects are reassigned one at a time with CommitChanges, and movedObjects totals
                // them across the whole subtree, not just the target layer.
                foreach (var obj in doc.Objects.FindByLayer(sub))
                {
                    obj.Attributes.LayerIndex = defaultLayerIndex;
                    obj.CommitChanges();
                    movedObjects++;
                }
                // Only layers that Delete reports as removed are recorded, so the result is still
                // Ok when some deletions failed, as long as at least one succeeded.
                if (doc.Layers.Delete(sub.Index, true))
                    deletedNames.Add(sub.FullPath);
            }

            // OP_FAILED is returned only when not a single layer in the subtree could be deleted,
            // even though objects may already have been moved to Default.
            if (deletedNames.Count == 0)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "OP_FAILED", Message = $"Failed to delete layer '{name}'" }
                };

            return new OpResult
            {
                Ok = true,
                Data = new Dictionary<string, object>
                {
                    ["deleted_layers"] = deletedNames,
                    ["deleted_count"] = deletedNames.Count,
                    ["objects_moved_to_default"] = movedObjects
                }
            };
        }

        /// <summary>
        /// Recursively gathers every non-deleted descendant of parentId in post-order,
        /// grandchildren before their parent, and leaves out the layer with parentId itself. Each
        /// level scans the whole layer table.
        /// </summary>
        private static List<Layer> CollectLayerSubtree(RhinoDoc doc, Guid parentId)
        {
            var result = new List<Layer>();
            foreach (var candidate in doc.Layers.Where(l => !l.IsDeleted && l.ParentLayerId == parentId))
            {
                // Depth-first: push grandchildren first, then this child.
                result.AddRange(CollectLayerSubtree(doc, candidate.Id));
                result.Add(candidate);
            }
            return result;
        }

        private static OpResult ListLayers(RhinoDoc doc)
        {
            var layersList = new List<Dictionary<string, object>>();

            // object_count counts only the objects sitting directly on each layer, not those on
            // its child layers, and scans every document object once per listed layer.
            foreach (var layer in doc.Layers.Where(l => !l.IsDeleted))
            {
                // Count objects on this layer (excluding deleted ones)
                int objectCount = doc.Objects.Count(o => !o.IsDeleted && o.Attributes.LayerIndex == layer.Index);

                layersList.Add(new Dictionary<string, object>
                {
                    ["name"] = layer.FullPath,
                    ["visible"] = layer.IsVisible,
                    ["locked"] = layer.IsLocked,
                    ["color"] = $"#{layer.Color.R:X2}{layer.Color.G:X2}{layer.Color.B:X2}",
                    ["object_count"] = objectCount
                });
            }

            return new OpResult
            {
                Ok = true,
                Data = new Dictionary<string, object>
                {
                    ["count"] = layersList.Count,
                    ["layers"] = layersList
                }
            };
        }

        /// <summary>
        /// Parse a hex color string (e.g., "#FF0000" or "FF0000") into a System.Drawing.Color.
        /// </summary>
        private static System.Drawing.Color ParseColor(string hex)
        {
            // TrimStart removes all leading '#' characters. Exactly six characters must remain, so
            // "#FF8000" gives r=255, g=128, b=0 with full alpha, and a non-hex digit makes
            // int.Parse throw.
            hex = hex.TrimStart('#');
            if (hex.Length != 6)
                throw new ArgumentException($"Color must be a 6-digit hex string, got '{hex}'");

            int r = int.Parse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            int g = int.Parse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
            int b = int.Parse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);

            return System.Drawing.Color.FromArgb(r, g, b);
        }
    }
}
