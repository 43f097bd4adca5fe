/*
 * Lists the document's materials and creates new named materials. Execute dispatches on "action".
 * Listing is delegated to MaterialResolver. Creating checks the name, rejects a name already used
 * by a live material, then adds a table entry and sets optional color, gloss and transparency. The
 * reply echoes the values read back from the stored material.
 */
using System;
using System.Collections.Generic;
using DalnoRel.Server.Models;
using Rhino;
using Rhino.DocObjects;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Material management: list existing materials, create new ones.
/// Split out of set_attributes.
/// </summary>
public class ManageMaterialsOp : IOp
{
    public string Name => "manage_materials";

    /// <summary>
    /// An unknown action throws ArgumentException rather than returning a failed OpResult.
    /// </summary>
    public OpResult Execute(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var action = ArgHelper.GetString(args, "action");
        return action switch
        {
            "list"   => ListMaterials(doc),
            "create" => CreateMaterial(doc, args),
            _        => throw new ArgumentException($"Unknown manage_materials action: '{action}'"),
        };
    }

    private static OpResult ListMaterials(RhinoDoc doc)
    {
        var list = MaterialResolver.ListMaterials(doc);
        return new OpResult
        {
            Ok = true,
            Data = new Dictionary<string, object?>
            {
                ["count"] = list.Count,
                ["materials"] = list,
            },
        };
    }

    private static OpResult CreateMaterial(RhinoDoc doc, Dictionary<string, object?> args)
    {
        var name = ArgHelper.GetString(args, "name");
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Material name must be non-empty");

        // The duplicate check runs before Materials.Add, so a rejected name adds no table entry.
        RejectDuplicateName(doc, name);

        // Add returns the new material's index, which is used for the lookup, the log and the
        // reply's "id".
        var idx = doc.Materials.Add();
        var mat = doc.Materials[idx];
        mat.Name = name;
        if (ArgHelper.HasNonNull(args, "color"))
        {
            mat.DiffuseColor = MaterialResolver.ParseHexColor(ArgHelper.GetColorString(args));
        }
        if (ArgHelper.HasNonNull(args, "gloss"))
        {
            // Gloss is mapped to Shine on the scale up to Material.MaxShine. The reply converts
            // Shine back and rounds to 3 decimals, so the reported gloss can differ slightly from
            // the input.
            mat.Shine = MaterialResolver.ShineFromGloss(ArgHelper.GetDouble(args, "gloss"), Material.MaxShine);
        }
        if (ArgHelper.HasNonNull(args, "transparency"))
        {
            mat.Transparency = ArgHelper.GetDouble(args, "transparency");
        }
        // The property changes are written back to the document table only by CommitChanges.
        mat.CommitChanges();
        Log.Info(new PluginLogEvent("MATERIAL_CREATED", new System.Collections.Generic.Dictionary<string, object?>
        {
            ["material_id"] = idx,
        }));

        return new OpResult
        {
            Ok = true,
            TouchedDocument = true,
            Data = new Dictionary<string, object?>
            {
                ["id"] = idx,
                ["name"] = mat.Name ?? "",
                ["color"] = MaterialResolver.FormatColor(mat.DiffuseColor),
                ["gloss"] = WireNumeric.Round(MaterialResolver.GlossFromShine(mat.Shine, Material.MaxShine), 3),
                ["transparency"] = WireNumeric.Round(mat.Transparency, 3),
            },
        };
    }

    /// <summary>
    /// Reject creation when a NON-deleted material already carries the name.
    /// Rejecting up-front surfaces the collision to the caller before
    /// document state is touched.
    /// </summary>
    private static void RejectDuplicateName(RhinoDoc doc, string name)
    {
        // Materials marked deleted are skipped, so their names can be reused. The comparison is
        // ordinal, so "Steel" and "steel" count as different names.
        foreach (var existing in doc.Materials)
        {
            if (existing.IsDeleted) continue;
            if (string.Equals(existing.Name, name, StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    $"A material named '{name}' already exists (id {existing.Index}). " +
                    $"Assign it with set_attributes, or choose a different name.");
            }
        }
    }
}
