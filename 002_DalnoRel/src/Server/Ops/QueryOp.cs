using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using DalnoRel.Server.Models;

namespace DalnoRel.Server.Ops;

public class QueryOp : IOp
{
    public string Name => "query";

    public OpResult Execute(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        return LayerResolver.GuardNotFound(() =>
        {
            var queryType = ArgHelper.GetString(args, "type");

            // The switch compares type strings ordinally and case-sensitively. Any other value
            // throws ArgumentException naming it.
            return queryType switch
            {
                "list_objects" => ListObjects(doc, args, refs),
                "get_object" => GetObject(doc, args, refs),
                "scene_summary" => SceneSummary(doc),
                "selection" => SelectionQuery.Run(doc),
                "visible" => ViewQuery.Run(doc),
                _ => throw new ArgumentException($"Unknown query type: '{queryType}'")
            };
        });
    }

    // --- list_objects ---

    private static OpResult ListObjects(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var filter = ParseFilter(args);
        int limit = ArgHelper.GetOptionalInt(args, "limit", -1);
        bool includeGeometry = ArgHelper.GetOptionalBool(args, "include_geometry", true);

        // Optional proximity scoring: a shared, ref-based contract (see NearFilter). Validated
        // up front so a bad anchor fails fast regardless of which objects survive the filter.
        var near = NearFilter.Parse(doc, refs, args.TryGetValue("near", out var nearRaw) ? nearRaw : null);
        // near is null when no "near" argument was given, and then the listing is unscored.
        if (near?.MissingAnchorId is { } missingAnchor)
        {
            return new OpResult
            {
                Ok = false,
                Error = new() { Code = "NOT_FOUND", Message = $"Object {missingAnchor} not found" }
            };
        }
        int lengthDecimals = DisplayDecimals.LengthFor(doc.ModelAbsoluteTolerance);

        // Select matches as documents, then (when scoring) order by distance to the anchor's
        // closest point. An unscored listing stays in document order so its contract is unchanged.
        var candidates = SelectMatching(doc, filter);
        var entries = near == null
            ? candidates.Select(obj => new ListEntry(obj, null)).ToList()
            : near.Apply(candidates, doc, lengthDecimals, doc.ModelAbsoluteTolerance)
                  .Select(scored => new ListEntry(scored.Item1, scored.Item2)).ToList();

        int totalCount = entries.Count;
        // A limit of zero or below, including the default of -1, means no limit. With 10 matches
        // and limit 3, returned is 3, truncated is true and total_matching stays 10.
        bool wasTruncated = limit > 0 && totalCount > limit;
        // When nothing is cut, matching is the very same list as entries.
        var matching = wasTruncated ? entries.Take(limit).ToList() : entries;

        var items = BuildListRows(doc, matching, includeGeometry, lengthDecimals);

        // Layer lookup for the returned entries only.
        var layers = LayerResolver.BuildLayerDictionary(doc, matching.Select(entry => entry.Obj));

        var resultData = new Dictionary<string, object?>
        {
            ["objects"] = items,
            ["layers"] = layers
        };

        var meta = new Dictionary<string, object?>
        {
            ["total_matching"] = totalCount,
            ["returned"] = items.Count,
            ["truncated"] = wasTruncated,
            ["filter_applied"] = BuildFilterApplied(filter, near, lengthDecimals),
            // Distribution across all matches, before limit truncation, so it answers
            // "what's in the scene" without a second query.
            ["type_counts"] = CountTypes(entries.Select(entry => entry.Obj))
        };

        resultData["_meta"] = meta;
        return new OpResult { Ok = true, Data = resultData };
    }

    /// <summary>Select live, filter-matching documents in document order.</summary>
    private static List<RhinoObject> SelectMatching(RhinoDoc doc, ListFilter filter)
    {
        HashSet<int>? layerIndices = null;
        if (filter.LayerId.HasValue)
        {
            // The layer subtree is resolved once before the scan, so each per-object test is a set
            // lookup.
            layerIndices = LayerResolver.CollectSubtreeIndices(
                doc, filter.LayerId.Value, filter.IncludeSublayers, "list_objects");
        }

        // The filters below only stack lazy Where clauses. Nothing runs until ToList, and document
        // order is kept throughout.
        var matching = doc.Objects.Where(o => !o.IsDeleted);

        if (filter.ObjectType != null)
            matching = matching.Where(o => MatchesObjectType(o, filter.ObjectType));
        if (filter.Name != null)
            matching = matching.Where(o =>
                string.Equals(o.Attributes.Name, filter.Name, StringComparison.OrdinalIgnoreCase));
        if (filter.NameRegex != null)
            matching = matching.Where(o => filter.NameRegex.IsMatch(o.Attributes.Name ?? ""));
        if (layerIndices != null)
            matching = matching.Where(o => layerIndices.Contains(o.Attributes.LayerIndex));
        if (filter.LayerRegex != null)
            matching = matching.Where(o => filter.LayerRegex.IsMatch(doc.Layers[o.Attributes.LayerIndex].FullPath));
        // User-text matching: key-only matches any object carrying the key (presence);
        // key+value additionally requires an exact, case-sensitive value match — schema
        // tags are exact identifiers, unlike the case-insensitive name/layer filters.
        if (filter.UserTextKey != null)
            matching = matching.Where(o => MatchesUserText(o, filter.UserTextKey, filter.UserTextValue));

        return matching.ToList();
    }

    private static bool MatchesUserText(RhinoObject o, string key, string? value)
    {
        // GetUserString yields null when the key is absent, so such objects never match.
        var stored = o.Attributes.GetUserString(key);
        if (stored == null) return false;
        // A null value tests presence only. An empty-string value must still equal the stored
        // value exactly.
        return value == null || string.Equals(stored, value, StringComparison.Ordinal);
    }

    /// <summary>
    /// Echo back which filters a list_objects query applied, so the caller can
    /// confirm --near / name / regex / layer / type filters took effect without
    /// reconstructing the call.
    /// </summary>
    private static Dictionary<string, object?> BuildFilterApplied(
        ListFilter filter, NearFilter? near, int lengthDecimals)
    {
        var result = new Dictionary<string, object?>();
        if (filter.Name != null) result["name"] = filter.Name;
        if (filter.NameRegex != null) result["name_regex"] = filter.NameRegex.ToString();
        if (filter.LayerId.HasValue)
        {
            result["layer_id"] = filter.LayerId.Value.ToString();
            result["include_sublayers"] = filter.IncludeSublayers;
        }
        if (filter.LayerRegex != null) result["layer_regex"] = filter.LayerRegex.ToString();
        if (filter.ObjectType != null) result["object_type"] = filter.ObjectType;
        if (filter.UserTextKey != null)
        {
            var ut = new Dictionary<string, object?> { ["key"] = filter.UserTextKey };
            if (filter.UserTextValue != null) ut["value"] = filter.UserTextValue;
            result["user_text"] = ut;
        }
        if (near != null) result["near"] = near.Describe(lengthDecimals);
        return result;
    }

    /// <summary>
    /// Project each (possibly distance-ordered) match into its list_objects wire row.
    /// When geometry is included it adds the compact descriptor; either way the row
    /// carries bbox/group/block context.
    /// </summary>
    private static List<Dictionary<string, object?>> BuildListRows(
        RhinoDoc doc, List<ListEntry> entries, bool includeGeometry, int lengthDecimals)
    {
        // The lookup is built once per call, so each row's group check is a dictionary hit instead
        // of a scan of all groups.
        var groupLookup = BuildGroupLookup(doc);
        // One cache per call, shared by every row.
        var axisOffsetCache = new Dictionary<int, object?>();

        var items = new List<Dictionary<string, object?>>();
        foreach (var entry in entries)
        {
            var obj = entry.Obj;
            var bbox = ObjectBounds.Of(obj);

            var item = new Dictionary<string, object?>
            {
                ["id"] = obj.Id.ToString(),
                ["type"] = obj.ObjectType.ToString(),
                ["name"] = obj.Attributes.Name ?? "",
                ["layer_id"] = doc.Layers[obj.Attributes.LayerIndex].Id.ToString(),
                ["bounding_box"] = WireNumeric.RoundBox(bbox, lengthDecimals)
            };
            // Distance is present only when the listing is scored by near.
            if (entry.Distance is {} distance)
                item["distance"] = distance;
            AddOrgContext(item, obj, doc, groupLookup);
            AttachAnnotationText(item, obj);

            if (includeGeometry)
            {
                var compact = DescriptorBuilder.CompactDescriptor(obj, lengthDecimals, doc.ModelAbsoluteTolerance);
                if (compact != null)
                    item["geometry"] = compact;
            }

            ResultHelper.AttachBlockInstanceFields(item, obj, true, lengthDecimals, axisOffsetCache);

            items.Add(item);
        }
        return items;
    }

    /// <summary>
    /// List entry paired with its optional ranking distance (null when the listing is
    /// unscored).
    /// </summary>
    private sealed record ListEntry(RhinoObject Obj, double? Distance);

    /// <summary>
    /// Apply the structured list_objects "filter" object: name, name_regex,
    /// layer_id (+ include_sublayers), layer_regex, object_type, user_text
    /// ({key, optional value}). A missing/null or non-object filter yields the
    /// default (everything live).
    /// </summary>
    private static ListFilter ParseFilter(Dictionary<string, object?> args)
    {
        // A missing or null filter matches every live object, with include_sublayers defaulting to
        // true.
        if (!args.TryGetValue("filter", out var raw) || raw == null)
            return new ListFilter(null, null, null, true, null, null, null, null);

        if (raw is JsonElement element && element.ValueKind == JsonValueKind.Object)
        {
            var name = GetFilterString(element, "name");
            var nameRegex = GetFilterString(element, "name_regex");
            var layerId = GetFilterGuid(element, "layer_id");
            // When include_sublayers is missing, sublayers are included.
            var includeSublayers = GetFilterBool(element, "include_sublayers") ?? true;
            var layerRegex = GetFilterString(element, "layer_regex");
            var objectType = GetFilterString(element, "object_type");
            var (userTextKey, userTextValue) = ParseUserTextFilter(element);

            return new ListFilter(
                name,
                nameRegex != null ? new Regex(nameRegex, RegexOptions.IgnoreCase | RegexOptions.NonBacktracking) : null,
                layerId,
                includeSublayers,
                layerRegex != null ? new Regex(layerRegex, RegexOptions.IgnoreCase | RegexOptions.NonBacktracking) : null,
                objectType,
                userTextKey,
                userTextValue);
        }

        // A filter that is present but not a JSON object, such as a string, array or number, is
        // ignored rather than rejected.
        return new ListFilter(null, null, null, true, null, null, null, null);
    }

    /// <summary>
    /// The filter.user_text object {key, optional value}. Only a non-empty string
    /// key enables the clause (value without key is ignored); the value is exact
    /// and case-sensitive — see MatchesUserText.
    /// </summary>
    private static (string? Key, string? Value) ParseUserTextFilter(JsonElement filter)
    {
        if (!filter.TryGetProperty("user_text", out var ut) || ut.ValueKind != JsonValueKind.Object)
            return (null, null);

        var key = GetFilterString(ut, "key");
        // An empty key disables the whole clause, so a value given with an empty key is ignored
        // too.
        if (string.IsNullOrEmpty(key)) return (null, null);

        return (key, GetFilterString(ut, "value"));
    }

    private static string? GetFilterString(JsonElement element, string property)
    {
        if (!element.TryGetProperty(property, out var prop)) return null;
        if (prop.ValueKind == JsonValueKind.Null || prop.ValueKind == JsonValueKind.Undefined) return null;
        // A number, boolean, object or array here makes GetString throw instead of being treated
        // as absent. Only a missing property or JSON null yields null.
        return prop.GetString();
    }

    private static Guid? GetFilterGuid(JsonElement element, string property)
    {
        var raw = GetFilterString(element, property);
        if (raw == null) return null;
        if (!Guid.TryParse(raw, out var id))
        {
            // Malformed layer_id must not echo its raw value into logs (may be arbitrary
            // text from a foreign scene). Report length only; the ArgumentException
            // message still carries the user's own InvalidArgument feedback.
            Log.Warn(new PluginLogEvent("LAYER_REFERENCE_REJECTED", new Dictionary<string, object?>
            {
                ["op"] = "list_objects",
                ["reason_code"] = "invalid_id",
                ["layer_id_length"] = raw.Length
            }));
            throw new ArgumentException($"{property} must be a UUID: '{raw}'");
        }
        return id;
    }

    private static bool? GetFilterBool(JsonElement element, string property)
    {
        // Unlike the string fields, an explicit JSON null is not treated as absent here. Anything
        // but true or false throws.
        if (!element.TryGetProperty(property, out var prop)) return null;
        if (prop.ValueKind == JsonValueKind.True) return true;
        if (prop.ValueKind == JsonValueKind.False) return false;
        throw new ArgumentException($"{property} must be a boolean");
    }

    /// <summary>
    /// All fields null with IncludeSublayers true is the default that matches everything live.
    /// </summary>
    private sealed record ListFilter(
        string? Name,
        Regex? NameRegex,
        Guid? LayerId,
        bool IncludeSublayers,
        Regex? LayerRegex,
        string? ObjectType,
        string? UserTextKey,
        string? UserTextValue);

    // --- get_object ---

    private static OpResult GetObject(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var objectIds = ArgHelper.ResolveTarget(args, refs);
        // Anything other than "full", including the default "compact", gives the lighter entry.
        bool fullDetail = ArgHelper.GetOptionalEnum(args, "detail", OpArgEnums.QueryDetail, "compact") == "full";
        var groupLookup = BuildGroupLookup(doc);
        var axisOffsetCache = new Dictionary<int, object?>();

        int lengthDecimals = DisplayDecimals.LengthFor(doc.ModelAbsoluteTolerance);

        // Build full object info for each target; any missing target fails the whole call.
        var objects = new List<Dictionary<string, object?>>();
        var foundObjects = new List<RhinoObject>();
        // Targets are looked up in request order and the first missing id fails the call. Entries
        // built before it are dropped.
        foreach (var objectId in objectIds)
        {
            var obj = doc.Objects.FindId(objectId);
            if (obj == null)
            {
                return new OpResult
                {
                    Ok = false,
                    Error = new() { Code = "NOT_FOUND", Message = $"Object {objectId} not found" }
                };
            }

            // singleTarget follows the requested id count rather than distinct objects, so one id
            // given twice still gets the collection shape without layer_path.
            objects.Add(BuildObjectInfo(
                doc, obj, lengthDecimals,
                objectIds.Count == 1, fullDetail, groupLookup, axisOffsetCache));
            foundObjects.Add(obj);
        }

        // Exactly one object returns its entry bare, with layer_path and no shared layers
        // dictionary. A target list with no ids falls through to an empty collection.
        if (objects.Count == 1)
        {
            return new OpResult { Ok = true, Data = objects[0] };
        }

        // Multiple objects: return a collection, resolving layers once for all of them.
        return new OpResult
        {
            Ok = true,
            Data = new Dictionary<string, object?>
            {
                ["objects"] = objects,
                ["layers"] = LayerResolver.BuildLayerDictionary(doc, foundObjects)
            }
        };
    }

    /// <summary>
    /// Build the get_object entry for one object. singleTarget restores the historical
    /// single-object shape; fullDetail adds the heavier computed/structural fields.
    /// </summary>
    internal static Dictionary<string, object?> BuildObjectInfo(
        RhinoDoc doc, RhinoObject obj, int lengthDecimals, bool singleTarget, bool fullDetail,
        Dictionary<System.Guid, List<string>> groupLookup,
        Dictionary<int, object?> axisOffsetCache)
    {
        var layer = doc.Layers[obj.Attributes.LayerIndex];
        var bbox = ObjectBounds.Of(obj);

        // Base info
        var info = new Dictionary<string, object?>
        {
            ["id"] = obj.Id.ToString(),
            ["type"] = obj.ObjectType.ToString(),
            ["name"] = obj.Attributes.Name ?? "",
            ["layer_id"] = layer.Id.ToString(),
            ["color"] = FormatColor(obj.Attributes.ObjectColor),
            ["visible"] = obj.Attributes.Visible,
            ["bounding_box"] = WireNumeric.RoundBox(bbox, lengthDecimals)
        };

        // Single-object entries keep the full layer path; collection entries rely on the
        // shared top-level layers dictionary to avoid repeating the path per object.
        if (singleTarget)
            info["layer_path"] = layer.FullPath;

        AddOrgContext(info, obj, doc, groupLookup);
        AddUserData(info, obj);
        AttachAnnotationText(info, obj);

        var objMatInfo = MaterialResolver.BuildObjectMaterial(doc, obj.Attributes);
        if (objMatInfo != null)
            info["material"] = objMatInfo;

        // Geometry descriptor
        var descriptor = DescriptorBuilder.StandardDescriptor(obj, lengthDecimals, doc.ModelAbsoluteTolerance);
        // Without a descriptor the entry has no "geometry" field, and full detail adds only the
        // fields that do not need one.
        if (descriptor != null)
            info["geometry"] = descriptor;

        ResultHelper.AttachBlockInstanceFields(info, obj, false, lengthDecimals, axisOffsetCache);

        if (fullDetail)
            AttachFullDetail(info, doc, obj, descriptor, lengthDecimals);

        return info;
    }

    /// <summary>
    /// Heavier get_object detail: full toleranced OBB plus per-object geometry analysis
    /// (block-instance definition analysis, BRep/SubD surface area and face structure).
    /// </summary>
    private static void AttachFullDetail(
        Dictionary<string, object?> info, RhinoDoc doc, RhinoObject obj,
        Dictionary<string, object?>? descriptor, int lengthDecimals)
    {
        // Block instances stop here. They get no Brep or SubD analysis of their own, and their OBB
        // comes from the definition path instead of the general OBB below.
        if (obj is InstanceObject instObj)
        {
            // Full definition analysis for block instances
            AttachDefinitionAnalysis(info, doc, instObj, descriptor, lengthDecimals);
            return;
        }

        // With no descriptor there is nowhere to put area or face groups, so only the OBB is
        // attached.
        if (descriptor is not null &&
            obj.Geometry is Brep brepForDetail)
        {
            PopulateBrepDetail(descriptor, brepForDetail, lengthDecimals);
        }
        else if (descriptor is not null)
        {
            var brep = ToBrepOrNull(obj.Geometry);
            if (brep != null)
            {
                // The Brep case is taken by the branch above, so this path only ever holds a Brep
                // freshly converted from an Extrusion or Surface. Disposing it never touches the
                // document object's own geometry.
                using (brep)
                {
                    PopulateBrepDetail(descriptor, brep, lengthDecimals);
                }
            }
        }

        // ToBrepOrNull does not convert SubD, so a SubD's surface area comes only from its own
        // mass properties.
        if (obj.Geometry is SubD subDForArea && descriptor != null)
        {
            var mass = DescriptorBuilder.ComputeSubDMassProperties(subDForArea, lengthDecimals);
            if (mass.Item3 is { } area)
                descriptor["surface_area"] = area;
        }

        // Full toleranced manifest-owned OBB.
        var obbInfo = ObbComputer.ComputeFullObb(obj.Geometry, lengthDecimals, doc.ModelAbsoluteTolerance, Log.Warn);
        if (obbInfo != null)
            info["obb"] = obbInfo;
    }

    /// <summary>
    /// Full block-instance analysis: full-tolerance bbox/OBB for the instance placement
    /// plus an aggregated scan of the definition's inner objects (face structure and
    /// significant faces for surface-bearing definitions).
    /// </summary>
    private static void AttachDefinitionAnalysis(
        Dictionary<string, object?> info, RhinoDoc doc, InstanceObject inst,
        Dictionary<string, object?>? descriptor, int lengthDecimals)
    {
        var instanceObb = ObbComputer.ComputeFullObb(inst, lengthDecimals, doc.ModelAbsoluteTolerance, Log.Warn);

        var instDef = inst.InstanceDefinition;
        var innerObjects = doc.InstanceDefinitions[instDef.Index].GetObjects();
        // An empty or unavailable definition reports a count of zero and carries only the instance
        // OBB.
        if (innerObjects is null || innerObjects.Length == 0)
        {
            if (descriptor != null)
                descriptor["definition_object_count"] = 0;
            if (instanceObb != null)
                info["obb"] = instanceObb;
            return;
        }

        var analysis = DefinitionAnalyzer.Analyze(innerObjects, doc);

        if (descriptor != null)
        {
            descriptor["definition_object_count"] = analysis.ObjectCount;
            descriptor["is_solid"] = analysis.IsSolid;
            descriptor["face_count"] = analysis.FaceCount;
            // A zero area is left out rather than reported as 0.
            if (analysis.SurfaceArea > 0)
                descriptor["surface_area"] = analysis.SurfaceArea;
            if (analysis.GeometryTypes.Count > 0)
                descriptor["geometry_types"] = analysis.GeometryTypes;
        }

        // Prefer the instance OBB, falling back to the definition analysis OBB
        var instanceOrDefinitionObb = instanceObb ?? analysis.Obb;
        if (instanceOrDefinitionObb != null)
            info["obb"] = instanceOrDefinitionObb;
        if (analysis.SignificantFaces.Count > 0)
            info["significant_faces"] = analysis.SignificantFaces;
    }

    private static void PopulateBrepDetail(
        Dictionary<string, object?> descriptor, Brep brep, int lengthDecimals)
    {
        var amp = AreaMassProperties.Compute(brep);
        if (amp != null)
            descriptor["surface_area"] = WireNumeric.RoundMeasure(WireNumeric.FiniteOr(amp.Area, 0), lengthDecimals);

        var faceGroups = FaceAnalyzer.ClassifyFaceGroups(brep, lengthDecimals, Log.Warn);
        if (faceGroups.Count > 0)
            descriptor["face_groups"] = faceGroups;
    }

    /// <summary>Convert Surface or Extrusion to Brep; returns null if not applicable.</summary>
    private static Brep? ToBrepOrNull(GeometryBase? geometry) => geometry switch
    {
        Brep brep => brep,
        Extrusion extrusion => extrusion.ToBrep(),
        Surface surface => surface.ToBrep(),
        _ => null
    };

    // --- scene_summary ---

    private static OpResult SceneSummary(RhinoDoc doc)
    {
        var stats = AccumulateSceneStats(doc);
        int lengthDecimals = DisplayDecimals.LengthFor(doc.ModelAbsoluteTolerance);

        var layerSummaries = BuildLayerSummaries(doc, stats, lengthDecimals);

        // Only layers with valid bounds appear here. A layer whose objects all lack bounds still
        // shows in "layers" with its count, but without a bbox.
        var spatialByLayer = layerSummaries
            .Where(l => l.ContainsKey("bbox"))
            .Select(l => new Dictionary<string, object?>
            {
                ["layer_id"] = l["layer_id"],
                ["bbox"] = l["bbox"]
            })
            .ToList();

        var data = new Dictionary<string, object?>
        {
            ["total_objects"] = stats.LayerCounts.Values.Sum(),
            ["type_counts"] = stats.TypeCounts,
            ["named_objects_count"] = stats.NamedCount,
            ["layers"] = layerSummaries,
            ["spatial_extent_by_layer"] = spatialByLayer
        };

        // An empty bbox has no min/max; omit the field rather than ship sentinel-valued
        // min/max floats only for a consumer to recognize the empty case.
        if (stats.OverallBbox.IsValid)
            data["overall_bounding_box"] = WireNumeric.RoundBox(stats.OverallBbox, lengthDecimals);

        var groupSummaries = BuildGroupSummaries(doc);
        if (groupSummaries.Count > 0)
            data["groups"] = groupSummaries;

        var blockSummaries = BuildBlockSummaries(doc);
        if (blockSummaries.Count > 0)
            data["block_definitions"] = blockSummaries;

        return new OpResult { Ok = true, Data = data };
    }

    /// <summary>
    /// The per-layer maps are keyed by layer index and hold only layers that carry at least one
    /// live object.
    /// </summary>
    private sealed record SceneStats(
        Dictionary<int, int> LayerCounts,
        Dictionary<int, BoundingBox> LayerBboxes,
        Dictionary<string, int> TypeCounts,
        BoundingBox OverallBbox,
        int NamedCount);

    /// <summary>
    /// Single pass over every live object: per-layer counts/bounds (the scene layer
    /// dictionary covers only layers that are actually used), type distribution,
    /// overall bounds, and named count.
    /// </summary>
    private static SceneStats AccumulateSceneStats(RhinoDoc doc)
    {
        var layerCounts = new Dictionary<int, int>();
        var layerBboxes = new Dictionary<int, BoundingBox>();
        var typeCounts = new Dictionary<string, int>();
        // Starts as BoundingBox.Empty, which is invalid. If no live object has valid bounds it
        // stays invalid, and overall_bounding_box is then left out.
        var overallBbox = BoundingBox.Empty;
        int namedCount = 0;

        foreach (var obj in doc.Objects.Where(o => !o.IsDeleted))
        {
            var layerIdx = obj.Attributes.LayerIndex;
            // GetValueOrDefault supplies 0 for a layer's first object.
            layerCounts[layerIdx] = layerCounts.GetValueOrDefault(layerIdx) + 1;

            var bbox = ObjectBounds.Of(obj);
            if (bbox.IsValid)
            {
                if (layerBboxes.TryGetValue(layerIdx, out var layerBbox))
                {
                    // BoundingBox is a struct, so Union only changes this local copy. Writing it
                    // back into the dictionary is what makes the per-layer bounds grow.
                    layerBbox.Union(bbox);
                    layerBboxes[layerIdx] = layerBbox;
                }
                else
                {
                    layerBboxes[layerIdx] = bbox;
                }

                overallBbox.Union(bbox);
            }

            var typeName = obj.ObjectType.ToString();
            typeCounts[typeName] = typeCounts.GetValueOrDefault(typeName) + 1;

            // Null and empty names both count as unnamed.
            if (!string.IsNullOrEmpty(obj.Attributes.Name))
                namedCount++;
        }

        return new SceneStats(layerCounts, layerBboxes, typeCounts, overallBbox, namedCount);
    }

    private static List<Dictionary<string, object?>> BuildLayerSummaries(
        RhinoDoc doc, SceneStats stats, int lengthDecimals)
    {
        // Full layer paths (e.g. "Grid::main") keep same-named layers under different
        // parents distinct; entries are ordered by that path.
        return stats.LayerCounts
            .Select(kv =>
            {
                var layer = doc.Layers[kv.Key];
                var entry = new Dictionary<string, object?>
                {
                    ["layer_id"] = layer.Id.ToString(),
                    ["layer_path"] = layer.FullPath,
                    ["object_count"] = kv.Value,
                    ["visible"] = layer.IsVisible,
                    ["locked"] = layer.IsLocked
                };
                if (stats.LayerBboxes.TryGetValue(kv.Key, out var layerBbox) && layerBbox.IsValid)
                    entry["bbox"] = WireNumeric.RoundBox(layerBbox, lengthDecimals);
                return entry;
            })
            .OrderBy(d => (string)d["layer_path"]!)
            .ToList();
    }

    private static List<Dictionary<string, object?>> BuildGroupSummaries(RhinoDoc doc)
    {
        return doc.Groups.Where(g => !g.IsDeleted)
            .Select(g =>
            {
                // Unnamed groups are labelled "group_{index}" here and in BuildGroupLookup alike,
                // so the names in scene_summary match the per-object "groups" lists. Two groups
                // sharing a name cannot be told apart in either.
                var name = string.IsNullOrEmpty(g.Name) ? $"group_{g.Index}" : g.Name;
                var members = doc.Groups.GroupMembers(g.Index);
                return new Dictionary<string, object?>
                {
                    ["name"] = name,
                    ["member_count"] = members?.Length ?? 0
                };
            }).ToList();
    }

    private static List<Dictionary<string, object?>> BuildBlockSummaries(RhinoDoc doc)
    {
        return doc.InstanceDefinitions.Where(d => !d.IsDeleted)
            .Select(d =>
            {
                // GetReferences(0) may return null; count that as zero instances.
                var refs = d.GetReferences(0);
                return new Dictionary<string, object?>
                {
                    ["name"] = d.Name,
                    ["instance_count"] = refs?.Length ?? 0
                };
            }).ToList();
    }

    // --- Helpers ---

    /// <summary>
    /// Build the optional "groups" (Rhino group names the object belongs to) and
    /// "has_user_data" fields shared by list_objects rows and get_object detail.
    /// </summary>
    private static void AddOrgContext(
        Dictionary<string, object?> item, RhinoObject obj, RhinoDoc doc,
        Dictionary<System.Guid, List<string>> groupLookup)
    {
        if (groupLookup.TryGetValue(obj.Id, out var groups) && groups.Count > 0)
            item["groups"] = groups;

        var userStrings = obj.Attributes.GetUserStrings();
        // has_user_data is always set, true or false, while "groups" appears only for objects in
        // at least one group.
        item["has_user_data"] = userStrings is not null && userStrings.Count > 0;
    }

    /// <summary>
    /// Surface free text on text/dot/leader objects as a "text" field (and "text_height"
    /// for text entities).
    /// </summary>
    private static void AttachAnnotationText(Dictionary<string, object?> item, RhinoObject obj)
    {
        var text = DescriptorBuilder.AnnotationText(obj.Geometry);
        if (text is not null)
            item["text"] = text;
        if (obj.Geometry is TextEntity textEntity)
            item["text_height"] = WireNumeric.Round(textEntity.TextHeight, 4);
    }

    /// <summary>
    /// Attach the "user_data" field when the object carries any Rhino user
    /// strings. Keys and values are copied verbatim; a null value becomes "".
    /// </summary>
    private static void AddUserData(Dictionary<string, object?> item, RhinoObject obj)
    {
        var userStrings = obj.Attributes.GetUserStrings();
        if (userStrings is not { Count: > 0 })
            return;

        var userData = new Dictionary<string, string>();
        foreach (var rawKey in userStrings.AllKeys)
        {
            // AllKeys can hold a null entry. It is skipped because a dictionary key cannot be
            // null.
            if (rawKey is not { } key)
                continue;
            userData[key] = userStrings[key] ?? "";
        }

        item["user_data"] = userData;
    }

    /// <summary>
    /// Build a map of group member GUID → list of group names.
    /// </summary>
    internal static Dictionary<System.Guid, List<string>> BuildGroupLookup(RhinoDoc doc)
    {
        var lookup = new Dictionary<System.Guid, List<string>>();
        foreach (var group in doc.Groups)
        {
            if (group.IsDeleted) continue;
            // Must use the same fallback name as BuildGroupSummaries. An object in several groups
            // collects one name per group, in document group order.
            var name = string.IsNullOrEmpty(group.Name) ? $"group_{group.Index}" : group.Name;
            var members = doc.Groups.GroupMembers(group.Index);
            if (members == null) continue;

            foreach (var member in members)
            {
                if (!lookup.TryGetValue(member.Id, out var list))
                {
                    list = new List<string>();
                    lookup[member.Id] = list;
                }
                list.Add(name);
            }
        }
        return lookup;
    }

    /// <summary>Friendly type names map to the Rhino object types they cover; a single-face Brep
    /// is a Surface object.</summary>
    private static readonly Dictionary<string, string[]> ObjectTypeAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["box"] = new[] { "Brep", "Surface" },
        ["sphere"] = new[] { "Brep", "Surface" },
        ["cone"] = new[] { "Brep", "Surface" },
        ["cylinder"] = new[] { "Brep", "Surface" },
        ["torus"] = new[] { "Brep", "Surface" },
        ["solid"] = new[] { "Brep", "Surface" },
        ["polysurface"] = new[] { "Brep" },
        ["curve"] = new[] { "Curve" },
        ["mesh"] = new[] { "Mesh" },
        ["point"] = new[] { "Point" },
        ["surface"] = new[] { "Brep", "Surface" },
        ["instance_reference"] = new[] { "InstanceReference" },
        ["block"] = new[] { "InstanceReference" },
        ["block_instance"] = new[] { "InstanceReference" },
        ["text"] = new[] { "Annotation", "TextDot" },
        ["annotation"] = new[] { "Annotation", "TextDot" }
    };

    /// <summary>Match an object against a type filter, resolving friendly aliases first.</summary>
    internal static bool MatchesObjectType(RhinoObject obj, string typeFilter)
    {
        // Keys are case-insensitive. Aliases such as "box" or "sphere" match any Brep or Surface
        // object without checking its shape. An unknown filter is compared directly with the
        // ObjectType name, e.g. "InstanceReference".
        var typeNames = ObjectTypeAliases.TryGetValue(typeFilter, out var aliasedTypes)
            ? aliasedTypes
            : new[] { typeFilter };
        var actualTypeName = obj.ObjectType.ToString();

        // The comparison ignores case, so "brep" matches Brep objects too.
        return typeNames.Any(name => string.Equals(actualTypeName, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Rounding here is a fixed one decimal, independent of the tolerance-based precision used by
    /// RoundBox. Math.Round sends halves to even, so 2.25 becomes 2.2, while 12.34 becomes 12.3.
    /// </summary>
    internal static double[] FormatBbox(BoundingBox bb) => new[]
    {
        Math.Round(bb.Min.X, 1), Math.Round(bb.Min.Y, 1), Math.Round(bb.Min.Z, 1),
        Math.Round(bb.Max.X, 1), Math.Round(bb.Max.Y, 1), Math.Round(bb.Max.Z, 1)
    };

    /// <summary>
    /// Alpha is dropped. R=255, G=128, B=0 gives "#FF8000".
    /// </summary>
    private static string FormatColor(System.Drawing.Color c) =>
        $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>Count objects per ObjectType, e.g. {"Brep": 6, "Curve": 2, ...}.</summary>
    private static Dictionary<string, int> CountTypes(IEnumerable<RhinoObject> objects)
    {
        var counts = new Dictionary<string, int>();
        foreach (var obj in objects)
        {
            var typeName = obj.ObjectType.ToString();
            counts[typeName] = counts.GetValueOrDefault(typeName) + 1;
        }
        return counts;
    }
}
