/*
 * Answers read-only questions about a Rhino document, choosing by the "type" argument among a
 * filtered and optionally limited object list, full detail for given objects, or a whole-scene
 * summary. Execute dispatches to one of three private methods. Each one reads doc.Objects,
 * skipping deleted objects, or looks up ids, then builds nested dictionaries of strings, numbers
 * and lists and wraps them in an OpResult. The list and detail paths build a group lookup once per
 * call, mapping object ids to group names. They also pass one per-call block definition cache
 * dictionary to ResultHelper for every object. Nothing in the document is modified.
 */
using System.Text.RegularExpressions;
using DalnoRel.Server.Models;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops
{
    /// <summary>
    /// Consolidated read-only query operation. Dispatches on "type" arg:
    /// - "list_objects": Object list with optional filters, grouping info
    /// - "get_object": Full detail for one or more objects (geometry + user data)
    /// - "scene_summary": Bird's eye scene overview (total counts, extents, layers)
    /// </summary>
    public class QueryOp : IOp
    {
        public string Name => "query";

        /// <summary>
        /// Parsed list_objects criteria; a null field means that criterion is skipped, and the
        /// regexes are built once in ParseFilter so each object test reuses them.
        /// </summary>
        private sealed record ListFilter(
            string? Name,
            Regex? NameRegex,
            string? Layer,
            Regex? LayerRegex,
            string? ObjectType);

        // Friendly type names mapped onto the values reported by ObjectType.ToString()
        private static readonly Dictionary<string, string> ObjectTypeAliases = new(StringComparer.OrdinalIgnoreCase)
        {
            ["box"] = "Brep", ["sphere"] = "Brep", ["cone"] = "Brep",
            ["cylinder"] = "Brep", ["torus"] = "Brep", ["solid"] = "Brep",
            ["polysurface"] = "Brep",
            ["curve"] = "Curve",
            ["mesh"] = "Mesh",
            ["point"] = "Point",
            ["surface"] = "Brep", ["instance_reference"] = "InstanceReference",
            ["block"] = "InstanceReference", ["block_instance"] = "InstanceReference",
        };

        /// <summary>
        /// The type text must match one of the three cases exactly, including case; anything else
        /// throws ArgumentException instead of returning a failed OpResult.
        /// </summary>
        public OpResult Execute(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
        {
            var type = ArgHelper.GetString(args, "type");

            return type switch
            {
                "list_objects" => ListObjects(doc, args),
                "get_object" => GetObject(doc, args, refs),
                "scene_summary" => SceneSummary(doc),
                _ => throw new ArgumentException($"Unknown query type: '{type}'"),
            };
        }

        // ── list_objects ──

        private static OpResult ListObjects(RhinoDoc doc, Dictionary<string, object?> args)
        {
            // A malformed pattern in name_regex or layer_regex makes the Regex constructor throw
            // here, before any object is read.
            var filter = ParseFilter(args);
            // Only a positive limit truncates; the default of -1, zero or any negative value
            // returns every match.
            var limit = ArgHelper.GetOptionalInt(args, "limit", -1);

            var groupLookup = BuildGroupLookup(doc);

            // The filters are chained lazily and combine with AND, so an object must pass every
            // supplied criterion; an object with no name never equals a name filter.
            IEnumerable<RhinoObject> objectsQuery = doc.Objects.Where(o => !o.IsDeleted);

            if (filter.ObjectType is not null)
                objectsQuery = objectsQuery.Where(o => MatchesObjectType(o, filter.ObjectType));

            if (filter.Name is not null)
                objectsQuery = objectsQuery.Where(o => string.Equals(o.Attributes.Name, filter.Name, StringComparison.OrdinalIgnoreCase));

            if (filter.NameRegex is not null)
                objectsQuery = objectsQuery.Where(o => filter.NameRegex.IsMatch(o.Attributes.Name ?? ""));

            // Prefix match on the layer's full path, ignoring case: "Walls" matches
            // "Walls::Interior" but also "Walls2".
            if (filter.Layer is not null)
                objectsQuery = objectsQuery.Where(o => doc.Layers[o.Attributes.LayerIndex].FullPath.StartsWith(filter.Layer, StringComparison.OrdinalIgnoreCase));

            if (filter.LayerRegex is not null)
                objectsQuery = objectsQuery.Where(o => filter.LayerRegex.IsMatch(doc.Layers[o.Attributes.LayerIndex].FullPath));

            // Materialised once so that total_matching and type_counts describe every match, not
            // just the truncated page.
            var matched = objectsQuery.ToList();
            var totalMatching = matched.Count;
            var typeCounts = CountTypes(matched);

            // Example: 120 matches with limit 50 gives truncated true, 50 objects returned,
            // total_matching 120, and type_counts still over all 120.
            var truncated = limit > 0 && totalMatching > limit;
            var limitedObjects = truncated ? matched.Take(limit).ToList() : matched;

            var blockDefCache = new Dictionary<int, object?>();
            var objects = new List<Dictionary<string, object?>>();
            foreach (var obj in limitedObjects)
            {
                // The fast, possibly looser box is used for listing; get_object asks for the
                // accurate box instead.
                var bb = obj.Geometry.GetBoundingBox(accurate: false);

                var item = new Dictionary<string, object?>
                {
                    ["id"] = obj.Id.ToString(),
                    ["type"] = obj.ObjectType.ToString(),
                    ["name"] = obj.Attributes.Name ?? "",
                    ["layer"] = doc.Layers[obj.Attributes.LayerIndex].FullPath,
                    ["bounding_box"] = FormatBbox(bb),
                };

                // Adds group names and a has_user_data flag, but not the user strings themselves.
                AddOrgContext(item, obj, doc, groupLookup);

                var geomDescriptor = GeometryAnalyzer.CompactDescriptor(obj);
                if (geomDescriptor is not null)
                    item["geometry"] = geomDescriptor;

                // Passed bboxInMm: true here and false in GetObject, so block instance fields can
                // differ between the two queries.
                ResultHelper.AttachBlockInstanceFields(item, obj, bboxInMm: true, blockDefCache: blockDefCache);

                objects.Add(item);
            }

            // Echoes only the criteria that were actually supplied, so an empty dictionary means
            // no filtering.
            var filterApplied = BuildFilterApplied(filter);

            var data = new Dictionary<string, object?>
            {
                ["objects"] = objects,
                ["_meta"] = new Dictionary<string, object?>
                {
                    ["total_matching"] = totalMatching,
                    ["returned"] = objects.Count,
                    ["truncated"] = truncated,
                    ["filter_applied"] = filterApplied,
                    ["type_counts"] = typeCounts
                }
            };

            return new OpResult { Ok = true, Data = data };
        }

        // ── get_object ──

        private static OpResult GetObject(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
        {
            List<Guid> ids;

            // When both are present, "target" wins and "id" is ignored.
            if (args.ContainsKey("target"))
            {
                ids = ArgHelper.ResolveTarget(args, refs);
            }
            else if (args.ContainsKey("id"))
            {
                var idStr = ArgHelper.GetString(args, "id");
                // A malformed id throws ArgumentException, while a well-formed but unknown id
                // yields NOT_FOUND below.
                if (!Guid.TryParse(idStr, out var guid))
                    throw new ArgumentException($"Invalid GUID: '{idStr}'");
                ids = new List<Guid> { guid };
            }
            else
            {
                throw new ArgumentException("get_object requires 'target' or 'id'");
            }

            var groupLookup = BuildGroupLookup(doc);
            var blockDefCache = new Dictionary<int, object?>();
            var objects = new List<Dictionary<string, object?>>();
            foreach (var id in ids)
            {
                var obj = doc.Objects.FindId(id);
                // A single missing id fails the whole request and discards objects already
                // collected.
                if (obj is null)
                    return new OpResult
                    {
                        Ok = false,
                        Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {id} not found" }
                    };

                // Accurate box, slower than the one used by list_objects.
                var bb = obj.Geometry.GetBoundingBox(accurate: true);

                var item = new Dictionary<string, object?>
                {
                    ["id"] = id.ToString(),
                    ["type"] = obj.ObjectType.ToString(),
                    ["name"] = obj.Attributes.Name ?? "",
                    ["layer"] = doc.Layers[obj.Attributes.LayerIndex].FullPath,
                    ["color"] = FormatColor(obj.Attributes.ObjectColor),
                    ["visible"] = obj.Attributes.Visible,
                    ["bounding_box"] = FormatBbox(bb),
                };

                AddOrgContext(item, obj, doc, groupLookup);
                AddUserData(item, obj);

                // The standard descriptor is used here, whereas list_objects uses the compact one.
                var geomDescriptor = GeometryAnalyzer.StandardDescriptor(obj);
                if (geomDescriptor is not null)
                    item["geometry"] = geomDescriptor;

                ResultHelper.AttachBlockInstanceFields(item, obj, bboxInMm: false, blockDefCache: blockDefCache);

                objects.Add(item);
            }

            // One object is returned as a bare dictionary and several as a list, so callers must
            // handle both shapes; an empty id list yields an empty list.
            return new OpResult { Ok = true, Data = objects.Count == 1 ? objects[0] : objects };
        }

        // ── scene_summary ──

        private static OpResult SceneSummary(RhinoDoc doc)
        {
            // Per-layer counts and boxes are keyed by layer index; layer names are looked up only
            // once per layer afterwards.
            var objectCounts = new Dictionary<int, int>();
            var layerBboxes = new Dictionary<int, BoundingBox>();
            var typeCounts = new Dictionary<string, int>();
            var overallBbox = BoundingBox.Empty;
            var namedCount = 0;

            foreach (var obj in doc.Objects.Where(o => !o.IsDeleted))
            {
                var layerIndex = obj.Attributes.LayerIndex;
                objectCounts[layerIndex] = objectCounts.GetValueOrDefault(layerIndex) + 1;

                var bb = obj.Geometry.GetBoundingBox(accurate: false);
                if (bb.IsValid)
                {
                    // BoundingBox is a struct, so TryGetValue hands back a copy; Union changes
                    // only that copy, which is why it is written back to the dictionary.
                    if (layerBboxes.TryGetValue(layerIndex, out var existingBbox))
                    {
                        existingBbox.Union(bb);
                        layerBboxes[layerIndex] = existingBbox;
                    }
                    else
                    {
                        layerBboxes[layerIndex] = bb;
                    }
                    overallBbox.Union(bb);
                }

                var ot = obj.ObjectType.ToString();
                typeCounts[ot] = typeCounts.GetValueOrDefault(ot) + 1;

                // Counts objects with a non-empty name; null and empty names are both treated as
                // unnamed.
                if (!string.IsNullOrEmpty(obj.Attributes.Name)) namedCount++;
            }

            // Every non-deleted object adds one to exactly one layer, so this sum equals the
            // number of objects visited.
            var totalObjects = objectCounts.Values.Sum();

            // Only layers holding at least one object appear; empty layers are left out. Entries
            // are sorted by full path.
            var layers = objectCounts
                .Select(kv =>
                {
                    var layer = doc.Layers[kv.Key];
                    var layerInfo = new Dictionary<string, object?>
                    {
                        ["name"] = layer.FullPath,
                        ["object_count"] = kv.Value,
                        ["visible"] = layer.IsVisible,
                        ["locked"] = layer.IsLocked
                    };

                    // A layer whose objects all had invalid boxes gets no "bbox" key, which is
                    // what the next query filters on.
                    if (layerBboxes.TryGetValue(kv.Key, out var layerBbox) && layerBbox.IsValid)
                    {
                        layerInfo["bbox"] = FormatBbox(layerBbox);
                    }

                    return layerInfo;
                })
                .OrderBy(d => (string)d["name"]!)
                .ToList();

            // Repeats only name and bbox for layers that have a box, giving a compact spatial
            // view.
            var spatialExtentByLayer = layers
                .Where(l => l.ContainsKey("bbox"))
                .Select(l => new Dictionary<string, object?>
                {
                    ["name"] = l["name"],
                    ["bbox"] = l["bbox"]
                })
                .ToList();

            var summary = new Dictionary<string, object?>
            {
                ["total_objects"] = totalObjects,
                ["type_counts"] = typeCounts,
                ["named_objects_count"] = namedCount,
                ["layers"] = layers,
                ["spatial_extent_by_layer"] = spatialExtentByLayer
            };

            // The overall box stays BoundingBox.Empty when no object contributed a valid box, for
            // example in an empty scene, and the key is then left out.
            if (overallBbox.IsValid)
                summary["overall_bounding_box"] = FormatBbox(overallBbox);

            var groups = doc.Groups
                .Where(g => !g.IsDeleted)
                .Select(g =>
                {
                    // Unnamed groups are labelled group_{index}, the same rule BuildGroupLookup
                    // uses, so labels line up across queries.
                    var name = string.IsNullOrEmpty(g.Name) ? $"group_{g.Index}" : g.Name;
                    var members = doc.Groups.GroupMembers(g.Index);
                    return new Dictionary<string, object?>
                    {
                        ["name"] = name,
                        ["member_count"] = members?.Length ?? 0
                    };
                })
                .ToList();

            // The "groups" key is present only when at least one group exists; the same holds for
            // "block_definitions" below.
            if (groups.Count > 0)
                summary["groups"] = groups;

            // The instance count is the length of GetReferences(0), and 0 when that returns null.
            var blockDefs = doc.InstanceDefinitions
                .Where(idef => !idef.IsDeleted)
                .Select(idef => new Dictionary<string, object?>
                {
                    ["name"] = idef.Name,
                    ["instance_count"] = idef.GetReferences(0)?.Length ?? 0
                })
                .ToList();

            if (blockDefs.Count > 0)
                summary["block_definitions"] = blockDefs;

            return new OpResult { Ok = true, Data = summary };
        }

        // ── Shared helpers ──

        /// <summary>
        /// Add group memberships and user data summary to an item dict.
        /// </summary>
        private static void AddOrgContext(
            Dictionary<string, object?> item,
            RhinoObject obj,
            RhinoDoc doc,
            Dictionary<Guid, List<string>> groupLookup)
        {
            // The "groups" key is set only for objects in at least one group.
            if (groupLookup.TryGetValue(obj.Id, out var groupNames) && groupNames.Count > 0)
                item["groups"] = groupNames;

            // Only reports whether user strings exist; the values themselves are added by
            // AddUserData in get_object.
            var ud = obj.Attributes.GetUserStrings();
            item["has_user_data"] = ud is not null && ud.Count > 0;
        }

        /// <summary>
        /// Add full user data dictionary to an item dict (used by get_object where full detail is needed).
        /// </summary>
        private static void AddUserData(Dictionary<string, object?> item, RhinoObject obj)
        {
            var ud = obj.Attributes.GetUserStrings();
            if (ud is null || ud.Count == 0) return;

            var udict = new Dictionary<string, string>();
            // Null keys are skipped and null values become empty strings; for a key holding
            // several values, the collection indexer returns them joined with commas.
            foreach (var key in ud.AllKeys)
            {
                if (key is null) continue;
                udict[key] = ud[key] ?? "";
            }
            item["user_data"] = udict;
        }

        /// <summary>
        /// Build a lookup from object GUID → list of group names.
        /// Shared across ListObjects and GetObject.
        /// </summary>
        internal static Dictionary<Guid, List<string>> BuildGroupLookup(RhinoDoc doc)
        {
            var lookup = new Dictionary<Guid, List<string>>();

            // An object in several groups collects one name per group, in the order the groups are
            // enumerated.
            foreach (var group in doc.Groups)
            {
                if (group.IsDeleted) continue;
                var groupName = string.IsNullOrEmpty(group.Name) ? $"group_{group.Index}" : group.Name;
                var members = doc.Groups.GroupMembers(group.Index);
                if (members is null) continue;

                foreach (var member in members)
                {
                    if (!lookup.TryGetValue(member.Id, out var list))
                    {
                        list = new List<string>();
                        lookup[member.Id] = list;
                    }
                    list.Add(groupName);
                }
            }

            return lookup;
        }

        /// <summary>
        /// Layout is [minX, minY, minZ, maxX, maxY, maxZ], each rounded to one decimal, so 12.345
        /// becomes 12.3.
        /// </summary>
        internal static double[] FormatBbox(BoundingBox bb) => new[]
        {
            Math.Round(bb.Min.X, 1), Math.Round(bb.Min.Y, 1), Math.Round(bb.Min.Z, 1),
            Math.Round(bb.Max.X, 1), Math.Round(bb.Max.Y, 1), Math.Round(bb.Max.Z, 1)
        };

        internal static bool MatchesObjectType(RhinoObject obj, string typeFilter)
        {
            // An alias maps a friendly name onto the ObjectType text; anything else is compared as
            // given, so "Brep" and "brep" both work. Several aliases such as box and sphere all
            // select every Brep and single-face surface, not just that shape.
            var normalized = ObjectTypeAliases.TryGetValue(typeFilter, out var aliased) ? aliased : typeFilter;
            // aliased is null when typeFilter is not an alias, so typing "Brep" directly does not
            // match Surface objects; the polysurface alias is also excluded and matches Brep
            // objects only.
            if (aliased == "Brep" && obj.ObjectType == ObjectType.Surface &&
                !string.Equals(typeFilter, "polysurface", StringComparison.OrdinalIgnoreCase))
                return true;
            // Anything that is neither an alias nor an ObjectType name matches no object.
            return string.Equals(obj.ObjectType.ToString(), normalized, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Alpha is dropped; pure red (255, 0, 0) becomes "#FF0000".
        /// </summary>
        private static string FormatColor(System.Drawing.Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

        /// <summary>
        /// Keys are the ObjectType text, the same form used in each item's "type" field.
        /// </summary>
        private static Dictionary<string, int> CountTypes(List<RhinoObject> objects)
        {
            var counts = new Dictionary<string, int>();
            foreach (var obj in objects)
            {
                var key = obj.ObjectType.ToString();
                counts[key] = counts.GetValueOrDefault(key) + 1;
            }
            return counts;
        }

        private static Dictionary<string, object?> BuildFilterApplied(ListFilter filter)
        {
            var applied = new Dictionary<string, object?>();
            if (filter.Name is not null) applied["name"] = filter.Name;
            // Regex.ToString returns the pattern, so the caller gets back the text they sent.
            if (filter.NameRegex is not null) applied["name_regex"] = filter.NameRegex.ToString();
            if (filter.Layer is not null) applied["layer"] = filter.Layer;
            if (filter.LayerRegex is not null) applied["layer_regex"] = filter.LayerRegex.ToString();
            if (filter.ObjectType is not null) applied["object_type"] = filter.ObjectType;
            return applied;
        }

        private static ListFilter ParseFilter(Dictionary<string, object?> args)
        {
            // A missing or null filter means no filtering; so does a value that is not a JSON
            // object, which is ignored silently instead of raising an error.
            if (!args.TryGetValue("filter", out var f) || f is null)
                return new ListFilter(null, null, null, null, null);

            if (f is not System.Text.Json.JsonElement element || element.ValueKind != System.Text.Json.JsonValueKind.Object)
                return new ListFilter(null, null, null, null, null);

            var name = GetFilterString(element, "name");
            var nameRegex = GetFilterString(element, "name_regex");
            var layer = GetFilterString(element, "layer");
            var layerRegex = GetFilterString(element, "layer_regex");
            var type = GetFilterString(element, "object_type");

            // Matching ignores case. NonBacktracking keeps matching time linear in input length,
            // but patterns using backreferences or lookarounds throw NotSupportedException here.
            return new ListFilter(
                Name: name,
                NameRegex: nameRegex is not null
                    ? new Regex(nameRegex, RegexOptions.IgnoreCase | RegexOptions.NonBacktracking)
                    : null,
                Layer: layer,
                LayerRegex: layerRegex is not null
                    ? new Regex(layerRegex, RegexOptions.IgnoreCase | RegexOptions.NonBacktracking)
                    : null,
                ObjectType: type);
        }

        private static string? GetFilterString(System.Text.Json.JsonElement element, string property)
        {
            // Property names are matched case-sensitively, so "Name" is not read as "name".
            if (!element.TryGetProperty(property, out var prop)) return null;
            if (prop.ValueKind == System.Text.Json.JsonValueKind.Null ||
                prop.ValueKind == System.Text.Json.JsonValueKind.Undefined) return null;
            // A present value that is not a string, such as a number or boolean, makes GetString
            // throw InvalidOperationException.
            return prop.GetString();
        }
    }
}
