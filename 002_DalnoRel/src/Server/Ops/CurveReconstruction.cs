namespace DalnoRel.Server.Ops;

/// <summary>
/// Result of ordering a set of points into chains. Non-null <see cref="Failure"/> is refused;
/// nothing here repairs sloppy data.
/// </summary>
public sealed class ChainReconstruction
{
    /// <summary>
    /// Null means success; any text is the reason the input was refused, and Chains and Closed are
    /// then left empty.
    /// </summary>
    public string? Failure { get; init; }

    public bool Ok => Failure is null;

    public static ChainReconstruction Failed(string reason) => new() { Failure = reason };

    /// <summary>Chains of original input indexes, each in order of connection.</summary>
    public IReadOnlyList<int[]> Chains { get; init; } = [];

    /// <summary>For each chain, whether its ends should be joined into a closed curve.</summary>
    public IReadOnlyList<bool> Closed { get; init; } = [];
}

/// <summary>
/// Decides the order in which a loose scatter of curve points belongs together.
///
/// For every point, find its nearest neighbour, then the nearest point lying on the far
/// side of it (negative dot product: straight through, or just past). Two connections
/// each, stop.
///
/// A point whose far connection is more than <see cref="MaxEdgeRatio"/> times longer than
/// its nearest one is refused as too sparsely sampled, and a point left with more than two
/// connections means the points admit more than one ordering, which is refused as well.
///
/// Chains with a free end are reported open; chains without one are reported closed.
/// </summary>
public static class CurveReconstruction
{
    /// <summary>
    /// Above this the gate refuses wholesale: nearest-neighbour search is O(n²).
    /// </summary>
    public const int MaxPoints = 2000;

    /// <summary>Beyond this ratio a point's two connections differ too much to both be right.</summary>
    private const double MaxEdgeRatio = 4.0;

    /// <summary>
    /// Checks run cheapest and most absolute first: count, then coincident points, then sparse
    /// sampling, then ambiguous degree. The first failure found is the one reported.
    /// </summary>
    public static ChainReconstruction Order(IReadOnlyList<double[]> points, double tolerance)
    {
        if (points.Count < 2) return ChainReconstruction.Failed("at least 2 points are required");
        if (points.Count > MaxPoints) return ChainReconstruction.Failed($"{points.Count} points exceeds the {MaxPoints}-point reconstruction limit");

        // Coincident points must be refused before adjacency is built, because a zero-length
        // nearest edge would make every far connection look infinitely sparse.
        var duplicate = FindDuplicate(points, tolerance);
        if (duplicate is not null) return ChainReconstruction.Failed($"points {duplicate[0]} and {duplicate[1]} are coincident");

        if (points.Count == 2)
        {
            // No angles to test, and nothing to ask: there is only one ordering.
            return new ChainReconstruction { Chains = [[0, 1]], Closed = [false] };
        }

        // sparseAt holds only the first sparse point found, but adjacency is still built in full;
        // the caller discards it on any sparse result.
        var adjacency = BuildAdjacency(points, out var sparseAt);
        if (sparseAt >= 0)
            return ChainReconstruction.Failed($"sampling around point {sparseAt} is too sparse to order unambiguously");

        // Degree is checked only after every point has added its own edges, because edges added
        // from other points can push a point above two.
        var invalid = FindInvalidDegree(adjacency);
        if (invalid >= 0)
            return ChainReconstruction.Failed($"point {invalid} connects to {adjacency[invalid].Count} neighbours — the points admit more than one ordering");

        // Reaching here, every point has one or two connections, so each component is a simple
        // path or a simple cycle.
        return WalkChains(adjacency);
    }

    private static List<int>[] BuildAdjacency(IReadOnlyList<double[]> points, out int sparseAt)
    {
        var adjacency = new List<int>[points.Count];
        for (var i = 0; i < points.Count; i++) adjacency[i] = new List<int>();

        sparseAt = -1;
        for (var i = 0; i < points.Count; i++)
        {
            // Because duplicates were refused and there are at least three points, a nearest point
            // always exists here.
            var nearest = NearestOther(points, i, exclude: -1);
            Connect(adjacency, i, nearest);

            // A point with no neighbour beyond its nearest one, such as a chain end, gets a single
            // connection and skips the sparsity test.
            var far = NearestOnFarSide(points, i, nearest);
            if (far < 0) continue;

            // With nearest at distance 1, a far point at 4 passes and one at 4.1 is refused.
            if (sparseAt < 0 && Distance(points[i], points[far]) > MaxEdgeRatio * Distance(points[i], points[nearest]))
                sparseAt = i;
            Connect(adjacency, i, far);
        }
        return adjacency;
    }

    private static void Connect(List<int>[] adjacency, int a, int b)
    {
        // Edges are stored in both directions, so checking one side is enough to keep A–B from
        // being added twice when each end proposes it.
        if (adjacency[a].Contains(b)) return;
        adjacency[a].Add(b);
        adjacency[b].Add(a);
    }

    private static int NearestOther(IReadOnlyList<double[]> points, int from, int exclude)
    {
        int best = -1;
        var bestDistance = double.MaxValue;
        for (var j = 0; j < points.Count; j++)
        {
            if (j == from || j == exclude) continue;
            var d = SquaredDistance(points[from], points[j]);
            if (d < bestDistance) { bestDistance = d; best = j; }
        }
        return best;
    }

    private static int NearestOnFarSide(IReadOnlyList<double[]> points, int from, int nearest)
    {
        int best = -1;
        var bestDistance = double.MaxValue;
        for (var j = 0; j < points.Count; j++)
        {
            // Points exactly at a right angle (dot product zero) are excluded along with acute
            // ones.
            if (j == from || j == nearest) continue;
            // negative: straight through or just past, never an acute step
            if (Dot(points[from], points[nearest], points[j]) >= 0) continue;
            var d = SquaredDistance(points[from], points[j]);
            if (d < bestDistance) { bestDistance = d; best = j; }
        }
        return best;
    }

    private static int[]? FindDuplicate(IReadOnlyList<double[]> points, double tolerance)
    {
        var tolSq = tolerance * tolerance;
        for (var i = 0; i < points.Count; i++)
        {
            for (var j = i + 1; j < points.Count; j++)
            {
                // The comparison is inclusive, so two points exactly one tolerance apart count as
                // coincident; a zero tolerance catches only identical points.
                if (SquaredDistance(points[i], points[j]) <= tolSq) return [i, j];
            }
        }
        return null;
    }

    private static int FindInvalidDegree(List<int>[] adjacency)
    {
        for (var i = 0; i < adjacency.Length; i++)
        {
            // Zero connections cannot arise from BuildAdjacency, which always links each point to
            // its nearest, but the check still refuses it.
            if (adjacency[i].Count is < 1 or > 2) return i;
        }
        return -1;
    }

    private static ChainReconstruction WalkChains(List<int>[] adjacency)
    {
        var visited = new bool[adjacency.Length];
        var chains = new List<int[]>();
        var closed = new List<bool>();

        // Ends first, so that only genuinely closed chains are labelled as such.
        for (var i = 0; i < adjacency.Length; i++)
        {
            // Starting at a degree-1 point walks the whole open path from one end, which also
            // marks the other end as visited.
            if (visited[i] || adjacency[i].Count != 1) continue;
            chains.Add(Walk(adjacency, visited, i));
            closed.Add(false);
        }
        // Whatever is still unvisited has degree two everywhere and so forms a cycle.
        for (var i = 0; i < adjacency.Length; i++)
        {
            if (visited[i]) continue;
            chains.Add(Walk(adjacency, visited, i));
            closed.Add(true);
        }
        return new ChainReconstruction { Chains = chains, Closed = closed };
    }

    private static int[] Walk(List<int>[] adjacency, bool[] visited, int start)
    {
        var chain = new List<int> { start };
        visited[start] = true;

        var current = start;
        while (true)
        {
            var next = -1;
            // Taking the first unvisited neighbour is enough: on a path or cycle only one
            // neighbour of the current point is ever unvisited after the start.
            foreach (var candidate in adjacency[current])
            {
                if (visited[candidate]) continue;
                next = candidate;
                break;
            }
            // On a cycle the walk stops when the neighbour back to the start is already visited;
            // the closing edge is implied by the Closed flag.
            if (next < 0) break;
            visited[next] = true;
            chain.Add(next);
            current = next;
        }
        return chain.ToArray();
    }

    /// <summary>
    /// Only the first three entries are read; every point array must have at least three.
    /// </summary>
    private static double SquaredDistance(double[] a, double[] b)
    {
        var dx = a[0] - b[0];
        var dy = a[1] - b[1];
        var dz = a[2] - b[2];
        return dx * dx + dy * dy + dz * dz;
    }

    private static double Distance(double[] a, double[] b) => Math.Sqrt(SquaredDistance(a, b));

    /// <summary>Dot product of (b − a) with (c − a).</summary>
    private static double Dot(double[] a, double[] b, double[] c)
    {
        return (b[0] - a[0]) * (c[0] - a[0]) + (b[1] - a[1]) * (c[1] - a[1]) + (b[2] - a[2]) * (c[2] - a[2]);
    }
}
