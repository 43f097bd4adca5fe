using System.Text.Json;
using DalnoRel.Server.Models;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Shared helpers for object/layer/document user-text. Parses the
/// <c>map</c> argument (JSON object) into a deterministic list of
/// (key, value|null) pairs, computes change records between two
/// dictionary snapshots, and detects reserved document keys.
/// </summary>
internal static class UserTextHelper
{
    /// <summary>
    /// Parse a JSON object map where each value is <c>string</c> or <c>null</c>.
    /// Throws <see cref="ArgumentException"/> on any other value shape or on an
    /// empty key. Key ordering is preserved (deterministic insertion).
    /// </summary>
    internal static List<KeyValuePair<string, string?>> ParseWriteMap(JsonElement map)
    {
        // Arrays, strings, numbers and null as the whole map are all rejected here, before any key
        // is read.
        if (map.ValueKind != JsonValueKind.Object)
        {
            throw new ArgumentException("user_text must be an object map of key → value|null");
        }
        var ordered = new List<KeyValuePair<string, string?>>();
        // Duplicate JSON keys are not merged: each occurrence is appended in document order, so a
        // later duplicate follows the earlier one in the list.
        foreach (JsonProperty p in map.EnumerateObject())
        {
            if (string.IsNullOrEmpty(p.Name))
            {
                throw new ArgumentException("user_text keys must be non-empty");
            }
            switch (p.Value.ValueKind)
            {
                // A null value is kept as a null entry rather than dropped, so callers can tell
                // "remove this key" apart from "set it to empty".
                case JsonValueKind.Null:
                    ordered.Add(new KeyValuePair<string, string?>(p.Name, null));
                    break;
                case JsonValueKind.String:
                {
                    string? raw = p.Value.GetString();
                    // A string-kind element is not expected to yield null, so the empty-string
                    // fallback only guards the nullable return type.
                    ordered.Add(new KeyValuePair<string, string?>(p.Name, raw ?? ""));
                    break;
                }
                default:
                    throw new ArgumentException(
                        $"user_text value for '{p.Name}' must be a string or null");
            }
        }
        return ordered;
    }

    /// <summary>
    /// Compute (key, old, new) records for keys whose values changed,
    /// including keys that appear only on one side.
    /// </summary>
    internal static List<UserTextChangeRecord> ComputeChanges(
        IReadOnlyDictionary<string, string> before,
        IReadOnlyDictionary<string, string> after)
    {
        // Output order is removals and modifications in before's enumeration order, then additions
        // in after's order; equal maps yield an empty list.
        var diffs = new List<UserTextChangeRecord>();
        foreach (KeyValuePair<string, string> kv in before)
        {
            if (!after.TryGetValue(kv.Key, out string? afterValue))
            {
                diffs.Add(new UserTextChangeRecord
                {
                    Key = kv.Key,
                    OldValue = kv.Value,
                    NewValue = null,
                });
            }
            else if (!string.Equals(kv.Value, afterValue, StringComparison.Ordinal))
            {
                diffs.Add(new UserTextChangeRecord
                {
                    Key = kv.Key,
                    OldValue = kv.Value,
                    NewValue = afterValue,
                });
            }
        }
        foreach (KeyValuePair<string, string> kv in after)
        {
            if (!before.ContainsKey(kv.Key))
            {
                diffs.Add(new UserTextChangeRecord
                {
                    Key = kv.Key,
                    OldValue = null,
                    NewValue = kv.Value,
                });
            }
        }
        return diffs;
    }

    /// <summary>
    /// True if <paramref name="key"/> is a reserved document key: a
    /// namespaced key (contains a backslash, <c>DOMAIN\VALUE</c>) or exactly
    /// <c>DalnoRel</c> (case-insensitive).
    /// </summary>
    internal static bool IsReservedDocumentKey(string key)
    {
        // A plain key differing from "DalnoRel" only in case is still reserved, e.g. "dalnorel".
        return key.Contains('\\') ||
               string.Equals(key, "DalnoRel", StringComparison.OrdinalIgnoreCase);
    }
}
