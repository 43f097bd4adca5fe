namespace DalnoRel.Server.Ops;

/// <summary>
/// Shared enum-literal string arrays referenced by each op's
/// <c>InputSchema</c>. Hoisted out of the per-op files so the literal lists
/// live in one place — adding a variant edits this file, not every op
/// that carries the same enum.
/// </summary>
internal static class OpArgEnums
{
    // base_anchor — where a solid's base sits at origin.
    internal static readonly string[] BaseAnchor = ["base", "center"];
    // brep_edge_type — naked vs interior edge filter (add_fillets_brep + query_brep_detail).
    internal static readonly string[] BrepEdgeType = ["all", "naked", "interior"];
    // cap_mode — open end of cylinder/pipe.
    internal static readonly string[] CapMode = ["none", "flat"];
    // capture_display_mode — shaded vs wireframe rendering.
    internal static readonly string[] CaptureDisplayMode = ["shaded", "wireframe"];
    // capture_mode — what is fit into the screenshot frame.
    internal static readonly string[] CaptureMode = ["frame_objects", "user_view"];
    // capture_quality — standard vs supersampled resolution.
    internal static readonly string[] CaptureQuality = ["standard", "high"];
    // capture_view — camera-axis preset (perspective or principal face).
    internal static readonly string[] CaptureView = ["perspective", "top", "front", "back", "left", "right", "bottom"];
    // corner_anchor — around-origin/-bottom-center vs corner-at-origin placement.
    internal static readonly string[] CornerAnchor = ["corner", "center"];
    // corner_style — rounded_rect op.
    internal static readonly string[] CornerStyle = ["sharp", "round", "smooth", "chamfer"];
    // cplane_axis — set_cplane axis-angle axis.
    internal static readonly string[] CplaneAxis = ["x", "y", "z"];
    // cplane_preset — set_cplane named-axis-preset enum.
    internal static readonly string[] CplanePreset = ["top", "bottom", "front", "back", "left", "right"];
    // curve_continuity — blend_curve joint continuity per end.
    internal static readonly string[] CurveContinuity = ["position", "tangent", "curvature"];
    // curve_end — curve_end_points / fillet_curve_endpoints endpoint selector.
    internal static readonly string[] CurveEnd = ["start", "end", "both"];
    // offset_direction — outward vs inward.
    internal static readonly string[] OffsetDirection = ["outward", "inward"];
    // open_face — cylinder/cone cap toggle.
    internal static readonly string[] OpenFace = ["top", "none"];
    // place_align — place_instances alignment mode.
    internal static readonly string[] PlaceAlign = ["none", "tangent", "normal"];
    // point_order — dedupe_points output ordering.
    internal static readonly string[] PointOrder = ["given", "auto"];
    // query_detail — selection detail level.
    internal static readonly string[] QueryDetail = ["compact", "full"];
    // text_justification — TextLines / TextRotated anchor.
    internal static readonly string[] TextJustification = ["left", "center", "right"];
}
