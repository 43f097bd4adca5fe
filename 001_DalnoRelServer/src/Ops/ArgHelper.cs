/*
 * Turns an operation's loosely typed argument dictionary into typed values: strings, numbers,
 * booleans, Rhino points and vectors, point and face lists, hex color strings and lists of object
 * GUIDs. The dictionary's values are normally System.Text.Json JsonElement instances. Required
 * getters throw ArgumentException when the key is absent or the JSON kind is wrong. Optional
 * getters return the caller's default for an absent key, a C# null or a JSON null. Target
 * resolvers accept either an explicit GUID list or a name looked up in the RefStore, and
 * GetPairArray rebuilds a small dictionary per item so it can reuse ResolveTargetFromKey.
 */
using System.Text.Json;
using DalnoRel.Server.Models;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

public static class ArgHelper
{
    /// <summary>
    /// Returns true if the named arg exists AND is not explicitly null.
    /// </summary>
    public static bool HasNonNull(Dictionary<string, object> args, string key)
    {
        if (!args.TryGetValue(key, out var val)) return false;
        if (val == null) return false;
        // A default JsonElement has ValueKind Undefined, so it counts as absent just like a JSON
        // null.
        if (val is JsonElement el && (el.ValueKind == JsonValueKind.Null || el.ValueKind == JsonValueKind.Undefined)) return false;
        return true;
    }

    /// <summary>Extracts a required string arg, throwing ArgumentException if missing or wrong type.</summary>
    public static string GetString(Dictionary<string, object> args, string key)
    {
        if (!args.TryGetValue(key, out var val))
            throw new ArgumentException($"Missing required arg '{key}'");
        // Both a JsonElement string and a plain .NET string are accepted. A JSON null or any other
        // kind falls through to the type error, so the result is never null.
        if (val is JsonElement je && je.ValueKind == JsonValueKind.String)
            return je.GetString() ?? "";
        if (val is string s)
            return s;
        throw new ArgumentException($"Arg '{key}' must be a string");
    }

    /// <summary>Extracts a required string[] arg from a JSON array.</summary>
    public static List<string> GetStringArray(Dictionary<string, object> args, string key)
    {
        if (!args.TryGetValue(key, out var val))
            throw new ArgumentException($"Missing required arg '{key}'");
        if (val is JsonElement je && je.ValueKind == JsonValueKind.Array)
        {
            var list = new List<string>();
            foreach (var item in je.EnumerateArray())
            {
                // Non-string items are skipped rather than rejected, so ["a", 1, null] yields just
                // ["a"], and an empty array yields an empty list.
                if (item.ValueKind == JsonValueKind.String)
                    list.Add(item.GetString() ?? "");
            }
            return list;
        }
        throw new ArgumentException($"Arg '{key}' must be a string array");
    }

    /// <summary>Extracts a required double arg.</summary>
    public static double GetDouble(Dictionary<string, object> args, string key)
    {
        if (!args.TryGetValue(key, out var val))
            throw new ArgumentException($"Missing required arg '{key}'");
        // Only a JsonElement number is accepted; a boxed .NET double stored directly in the
        // dictionary is reported as the wrong type.
        if (val is JsonElement je && je.ValueKind == JsonValueKind.Number)
            return je.GetDouble();
        throw new ArgumentException($"Arg '{key}' must be a number");
    }

    /// <summary>Extracts a required bool arg.</summary>
    public static bool GetBool(Dictionary<string, object> args, string key)
    {
        if (!args.TryGetValue(key, out var val))
            throw new ArgumentException($"Missing required arg '{key}'");
        // Only JSON true or false match; the string "true" or the number 1 is rejected.
        if (val is JsonElement je)
        {
            if (je.ValueKind == JsonValueKind.True) return true;
            if (je.ValueKind == JsonValueKind.False) return false;
        }
        throw new ArgumentException($"Arg '{key}' must be a boolean");
    }

    /// <summary>
    /// Extracts a double[] (as [x,y,z]) — the JSON is a list of 3 numbers.
    /// </summary>
    public static double[] GetVec3(Dictionary<string, object> args, string key)
    {
        if (!args.TryGetValue(key, out var val))
            throw new ArgumentException($"Missing required arg '{key}'");
        if (val is JsonElement je && je.ValueKind == JsonValueKind.Array)
        {
            // Every element is converted before the count is checked. A non-numeric element makes
            // GetDouble throw InvalidOperationException rather than ArgumentException, while [1,2]
            // fails the length check with "got 2".
            var arr = je.EnumerateArray().Select(e => e.GetDouble()).ToArray();
            if (arr.Length != 3)
                throw new ArgumentException($"Arg '{key}' must be a 3-element array, got {arr.Length}");
            return arr;
        }
        throw new ArgumentException($"Arg '{key}' must be a JSON array");
    }

    /// <summary>Gets a Point3d from a [x, y, z] JSON array arg.</summary>
    public static Point3d GetPoint3d(Dictionary<string, object> args, string key)
    {
        var v = GetVec3(args, key);
        return new Point3d(v[0], v[1], v[2]);
    }

    /// <summary>Gets a Vector3d from a [x, y, z] JSON array arg.</summary>
    public static Vector3d GetVector3d(Dictionary<string, object> args, string key)
    {
        var v = GetVec3(args, key);
        return new Vector3d(v[0], v[1], v[2]);
    }

    /// <summary>
    /// Resolves a "target" arg which can be:
    ///   {"ids": ["guid1", ...]}
    ///   {"ref": "name"}
    /// </summary>
    public static List<Guid> ResolveTarget(Dictionary<string, object> args, RefStore refs)
    {
        if (!args.TryGetValue("target", out var val))
            throw new ArgumentException("Missing required arg 'target'");

        if (val is not JsonElement je || je.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("Arg 'target' must be an object");

        // 'ref' is checked first, so an object carrying both 'ref' and 'ids' resolves by name and
        // ignores 'ids'. A JSON null ref reaches the throw, while a numeric ref makes GetString
        // throw InvalidOperationException.
        if (je.TryGetProperty("ref", out var refProp))
        {
            var refName = refProp.GetString() ?? throw new ArgumentException("Ref name must be a non-null string");
            var ids = refs.Resolve(refName);
            // A null from Resolve is the only sign of an unknown name; a known name that maps to
            // an empty list is returned as is.
            if (ids == null)
                throw new ArgumentException($"Unknown ref '{refName}'");
            return ids;
        }

        // An 'ids' that is present but not an array drops through to the final throw. An empty
        // array yields an empty list, and duplicate GUIDs are kept.
        if (je.TryGetProperty("ids", out var idsProp) && idsProp.ValueKind == JsonValueKind.Array)
        {
            var ids = new List<Guid>();
            foreach (var item in idsProp.EnumerateArray())
            {
                // A JSON null entry gives a null string, fails the parse and is reported as an
                // invalid GUID; a numeric entry makes GetString throw InvalidOperationException
                // instead.
                if (!Guid.TryParse(item.GetString(), out var id))
                    throw new ArgumentException($"Invalid GUID: '{item.GetString()}'");
                ids.Add(id);
            }
            return ids;
        }

        throw new ArgumentException("Arg 'target' must have 'ids' or 'ref'");
    }

    /// <summary>Extracts an optional string arg, returning defaultValue if missing or null.</summary>
    public static string? GetOptionalString(Dictionary<string, object> args, string key, string? defaultValue = null)
    {
        if (!args.TryGetValue(key, out var val)) return defaultValue;
        if (val is JsonElement je)
        {
            if (je.ValueKind == JsonValueKind.Null || je.ValueKind == JsonValueKind.Undefined) return defaultValue;
            if (je.ValueKind == JsonValueKind.String) return je.GetString() ?? defaultValue;
        }
        // Any other JsonElement kind, such as a number, reaches the throw instead of falling back
        // to the default.
        if (val is string s) return s;
        if (val == null) return defaultValue;
        throw new ArgumentException($"Arg '{key}' must be a string");
    }

    /// <summary>Extracts an optional double arg, returning defaultValue if missing or null.</summary>
    public static double GetOptionalDouble(Dictionary<string, object> args, string key, double defaultValue)
    {
        if (!args.TryGetValue(key, out var val)) return defaultValue;
        if (val is JsonElement je)
        {
            if (je.ValueKind == JsonValueKind.Null || je.ValueKind == JsonValueKind.Undefined) return defaultValue;
            // Unlike GetDouble, this maps a missing key, a C# null, a JSON null and an Undefined
            // element to defaultValue. A JSON string such as "1.5" still throws.
            if (je.ValueKind == JsonValueKind.Number) return je.GetDouble();
        }
        if (val == null) return defaultValue;
        throw new ArgumentException($"Arg '{key}' must be a number");
    }

    /// <summary>Extracts an optional int arg, returning defaultValue if missing or null.</summary>
    public static int GetOptionalInt(Dictionary<string, object> args, string key, int defaultValue)
    {
        if (!args.TryGetValue(key, out var val)) return defaultValue;
        if (val is JsonElement je)
        {
            if (je.ValueKind == JsonValueKind.Null || je.ValueKind == JsonValueKind.Undefined) return defaultValue;
            // GetInt32 throws FormatException for a number that is not whole or does not fit in an
            // int, so 2.5 or 3000000000 fail with that exception here and in GetInt.
            if (je.ValueKind == JsonValueKind.Number) return je.GetInt32();
        }
        if (val == null) return defaultValue;
        throw new ArgumentException($"Arg '{key}' must be a number");
    }

    /// <summary>Extracts an optional bool arg, returning defaultValue if missing or null.</summary>
    public static bool GetOptionalBool(Dictionary<string, object> args, string key, bool defaultValue)
    {
        if (!args.TryGetValue(key, out var val)) return defaultValue;
        if (val is JsonElement je)
        {
            if (je.ValueKind == JsonValueKind.Null || je.ValueKind == JsonValueKind.Undefined) return defaultValue;
            if (je.ValueKind == JsonValueKind.True) return true;
            if (je.ValueKind == JsonValueKind.False) return false;
        }
        if (val == null) return defaultValue;
        throw new ArgumentException($"Arg '{key}' must be a boolean");
    }

    /// <summary>Extracts an optional Vector3d from a [x,y,z] JSON array, returning defaultValue if missing or null.</summary>
    public static Vector3d GetOptionalVector3d(Dictionary<string, object> args, string key, Vector3d defaultValue)
    {
        if (!args.TryGetValue(key, out var val)) return defaultValue;
        if (val == null) return defaultValue;
        if (val is JsonElement je && (je.ValueKind == JsonValueKind.Null || je.ValueKind == JsonValueKind.Undefined)) return defaultValue;
        // Only absence and null fall back to the default. Any other value, including a malformed
        // array, is re-read through GetVector3d and throws, so a bad vector never becomes
        // defaultValue.
        return GetVector3d(args, key);
    }

    /// <summary>Extracts an optional Point3d from a [x,y,z] JSON array, returning null if missing or null.</summary>
    public static Point3d? GetOptionalPoint3d(Dictionary<string, object> args, string key)
    {
        if (!args.TryGetValue(key, out var val)) return null;
        if (val == null) return null;
        if (val is JsonElement je && (je.ValueKind == JsonValueKind.Null || je.ValueKind == JsonValueKind.Undefined)) return null;
        // The nullable result lets a caller tell an omitted point from a supplied [0,0,0];
        // malformed values still throw through GetPoint3d.
        return GetPoint3d(args, key);
    }

    /// <summary>Extracts a required int arg.</summary>
    public static int GetInt(Dictionary<string, object> args, string key)
    {
        if (!args.TryGetValue(key, out var val))
            throw new ArgumentException($"Missing required arg '{key}'");
        if (val is JsonElement je && je.ValueKind == JsonValueKind.Number)
            return je.GetInt32();
        throw new ArgumentException($"Arg '{key}' must be a number");
    }

    /// <summary>
    /// Extracts a list of Point3d from a JSON array of [x,y,z] arrays.
    /// </summary>
    public static List<Point3d> GetPointArray(Dictionary<string, object> args, string key)
    {
        if (!args.TryGetValue(key, out var val))
            throw new ArgumentException($"Missing required arg '{key}'");
        if (val is JsonElement je && je.ValueKind == JsonValueKind.Array)
        {
            var pts = new List<Point3d>();
            foreach (var item in je.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Array)
                    throw new ArgumentException($"Each item in '{key}' must be a [x,y,z] array");
                // Each inner array must hold exactly three numbers: [[0,0,0],[1,2,3]] gives two
                // points, [[1,2]] throws, and an empty outer array gives an empty list.
                var arr = item.EnumerateArray().Select(e => e.GetDouble()).ToArray();
                if (arr.Length != 3)
                    throw new ArgumentException($"Each point in '{key}' must have 3 elements");
                pts.Add(new Point3d(arr[0], arr[1], arr[2]));
            }
            return pts;
        }
        throw new ArgumentException($"Arg '{key}' must be a JSON array of points");
    }

    /// <summary>
    /// Extracts a list of int[] from a JSON array of face arrays.
    /// Each face array must have 3 or 4 indices.
    /// </summary>
    public static List<int[]> GetFaceArray(Dictionary<string, object> args, string key)
    {
        if (!args.TryGetValue(key, out var val))
            throw new ArgumentException($"Missing required arg '{key}'");
        if (val is JsonElement je && je.ValueKind == JsonValueKind.Array)
        {
            var faces = new List<int[]>();
            foreach (var item in je.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Array)
                    throw new ArgumentException($"Each item in '{key}' must be an array of vertex indices");
                // Only the length is checked, 3 for a triangle or 4 for a quad, so
                // [[0,1,2],[0,2,3,4]] passes. Index values, including negatives, are passed on
                // unchanged.
                var arr = item.EnumerateArray().Select(e => e.GetInt32()).ToArray();
                if (arr.Length < 3 || arr.Length > 4)
                    throw new ArgumentException($"Each face in '{key}' must have 3 or 4 vertex indices, got {arr.Length}");
                faces.Add(arr);
            }
            return faces;
        }
        throw new ArgumentException($"Arg '{key}' must be a JSON array of face index arrays");
    }

    /// <summary>
    /// Resolves a target arg from a specific key name (not just "target").
    /// </summary>
    public static List<Guid> ResolveTargetFromKey(Dictionary<string, object> args, RefStore refs, string key)
    {
        if (!args.TryGetValue(key, out var val))
            throw new ArgumentException($"Missing required arg '{key}'");

        if (val is not JsonElement je || je.ValueKind != JsonValueKind.Object)
            throw new ArgumentException($"Arg '{key}' must be a target object");

        // Follows the same rules as ResolveTarget: ref before ids, a null from Resolve means an
        // unknown name, and an empty ids list is allowed. It reads the given key and names that
        // key in its errors, which is what lets GetPairArray read 'a' and 'b'.
        if (je.TryGetProperty("ref", out var refProp))
        {
            var refName = refProp.GetString() ?? throw new ArgumentException($"Ref name in '{key}' must be a non-null string");
            var ids = refs.Resolve(refName);
            if (ids == null)
                throw new ArgumentException($"Unknown ref '{refName}'");
            return ids;
        }

        if (je.TryGetProperty("ids", out var idsProp) && idsProp.ValueKind == JsonValueKind.Array)
        {
            var ids = new List<Guid>();
            foreach (var item in idsProp.EnumerateArray())
            {
                if (!Guid.TryParse(item.GetString(), out var id))
                    throw new ArgumentException($"Invalid GUID in '{key}': '{item.GetString()}'");
                ids.Add(id);
            }
            return ids;
        }

        throw new ArgumentException($"Arg '{key}' must have 'ids' or 'ref'");
    }

    /// <summary>
    /// Resolves a batch of targets — a list of {ids:[...]} / {ref:...} objects.
    /// </summary>
    public static List<Guid> ResolveTargets(Dictionary<string, object> args, RefStore refs, string key = "targets")
    {
        if (!args.TryGetValue(key, out var val))
            throw new ArgumentException($"Missing required arg '{key}'");

        if (val is not JsonElement je || je.ValueKind != JsonValueKind.Array)
            throw new ArgumentException($"Arg '{key}' must be an array of targets");

        // Items are concatenated in input order without removing duplicates. For example,
        // [{ids:[g1]},{ref:"r"}] with r resolving to [g1,g2] gives [g1,g1,g2], and one bad item
        // aborts the whole call.
        var all = new List<Guid>();
        foreach (var item in je.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
                throw new ArgumentException($"Each item in '{key}' must be a target object");
            if (item.TryGetProperty("ref", out var refProp))
            {
                var refName = refProp.GetString() ?? throw new ArgumentException($"Ref name in '{key}' must be a non-null string");
                var ids = refs.Resolve(refName);
                if (ids == null)
                    throw new ArgumentException($"Unknown ref '{refName}'");
                all.AddRange(ids);
            }
            else if (item.TryGetProperty("ids", out var idsProp) && idsProp.ValueKind == JsonValueKind.Array)
            {
                foreach (var id in idsProp.EnumerateArray())
                {
                    if (!Guid.TryParse(id.GetString(), out var gid))
                        throw new ArgumentException($"Invalid GUID: '{id.GetString()}'");
                    all.Add(gid);
                }
            }
            else
            {
                throw new ArgumentException($"Each target in '{key}' must have 'ids' or 'ref'");
            }
        }
        return all;
    }

    /// <summary>
    /// Resolves a list of {a, b} target pairs, each side resolving to exactly one object.
    /// </summary>
    public static List<(Guid a, Guid b)> GetPairArray(Dictionary<string, object> args, RefStore refs, string key)
    {
        if (!args.TryGetValue(key, out var val))
            throw new ArgumentException($"Missing required arg '{key}'");
        if (val is not JsonElement je || je.ValueKind != JsonValueKind.Array)
            throw new ArgumentException($"Arg '{key}' must be an array");

        var pairs = new List<(Guid, Guid)>();
        foreach (var item in je.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
                throw new ArgumentException($"Each item in '{key}' must be an object with 'a' and 'b'");
            // Each pair object is copied into a fresh dictionary of JsonElement values so
            // ResolveTargetFromKey can treat 'a' and 'b' like top-level args. If a property name
            // repeats, the later value overwrites the earlier one.
            var dict = new Dictionary<string, object>();
            foreach (var prop in item.EnumerateObject())
                dict[prop.Name] = prop.Value;
            var a = ResolveTargetFromKey(dict, refs, "a");
            var b = ResolveTargetFromKey(dict, refs, "b");
            // A ref naming several objects, or an ids list of zero or two entries, fails here.
            // Both sides are resolved first, so an unknown 'b' is reported before a wrong-sized
            // 'a'.
            if (a.Count != 1) throw new ArgumentException($"Each 'a' in pair must resolve to exactly one object, got {a.Count}");
            if (b.Count != 1) throw new ArgumentException($"Each 'b' in pair must resolve to exactly one object, got {b.Count}");
            pairs.Add((a[0], b[0]));
        }
        return pairs;
    }

    /// <summary>Extracts a hex color string from the "color" arg.</summary>
    public static string? GetColorString(Dictionary<string, object> args)
    {
        // Despite the nullable return type, this never yields null; a missing 'color' throws in
        // GetColorStringFromKey.
        return GetColorStringFromKey(args, "color");
    }

    /// <summary>Extracts a hex color string from a [r,g,b] JSON array or hex string at the given key.</summary>
    public static string GetColorStringFromKey(Dictionary<string, object> args, string key)
    {
        if (!args.TryGetValue(key, out var val))
            throw new ArgumentException($"Missing required arg '{key}'");
        if (val is JsonElement je)
        {
            // A string is returned as written, without checking that it is valid hex.
            if (je.ValueKind == JsonValueKind.String)
                return je.GetString() ?? throw new ArgumentException($"Null color value for '{key}'");
            if (je.ValueKind == JsonValueKind.Array)
            {
                // Each component is read with GetInt32 and written with X2 as at least two
                // uppercase hex digits, so [255,128,0] becomes #FF8000 and [0,10,255] becomes
                // #000AFF.
                var arr = je.EnumerateArray().Select(e => e.GetInt32()).ToArray();
                if (arr.Length != 3)
                    throw new ArgumentException($"Color array for '{key}' must have 3 elements [r,g,b]");
                return $"#{arr[0]:X2}{arr[1]:X2}{arr[2]:X2}";
            }
        }
        throw new ArgumentException($"Arg '{key}' must be a hex string or [r,g,b] array");
    }
}
