/*
 * Keeps named lists of object ids and lets callers swap an id for one or several ids, drop ids,
 * copy or merge whole stores, and render the lists as strings. Resolve, Clone and MergeFrom work
 * on copies of the lists. Set keeps the caller's list object itself, so later edits through either
 * side are shared.
 */
using System;
using System.Collections.Generic;

namespace DalnoRel.Server.Ops;

public class RefStore
{
    private readonly Dictionary<string, List<Guid>> _refs = new();

    public void Set(string name, List<Guid> ids) => _refs[name] = ids;

    public List<Guid>? Resolve(string name) =>
        _refs.TryGetValue(name, out var ids) ? new List<Guid>(ids) : null;

    public void ReplaceId(Guid oldId, Guid newId)
    {
        foreach (var list in _refs.Values)
        {
            // Only the first occurrence of oldId in each list is replaced, and any later
            // duplicates stay as they are.
            int idx = list.IndexOf(oldId);
            if (idx >= 0)
                list[idx] = newId;
        }
    }

    public void ReplaceIdWithMany(Guid oldId, IReadOnlyList<Guid> newIds)
    {
        foreach (var list in _refs.Values)
        {
            int idx = list.IndexOf(oldId);
            if (idx < 0)
                continue;
            // The new ids take oldId's slot in order, so [a, X, b] with X replaced by [c, d]
            // becomes [a, c, d, b].
            list.RemoveAt(idx);
            list.InsertRange(idx, newIds);
        }
    }

    public void RemoveIds(IEnumerable<Guid> idsToRemove)
    {
        HashSet<Guid> removeSet = new(idsToRemove);
        // Emptied keys are collected first and removed after the loop, because removing entries
        // from a dictionary while enumerating it throws.
        List<string> emptyKeys = new();
        foreach (var kvp in _refs)
        {
            kvp.Value.RemoveAll(id => removeSet.Contains(id));
            if (kvp.Value.Count == 0)
                emptyKeys.Add(kvp.Key);
        }

        foreach (string key in emptyKeys)
            _refs.Remove(key);
    }

    public RefStore Clone()
    {
        RefStore clone = new();
        foreach (var kvp in _refs)
            clone._refs[kvp.Key] = new List<Guid>(kvp.Value);
        return clone;
    }

    public void MergeFrom(RefStore other)
    {
        // A name found in both stores gets a copy of other's list. Names found only in this store
        // are kept.
        foreach (var kvp in other._refs)
            _refs[kvp.Key] = new List<Guid>(kvp.Value);
    }

    public Dictionary<string, List<string>> ToResponse()
    {
        Dictionary<string, List<string>> result = new();
        foreach (var kvp in _refs)
        {
            List<string> guids = new(kvp.Value.Count);
            foreach (var g in kvp.Value)
                guids.Add(g.ToString());
            result[kvp.Key] = guids;
        }
        return result;
    }
}
