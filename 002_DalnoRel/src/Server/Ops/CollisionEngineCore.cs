namespace DalnoRel.Server.Ops;

/// <summary>
/// Pure decision math for <see cref="CollisionEngine" /> staging: the inside-first
/// narrowing order, the <c>IntersectionEvent</c>-outcome fold, the region keep filter and volume
/// accounting, and the filtered-contact shaping. No Rhino or geometry-library types, so it
/// unit-tests on the net7.0 runner.
/// </summary>
internal static class CollisionEngineCore
{
  /// <summary>
  /// Evaluate the inside-test preview FIRST; when it decides the pair its outcome stands,
  /// otherwise the definitive intersector runs.
  /// </summary>
  internal static PairOutcome InsideTestFirst(
    Func<PairOutcome?> insideTest,
    Func<PairOutcome> intersector
  )
  {
    PairOutcome? decided = insideTest();

    // A null preview means undecided; only then does the intersector run, so a decided preview
    // never pays for the full intersection.
    return decided.HasValue ? decided.Value : intersector();
  }

  /// <summary>
  /// Fold a definitive <c>IntersectionEvent</c> outcome: a failed call is <c>Failed</c>, a 0/0
  /// call is the settled non-hit, otherwise the caller's hit math.
  /// </summary>
  internal static PairOutcome IntersectorCallOutcome(
    bool ok,
    int curveCount,
    int pointCount,
    Func<PairOutcome> hit
  ) =>
    !ok ? new PairOutcome { Failed = true }
    : curveCount == 0 && pointCount == 0 ? default
    : hit();

  // contact_type enrichment for filtered tangent-artifact pieces. When the pair is
  // classified as a face touch and no piece was kept, the dropped pieces' bbox stands in for the
  // region bbox. Returns the effective region bbox.
  internal readonly record struct FilteredEvidence(
    int KeptPieceCount,
    bool HasVolume,
    int PointCount
  );

  internal static double[] ApplyFilteredContact(
    Dictionary<string, object> enrichment,
    string pairKind,
    ContactPlaneFilterResult filter,
    int elementCount,
    FilteredEvidence evidence,
    double[] keptRegionBbox,
    Action<PluginLogEvent> debug
  )
  {
    // Pieces the contact-plane filter did not keep, e.g. 5 elements with 3 kept indices gives 2
    // dropped.
    int droppedCount = elementCount - filter.KeptIndices.Count;
    string? contactType = CollisionShaping.ClassifyContactType(
      evidence.HasVolume, filter.KeptIndices.Count, droppedCount, filter.KeptInZeroAreaSharedPlane,
      filter.ContactPlanes.Count > 0, evidence.PointCount
    );
    // A null classification leaves any existing contact_type entry untouched rather than clearing
    // it.
    if (contactType is not null)
      enrichment["contact_type"] = contactType;
    // Logged only when something was dropped, so a fully kept pair emits no artifact event.
    if (droppedCount > 0)
      LogArtifactsFiltered(pairKind, droppedCount, filter.KeptIndices.Count, debug);

    // Dropped-piece bbox substitutes only for a face touch with no kept piece and a known dropped
    // bbox; in every other case the kept-region bbox stands.
    return contactType == "face_touch" && evidence.KeptPieceCount == 0 && filter.DroppedBbox is not null
      ? filter.DroppedBbox : keptRegionBbox;
  }

  // The gate telemetry: the warn-bounded writer lives on CollisionEngine.
  private static void LogArtifactsFiltered(string pairKind, int droppedCount, int keptCount, Action<PluginLogEvent> debug) =>
    debug(new PluginLogEvent("COLLISION_ARTIFACTS_FILTERED", new Dictionary<string, object>
    {
      ["pair_type"] = pairKind,
      ["dropped_count"] = droppedCount,
      ["kept_count"] = keptCount,
    }));

  // Null-preview accounting: null regions and non-finite volumes count as 0 volume, and the
  // dropped terms are warn-logged per operation.

  /// <summary>
  /// One BooleanIntersection region's volume accounting. <see cref="VolumeNonFinite" /> means the
  /// raw Volume was non-finite and falls back to 0 (the lost volume is warn-logged).
  /// <see cref="Bbox" /> is the raw region bbox. <see cref="Area" /> is the keep-filter evidence.
  /// </summary>
  internal readonly record struct BooleanRegion(
    double Volume,
    bool VolumeNonFinite,
    double[]? Bbox,
    Func<double> Area
  );

  /// <summary>
  /// The full curve/solid boolean volume result: the positive kept-region volume (or no volume at
  /// all), the kept-region indices and the per-region bboxes. The monolith supplies the solid bbox
  /// and the smaller pane volume.
  /// </summary>
  internal readonly struct BooleanVolumeResult
  {
    public BooleanVolumeResult()
    {
    }

    public bool HasVolume { get; init; }
    public double Volume { get; init; }
    public double SmallerVolume { get; init; }
    public double[]? SolidBbox { get; init; }
    /// <summary>
    /// Initialised to empty lists so a default-constructed result never exposes null collections.
    /// </summary>
    public List<int> KeptRegions { get; init; } = new();
    public List<double[]?> RegionBboxes { get; init; } = new();
  }

  /// <summary>
  /// Decide a curve/solid BooleanIntersection volume from its regions (preview nulls + kept
  /// filter). SmallerVolume is always positive when the result is.
  /// </summary>
  internal static BooleanVolumeResult DecideBooleanVolumes(
    IReadOnlyList<BooleanRegion?> regions,
    double tol,
    double[]? solidBbox,
    Func<double> smallerVolume,
    Action<PluginLogEvent> warn
  )
  {
    var (volumes, kept) = KeepBooleanRegions(regions, tol, "boolean_intersection", warn);
    // One bbox slot per input region, null included, so bbox indices match region and kept
    // indices.
    var regionBboxes = new List<double[]?>(regions.Count);
    foreach (var region in regions)
      regionBboxes.Add(region?.Bbox);
    double volume = CollisionShaping.KeptRegionVolume(volumes, kept);
    // A zero or negative kept total counts as no volume.
    bool hasVolume = volume > 0;

    return new BooleanVolumeResult
    {
      HasVolume = hasVolume,
      Volume = volume,
      SmallerVolume = hasVolume ? smallerVolume() : 0,
      SolidBbox = solidBbox,
      KeptRegions = kept,
      RegionBboxes = regionBboxes,
    };
  }

  /// <summary>
  /// Cutter pre-subtraction overlap diagnostic: the kept-region volume of a
  /// BooleanIntersection(Cutter, element), or null when no region survives the kept filter.
  /// </summary>
  internal static double? CutterOverlapVolume(
    IReadOnlyList<BooleanRegion?> regions,
    double tol,
    Action<PluginLogEvent> warn
  )
  {
    var (volumes, kept) = KeepBooleanRegions(regions, tol, "cutter_overlap", warn);
    // No kept region yields null rather than 0, separating "no overlap survived" from a kept
    // overlap of zero volume.
    return kept.Count == 0 ? default(double?) : CollisionShaping.KeptRegionVolume(volumes, kept);
  }

  /// <summary>
  /// Shared region pipeline: raw volumes with null regions as 0 (non-finite terms counted, null
  /// regions counted), then the kept filter on the region areas. Drops are warn-logged once per
  /// pairwise op.
  /// </summary>
  private static (List<double> Volumes, List<int> Kept) KeepBooleanRegions(
    IReadOnlyList<BooleanRegion?> regions,
    double tol,
    string logOp,
    Action<PluginLogEvent> warn
  )
  {
    var volumes = new List<double>(regions.Count);
    int nonFinite = 0;
    int nullRegions = 0;
    foreach (var region in regions)
    {
      // A null region still takes a 0 slot so volumes stays index-aligned with regions; the kept
      // filter and the bbox list both rely on that alignment.
      if (region is not BooleanRegion r)
      {
        nullRegions++;
        volumes.Add(0);
        continue;
      }
      if (r.VolumeNonFinite)
        nonFinite++;
      // For a non-finite region the recorded Volume is already the 0 fallback; only the count is
      // tracked here.
      volumes.Add(r.Volume);
    }

    // Area is a deferred call, evaluated only for indices the filter asks about; null regions
    // report 0 area.
    var kept = CollisionShaping.KeptRegions(
      volumes, i => regions[i] is BooleanRegion r ? r.Area() : 0, tol
    );
    // Warnings are issued after the loop, once per operation with totals, not once per region.
    MassPropertyDropWarnings.NonFiniteTermsDropped(logOp, nonFinite, warn);
    MassPropertyDropWarnings.NullRegionsDropped(logOp, nullRegions, warn);
    return (volumes, kept);
  }

  /// <summary>
  /// Attach boolean volume and region count keys from a <see cref="BooleanVolumeResult" />.
  /// </summary>
  internal static void AttachBooleanVolumeFields(
    Dictionary<string, object> enrichment,
    BooleanVolumeResult volumes,
    int lengthDecimals
  )
  {
    // Volume fields are added only with a positive volume, while region count fields are always
    // attached, including zero kept regions.
    if (volumes.HasVolume)
      CollisionShaping.AttachVolumeFields(enrichment, volumes.Volume, volumes.SmallerVolume, lengthDecimals);
    CollisionShaping.AttachRegionCountFields(enrichment, volumes.KeptRegions, volumes.RegionBboxes, lengthDecimals);
  }
}
