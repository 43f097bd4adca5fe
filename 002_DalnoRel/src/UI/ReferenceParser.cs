/*
 * Turns the references array sent by the frontend into UserReference models, keeping each entry
 * that passes validation and counting the rest. Parse walks the array and gives each element to
 * TryParseReference, which checks the type, the layer fields and any objects array. ParseObjects
 * and TryParseObject validate the nested objects, and two readers pull optional string fields. A
 * reference with any invalid object is dropped as a whole.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using DalnoRel.Server.Models;

namespace DalnoRel.UI
{
    /// <summary>Parses references[] from the frontend bridge into AI reference models.</summary>
    public static class ReferenceParser
    {
        /// <summary>Parses the references array; returns null if absent or no entries survive parsing.</summary>
        public static List<UserReference>? Parse(JsonElement refsProp, out int rejectedCount)
        {
            rejectedCount = 0;
            // Any non-array value, such as null, an object or an undefined element, yields null
            // with nothing counted.
            if (refsProp.ValueKind != JsonValueKind.Array)
                return null;

            var list = new List<UserReference>();
            foreach (var r in refsProp.EnumerateArray())
            {
                if (TryParseReference(r, out var parsed))
                    list.Add(parsed);
                else
                    rejectedCount++;
            }

            // An empty or fully rejected array also yields null; rejectedCount tells these cases
            // apart.
            return list.Count > 0 ? list : null;
        }

        static bool TryParseReference(JsonElement r, out UserReference? userRef)
        {
            userRef = null;
            var type = r.TryGetProperty("type", out var tp) ? tp.GetString() : null;
            // Any other type, or a missing "type" property, rejects the entry.
            if (type is not ("objects" or "layer" or "viewport_capture" or "image"))
                return false;

            var parsed = new UserReference
            {
                Type = type,
                LayerId = ReadStringField(r, "layer_id"),
                LayerPath = ReadStringField(r, "layer_path"),
            };
            // Only layer references must carry a non-blank path and a layer_id that parses as a
            // Guid. Other types keep whatever these fields hold, possibly null.
            if (type == "layer" && (string.IsNullOrWhiteSpace(parsed.LayerPath) ||
                !Guid.TryParse(parsed.LayerId, out _)))
            {
                return false;
            }

            parsed.BlockDefinition = ReadNullableString(r, "block_definition");

            if (r.TryGetProperty("objects", out var objectsProp)
                && objectsProp.ValueKind == JsonValueKind.Array)
            {
                var objects = ParseObjects(objectsProp, out var invalidObject);
                // One bad object rejects the whole reference rather than keeping the valid ones.
                if (invalidObject)
                    return false;
                // An empty objects array leaves Objects null, so an "objects" reference with [] is
                // rejected below.
                if (objects.Count > 0)
                    parsed.Objects = objects;
            }

            if (type == "objects" && parsed.Objects == null)
                return false;

            userRef = parsed;
            return true;
        }

        static List<UserReferenceObject> ParseObjects(JsonElement objectsProp, out bool invalidObject)
        {
            invalidObject = false;
            var objects = new List<UserReferenceObject>();
            foreach (var objRef in objectsProp.EnumerateArray())
            {
                if (!TryParseObject(objRef, out var obj))
                {
                    invalidObject = true;
                    // The caller discards this partial list once invalidObject is set.
                    return objects;
                }

                objects.Add(obj);
            }

            return objects;
        }

        static bool TryParseObject(JsonElement objRef, out UserReferenceObject parsed)
        {
            parsed = null!;
            if (!objRef.TryGetProperty("id", out var idProp) || idProp.ValueKind != JsonValueKind.String)
                return false;

            var id = idProp.GetString();
            // The id is kept as the string that was sent, not rewritten in a standard Guid format.
            if (!Guid.TryParse(id, out _))
                return false;

            var candidate = new UserReferenceObject { Id = id };
            candidate.Name = ReadNullableString(objRef, "name");
            candidate.Type = ReadNullableString(objRef, "type");
            candidate.LayerId = ReadStringField(objRef, "layer_id");
            // A missing layer_id reads as null, which Guid.TryParse rejects.
            if (!Guid.TryParse(candidate.LayerId, out _))
                return false;
            candidate.LayerPath = ReadStringField(objRef, "layer_path");
            if (string.IsNullOrWhiteSpace(candidate.LayerPath))
                return false;

            // Any non-boolean value leaves IsBlockInstance at its default.
            if (objRef.TryGetProperty("is_block_instance", out var ibProp)
                && (ibProp.ValueKind is JsonValueKind.True or JsonValueKind.False))
            {
                candidate.IsBlockInstance = ibProp.GetBoolean();
            }

            candidate.BlockDefinitionName = ReadNullableString(objRef, "block_definition_name");
            parsed = candidate;
            return true;
        }

        static string? ReadStringField(JsonElement el, string name)
        {
            return el.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.String
                ? prop.GetString()
                : null;
        }

        /// <summary>
        /// Unlike ReadStringField, only a missing property or JSON null yields null here; every
        /// other value kind is handed to GetString.
        /// </summary>
        static string? ReadNullableString(JsonElement el, string name)
        {
            return el.TryGetProperty(name, out var prop) && prop.ValueKind != JsonValueKind.Null
                ? prop.GetString()
                : null;
        }
    }
}
