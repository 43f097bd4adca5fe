using System;
using System.Drawing;
using System.Globalization;
using Rhino;
using Rhino.DocObjects;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Shared helpers for resolving and applying per-object creation attributes
/// (<c>name</c>, <c>layer</c>, <c>color</c>) identically across every op that
/// creates a new object, so that all ops resolve a layer reference the same way.
/// </summary>
internal static class CreationAttributeHelper
{
    /// <summary>
    /// Resolves a layer reference to a <see cref="Layer"/>. A valid
    /// <see cref="Guid"/> string is resolved via <see cref="LayerResolver"/>;
    /// anything else is treated as a full layer path. <paramref name="operation"/>
    /// is included in the <c>LAYER_PATH_NOT_FOUND</c> log event's <c>op</c> field.
    /// </summary>
    /// <exception cref="LayerNotFoundException">
    /// No layer matches the reference.
    /// </exception>
    public static Layer ResolveLayer(RhinoDoc doc, string reference, string operation)
    {
        // A reference that parses as a Guid is always treated as a layer id and never tried as a
        // path, even when no layer has that id.
        if (Guid.TryParse(reference, out Guid guid))
            return LayerResolver.Resolve(doc, guid, operation);

        // FindByFullPath needs the full nested path; a bare leaf name of a nested layer is not
        // found.
        int index = doc.Layers.FindByFullPath(reference, -1);
        if (index >= 0)
            return doc.Layers[index];

        // The log event records the op and reason but leaves out the reference text itself.
        Log.Warn(new PluginLogEvent("LAYER_PATH_NOT_FOUND", new() {
            ["op"] = operation,
            ["reason_code"] = "not_found",
        }));

        throw new LayerNotFoundException(reference);
    }

    /// <summary>
    /// Applies a resolved color as an object color override:
    /// <see cref="ObjectColorSource.ColorFromObject"/> — never the default
    /// <c>ColorFromLayer</c>, which would silently ignore the requested color.
    /// </summary>
    public static void ApplyColor(ObjectAttributes attrs, Color color)
    {
        attrs.ObjectColor = color;
        // The colour only shows once ColorSource is set to the object; leaving it at layer would
        // ignore the colour.
        attrs.ColorSource = ObjectColorSource.ColorFromObject;
    }

    /// <summary>
    /// Parses a <c>#RRGGBB</c> hex color string.
    /// </summary>
    public static Color ParseHexColor(string hex)
    {
        // Only the exact form '#' followed by six characters is accepted; a short form or a
        // missing '#' is rejected.
        if (string.IsNullOrEmpty(hex) || hex[0] != '#' || hex.Length != 7)
            throw new ArgumentException($"Invalid color format: '{hex}'. Expected #RRGGBB");

        // Invariant culture parsing keeps the result independent of locale; non-hex digits here
        // throw a FormatException.
        int r = int.Parse(hex.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        int g = int.Parse(hex.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        int b = int.Parse(hex.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return Color.FromArgb(r, g, b);
    }

    /// <summary>
    /// Applies name, layer and color to objects that were already added to the
    /// document, for ops whose geometry constructors take no attribute arguments.
    ///
    /// Only applies each attribute when its argument is actually present — an
    /// absent/null name, layer or color leaves that attribute exactly as it was.
    /// </summary>
    public static void StampCreationAttributes(
        RhinoDoc doc,
        System.Collections.Generic.Dictionary<string, object?> args,
        string operation,
        System.Collections.Generic.IList<string> createdIds)
    {
        // Null when the op does not take its object name from `name`.
        string? name = CreationStampName.Read(args, operation);

        bool hasLayer = ArgHelper.HasNonNull(args, "layer");
        bool hasColor = ArgHelper.HasNonNull(args, "color");
        // With nothing to apply, the method returns before any lookup or log event.
        if (name == null && !hasLayer && !hasColor) return;

        // Resolved eagerly (outside the per-object loop): a bad layer must fail
        // the call before any object is modified.
        int? layerIndex = hasLayer
            ? ResolveStampLayer(doc, ArgHelper.GetString(args, "layer"), operation)
            : null;
        System.Drawing.Color? color = hasColor
            ? ParseHexColor(ArgHelper.GetColorStringFromKey(args, "color"))
            : null;

        for (int i = 0; i < createdIds.Count; i++)
        {
            // Ids that are not valid Guids or are missing from the document are skipped without
            // error.
            if (!Guid.TryParse(createdIds[i], out Guid id)) continue;

            var rhinoObj = doc.Objects.FindId(id);
            if (rhinoObj == null) continue;

            var attrs = rhinoObj.Attributes.Duplicate();
            // Names are indexed by position in createdIds, so the naming follows the list order.
            if (name != null) attrs.Name = GeometryHelper.IndexedName(name, i);
            if (layerIndex != null) attrs.LayerIndex = layerIndex.Value;
            if (color != null) ApplyColor(attrs, color.Value);

            // With quiet set, ModifyAttributes changes the attributes without user-facing notices.
            doc.Objects.ModifyAttributes(id, attrs, quiet: true);
        }

        Log.Info(new PluginLogEvent("CREATION_ATTRIBUTES_STAMPED", new() {
            ["op"] = operation,
            ["object_count"] = createdIds.Count,
            ["name_applied"] = name != null,
            ["layer_applied"] = hasLayer,
            ["color_applied"] = hasColor,
        }));
    }

    /// <summary>
    /// Wraps <see cref="ResolveLayer"/> and translates
    /// <see cref="LayerNotFoundException"/> into an <see cref="ArgumentException"/>.
    /// </summary>
    private static int ResolveStampLayer(RhinoDoc doc, string reference, string operation)
    {
        try
        {
            return ResolveLayer(doc, reference, operation).Index;
        }
        catch (LayerNotFoundException ex)
        {
            // Wrapping the error in an ArgumentException adds the op name while keeping the
            // original as the inner exception.
            throw new ArgumentException($"{operation} layer: {ex.Message}", ex);
        }
    }
}

/// <summary>
/// Reads the object name to stamp from the `name` argument. Ops listed in
/// OpsThatNameOutputs apply `name` themselves, so no name is stamped for them.
/// </summary>
internal static class CreationStampName
{
    private static readonly System.Collections.Generic.HashSet<string>
        OpsThatNameOutputs = new(StringComparer.Ordinal)
    {
        "create_primitive",
    };

    internal static string? Read(
        System.Collections.Generic.Dictionary<string, object?> args, string operation)
    {
        // Ops in this set have already named their own outputs, so stamping again would overwrite
        // their names.
        if (OpsThatNameOutputs.Contains(operation) || !ArgHelper.HasNonNull(args, "name"))
            return null;
        string name = ArgHelper.GetString(args, "name");
        // An empty name counts as absent, so no blank names are stamped.
        return name.Length > 0 ? name : null;
    }
}
