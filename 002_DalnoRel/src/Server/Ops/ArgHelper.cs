/*
 * Reads typed operation arguments from a string-keyed dictionary whose values are normally
 * System.Text.Json JsonElement nodes. It turns them into strings, numbers, booleans, Rhino points
 * and vectors, point and face lists, color strings, or lists of object GUIDs. Required getters
 * throw ArgumentException naming the key when it is missing or has the wrong JSON kind. Optional
 * getters return the caller's default for a missing key, C# null or JSON null. Target getters
 * accept an object with either a 'ref' name, looked up through the passed RefStore, or an 'ids'
 * array of GUID strings. The plural and pair getters are built on the single-key resolver.
 */
using System.Text.Json;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

public static class ArgHelper
{
    /// <summary>
    /// Counts a key as present unless it is absent, C# null, or a JsonElement of kind Null or
    /// Undefined, so values such as false or 0 still return true.
    /// </summary>
    public static bool HasNonNull(Dictionary<string, object?> args, string key)
    {
        if (!args.TryGetValue(key, out var value) || value == null) return false;
        if (value is JsonElement je && (je.ValueKind == JsonValueKind.Null || je.ValueKind == JsonValueKind.Undefined)) return false;
        return true;
    }

    /// <summary>
    /// Accepts either a JsonElement string or a plain C# string, so hand-built dictionaries work
    /// too; a stored null, a JSON null or a number all throw the 'must be a string' error.
    /// </summary>
    public static string GetString(Dictionary<string, object?> args, string key)
    {
        if (!args.TryGetValue(key, out var value)) throw new ArgumentException($"Missing required arg '{key}'");
        if (value is JsonElement je && je.ValueKind == JsonValueKind.String) return je.GetString() ?? "";
        if (value is string s) return s;
        throw new ArgumentException($"Arg '{key}' must be a string");
    }

    public static List<string> GetStringArray(Dictionary<string, object?> args, string key)
    {
        if (!args.TryGetValue(key, out var value)) throw new ArgumentException($"Missing required arg '{key}'");
        if (value is JsonElement je && je.ValueKind == JsonValueKind.Array)
        {
            var list = new List<string>();
            // Non-string items are skipped without error, so ["a", 1, "b"] yields ["a", "b"], and
            // an empty JSON array yields an empty list.
            foreach (var item in je.EnumerateArray())
                if (item.ValueKind == JsonValueKind.String) list.Add(item.GetString() ?? "");
            return list;
        }
        throw new ArgumentException($"Arg '{key}' must be a string array");
    }

    /// <summary>
    /// Only a JsonElement number is accepted; a plain C# double stored in the dictionary is
    /// rejected, unlike GetString, which also takes plain strings.
    /// </summary>
    public static double GetDouble(Dictionary<string, object?> args, string key)
    {
        if (!args.TryGetValue(key, out var value)) throw new ArgumentException($"Missing required arg '{key}'");
        if (value is JsonElement je && je.ValueKind == JsonValueKind.Number) return je.GetDouble();
        throw new ArgumentException($"Arg '{key}' must be a number");
    }

    public static bool GetBool(Dictionary<string, object?> args, string key)
    {
        if (!args.TryGetValue(key, out var value)) throw new ArgumentException($"Missing required arg '{key}'");
        if (value is JsonElement je)
        {
            if (je.ValueKind == JsonValueKind.True) return true;
            if (je.ValueKind == JsonValueKind.False) return false;
        }
        throw new ArgumentException($"Arg '{key}' must be a boolean");
    }

    public static double[] GetVec3(Dictionary<string, object?> args, string key)
    {
        if (!args.TryGetValue(key, out var value)) throw new ArgumentException($"Missing required arg '{key}'");
        if (value is JsonElement je && je.ValueKind == JsonValueKind.Array)
        {
            // Each element is converted before the length is checked, so a non-numeric element
            // throws InvalidOperationException from JsonElement.GetDouble rather than
            // ArgumentException, while [1, 2] reaches the length check and reports 'got 2'.
            var arr = je.EnumerateArray().Select(e => e.GetDouble()).ToArray();
            if (arr.Length != 3) throw new ArgumentException($"Arg '{key}' must be a 3-element array, got {arr.Length}");
            return arr;
        }
        throw new ArgumentException($"Arg '{key}' must be a JSON array");
    }

    /// <summary>
    /// Shares GetVec3's validation, so the point and vector getters report identical errors for the
    /// same key.
    /// </summary>
    public static Point3d GetPoint3d(Dictionary<string, object?> args, string key)
    {
        var v = GetVec3(args, key);
        return new Point3d(v[0], v[1], v[2]);
    }

    public static Vector3d GetVector3d(Dictionary<string, object?> args, string key)
    {
        var v = GetVec3(args, key);
        return new Vector3d(v[0], v[1], v[2]);
    }

    public static List<Guid> ResolveTarget(Dictionary<string, object?> args, RefStore refs)
    {
        if (!args.TryGetValue("target", out var tvRaw))
            throw new ArgumentException("Missing required arg 'target'");

        if (tvRaw is not JsonElement tv || tv.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("Arg 'target' must be an object");

        // When both 'ref' and 'ids' are present, 'ref' wins and 'ids' is never read.
        if (tv.TryGetProperty("ref", out var refProp))
        {
            // A JSON null ref makes GetString return null and reach this throw; a number or other
            // non-string ref throws InvalidOperationException from JsonElement instead.
            var name = refProp.GetString() ?? throw new ArgumentException("Ref name must be a non-null string");
            var resolved = refs.Resolve(name);
            // A null from refs.Resolve is the only result treated as an unknown name; any list it
            // returns, including an empty one, is passed back as is.
            if (resolved == null) throw new ArgumentException($"Unknown ref '{name}'");
            return resolved;
        }

        // An 'ids' that is not an array falls through to the final error; an empty array resolves
        // to an empty list.
        if (tv.TryGetProperty("ids", out var idsProp) && idsProp.ValueKind == JsonValueKind.Array)
        {
            var guids = new List<Guid>();
            foreach (var item in idsProp.EnumerateArray())
            {
                // A JSON null item gives s == null, which Guid.TryParse rejects, so the message
                // shows empty quotes; a non-string item throws from GetString before parsing.
                var s = item.GetString();
                if (!Guid.TryParse(s, out var id))
                    throw new ArgumentException($"Invalid GUID: '{s}'");
                guids.Add(id);
            }
            return guids;
        }

        throw new ArgumentException("Arg 'target' must have 'ids' or 'ref'");
    }

    /// <summary>
    /// Returns defaultValue for a missing key, C# null or JSON null, and passes a plain C# string
    /// through; any other JsonElement kind, such as a number, misses both inner checks and throws.
    /// </summary>
    public static string? GetOptionalString(Dictionary<string, object?> args, string key, string? defaultValue = null)
    {
        if (!args.TryGetValue(key, out var value)) return defaultValue;
        if (value is JsonElement je)
        {
            if (je.ValueKind == JsonValueKind.Null || je.ValueKind == JsonValueKind.Undefined) return defaultValue;
            if (je.ValueKind == JsonValueKind.String) return je.GetString() ?? defaultValue;
        }
        if (value is string s) return s;
        if (value == null) return defaultValue;
        throw new ArgumentException($"Arg '{key}' must be a string");
    }

    /// <summary>
    /// The default is substituted before validation, so a defaultValue outside allowed makes the
    /// call throw even when the key is absent. Matching is ordinal and so case-sensitive: with
    /// allowed {"linear"}, "Linear" is rejected.
    /// </summary>
    public static string GetOptionalEnum(Dictionary<string, object?> args, string key, string[] allowed, string defaultValue)
    {
        var value = GetOptionalString(args, key) ?? defaultValue;
        if (!allowed.Contains(value, StringComparer.Ordinal))
            throw new ArgumentException($"Arg '{key}' must be one of: {string.Join(", ", allowed)}. Got '{value}'");
        return value;
    }

    /// <summary>
    /// Required form of GetOptionalEnum: the key must be present and pass GetString before the same
    /// ordinal membership check.
    /// </summary>
    public static string GetEnum(Dictionary<string, object?> args, string key, string[] allowed)
    {
        var value = GetString(args, key);
        if (!allowed.Contains(value, StringComparer.Ordinal))
            throw new ArgumentException($"Arg '{key}' must be one of: {string.Join(", ", allowed)}. Got '{value}'");
        return value;
    }

    public static double GetOptionalDouble(Dictionary<string, object?> args, string key, double defaultValue)
    {
        if (!args.TryGetValue(key, out var value) || value == null) return defaultValue;
        // Unlike GetOptionalString, a value that is not a JsonElement, such as a boxed double, is
        // not accepted and throws the 'must be a number' error.
        if (value is JsonElement je)
        {
            if (je.ValueKind == JsonValueKind.Null || je.ValueKind == JsonValueKind.Undefined) return defaultValue;
            if (je.ValueKind == JsonValueKind.Number) return je.GetDouble();
        }
        throw new ArgumentException($"Arg '{key}' must be a number");
    }

    public static int GetOptionalInt(Dictionary<string, object?> args, string key, int defaultValue)
    {
        if (!args.TryGetValue(key, out var value) || value == null) return defaultValue;
        if (value is JsonElement je)
        {
            if (je.ValueKind == JsonValueKind.Null || je.ValueKind == JsonValueKind.Undefined) return defaultValue;
            // GetInt32 succeeds only for integral JSON numbers within Int32 range; 2.5 or 3e9
            // throw FormatException from System.Text.Json instead of ArgumentException.
            if (je.ValueKind == JsonValueKind.Number) return je.GetInt32();
        }
        throw new ArgumentException($"Arg '{key}' must be a number");
    }

    public static bool GetOptionalBool(Dictionary<string, object?> args, string key, bool defaultValue)
    {
        if (!args.TryGetValue(key, out var value) || value == null) return defaultValue;
        if (value is JsonElement je)
        {
            if (je.ValueKind == JsonValueKind.Null || je.ValueKind == JsonValueKind.Undefined) return defaultValue;
            if (je.ValueKind == JsonValueKind.True) return true;
            if (je.ValueKind == JsonValueKind.False) return false;
        }
        throw new ArgumentException($"Arg '{key}' must be a boolean");
    }

    public static Vector3d GetOptionalVector3d(Dictionary<string, object?> args, string key, Vector3d defaultValue)
    {
        if (!args.TryGetValue(key, out var value)) return defaultValue;
        if (value == null) return defaultValue;
        if (value is JsonElement je && (je.ValueKind == JsonValueKind.Null || je.ValueKind == JsonValueKind.Undefined)) return defaultValue;
        // Once the null cases are ruled out, the key is read again through GetVector3d, so a
        // present value must still be a three-number JSON array; the fallback applies only to
        // absent or null keys.
        return GetVector3d(args, key);
    }

    /// <summary>
    /// Returns a nullable point instead of taking a default, so callers can tell an omitted point
    /// from one given as [0,0,0].
    /// </summary>
    public static Point3d? GetOptionalPoint3d(Dictionary<string, object?> args, string key)
    {
        if (!args.TryGetValue(key, out var value)) return null;
        if (value == null) return null;
        if (value is JsonElement je && (je.ValueKind == JsonValueKind.Null || je.ValueKind == JsonValueKind.Undefined)) return null;
        return GetPoint3d(args, key);
    }

    /// <summary>
    /// Required integer, with the same GetInt32 limits as GetOptionalInt.
    /// </summary>
    public static int GetInt(Dictionary<string, object?> args, string key)
    {
        if (!args.TryGetValue(key, out var value)) throw new ArgumentException($"Missing required arg '{key}'");
        if (value is JsonElement je && je.ValueKind == JsonValueKind.Number) return je.GetInt32();
        throw new ArgumentException($"Arg '{key}' must be a number");
    }

    public static List<Point3d> GetPointArray(Dictionary<string, object?> args, string key)
    {
        if (!args.TryGetValue(key, out var value))
            throw new ArgumentException($"Missing required arg '{key}'");
        if (value is JsonElement je && je.ValueKind == JsonValueKind.Array)
        {
            var list = new List<Point3d>();
            foreach (var item in je.EnumerateArray())
            {
                // Expects nested arrays such as [[0,0,0],[1,2,3]]; an empty outer array gives an
                // empty list, and the first malformed item aborts the whole read.
                if (item.ValueKind != JsonValueKind.Array)
                    throw new ArgumentException($"Each item in '{key}' must be a [x,y,z] array");
                var coords = item.EnumerateArray().Select(v => v.GetDouble()).ToArray();
                if (coords.Length != 3)
                    throw new ArgumentException($"Each point in '{key}' must have 3 elements");
                list.Add(new Point3d(coords[0], coords[1], coords[2]));
            }
            return list;
        }
        throw new ArgumentException($"Arg '{key}' must be a JSON array of points");
    }

    public static List<int[]> GetFaceArray(Dictionary<string, object?> args, string key)
    {
        if (!args.TryGetValue(key, out var value))
            throw new ArgumentException($"Missing required arg '{key}'");
        if (value is JsonElement je && je.ValueKind == JsonValueKind.Array)
        {
            var list = new List<int[]>();
            foreach (var item in je.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Array)
                    throw new ArgumentException($"Each item in '{key}' must be an array of vertex indices");
                var indices = item.EnumerateArray().Select(v => v.GetInt32()).ToArray();
                // Faces are triangles or quads: [0,1,2] and [0,1,2,3] pass, [0,1] or five indices
                // throw. Indices are not checked against any vertex list here.
                if (indices.Length < 3 || indices.Length > 4)
                    throw new ArgumentException($"Each face in '{key}' must have 3 or 4 vertex indices, got {indices.Length}");
                list.Add(indices);
            }
            return list;
        }
        throw new ArgumentException($"Arg '{key}' must be a JSON array of face index arrays");
    }

    /// <summary>
    /// Follows the same rules as ResolveTarget ('ref' preferred over 'ids', a null from RefStore
    /// reported as unknown) for any key, and names that key in every error message; ResolveTargets
    /// and GetPairArray call it on small wrapper dictionaries.
    /// </summary>
    public static List<Guid> ResolveTargetFromKey(Dictionary<string, object?> args, RefStore refs, string key)
    {
        if (!args.TryGetValue(key, out var tvRaw))
            throw new ArgumentException($"Missing required arg '{key}'");

        if (tvRaw is not JsonElement tv || tv.ValueKind != JsonValueKind.Object)
            throw new ArgumentException($"Arg '{key}' must be a target object");

        if (tv.TryGetProperty("ref", out var refProp))
        {
            var name = refProp.GetString() ?? throw new ArgumentException($"Ref name in '{key}' must be a non-null string");
            var resolved = refs.Resolve(name);
            if (resolved == null) throw new ArgumentException($"Unknown ref '{name}'");
            return resolved;
        }

        if (tv.TryGetProperty("ids", out var idsProp) && idsProp.ValueKind == JsonValueKind.Array)
        {
            var guids = new List<Guid>();
            foreach (var item in idsProp.EnumerateArray())
            {
                var s = item.GetString();
                if (!Guid.TryParse(s, out var id))
                    throw new ArgumentException($"Invalid GUID in '{key}': '{s}'");
                guids.Add(id);
            }
            return guids;
        }

        throw new ArgumentException($"Arg '{key}' must have 'ids' or 'ref'");
    }

    // Resolves an array of target specs (each {"ref": ...} or {"ids": [...]}) from the
    // named args key ("targets" by default) via ResolveTargetFromKey, concatenating the
    // resolved GUID lists in order. An empty array resolves to an empty list.
    public static List<Guid> ResolveTargets(Dictionary<string, object?> args, RefStore refs, string key = "targets")
    {
        if (!args.TryGetValue(key, out var raw))
            throw new ArgumentException($"Missing required arg '{key}'");
        if (raw is not JsonElement je || je.ValueKind != JsonValueKind.Array)
            throw new ArgumentException($"Arg '{key}' must be an array of targets");

        var result = new List<Guid>();
        foreach (var item in je.EnumerateArray())
            result.AddRange(ResolveTargetFromKey(new Dictionary<string, object?> { [key] = item }, refs, key));
        return result;
    }

    /// <summary>
    /// Turns an array of {"a": target, "b": target} objects into GUID pairs in array order.
    /// </summary>
    public static List<(Guid A, Guid B)> GetPairArray(Dictionary<string, object?> args, RefStore refs, string key)
    {
        if (!args.TryGetValue(key, out var raw))
            throw new ArgumentException($"Missing required arg '{key}'");
        if (raw is not JsonElement je || je.ValueKind != JsonValueKind.Array)
            throw new ArgumentException($"Arg '{key}' must be an array");

        var result = new List<(Guid, Guid)>();
        foreach (var item in je.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
                throw new ArgumentException($"Each item in '{key}' must be an object with 'a' and 'b'");

            // Build a dict wrapper so we can call ResolveTargetFromKey with 'a' and 'b' as keys
            var pair = new Dictionary<string, object?>();
            // Because every property is copied, extra properties are ignored, and a repeated name
            // keeps its last value.
            foreach (var prop in item.EnumerateObject())
                pair[prop.Name] = prop.Value;

            var aGuids = ResolveTargetFromKey(pair, refs, "a");
            var bGuids = ResolveTargetFromKey(pair, refs, "b");

            // A 'ref' naming several objects, or an empty 'ids' array, fails here; for example
            // {"a": {"ids": []}} reports got 0.
            if (aGuids.Count != 1)
                throw new ArgumentException($"Each 'a' in pair must resolve to exactly one object, got {aGuids.Count}");
            if (bGuids.Count != 1)
                throw new ArgumentException($"Each 'b' in pair must resolve to exactly one object, got {bGuids.Count}");

            result.Add((aGuids[0], bGuids[0]));
        }
        return result;
    }

    public static string GetColorString(Dictionary<string, object?> args)
    {
        return GetColorStringFromKey(args, "color");
    }

    public static string GetColorStringFromKey(Dictionary<string, object?> args, string key)
    {
        if (!args.TryGetValue(key, out var value))
            throw new ArgumentException($"Missing required arg '{key}'");
        if (value is JsonElement je)
        {
            if (je.ValueKind == JsonValueKind.String)
                return je.GetString() ?? throw new ArgumentException($"Null color value for '{key}'");
            if (je.ValueKind == JsonValueKind.Array)
            {
                var rgb = je.EnumerateArray().Select(e => e.GetInt32()).ToArray();
                if (rgb.Length != 3)
                    throw new ArgumentException($"Color array for '{key}' must have 3 elements [r,g,b]");
                // An [r,g,b] array becomes uppercase hex with two digits per channel, so [255,
                // 128, 0] gives "#FF8000"; a string form is returned unchanged, without format
                // checks.
                return $"#{rgb[0]:X2}{rgb[1]:X2}{rgb[2]:X2}";
            }
        }
        throw new ArgumentException($"Arg '{key}' must be a hex string or [r,g,b] array");
    }
}
