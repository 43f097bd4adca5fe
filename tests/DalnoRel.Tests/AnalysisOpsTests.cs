using System.Text.Json;
using DalnoRel.Server;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace DalnoRel.Tests;

/// <summary>Solid editing, mesh/SubD, brep, query, measure, collision, capture and the 001 ops,
/// each through an ops/commit batch on a fresh document.</summary>
public sealed class AnalysisOpsTests : OpsTestBase
{
    /// <summary>Runs one op in its own batch, expects it to fail and returns the batch error code.</summary>
    private string Fails(string op, string args)
    {
        var r = Run(Op(op, args));
        Assert.False(r.GetProperty("ok").GetBoolean(), r.ToString());
        return r.GetProperty("error").GetProperty("code").GetString()!;
    }

    private string Box(int x, int y = 0, int z = 0, int size = 10, string name = "") =>
        Ids(Ok(Op("create_primitive", $$"""{"type":"box","plane":{"x_axis":[1,0,0],"y_axis":[0,1,0]},"origin":[{{x}},{{y}},{{z}}],"size":[{{size}},{{size}},{{size}}],"name":"{{name}}"}""")), 0)[0];

    private string Line(int x0, int y0, int x1, int y1) =>
        Ids(Ok(Op("create_primitive", $$"""{"type":"line","from":[{{x0}},{{y0}},0],"to":[{{x1}},{{y1}},0]}""")), 0)[0];

    private BoundingBox Bbox(string id) => TestHost.Ui(() => Find(id)!.Geometry.GetBoundingBox(true));

    private static double[] Vec(JsonElement a) => a.EnumerateArray().Select(e => e.GetDouble()).ToArray();

    // ── boolean ──

    [Theory]
    [InlineData("union", 0, 15)]
    [InlineData("intersection", 5, 10)]
    public void Boolean_of_two_overlapping_boxes_replaces_them_with_the_result(string type, int minX, int maxX)
    {
        var a = Box(0); var b = Box(5);
        var r = Ok(Op("boolean", $$"""{"type":"{{type}}","targets":[{{Target(a)}},{{Target(b)}}]}"""));
        var made = Assert.Single(Ids(r, 0));
        Assert.Equal(new[] { a, b }, Ids(r, 0, "consumed_ids"));
        Assert.Null(Find(a)); Assert.Null(Find(b));
        var box = Bbox(made);
        Assert.Equal(new Point3d(minX, 0, 0), box.Min);
        Assert.Equal(new Point3d(maxX, 10, 10), box.Max);
    }

    [Fact]
    public void Boolean_intersection_of_three_boxes_keeps_the_region_all_three_share()
    {
        var a = Box(0); var b = Box(5); var c = Box(8);
        var r = Ok(Op("boolean", $$"""{"type":"intersection","targets":[{{Target(a)}},{{Target(b)}},{{Target(c)}}]}"""));
        var box = Bbox(Assert.Single(Ids(r, 0)));
        Assert.Equal(8, box.Min.X);
        Assert.Equal(10, box.Max.X);
    }

    [Fact]
    public void Boolean_difference_cuts_the_target_and_consumes_target_and_cutter()
    {
        var a = Box(0); var c = Box(5);
        var r = Ok(Op("boolean", $$"""{"type":"difference","target":{{Target(a)}},"cutters":[{{Target(c)}}]}"""));
        var made = Assert.Single(Ids(r, 0));
        Assert.Equal(new[] { a, c }, Ids(r, 0, "consumed_ids"));
        var box = Bbox(made);
        Assert.Equal(new Point3d(0, 0, 0), box.Min);
        Assert.True(box.Max.X <= 10 && box.Max.Y <= 10 && box.Max.Z <= 10);
    }

    [Fact]
    public void Boolean_keep_inputs_leaves_the_inputs_in_the_document()
    {
        var a = Box(0); var b = Box(5);
        var r = Ok(Op("boolean", $$"""{"type":"union","keep_inputs":true,"targets":[{{Target(a)}},{{Target(b)}}]}"""));
        Assert.Single(Ids(r, 0));
        Assert.Empty(Ids(r, 0, "consumed_ids"));
        Assert.NotNull(Find(a)); Assert.NotNull(Find(b));
    }

    [Fact]
    public void Boolean_rejects_a_curve_and_a_single_intersection_target()
    {
        var a = Box(0); var l = Line(0, 0, 5, 5);
        Assert.Equal("BAD_ARGS", Fails("boolean", $$"""{"type":"union","targets":[{{Target(a)}},{{Target(l)}}]}"""));
        Assert.Equal("BAD_ARGS", Fails("boolean", $$"""{"type":"intersection","targets":[{{Target(a)}}]}"""));
    }

    // ── shell ──

    [Theory]
    [InlineData("top")]
    [InlineData("none")]
    public void Shell_replaces_a_solid_with_a_hollow_solid_of_the_same_extent(string openFace)
    {
        var a = Box(0);
        var r = Ok(Op("shell", $$"""{"target":{{Target(a)}},"thickness":1,"open_face":"{{openFace}}"}"""));
        var made = Assert.Single(Ids(r, 0));
        Assert.Null(Find(a));
        var info = Data(r, 0).GetProperty("results")[0];
        Assert.True(info.GetProperty("is_solid").GetBoolean());
        Assert.True(info.GetProperty("face_count").GetInt32() > 6);
        Assert.Equal(new BoundingBox(new Point3d(0, 0, 0), new Point3d(10, 10, 10)), Bbox(made));
    }

    [Fact]
    public void Shell_rejects_an_open_surface_and_a_non_positive_thickness()
    {
        var s = Ids(Ok(Op("create_primitive", """{"type":"rectangle_surface","plane":{"x_axis":[1,0,0],"y_axis":[0,1,0]},"origin":[0,0,0],"width":5,"height":5}""")), 0)[0];
        var a = Box(20);
        Assert.Equal("BAD_ARGS", Fails("shell", $$"""{"target":{{Target(s)}},"thickness":1}"""));
        Assert.Equal("BAD_ARGS", Fails("shell", $$"""{"target":{{Target(a)}},"thickness":0}"""));
        Assert.NotNull(Find(a));
    }

    // ── mesh_subd ──

    private const string Square = """{"type":"mesh_from_points","vertices":[[0,0,0],[10,0,0],[10,10,0],[0,10,0]]""";

    [Theory]
    [InlineData("", Square + "}", ObjectType.Mesh)]
    [InlineData("""{"op":"create_primitive","as":"src","args":{"type":"box","plane":{"x_axis":[1,0,0],"y_axis":[0,1,0]},"origin":[0,0,0],"size":[10,10,10]}}""",
        """{"type":"mesh_from_brep","target":{"ref":"src"}}""", ObjectType.Mesh)]
    [InlineData("""{"op":"mesh_subd","as":"src","args":""" + Square + ",\"faces\":[[0,1,2,3]]}}",
        """{"type":"subd_from_mesh","target":{"ref":"src"}}""", ObjectType.SubD)]
    [InlineData("""{"op":"create_primitive","as":"p0","args":{"type":"circle","center":[0,0,0],"normal":[0,0,1],"radius":5}},{"op":"create_primitive","as":"p1","args":{"type":"circle","center":[0,0,10],"normal":[0,0,1],"radius":5}}""",
        """{"type":"subd_from_loft","profiles":[{"ref":"p0"},{"ref":"p1"}]}""", ObjectType.SubD)]
    [InlineData("""{"op":"create_primitive","as":"src","args":{"type":"box","plane":{"x_axis":[1,0,0],"y_axis":[0,1,0]},"origin":[0,0,0],"size":[10,10,10]}}""",
        """{"type":"subd_from_brep","target":{"ref":"src"}}""", ObjectType.SubD)]
    [InlineData("""{"op":"create_primitive","as":"b","args":{"type":"box","plane":{"x_axis":[1,0,0],"y_axis":[0,1,0]},"origin":[0,0,0],"size":[10,10,10]}},{"op":"mesh_subd","as":"src","args":{"type":"subd_from_brep","target":{"ref":"b"}}}""",
        """{"type":"subd_to_brep","target":{"ref":"src"}}""", ObjectType.Brep)]
    public void Mesh_subd_makes_an_object_of_the_converted_kind(string setup, string args, ObjectType expected)
    {
        var r = Run((setup == "" ? "" : setup + ",") + Op("mesh_subd", args));
        Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
        var results = r.GetProperty("results");
        var made = Assert.Single(Ids(r, results.GetArrayLength() - 1));
        var obj = Find(made)!;
        Assert.Equal(expected, obj.ObjectType);
        var box = obj.Geometry.GetBoundingBox(true);
        Assert.Equal(10, box.Max.X - box.Min.X, 1e-6);
    }

    [Fact]
    public void Mesh_from_points_keeps_the_given_vertices_and_faces()
    {
        var r = Ok(Op("mesh_subd", Square + ",\"faces\":[[0,1,2],[0,2,3]]}"));
        var mesh = Assert.IsType<Mesh>(Find(Ids(r, 0)[0])!.Geometry);
        Assert.Equal(4, mesh.Vertices.Count);
        Assert.Equal(2, mesh.Faces.Count);
    }

    [Fact]
    public void Mesh_from_points_needs_exactly_one_point_source_and_three_points()
    {
        Assert.Equal("BAD_ARGS", Fails("mesh_subd", """{"type":"mesh_from_points","vertices":[[0,0,0],[1,0,0]]}"""));
        Assert.Equal("BAD_ARGS", Fails("mesh_subd", """{"type":"mesh_from_points"}"""));
    }

    // ── brep ──

    [Fact]
    public void Brep_join_merges_surfaces_that_share_an_edge()
    {
        var s1 = Ids(Ok(Op("create_primitive", """{"type":"rectangle_surface","plane":{"x_axis":[1,0,0],"y_axis":[0,1,0]},"origin":[0,0,0],"width":5,"height":5}""")), 0)[0];
        var s2 = Ids(Ok(Op("create_primitive", """{"type":"rectangle_surface","plane":{"x_axis":[1,0,0],"y_axis":[0,1,0]},"origin":[5,0,0],"width":5,"height":5}""")), 0)[0];
        var r = Ok(Op("brep", $$"""{"type":"join","targets":[{{Target(s1)}},{{Target(s2)}}]}"""));
        var joined = Assert.IsType<Brep>(Find(Assert.Single(Ids(r, 0)))!.Geometry);
        Assert.Equal(2, joined.Faces.Count);
        Assert.Null(Find(s1)); Assert.Null(Find(s2));
    }

    /// <summary>A 10 x 10 square tube, 10 tall, open at both ends.</summary>
    private string OpenTube()
    {
        var rect = Ids(Ok(Op("create_primitive", """{"type":"rectangle","plane":{"x_axis":[1,0,0],"y_axis":[0,1,0]},"origin":[0,0,0],"width":10,"height":10}""")), 0)[0];
        return Ids(Ok(Op("extrude", $$"""{"type":"straight","target":{{Target(rect)}},"direction":[0,0,1],"distance":10,"cap_mode":"none"}""")), 0)[0];
    }

    [Fact]
    public void Brep_cap_closes_the_planar_holes_in_place()
    {
        var tube = OpenTube();
        Assert.False(((Brep)Find(tube)!.Geometry).IsSolid);
        var r = Ok(Op("brep", $$"""{"type":"cap","target":{{Target(tube)}}}"""));
        Assert.Equal(new[] { tube }, Ids(r, 0, "modified_ids"));
        var capped = (Brep)Find(tube)!.Geometry;
        Assert.True(capped.IsSolid);
        Assert.Equal(6, capped.Faces.Count);
    }

    [Fact]
    public void Brep_extract_edges_adds_the_joined_naked_edges_and_keeps_the_source()
    {
        var tube = OpenTube();
        var r = Ok(Op("brep", $$"""{"type":"extract_edges","target":{{Target(tube)}},"edge_type":"naked"}"""));
        var loops = Ids(r, 0).Select(id => (Curve)Find(id)!.Geometry).ToList();
        Assert.Equal(2, loops.Count);
        Assert.All(loops, c => { Assert.True(c.IsClosed); Assert.Equal(40, c.GetLength(), 1e-6); });
        Assert.NotNull(Find(tube));
    }

    [Theory]
    [InlineData("fillet_edges", "radius")]
    [InlineData("chamfer_edges", "distance")]
    public void Brep_edge_blend_treats_every_interior_edge_in_place(string type, string amountKey)
    {
        var a = Box(0);
        var r = Ok(Op("brep", $$"""{"type":"{{type}}","target":{{Target(a)}},"{{amountKey}}":1}"""));
        Assert.Equal(new[] { a }, Ids(r, 0, "modified_ids"));
        Assert.Equal(12, Data(r, 0).GetProperty("results")[0].GetProperty("edges_treated").GetInt32());
        Assert.True(((Brep)Find(a)!.Geometry).IsSolid);
    }

    [Fact]
    public void Brep_edge_blend_of_an_open_surface_fails_without_touching_it()
    {
        var s = Ids(Ok(Op("create_primitive", """{"type":"rectangle_surface","plane":{"x_axis":[1,0,0],"y_axis":[0,1,0]},"origin":[0,0,0],"width":5,"height":5}""")), 0)[0];
        Assert.Equal("BAD_ARGS", Fails("brep", $$"""{"type":"fillet_edges","target":{{Target(s)}},"radius":1}"""));
        Assert.NotNull(Find(s));
    }

    // ── query ──

    /// <summary>A named box on the default layer and a named line on layer Parts carrying user text k=v.</summary>
    private (string Box, string Line) Scene()
    {
        var box = Box(0, name: "alpha");
        Ok(Op("manage_layers", """{"action":"create","name":"Parts"}"""));
        var line = Ids(Ok(Op("create_primitive", """{"type":"line","from":[20,0,0],"to":[30,0,0],"name":"beta","layer":"Parts"}""")), 0)[0];
        Ok(Op("set_attributes", $$"""{"target":{{Target(line)}},"user_text":{"k":"v"} }"""));
        return (box, line);
    }

    [Theory]
    [InlineData("""{"name_regex":"^AL"}""", "alpha")]
    [InlineData("""{"object_type":"curve"}""", "beta")]
    [InlineData("""{"layer_regex":"^Parts$"}""", "beta")]
    [InlineData("""{"user_text":{"key":"k","value":"v"}}""", "beta")]
    [InlineData("""{"user_text":{"key":"k","value":"V"}}""", "")]
    [InlineData("{}", "alpha,beta")]
    public void Query_list_objects_applies_its_filter(string filter, string expectedNames)
    {
        Scene();
        var data = Data(Ok(Op("query", $$"""{"type":"list_objects","filter":{{filter}}}""")), 0);
        var names = data.GetProperty("objects").EnumerateArray().Select(o => o.GetProperty("name").GetString()).Order();
        Assert.Equal(expectedNames, string.Join(",", names));
        Assert.Equal(names.Count(), data.GetProperty("_meta").GetProperty("total_matching").GetInt32());
    }

    [Fact]
    public void Query_list_objects_by_layer_id_and_limit()
    {
        var (_, line) = Scene();
        var layerId = TestHost.Ui(() => _s.Doc.Layers[Find(line)!.Attributes.LayerIndex].Id);
        var byLayer = Data(Ok(Op("query", $$"""{"type":"list_objects","filter":{"layer_id":"{{layerId}}"} }""")), 0);
        Assert.Equal(line, byLayer.GetProperty("objects")[0].GetProperty("id").GetString());
        Assert.Equal(1, byLayer.GetProperty("objects").GetArrayLength());
        var meta = Data(Ok(Op("query", """{"type":"list_objects","limit":1}""")), 0).GetProperty("_meta");
        Assert.Equal(1, meta.GetProperty("returned").GetInt32());
        Assert.Equal(2, meta.GetProperty("total_matching").GetInt32());
        Assert.True(meta.GetProperty("truncated").GetBoolean());
    }

    [Fact]
    public void Query_get_object_describes_the_target()
    {
        var (box, _) = Scene();
        var obj = Data(Ok(Op("query", $$"""{"type":"get_object","target":{{Target(box)}},"detail":"full"}""")), 0);
        Assert.Equal(box, obj.GetProperty("id").GetString());
        Assert.Equal("alpha", obj.GetProperty("name").GetString());
        Assert.Equal("Brep", obj.GetProperty("type").GetString());
        Assert.Equal(600, obj.GetProperty("geometry").GetProperty("surface_area").GetDouble(), 1e-6);
    }

    [Fact]
    public void Query_scene_summary_counts_objects_and_layers()
    {
        Scene();
        var data = Data(Ok(Op("query", """{"type":"scene_summary"}""")), 0);
        Assert.Equal(2, data.GetProperty("total_objects").GetInt32());
        Assert.Contains(data.GetProperty("layers").EnumerateArray(), l => l.ToString().Contains("Parts"));
    }

    [Fact]
    public void Query_selection_returns_the_snapshot_and_the_live_selection_when_it_changed()
    {
        var (box, line) = Scene();
        TestHost.Ui(() =>
        {
            SelectionSnapshotStore.Capture([Guid.Parse(box)], DocumentIdentity.GetDocumentId(_s.Doc));
            _s.Doc.Objects.UnselectAll();
            Find(line)!.Select(true);
        });
        var data = Data(Ok(Op("query", """{"type":"selection"}""")), 0);
        Assert.True(data.GetProperty("has_snapshot").GetBoolean());
        Assert.Equal(box, data.GetProperty("selection").GetProperty("objects")[0].GetProperty("id").GetString());
        Assert.True(data.GetProperty("changed_since_send").GetBoolean());
        Assert.Equal(line, data.GetProperty("live").GetProperty("objects")[0].GetProperty("id").GetString());
    }

    [Fact]
    public void Query_visible_lists_the_objects_in_the_view_cone()
    {
        var near = Box(0);
        var behind = Box(1000);
        var data = Data(Ok(Op("query", """{"type":"visible"}""")), 0);
        var ids = data.GetProperty("objects").EnumerateArray().Select(o => o.GetProperty("id").GetString()).ToList();
        Assert.Contains(near, ids);
        Assert.DoesNotContain(behind, ids);
    }

    // ── measure ──

    [Fact]
    public void Measure_min_distance_between_two_boxes()
    {
        var a = Box(0); var b = Box(20);
        var data = Data(Ok(Op("measure", $$"""{"type":"min_distance","from":{{Target(a)}},"to":{{Target(b)}}}""")), 0);
        Assert.Equal(10, data.GetProperty("distance").GetDouble(), 1e-6);
        Assert.Equal(10, Vec(data.GetProperty("point_on_from"))[0], 1e-6);
        Assert.Equal(20, Vec(data.GetProperty("point_on_to"))[0], 1e-6);
    }

    [Fact]
    public void Measure_point_to_object_finds_the_closest_point()
    {
        var a = Box(0);
        var data = Data(Ok(Op("measure", $$"""{"type":"point_to_object","point":[5,5,30],"target":{{Target(a)}}}""")), 0);
        Assert.Equal(20, data.GetProperty("distance").GetDouble(), 1e-6);
        Assert.Equal(new[] { 5.0, 5, 10 }, Vec(data.GetProperty("closest_point")));
        Assert.Equal("closest_point", data.GetProperty("method").GetString());
    }

    [Fact]
    public void Measure_curve_intersections_reports_crossing_pairs_only()
    {
        var l1 = Line(0, 0, 10, 10); var l2 = Line(0, 10, 10, 0); var far = Line(50, 50, 60, 50);
        var data = Data(Ok(Op("measure", $$"""{"type":"curve_intersections","targets":[{{Target(l1)}},{{Target(l2)}},{{Target(far)}}]}""")), 0);
        Assert.Equal(3, data.GetProperty("pairs_checked").GetInt32());
        var pair = Assert.Single(data.GetProperty("pairs").EnumerateArray());
        Assert.Equal(new[] { 5.0, 5, 0 }, Vec(pair.GetProperty("points")[0]));
    }

    [Fact]
    public void Measure_rejects_a_ref_of_two_objects_and_a_single_curve()
    {
        var r = Run(Op("create_primitive", """{"type":"line","from":[0,0,0],"to":[1,0,0]}""", "l"),
            Op("create_primitive", """{"type":"line","from":[0,1,0],"to":[1,1,0]}""", "m"));
        var l = Ids(r, 0)[0];
        Assert.Equal("BAD_ARGS", Fails("measure", $$"""{"type":"min_distance","from":{"ids":["{{l}}","{{Ids(r, 1)[0]}}"]},"to":{{Target(l)}}}"""));
        Assert.Equal("BAD_ARGS", Fails("measure", $$"""{"type":"curve_intersections","targets":[{{Target(l)}}]}"""));
    }

    // ── collision ──

    [Fact]
    public void Collision_discover_finds_what_touches_the_seed()
    {
        var seed = Box(0); var hit = Box(5); var clear = Box(100);
        var data = Data(Ok(Op("collision", $$"""{"type":"discover","seed_ids":["{{seed}}"],"timeout_ms":5000,"per_pair_budget_ms":2000,"max_pairs":10}""")), 0);
        var verdicts = data.GetProperty("verdicts").EnumerateArray().ToList();
        var v = Assert.Single(verdicts, x => x.GetProperty("status").GetString() == "intersects");
        Assert.Equal(new[] { seed, hit }.Order(), new[] { v.GetProperty("a").GetString(), v.GetProperty("b").GetString() }.Order());
        Assert.DoesNotContain(clear, data.GetProperty("verdicts").ToString());
    }

    [Fact]
    public void Collision_checks_a_curve_that_does_not_cross_itself()
    {
        var line = Ids(Ok(Op("create_primitive", """{"type":"line","from":[0,0,0],"to":[1,0,0]}""")), 0)[0];
        var r = Ok(Op("collision", $$"""{"type":"discover","seed_ids":["{{line}}"],"timeout_ms":5000,"per_pair_budget_ms":2000,"max_pairs":10}"""),
            Op("collision", $$"""{"type":"self","targets":[{{Target(line)}}]}"""));
        Assert.Contains("\"self_intersects\":false", Data(r, 0).ToString().Replace(" ", ""));
        Assert.Equal("clear", Data(r, 1).GetProperty("results")[0].GetProperty("status").GetString());
    }

    [Fact]
    public void Collision_discover_reports_bad_seeds_as_a_failed_op_without_ending_the_batch()
    {
        var r = Run(Op("collision", """{"type":"discover","seed_ids":["nope"],"timeout_ms":5000,"per_pair_budget_ms":2000,"max_pairs":10}"""),
            Op("query", """{"type":"scene_summary"}"""));
        Assert.Equal("BAD_ARGS", r.GetProperty("results")[0].GetProperty("error").GetProperty("code").GetString());
        Assert.True(r.GetProperty("results")[1].GetProperty("ok").GetBoolean());
    }

    // ── capture_viewport ──

    [Fact]
    public void Capture_viewport_returns_an_image_of_the_framed_objects()
    {
        var a = Box(0);
        var data = Data(Ok(Op("capture_viewport", $$"""{"mode":"frame_objects","target":{{Target(a)}},"view":"top"}""")), 0);
        var res = data.GetProperty("resolution");
        using var image = new System.Drawing.Bitmap(new MemoryStream(Convert.FromBase64String(data.GetProperty("image_base64").GetString()!)));
        Assert.Equal(res[0].GetInt32(), image.Width);
        Assert.Equal(res[1].GetInt32(), image.Height);
        Assert.All(Vec(data.GetProperty("framed_bbox").GetProperty("min")), v => Assert.True(v <= 0));
        Assert.All(Vec(data.GetProperty("framed_bbox").GetProperty("max")), v => Assert.True(v >= 10));
        Assert.Equal("top", data.GetProperty("view").GetString());
    }

    [Fact]
    public void Capture_counts_a_flat_highlighted_object_as_visible()
    {
        var line = Ids(Ok(Op("create_primitive", """{"type":"line","from":[0,0,0],"to":[4,0,0]}""")), 0)[0];
        var data = Data(Ok(Op("capture_viewport", $$"""{"mode":"user_view","highlight_ids":["{{line}}"]}""")), 0);
        Assert.Equal(line, data.GetProperty("visible_highlighted_ids")[0].GetString());
    }

    [Fact]
    public void Zoom_extents_and_a_top_capture_look_straight_down_on_the_box()
    {
        var a = Box(0);
        var r = Ok(Op("capture_viewport", $$"""{"mode":"frame_objects","target":{{Target(a)}},"view":"top"}"""),
            Op("view", """{"action":"zoom_extents"}"""), Op("capture_viewport", """{"mode":"user_view"}"""));
        foreach (var camera in new[] { 0, 2 }.Select(op => Data(r, op).GetProperty("camera")))
        {
            Assert.True(camera.GetProperty("is_plan_view").GetBoolean(), camera.ToString());
            var location = Vec(camera.GetProperty("location"));
            Assert.Equal((5, 5), (location[0], location[1]));
            Assert.True(location[2] > 10, camera.ToString());
        }
    }

    // ── 001 ops ──

    [Fact]
    public void Analyze_reports_the_geometry_of_a_solid()
    {
        var a = Box(0, name: "alpha");
        var data = Data(Ok(Op("analyze", $$"""{"target":{{Target(a)}}}""")), 0);
        Assert.Equal("alpha", data.GetProperty("name").GetString());
        var geo = data.GetProperty("geometry");
        Assert.True(geo.GetProperty("is_solid").GetBoolean());
        Assert.Equal(6, geo.GetProperty("face_count").GetInt32());
        Assert.Equal(600, geo.GetProperty("surface_area").GetDouble(), 1e-6);
        // The four side faces' normals cancel out; their group and bucket give no zero normal.
        var normals = geo.GetProperty("dominant_normals").EnumerateArray().Select(n => Vec(n)[..3])
            .Concat(geo.GetProperty("face_groups").EnumerateArray().Where(g => g.TryGetProperty("normal", out _)).Select(g => Vec(g.GetProperty("normal"))));
        Assert.All(normals, n => Assert.True(n.Sum(c => c * c) > 0.5, string.Join(",", n)));
    }

    /// <summary>The quads of a wall 10 long, 0.2 thick and 3 high, turned 30 degrees about Z, with a
    /// 2 x 1.5 hole through it: the two skins around the hole, the outer sides and the hole's sides.</summary>
    private static (string Vertices, string Faces) HoledWallQuads()
    {
        double[] xs = [0, 4, 6, 10], zs = [0, 1, 2.5, 3];
        double cos = Math.Cos(Math.PI / 6), sin = Math.Sin(Math.PI / 6);
        var vertices = new List<string>();
        for (var side = 0; side < 2; side++)
            foreach (var x in xs)
                foreach (var z in zs)
                    vertices.Add(FormattableString.Invariant($"[{x * cos - side * 0.2 * sin},{x * sin + side * 0.2 * cos},{z}]"));
        int V(int i, int k, int side) => side * 16 + i * 4 + k;
        var faces = new List<string>();
        for (var side = 0; side < 2; side++)
            for (var i = 0; i < 3; i++)
                for (var k = 0; k < 3; k++)
                    if ((i, k) != (1, 1)) faces.Add($"[{V(i, k, side)},{V(i + 1, k, side)},{V(i + 1, k + 1, side)},{V(i, k + 1, side)}]");
        void Across(int i0, int k0, int i1, int k1) => faces.Add($"[{V(i0, k0, 0)},{V(i1, k1, 0)},{V(i1, k1, 1)},{V(i0, k0, 1)}]");
        for (var j = 0; j < 3; j++) { Across(j, 0, j + 1, 0); Across(j, 3, j + 1, 3); Across(0, j, 0, j + 1); Across(3, j, 3, j + 1); }
        Across(1, 1, 2, 1); Across(1, 2, 2, 2); Across(1, 1, 1, 2); Across(2, 1, 2, 2);
        return (string.Join(",", vertices), string.Join(",", faces));
    }

    [Fact]
    public void A_turned_wall_reports_its_one_hole_measured_in_the_wall_plane()
    {
        var (vertices, faces) = HoledWallQuads();
        var r = Ok(Op("mesh_subd", $$"""{"type":"mesh_from_points","vertices":[{{vertices}}],"faces":[{{faces}}]}""", "m"),
            Op("mesh_subd", """{"type":"subd_from_mesh","target":{"ref":"m"}}""", "s"),
            Op("mesh_subd", """{"type":"subd_to_brep","target":{"ref":"s"}}""", "w"),
            Op("query", """{"type":"get_object","target":{"ref":"w"},"detail":"full"}"""),
            Op("analyze", """{"target":{"ref":"w"}}"""));
        // The wall's top, bottom and ends are no opening, and the hole is as wide as it is in the wall.
        foreach (var geo in new[] { Data(r, 3), Data(r, 4) }.Select(d => d.GetProperty("geometry")))
        {
            Assert.Equal(1, geo.GetProperty("opening_count").GetInt32());
            Assert.Equal(new[] { 2, 1.5 }, Vec(Assert.Single(geo.GetProperty("openings").EnumerateArray()).GetProperty("size")));
        }
    }

    [Theory]
    [InlineData("by_point", """ "point":[0,0,15],"radius":10 """)]
    [InlineData("by_target", """ "targets":[{"ref":"seed"}],"radius":10 """)]
    public void Find_nearby_returns_objects_within_the_radius(string type, string args)
    {
        var r = Run(Op("create_primitive", """{"type":"point","location":[0,0,15]}""", "seed"));
        var seed = Ids(r, 0)[0];
        var near = Box(0); var far = Box(100);
        var data = Data(Ok(Op("find_nearby", $$"""{"type":"{{type}}",{{args}}}""")), 0);
        var ids = data.GetProperty("objects").EnumerateArray().Select(o => o.GetProperty("id").GetString()).ToList();
        Assert.Contains(near, ids);
        Assert.DoesNotContain(far, ids);
        if (type == "by_target") Assert.DoesNotContain(seed, ids);
    }

    [Fact]
    public void Orient_two_point_moves_the_target()
    {
        var a = Box(0);
        var r = Ok(Op("orient", $$"""{"type":"two_point","target":{{Target(a)}},"from_pt":[0,0,0],"to_pt":[5,0,2]}"""));
        var moved = Assert.Single(Ids(r, 0, "modified_ids"));
        Assert.Equal(new BoundingBox(new Point3d(5, 0, 2), new Point3d(15, 10, 12)), Bbox(moved));
    }

    [Fact]
    public void Block_analysis_describes_each_named_definition()
    {
        var a = Box(0);
        Ok(Op("block", $$"""{"action":"create_definition","definition_name":"B1","base_point":[0,0,0],"target":{{Target(a)}}}"""));
        var results = Data(Ok(Op("block_analysis", """{"definitions":["B1","missing"]}""")), 0).GetProperty("results");
        Assert.Equal(1, results[0].GetProperty("object_count").GetInt32());
        Assert.True(results[0].GetProperty("is_solid").GetBoolean());
        Assert.Equal("Definition not found", results[1].GetProperty("error").GetString());
    }
}
