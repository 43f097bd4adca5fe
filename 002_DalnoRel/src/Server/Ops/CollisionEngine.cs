using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using DalnoRel.Core.Types;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Exact collision checks between two geometries: Brep, Mesh, Curve or Point, either side.
///
/// Interactive calls turn a pair outcome into an inline row; session calls turn it into the verdict
/// the cache publishes. In verdict mode a check stops at the first hit and leaves the intersection
/// primitives out.
/// </summary>
internal static class CollisionEngine
{
    private const double TransverseStepToleranceFactor = 10d;
    private const int PointDistanceDecimals = 6;

    private static InsideInput BrepInput(Brep brep) => new(
        CollisionKind.Brep,
        brep,
        RawBbox(brep.GetBoundingBox(true)),
        () => BrepSamples(brep));

    private static InsideInput MeshInput(Mesh mesh) => new(
        CollisionKind.Mesh,
        mesh,
        RawBbox(mesh.GetBoundingBox(false)),
        () => MeshSamples(mesh));

    private static InsideInput CurveInput(Curve curve) => new(
        CollisionKind.Curve,
        curve,
        RawBbox(curve.GetBoundingBox(true)),
        () => CurveSamples(curve));

    private static InsideInput PointInput(Point3d point) => new(
        CollisionKind.Point,
        null,
        RawBbox(new BoundingBox(point, point)),
        () => new[] { point });

    /// <summary>A mesh side uses its exact Brep when one is given, otherwise the mesh itself.</summary>
    private static InsideInput MeshSideInput(Mesh mesh, Brep? exact) =>
        exact is null ? MeshInput(mesh) : BrepInput(exact);

    private static InsideInput InputFor(GeometryBase geometry) => geometry switch
    {
        Brep brep => BrepInput(brep),
        Mesh mesh => MeshInput(mesh),
        Curve curve => CurveInput(curve),
        Point point => PointInput(point.Location),
        _ => throw new UnreachableException("No inside-test input for the geometry type "
            + geometry.GetType().Name + ".")
    };

    /// <summary>
    /// Sample candidates for a Brep: strided vertices, plus the 0.5 and 0.25 parameter points of
    /// strided faces. A face point only counts when it is on the face.
    /// </summary>
    private static List<Point3d> BrepSamples(Brep brep)
    {
        var samples = new List<Point3d>(24);
        var vertices = brep.Vertices;

        foreach (var index in CollisionContainmentCore.StridedSampleIndices(vertices.Count))
            samples.Add(vertices[index].Location);

        var faces = brep.Faces;
        foreach (var index in CollisionContainmentCore.StridedSampleIndices(faces.Count))
        {
            AddFaceSample(samples, faces[index], 0.5);
            AddFaceSample(samples, faces[index], 0.25);
        }

        return samples;
    }

    private static void AddFaceSample(List<Point3d> samples, BrepFace face, double fraction)
    {
        // The same fraction is used in u and v, so 0.5 gives the domain centre and 0.25 the
        // quarter point on the diagonal.
        var u = face.Domain(0).ParameterAt(fraction);
        var v = face.Domain(1).ParameterAt(fraction);
        // Parameter fractions of the face domain can land in a trimmed-away region; only points
        // that are on the face are kept, so a sample never lies off the real surface.
        if (face.IsPointOnFace(u, v) != 0)
            samples.Add(face.PointAt(u, v));
    }

    private static List<Point3d> MeshSamples(Mesh mesh)
    {
        var samples = new List<Point3d>(8);
        var vertices = mesh.Vertices;
        foreach (var index in CollisionContainmentCore.StridedSampleIndices(vertices.Count))
            samples.Add(vertices.Point3dAt(index));
        return samples;
    }

    /// <summary>
    /// Curve samples are domain parameters, so they are exactly on the curve.
    /// </summary>
    private static Point3d[] CurveSamples(Curve curve)
    {
        var domain = curve.Domain;
        // Eight parameters are requested across the full domain, so the samples lie exactly on the
        // curve with no tolerance error.
        var parameters = CollisionContainmentCore.CurveSampleParameters(domain.Min, domain.Max, 8);
        var samples = new Point3d[parameters.Length];
        for (var index = 0; index < parameters.Length; index++)
            samples[index] = curve.PointAt(parameters[index]);
        return samples;
    }

    /// <summary>
    /// Inside test for a container: a solid Brep or a closed Mesh. Anything else has no inside test
    /// and returns null. Both use Rhino's non-strict inside test; the strict phase adds a depth check.
    /// </summary>
    private static Func<Point3d, bool, bool>? InsideTest(GeometryBase container, double tol, CancellationToken ct)
    {
        switch (container)
        {
            // An open Brep or open mesh has no inside, so the switch falls through to null for it.
            case Brep brep when brep.IsSolid:
                // The loose test is passed a non-strict flag; strictness comes only from the depth
                // check in StrictByDepth.
                return StrictByDepth(p => brep.IsPointInside(p, tol, false), brep.ClosestPoint, tol, ct);
            case Mesh { IsClosed: true } mesh:
                return StrictByDepth(p => mesh.IsPointInside(p, tol, false), mesh.ClosestPoint, tol, ct);
            default:
                return null;
        }
    }

    private static Func<Point3d, bool, bool> StrictByDepth(Func<Point3d, bool> looseInside,
        Func<Point3d, Point3d> closestPoint, double tol, CancellationToken ct) => (p, strict) =>
        {
            // A cancelled test answers false, which callers read as not inside; the outcome is
            // then turned into a timeout by the cancellation checks that follow.
            if (ct.IsCancellationRequested)
                return false;

            // Rhino's inside test can accept a point on the container boundary or a hair outside
            // it. The strict phase re-checks those points: the nearest surface point must be
            // deeper than the position tolerance.
            if (strict
                && !CollisionContainmentCore.DeeperThanTolerance(SurfaceDistance(p, closestPoint(p)), tol))
                return false;

            return looseInside(p);
        };

    /// <summary>
    /// Distance from a sample point to its nearest surface point, or NaN when the closest point is
    /// not valid.
    /// </summary>
    private static double SurfaceDistance(Point3d p, Point3d closest) =>
        closest.IsValid ? p.DistanceTo(closest) : double.NaN;

    /// <summary>
    /// The containment test: finds a side buried inside the other and shapes the fully_inside
    /// outcome for it, or null when neither side is buried.
    /// </summary>
    private static PairOutcome? CheckFullyInside(InsideInput first, InsideInput second, double tol,
        int lengthDecimals, DetailMode mode, CancellationToken ct)
    {
        var buried = FindBuried(first, second, tol, mode, ct);
        return CollisionContainmentCore.InsideOutcome(buried,
            side => FullyInsideOutcome(side, side == PairInput.First ? first : second,
                tol, lengthDecimals, mode),
            ct);
    }

    private static PairInput? FindBuried(InsideInput first, InsideInput second,
        double tol, DetailMode mode, CancellationToken ct) =>
        CollisionContainmentCore.FindBuried(first.Box, second.Box, tol,
            () => IsFullyInside(first, second, tol, mode, ct),
            () => IsFullyInside(second, first, tol, mode, ct));

    /// <summary>
    /// Whether inner sits clearly inside container. Only a Brep or Mesh can be a container; one
    /// without an inside test (an open container) is logged as skipped and settles false.
    /// </summary>
    private static bool IsFullyInside(InsideInput inner, InsideInput container,
        double tol, DetailMode mode, CancellationToken ct)
    {
        // Only a Brep or Mesh can hold another part; a point or curve container, or a side without
        // geometry, settles false without a log entry.
        if (container.Kind is not (CollisionKind.Brep or CollisionKind.Mesh) || container.Geometry is null)
            return false;

        var inside = InsideTest(container.Geometry, tol, ct);
        if (inside is null)
        {
            LogOpenContainerSkipped(inner.Kind, container.Kind);
            return false;
        }

        var samples = inner.Samples();
        // A single sample outside the container is enough to reject the whole part.
        if (!CollisionContainmentCore.SamplesContained(samples, inside))
            return false;

        LogFullyInside(inner.Kind, container.Kind, samples.Count, mode);
        return true;
    }

    /// <summary>
    /// Whether inner sits fully inside container: its bbox lies within the container's, its samples
    /// pass the inside test, and a curve has no transverse crossing through the container.
    /// </summary>
    internal static bool IsPartFullyInside(GeometryBase inner, GeometryBase container,
        double tol, int lengthDecimals, CancellationToken ct)
    {
        var innerInput = InputFor(inner);
        var containerInput = InputFor(container);
        // The bbox test runs first because it is cheap and rejects most pairs before any samples
        // are built or inside tests run.
        if (!CollisionContainmentCore.BboxWithin(innerInput.Box, containerInput.Box, tol))
            return false;
        if (!IsFullyInside(innerInput, containerInput, tol, DetailMode.Full, ct))
            return false;
        // A non-curve inner is done once its samples are inside. A curve must also survive the
        // crossing pass: a transverse crossing yields a row without FullyContained, which makes
        // this false.
        return inner is not Curve curve
            || BuriedCurveOutcome(innerInput, curve, container, tol, lengthDecimals, DetailMode.Full, ct)
                .FullyContained.HasValue;
    }

    /// <summary>
    /// The single fully_inside output shaping. The inner's closed volume and bbox are measured
    /// lazily; a point inner has no geometry and no measurement.
    /// </summary>
    private static PairOutcome FullyInsideOutcome(PairInput buried, InsideInput inner, double tol,
        int lengthDecimals, DetailMode mode) => CollisionContainmentCore.FullyInsideOutcome(buried,
            inner.Kind, mode,
            () => inner.Geometry is { } geometry
                ? new InnerSolid(ClosedVolume(geometry), BboxFromBoundingBox(geometry.GetBoundingBox(true)))
                : null,
            tol, lengthDecimals, Log.Warn);

    /// <summary>The absolute closed volume of a solid Brep or closed Mesh, or null when there is none.</summary>
    private static double? ClosedVolume(GeometryBase geometry) => geometry switch
    {
        Brep { IsSolid: true } brep => AbsoluteVolume(brep),
        Mesh { IsClosed: true } mesh => AbsoluteVolume(mesh),
        _ => null
    };

    /// <summary>
    /// A buried curve is damaged by a transverse crossing of its container. In full mode the
    /// crossings are recovered from the Brep or Mesh intersect pass.
    /// </summary>
    private static PairOutcome BuriedCurveOutcome(InsideInput curveInput, Curve curve, GeometryBase container,
        double tol, int lengthDecimals, DetailMode mode, CancellationToken ct) =>
        CollisionContainmentCore.BuriedCurveOrder(mode,
            () => FullyInsideOutcome(PairInput.First, curveInput, tol, lengthDecimals, mode),
            () => container switch
            {
                Brep brep => BuriedCurveBrepFull(curveInput, curve, brep, tol, lengthDecimals, ct),
                Mesh mesh => BuriedCurveMeshFull(curveInput, curve, mesh, tol, lengthDecimals, ct),
                _ => throw new UnreachableException("No crossing check for a curve buried in a "
                    + container.GetType().Name + ".")
            },
            ct);

    /// <summary>
    /// A buried curve stays fully_inside unless one of its crossings is transverse. One transverse
    /// crossing turns the outcome into the crossing row.
    /// </summary>
    private static PairOutcome BuriedCurveFullOutcome(InsideInput curveInput, Curve curve,
        IReadOnlyList<Point3d> crossings, GeometryBase container, double tol, int lengthDecimals,
        Func<PairOutcome> crossingRow, CancellationToken ct)
    {
        // With no crossings the transverse check is skipped entirely; the cancellation check below
        // still runs, because the crossing walk itself stops early on cancellation and would
        // otherwise look like a clean pass.
        var transverse = crossings.Count > 0
            && HasTransverseCrossing(curve, crossings, container, tol, ct);
        // Cancellation is checked after the crossing walk since a cancelled inside test returns
        // false, which the walk would read as an outside probe.
        if (ct.IsCancellationRequested)
            return new PairOutcome { Timeout = true };
        if (!transverse)
            return FullyInsideOutcome(PairInput.First, curveInput, tol, lengthDecimals, DetailMode.Full);

        CollisionEngine.LogFullyInsideDropped("transverse_crossing", 1);
        return crossingRow();
    }

    /// <summary>
    /// The buried crossing pass failed: no proof that the curve stays inside, so the pair is
    /// intersect.
    /// </summary>
    private static PairOutcome BuriedCurveCrossingCheckFailed()
    {
        CollisionEngine.LogFullyInsideDropped("crossing_failed", 1);
        return new PairOutcome { Intersects = true };
    }

    /// <summary>
    /// Each crossing is located on the curve by its closest-point parameter and probed at lengths
    /// around it. A probe point outside the container, or a crossing that cannot be located, counts
    /// as a transverse crossing.
    /// </summary>
    private static bool HasTransverseCrossing(Curve curve, IReadOnlyList<Point3d> crossings,
        GeometryBase container, double tol, CancellationToken ct)
    {
        // The curve only reaches this check after its container passed the inside test, so a
        // missing test here means the calling order was broken.
        var inner = InsideTest(container, tol, ct)
            ?? throw new UnreachableException("A buried curve has an open container.");
        var totalLength = curve.GetLength();
        // The probe step is ten position tolerances, so probes land clear of the tolerance band
        // around the crossing itself; with tol 0.01 the probes sit near 0.1 along the curve on
        // each side.
        var stepTolerance = CollisionEngine.TransverseStepToleranceFactor * tol;
        foreach (var point in crossings)
        {
            // A crossing that cannot be projected onto the curve cannot be proven harmless, so it
            // settles the whole check as transverse at once.
            if (!curve.ClosestPoint(point, out var crossingT))
                return true; // no curve position for the crossing -> conservative intersect

            // The crossing is turned into an arc length from the domain start because the probes
            // are placed by length, not by parameter; parameter spacing is uneven on most curves.
            var crossingLength = curve.GetLength(new Interval(curve.Domain.Min, crossingT));
            var probeLengths = CollisionContainmentCore.TransverseProbeLengths(
                crossingLength, stepTolerance, totalLength, curve.IsClosed);
            foreach (var step in probeLengths)
            {
                // A probe length that has no parameter is treated like an outside probe, keeping
                // the result conservative.
                if (!curve.LengthParameter(step, out var t))
                    return true;
                // Probes use the non-strict inside test: a probe just on the boundary still counts
                // as inside, so only a point clearly outside marks the crossing transverse.
                if (!inner(curve.PointAt(t), false))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Crossing events of a Curve/Brep result: every point, plus the start and end point of every
    /// overlap curve.
    /// </summary>
    private static List<Point3d> CrossingEvents(Curve[] overlaps, Point3d[] points)
    {
        var events = new List<Point3d>(points.Length + 2 * overlaps.Length);
        events.AddRange(points);
        foreach (var overlap in overlaps)
        {
            events.Add(overlap.PointAtStart);
            events.Add(overlap.PointAtEnd);
        }

        return events;
    }

    private static double[]? RawBbox(BoundingBox bb) => bb.IsValid
        ? [bb.Min.X, bb.Min.Y, bb.Min.Z, bb.Max.X, bb.Max.Y, bb.Max.Z]
        : null;

    private static string ModeName(DetailMode mode) => mode == DetailMode.Full ? "full" : "verdict";

    private static void LogFullyInside(CollisionKind innerKind, CollisionKind containerKind,
        int sampleCount, DetailMode mode) => Log.Debug(new PluginLogEvent("COLLISION_FULLY_INSIDE",
        new Dictionary<string, object?>
        {
            ["inner_kind"] = CollisionShaping.KindName(innerKind),
            ["container_kind"] = CollisionShaping.KindName(containerKind),
            ["sample_count"] = sampleCount,
            ["mode"] = ModeName(mode)
        }));

    private static void LogOpenContainerSkipped(CollisionKind innerKind, CollisionKind containerKind) =>
        Log.Debug(new PluginLogEvent("COLLISION_OPEN_CONTAINER_SKIPPED",
            new Dictionary<string, object?>
        {
            ["inner_kind"] = CollisionShaping.KindName(innerKind),
            ["container_kind"] = CollisionShaping.KindName(containerKind)
        }));

    internal static void LogFullyInsideDropped(string reason, int partCount) =>
        Log.Debug(new PluginLogEvent("COLLISION_FULLY_INSIDE_DROPPED",
            new Dictionary<string, object?>
        {
            ["reason"] = reason,
            ["part_count"] = partCount
        }));

    /// <summary>
    /// Brep x Brep: the containment test first, then the intersect call. Brep intersection curves
    /// are exact.
    /// </summary>
    internal static PairOutcome CheckBrepBrep(Brep brepA, Brep brepB, double tol, int lengthDecimals,
        DetailMode mode, CancellationToken ct) => CollisionEngineCore.InsideTestFirst(
            () => CheckFullyInside(BrepInput(brepA), BrepInput(brepB), tol, lengthDecimals, mode, ct),
            () => IntersectBrepBrep(brepA, brepB, tol, lengthDecimals, mode));

    private static PairOutcome IntersectBrepBrep(Brep brepA, Brep brepB, double tol, int lengthDecimals,
        DetailMode mode)
    {
        // The success flag and the result arrays are handed on separately so that a failed call
        // with partial results can still be told apart from a clean miss.
        var success = Intersection.BrepBrep(brepA, brepB, tol, out var allCurves, out var points);
        try
        {
            var curves = allCurves ?? [];
            var pointCount = points?.Length ?? 0;
            return CollisionEngineCore.IntersectorCallOutcome(success, curves.Length, pointCount,
                () => mode == DetailMode.Verdict
                    ? BuildBrepBrepVerdictOutcome(brepA, brepB, tol, curves, pointCount)
                    : BuildBrepBrepFullOutcome(brepA, brepB, tol, lengthDecimals, curves, points));
        }
        finally
        {
            // The intersection curves are owned by this call and are disposed here whatever
            // happens while shaping the outcome.
            DisposeAll(allCurves);
        }
    }

    /// <summary>
    /// The verdict shape of a raw Brep x Brep result: only the contact type classification reaches
    /// the caller.
    /// </summary>
    private static PairOutcome BuildBrepBrepVerdictOutcome(Brep brepA, Brep brepB, double tol,
        Curve[] curves, int pointCount)
    {
        // Curves lying in a shared contact plane are split off so that face contact can be told
        // apart from real penetration in the contact type.
        var split = ContactPlaneFilter.FilterBrepCurves(curves, brepA, brepB, tol);
        var removed = curves.Length - split.KeptIndices.Count;
        return new PairOutcome
        {
            Intersects = true,
            ContactType = CollisionShaping.ClassifyContactType(
                hasVolume: false, keptCount: split.KeptIndices.Count, droppedCount: removed,
                keptInZeroAreaSharedPlane: split.KeptInZeroAreaSharedPlane,
                hasContactPlane: split.ContactPlanes.Count > 0, pointCount)
        };
    }

    private static PairOutcome BuildBrepBrepFullOutcome(Brep brepA, Brep brepB, double tol, int lengthDecimals,
        Curve[] allCurves, Point3d[] points)
    {
        var split = ContactPlaneFilter.FilterBrepCurves(allCurves, brepA, brepB, tol);
        // The kept list may hold new split pieces as well as original curves, which is why the
        // finally block disposes only the pieces that are not originals.
        var keptCurves = ContactPlaneFilter.MaterializeKeptCurves(allCurves, split);
        try
        {
            var enrichment = new Dictionary<string, object?>();
            if (keptCurves.Count > 0)
            {
                enrichment["intersection_curve_count"] = keptCurves.Count;
                enrichment["intersection_curves"] = CollisionShaping.CapSummaries(ExtractCurveSummaries(keptCurves, lengthDecimals));
            }

            var pointCount = points?.Length ?? 0;
            if (pointCount > 0)
                enrichment["intersection_point_count"] = pointCount;

            // Boolean volumes are measured only in full mode, because the boolean intersection is
            // far slower than the intersect call.
            var booleanVolumes = ComputeBooleanVolumes(brepA, brepB, tol);
            CollisionEngineCore.AttachBooleanVolumeFields(enrichment, booleanVolumes, lengthDecimals);

            var regionBbox = CollisionEngineCore.ApplyFilteredContact(enrichment, "Brep x Brep",
                split, allCurves.Length,
                new CollisionEngineCore.FilteredEvidence(keptCurves.Count, booleanVolumes.HasVolume, pointCount),
                booleanVolumes.SolidBbox ?? RegionBboxFromPrimitives(keptCurves, points),
                Log.Debug);

            return new PairOutcome { Intersects = true, Enrichment = enrichment, RegionBbox = regionBbox };
        }
        finally
        {
            DisposeSplitPieces(keptCurves, allCurves);
        }
    }

    /// <summary>
    /// Disposes only the split pieces the filters made during this call: the kept list may still
    /// reference the original curve instances, which the caller owns.
    /// </summary>
    private static void DisposeSplitPieces(IReadOnlyList<Curve> kept, Curve[] originals)
    {
        foreach (var piece in kept)
        {
            // Reference equality against the originals keeps curves owned by the caller from being
            // disposed twice.
            if (!Array.Exists(originals, original => ReferenceEquals(original, piece)))
                piece.Dispose();
        }
    }

    private static void DisposeAll(Curve[]? curves)
    {
        if (curves is null) return;
        foreach (var curve in curves)
        {
            if (curve is null) continue;
            curve.Dispose();
        }
    }

    private static CollisionEngineCore.BooleanVolumeResult ComputeBooleanVolumes(Brep brepA, Brep brepB, double tol)
    {
        var empty = new CollisionEngineCore.BooleanVolumeResult();
        // An open Brep has no volume to intersect, so both sides must be solid before the boolean
        // is tried.
        if (!brepA.IsSolid || !brepB.IsSolid) return empty;

        var regions = Brep.CreateBooleanIntersection(brepA, brepB, tol);
        if (regions is null || regions.Length == 0) return empty;

        var entries = new CollisionEngineCore.BooleanRegion?[regions.Length];
        var unionBbox = BoundingBox.Empty;
        try
        {
            for (var index = 0; index < regions.Length; index++)
            {
                // A null region is skipped; its slot in entries stays null and it adds nothing to
                // the union bbox.
                if (MeasureRegion(regions[index]) is not var (region, bbox)) continue;
                entries[index] = region;
                unionBbox.Union(bbox);
            }

            return CollisionEngineCore.DecideBooleanVolumes(entries, tol,
                unionBbox.IsValid ? BboxFromBoundingBox(unionBbox) : null,
                () => Math.Min(AbsoluteVolume(brepA), AbsoluteVolume(brepB)),
                Log.Warn);
        }
        finally
        {
            // The boolean regions are created here and disposed whatever the decision outcome.
            foreach (var region in regions)
            {
                if (region is null) continue;
                region.Dispose();
            }
        }
    }

    /// <summary>
    /// Measures a boolean intersection region: its absolute volume, whether that volume is non
    /// finite, its bbox and its area on demand. Null when the region is null.
    /// </summary>
    internal static (CollisionEngineCore.BooleanRegion Region, BoundingBox Bbox)? MeasureRegion(Brep? brep)
    {
        if (brep is null) return null;
        using var mass = VolumeMassProperties.Compute(brep);
        var bbox = brep.GetBoundingBox(true);
        var region = new CollisionEngineCore.BooleanRegion(
            Math.Abs(WireNumeric.FiniteOr(mass?.Volume, 0.0)),
            VolumeNonFinite: mass is not null && !double.IsFinite(mass.Volume),
            bbox.IsValid ? BboxFromBoundingBox(bbox) : null,
            Area: () => RegionArea(brep));
        return (region, bbox);
    }

    /// <summary>Absolute area of a measured region.</summary>
    private static double RegionArea(Brep brep) => Math.Abs(WireNumeric.FiniteOr(brep.GetArea(), 0.0));

    private static double AbsoluteVolume(Brep brep)
    {
        using var mass = VolumeMassProperties.Compute(brep);
        return Math.Abs(WireNumeric.FiniteOr(mass?.Volume, 0.0));
    }

    private static double AbsoluteVolume(Mesh mesh)
    {
        using var mass = VolumeMassProperties.Compute(mesh);
        return Math.Abs(WireNumeric.FiniteOr(mass?.Volume, 0.0));
    }

    /// <summary>
    /// Mesh x Mesh: the containment test first, using the exact Breps when given. Verdict mode then
    /// runs a clash search; full mode runs the mesh intersection and falls back to a clash search
    /// when it returns no polylines. No progress callback is attached.
    /// </summary>
    internal static PairOutcome CheckMeshMesh(Mesh meshA, Mesh meshB, double tol, int lengthDecimals,
        DetailMode mode, CancellationToken ct, Brep? exactA = null, Brep? exactB = null) =>
        CollisionEngineCore.InsideTestFirst(
            () => CheckFullyInside(MeshSideInput(meshA, exactA), MeshSideInput(meshB, exactB),
                tol, lengthDecimals, mode, ct),
            () => mode == DetailMode.Verdict
                ? CheckMeshMeshVerdict(meshA, meshB, tol)
                : CheckMeshMeshFull(meshA, meshB, tol, lengthDecimals, ct));

    private static PairOutcome CheckMeshMeshVerdict(Mesh meshA, Mesh meshB, double tol) =>
        MeshClash.Search(meshA, meshB, tol, 1) is [_, ..]
            ? new PairOutcome { Intersects = true }
            : default;

    private static PairOutcome CheckMeshMeshFull(Mesh meshA, Mesh meshB, double tol, int lengthDecimals,
        CancellationToken ct)
    {
        // The mesh intersection is the expensive call, so cancellation is checked both before it
        // and after it.
        if (ct.IsCancellationRequested)
            return new PairOutcome { Timeout = true };

        var stopwatch = Stopwatch.StartNew();
        // The cancellation token is passed into the intersection so a long call can stop early;
        // the recheck afterwards turns that into a timeout.
        var success = Intersection.MeshMesh([meshA, meshB], tol,
            out var polylines, true, out var overlaps, false, out _, null, ct, null);
        stopwatch.Stop();

        if (ct.IsCancellationRequested)
        {
            LogMeshMeshTimeout(stopwatch.ElapsedMilliseconds);
            return new PairOutcome { Timeout = true };
        }

        if (!success)
            return CheckMeshMeshAfterFailedCall(meshA, meshB, tol);

        // Intersection polylines and overlap polylines are merged, so an overlap-only result still
        // counts as a hit.
        var combined = (polylines ?? []).Concat(overlaps ?? []).ToArray();
        if (combined.Length == 0)
            return CheckMeshMeshProximityFallback(meshA, meshB, tol);

        return BuildMeshMeshFullOutcome(meshA, meshB, tol, lengthDecimals, combined);
    }

    /// <summary>
    /// A failed call means processing failed, not that the pair is clear: a clash search that still
    /// finds a clash makes the pair intersect, otherwise it is failed.
    /// </summary>
    private static PairOutcome CheckMeshMeshAfterFailedCall(Mesh meshA, Mesh meshB, double tol) =>
        MeshClash.Search(meshA, meshB, tol, 1) is [_, ..]
            ? new PairOutcome { Intersects = true }
            : new PairOutcome { Failed = true };

    private static PairOutcome CheckMeshMeshProximityFallback(Mesh meshA, Mesh meshB, double tol)
    {
        var clashes = MeshClash.Search(meshA, meshB, tol, 1);
        if (clashes is null || clashes.Length == 0)
            return default;

        return BuildMeshProximityOutcome(meshA, meshB, tol);
    }

    /// <summary>
    /// A clash without intersection polylines: the pair intersects, and a shared contact plane
    /// marks it face_touch.
    /// </summary>
    private static PairOutcome BuildMeshProximityOutcome(Mesh meshA, Mesh meshB, double tol)
    {
        // No polylines are passed in; only the contact planes between the meshes are wanted here.
        var split = ContactPlaneFilter.FilterMeshPolylines([], meshA, meshB, tol);
        Dictionary<string, object?>? enrichment = split.ContactPlanes.Count > 0
            ? new Dictionary<string, object?> { ["contact_type"] = "face_touch" }
            : null;
        return new PairOutcome { Intersects = true, Enrichment = enrichment };
    }

    private static PairOutcome BuildMeshMeshFullOutcome(Mesh meshA, Mesh meshB, double tol,
        int lengthDecimals, Polyline[] polylines)
    {
        var split = ContactPlaneFilter.FilterMeshPolylines(polylines, meshA, meshB, tol);
        var keptPolylines = ContactPlaneFilter.MaterializeKeptPolylines(polylines, split);

        var enrichment = new Dictionary<string, object?>();
        double[]? regionBbox = null;
        if (keptPolylines.Count > 0)
        {
            enrichment["intersection_polyline_count"] = keptPolylines.Count;
            enrichment["intersection_polylines"] = CollisionShaping.CapSummaries(ExtractPolylineSummaries(keptPolylines, lengthDecimals));
            AttachMeshRegionCount(enrichment, keptPolylines, tol);
            regionBbox = RegionBboxFromPolylines(keptPolylines);
        }

        var regionBboxOut = CollisionEngineCore.ApplyFilteredContact(enrichment, "Mesh x Mesh", split,
            polylines.Length, new CollisionEngineCore.FilteredEvidence(keptPolylines.Count, false, 0),
            regionBbox, Log.Debug);

        return new PairOutcome { Intersects = true, Enrichment = enrichment, RegionBbox = regionBboxOut };
    }

    /// <summary>
    /// One count per contact area, not per result polyline: the kept polylines' bboxes are
    /// clustered, and more than one cluster is reported as region_count.
    /// </summary>
    private static void AttachMeshRegionCount(
        Dictionary<string, object?> enrichment, IReadOnlyList<Polyline> kept, double tol)
    {
        var candidateBboxes = new List<double[]>(kept.Count);
        foreach (var polyline in kept)
        {
            var bb = polyline.BoundingBox;
            candidateBboxes.Add([bb.Min.X, bb.Min.Y, bb.Min.Z, bb.Max.X, bb.Max.Y, bb.Max.Z]);
        }

        var regionCount = CollisionShaping.CountBboxClusters(candidateBboxes,
            CollisionEngine.TransverseStepToleranceFactor * tol);
        // A single region is the default and is left out of the row.
        if (regionCount > 1)
            enrichment["region_count"] = regionCount;
    }

    private static void LogMeshMeshTimeout(long elapsedMs) => Log.Warn(new PluginLogEvent(
        "MESH_MESH_TIMEOUT",
        new Dictionary<string, object?> { ["pair_type"] = "Mesh x Mesh", ["elapsed_ms"] = elapsedMs }));

    /// <summary>
    /// Curve x Brep: a curve buried in the Brep is checked for transverse crossings; otherwise the
    /// intersect call decides.
    /// </summary>
    internal static PairOutcome CheckCurveBrep(Curve curve, Brep brep, double tol, int lengthDecimals,
        DetailMode mode, CancellationToken ct)
    {
        var curveInput = CurveInput(curve);
        return CollisionEngineCore.InsideTestFirst(
            () => CollisionContainmentCore.InsideOutcome(FindBuried(curveInput, BrepInput(brep), tol, mode, ct),
                _ => BuriedCurveOutcome(curveInput, curve, brep, tol, lengthDecimals, mode, ct), ct),
            () => IntersectCurveBrep(curve, brep, tol, lengthDecimals, mode));
    }

    private static PairOutcome IntersectCurveBrep(Curve curve, Brep brep, double tol, int lengthDecimals,
        DetailMode mode)
    {
        var success = Intersection.CurveBrep(curve, brep, tol, out var allOverlaps, out var allPoints);
        try
        {
            var overlaps = allOverlaps ?? [];
            var points = allPoints ?? [];
            return CollisionEngineCore.IntersectorCallOutcome(success, overlaps.Length, points.Length,
                () => mode == DetailMode.Verdict
                    ? new PairOutcome { Intersects = true }
                    : BuildCurveBrepFullOutcome(overlaps, points, lengthDecimals));
        }
        finally
        {
            DisposeAll(allOverlaps);
        }
    }

    /// <summary>
    /// A buried curve's crossings come from the Curve/Brep call. A failed call is conservative: a
    /// call failure is no proof that the curve stays inside, so the pair intersects.
    /// </summary>
    private static PairOutcome BuriedCurveBrepFull(InsideInput curveInput, Curve curve, Brep brep,
        double tol, int lengthDecimals, CancellationToken ct)
    {
        var success = Intersection.CurveBrep(curve, brep, tol, out var allOverlaps, out var allPoints);
        try
        {
            if (!success)
                return BuriedCurveCrossingCheckFailed();

            var overlaps = allOverlaps ?? [];
            var points = allPoints ?? [];
            return BuriedCurveFullOutcome(curveInput, curve, CrossingEvents(overlaps, points), brep, tol, lengthDecimals,
                () => BuildCurveBrepFullOutcome(overlaps, points, lengthDecimals), ct);
        }
        finally
        {
            DisposeAll(allOverlaps);
        }
    }

    private static PairOutcome BuildCurveBrepFullOutcome(Curve[] overlaps, Point3d[] points, int lengthDecimals)
    {
        var enrichment = new Dictionary<string, object?>();
        if (overlaps.Length > 0)
        {
            enrichment["overlap_curve_count"] = overlaps.Length;
            enrichment["intersection_curves"] = CollisionShaping.CapSummaries(
                ExtractCurveSummaries(overlaps, lengthDecimals));
        }

        if (points.Length > 0)
            enrichment["intersection_point_count"] = points.Length;

        var regionBbox = RegionBboxFromPrimitives(overlaps, points);
        return new PairOutcome { Intersects = true, Enrichment = enrichment, RegionBbox = regionBbox };
    }

    /// <summary>
    /// Curve x Curve: counts crossing and overlap events. The region covers each event's point, and
    /// an overlap's end point too.
    /// </summary>
    internal static PairOutcome CheckCurveCurve(Curve curveA, Curve curveB, double tol, DetailMode mode)
    {
        using var events = Intersection.CurveCurve(curveA, curveB, tol, tol);
        if (events is null || events.Count == 0)
            return default;

        if (mode == DetailMode.Verdict)
            return new PairOutcome { Intersects = true };

        var overlapCount = CountOverlaps(events);
        var crossingCount = events.Count - overlapCount;

        var enrichment = new Dictionary<string, object?>();
        if (crossingCount > 0)
            enrichment["crossing_count"] = crossingCount;
        if (overlapCount > 0)
            enrichment["overlap_count"] = overlapCount;

        var regionBbox = RegionBboxFromCurveEvents(events);
        return new PairOutcome { Intersects = true, Enrichment = enrichment, RegionBbox = regionBbox };
    }

    private static int CountOverlaps(CurveIntersections events)
    {
        var count = 0;
        for (var index = 0; index < events.Count; index++)
            if (events[index].IsOverlap)
                count++;

        return count;
    }

    /// <summary>
    /// Curve x Mesh: a curve buried in the mesh is checked for transverse crossings; otherwise the
    /// curve is converted to a polyline and its segments are tested against the mesh faces.
    /// </summary>
    internal static PairOutcome CheckCurveMesh(Curve curve, Mesh mesh, double tol, int lengthDecimals, DetailMode mode, CancellationToken ct)
    {
        var curveInput = CurveInput(curve);
        return CollisionEngineCore.InsideTestFirst(
            () => CollisionContainmentCore.InsideOutcome(FindBuried(curveInput, MeshInput(mesh), tol, mode, ct),
                _ => BuriedCurveOutcome(curveInput, curve, mesh, tol, lengthDecimals, mode, ct), ct),
            () => IntersectCurveMesh(curve, mesh, tol, mode));
    }

    private static PairOutcome IntersectCurveMesh(Curve curve, Mesh mesh, double tol, DetailMode mode)
    {
        // A curve without a usable polyline goes as failed_conversion to_polyline.
        var pl = SegmentPolyline(curve, tol);
        // A curve that cannot be segmented is reported as a failed conversion of the first input,
        // not as a clear pair.
        if (pl is null)
            return new PairOutcome { FailedConversion = new FailedConversion(PairInput.First, "to_polyline") };

        using var faceTree = RTree.CreateMeshFaceTree(mesh);
        if (faceTree is null)
            return new PairOutcome { Failed = true };

        return mode == DetailMode.Verdict
            ? CheckCurveMeshVerdict(pl, mesh, faceTree, tol)
            : CurveMeshFullOutcome(CollectCurveMeshHits(pl, mesh, faceTree, tol));
    }

    /// <summary>
    /// A buried curve's crossings come from the polyline segment pass. A failed conversion or face
    /// tree is treated as an intersection.
    /// </summary>
    private static PairOutcome BuriedCurveMeshFull(InsideInput curveInput, Curve curve, Mesh mesh,
        double tol, int lengthDecimals, CancellationToken ct)
    {
        var pl = SegmentPolyline(curve, tol);
        // In the buried path a failed conversion or face tree cannot show that the curve stays
        // inside, so it falls to intersect rather than fully_inside.
        if (pl is null)
            return BuriedCurveCrossingCheckFailed();

        using var faceTree = RTree.CreateMeshFaceTree(mesh);
        if (faceTree is null)
            return BuriedCurveCrossingCheckFailed();

        var hits = CollectCurveMeshHits(pl, mesh, faceTree, tol);
        return BuriedCurveFullOutcome(curveInput, curve, hits.Crossings, mesh, tol, lengthDecimals,
            () => CurveMeshFullOutcome(hits), ct);
    }

    /// <summary>
    /// The curve as a polyline within the position tolerance and a one degree angle tolerance, or
    /// null when the conversion fails or yields fewer than two points.
    /// </summary>
    private static Polyline? SegmentPolyline(Curve curve, double tol)
    {
        using var polylineCurve = curve.ToPolyline(tol, Math.PI / 180.0, 0.0, 0.0);
        var pl = polylineCurve?.ToPolyline();
        return pl is null || pl.Count < 2 ? null : pl;
    }

    private static PairOutcome CheckCurveMeshVerdict(Polyline pl, Mesh mesh, RTree faceTree, double tol)
    {
        for (var segment = 0; segment < pl.Count - 1; segment++)
        {
            if (SegmentWithinTolerance(faceTree, mesh, new Line(pl[segment], pl[segment + 1]), tol, out _))
                return new PairOutcome { Intersects = true };
        }

        return default;
    }

    /// <summary>
    /// Walks the polyline segments: a mesh/line hit adds its crossing points, a segment that misses
    /// but comes within tolerance of a face adds its nearest point.
    /// </summary>
    private static CollisionEngine.CurveMeshHits CollectCurveMeshHits(Polyline pl, Mesh mesh, RTree faceTree, double tol)
    {
        var hits = new CollisionEngine.CurveMeshHits([], []);
        for (var segment = 0; segment < pl.Count - 1; segment++)
        {
            var inner = new Line(pl[segment], pl[segment + 1]);
            // Segments that pierce a face give exact crossing points; only segments that miss are
            // tested for near contact, so a point is not counted twice.
            var hit = Intersection.MeshLine(mesh, inner, out _);
            if (hit is { Length: > 0 })
            {
                hits.Crossings.AddRange(hit);
            }
            else
            {
                if (SegmentWithinTolerance(faceTree, mesh, inner, tol, out var near))
                {
                    hits.NearPoints.Add(near);
                }
            }
        }

        return hits;
    }

    private static PairOutcome CurveMeshFullOutcome(CollisionEngine.CurveMeshHits hits)
    {
        if (hits.Crossings.Count == 0 && hits.NearPoints.Count == 0)
            return default;

        var enrichment = new Dictionary<string, object?>();
        if (hits.Crossings.Count > 0)
        {
            enrichment["hit_count"] = hits.Crossings.Count;
        }

        var points = new List<Point3d>(hits.Crossings.Count + hits.NearPoints.Count);
        points.AddRange(hits.Crossings);
        points.AddRange(hits.NearPoints);
        var regionBbox = RegionBboxFromPointList(points);
        return new PairOutcome { Intersects = true, Enrichment = enrichment, RegionBbox = regionBbox };
    }

    /// <summary>
    /// Whether a segment comes within tolerance of a mesh face. The candidate faces come from a tree
    /// search over the segment's box inflated by tol; near is the segment point at the first face
    /// found within tolerance.
    /// </summary>
    private static bool SegmentWithinTolerance(RTree faceTree, Mesh mesh, Line segment, double tol,
        out Point3d near)
    {
        var bbox = segment.BoundingBox;
        // The search box is inflated by tol so faces within tolerance but outside the bare segment
        // box are still candidates.
        bbox.Inflate(tol);

        var p0 = ToVec3(segment.From);
        var p1 = ToVec3(segment.To);
        var tolSquared = tol * tol;

        var found = false;
        var nearT = 0.0;
        faceTree.Search(bbox, (_, eventArgs) =>
        {
            if (!FaceWithin(mesh, eventArgs.Id, p0, p1, tolSquared, out var t))
                return;

            found = true;
            nearT = t;
            // The search stops at the first face within tolerance; near is that face's point, not
            // necessarily the closest one overall.
            eventArgs.Cancel = true;
        });

        // When nothing is found near falls back to the segment start; callers use it only when the
        // method returns true.
        near = segment.PointAt(nearT);
        return found;
    }

    /// <summary>Whether a triangle or quad face comes within the squared tolerance of a segment; segmentT is the nearest parameter.</summary>
    private static bool FaceWithin(Mesh mesh, int faceIndex, Vec3 p0, Vec3 p1, double tolSquared, out double segmentT)
    {
        var face = mesh.Faces[faceIndex];
        var vertices = mesh.Vertices;
        var p = ToVec3(vertices.Point3dAt(face.A));
        var pb = ToVec3(vertices.Point3dAt(face.B));
        var pc = ToVec3(vertices.Point3dAt(face.C));
        var result = SegmentTriangleDistance.DistanceSquared(p0, p1, p, pb, pc, out segmentT);

        // Distances are compared squared to avoid a square root per face; with tol 0.01 the bound
        // is 0.0001.
        if (result <= tolSquared)
            return true;

        if (!face.IsQuad)
            return false;

        // A quad is tested as a second triangle A, C, D, which together with A, B, C covers the
        // whole face.
        var dSq = SegmentTriangleDistance.DistanceSquared(p0, p1, p, pc, ToVec3(vertices.Point3dAt(face.D)), out segmentT);
        return dSq <= tolSquared;
    }

    private static Vec3 ToVec3(Point3d p) => new(p.X, p.Y, p.Z);

    /// <summary>
    /// Point x Brep: a point inside the Brep is fully_inside; otherwise the closest point distance
    /// decides.
    /// </summary>
    internal static PairOutcome CheckPointBrep(Point3d pt, Brep brep, double tol, int lengthDecimals, DetailMode mode, CancellationToken ct) =>
        CollisionEngineCore.InsideTestFirst(
            () => CheckFullyInside(PointInput(pt), BrepInput(brep), tol, lengthDecimals, mode, ct),
            () =>
            {
                var closest = brep.ClosestPoint(pt);
                return closest.IsValid
                    ? PointDistanceOutcome(pt.DistanceTo(closest), tol)
                    : ClosestPointFailed();
            });

    internal static PairOutcome CheckPointMesh(Point3d pt, Mesh mesh, double tol, int lengthDecimals, DetailMode mode, CancellationToken ct) =>
        CollisionEngineCore.InsideTestFirst(
            () => CheckFullyInside(PointInput(pt), MeshInput(mesh), tol, lengthDecimals, mode, ct),
            () =>
            {
                var closest = mesh.ClosestPoint(pt);
                return closest.IsValid
                    ? PointDistanceOutcome(pt.DistanceTo(closest), tol)
                    : ClosestPointFailed();
            });

    internal static PairOutcome CheckPointCurve(Point3d pt, Curve curve, double tol)
    {
        if (!curve.ClosestPoint(pt, out var t))
            return ClosestPointFailed();

        return PointDistanceOutcome(pt.DistanceTo(curve.PointAt(t)), tol);
    }

    /// <summary>
    /// A closest point or distance that could not be computed is a failed pair, not a clear one.
    /// </summary>
    private static PairOutcome ClosestPointFailed() => new() { Failed = true };

    internal static PairOutcome CheckPointPoint(Point3d ptA, Point3d ptB, double tol)
    {
        var distance = ptA.DistanceTo(ptB);
        return PointDistanceOutcome(distance, tol);
    }

    private static PairOutcome PointDistanceOutcome(double rawDistance, double tol)
    {
        // A non-finite distance is a failed pair rather than a clear one.
        if (!double.IsFinite(rawDistance))
            return ClosestPointFailed();

        return new PairOutcome
        {
            Intersects = CollisionShaping.WithinTolerance(rawDistance, tol),
            RawDistance = rawDistance,
            Enrichment = new Dictionary<string, object?> { ["distance"] = WireNumeric.Round(rawDistance, PointDistanceDecimals) }
        };
    }

    /// <summary>
    /// Packs a pair outcome into an inline interactive row. Timeout and failed rows carry only their
    /// status; only an intersecting row gets region fields.
    /// </summary>
    internal static Dictionary<string, object?> ToInteractiveRow(string idA, string idB, PairOutcome outcome,
        int lengthDecimals, double tol)
    {
        // The interactive row has no status for a failed conversion; that outcome must be handled
        // before a row is built.
        if (outcome.FailedConversion is not null)
            throw new UnreachableException("A failed conversion reached the interactive row projection.");

        var row = new Dictionary<string, object?> { ["a"] = idA, ["b"] = idB };
        // Timeout is checked before failed, so a pair that is both reports only the timeout.
        if (outcome.Timeout)
        {
            row["status"] = "timeout";
            return row;
        }

        if (outcome.Failed)
        {
            row["status"] = "failed";
            return row;
        }

        row["status"] = outcome.Intersects ? "intersects" : "clear";
        if (outcome.Enrichment is not null)
        {
            foreach (var kvp in outcome.Enrichment)
                row[kvp.Key] = kvp.Value;
        }

        if (outcome.FullyContained is { } contained)
        {
            row["fully_contained_id"] = contained == PairInput.First ? idA : idB;
        }

        // Clear rows never get region fields, even when an outcome carries a region bbox.
        if (outcome.Intersects)
            CollisionShaping.AttachRegionFields(row, outcome.RegionBbox, lengthDecimals, tol);
        return row;
    }

    /// <summary>Packs a pair outcome into the verdict the cache publishes.</summary>
    internal static PublishedVerdict ToVerdict(Guid idA, Guid idB, string pairType, PairOutcome outcome, PairKey cacheKey)
    {
        var verdict = new PublishedVerdict { A = idA, B = idB, PairType = pairType, CacheKey = cacheKey };
        if (outcome.Timeout)
        {
            verdict = verdict with { Status = "timeout" };
            return verdict;
        }

        // In the verdict a failed conversion is published as unsupported, and it ranks after
        // timeout but before failed.
        if (outcome.FailedConversion is not null)
        {
            verdict = verdict with { Status = "unsupported", UnsupportedReason = "adapt_failed" };
            return verdict;
        }

        if (outcome.Failed)
        {
            verdict = verdict with { Status = "failed" };
            return verdict;
        }

        if (!outcome.Intersects)
        {
            verdict = verdict with { Status = "clear" };
            return verdict;
        }

        verdict = verdict with { Status = "intersects", ContactType = outcome.ContactType };
        return verdict;
    }

    private static List<Dictionary<string, object?>> ExtractCurveSummaries(IReadOnlyList<Curve> curves, int lengthDecimals)
    {
        var curveData = new List<Dictionary<string, object?>>(curves.Count);
        foreach (var curve in curves)
        {
            var bb = curve.GetBoundingBox(true);
            curveData.Add(CollisionShaping.FormatCurveSummary(
                BboxFromBoundingBox(bb), curve.GetLength(), curve.IsClosed,
                Point3ToArray(curve.PointAtStart), Point3ToArray(curve.PointAtEnd), lengthDecimals));
        }

        return curveData;
    }

    private static List<Dictionary<string, object?>> ExtractPolylineSummaries(IReadOnlyList<Polyline> polylines, int lengthDecimals)
    {
        var curveData = new List<Dictionary<string, object?>>(polylines.Count);
        foreach (var polyline in polylines)
        {
            if (polyline.Count < 2) continue;
            var bb = polyline.BoundingBox;
            curveData.Add(CollisionShaping.FormatCurveSummary(
                BboxFromBoundingBox(bb), polyline.Length, polyline.IsClosed,
                Point3ToArray(polyline[0]), Point3ToArray(polyline[^1]), lengthDecimals));
        }

        return curveData;
    }

    private static double[]? RegionBboxFromPrimitives(IReadOnlyList<Curve> curves, Point3d[]? points)
    {
        var bboxes = new List<double[]>();
        if (curves is not null)
        {
            foreach (var curve in curves)
                bboxes.Add(BboxFromBoundingBox(curve.GetBoundingBox(true)));
        }

        if (points is not null)
        {
            foreach (var pt in points)
                bboxes.Add([pt.X, pt.Y, pt.Z, pt.X, pt.Y, pt.Z]);
        }

        return CollisionShaping.UnionBbox(bboxes);
    }

    private static double[]? RegionBboxFromPolylines(IReadOnlyList<Polyline> polylines)
    {
        var bboxes = new List<double[]>(polylines.Count);
        foreach (var polyline in polylines)
            bboxes.Add(BboxFromBoundingBox(polyline.BoundingBox));

        return CollisionShaping.UnionBbox(bboxes);
    }

    private static double[]? RegionBboxFromCurveEvents(CurveIntersections events)
    {
        var bboxes = new List<double[]>(events.Count);
        for (var index = 0; index < events.Count; index++)
        {
            var pt = events[index].PointA;
            bboxes.Add([pt.X, pt.Y, pt.Z, pt.X, pt.Y, pt.Z]);
            if (events[index].IsOverlap)
            {
                var pt2 = events[index].PointA2;
                bboxes.Add([pt2.X, pt2.Y, pt2.Z, pt2.X, pt2.Y, pt2.Z]);
            }
        }

        return CollisionShaping.UnionBbox(bboxes);
    }

    private static double[]? RegionBboxFromPointList(List<Point3d> points)
    {
        if (points.Count == 0) return null;
        var bboxes = new List<double[]>(points.Count);
        foreach (var pt in points)
            bboxes.Add([pt.X, pt.Y, pt.Z, pt.X, pt.Y, pt.Z]);

        return CollisionShaping.UnionBbox(bboxes);
    }

    internal static double[] BboxFromBoundingBox(BoundingBox bb) =>
        [bb.Min.X, bb.Min.Y, bb.Min.Z, bb.Max.X, bb.Max.Y, bb.Max.Z];

    private static double[] Point3ToArray(Point3d pt) => [pt.X, pt.Y, pt.Z];

    /// <summary>
    /// One side of the containment test: its kind, geometry, bbox and lazily built samples.
    /// Geometry is null for a point.
    /// </summary>
    private readonly record struct InsideInput(CollisionKind Kind, GeometryBase? Geometry,
        double[]? Box, Func<IReadOnlyList<Point3d>> Samples);

    /// <summary>Hits along a curve polyline: mesh crossing points and near points within tolerance.</summary>
    private readonly record struct CurveMeshHits(List<Point3d> Crossings, List<Point3d> NearPoints);
}
