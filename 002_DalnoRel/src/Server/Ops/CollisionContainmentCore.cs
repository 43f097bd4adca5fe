namespace DalnoRel.Server.Ops;

/// <summary>
/// Volume (when known) and world extent of the inner input of a containment check.
/// The <see cref="Bbox"/> is reported as <c>region_bbox</c> when the input sits
/// inside the other input.
/// </summary>
internal readonly record struct InnerSolid(double? ClosedVolume, double[] Bbox);

/// <summary>
/// Sampled, directed containment checks between two inputs, independent of any
/// particular validator.
/// </summary>
internal static class CollisionContainmentCore
{
    /// <summary>
    /// Upper bound on the number of samples taken from an input.
    /// </summary>
    internal const int MaxSamples = 8;

    /// <summary>
    /// Strided subset of <c>[0, count)</c> capped at <see cref="MaxSamples"/>,
    /// keeping both endpoints.
    /// </summary>
    internal static int[] StridedSampleIndices(int count)
    {
        // Written as a negated comparison so zero and negative counts both yield no samples.
        if (!(count > 0))
        {
            return Array.Empty<int>();
        }

        if (count <= MaxSamples)
        {
            var all = new int[count];
            for (var i = 0; i < count; i++)
            {
                all[i] = i;
            }

            return all;
        }

        var indices = new int[MaxSamples];
        for (var i = 0; i < MaxSamples; i++)
        {
            // Widened to long so i * (count - 1) cannot overflow. For count 100: 0, 14, 28, 42,
            // 56, 70, 84, 99, with the last index always count - 1.
            indices[i] = (int)((long)i * (count - 1) / (MaxSamples - 1));
        }

        return indices;
    }

    /// <summary>
    /// Evenly spaced parameters over a curve's domain, at most <see cref="MaxSamples"/>,
    /// including both endpoints.
    /// </summary>
    internal static double[] CurveSampleParameters(double domainMin, double domainMax, int count)
    {
        // Sampling is capped at MaxSamples even when more points are requested.
        var n = Math.Min(MaxSamples, count);
        if (!(n > 0))
        {
            return Array.Empty<double>();
        }

        // One sample cannot span the domain, so only the start is returned and the n - 1 divisor
        // is never zero.
        if (n == 1)
        {
            return new[] { domainMin };
        }

        var parameters = new double[n];
        var span = domainMax - domainMin;
        for (var i = 0; i < n - 1; i++)
        {
            parameters[i] = domainMin + span * i / (n - 1);
        }

        // Assigned directly so floating-point rounding in the loop cannot leave the final
        // parameter short of domainMax.
        parameters[n - 1] = domainMax;
        return parameters;
    }

    /// <summary>
    /// True when the distance is finite and strictly greater than the tolerance.
    /// </summary>
    internal static bool DeeperThanTolerance(double surfaceDistance, double tol)
    {
        return double.IsFinite(surfaceDistance) && surfaceDistance > tol;
    }

    /// <summary>
    /// Probe positions one step before and one step after <paramref name="at"/>.
    /// On a closed curve they wrap into <c>[0, length)</c>; on an open curve a
    /// position past either end is skipped.
    /// </summary>
    internal static double[] TransverseProbeLengths(double at, double step, double length, bool closed)
    {
        var probes = new List<double>(2);
        AddProbe(probes, at - step, length, closed);
        AddProbe(probes, at + step, length, closed);
        return probes.ToArray();
    }

    private static void AddProbe(List<double> probes, double probe, double length, bool closed)
    {
        // A closed curve of zero or negative length falls through to the open-curve bounds check.
        if (closed && length > 0)
        {
            // Double modulo keeps the sign of the dividend, so adding length and taking the
            // remainder again maps negatives into range: at 1, step 2, length 10 gives 9.
            probes.Add(((probe % length) + length) % length);
        }
        else if (probe >= 0 && probe <= length)
        {
            probes.Add(probe);
        }
    }

    /// <summary>
    /// Tolerance-expanded world-bbox containment of <paramref name="inner"/> inside
    /// <paramref name="outer"/>. A missing box, any non-finite coordinate or a wrong
    /// length rejects the pair.
    /// </summary>
    internal static bool BboxWithin(double[] inner, double[] outer, double tol)
    {
        if (!IsUsableBox(inner) || !IsUsableBox(outer))
        {
            return false;
        }

        for (var axis = 0; axis < 3; axis++)
        {
            // Boxes are laid out as min x, y, z then max x, y, z; each side is widened by tol.
            if (inner[axis] < outer[axis] - tol)
            {
                return false;
            }

            if (inner[axis + 3] > outer[axis + 3] + tol)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Which of the two world bboxes fits inside the other within tolerance; both
    /// directions are tested.
    /// </summary>
    internal static ContainmentDirection PickDirection(double[] first, double[] second, double tol)
    {
        var innerInOuter = BboxWithin(first, second, tol);
        var outerInInner = BboxWithin(second, first, tol);
        // Both succeed when the boxes match within tolerance, so either input may be the buried
        // one.
        if (innerInOuter && outerInInner)
        {
            return ContainmentDirection.Both;
        }

        return innerInOuter ? ContainmentDirection.FirstInSecond
            : outerInInner ? ContainmentDirection.SecondInFirst
            : ContainmentDirection.None;
    }

    internal static bool AllowsFirstInSecond(ContainmentDirection direction)
    {
        return direction is ContainmentDirection.FirstInSecond or ContainmentDirection.Both;
    }

    internal static bool AllowsSecondInFirst(ContainmentDirection direction)
    {
        return direction is ContainmentDirection.SecondInFirst or ContainmentDirection.Both;
    }

    /// <summary>
    /// Contained iff ≥1 sample exists, at least one is strictly INSIDE, and every
    /// other sample is INSIDE-or-ON (the second argument of <paramref name="isInside"/>
    /// asks for the strict test). Short-circuits on the first non-inside verdict.
    /// </summary>
    internal static bool SamplesContained<T>(IReadOnlyList<T> samples, Func<T, bool, bool> isInside)
    {
        var sawInside = false;
        foreach (var sample in samples)
        {
            // Once a strict inside sample is found, later samples only need the looser
            // inside-or-on test. An empty list returns false.
            if (!sawInside && isInside(sample, true))
            {
                sawInside = true;
                continue;
            }

            if (!isInside(sample, false))
            {
                return false;
            }
        }

        return sawInside;
    }

    /// <summary>
    /// Every configured direction, first hit wins. No direction, or no hit → null.
    /// </summary>
    internal static PairInput? FindBuried(
        double[] firstBox,
        double[] secondBox,
        double tol,
        Func<bool> firstInSecond,
        Func<bool> secondInFirst)
    {
        var direction = PickDirection(firstBox, secondBox, tol);
        // The first input is tried before the second, so with Both a buried first input wins and
        // the second probe is never evaluated.
        if (AllowsFirstInSecond(direction) && firstInSecond())
        {
            return PairInput.First;
        }

        if (AllowsSecondInFirst(direction) && secondInFirst())
        {
            return PairInput.Second;
        }

        return null;
    }

    /// <summary>
    /// The buried input's row when there is one; otherwise a timeout row when
    /// cancellation was requested, else null.
    /// </summary>
    internal static PairOutcome? InsideOutcome(PairInput? buried, Func<PairInput, PairOutcome> buriedRow, CancellationToken ct)
    {
        if (buried is { } input)
        {
            return buriedRow(input);
        }

        // A null result is only trusted as "not buried" when the check ran to completion.
        return ct.IsCancellationRequested ? new PairOutcome { Timeout = true } : null;
    }

    /// <summary>
    /// Verdict mode returns the verdict row; otherwise a timeout row when
    /// cancellation was requested, else the crossing check.
    /// </summary>
    internal static PairOutcome BuriedCurveOrder(
        DetailMode mode,
        Func<PairOutcome> verdictRow,
        Func<PairOutcome> crossingCheck,
        CancellationToken ct)
    {
        if (mode == DetailMode.Verdict)
        {
            return verdictRow();
        }

        // Verdict mode skips the cancellation check and answers regardless of the token.
        return ct.IsCancellationRequested ? new PairOutcome { Timeout = true } : crossingCheck();
    }

    /// <summary>
    /// Row for an input buried inside the other: distance 0 for point geometry,
    /// contact_type "overlap" for a solid-capable inner kind and, in detailed mode,
    /// that kind's interior volume (via the <paramref name="innerSolid"/> seam and the
    /// shared tolerance gate) with its world bbox as <c>region_bbox</c>.
    /// </summary>
    internal static PairOutcome FullyInsideOutcome(
        PairInput buried,
        CollisionKind innerKind,
        DetailMode mode,
        Func<InnerSolid?> innerSolid,
        double tol,
        int lengthDecimals,
        Action<PluginLogEvent> warn)
    {
        // Only the two input-intersection kinds can carry volume and overlap contact.
        var solidCapable = innerKind is CollisionKind.Brep or CollisionKind.Mesh;
        var contactType = solidCapable ? "overlap" : null;

        var enrich = new Dictionary<string, object?>();
        if (innerKind == CollisionKind.Point)
        {
            // Point geometry receives a distance of 0 even in verdict mode, before the early
            // return.
            enrich["distance"] = 0.0;
        }

        if (mode == DetailMode.Verdict)
        {
            return new PairOutcome { Intersects = true, ContactType = contactType, Enrichment = enrich };
        }

        double[]? regionBbox = null;
        if (contactType is not null)
        {
            enrich["contact_type"] = contactType;
        }

        // innerSolid is invoked only for solid-capable kinds in detailed mode.
        if (solidCapable && innerSolid() is { } solid)
        {
            AttachInnerVolume(enrich, solid.ClosedVolume, tol, lengthDecimals, CollisionShaping.KindName(innerKind), warn);
            regionBbox = solid.Bbox;
        }

        return new PairOutcome
        {
            Intersects = true,
            Enrichment = enrich,
            RegionBbox = regionBbox,
            FullyContained = buried,
        };
    }

    /// <summary>
    /// Shared tolerance gate over an observed interior volume: a null volume is
    /// skipped, a volume above the tolerance cube is attached, and a smaller one
    /// logs a volume-failed warning instead.
    /// </summary>
    internal static void AttachInnerVolume(
        Dictionary<string, object?> enrichment,
        double? innerVolume,
        double tol,
        int lengthDecimals,
        string geometryType,
        Action<PluginLogEvent> warn)
    {
        // An unknown volume is skipped silently, with no warning.
        if (innerVolume is not { } volume)
        {
            return;
        }

        if (CollisionShaping.ExceedsToleranceCube(volume, tol))
        {
            // The same volume is supplied twice because the observed interior volume is used for
            // both volume fields.
            CollisionShaping.AttachVolumeFields(enrichment, volume, volume, lengthDecimals);
        }
        else
        {
            warn(new PluginLogEvent("CONTAINMENT_VOLUME_FAILED", new Dictionary<string, object?>
            {
                ["geometry_type"] = geometryType,
            }));
        }
    }

    /// <summary>
    /// Non-null, exactly six values, all finite.
    /// </summary>
    private static bool IsUsableBox(double[] box)
    {
        if (box is null || box.Length != 6)
        {
            return false;
        }

        foreach (var value in box)
        {
            if (!double.IsFinite(value))
            {
                return false;
            }
        }

        return true;
    }
}
