namespace DalnoRel.Server.Ops;

/// <summary>
/// Public wire JSON keys used by the collision cluster.
/// </summary>
internal static class WireKeys
{
    // Pair row shape ---------------------------------------------------------

    internal const string Status = "status";
    internal const string PairA = "a";
    internal const string PairB = "b";
    internal const string PairType = "pair_type";

    // Status vocabulary ---------------------------------------------------

    /// <summary>
    /// Status for a pair or object that intersects; <see cref="StatusNoIntersection"/> is its clear counterpart.
    /// </summary>
    internal const string StatusIntersects = "intersects";
    /// <summary>
    /// The constant name differs from its value: it is "clear", the same string CollisionShaping
    /// uses as a literal.
    /// </summary>
    internal const string StatusNoIntersection = "clear";

    internal const string StatusUnsupported = "unsupported";
    internal const string StatusNotFound = "not_found";

    /// <summary>
    /// Per-row deadline status.
    /// </summary>
    internal const string StatusTimeout = "timeout";

    /// <summary>
    /// Per-row status when the collision kernel throws on a valid, supported pair.
    /// </summary>
    internal const string StatusFailed = "failed";

    // Named error families ------------------------------

    internal const string FamilyRhinoTimeout = "rhino_timeout";
    internal const string FamilyInvalidRequest = "invalid_request";

    // Drive ---------------------------------

    internal const string Event = "event";
    internal const string Payload = "payload";
    internal const string Ok = "ok";
    internal const string Version = "version";
    internal const string Method = "method";
    internal const string Params = "params";
    internal const string Result = "result";
    internal const string Error = "error";
    internal const string Message = "message";

    // Drive reply `_meta`.
    internal const string Meta = "_meta";
    /// <summary>
    /// These keys must match the literals used in the shapers; CollisionShaping writes most keys as
    /// string literals rather than through these constants.
    /// </summary>
    internal const string ValidationFailed = "validation_failed";
    internal const string ReasonCode = "reason_code";
    internal const string Details = "details";
    internal const string Side = "side";

    // Shared result _meta keys ----------------------

    internal const string PairsChecked = "pairs_checked";
    internal const string IntersectsCount = "intersects_count";
    internal const string ClearCount = "clear_count";
    internal const string UnsupportedCount = "unsupported_count";
    internal const string NotFoundCount = "not_found_count";

    /// <summary>Result-side count of rows the per-run deadline produced.</summary>
    internal const string CollisionTimedOutCount = "collision_timed_out_count";

    /// <summary>Count of timeout rows.</summary>
    internal const string TimeoutCount = "timeout_count";

    internal const string FailedCount = "failed_count";

    /// <summary>Result _meta key: count of distinct checked ids.</summary>
    internal const string CheckedIdsCount = "checked_ids_count";

    /// <summary>Result _meta key: the checked ids in first-appearance order, capped.</summary>
    internal const string CheckedIds = "checked_ids";

    /// <summary>Result _meta key, bool: the capped id list dropped ids beyond the per-response cap.</summary>
    internal const string CheckedIdsTruncated = "checked_ids_truncated";

    /// <summary>Result _meta key: total removed touch-contact slivers.</summary>
    internal const string TouchOverlapDetectedHideCount = "touch_overlap_detected_hide_count";

    /// <summary>Result _meta key for definitions that produced no meshable geometry.</summary>
    internal const string EmptyDefinitions = "empty_definitions";

    // pair_collision per-pair curve-enrichment keys -----

    /// <summary>Per-pair rounded intersection bbox.</summary>
    internal const string IntersectionBbox = "intersection_bbox";

    /// <summary>Present with <see cref="IntersectionBbox"/>; X/Y/Z extents of that box.</summary>
    internal const string IntersectionExtents = "intersection_extents";

    /// <summary>Per-pair curve count.</summary>
    internal const string CurveCount = "curve_count";

    /// <summary>Per-pair bool: whether the pair's intersection parts cluster together.</summary>
    internal const string ClusteredComponents = "clustered";

    /// <summary>Per-pair status mismatch diagnostic.</summary>
    internal const string StatusMismatch = "status_mismatch";

    /// <summary>Per-pair unit system diagnostic.</summary>
    internal const string UnitsSystem = "units_system";

    /// <summary>Per-pair precision model diagnostic.</summary>
    internal const string PrecisionModel = "precision_model";

    // pair_collision per-pair volume / contact-geometry keys ---

    /// <summary>Present only when a pair kept more than one distinct volumetric overlap.</summary>
    internal const string RegionCount = "region_count";

    /// <summary>Rounded sum of the kept regions' raw volumes.</summary>
    internal const string IntersectionVolume = "intersection_volume";

    /// <summary>The smaller participant's volume, present only when positive.</summary>
    internal const string SmallerVolume = "smaller_volume";

    /// <summary>
    /// <c>min(intersection_volume / smaller_participant_volume, 1)</c> rounded to 3 decimals,
    /// present only when both volumes are positive.
    /// </summary>
    internal const string OverlapFraction = "overlap_fraction";

    /// <summary>Per-pair contact points.</summary>
    internal const string ContactPoints = "contact_points";

    /// <summary>The line type for the contact points.</summary>
    internal const string ContactLineType = "contact_line_type";

    /// <summary>Bool: a distinct volumetric overlap was detected.</summary>
    internal const string VolumeDetected = "volume_detected";

    /// <summary>Bool diagnostic for touch contacts that needed non-volumetric proof.</summary>
    internal const string HideTouchRequiresNonvolumetricProof = "hide_touch_requires_nonvolumetric_proof";

    /// <summary>The per-pair contact type: overlap, face_touch, edge_touch, or absent.</summary>
    internal const string ContactType = "contact_type";

    /// <summary>Reason code for a derived contact type.</summary>
    internal const string ContactTypeReasonCode = "contact_type_reason_code";

    /// <summary>Per-pair distance in model units, full precision.</summary>
    internal const string Distance = "distance";

    /// <summary>Line type of a mesh overlap.</summary>
    internal const string LineType = "line_type";

    /// <summary>Per-pair overlap contact family disclosure.</summary>
    internal const string OverlapContactFamily = "overlap_contact_family";

    /// <summary>Per-pair bool: whether point contacts exist.</summary>
    internal const string HasPointsContact = "has_points_contact";

    /// <summary>Per-pair count mismatch diagnostic.</summary>
    internal const string CountMismatch = "count_mismatch";
}
