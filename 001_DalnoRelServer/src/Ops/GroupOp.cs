/*
 * Implements the "group" op. Execute reads "action" and hands off to one of four static handlers.
 * Create resolves its targets through refs, while dissolve and get_members look the group up by
 * name with doc.Groups.Find and return NOT_FOUND when the index is negative. Each handler returns
 * an OpResult holding either Data or an ErrorInfo. The get_members handler builds its per-object
 * summaries with the shared QueryOp, GeometryAnalyzer and ResultHelper helpers, and an
 * unrecognised action throws ArgumentException instead of returning an error result.
 */
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using System;
using System.Collections.Generic;
using System.Linq;
using DalnoRel.Server.Models;

namespace DalnoRel.Server.Ops
{
    /// <summary>
    /// Group management operation: create, dissolve, list geometry groups, and get group members.
    ///
    /// Action: {"action": "create", "targets": [...], "name": "optional"}
    /// Action: {"action": "dissolve", "name": "group_name"}
    /// Action: {"action": "list"}
    /// Action: {"action": "get_members", "name": "group_name"}
    /// </summary>
    public class GroupOp : IOp
    {
        public string Name => "group";

        /// <summary>
        /// Only the create action uses refs, because it is the only one that resolves object
        /// targets; the other actions work from a group name or from the whole document.
        /// </summary>
        public OpResult Execute(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
        {
            var action = ArgHelper.GetString(args, "action");

            // An unknown or misspelled action throws instead of returning an OpResult, so the
            // caller's exception handling decides how that failure is reported.
            return action switch
            {
                "create" => DoCreate(doc, args, refs),
                "dissolve" => DoDissolve(doc, args),
                "list" => DoList(doc),
                "get_members" => DoGetMembers(doc, args),
                _ => throw new ArgumentException($"Unknown group action: '{action}'")
            };
        }

        /// <summary>
        /// Adds an empty group first, then checks each resolved target with FindId before adding
        /// it, so a missing object stops the loop with NOT_FOUND.
        /// </summary>
        private static OpResult DoCreate(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
        {
            var targetGuids = ArgHelper.ResolveTargets(args, refs);
            var name = ArgHelper.GetOptionalString(args, "name");

            // Create a new group via RhinoDoc.Groups.Add()
            var groupIndex = doc.Groups.Add();
            // doc.Groups.Add reports failure with a negative index, and no naming or membership is
            // attempted in that case.
            if (groupIndex < 0)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "OP_FAILED", Message = "Failed to create group" }
                };

            // Set the group name if specified
            if (!string.IsNullOrEmpty(name))
                doc.Groups.ChangeGroupName(groupIndex, name);

            // Add each object to the group
            foreach (var guid in targetGuids)
            {
                var obj = doc.Objects.FindId(guid);
                if (obj == null)
                    return new OpResult
                    {
                        Ok = false,
                        Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {guid} not found" }
                    };
                doc.Groups.AddToGroup(groupIndex, guid);
            }

            // member_count is the number of resolved targets, not a re-read of the group, and name
            // falls back to an empty string when none was given.
            return new OpResult
            {
                Ok = true,
                Data = new Dictionary<string, object>
                {
                    ["group_index"] = groupIndex,
                    ["name"] = name ?? "",
                    ["member_count"] = targetGuids.Count
                }
            };
        }

        /// <summary>
        /// Removes the group association by name; the member objects stay in the document.
        /// </summary>
        private static OpResult DoDissolve(RhinoDoc doc, Dictionary<string, object> args)
        {
            var groupName = ArgHelper.GetString(args, "name");

            var groupIndex = doc.Groups.Find(groupName);
            if (groupIndex < 0)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Group '{groupName}' not found" }
                };

            // Members are counted before Delete so the result reports the size of the group as it
            // was, and a null member array counts as 0.
            var members = doc.Groups.GroupMembers(groupIndex);
            int memberCount = members?.Length ?? 0;

            // Delete the group (objects inside are NOT deleted, just the group association)
            if (!doc.Groups.Delete(groupIndex))
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "OP_FAILED", Message = $"Failed to dissolve group '{groupName}'" }
                };

            return new OpResult
            {
                Ok = true,
                Data = new Dictionary<string, object>
                {
                    ["dissolved_group"] = groupName,
                    ["member_count"] = memberCount
                }
            };
        }

        /// <summary>
        /// Lists every group that is not marked deleted. Each entry carries a lightweight summary
        /// of its members, with no bounding box or geometry.
        /// </summary>
        private static OpResult DoList(RhinoDoc doc)
        {
            var groupList = new List<Dictionary<string, object>>();

            foreach (var group in doc.Groups.Where(g => !g.IsDeleted))
            {
                // An unnamed group gets a name built from its index, so an unnamed group at index
                // 3 is listed as "group_3".
                var name = string.IsNullOrEmpty(group.Name) ? $"group_{group.Index}" : group.Name;
                var members = doc.Groups.GroupMembers(group.Index);
                var memberInfo = new List<Dictionary<string, object>>();

                if (members != null)
                {
                    foreach (var m in members)
                    {
                        memberInfo.Add(new Dictionary<string, object>
                        {
                            ["id"] = m.Id.ToString(),
                            ["name"] = m.Attributes.Name ?? "",
                            ["layer"] = doc.Layers[m.Attributes.LayerIndex].FullPath,
                            ["type"] = m.ObjectType.ToString()
                        });
                    }
                }

                groupList.Add(new Dictionary<string, object>
                {
                    ["name"] = name,
                    ["member_count"] = members != null ? members.Length : 0,
                    ["members"] = memberInfo
                });
            }

            // total_groups always equals the length of the groups list, because both come from the
            // same groupList.
            return new OpResult
            {
                Ok = true,
                Data = new Dictionary<string, object>
                {
                    ["groups"] = groupList,
                    ["_meta"] = new Dictionary<string, object>
                    {
                        ["total_groups"] = groupList.Count
                    }
                }
            };
        }

        /// <summary>
        /// Returns full per-object summaries for a named group. A null or empty member array still
        /// counts as success and returns an empty member list.
        /// </summary>
        private static OpResult DoGetMembers(RhinoDoc doc, Dictionary<string, object> args)
        {
            var groupName = ArgHelper.GetString(args, "name");

            var groupIndex = doc.Groups.Find(groupName);
            if (groupIndex < 0)
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Group '{groupName}' not found" }
                };

            var members = doc.Groups.GroupMembers(groupIndex);
            if (members == null || members.Length == 0)
                return new OpResult
                {
                    Ok = true,
                    Data = new Dictionary<string, object>
                    {
                        ["group_name"] = groupName,
                        ["members"] = new List<Dictionary<string, object>>()
                    }
                };

            // Build a lookup of which doc objects belong to which groups (delegates to QueryOp)
            var allGroupLookup = QueryOp.BuildGroupLookup(doc);

            // This one dictionary is passed to every AttachBlockInstanceFields call in the loop
            // below, so whatever it collects is shared across all members of this call.
            var defIndex = new Dictionary<int, object>();

            // Build compact per-object summaries
            var memberList = new List<Dictionary<string, object>>();
            foreach (var obj in members)
            {
                // accurate: false asks Rhino for the quicker bounding box, which can be looser
                // than the exact one.
                var bbox = obj.Geometry.GetBoundingBox(accurate: false);

                var entry = new Dictionary<string, object>
                {
                    ["id"] = obj.Id.ToString(),
                    ["type"] = obj.ObjectType.ToString(),
                    ["name"] = obj.Attributes.Name ?? "",
                    ["layer"] = doc.Layers[obj.Attributes.LayerIndex].FullPath,
                    ["bounding_box"] = QueryOp.FormatBbox(bbox)
                };

                // Find the groups this member belongs to
                if (allGroupLookup.TryGetValue(obj.Id, out var otherGroups))
                {
                    // The "groups" key is added only when the lookup gives a non-empty list, so
                    // entries without group data leave the key out instead of holding an empty
                    // list.
                    if (otherGroups.Count > 0)
                        entry["groups"] = otherGroups;
                }

                // Flag if the object carries string metadata
                var userStrings = obj.Attributes.GetUserStrings();
                // true only when the attributes return a non-null collection that holds at least
                // one user string.
                entry["has_user_data"] = userStrings != null && userStrings.Count > 0;

                // Include geometry descriptor for full fidelity
                var descriptor = GeometryAnalyzer.CompactDescriptor(obj);
                // The "geometry" key is left out when CompactDescriptor returns null.
                if (descriptor != null) entry["geometry"] = descriptor;

                ResultHelper.AttachBlockInstanceFields(entry, obj, includeDefinitionName: true, definitionIndex: defIndex);

                memberList.Add(entry);
            }

            return new OpResult
            {
                Ok = true,
                Data = new Dictionary<string, object>
                {
                    ["group_name"] = groupName,
                    ["members"] = memberList
                }
            };
        }
    }
}
