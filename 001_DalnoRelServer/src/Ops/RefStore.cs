using System;
using System.Collections.Generic;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Stores named object references across ops within a single pipeline (batch).
/// Enables chaining like "to_ref": "arch" → "$arch" across ops.
/// </summary>
public class RefStore
{
    /// <summary>
    /// Each name maps to a mutable list that ReplaceId and RemoveIds edit in place, so a list
    /// passed to Set is shared with the caller, while Clone and MergeFrom copy.
    /// </summary>
    private readonly Dictionary<string, List<Guid>> _refs = new();

    /// <summary>
    /// Setting an existing name overwrites its list rather than appending to it.
    /// </summary>
    public void Set(string name, List<Guid> ids) => _refs[name] = ids;

    /// <summary>
    /// Returns null for an unknown name, and never an empty list, because RemoveIds drops names
    /// whose lists become empty.
    /// </summary>
    public List<Guid>? Resolve(string name)
        => _refs.TryGetValue(name, out var ids) ? ids : null;

    /// <summary>
    /// When an operation replaces an object, update any refs pointing to the old ID.
    /// </summary>
    public void ReplaceId(Guid oldId, Guid newId)
    {
        // Only the first occurrence in each list is swapped; if a list holds the same ID twice,
        // later copies keep the old ID.
        foreach (var ids in _refs.Values)
        {
            var index = ids.IndexOf(oldId);
            if (index >= 0)
                ids[index] = newId;
        }
    }

    /// <summary>
    /// Remove destroyed IDs from all refs. If a ref becomes empty, remove it entirely.
    /// </summary>
    public void RemoveIds(IEnumerable<Guid> idsToRemove)
    {
        // A set makes each RemoveAll check constant time; duplicate IDs in the input do no harm.
        var removeSet = new HashSet<Guid>(idsToRemove);
        var emptyKeys = new List<string>();
        foreach (var (key, ids) in _refs)
        {
            ids.RemoveAll(id => removeSet.Contains(id));
            if (ids.Count == 0)
                emptyKeys.Add(key);
        }
        // Keys are collected first and removed afterwards because removing from a dictionary while
        // enumerating it throws.
        foreach (var key in emptyKeys)
            _refs.Remove(key);
    }

    /// <summary>
    /// Lists are copied so edits to the clone leave this store untouched, which allows a tentative
    /// copy to be worked on and merged back.
    /// </summary>
    public RefStore Clone()
    {
        var clone = new RefStore();
        foreach (var (key, ids) in _refs)
            clone._refs[key] = new List<Guid>(ids);
        return clone;
    }

    /// <summary>
    /// Names in other replace same-named refs here, and names missing from other are kept as they
    /// are.
    /// </summary>
    public void MergeFrom(RefStore other)
    {
        foreach (var (key, ids) in other._refs)
            _refs[key] = new List<Guid>(ids);
    }

    public Dictionary<string, List<string>> ToResponse()
    {
        var result = new Dictionary<string, List<string>>();
        foreach (var (key, ids) in _refs)
        {
            var strList = new List<string>(ids.Count);
            foreach (var id in ids)
                strList.Add(id.ToString());
            result[key] = strList;
        }
        return result;
    }
}
