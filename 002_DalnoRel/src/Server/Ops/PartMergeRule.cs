namespace DalnoRel.Server.Ops;

/// <summary>
/// Reduces a stream of part-pair verdicts to one answer for the whole element.
///
/// <para>
/// Health is not an average and not the best verdict seen: one pair embedded
/// inside the host decides the element, however many other pairs are
/// clear, and a host-wide timeout must not be drowned out by cheap neighbours.
/// <c>intersects</c> therefore decides immediately; any other value is a problem,
/// and the worst problem seen so far is what gets reported — severity equal,
/// the one found first, because that is where a person is sent to look.
/// </para>
///
/// <para>
/// The whole-check <c>part_budget</c> verdict concerns the element rather than a
/// part pair and therefore has no index.
/// </para>
/// </summary>
internal sealed class PartMergeRule
{
    /// <summary>
    /// Verdicts are kept in arrival order, because the index of the reported pair is its position
    /// here.
    /// </summary>
    private readonly List<(string Status, double? Distance)> _parts = [];
    private int _intersectsIndex = -1;

    internal int Count => _parts.Count;

    internal bool Decided => _intersectsIndex >= 0;

    /// <summary>Record one part-pair verdict. Returns <see langword="true"/> when it decided the element.</summary>
    internal bool Add(string status, double? distance = null)
    {
        if (Decided)
        {
            // Once an intersection has decided the element, later verdicts are rejected rather
            // than quietly ignored.
            throw new InvalidOperationException("A part-pair status was added after the decisive hit.");
        }

        if (Severity(status) < 0)
        {
            throw new ArgumentException($"'{status}' is not a part-pair status.", nameof(status));
        }

        _parts.Add((status, distance));
        if (status == "intersects")
        {
            _intersectsIndex = _parts.Count - 1;
        }

        return Decided;
    }

    /// <summary>
    /// Turn an exhausted budget into the same accounting as a timeout met pair by
    /// pair, so a host that runs out of time midway is reported like one that ran
    /// out at its first pair.
    /// </summary>
    internal bool StopForTimeout(bool outOfTime)
    {
        // With no pair recorded there is nothing to attach a timeout to, so the caller reports the
        // budget instead.
        if (Count == 0 || !outOfTime)
        {
            return false;
        }

        Add("timeout");
        return true;
    }

    /// <summary>The verdict to report and the index of the pair that produced it.</summary>
    internal (string Reason, int PartIndex) Result()
    {
        if (_parts.Count == 0)
        {
            throw new InvalidOperationException("No part-pair status was added.");
        }

        if (Decided)
        {
            return ("intersects", _intersectsIndex);
        }

        // A linear scan where a later entry replaces the current worst only when it strictly beats
        // it, so among equals the earlier one is kept.
        var worst = 0;
        for (var i = 1; i < _parts.Count; i++)
        {
            if (Beats(_parts[i], _parts[worst]))
            {
                worst = i;
            }
        }

        return (_parts[worst].Status, worst);
    }

    /// <summary>
    /// The reason to drop the buried parts — <c>part_budget</c> when the clock ran
    /// out, <c>part_outside</c> when a buried part lies inside no container part —
    /// or <see langword="null"/> when all of them are inside. <paramref name="isInside"/>
    /// resolves whether buried part <paramref name="buriedIndex"/> lies inside
    /// container part <paramref name="containerIndex"/>.
    /// </summary>
    internal static string? BuriedPartsDropReason(
        int buriedCount,
        int containerCount,
        Func<int, int, bool> isInside,
        Func<bool> outOfTime)
    {
        for (var buried = 0; buried < buriedCount; buried++)
        {
            // The clock is checked before each buried part, so a budget that runs out ends the
            // check with part_budget rather than a partial verdict.
            if (outOfTime())
            {
                return "part_budget";
            }

            if (!InsideAnyContainer(buried, containerCount, isInside))
            {
                // A container part not reached inside the budget leaves this buried
                // part unjudged rather than outside.
                return outOfTime() ? "part_budget" : "part_outside";
            }
        }

        return null;
    }

    private static bool InsideAnyContainer(
        int buried,
        int containerCount,
        Func<int, int, bool> isInside)
    {
        // Containers are tried in order and the search stops at the first that holds the part.
        for (var container = 0; container < containerCount; container++)
        {
            if (isInside(buried, container))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Equal severity is broken by distance: less room left is more urgent.</summary>
    private static bool Beats(
        (string Status, double? Distance) candidate,
        (string Status, double? Distance) current)
    {
        var bySeverity = Severity(candidate.Status).CompareTo(Severity(current.Status));
        if (bySeverity != 0)
        {
            return bySeverity > 0;
        }

        if (candidate.Status != "clear")
        {
            // The first problem of a kind is the one reported.
            return false;
        }

        // Only clear pairs compare by distance: a smaller distance wins, and a known distance
        // beats an unknown one.
        return candidate.Distance is { } a && current.Distance is { } b && a < b
            || candidate.Distance is not null && current.Distance is null;
    }

    /// <summary>
    /// Any status not listed scores -1, which is how Add rejects unknown strings.
    /// </summary>
    private static int Severity(string status) => status switch
    {
        "clear" => 0,
        "unsupported" => 1,
        "timeout" => 2,
        "failed" => 3,
        "intersects" => 4,
        _ => -1,
    };
}
