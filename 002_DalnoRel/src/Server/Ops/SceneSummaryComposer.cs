namespace DalnoRel.Server.Ops;

/// <summary>Bbox snapshot for one object during scene-summary collection; carries only layer identity and bounds.</summary>
internal readonly struct SceneBboxSnapshot
{
    public required string LayerId { get; init; }
    public required string LayerPath { get; init; }
    public required double[] Bbox { get; init; }
}

/// <summary>Composes the final scene-summary dictionary from already-collected snapshots.</summary>
internal static class SceneSummaryComposer
{
    /// <summary>
    /// total_objects counts every snapshot, including those whose bbox is invalid and was skipped
    /// in the union.
    /// </summary>
    internal static Dictionary<string, object> Compose(IReadOnlyList<SceneBboxSnapshot> snapshots, int lengthDecimals)
    {
        var result = new Dictionary<string, object>
        {
            ["total_objects"] = snapshots.Count,
            ["layers"] = BuildLayers(snapshots)
        };

        var union = ComputeUnion(snapshots);
        if (union != null)
            result["overall_bounding_box"] = WireNumeric.RoundBox(union[0], union[1], union[2], union[3], union[4], union[5], lengthDecimals);

        return result;
    }

    /// <summary>Distinct layers across collected scene snapshots, ordered by layer path.</summary>
    private static List<Dictionary<string, object>> BuildLayers(IReadOnlyList<SceneBboxSnapshot> snapshots)
    {
        var seen = new Dictionary<string, string>();
        foreach (SceneBboxSnapshot snap in snapshots)
        {
            // The first path seen for a layer id wins, so a duplicate id with a different path
            // does not change the output.
            if (!seen.ContainsKey(snap.LayerId))
            {
                seen[snap.LayerId] = snap.LayerPath;
            }
        }
        return seen
            .OrderBy(l => l.Value)
            .Select(l => new Dictionary<string, object> { ["layer_id"] = l.Key, ["layer_path"] = l.Value })
            .ToList();
    }

    /// <summary>AABB union across snapshots. <c>null</c> when none had a valid bbox.</summary>
    private static double[]? ComputeUnion(IReadOnlyList<SceneBboxSnapshot> snapshots)
    {
        double[]? union = null;
        foreach (SceneBboxSnapshot snap in snapshots)
        {
            double[] b = snap.Bbox;
            if (!BoundsValid(b)) continue;
            if (union == null)
            {
                // The union is seeded with a copy, so expanding it in place never changes a
                // snapshot's own array.
                union = new[] { b[0], b[1], b[2], b[3], b[4], b[5] };
            }
            else
            {
                ExpandBounds(union, b);
            }
        }

        return union;
    }

    /// <summary>Expand <paramref name="union"/> in place to include <paramref name="b"/>.</summary>
    private static void ExpandBounds(double[] union, double[] b)
    {
        if (b[0] < union[0]) union[0] = b[0];
        if (b[1] < union[1]) union[1] = b[1];
        if (b[2] < union[2]) union[2] = b[2];
        if (b[3] > union[3]) union[3] = b[3];
        if (b[4] > union[4]) union[4] = b[4];
        if (b[5] > union[5]) union[5] = b[5];
    }

    /// <summary>Six finite values in the order min X, min Y, min Z, max X, max Y, max Z, with each min not above its max.</summary>
    private static bool BoundsValid(double[]? b) =>
        b != null &&
        b.Length == 6 &&
        double.IsFinite(b[0]) && double.IsFinite(b[1]) && double.IsFinite(b[2]) &&
        double.IsFinite(b[3]) && double.IsFinite(b[4]) && double.IsFinite(b[5]) &&
        b[0] <= b[3] && b[1] <= b[4] && b[2] <= b[5];
}
