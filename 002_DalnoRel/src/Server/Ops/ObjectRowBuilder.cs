/*
 * Builds one response row per Rhino object, holding its id, object type, name, layer id and
 * rounded bounding box, plus groups, annotation text, a compact geometry descriptor and
 * block-instance fields when they apply. Build works out the document-wide inputs once: the group
 * lookup, a display precision taken from the model's absolute tolerance, and an empty axis-offset
 * cache. It then calls BuildRow for each object in input order, so rows come back in the same
 * order and every row of a call reuses the same cache.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using DalnoRel.Server.Models;
using Diag = System.Diagnostics;
using ModelOpResult = DalnoRel.Server.Models.OpResult;
using RObjectType = Rhino.DocObjects.ObjectType;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Shared per-object row builder used by both query scene and query selection.
/// </summary>
public static class ObjectRowBuilder
{
    /// <summary>
    /// Build a row for each object. One axis-offset cache is shared across
    /// all rows of the call.
    /// </summary>
    public static List<Dictionary<string, object>> Build(
        RhinoDoc doc,
        IReadOnlyList<RhinoObject> objects)
    {
        var groupLookup = QueryOp.BuildGroupLookup(doc);
        var axisOffsetCache = new Dictionary<int, object>();
        // The number of decimals follows the model's absolute tolerance, so coordinates are
        // rounded to the precision the document actually works at.
        int lengthDecimals = DisplayDecimals.LengthFor(doc.ModelAbsoluteTolerance);
        var list = new List<Dictionary<string, object>>(objects.Count);
        foreach (var obj in objects)
            list.Add(BuildRow(doc, obj, lengthDecimals, groupLookup, axisOffsetCache));
        return list;
    }

    /// <summary>
    /// Keys that are added only when they apply (groups, text, geometry) are left out rather than
    /// set to null, so a consumer must test for them before reading.
    /// </summary>
    private static Dictionary<string, object> BuildRow(
        RhinoDoc doc, RhinoObject obj, int lengthDecimals,
        Dictionary<Guid, List<string>> groupLookup,
        Dictionary<int, object> axisOffsetCache)
    {
        var bbox = ObjectBounds.Of(obj);

        var row = new Dictionary<string, object>
        {
            ["id"] = obj.Id.ToString(),
            ["type"] = obj.ObjectType.ToString(),
            ["name"] = obj.Attributes.Name ?? "",
            ["layer_id"] = doc.Layers[obj.Attributes.LayerIndex].Id.ToString(),
            ["bounding_box"] = WireNumeric.RoundBox(bbox, lengthDecimals),
        };

        // Groups are attached only when the lookup has at least one group for the object, so an
        // empty list never reaches the row.
        if (groupLookup.TryGetValue(obj.Id, out var groups) && groups.Count > 0)
            row["groups"] = groups;

        // The property pattern is false both when GetUserStrings returns null and when it returns
        // an empty collection, so the flag is true only if at least one user string exists.
        row["has_user_data"] = obj.Attributes.GetUserStrings() is { Count: > 0 };

        string? annotationText = DescriptorBuilder.AnnotationText(obj.Geometry);
        if (annotationText != null)
            row["text"] = annotationText;

        var descriptor = DescriptorBuilder.CompactDescriptor(obj, lengthDecimals, doc.ModelAbsoluteTolerance);
        if (descriptor != null) row["geometry"] = descriptor;

        ResultHelper.AttachBlockInstanceFields(
            row, obj, compact: true, lengthDecimals, axisOffsetCache);

        return row;
    }
}
