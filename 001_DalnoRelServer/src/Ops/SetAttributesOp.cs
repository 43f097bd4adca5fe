/*
 * Applies the attribute arguments in `args` to every resolved target object. For each object it
 * edits a copy of the attributes, then commits that copy to the document. Layers and materials
 * that are named but missing are created on demand. On any failure it stops at once; objects
 * handled earlier in the loop keep their changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using DalnoRel.Server.Models;
using Rhino;
using Rhino.DocObjects;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Set display attributes on objects: color, name, layer, material, line_weight, print_color, visible.
/// Only non-null args are applied; nulls are skipped.
/// </summary>
public class SetAttributesOp : IOp
{
    public string Name => "set_attributes";

    public OpResult Execute(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        // Targets can come from direct ids or from a name stored in the `RefStore` by an earlier
        // op in the same batch.
        var ids = ArgHelper.ResolveTarget(args, refs);
        var results = new List<string>();

        // With zero targets the loop body never runs, so the result is `Ok` with an empty list and
        // the arguments are never checked.
        foreach (var id in ids)
        {
            var obj = doc.Objects.FindId(id);
            if (obj is null)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {id} not found" }
                };

            // The copy is edited so that nothing reaches the document until `ModifyAttributes`
            // succeeds.
            var attrs = obj.Attributes.Duplicate();
            bool changed = false;

            // Color
            if (ArgHelper.HasNonNull(args, "color"))
            {
                var hex = ArgHelper.GetColorString(args);
                attrs.ObjectColor = ParseHexColor(hex);
                // Switching the source to the object makes the new color display instead of the
                // layer's color.
                attrs.ColorSource = ObjectColorSource.ColorFromObject;
                changed = true;
            }

            // Name
            if (ArgHelper.HasNonNull(args, "name"))
            {
                attrs.Name = ArgHelper.GetString(args, "name");
                changed = true;
            }

            // Layer
            if (ArgHelper.HasNonNull(args, "layer"))
            {
                var layerName = ArgHelper.GetString(args, "layer");
                // This runs once per object. After the first object creates a missing layer, later
                // objects find it by name, so only one layer is added.
                var layerIdx = EnsureLayer(doc, layerName);
                attrs.LayerIndex = layerIdx;
                changed = true;
            }

            // Material
            if (ArgHelper.HasNonNull(args, "material"))
            {
                var matName = ArgHelper.GetString(args, "material");
                var matIdx = EnsureMaterial(doc, matName);
                attrs.MaterialIndex = matIdx;
                attrs.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                changed = true;
            }

            // Line weight
            if (ArgHelper.HasNonNull(args, "line_weight"))
            {
                attrs.PlotWeight = ArgHelper.GetDouble(args, "line_weight");
                attrs.PlotWeightSource = ObjectPlotWeightSource.PlotWeightFromObject;
                changed = true;
            }

            // Print color
            if (ArgHelper.HasNonNull(args, "print_color"))
            {
                var hex = ArgHelper.GetColorStringFromKey(args, "print_color");
                attrs.PlotColor = ParseHexColor(hex);
                attrs.PlotColorSource = ObjectPlotColorSource.PlotColorFromObject;
                changed = true;
            }

            // Visibility
            if (ArgHelper.HasNonNull(args, "visible"))
            {
                var visible = ArgHelper.GetBool(args, "visible");
                attrs.Visible = visible;
                changed = true;
            }

            // This check lives inside the loop, so it fires on the first target. It throws instead
            // of returning an error result.
            if (!changed)
                throw new ArgumentException("No attributes to set — provide at least one of: color, name, layer, material, line_weight, print_color, visible");

            // The third argument asks Rhino to apply the change quietly.
            if (!doc.Objects.ModifyAttributes(id, attrs, true))
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "MODIFY_FAILED", Message = $"Failed to modify attributes on {id}" }
                };

            results.Add(id.ToString());
        }

        return new OpResult { Ok = true, ModifiedIds = results };
    }

    /// <summary>
    /// Resolves a layer by full path, then by plain name. If neither is found, it creates a
    /// top-level layer with that text as its name and throws if Rhino rejects it.
    /// </summary>
    private static int EnsureLayer(RhinoDoc doc, string name)
    {
        // Check existing layers by full path
        var idx = doc.Layers.FindByFullPath(name, -1);
        if (idx >= 0) return idx;

        // Check for a non-deleted layer with this exact name
        var existing = doc.Layers.FindName(name);
        if (existing != null) return existing.Index;

        // Create the layer — check result, don't trust index blindly
        var layer = new Layer { Name = name };
        idx = doc.Layers.Add(layer);
        if (idx < 0)
            throw new ArgumentException($"Failed to create layer '{name}'");
        return idx;
    }

    /// <summary>
    /// `Materials.Add` creates a default material. It is renamed afterwards, and `CommitChanges`
    /// writes the new name back to the table so later `Find` calls match it.
    /// </summary>
    private static int EnsureMaterial(RhinoDoc doc, string name)
    {
        var idx = doc.Materials.Find(name, quiet: true);
        if (idx >= 0) return idx;

        // Create the material — check result, don't trust index blindly
        idx = doc.Materials.Add();
        if (idx < 0)
            throw new ArgumentException($"Failed to create material '{name}'");

        var mat = doc.Materials[idx];
        mat.Name = name;
        mat.CommitChanges();
        return idx;
    }

    /// <summary>
    /// Accepts only `#RRGGBB`. For example, `"#1A2B3C"` yields r=26, g=43, b=60 with full opacity.
    /// Non-hex digits such as `"#GG0000"` pass the length check but make `int.Parse` throw a
    /// `FormatException`.
    /// </summary>
    private static Color ParseHexColor(string hex)
    {
        if (string.IsNullOrEmpty(hex) || hex[0] != '#' || hex.Length != 7)
            throw new ArgumentException($"Invalid color format: '{hex}'. Expected #RRGGBB");

        int r = int.Parse(hex.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
        int g = int.Parse(hex.Substring(3, 2), System.Globalization.NumberStyles.HexNumber);
        int b = int.Parse(hex.Substring(5, 2), System.Globalization.NumberStyles.HexNumber);
        return Color.FromArgb(r, g, b);
    }
}
