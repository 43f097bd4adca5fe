using System;
using System.Collections.Generic;
using System.Text.Json;
using DalnoRel.Server.Models;
using Rhino;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Reads and modifies the Rhino document's user text (doc.Strings) for AI
/// agents that need to manage level names, project metadata, or compose
/// higher-level document-text workflows.
///
/// Closed two-verb contract: actions are exactly read and write. A write
/// returns the counts of keys written and deleted. Null values delete keys;
/// non-null values replace existing values or create missing keys.
///
/// Reserved DalnoRel-internal keys are never readable or writable here — see
/// <see cref="UserTextHelper.IsReservedDocumentKey"/>.
/// </summary>
public class ManageDocumentTextOp : IOp
{
    // Caps mirror section_context's value cap and key/entry caps for
    // consistency — the document is shared state and agents can author large
    // strings accidentally.
    private const int MaxValueLength = 8192;
    /// <summary>
    /// Keys longer than this are omitted on read, not truncated.
    /// </summary>
    private const int MaxKeyLength = 256;
    /// <summary>
    /// The cap counts returned entries; reserved keys are skipped before the cap is checked, so
    /// they never use up a slot.
    /// </summary>
    private const int MaxEntries = 500;

    public string Name => "manage_document_text";

    public OpResult Execute(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var action = ArgHelper.GetString(args, "action");
        return action switch
        {
            "read" => ReadText(doc),
            "write" => WriteText(doc, args),
            _ => throw new ArgumentException($"Unknown manage_document_text action: '{action}'"),
        };
    }

    private static OpResult ReadText(RhinoDoc doc)
    {
        var map = new Dictionary<string, object?>();
        int truncated = 0;
        int omitted = 0;
        for (int i = 0; i < doc.Strings.Count; i++)
        {
            var key = doc.Strings.GetKey(i);
            if (key is null || UserTextHelper.IsReservedDocumentKey(key)) continue;
            // Once the map holds MaxEntries keys, every later key counts as omitted, so omitted
            // can exceed the number of over-long keys.
            if (key.Length > MaxKeyLength || map.Count >= MaxEntries)
            {
                // Enforce the key/entry caps; over-long keys and entries past
                // the cap are counted as omitted.
                omitted++;
                continue;
            }
            var raw = doc.Strings.GetValue(i) ?? "";
            // Values are cut to the first 8192 UTF-16 chars, so a 10000-char value returns 8192
            // chars and adds 1 to values_truncated.
            var value = raw.Length > MaxValueLength ? raw.Substring(0, MaxValueLength) : raw;
            if (raw.Length > MaxValueLength) truncated++;
            map[key] = value;
        }
        // Key and entry COUNTS only — key names and values are opaque,
        // caller-controlled.
        Log.Info(new PluginLogEvent("DOCUMENT_TEXT_READ", new Dictionary<string, object?>
        {
            ["keys"] = map.Count,
            ["values_truncated"] = truncated,
            ["entries_omitted"] = omitted,
        }));
        var data = new Dictionary<string, object?>
        {
            ["count"] = map.Count,
            ["user_text"] = map,
        };
        // These keys appear only when non-zero, so callers must treat their absence as 0.
        if (truncated > 0) data["values_truncated"] = truncated;
        if (omitted > 0) data["entries_omitted"] = omitted;
        return new OpResult { Ok = true, Data = data };
    }

    private static OpResult WriteText(RhinoDoc doc, Dictionary<string, object?> args)
    {
        var element = GetUserTextElement(args);
        var entries = UserTextHelper.ParseWriteMap(element);

        // Reject reserved keys before applying ANY write, so a failing batch
        // leaves the document untouched. So we audit the whole map first.
        foreach (var kv in entries)
        {
            if (UserTextHelper.IsReservedDocumentKey(kv.Key))
                throw new ArgumentException(
                    $"'{kv.Key}' is a reserved document-text key (section-prefixed or DalnoRel-internal) and cannot be written.");
        }
        int written = 0;
        int deleted = 0;
        foreach (var kv in entries)
        {
            if (kv.Value is null)
            {
                // Deleting a key that is absent still counts toward keys_deleted, so the count
                // reflects requested deletes, not actual ones.
                doc.Strings.Delete(kv.Key);
                deleted++;
            }
            else
            {
                doc.Strings.SetString(kv.Key, kv.Value);
                written++;
            }
        }
        Log.Info(new PluginLogEvent("DOCUMENT_TEXT_WRITTEN", new Dictionary<string, object?>
        {
            ["written"] = written,
            ["deleted"] = deleted,
        }));
        var data = new Dictionary<string, object?>
        {
            ["keys_written"] = written,
            ["keys_deleted"] = deleted,
        };
        // TouchedDocument drives save verification — a batch that actually
        // deleted keys dirtied the document and must register.
        return new OpResult { Ok = true, Data = data, TouchedDocument = written + deleted > 0 };
    }

    private static JsonElement GetUserTextElement(Dictionary<string, object?> args)
    {
        // Only a JsonElement is accepted, so args must come from System.Text.Json deserialisation;
        // a missing key and an already-materialised dictionary both throw.
        if (args.TryGetValue("user_text", out var raw) && raw is JsonElement el) return el;
        throw new ArgumentException("user_text must be an object map of key → value|null");
    }
}
