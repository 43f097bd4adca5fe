/*
 * Decides, for each sampled curve element, whether it lies in a contact plane shared by two sets
 * of planar faces, and so is dropped, trimmed to kept sample runs, or kept whole. Classify first
 * calls DeriveSharedPlanes. That method normalizes each side's faces into quantized plane cells,
 * pairs A groups with B groups in neighbouring cells that face each other or coincide, and
 * measures each pair's overlap by projecting to 2D, ear-clipping and clipping triangles. Coplanar
 * pairs are merged with their areas summed, and the overlap area splits them into contact planes
 * and zero-area planes. Each element's samples are then tested edge by edge against the
 * contact-plane bands, while a bounding box of in-plane samples is accumulated for the result.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;
    /// <summary>
    /// Stateless helpers: every call works only on its arguments and locals, plus the
    /// BboxAccumulator that Classify creates and passes down.
    /// </summary>
    static class ContactPlaneFilterCore
    {
    /// <summary>
    /// Multiplied by the model tolerance to give the band used for sample membership, offset
    /// quantization, plane merging and the zero-area threshold. For example, tolerance 0.001 gives
    /// band 0.01.
    /// </summary>
    internal const double PlaneBandToleranceFactor = 10.0;

    // Band factor for checking that two faces coincide when pairing them.
    internal const double FacingPlaneToleranceFactor = 1.0;

    // Fixed sample count along an element's curve.
    internal const int CurveSampleCount = 33;

    // Normal-direction quantization cell (unit-normal space).
    const double NormalQuantCell = 1e-3;
    // Tolerance for treating two absolute normals as the *same* orientation (parallel case).
    const double ParallelMinDot = 0.999999;

    // Epsilons local to the pure 2D/3D math (NOT tolerance — geometric determinant guards).
    const double GeometricEpsilon = 1e-12;
    /// <summary>
    /// Keeps tiny normal components from deciding the sign in Canonicalize, so a normal that is
    /// nearly horizontal is judged by its next component.
    /// </summary>
    const double SignEpsilon = 1e-6;

    // Result that keeps every element whole and reports no contact planes.
    internal static ContactPlaneFilterResult PassThrough(int elementCount)
    {
        // Identity mapping: element i is reported at position i, so callers can treat this result
        // like one from Classify.
        var keptIndices = new int[elementCount];
        var keptRuns = new IReadOnlyList<SampleRun>[elementCount];
        for (var index = 0; index < elementCount; index++)
        {
            keptIndices[index] = index;
            // An empty run list means the element is kept whole, which matches what
            // ClassifyElement returns for untouched elements.
            keptRuns[index] = Array.Empty<SampleRun>();
        }

        // A new bool array is all false, so no element is flagged as lying in a zero-area plane,
        // and a null box means nothing was dropped.
        return new ContactPlaneFilterResult
        {
            KeptIndices = keptIndices,
            KeptRuns = keptRuns,
            KeptInZeroAreaSharedPlane = new bool[elementCount],
            ContactPlanes = Array.Empty<ContactPlane>(),
            DroppedBbox = null
        };
    }

    // Face polygon whose normal is flipped when requested; the offset is taken
    // through the given point along the resulting normal.
    internal static PlanarFacePolygon OutwardFace(
        double normalX, double normalY, double normalZ,
        double pointX, double pointY, double pointZ,
        bool flip, double[] loopXyz)
    {
        // Flipping negates the normal before the offset is computed, so the plane still passes
        // through the given point. For example, normal (0,0,1), point (1,2,3) and flip give normal
        // (0,0,-1) and offset -3.
        var sign = flip ? -1.0 : 1.0;
        var nx = sign * normalX;
        var ny = sign * normalY;
        var nz = sign * normalZ;
        return new PlanarFacePolygon(nx, ny, nz,
            nx * pointX + ny * pointY + nz * pointZ, loopXyz);
    }

    // The face normal points inward when exactly one of the two flags is set (XOR).
    internal static bool BrepFaceNormalPointsInward(bool faceReversed, bool solidInward)
        => faceReversed != solidInward;

    // Pure filter core: drops elements lying fully in a shared contact plane and
    // reports the kept sample runs of the others.
    internal static ContactPlaneFilterResult Classify(
        IReadOnlyList<double[]> elementSamples,
        IReadOnlyList<PlanarFacePolygon> facesA, bool orientedA,
        IReadOnlyList<PlanarFacePolygon> facesB, bool orientedB,
        double modelTolerance)
    {
        // Same band that DeriveSharedPlanes computes internally, so the element tests use the same
        // width as plane merging.
        var band = PlaneBandToleranceFactor * modelTolerance;
        (var sharedPlanes, var zeroAreaSharedPlanes) =
            DeriveSharedPlanes(facesA, orientedA, facesB, orientedB, modelTolerance);

        // The three lists grow in step, so entry k of each one describes the same kept element;
        // dropped elements leave no gap.
        var keptIndices = new List<int>(elementSamples.Count);
        var keptInZeroAreaSharedPlane = new List<bool>(elementSamples.Count);
        var keptRuns = new List<IReadOnlyList<SampleRun>>(elementSamples.Count);
        // Shared across all elements, so the result holds one box covering every in-plane sample
        // of every element.
        var droppedBbox = new BboxAccumulator();
        for (var index = 0; index < elementSamples.Count; index++)
        {
            var result = ClassifyElement(elementSamples[index], sharedPlanes,
                zeroAreaSharedPlanes, band, droppedBbox);
            // Null means every edge, or the sole sample, lies in a contact plane, so the element
            // is omitted from all three lists.
            if (!result.HasValue)
                continue;
            keptIndices.Add(index);
            keptRuns.Add(result.Value.runs);
            keptInZeroAreaSharedPlane.Add(result.Value.inZeroAreaPlane);
        }

        return new ContactPlaneFilterResult
        {
            KeptIndices = keptIndices,
            KeptRuns = keptRuns,
            KeptInZeroAreaSharedPlane = keptInZeroAreaSharedPlane,
            ContactPlanes = sharedPlanes,
            DroppedBbox = droppedBbox.ToArrayOrNull()
        };
    }

    // Returns null when the element is fully inside a contact plane (dropped), a run set
    // (empty = kept whole) otherwise together with the zero-area
    // verdict for the whole array or its kept portion.
    static (IReadOnlyList<SampleRun> runs, bool inZeroAreaPlane)? ClassifyElement(
        double[] samples, IReadOnlyList<ContactPlane> contact,
        IReadOnlyList<ContactPlane> zeroArea, double band,
        BboxAccumulator droppedBbox)
    {
        // Integer division ignores any trailing one or two values, and the band tests below also
        // stop at the last full triple.
        int sampleCount = samples.Length / 3;
        // An empty sample array is kept whole and is never flagged as zero-area.
        if (sampleCount == 0) return (Array.Empty<SampleRun>(), false);
        // Degenerate curve: pure band membership, a single sample has no edges.
        if (sampleCount == 1)
        {
            // A sole sample in no contact plane is kept whole; one inside a contact
            // plane drops the element.
            if (LiesInAnyPlane(samples, contact, band))
            {
                // A dropped single-sample element still contributes its point to the dropped box.
                droppedBbox.AddSample(samples, 0);
                return null;
            }
            // A kept single sample is flagged as zero-area only if it lies within the band of a
            // zero-area plane.
            return (Array.Empty<SampleRun>(), LiesInAnyPlane(samples, zeroArea, band));
        }

        // An edge is "in plane" only when both its endpoints lie inside one common
        // contact-plane band (boundary included).
        var edgeInPlane = BuildEdgeFlags(samples, sampleCount, contact, band);
        // Runs before the drop decision, so a fully dropped element contributes all its samples. A
        // partly kept element also contributes the endpoints of its in-plane edges.
        AccumulateDroppedEdges(samples, edgeInPlane, droppedBbox);

        var edgeCount = 0;
        foreach (var flag in edgeInPlane) if (flag) edgeCount++;
        // No edge is in a contact plane, so the element is kept whole, and its zero-area flag
        // checks every sample against a single zero-area plane.
        if (edgeCount == 0) return (Array.Empty<SampleRun>(), LiesInAnyPlane(samples, zeroArea, band));
        // Every edge is in a plane, but not necessarily the same plane for each edge, so an
        // element spanning two adjacent contact planes is also dropped.
        if (edgeCount == edgeInPlane.Length) return null;

        // At least one edge is in-plane and at least one is kept here, so the run list is
        // non-empty.
        var runs = BuildKeptRuns(edgeInPlane, IsClosedLoop(samples, sampleCount));
        return (runs, KeptSamplesInZeroAreaPlane(samples, sampleCount, runs, zeroArea, band));
    }

    /// <summary>
    /// Edge i joins sample i and sample i+1, so both endpoints are added. Samples shared by
    /// adjacent in-plane edges are added twice, which leaves the box unchanged.
    /// </summary>
    static void AccumulateDroppedEdges(double[] samples, bool[] edgeInPlane, BboxAccumulator droppedBbox)
    {
        for (var edgeIndex = 0; edgeIndex < edgeInPlane.Length; edgeIndex++)
        {
            if (!edgeInPlane[edgeIndex]) continue;
            droppedBbox.AddSample(samples, edgeIndex);
            droppedBbox.AddSample(samples, edgeIndex + 1);
        }
    }

    // Edge i is in-plane iff both endpoints fall in some common plane's band.
    // Endpoint-only: a straight edge between two in-band endpoints stays within
    // the band, which is convex.
    static bool[] BuildEdgeFlags(double[] samples, int sampleCount,
        IReadOnlyList<ContactPlane> contact, double band)
    {
        // There is one flag per consecutive sample pair: with n samples there are n-1 edges, and
        // the caller guarantees n is at least 2.
        var edgeInPlane = new bool[sampleCount - 1];
        for (var edge = 0; edge < edgeInPlane.Length; edge++)
        {
            foreach (var plane in contact)
            {
                if (SampleWithinBand(samples, edge, plane, band)
                    && SampleWithinBand(samples, edge + 1, plane, band))
                {
                    edgeInPlane[edge] = true;
                    // One matching plane is enough; the remaining planes are not tested for this
                    // edge.
                    break;
                }
            }
        }
        return edgeInPlane;
    }

    static bool SampleWithinBand(double[] samples, int sampleIndex, ContactPlane plane, double band)
    {
        var index = sampleIndex * 3;
        // The dot product with the plane normal minus the offset gives the point's distance from
        // the plane, assuming the normal has unit length. Planes built by DeriveSharedPlanes come
        // from TryNormalizePlane, so they do.
        var signedDistance = plane.NormalX * samples[index]
            + plane.NormalY * samples[index + 1]
            + plane.NormalZ * samples[index + 2] - plane.Offset;
        return Math.Abs(signedDistance) <= band;
    }

    // Last sample exactly equals the first: geometric closedness, never a flag.
    static bool IsClosedLoop(double[] samples, int sampleCount)
    {
        var last = (sampleCount - 1) * 3;
        // Exact equality is required, so a curve whose ends differ by rounding is treated as open
        // and gets no wrap-around merge.
        return samples[0] == samples[last]
            && samples[1] == samples[last + 1]
            && samples[2] == samples[last + 2];
    }

    // Maximal runs of kept edges, sample-inclusive; a closed loop whose kept edges
    // wrap past the seam reports as one run spanning it (wrap-around merge).
    static List<SampleRun> BuildKeptRuns(bool[] edgeInPlane, bool closed)
    {
        // A run holds the first kept edge index and the end sample of its last kept edge. Kept
        // edges 2..3 give the run (2, 4), because edge 3 ends at sample 4.
        var runs = new List<SampleRun>();
        var runStart = -1;
        for (var index = 0; index < edgeInPlane.Length; index++)
        {
            if (edgeInPlane[index])
            {
                if (runStart >= 0)
                    runs.Add(new SampleRun(runStart, index));
                // An in-plane edge closes any open run; the run's end index equals this edge's
                // start sample, which is also the last sample of the kept edge before it.
                runStart = -1;
            }
            else if (runStart < 0)
                runStart = index;
        }
        // A run still open at the end stops at the final sample, whose index equals the edge
        // count.
        if (runStart >= 0)
            runs.Add(new SampleRun(runStart, edgeInPlane.Length));

        // The merge applies only when the first run starts at sample 0 and the last ends at the
        // final sample. Flags [kept, in, kept, kept] on a closed 5-sample loop give runs (0,1) and
        // (2,4), which merge into (2,1).
        if (closed && runs.Count >= 2
            && runs[0].StartSample == 0
            && runs[^1].EndSample == edgeInPlane.Length)
        {
            var merged = new SampleRun(runs[^1].StartSample, runs[0].EndSample);
            runs.RemoveAt(runs.Count - 1);
            runs.RemoveAt(0);
            // The merged run is appended last, so after a merge the runs are no longer in start
            // order. Its start is greater than its end, which RunWithinBand reads as a wrap.
            runs.Add(merged);
        }
        return runs;
    }

    /// <summary>
    /// Returns true only if one single zero-area plane contains every sample of every kept run. It
    /// is false when there are no zero-area planes.
    /// </summary>
    static bool KeptSamplesInZeroAreaPlane(
        double[] samples, int sampleCount,
        List<SampleRun> runs, IReadOnlyList<ContactPlane> zeroArea, double band)
    {
        foreach (var plane in zeroArea)
        {
            var allInPlane = true;
            foreach (var run in runs)
            {
                if (!RunWithinBand(samples, sampleCount, run, plane, band))
                {
                    allInPlane = false;
                    break;
                }
            }
            if (allInPlane)
                return true;
        }
        return false;
    }

    // A run whose start lies past its end wraps around the seam of a closed loop.
    static bool RunWithinBand(double[] samples, int sampleCount, SampleRun run,
        ContactPlane plane, double band)
    {
        // A normal run walks its samples inclusively from start to end.
        if (run.StartSample <= run.EndSample)
        {
            for (var sample = run.StartSample; sample <= run.EndSample; sample++)
            {
                if (!SampleWithinBand(samples, sample, plane, band))
                    return false;
            }
            return true;
        }

        // The wrap case walks from the start to the last sample, then from sample 0 to the end.
        // The seam sample is tested twice, which is harmless because the last sample equals the
        // first.
        for (var sample = run.StartSample; sample < sampleCount; sample++)
        {
            if (!SampleWithinBand(samples, sample, plane, band))
                return false;
        }
        for (var sample = 0; sample <= run.EndSample; sample++)
        {
            if (!SampleWithinBand(samples, sample, plane, band))
                return false;
        }
        return true;
    }

    // ---- Contact-plane derivation (deterministic grouping + mirrored coplanarity) ----

    internal static (IReadOnlyList<ContactPlane> contactPlanes, IReadOnlyList<ContactPlane> zeroAreaPlanes) DeriveSharedPlanes(
        IReadOnlyList<PlanarFacePolygon> facesA, bool orientedA,
        IReadOnlyList<PlanarFacePolygon> facesB, bool orientedB,
        double modelTolerance)
    {
        // The facing band is the plain model tolerance, a tenth of the band, so pairing is
        // stricter than the later sample tests.
        var band = PlaneBandToleranceFactor * modelTolerance;
        var facingBand = FacingPlaneToleranceFactor * modelTolerance;
        // Squaring the band turns a length into an area. For tolerance 0.001 the threshold is
        // 1e-4, so pairs whose overlap does not exceed that become zero-area planes.
        var zeroAreaThreshold = band * band;

        var groupsA = GroupByPlane(facesA, band);
        var groupsB = GroupByPlane(facesB, band);
        // If either side is not oriented, its face normals cannot be trusted to point outward, so
        // pairs may coincide in either direction instead of having to face each other.
        var signFree = !orientedA || !orientedB;

        var planes = new List<ContactPlane>();
        foreach (var groupA in groupsA.Values)
            CollectPairedEntries(groupA, groupsB, band, facingBand, signFree, planes);

        var contact = new List<ContactPlane>();
        var zeroArea = new List<ContactPlane>();
        // Merging is done before the split, so each plane is classified by the total area of all
        // pairs that landed on it.
        foreach (var merged in MergeCoplanar(planes, band))
        {
            if (merged.OverlapArea > zeroAreaThreshold)
                contact.Add(merged);
            else
                zeroArea.Add(merged);
        }
        return (contact, zeroArea);
    }

    // Faces whose normalized plane falls in one quantized cell, with their loops.
    sealed class PlaneGroup
    {
        /// <summary>
        /// The first face that falls into a cell sets these values; later faces in the same cell
        /// only add their loops.
        /// </summary>
        public required double NormalX { get; init; }
        public required double NormalY { get; init; }
        public required double NormalZ { get; init; }
        public required double Offset { get; init; }
        public List<double[]> Loops { get; } = [];
    }

    /// <summary>
    /// Keys are quantized normal components and offset, so near-identical planes share a group.
    /// Planes near a cell boundary can still split, which is why pairing probes the neighbouring
    /// cells.
    /// </summary>
    static Dictionary<(long, long, long, long), PlaneGroup> GroupByPlane(
        IReadOnlyList<PlanarFacePolygon> faces, double band)
    {
        var groups = new Dictionary<(long, long, long, long), PlaneGroup>();
        foreach (var face in faces)
        {
            // Faces with non-finite values or a near-zero normal are skipped and take part in no
            // pairing.
            if (!TryNormalizePlane(face, out var nx, out var ny, out var nz, out var d))
                continue;
            var key = QuantKey(nx, ny, nz, d, band);
            if (!groups.TryGetValue(key, out var group))
            {
                group = new PlaneGroup { NormalX = nx, NormalY = ny, NormalZ = nz, Offset = d };
                groups.Add(key, group);
            }
            group.Loops.Add(face.LoopXyz);
        }
        return groups;
    }

    static bool TryNormalizePlane(PlanarFacePolygon face,
        out double nx, out double ny, out double nz, out double d)
    {
        nx = face.NormalX;
        ny = face.NormalY;
        nz = face.NormalZ;
        d = face.Offset;
        if (!double.IsFinite(nx) || !double.IsFinite(ny) || !double.IsFinite(nz) || !double.IsFinite(d))
            return false;
        var magnitude = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        if (magnitude < 1e-9)
            return false;
        nx /= magnitude;
        ny /= magnitude;
        nz /= magnitude;
        // The offset is divided by the same magnitude, so the plane equation is unchanged. Normal
        // (0,0,2) with offset 4 becomes (0,0,1) with offset 2.
        d /= magnitude;
        return true;
    }

    /// <summary>
    /// Maps a plane and its negated twin to one representative: the normal is flipped so that nz is
    /// positive, or ny when nz is near zero, or nx when both are near zero. Normal (0,0,-1) with
    /// offset -5 becomes (0,0,1) with offset 5.
    /// </summary>
    static (double, double, double, double) Canonicalize(double nx, double ny, double nz, double d)
        => nz < -SignEpsilon || (Math.Abs(nz) <= SignEpsilon && (ny < -SignEpsilon || (Math.Abs(ny) <= SignEpsilon && nx < 0)))
            ? (-nx, -ny, -nz, -d)
            : (nx, ny, nz, d);

    // Cell key of a plane: normal components in NormalQuantCell steps, offset in band
    // steps. Neighbouring cells are probed when pairing.
    static (long, long, long, long) QuantKey(double nx, double ny, double nz, double d, double band)
    {
        // Math.Floor rounds negative values down, so -0.0005 falls in cell -1 and 0.0005 in cell
        // 0. With band 0.01, offset 0.025 falls in offset cell 2.
        return (
            (long)Math.Floor(nx / NormalQuantCell),
            (long)Math.Floor(ny / NormalQuantCell),
            (long)Math.Floor(nz / NormalQuantCell),
            (long)Math.Floor(d / band));
    }

    // Pairs groupA with the B groups in the cells around its flipped plane (and, when
    // signFree, around its own plane). A pair must face each other (or coincide either
    // way when signFree) within the facing band, and every loop vertex of the B group
    // must lie within the facing band of A's plane.
    static void CollectPairedEntries(
        PlaneGroup groupA,
        Dictionary<(long, long, long, long), PlaneGroup> groupsB,
        double band, double facingBand, bool signFree,
        List<ContactPlane> entries)
    {
        // A B face that faces A has the negated normal and offset, so the search is centred on A's
        // negated plane.
        var flippedKey = QuantKey(-groupA.NormalX, -groupA.NormalY, -groupA.NormalZ, -groupA.Offset, band);
        ProbeNeighborCells(groupA, groupsB, flippedKey, facingBand, signFree, entries);

        if (!signFree)
            return;

        // Checked only when sign-free, so that B groups whose normal matches A's direction can
        // also pair.
        var sameKey = QuantKey(groupA.NormalX, groupA.NormalY, groupA.NormalZ, groupA.Offset, band);
        ProbeNeighborCells(groupA, groupsB, sameKey, facingBand, signFree, entries);
    }

    static void ProbeNeighborCells(
        PlaneGroup groupA,
        Dictionary<(long, long, long, long), PlaneGroup> groupsB,
        (long, long, long, long) centerKey,
        double facingBand, bool signFree, List<ContactPlane> entries)
    {
        // Probes all 3^4 = 81 cells around the centre key, so a B group whose values fell just
        // across a cell boundary is still found.
        for (long dx = -1; dx <= 1; dx++)
        for (long dy = -1; dy <= 1; dy++)
        for (long dz = -1; dz <= 1; dz++)
        for (long doffset = -1; doffset <= 1; doffset++)
        {
            var key = (centerKey.Item1 + dx, centerKey.Item2 + dy, centerKey.Item3 + dz, centerKey.Item4 + doffset);
            AddEntryIfPaired(groupA, groupsB, key, facingBand, signFree, entries);
        }
    }

    static void AddEntryIfPaired(
        PlaneGroup groupA,
        Dictionary<(long, long, long, long), PlaneGroup> groupsB,
        (long, long, long, long) key,
        double facingBand, bool signFree, List<ContactPlane> entries)
    {
        // An empty cell is the common case and returns before any geometry is computed.
        if (!groupsB.TryGetValue(key, out var groupB) || !ArePairedCoplanar(groupA, groupB, facingBand, signFree))
            return;

        var area = OverlapArea(groupA, groupB);
        (var snA, var snB, var snC, var snD) = Canonicalize(groupA.NormalX, groupA.NormalY, groupA.NormalZ, groupA.Offset);
        var planeNormalX = snA;
        var planeNormalY = snB;
        var planeNormalZ = snC;
        var planeOffset = snD;
        // Each matching pair adds its own entry; MergeCoplanar later folds duplicates on one plane
        // together and sums their areas.
        entries.Add(new ContactPlane(planeNormalX, planeNormalY, planeNormalZ, planeOffset, area));
    }

    static bool ArePairedCoplanar(PlaneGroup a, PlaneGroup b, double facingBand, bool signFree)
    {
        // Both normals are unit length, so the dot product is the cosine of the angle between
        // them.
        var dot = a.NormalX * b.NormalX + a.NormalY * b.NormalY + a.NormalZ * b.NormalZ;
        var sameOrFlipped = signFree
            ? PlanesCoincideSignFree(dot, a.Offset, b.Offset, facingBand)
            : AreFacing(dot, a.Offset, b.Offset, facingBand);
        if (!sameOrFlipped)
            return false;

        // Only B's vertices are tested against A's plane, using the narrow facing band; A's own
        // loops are not checked here.
        foreach (var loop in b.Loops)
        {
            if (!AllWithinBand(loop, a.NormalX, a.NormalY, a.NormalZ, a.Offset, facingBand))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Opposite normals describe the same plane when the offsets are negatives of each other. A
    /// with (0,0,1), offset 5 and B with (0,0,-1), offset -5 sum to 0 and pass.
    /// </summary>
    static bool AreFacing(double dot, double offsetA, double offsetB, double facingBand)
        => dot <= -ParallelMinDot && Math.Abs(offsetA + offsetB) <= facingBand;

    // Sign-free coincidence: parallel or antiparallel unit normals with offsets agreeing
    // within the band. Used when at least one solid is not oriented.
    internal static bool PlanesCoincideSignFree(double dot, double offsetA, double offsetB, double facingBand)
    {
        // Parallel normals need matching offsets, while antiparallel normals need the offsets to
        // cancel, as in AreFacing.
        if (dot >= ParallelMinDot)
            return Math.Abs(offsetA - offsetB) <= facingBand;
        if (dot <= -ParallelMinDot)
            return Math.Abs(offsetA + offsetB) <= facingBand;
        return false;
    }

    /// <summary>
    /// Entries are folded in input order, and each one merges into the first earlier plane that
    /// matches. The kept normal and offset are those of that first entry.
    /// </summary>
    static List<ContactPlane> MergeCoplanar(List<ContactPlane> entries, double band)
    {
        var merged = new List<ContactPlane>();
        foreach (var entry in entries)
        {
            var existing = FindCoplanarIndex(merged, entry, band);
            if (existing < 0)
            {
                merged.Add(entry);
                continue;
            }
            var target = merged[existing];
            merged[existing] = target with { OverlapArea = target.OverlapArea + entry.OverlapArea };
        }
        return merged;
    }

    static int FindCoplanarIndex(List<ContactPlane> planes, ContactPlane candidate, double band)
    {
        for (var index = 0; index < planes.Count; index++)
        {
            var existing = planes[index];
            var dot = existing.NormalX * candidate.NormalX
                + existing.NormalY * candidate.NormalY
                + existing.NormalZ * candidate.NormalZ;
            // Uses the wider band rather than the facing band, so planes that paired separately
            // within the tolerance can merge.
            if (dot >= ParallelMinDot
                && Math.Abs(existing.Offset - candidate.Offset) <= band)
                return index;
        }
        return -1;
    }

    static bool LiesInAnyPlane(double[] samples, IReadOnlyList<ContactPlane> planes, double band)
    {
        foreach (var plane in planes)
        {
            // An element counts as lying in a plane only if all of its samples fall within that
            // one plane's band.
            if (AllWithinBand(samples, plane.NormalX, plane.NormalY, plane.NormalZ, plane.Offset, band))
                return true;
        }
        return false;
    }

    static bool AllWithinBand(double[] flatXyz, double nx, double ny, double nz, double d, double band)
    {
        // The condition index + 2 < Length skips any partial trailing triple, and an empty array
        // returns true.
        for (var index = 0; index + 2 < flatXyz.Length; index += 3)
        {
            var signedDistance = nx * flatXyz[index] + ny * flatXyz[index + 1]
                + nz * flatXyz[index + 2] - d;
            if (Math.Abs(signedDistance) > band)
                return false;
        }
        return true;
    }

    // ---- Planar intersection-region area ----

    // Both groups' loops are projected into a basis of A's plane and ear-clipped; each
    // A triangle is clipped against each B triangle whose bounding box it meets, and the
    // clipped areas are summed.
    static double OverlapArea(PlaneGroup a, PlaneGroup b)
    {
        (var u, var v) = BuildBasis(a.NormalX, a.NormalY, a.NormalZ);
        // B is triangulated first, so a B group with no usable triangles returns zero without
        // triangulating A.
        var trianglesB = TriangulateLoops(b.Loops, u, v);
        if (trianglesB.Count == 0)
            return 0.0;
        // Both sides are projected into A's basis; B's vertices were checked to lie within the
        // facing band of A's plane, so the projection drops at most that small distance.
        var trianglesA = TriangulateLoops(a.Loops, u, v);
        var area = 0.0;
        foreach (var tri in trianglesA)
        {
            foreach (var triB in trianglesB)
            {
                // The box test only skips pairs whose boxes are disjoint; touching boxes still go
                // to ClipArea, which may return zero.
                if (!TriangleBboxesOverlap(tri, triB))
                    continue;
                area += ClipArea(tri, triB);
            }
        }
        return area;
    }

    static ((double, double, double) u, (double, double, double) v) BuildBasis(double nx, double ny, double nz)
    {
        // u = n x (+X or +Y), v = n x u. Sign-free; the basis is arbitrary but fixed per run.
        double ux, uy, uz;
        // The helper axis switches to +Y when the normal lies close to X, because the cross
        // product with a nearly parallel axis would be tiny and its normalization unstable.
        if (Math.Abs(nx) < 0.9) { ux = 1.0; uy = 0.0; uz = 0.0; }
        else { ux = 0.0; uy = 1.0; uz = 0.0; }
        var uxn = ny * uz - nz * uy;
        var uyn = nz * ux - nx * uz;
        var uzn = nx * uy - ny * ux;
        var ulen = Math.Sqrt(uxn * uxn + uyn * uyn + uzn * uzn);
        uxn /= ulen; uyn /= ulen; uzn /= ulen;
        // The normal and u are unit length and perpendicular, so v comes out unit length without a
        // second normalization.
        var vxn = ny * uzn - nz * uyn;
        var vyn = nz * uxn - nx * uzn;
        var vzn = nx * uyn - ny * uxn;
        return ((uxn, uyn, uzn), (vxn, vyn, vzn));
    }

    static List<P2[]> TriangulateLoops(List<double[]> loops, (double, double, double) u, (double, double, double) v)
    {
        var triangles = new List<P2[]>();
        foreach (var loopXyz in loops)
            TriangulateLoop(ProjectLoop(loopXyz, u, v), triangles);
        return triangles;
    }

    static List<P2> ProjectLoop(double[] loopXyz, (double, double, double) u, (double, double, double) v)
    {
        var points = new List<P2>(loopXyz.Length / 3);
        for (var index = 0; index + 2 < loopXyz.Length; index += 3)
        {
            var pu = loopXyz[index] * u.Item1 + loopXyz[index + 1] * u.Item2 + loopXyz[index + 2] * u.Item3;
            var pv = loopXyz[index] * v.Item1 + loopXyz[index + 1] * v.Item2 + loopXyz[index + 2] * v.Item3;
            var candidate = new P2(pu, pv);
            // Consecutive points closer than GeometricEpsilon on both axes are collapsed, so
            // zero-length edges do not stall the ear search.
            if (points.Count > 0 && Math.Abs(candidate.X - points[^1].X) < GeometricEpsilon
                && Math.Abs(candidate.Y - points[^1].Y) < GeometricEpsilon)
                continue;
            points.Add(candidate);
        }
        // A closing vertex that repeats the first one would form a zero-length edge;
        // drop it.
        if (points.Count > 1 && Math.Abs(points[0].X - points[^1].X) < GeometricEpsilon
            && Math.Abs(points[0].Y - points[^1].Y) < GeometricEpsilon)
            points.RemoveAt(points.Count - 1);
        return points;
    }

    static void TriangulateLoop(List<P2> points, List<P2[]> triangles)
    {
        // Fewer than three distinct points give no area, and no triangle is added.
        if (points.Count < 3) return;
        // Ear tests assume counter-clockwise order, so a clockwise loop is reversed in place; the
        // projected list is owned by this call.
        if (SignedArea(points) < 0)
            points.Reverse();

        var indices = new List<int>(points.Count);
        for (var index = 0; index < points.Count; index++) indices.Add(index);

        while (indices.Count > 3)
        {
            var earPosition = FindEarPosition(points, indices);
            // If no ear is found, the triangles already emitted are kept and the rest of the loop
            // contributes no area.
            if (earPosition < 0) return;
            EmitTriangle(points, indices, earPosition, triangles);
            indices.RemoveAt(earPosition);
        }
        // Position 1 of the last three indices is the middle one, so its neighbours are the other
        // two and the whole remaining triangle is emitted.
        EmitTriangle(points, indices, 1, triangles);
    }

    static void EmitTriangle(List<P2> points, List<int> indices, int position, List<P2[]> triangles)
    {
        var count = indices.Count;
        var prev = points[indices[(position - 1 + count) % count]];
        var curr = points[indices[position]];
        var next = points[indices[(position + 1) % count]];
        // Only strictly counter-clockwise triangles are stored, so collinear leftovers are
        // discarded.
        if (Cross(prev, curr, next) > GeometricEpsilon)
            triangles.Add([prev, curr, next]);
    }

    static int FindEarPosition(List<P2> points, List<int> indices)
    {
        var n = indices.Count;
        for (var position = 0; position < n; position++)
        {
            var prev = points[indices[(position - 1 + n) % n]];
            var curr = points[indices[position]];
            var next = points[indices[(position + 1) % n]];
            // A non-positive cross product marks a reflex or straight vertex, which cannot be an
            // ear.
            if (Cross(prev, curr, next) <= GeometricEpsilon)
                continue;
            if (AnyOtherPointInTriangle(points, indices, position, prev, curr, next))
                continue;
            return position;
        }
        return -1;
    }

    static bool AnyOtherPointInTriangle(List<P2> points, List<int> indices, int earPosition, P2 a, P2 b, P2 c)
    {
        var n = indices.Count;
        var prevShared = (earPosition - 1 + n) % n;
        var nextShared = (earPosition + 1) % n;
        for (var position = 0; position < n; position++)
        {
            // The ear's own three vertices are excluded, because they would always test as inside
            // or on the triangle.
            if (position == earPosition || position == prevShared || position == nextShared)
                continue;
            if (PointInTriangle(points[indices[position]], a, b, c))
                return true;
        }
        return false;
    }

    static bool PointInTriangle(P2 p, P2 a, P2 b, P2 c)
    {
        // CCW triangles: p is in/on an edge iff its cross product with that
        // edge is non-negative (within GeometricEpsilon).
        var cross1 = Cross(a, b, p);
        var cross2 = Cross(b, c, p);
        var cross3 = Cross(c, a, p);
        // Points on an edge count as inside, so a vertex touching a candidate ear blocks it.
        return cross1 >= -GeometricEpsilon && cross2 >= -GeometricEpsilon && cross3 >= -GeometricEpsilon;
    }

    static bool TriangleBboxesOverlap(P2[] ta, P2[] tb)
    {
        (var ax0, var ay0, var ax1, var ay1) = TriangleBbox(ta);
        (var bx0, var by0, var bx1, var by1) = TriangleBbox(tb);
        // The intervals are closed, so boxes that only touch count as overlapping.
        return ax0 <= bx1 && bx0 <= ax1 && ay0 <= by1 && by0 <= ay1;
    }

    static (double minX, double minY, double maxX, double maxY) TriangleBbox(P2[] t)
    {
        var minX = Math.Min(t[0].X, Math.Min(t[1].X, t[2].X));
        var minY = Math.Min(t[0].Y, Math.Min(t[1].Y, t[2].Y));
        var maxX = Math.Max(t[0].X, Math.Max(t[1].X, t[2].X));
        var maxY = Math.Max(t[0].Y, Math.Max(t[1].Y, t[2].Y));
        return (minX, minY, maxX, maxY);
    }

    // Subject triangle clipped by each edge of the CCW clip triangle; point membership
    // tests use GeometricEpsilon.
    static double ClipArea(P2[] subject, P2[] clip)
    {
        // Clipping is done against each edge of the clip triangle in turn. The clip triangles come
        // from TriangulateLoop and are counter-clockwise, so the inside of every edge is its left
        // side.
        var poly = new List<P2>(subject);
        for (var index = 0; index < clip.Length; index++)
        {
            poly = ClipByEdge(poly, clip[index], clip[(index + 1) % clip.Length]);
            // Once nothing remains, the later edges are skipped.
            if (poly.Count == 0)
                return 0.0;
        }
        // The absolute value guards the sign, and a result with fewer than three points has no
        // area.
        return poly.Count < 3 ? 0.0 : Math.Abs(SignedArea(poly));
    }

    static List<P2> ClipByEdge(List<P2> polygon, P2 a, P2 b)
    {
        var output = new List<P2>(polygon.Count + 2);
        for (var index = 0; index < polygon.Count; index++)
        {
            var current = polygon[index];
            var next = polygon[(index + 1) % polygon.Count];
            // A point counts as inside when it lies left of or on a→b within GeometricEpsilon.
            var currentInside = Cross(a, b, current) >= -GeometricEpsilon;
            var nextInside = Cross(a, b, next) >= -GeometricEpsilon;
            if (currentInside)
                output.Add(current);
            if (currentInside != nextInside)
            {
                var dcurrent = Cross(a, b, current);
                var dnext = Cross(a, b, next);
                // This runs only when one point is inside and the other is not, so the two cross
                // values straddle -GeometricEpsilon and the denominator is positive. With values 2
                // and -2, t is 0.5, the midpoint.
                var t = dcurrent / (dcurrent - dnext);
                output.Add(new P2(current.X + t * (next.X - current.X), current.Y + t * (next.Y - current.Y)));
            }
        }
        return output;
    }

    readonly record struct P2(double X, double Y);

    static double SignedArea(IReadOnlyList<P2> polygon)
    {
        var sum = 0.0;
        for (var index = 0; index < polygon.Count; index++)
        {
            var current = polygon[index];
            var next = polygon[(index + 1) % polygon.Count];
            // Shoelace formula: the sum is twice the signed area, positive for counter-clockwise
            // order.
            sum += current.X * next.Y - next.X * current.Y;
        }
        return sum / 2.0;
    }

    static double Cross(P2 a, P2 b, P2 p)
        => (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);

    sealed class BboxAccumulator
    {
        /// <summary>
        /// Starting at infinities lets the first sample set both minimum and maximum without a
        /// special case.
        /// </summary>
        double _minX = double.PositiveInfinity, _minY = double.PositiveInfinity, _minZ = double.PositiveInfinity;
        double _maxX = double.NegativeInfinity, _maxY = double.NegativeInfinity, _maxZ = double.NegativeInfinity;
        /// <summary>
        /// Separates an empty box from a real one, because the infinite start values must never be
        /// returned.
        /// </summary>
        bool _hasAny;

        public void AddSample(double[] samples, int sampleIndex)
        {
            var index = sampleIndex * 3;
            var x = samples[index];
            var y = samples[index + 1];
            var z = samples[index + 2];
            _hasAny = true;
            _minX = Math.Min(_minX, x); _minY = Math.Min(_minY, y); _minZ = Math.Min(_minZ, z);
            _maxX = Math.Max(_maxX, x); _maxY = Math.Max(_maxY, y); _maxZ = Math.Max(_maxZ, z);
        }

        /// <summary>
        /// Layout: minimum x, y, z followed by maximum x, y, z; null when no sample was added.
        /// </summary>
        public double[]? ToArrayOrNull()
            => !_hasAny ? null : [_minX, _minY, _minZ, _maxX, _maxY, _maxZ];
    }
    }
