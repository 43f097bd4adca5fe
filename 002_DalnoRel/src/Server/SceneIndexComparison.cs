/*
 * Holds the result that SceneIndex.CompareEntries builds when it compares the cached scene with a
 * rescan: the entry counts, how many entries were added, removed or modified, a per-object-type
 * tally, the largest bbox coordinate shift and a capped list of sample ids. ToLogFields flattens
 * all of this into one dictionary of snake_case keys for structured logging.
 */
using System;
using System.Collections.Generic;

namespace DalnoRel.Server;

public sealed class SceneIndexComparison
{
    public int IndexCount { get; }
    public int RescanCount { get; }
    public int Added { get; }
    public int Removed { get; }
    public int Modified { get; }
    public IReadOnlyDictionary<string, int> ChangedByType { get; }
    public double MaxBboxDelta { get; }
    public IReadOnlyList<Guid> SampleIds { get; }
    /// <summary>
    /// Only the three counts decide this; a nonzero MaxBboxDelta cannot happen without Modified
    /// also being nonzero.
    /// </summary>
    public bool HasDifference => Added > 0 || Removed > 0 || Modified > 0;

    public Dictionary<string, object?> ToLogFields()
    {
        var fields = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["index_count"] = IndexCount,
            ["rescan_count"] = RescanCount,
            ["added_count"] = Added,
            ["removed_count"] = Removed,
            ["modified_count"] = Modified,
            ["max_bbox_delta"] = Math.Round(MaxBboxDelta, 6),
        };
        // Distinct type labels can map to the same key ("Brep" and "brep" both give "brep"), so
        // counts are added together rather than overwritten.
        foreach (var (objectType, count) in ChangedByType)
        {
            var key = ToSnakeCase(objectType) + "_changed_count";
            fields[key] = (fields.TryGetValue(key, out var existing) ? (int)existing! : 0) + count;
        }
        // Sample keys are 1-based: sample_1_id, sample_2_id, and so on.
        for (var i = 0; i < SampleIds.Count; i++) fields[$"sample_{i + 1}_id"] = SampleIds[i].ToString();
        return fields;
    }

    /// <summary>
    /// Each ASCII capital starts a new underscore-separated word ("InstanceReference" gives
    /// "instance_reference", but "BREP" gives "b_r_e_p"). Other characters collapse into one
    /// underscore, and edge underscores are trimmed, so input made only of symbols gives "unknown".
    /// </summary>
    internal static string ToSnakeCase(string objectType)
    {
        if (string.IsNullOrEmpty(objectType)) return "unknown";
        var builder = new System.Text.StringBuilder(objectType.Length + 4);
        foreach (var ch in objectType)
        {
            if (char.IsAsciiLetterUpper(ch))
            {
                if (builder.Length > 0 && builder[builder.Length - 1] != '_') builder.Append('_');
                builder.Append(char.ToLowerInvariant(ch));
                continue;
            }
            if (char.IsAsciiLetterLower(ch) || char.IsAsciiDigit(ch))
            {
                builder.Append(ch);
                continue;
            }
            if (builder.Length > 0 && builder[builder.Length - 1] != '_') builder.Append('_');
        }
        var value = builder.ToString().Trim('_');
        return value.Length == 0 ? "unknown" : value;
    }

    public SceneIndexComparison(
        int indexCount,
        int rescanCount,
        int added,
        int removed,
        int modified,
        IReadOnlyDictionary<string, int> changedByType,
        double maxBboxDelta,
        IReadOnlyList<Guid> sampleIds)
    {
        IndexCount = indexCount;
        RescanCount = rescanCount;
        Added = added;
        Removed = removed;
        Modified = modified;
        ChangedByType = changedByType;
        MaxBboxDelta = maxBboxDelta;
        SampleIds = sampleIds;
    }
}
