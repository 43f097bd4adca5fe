using System.Drawing;
using System.Globalization;
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;

namespace DalnoRel.Server.Ops;

// Shared material lookup by name or by index, plus material listing and colour/gloss helpers.
internal static class MaterialResolver
{
    // Resolves a `material` arg to a non-deleted material-table index. Accepts an integer
    // index or a name string, validates the index bounds and existence, and throws
    // ArgumentException with the candidate list on miss. Name match is case-sensitive ordinal.
    // An optional warnLogger receives a MATERIAL_REFERENCE_REJECTED event carrying only the
    // calling operation, a reason code and a candidate count — never the requested name or
    // the candidate names themselves.
    internal static int Resolve(RhinoDoc doc, Dictionary<string, object> args, string key, string operation, Action<PluginLogEvent> warnLogger = null)
    {
        // A present key with a null value is reported as missing, not as a type mismatch.
        if (!args.TryGetValue(key, out object raw) || raw == null)
            throw new ArgumentException($"Missing required arg '{key}'");

        // System.Text.Json deserializes unknown values into object as JsonElement, not as
        // int or string — match both wire shapes before falling through to the direct casts.
        switch (raw)
        {
            case JsonElement el when el.ValueKind == JsonValueKind.Number:
                // GetInt32 throws when the JSON number is fractional or outside Int32, so 1.5
                // fails here before any table lookup.
                return ResolveByIndex(doc, el.GetInt32(), operation, warnLogger);
            case JsonElement el when el.ValueKind == JsonValueKind.String:
                // A JSON null string becomes an empty name, which matches only a material whose
                // name is exactly empty.
                return ResolveByName(doc, el.GetString() ?? "", operation, warnLogger);
            case string name:
                return ResolveByName(doc, name, operation, warnLogger);
            case int idx:
                return ResolveByIndex(doc, idx, operation, warnLogger);
            default:
                throw new ArgumentException($"Arg '{key}' must be a material name or id");
        }
    }

    private static int ResolveByIndex(RhinoDoc doc, int index, string operation, Action<PluginLogEvent> warnLogger)
    {
        // Negative indices are short-circuited to null so they take the same rejection path as
        // deleted or absent entries.
        var m = index >= 0 ? doc.Materials[index] : null;
        // A deleted material keeps its slot in the table, so an in-range index can still be
        // rejected here.
        if (m == null || m.IsDeleted)
        {
            LogRejected(operation, "unknown_index",
                candidateCount: doc.Materials.Count(t => !t.IsDeleted), warnLogger);
            throw new ArgumentException(
                FormatUnknownMaterial(index.ToString(CultureInfo.InvariantCulture), CandidateNames(doc)));
        }

        // The caller's index is returned unchanged; it is only validated, never remapped.
        return index;
    }

    private static int ResolveByName(RhinoDoc doc, string name, string operation, Action<PluginLogEvent> warnLogger)
    {
        // The first non-deleted match in table order wins when several materials share a name.
        foreach (var m in doc.Materials)
        {
            if (m.IsDeleted) continue;
            // Ordinal comparison: "Red" and "red" are different names, and no culture folding
            // applies.
            if (string.Equals(m.Name, name, StringComparison.Ordinal))
                return m.Index;
        }

        LogRejected(operation, "unknown_name",
            candidateCount: doc.Materials.Count(t => !t.IsDeleted), warnLogger);
        // The exception text includes the requested name and every candidate, unlike the log
        // event, so it is for the caller only.
        throw new ArgumentException(FormatUnknownMaterial(name, CandidateNames(doc)));
    }

    // Reason codes: unknown_name | unknown_index. Only the calling operation, the reason and
    // a candidate count are logged — never the user-supplied name or the candidate names
    // themselves.
    private static void LogRejected(string operation, string reason, int candidateCount, Action<PluginLogEvent> warnLogger)
    {
        // With no logger supplied the rejection is still thrown, just not logged.
        warnLogger?.Invoke(new PluginLogEvent(
            "MATERIAL_REFERENCE_REJECTED",
            new Dictionary<string, object>
            {
                ["op"] = operation,
                ["reason_code"] = reason,
                ["candidate_count"] = candidateCount
            }));
    }

    // Non-deleted material names, in table order.
    internal static List<string> CandidateNames(RhinoDoc doc)
        => doc.Materials.Where(m => !m.IsDeleted).Select(m => m.Name ?? "").ToList();

    // "Unknown material 'x'. Available: 'a', 'b'" — or an explicit none-defined hint when the
    // document has no materials.
    internal static string FormatUnknownMaterial(string requested, IReadOnlyList<string> candidates)
    {
        // An empty candidate list gets a hint instead of a blank "Available:" tail.
        string available = candidates.Count == 0
            ? "(none defined — create one with manage_materials create)"
            : string.Join(", ", candidates.Select(name => $"'{name}'"));
        return $"Unknown material '{requested}'. Available: {available}";
    }

    // Shape of an object's material preference. source is object | layer | parent, or the
    // lower-cased enum name for any other source.
    internal static Dictionary<string, object> BuildObjectMaterial(RhinoDoc doc, ObjectAttributes attrs)
    {
        switch (attrs.MaterialSource)
        {
            case ObjectMaterialSource.MaterialFromObject:
                // A negative index under an object source means no usable material, reported as
                // null rather than an error.
                if (attrs.MaterialIndex < 0) return null;
                var m = doc.Materials[attrs.MaterialIndex];
                // A deleted or missing material under an object source also yields null, so
                // callers must handle null.
                if (m == null || m.IsDeleted) return null;
                return new Dictionary<string, object>
                {
                    ["source"] = "object",
                    ["id"] = attrs.MaterialIndex,
                    ["name"] = m.Name ?? ""
                };
            case ObjectMaterialSource.MaterialFromLayer:
                return new Dictionary<string, object> { ["source"] = "layer" };
            case ObjectMaterialSource.MaterialFromParent:
                return new Dictionary<string, object> { ["source"] = "parent" };
            default:
                // Unlisted enum values fall through with their lower-cased name, so the source
                // field is not restricted to three values.
                return new Dictionary<string, object> { ["source"] = attrs.MaterialSource.ToString().ToLowerInvariant() };
        }
    }

    internal static List<Dictionary<string, object>> ListMaterials(RhinoDoc doc)
    {
        var mats = new List<Dictionary<string, object>>();

        foreach (var m in doc.Materials)
        {
            // Deleted entries are skipped, so ids in the list can have gaps, e.g. 0, 2, 3.
            if (m.IsDeleted) continue;

            mats.Add(new Dictionary<string, object>
            {
                ["id"] = m.Index,
                ["name"] = m.Name ?? "",
                ["color"] = FormatColor(m.DiffuseColor),
                ["gloss"] = WireNumeric.Round(GlossFromShine(m.Shine, Rhino.DocObjects.Material.MaxShine), 3),
                ["transparency"] = WireNumeric.Round(m.Transparency, 3)
            });
        }

        return mats;
    }

    // Conversion between Rhino's shine scale and a normalized gloss in 0..1.
    internal static double GlossFromShine(double shine, double maxShine)
        => maxShine <= 0
            ? 0
            : Math.Max(0, Math.Min(1, shine / maxShine));

    internal static double ShineFromGloss(double gloss, double maxShine)
    {
        // Out-of-range gloss is clamped, not rejected: 1.4 becomes 1 and -0.2 becomes 0 before
        // scaling.
        var clamped = Math.Max(0, Math.Min(1, gloss));
        return clamped * maxShine;
    }

    /// <summary>
    /// Alpha is dropped; only RGB reaches the wire, e.g. R=255,G=128,B=0 gives "#FF8000".
    /// </summary>
    internal static string FormatColor(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    internal static Color ParseHexColor(string hex)
    {
        // The '#' prefix and exactly six digits are required; "#FFF" and "FF8000" are rejected.
        if (string.IsNullOrEmpty(hex) || hex[0] != '#' || hex.Length != 7)
            throw new ArgumentException($"Invalid color format: '{hex}'. Expected #RRGGBB");

        // Non-hex digits such as "#GG0000" make int.Parse throw FormatException rather than
        // ArgumentException.
        int r = int.Parse(hex.Substring(1, 2), NumberStyles.HexNumber);
        int g = int.Parse(hex.Substring(3, 2), NumberStyles.HexNumber);
        int b = int.Parse(hex.Substring(5, 2), NumberStyles.HexNumber);
        // The result is fully opaque, so a round trip through FormatColor and ParseHexColor loses
        // any alpha.
        return Color.FromArgb(r, g, b);
    }
}
