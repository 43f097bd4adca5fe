/*
 * Applies a batch of attribute edits (material, user text, color, name, layer, plot weight, plot
 * color, visibility) to every target in one request. The arguments are resolved once up front.
 * Each target's attributes are then duplicated and edited in memory, and ListApply.CommitAll
 * writes them back only after every target has been found and prepared, so a missing object or an
 * empty request stops the op before anything is modified. The result data reports which material
 * source was applied and how many user-text keys were written.
 */
using System.Text.Json;
using DalnoRel.Server.Models;
using Rhino.DocObjects;
using Rhino.FileIO;

namespace DalnoRel.Server.Ops;

public class SetAttributesOp : IOp
{
    /// <summary>
    /// These are the values reported as material_source: object when a resolved material was
    /// assigned, and layer for the by_layer sentinel.
    /// </summary>
    private const string MaterialSourceObject = "object";
    private const string MaterialSourceLayer = "layer";

    public string Name => "set_attributes";

    public OpResult Execute(Rhino.RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        return LayerResolver.GuardNotFound(() => ExecuteCore(doc, args, refs));
    }

    private static OpResult ExecuteCore(Rhino.RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var targetIds = ArgHelper.ResolveTarget(args, refs);

        var materialToLayer = IsByLayerSentinel(args);
        // by_layer signals MaterialSource = MaterialFromLayer; otherwise
        // resolve a material name/id via the shared helper so set_attributes
        // matches set_material's resolution + warn-on-miss behaviour.
        int? materialIndex = materialToLayer || !ArgHelper.HasNonNull(args, "material")
            ? null
            : MaterialResolver.Resolve(doc, args, "material", "set_attributes", Log.Warn);

        // user_text is parsed once, and the same write list is applied to every target.
        // GetUserTextElement throws unless the raw argument is a JsonElement.
        var userTextWrites = ArgHelper.HasNonNull(args, "user_text")
            ? UserTextHelper.ParseWriteMap(GetUserTextElement(args))
            : null;

        // Prepare all attribute updates before committing any.
        var prepared = new List<(Guid Id, ObjectAttributes Attrs)>();
        // If targetIds is empty the loop never runs, so neither the NOT_FOUND check nor the
        // no-attributes check fires, and CommitAll receives an empty list.
        foreach (var id in targetIds)
        {
            var rhinoObj = doc.Objects.FindId(id);
            // Returning here leaves the document untouched because nothing has been committed yet;
            // copies already prepared for earlier targets are simply dropped.
            if (rhinoObj == null)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {id} not found" }
                };

            // Edits go to a duplicate, so the live object keeps its attributes until
            // ModifyAttributes commits the copy.
            var attrs = rhinoObj.Attributes.Duplicate();
            var anyChange = ApplyRequestedAttributes(
                attrs, args, doc, materialIndex, materialToLayer,
                userTextWrites);

            // anyChange depends only on args, so a request with nothing applicable throws on the
            // first target. A user_text map with no entries counts as no change on its own.
            if (!anyChange)
                throw new ArgumentException(
                    "No attributes to set — provide at least one of: " +
                    "color, name, layer_id, material, user_text, " +
                    "line_weight, print_color, visible");

            prepared.Add((id, attrs));
        }

        // Each prepared copy is written with ModifyAttributes with the quiet flag set, and a false
        // return is reported as MODIFY_FAILED for that id. The result-data builder is given the
        // prepared count, not a count of successful commits.
        return ListApply.CommitAll(
            prepared,
            ListApplyIdKind.Modified,
            item => doc.Objects.ModifyAttributes(item.Id, item.Attrs, true)
                ? ListApplyCommit.Committed(item.Id.ToString())
                : ListApplyCommit.Failed(
                    "MODIFY_FAILED",
                    $"Failed to modify attributes on {item.Id}"),
            _ => BuildResultData(
                doc,
                prepared.Count,
                materialIndex,
                materialToLayer,
                userTextWrites?.Count ?? 0));
    }

    /// <summary>
    /// Accepts the sentinel either as a JSON string element or as a plain .NET string. A missing
    /// key, any other type or any other value means a normal material lookup.
    /// </summary>
    private static bool IsByLayerSentinel(Dictionary<string, object> args)
    {
        if (!args.TryGetValue("material", out var materialVal)) return false;
        if (materialVal is JsonElement matEl && matEl.ValueKind == JsonValueKind.String)
            return matEl.GetString() == "by_layer";
        return materialVal is string s && s == "by_layer";
    }

    private static JsonElement GetUserTextElement(Dictionary<string, object> args)
    {
        if (args.TryGetValue("user_text", out var utVal) && utVal is JsonElement userTextEl)
            return userTextEl;
        throw new ArgumentException("user_text must be an object map of key → value|null");
    }

    /// <summary>
    /// Returns null rather than an empty map when neither material nor user text was set, so a
    /// color-only request produces no Data. The by_layer branch is checked first; materialIndex is
    /// always null in that case anyway.
    /// </summary>
    private static Dictionary<string, object>? BuildResultData(
        Rhino.RhinoDoc doc,
        int objectCount,
        int? materialIndex,
        bool materialToLayer,
        int userTextKeyCount)
    {
        var result = new Dictionary<string, object>();

        if (materialToLayer)
        {
            result["material_source"] = MaterialSourceLayer;
            Log.Info(new PluginLogEvent("MATERIAL_CLEARED",
                new Dictionary<string, object> { ["objects"] = objectCount }));
        }
        else if (materialIndex is { } mi)
        {
            result["material_source"] = MaterialSourceObject;
            result["material_id"] = mi;
            // Falls back to an empty name if the material table yields null at this index.
            result["material_name"] = doc.Materials[mi]?.Name ?? "";
            Log.Info(new PluginLogEvent("MATERIAL_ASSIGNED",
                new Dictionary<string, object>
                {
                    ["objects"] = objectCount,
                    ["material_id"] = mi
                }));
        }

        if (userTextKeyCount > 0)
        {
            result["user_text_keys_changed"] = userTextKeyCount;
            Log.Info(new PluginLogEvent("USER_TEXT_WRITTEN",
                new Dictionary<string, object>
                {
                    ["objects"] = objectCount,
                    ["keys"] = userTextKeyCount
                }));
        }

        return result.Count > 0 ? result : null;
    }

    /// <summary>
    /// Writes each requested field into attrs and reports whether at least one was touched.
    /// Presence is tested with HasNonNull, so a key sent as null is treated as absent. The fields
    /// are independent of each other, so their order does not matter.
    /// </summary>
    private static bool ApplyRequestedAttributes(
        ObjectAttributes attrs,
        Dictionary<string, object> args,
        Rhino.RhinoDoc doc,
        int? materialIndex,
        bool materialToLayer,
        List<KeyValuePair<string, string>>? userTextWrites)
    {
        var anyChange = false;

        // Material source (by_layer sentinel or resolved name/id).
        if (materialToLayer)
        {
            attrs.MaterialSource = ObjectMaterialSource.MaterialFromLayer;
            // The index is reset to -1 alongside MaterialFromLayer so no object-level material
            // index is left behind.
            attrs.MaterialIndex = -1;
            anyChange = true;
        }
        else if (materialIndex is int resolvedMaterialIndex)
        {
            attrs.MaterialIndex = resolvedMaterialIndex;
            attrs.MaterialSource = ObjectMaterialSource.MaterialFromObject;
            anyChange = true;
        }

        // User text writes — already validated to be an object map by
        // ParseWriteMap so each entry round-trips into the same shape as
        // set_user_text per-key writes.
        if (userTextWrites != null)
        {
            foreach (var pair in userTextWrites)
                attrs.SetUserString(pair.Key, pair.Value);
            // User text counts as a change only when at least one key/value pair was written.
            if (userTextWrites.Count > 0)
                anyChange = true;
        }

        if (ArgHelper.HasNonNull(args, "color"))
        {
            var hex = ArgHelper.GetColorString(args);
            attrs.ObjectColor = CreationAttributeHelper.ParseHexColor(hex);
            // Switching each source to the object (here and for plot weight and plot color below)
            // makes the explicit value take effect instead of the layer's value.
            attrs.ColorSource = ObjectColorSource.ColorFromObject;
            anyChange = true;
        }

        if (ArgHelper.HasNonNull(args, "name"))
        {
            attrs.Name = ArgHelper.GetString(args, "name");
            anyChange = true;
        }

        if (ArgHelper.HasNonNull(args, "layer_id"))
        {
            attrs.LayerIndex = ResolveLayerIndex(doc, args);
            anyChange = true;
        }

        if (ArgHelper.HasNonNull(args, "line_weight"))
        {
            attrs.PlotWeight = ArgHelper.GetDouble(args, "line_weight");
            attrs.PlotWeightSource = ObjectPlotWeightSource.PlotWeightFromObject;
            anyChange = true;
        }

        if (ArgHelper.HasNonNull(args, "print_color"))
        {
            var plotHex = ArgHelper.GetColorStringFromKey(args, "print_color");
            attrs.PlotColor = CreationAttributeHelper.ParseHexColor(plotHex);
            attrs.PlotColorSource = ObjectPlotColorSource.PlotColorFromObject;
            anyChange = true;
        }

        if (ArgHelper.HasNonNull(args, "visible"))
        {
            bool visible = ArgHelper.GetBool(args, "visible");
            attrs.Visible = visible;
            anyChange = true;
        }

        return anyChange;
    }

    private static int ResolveLayerIndex(Rhino.RhinoDoc doc, Dictionary<string, object> args)
    {
        string layerRef = ArgHelper.GetString(args, "layer_id");

        // Resolve the layer (by name or GUID) via the shared helper so we
        // benefit from the case-insensitive fallback and consistent NOT_FOUND
        // envelope. Throws on miss; the outer catch surfaces code/op.
        var layer = LayerResolver.Resolve(doc, layerRef, "set_attributes");
        return layer.Index;
    }
}
