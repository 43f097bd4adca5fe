using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using DalnoRel.Server.Models;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Each action returns its own result envelope; only a group reference that fails to resolve is
/// turned into a NOT_FOUND result here, and every other exception, including an unknown action,
/// propagates to the caller.
/// </summary>
public class GroupOp : IOp
{
    public string Name => "group";

    public OpResult Execute(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        try
        {
            string action = ArgHelper.GetString(args, "action");
            return action switch
            {
                "create" => DoCreate(doc, args, refs),
                "dissolve" => DoDissolve(doc, args),
                "list" => DoList(doc),
                "get_members" => DoGetMembers(doc, args),
                "add_members" => DoAddMembers(doc, args, refs),
                "remove_members" => DoRemoveMembers(doc, args, refs),
                _ => throw new ArgumentException($"Unknown group action: '{action}'")
            };
        }
        catch (GroupNotFoundException ex)
        {
            return new OpResult { Ok = false, Error = new ErrorInfo { Code = "NOT_FOUND", Message = ex.Message } };
        }
    }

    // ── Resolution ────────────────────────────────────────────────

    /// <summary>
    /// Resolve a group reference (<c>args["group"]</c>) to a live group's
    /// <see cref="Group.Index"/>. Tries the exact-name lookup first
    /// (<see cref="GroupTable.Find"/>); falls back to the synthesized
    /// <c>"group_{idx}"</c> handle, so a handle an agent has read can be used back.
    /// Throws <see cref="GroupNotFoundException"/> when neither path resolves.
    /// </summary>
    private static int ResolveGroupIndex(RhinoDoc doc, Dictionary<string, object> args)
    {
        string reference = ArgHelper.GetString(args, "group");
        int byName = doc.Groups.Find(reference);
        if (byName >= 0)
            return byName;

        // The name lookup runs first, so a group explicitly named "group_3" wins over the unnamed
        // group at index 3; the handle path is only a fallback.
        if (TryParseIndexHandle(reference, out int byHandle) && FindByIndex(doc, byHandle) is not null)
            return byHandle;

        throw new GroupNotFoundException(reference);
    }

    /// <summary>Live <see cref="Group"/> at the given index, or <c>null</c>.</summary>
    private static Group? FindByIndex(RhinoDoc doc, int index) =>
        doc.Groups.FirstOrDefault(g => !g.IsDeleted && g.Index == index);

    /// <summary>
    /// Parse a <c>"group_{idx}"</c> handle (what <see cref="HandleOf"/> emits when a
    /// group has no name) or a bare index. The index must be plain digits in the
    /// invariant culture: no whitespace, no sign. The caller still verifies the
    /// index is live.
    /// </summary>
    private static bool TryParseIndexHandle(string handle, out int index)
    {
        string suffix = handle.StartsWith("group_", StringComparison.Ordinal)
            ? handle.Substring("group_".Length)
            : handle;
        // NumberStyles.None rejects signs and whitespace, so "group_-1" or "group_ 2" fail to
        // parse; a bare "7" without the prefix is also accepted as index 7.
        return int.TryParse(suffix, NumberStyles.None, CultureInfo.InvariantCulture, out index);
    }

    /// <summary>
    /// Human handle for a group: the assigned name, or a synthesized
    /// <c>"group_{idx}"</c> when the group is unnamed.
    /// </summary>
    private static string HandleOf(Group group) =>
        string.IsNullOrEmpty(group.Name) ? IndexHandle(group.Index) : group.Name;

    /// <summary>The handle for the group currently at <paramref name="index"/>.</summary>
    private static string HandleAt(RhinoDoc doc, int index)
    {
        Group? group = FindByIndex(doc, index);
        // Falls back to the synthesized handle when no live group sits at the index, so a response
        // can still name a group whose index is no longer live.
        return group is null ? IndexHandle(index) : HandleOf(group);
    }

    /// <remarks>
    /// Invariant-culture formatting, like <see cref="TryParseIndexHandle"/> above:
    /// the handle is a wire value echoed back by agents, so it must not carry
    /// locale-dependent separators or digit shapes.
    /// </remarks>
    private static string IndexHandle(int index) =>
        "group_" + index.ToString(CultureInfo.InvariantCulture);

    // ── Create ────────────────────────────────────────────────────

    private static OpResult DoCreate(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        List<Guid> targets = ArgHelper.ResolveTargets(args, refs, "targets");
        string? requestedName = ArgHelper.GetOptionalString(args, "name");

        // Validate every target exists before allocating a group.
        foreach (Guid id in targets)
        {
            if (doc.Objects.FindId(id) is null)
                return new OpResult { Ok = false, Error = new ErrorInfo
                {
                    Code = "NOT_FOUND",
                    Message = $"Object {id} not found"
                }};
        }

        int index = doc.Groups.Add();
        // A negative index from Add signals that the table refused a new group.
        if (index < 0)
            return new OpResult { Ok = false, Error = new ErrorInfo
            {
                Code = "OP_FAILED",
                Message = "Failed to create group"
            }};

        // Name the new group: the requested name, or its index handle.
        doc.Groups.ChangeGroupName(index, string.IsNullOrEmpty(requestedName) ? IndexHandle(index) : requestedName);
        foreach (Guid id in targets)
            doc.Groups.AddToGroup(index, id);

        return new OpResult
        {
            Ok = true,
            TouchedDocument = true,
            ModifiedIds = ToStrings(targets),
            Data = new() { ["group"] = HandleAt(doc, index), ["group_index"] = index, ["member_count"] = targets.Count }
        };
    }

    // ── Dissolve ──────────────────────────────────────────────────

    private static OpResult DoDissolve(RhinoDoc doc, Dictionary<string, object> args)
    {
        int groupIndex = ResolveGroupIndex(doc, args);
        // The handle is captured before Delete, because once the group is gone HandleAt can only
        // produce the synthesized index form.
        string groupName = HandleAt(doc, groupIndex);

        // Collect the member ids before deleting the group definition.
        RhinoObject[] members = doc.Groups.GroupMembers(groupIndex) ?? Array.Empty<RhinoObject>();
        // Ids are copied to strings here because the members are no longer reachable through the
        // group after Delete.
        List<string> orphanedIds = members.Select(o => o.Id.ToString()).ToList();

        if (!doc.Groups.Delete(groupIndex))
            return new OpResult { Ok = false, Error = new ErrorInfo
            {
                Code = "OP_FAILED",
                Message = $"Failed to dissolve group '{groupName}'"
            }};

        return new OpResult
        {
            Ok = true,
            TouchedDocument = true,
            ModifiedIds = orphanedIds.Count > 0 ? orphanedIds : null,
            Data = new() { ["dissolved_group"] = groupName, ["member_count"] = orphanedIds.Count }
        };
    }

    // ── List ──────────────────────────────────────────────────────

    private static OpResult DoList(RhinoDoc doc)
    {
        List<Dictionary<string, object>> rows = doc.Groups
            .Where(g => !g.IsDeleted)
            .Select(g => new Dictionary<string, object>
            {
                ["group"] = HandleOf(g),
                ["group_index"] = g.Index,
                ["member_count"] = doc.Groups.GroupMembers(g.Index)?.Length ?? 0
            })
            .ToList();

        return new OpResult
        {
            Ok = true,
            Data = new()
            {
                ["groups"] = rows,
                ["_meta"] = new Dictionary<string, object?>
                {
                    ["total_groups"] = rows.Count
                }
            }
        };
    }

    // ── Get members ───────────────────────────────────────────────

    /// <summary>No filtering — groups are small. Each member carries the
    /// shared query row fields (incl. <c>bounding_box</c>) plus its inverse
    /// <c>groups</c> and block fields; the top-level <c>layers</c> map
    /// resolves the layer ids.</summary>
    private static OpResult DoGetMembers(RhinoDoc doc, Dictionary<string, object> args)
    {
        int groupIndex = ResolveGroupIndex(doc, args);
        string groupName = HandleAt(doc, groupIndex);

        RhinoObject[] members = doc.Groups.GroupMembers(groupIndex);
        // An empty or null member list returns success with empty members and layers, skipping the
        // lookup and cache setup below.
        if (members is null || members.Length == 0)
            return new OpResult
            {
                Ok = true,
                Data = new() { ["group"] = groupName, ["members"] = new List<Dictionary<string, object>>(), ["layers"] = new List<Dictionary<string, object>>() }
            };

        Dictionary<Guid, List<string>> groupLookup = QueryOp.BuildGroupLookup(doc);
        // One cache is shared across every member row so that block instances using the same
        // definition reuse the computed offsets.
        Dictionary<int, object> axisOffsetCache = new();
        int lengthDecimals = DisplayDecimals.LengthFor(doc.ModelAbsoluteTolerance);

        // Rows keep the order that GroupMembers returns.
        List<Dictionary<string, object>> memberData = members.Select(obj => BuildMemberRow(doc, obj, lengthDecimals, groupLookup, axisOffsetCache)).ToList();

        return new OpResult
        {
            Ok = true,
            Data = new()
            {
                ["group"] = groupName,
                ["members"] = memberData,
                ["layers"] = LayerResolver.BuildLayerDictionary(doc, members)
            }
        };
    }

    private static Dictionary<string, object> BuildMemberRow(
        RhinoDoc doc,
        RhinoObject obj,
        int lengthDecimals,
        Dictionary<Guid, List<string>> groupLookup,
        Dictionary<int, object> axisOffsetCache)
    {
        BoundingBox bbox = ObjectBounds.Of(obj);
        Dictionary<string, object> row = new()
        {
            ["id"] = obj.Id.ToString(),
            ["type"] = obj.ObjectType.ToString(),
            ["name"] = obj.Attributes.Name ?? "",
            ["layer_id"] = doc.Layers[obj.Attributes.LayerIndex].Id.ToString(),
            ["bounding_box"] = WireNumeric.RoundBox(bbox, lengthDecimals)
        };

        // Member's full group membership, including this group;
        // absent (not empty) when there is none.
        if (groupLookup.TryGetValue(obj.Id, out List<string>? memberGroups) && memberGroups.Count > 0)
            row["groups"] = memberGroups;

        NameValueCollection userStrings = obj.Attributes.GetUserStrings();
        // A null user-string collection reports false, the same as an empty one.
        row["has_user_data"] = userStrings is not null && userStrings.Count > 0;

        Dictionary<string, object>? desc = DescriptorBuilder.CompactDescriptor(obj, lengthDecimals, doc.ModelAbsoluteTolerance);
        if (desc is not null)
            row["geometry"] = desc;

        // Block instance fields for block members.
        ResultHelper.AttachBlockInstanceFields(row, obj, compact: true, lengthDecimals, axisOffsetCache);

        return row;
    }

    // ── Add members ───────────────────────────────────────────────

    private static OpResult DoAddMembers(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        int groupIndex = ResolveGroupIndex(doc, args);
        List<Guid> targets = ArgHelper.ResolveTargets(args, refs, "targets");

        // Same all-or-nothing id check as create: an unknown id aborts before any object is added.
        foreach (Guid id in targets)
        {
            if (doc.Objects.FindId(id) is null)
                return new OpResult { Ok = false, Error = new ErrorInfo
                {
                    Code = "NOT_FOUND",
                    Message = $"Object {id} not found"
                }};
        }

        foreach (Guid id in targets)
            doc.Groups.AddToGroup(groupIndex, id);

        // Every target is reported as added, including objects that were already members.
        return MembershipResult(doc, groupIndex, ToStrings(targets), "added");
    }

    // ── Remove members ────────────────────────────────────────────

    /// <summary>
    /// Unknown ids are a hard error (mirroring add), but objects in the
    /// document that are not members of the group are skipped rather than
    /// failing, so the agent need not pre-filter its target list.
    /// </summary>
    private static OpResult DoRemoveMembers(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        int groupIndex = ResolveGroupIndex(doc, args);
        List<Guid> targets = ArgHelper.ResolveTargets(args, refs, "targets");

        foreach (Guid id in targets)
        {
            if (doc.Objects.FindId(id) is null)
                return new OpResult { Ok = false, Error = new ErrorInfo
                {
                    Code = "NOT_FOUND",
                    Message = $"Object {id} not found"
                }};
        }

        List<string> affectedIds = new();
        foreach (Guid id in targets)
        {
            // Non-null here because the loop above already returned on any unknown id.
            RhinoObject obj = doc.Objects.FindId(id);

            // The attributes are changed on a duplicate and written back through ModifyAttributes
            // rather than mutated in place on the live object.
            ObjectAttributes newAttrs = obj.Attributes.Duplicate();
            // A null group list means the object belongs to no group, so it is skipped like any
            // non-member.
            if (Array.IndexOf(newAttrs.GetGroupList() ?? Array.Empty<int>(), groupIndex) < 0)
                continue; // not a member — leave it alone

            newAttrs.RemoveFromGroup(groupIndex);
            // quiet: true suppresses any user-facing message if the modification fails.
            doc.Objects.ModifyAttributes(obj, newAttrs, quiet: true);
            affectedIds.Add(id.ToString());
        }

        return MembershipResult(doc, groupIndex, affectedIds, "removed");
    }

    /// <summary>Shared envelope for add/remove: the group's handle, the number
    /// of affected objects under <paramref name="verb"/>, and the post-mutation
    /// member count from <c>GroupTable.GroupMembers</c> — the same source
    /// <c>get_members</c> reports. <c>modified_ids</c> is only set when at
    /// least one object was affected.</summary>
    private static OpResult MembershipResult(RhinoDoc doc, int groupIndex, List<string> affectedIds, string verb)
    {
        return new OpResult
        {
            Ok = true,
            TouchedDocument = affectedIds.Count > 0,
            ModifiedIds = affectedIds.Count > 0 ? affectedIds : null,
            Data = new()
            {
                ["group"] = HandleAt(doc, groupIndex),
                [verb] = affectedIds.Count,
                ["member_count"] = doc.Groups.GroupMembers(groupIndex)?.Length ?? 0
            }
        };
    }

    /// <summary>
    /// Guid.ToString() uses the default "D" format, hyphenated without braces, matching the ids
    /// emitted elsewhere in these results.
    /// </summary>
    private static List<string> ToStrings(IEnumerable<Guid> ids) => ids.Select(id => id.ToString()).ToList();
}
