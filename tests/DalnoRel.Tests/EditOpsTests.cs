using System.Text.Json;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace DalnoRel.Tests;

/// <summary>The creating and editing ops, each sent as the agent sends them (an ops/commit batch),
/// checked by what they made or changed in the document.</summary>
public sealed class EditOpsTests : OpsTestBase
{
    /// <summary>
    /// Axes of the world XY plane, spliced into op args through raw string interpolation.
    /// </summary>
    private const string XY = """{"x_axis":[1,0,0],"y_axis":[0,1,0]}""";

    // ---- create_primitive ----

    [Theory]
    [InlineData("""{"type":"line","from":[0,0,0],"to":[3,4,0]}""", 0, 0, 0, 3, 4, 0)]
    [InlineData("""{"type":"polyline","points":[[0,0,0],[2,0,0],[2,3,1]]}""", 0, 0, 0, 2, 3, 1)]
    [InlineData("""{"type":"circle","center":[1,1,0],"normal":[0,0,1],"radius":2}""", -1, -1, 0, 3, 3, 0)]
    [InlineData("""{"type":"circle","center":[0,0,0],"normal":[1,1,0],"radius":2}""", -1.414, -1.414, -2, 1.414, 1.414, 2)]
    [InlineData("""{"type":"arc","center":[0,0,0],"plane":{"x_axis":[1,0,0],"y_axis":[0,1,0]},"radius":2,"start_angle":90,"end_angle":180}""", -2, 0, 0, 0, 2, 0)]
    [InlineData("""{"type":"ellipse","center":[0,0,0],"plane":{"x_axis":[1,0,0],"y_axis":[0,1,0]},"radius_x":3,"radius_y":1}""", -3, -1, 0, 3, 1, 0)]
    [InlineData("""{"type":"rectangle","origin":[0,0,0],"plane":{"x_axis":[1,0,0],"y_axis":[0,1,0]},"width":4,"height":2,"anchor":"center"}""", -2, -1, 0, 2, 1, 0)]
    [InlineData("""{"type":"polygon","center":[0,0,0],"plane":{"x_axis":[1,0,0],"y_axis":[0,1,0]},"radius":1,"sides":4}""", -1, -1, 0, 1, 1, 0)]
    [InlineData("""{"type":"spiral","axis_start":[0,0,0],"axis_end":[0,0,1],"radius_point":[1,0,0],"turns":2,"height":4}""", -1, -1, 0, 1, 1, 4)]
    [InlineData("""{"type":"curve","points":[[0,0,0],[1,1,0],[2,0,0]]}""", 0, 0, 0, 2, 1, 0)]
    [InlineData("""{"type":"point","location":[1,2,3]}""", 1, 2, 3, 1, 2, 3)]
    public void CreatePrimitive_CurvesAndPoints(string args, double x0, double y0, double z0, double x1, double y1, double z1)
    {
        // Each case yields one created id from op 0, checked against the geometry's tight box. A
        // circle with normal (1,1,0) and radius 2 lies in a plane that holds Z, so it spans ±2 in
        // z and ±2/√2 ≈ ±1.414 in x and y. The arc of radius 2 from 90° to 180° runs from (0,2) to
        // (-2,0).
        var id = Single(Ok(Op("create_primitive", args)), 0);
        AssertBox(Box(id), x0, y0, z0, x1, y1, z1);
        Assert.True(Geometry(id) is Curve or Point);
    }

    [Theory]
    [InlineData("""{"type":"rectangle_surface","origin":[0,0,0],"plane":{"x_axis":[1,0,0],"y_axis":[0,1,0]},"width":2,"height":3}""", 0, 0, 0, 2, 3, 0)]
    [InlineData("""{"type":"sphere_surface","center":[0,0,0],"radius":1}""", -1, -1, -1, 1, 1, 1)]
    [InlineData("""{"type":"cone_surface","base":[0,0,0],"plane":{"x_axis":[1,0,0],"y_axis":[0,1,0]},"radius":1,"height":2}""", -1, -1, 0, 1, 1, 2)]
    [InlineData("""{"type":"cylinder_surface","base":[0,0,0],"plane":{"x_axis":[1,0,0],"y_axis":[0,1,0]},"radius":1,"height":2,"anchor":"center"}""", -1, -1, -1, 1, 1, 1)]
    [InlineData("""{"type":"torus_surface","center":[0,0,0],"plane":{"x_axis":[1,0,0],"y_axis":[0,1,0]},"major_radius":2,"minor_radius":0.5}""", -2.5, -2.5, -0.5, 2.5, 2.5, 0.5)]
    public void CreatePrimitive_Surfaces(string args, double x0, double y0, double z0, double x1, double y1, double z1)
    {
        // With anchor center, the cylinder's height of 2 is centred on its base, giving z -1..1.
        // The torus with major radius 2 and minor radius 0.5 reaches 2.5 outward and 0.5 up and
        // down.
        var id = Single(Ok(Op("create_primitive", args)), 0);
        AssertBox(Box(id), x0, y0, z0, x1, y1, z1);
    }

    [Theory]
    [InlineData("""{"type":"box","origin":[1,1,1],"plane":{"x_axis":[1,0,0],"y_axis":[0,1,0]},"size":[1,2,3]}""", 1, 1, 1, 2, 3, 4)]
    [InlineData("""{"type":"sphere","center":[0,0,0],"radius":2}""", -2, -2, -2, 2, 2, 2)]
    [InlineData("""{"type":"cone","base":[0,0,0],"plane":{"x_axis":[1,0,0],"y_axis":[0,1,0]},"radius":1,"height":3}""", -1, -1, 0, 1, 1, 3)]
    [InlineData("""{"type":"cylinder","base":[0,0,1],"plane":{"x_axis":[1,0,0],"y_axis":[0,1,0]},"radius":1,"height":2}""", -1, -1, 1, 1, 1, 3)]
    [InlineData("""{"type":"torus","center":[0,0,0],"plane":{"x_axis":[1,0,0],"y_axis":[0,1,0]},"major_radius":2,"minor_radius":0.5}""", -2.5, -2.5, -0.5, 2.5, 2.5, 0.5)]
    public void CreatePrimitive_Solids(string args, double x0, double y0, double z0, double x1, double y1, double z1)
    {
        // Solids must come back as closed Breps; the box at origin (1,1,1) with size (1,2,3)
        // reaches (2,3,4).
        var id = Single(Ok(Op("create_primitive", args)), 0);
        AssertBox(Box(id), x0, y0, z0, x1, y1, z1);
        Assert.True(Geometry(id) is Brep { IsSolid: true });
    }

    [Fact]
    public void CreatePrimitive_AppliesNameLayerAndColour_AndBindsItsRef()
    {
        // The layer is created first in the same batch so that the primitive's layer name
        // resolves; the batch's refs map must bind "p" to op 1's created id.
        var r = Ok(Op("manage_layers", """{"action":"create","name":"Walls"}"""),
            Op("create_primitive", """{"type":"point","location":[0,0,0],"name":"P","layer":"Walls","color":"#FF0000"}""", "p"));
        var id = Single(r, 1);
        Assert.Equal(id, r.GetProperty("refs").GetProperty("p")[0].GetString());
        var a = Attributes(id);
        Assert.Equal("P", a.Name);
        Assert.Equal("Walls", TestHost.Ui(() => _s.Doc.Layers[a.LayerIndex]!.FullPath));
        // Giving a colour makes the object the colour source, and #FF0000 reads back as red 255.
        Assert.Equal(ObjectColorSource.ColorFromObject, a.ColorSource);
        Assert.Equal(255, a.ObjectColor.R);
    }

    [Theory]
    [InlineData("""{"type":"circle","center":[0,0,0],"normal":[0,0,1]}""", "BAD_ARGS", "Missing required arg 'radius'")]
    [InlineData("""{"type":"circle","center":[0,0,0],"normal":[0,0,1],"radius":-1}""", "BAD_ARGS", "positive")]
    [InlineData("""{"type":"point","location":[0,0]}""", "BAD_ARGS", "3-element")]
    [InlineData("""{"type":"point","location":[0,0,0],"layer":"Nowhere"}""", "NOT_FOUND", "Nowhere")]
    [InlineData("""{"type":"curve","points":[[0,0,0],[1,0,0]],"order":"auto","closed":true}""", "BAD_ARGS", "closed")]
    public void CreatePrimitive_RefusesBadArgs_AndAddsNothing(string args, string code, string fragment)
    {
        // Covers a missing arg, a non-positive radius, a 2-element point, an unknown layer and a
        // closed two-point curve; in each case the refused batch leaves the document with no
        // objects.
        AssertError(Error(Op("create_primitive", args)), code, fragment);
        Assert.Equal(0, TestHost.Ui(() => _s.Doc.Objects.Count));
    }

    // ---- transform, array, place, deform ----

    [Theory]
    [InlineData("""{"type":"translate","delta":[1,2,3]}""", "modified_ids", 1, 2, 3, 2, 3, 4)]
    [InlineData("""{"type":"rotate","center":[0,0,0],"axis":[0,0,1],"angle_degrees":90}""", "modified_ids", -1, 0, 0, 0, 1, 1)]
    [InlineData("""{"type":"scale","center":[0,0,0],"factor":2}""", "modified_ids", 0, 0, 0, 2, 2, 2)]
    [InlineData("""{"type":"scale","center":[0,0,0],"factors":[1,2,3]}""", "modified_ids", 0, 0, 0, 1, 2, 3)]
    [InlineData("""{"type":"mirror","origin":[0,0,0],"normal":[1,0,0]}""", "created_ids", -1, 0, 0, 0, 1, 1)]
    [InlineData("""{"type":"plane_to_plane","source_plane":{"origin":[0,0,0],"x_axis":[1,0,0],"y_axis":[0,1,0]},"dest_plane":{"origin":[5,0,0],"x_axis":[0,1,0],"y_axis":[-1,0,0]}}""", "modified_ids", 4, 0, 0, 5, 1, 1)]
    [InlineData("""{"type":"translate","delta":[0,0,5],"copy":true}""", "created_ids", 0, 0, 5, 1, 1, 6)]
    public void Transform_MovesOrCopiesTheRefTarget(string args, string kind, double x0, double y0, double z0, double x1, double y1, double z1)
    {
        // Op 0 makes a unit box spanning 0..1 on each axis, bound to "b". For example,
        // plane_to_plane moves x to (0,1,0) and y to (-1,0,0) at origin (5,0,0), so (1,0,0) goes
        // to (5,1,0) and (0,1,0) to (4,0,0), giving x 4..5 and y 0..1.
        var r = Ok(Op("create_primitive", UnitBox, "b"), Op("transform", WithTarget(args, "b")));
        var box = Single(r, 0);
        var result = Single(r, 1, kind);
        AssertBox(Box(result), x0, y0, z0, x1, y1, z1);
        // A move or rotate keeps the box's id and leaves one object; mirror and copy:true add a
        // new id and leave the original box at 0..1.
        if (kind == "modified_ids") Assert.Equal(box, result);
        else AssertBox(Box(box), 0, 0, 0, 1, 1, 1);
        Assert.Equal(kind == "modified_ids" ? 1 : 2, TestHost.Ui(() => _s.Doc.Objects.Count));
    }

    [Theory]
    [InlineData("""{"type":"linear","direction":[1,0,0],"count":3,"spacing":2}""", 2, 4, 0, 0, 6, 0, 0)]
    [InlineData("""{"type":"polar","center":[0,0,0],"axis":[0,0,1],"count":4}""", 3, -2, -2, 0, 0, 2, 0)]
    [InlineData("""{"type":"rectangular","x_count":2,"x_spacing":1,"y_count":3,"y_spacing":2}""", 5, 2, 0, 0, 3, 4, 0)]
    public void Array_CopiesThePointToEachCell(string args, int copies, double x0, double y0, double z0, double x1, double y1, double z1)
    {
        // The source point is at (2,0,0), and each count includes it. Linear count 3 with spacing
        // 2 adds copies at x 4 and 6. Polar count 4 adds three, at (0,2), (-2,0) and (0,-2). The 2
        // by 3 grid adds five.
        var r = Ok(Op("create_primitive", """{"type":"point","location":[2,0,0]}""", "p"),
            Op("array", WithTarget(args, "p")));
        var created = Ids(r, 1);
        Assert.Equal(copies, created.Count);
        AssertBox(Box(created.ToArray()), x0, y0, z0, x1, y1, z1);
    }

    [Theory]
    [InlineData("none", -1, 9.5, 0, 1, 10.5, 1)]
    [InlineData("tangent", -0.5, 9, 0, 0.5, 11, 1)]
    public void Place_AlongPath_StandsCopiesOnEachStation(string align, double x0, double y0, double z0, double x1, double y1, double z1)
    {
        // Two stations on a path of length 10 along Y fall at its start and end. The second copy
        // of the 2×1×1 box is centred on (0,10) with its bottom at z 0. With tangent alignment it
        // is turned so its long side runs along Y: x ±0.5, y 9..11.
        var r = Ok(Op("create_primitive", """{"type":"line","from":[0,0,0],"to":[0,10,0]}""", "path"),
            Op("create_primitive", $$"""{"type":"box","origin":[0,0,0],"plane":{{XY}},"size":[2,1,1]}""", "b"),
            Op("place", $$"""{"mode":"path","path":{"ref":"path"},"target":{"ref":"b"},"count":2,"align":"{{align}}"}"""));
        var created = Ids(r, 2);
        Assert.Equal(2, created.Count);
        Assert.Equal(2, Data(r, 2).GetProperty("placements").GetInt32());
        AssertBox(Box(created[1]), x0, y0, z0, x1, y1, z1);
    }

    [Fact]
    public void Place_OnSurface_FillsTheUvGrid()
    {
        // A 3 by 2 grid on the 4×2 surface puts points at u 0, 2, 4 and v 0, 2, six in all. The
        // second created point is (2,0,0), so u steps before v. The source point's own location
        // (7,7,7) is not among the results.
        var r = Ok(Op("create_primitive", $$"""{"type":"rectangle_surface","origin":[0,0,0],"plane":{{XY}},"width":4,"height":2}""", "s"),
            Op("create_primitive", """{"type":"point","location":[7,7,7]}""", "p"),
            Op("place", """{"mode":"surface","surface":{"ref":"s"},"target":{"ref":"p"},"u_count":3,"v_count":2}"""));
        var created = Ids(r, 2);
        Assert.Equal(6, created.Count);
        AssertBox(Box(created.ToArray()), 0, 0, 0, 4, 2, 0);
        AssertBox(Box(created[1]), 2, 0, 0, 2, 0, 0);
    }

    [Fact]
    public void Place_WithDefinitionName_InsertsBlockInstances()
    {
        // Spacing 3 along a line of length 6 gives stations at 0, 3 and 6. Each is an instance of
        // Post, and the last instance's transform carries the origin to (6,0,0).
        var r = Ok(Op("create_primitive", """{"type":"point","location":[0,0,0]}""", "p"),
            Op("block", """{"action":"create_definition","definition_name":"Post","base_point":[0,0,0],"target":{"ref":"p"}}"""),
            Op("create_primitive", """{"type":"line","from":[0,0,0],"to":[6,0,0]}""", "path"),
            Op("place", """{"mode":"path","path":{"ref":"path"},"definition_name":"Post","spacing":3}"""));
        var created = Ids(r, 3);
        Assert.Equal(3, created.Count);
        var last = Assert.IsType<InstanceObject>(Find(created[2]));
        Assert.Equal("Post", TestHost.Ui(() => last.InstanceDefinition.Name));
        AssertPoint(new Point3d(6, 0, 0), last.InstanceXform * Point3d.Origin);
    }

    [Theory]
    [InlineData("box", """{"type":"twist","axis_start":[0,0,0],"axis_end":[0,0,4],"angle_degrees":45}""", -1.4142, -1.4142, 0, 1.4142, 1.4142, 4)]
    [InlineData("box", """{"type":"taper","axis_start":[0,0,0],"axis_end":[0,0,4],"start_radius":1,"end_radius":2}""", -2, -2, 0, 2, 2, 4)]
    [InlineData("box", """{"type":"stretch","axis_start":[0,0,0],"axis_end":[0,0,4],"length":8}""", -1, -1, 0, 1, 1, 8)]
    [InlineData("spine", """{"type":"bend","spine_start":[0,0,0],"spine_end":[0,0,4],"bend_point":[1,0,2.6457513]}""", 0, 0, 0, 1.8391, 0, 3.3659)]
    [InlineData("flow_curve", """{"type":"flow_along_curve","base_curve":{"ref":"a"},"target_curve":{"ref":"c"}}""", 0, 5, 1, 0, 5, 1)]
    [InlineData("flow_surface", """{"type":"flow_along_surface","base_surface":{"ref":"a"},"target_surface":{"ref":"c"}}""", 10, 10, 6, 10, 10, 6)]
    public void Deform_ReshapesTheTargetInPlace(string setup, string args, double x0, double y0, double z0, double x1, double y1, double z1)
    {
        // Setup ops come first and deform last, so the target comes from the op just before it,
        // and deform must report that same id as modified. A 45° twist of the 2×2 box swings
        // corners out to √2 ≈ 1.4142 on the axes. A stretch to length 8 doubles the axis of 4.
        // flow_surface carries (5,5,1), halfway across the 10 surface and 1 above it, to halfway
        // across the 20 surface at z 5, giving (10,10,6).
        var ops = Setup(setup).Append(Op("deform", WithTarget(args, "t"))).ToArray();
        var r = Ok(ops);
        var target = Single(r, ops.Length - 2);
        Assert.Equal(target, Single(r, ops.Length - 1, "modified_ids"));
        AssertBox(Box(target), x0, y0, z0, x1, y1, z1);
    }

    // ---- extrude, surface, curve, project ----

    [Theory]
    [InlineData("rect", """{"type":"straight","direction":[0,0,2],"distance":3}""", true, "prof_extrude", 0, 0, 0, 2, 1, 3)]
    [InlineData("rect", """{"type":"straight","direction":[0,0,1],"distance":3,"cap_mode":"none"}""", false, "prof_extrude", 0, 0, 0, 2, 1, 3)]
    [InlineData("circle", """{"type":"to_point","point":[0,0,2]}""", true, "prof_extrude_to_point", -1, -1, 0, 1, 1, 2)]
    public void Extrude_ReplacesTheProfileWithABrep(string setup, string args, bool solid, string name, double x0, double y0, double z0, double x1, double y1, double z1)
    {
        // Direction (0,0,2) with distance 3 still reaches z 3, so distance sets the length;
        // cap_mode none leaves the result open rather than solid.
        var r = Ok(Setup(setup).Append(Op("extrude", WithTarget(args, "t"))).ToArray());
        var profile = Single(r, 0);
        var brep = Single(r, 1);
        // The profile is consumed and removed, and the Brep carries the profile's name with a
        // suffix for the extrusion kind, such as "prof" to "prof_extrude".
        Assert.Equal(profile, Single(r, 1, "consumed_ids"));
        Assert.Null(Find(profile));
        AssertBox(Box(brep), x0, y0, z0, x1, y1, z1);
        Assert.Equal(solid, Data(r, 1).GetProperty("results")[0].GetProperty("is_solid").GetBoolean());
        Assert.Equal(name, Attributes(brep).Name);
    }

    [Theory]
    [InlineData("circles", """{"type":"loft","profiles":[{"ref":"t"},{"ref":"u"}]}""", -1, -1, 0, 1, 1, 2)]
    [InlineData("upright", """{"type":"revolve","profile":{"ref":"t"},"axis_start":[0,0,0],"axis_end":[0,0,1]}""", -1, -1, 0, 1, 1, 2)]
    [InlineData("rect", """{"type":"planar","targets":[{"ref":"t"}]}""", 0, 0, 0, 2, 1, 0)]
    [InlineData("circle", """{"type":"patch","targets":[{"ref":"t"}]}""", -1, -1, 0, 1, 1, 0)]
    public void Surface_BuildsABrepFromItsCurves(string setup, string args, double x0, double y0, double z0, double x1, double y1, double z1)
    {
        // The surface op takes no target; its first input curve stays in the document. Revolving
        // the upright line at x 1 about Z gives a cylinder of radius 1, and lofting two unit
        // circles 2 apart gives z 0..2.
        var ops = Setup(setup).Append(Op("surface", args)).ToArray();
        var r = Ok(ops);
        var brep = Single(r, ops.Length - 1);
        Assert.IsType<Brep>(Geometry(brep));
        AssertBox(Box(brep), x0, y0, z0, x1, y1, z1);
        Assert.NotNull(Find(Single(r, 0)));
    }

    [Theory]
    [InlineData("corner", """{"type":"fillet","target":{"ref":"t"},"radius":1}""", 1, 1, 0, 0, 0, 4, 4, 0)]
    [InlineData("line10", """{"type":"offset","target":{"ref":"t"},"distance":2,"plane_normal":[0,0,1],"direction":{"toward":[5,5,0]}}""", 1, 0, 0, 2, 0, 10, 2, 0)]
    [InlineData("line10", """{"type":"offset","target":{"ref":"t"},"distance":2,"plane_normal":[0,0,1],"direction":{"away_from":[5,5,0]}}""", 1, 0, 0, -2, 0, 10, -2, 0)]
    [InlineData("rect", """{"type":"offset","target":{"ref":"t"},"distance":0.5,"plane_normal":[0,0,1],"direction":"outward","corner_style":"round"}""", 1, 0, -0.5, -0.5, 0, 2.5, 1.5, 0)]
    [InlineData("corner", """{"type":"offset","target":{"ref":"t"},"distance":0.5,"plane_normal":[0,0,1],"direction":"inward","corner_style":"chamfer"}""", 1, 0, 0, 0.5, 0, 3.5, 4, 0)]
    [InlineData("twolines", """{"type":"blend","curve_a":{"ref":"t"},"curve_b":{"ref":"u"},"continuity":"tangent"}""", 1, 0, 1, 0, 0, 3, 1, 0)]
    [InlineData("chain", """{"type":"join","targets":[{"ref":"t"},{"ref":"u"}]}""", 1, 2, 0, 0, 0, 1, 1, 0)]
    [InlineData("line10", """{"type":"extend","target":{"ref":"t"},"end":"both","length":1}""", 1, 1, -1, 0, 0, 11, 0, 0)]
    [InlineData("line10", """{"type":"divide","target":{"ref":"t"},"count":5,"create_points":true}""", 6, 0, 0, 0, 0, 10, 0, 0)]
    [InlineData("line10", """{"type":"split","target":{"ref":"t"},"at":[[2,0,0],[7,0,0]]}""", 3, 1, 0, 0, 0, 10, 0, 0)]
    public void Curve_EditsAndReportsWhatItMadeAndUsedUp(string setup, string args, int created, int consumed,
        double x0, double y0, double z0, double x1, double y1, double z1)
    {
        // The counts are ids from the last op, and every consumed id must be gone. Offsetting the
        // X-axis line by 2 toward (5,5,0) lands at y 2, and away from it at y -2. Blend spans
        // (1,0,0) to (3,1,0). Extending both ends by 1 turns 0..10 into -1..11. Divide count 5
        // with points makes six, both ends included. Two split points make three pieces.
        var ops = Setup(setup).Append(Op("curve", args)).ToArray();
        var r = Ok(ops);
        var made = Ids(r, ops.Length - 1);
        Assert.Equal(created, made.Count);
        // consumed_ids are only read when some are expected.
        var usedUp = consumed == 0 ? new List<string>() : Ids(r, ops.Length - 1, "consumed_ids");
        Assert.Equal(consumed, usedUp.Count);
        Assert.All(usedUp, id => Assert.Null(Find(id)));
        AssertBox(Box(made.ToArray()), x0, y0, z0, x1, y1, z1);
    }

    [Fact]
    public void Curve_FilletRoundsTheCorner()
    {
        var r = Ok(Setup("corner").Append(Op("curve", """{"type":"fillet","target":{"ref":"t"},"radius":1}""")).ToArray());
        var curve = Assert.IsAssignableFrom<Curve>(Geometry(Single(r, 1)));
        // The 8-long corner loses 1 from each leg and gains a quarter arc, so its length is 6 +
        // π/2. The arc centre at (3,1) is √2 from the corner (4,0), so the nearest curve point is
        // √2 - 1 away.
        Assert.Equal(6 + Math.PI / 2, curve.GetLength(), 3);
        Assert.True(curve.ClosestPoint(new Point3d(4, 0, 0), out var t));
        Assert.Equal(Math.Sqrt(2) - 1, curve.PointAt(t).DistanceTo(new Point3d(4, 0, 0)), 3);
    }

    [Fact]
    public void Curve_SplitAndDivide_ReportPiecesAndPoints()
    {
        var r = Ok(Op("create_primitive", """{"type":"line","from":[0,0,0],"to":[10,0,0]}""", "t"),
            Op("curve", """{"type":"divide","target":{"ref":"t"},"spacing":4}"""),
            Op("curve", """{"type":"split","target":{"ref":"t"},"at":[[7,0,0],[2,0,0]]}"""));
        // Spacing 4 on a line of length 10 gives points at 0, 4 and 8. The split points are given
        // out of order, yet the pieces come back along the curve: 2, 5 and 3 long.
        var divide = Data(r, 1).GetProperty("results")[0];
        Assert.Equal(3, divide.GetProperty("point_count").GetInt32());
        Assert.Equal(8, divide.GetProperty("points")[2][0].GetDouble(), 6);
        Assert.Empty(Ids(r, 1)); // divide without create_points adds nothing
        var split = Data(r, 2).GetProperty("results")[0];
        Assert.Equal([2.0, 5.0, 3.0], split.GetProperty("lengths").EnumerateArray().Select(e => e.GetDouble()));
    }

    [Theory]
    [InlineData("high_line", """{"onto":{"origin":[0,0,0],"x_axis":[1,0,0],"y_axis":[0,1,0]}}""", 0, 0, 0, 0, 2, 0, 0)]
    [InlineData("high_point", """{"onto":{"origin":[0,0,0],"x_axis":[1,0,0],"y_axis":[0,1,0]},"direction":[1,0,-1],"copy":false}""", 1, 3, 0, 0, 3, 0, 0)]
    [InlineData("high_point", """{"onto":{"ref":"s"},"copy":false}""", 1, 1, 0, 0, 1, 0, 0)]
    public void Project_CastsOntoThePlaneOrSurface(string setup, string args, int consumed, double x0, double y0, double z0, double x1, double y1, double z1)
    {
        // With copy left out, the source stays; with copy false, it is consumed. Projecting
        // (1,0,2) along (1,0,-1) onto z 0 moves it 2 in x, to (3,0,0). The projection onto the
        // surface lands at (1,0,0).
        var ops = Setup(setup).Append(Op("project", WithTarget(args, "t"))).ToArray();
        var r = Ok(ops);
        var source = Single(r, 0);
        AssertBox(Box(Single(r, ops.Length - 1)), x0, y0, z0, x1, y1, z1);
        Assert.Equal(consumed == 0, Find(source) != null);
    }

    // ---- delete, group, set_attributes ----

    [Fact]
    public void Delete_RemovesTargets_AndListsIdsItCouldNotFind()
    {
        // The found id comes back as consumed, and the unknown one is listed in skipped_not_found
        // without failing the batch.
        var a = Single(Ok(Op("create_primitive", """{"type":"point","location":[0,0,0]}""")), 0);
        var missing = Guid.NewGuid().ToString();
        var r = Ok(Op("delete", $$$"""{"target":{"ids":["{{{a}}}","{{{missing}}}"]}}"""));
        Assert.Equal(a, Single(r, 0, "consumed_ids"));
        Assert.Equal(missing, Data(r, 0).GetProperty("skipped_not_found")[0].GetString());
        Assert.Equal(0, TestHost.Ui(() => _s.Doc.Objects.Count));
    }

    [Fact]
    public void Group_EveryAction()
    {
        // The group ops run in order: after adding b the group has 2 members, and removing a
        // leaves only b, which matches the document's group.
        var r = Ok(Op("create_primitive", """{"type":"point","location":[0,0,0]}""", "a"),
            Op("create_primitive", """{"type":"point","location":[1,0,0]}""", "b"),
            Op("group", """{"action":"create","name":"Pair","targets":[{"ref":"a"}]}"""),
            Op("group", """{"action":"add_members","group":"Pair","targets":[{"ref":"b"}]}"""),
            Op("group", """{"action":"get_members","group":"Pair"}"""),
            Op("group", """{"action":"list"}"""),
            Op("group", """{"action":"remove_members","group":"Pair","targets":[{"ref":"a"}]}"""));
        Assert.Equal(2, Data(r, 3).GetProperty("member_count").GetInt32());
        Assert.Equal(2, Data(r, 4).GetProperty("members").GetArrayLength());
        Assert.Equal("Pair", Data(r, 5).GetProperty("groups")[0].GetProperty("group").GetString());
        Assert.Equal(1, Data(r, 6).GetProperty("removed").GetInt32());
        var index = TestHost.Ui(() => _s.Doc.Groups.Find("Pair"));
        Assert.Equal([Single(r, 1)], TestHost.Ui(() => _s.Doc.Groups.GroupMembers(index).Select(o => o.Id.ToString()).ToList()));

        // After dissolve, Groups.Find returns -1 and b's attributes hold no group list.
        var d = Ok(Op("group", """{"action":"dissolve","group":"Pair"}"""));
        Assert.Equal("Pair", Data(d, 0).GetProperty("dissolved_group").GetString());
        Assert.Equal(-1, TestHost.Ui(() => _s.Doc.Groups.Find("Pair")));
        Assert.Null(Attributes(Single(r, 1)).GetGroupList());
    }

    [Fact]
    public void SetAttributes_AppliesEveryRequestedAttribute()
    {
        var layer = Data(Ok(Op("manage_layers", """{"action":"create","name":"Paint"}""")), 0).GetProperty("layer_id").GetString();
        // The layer is chosen by the id returned from its create op. The colour is given as an RGB
        // array. line_weight 0.5 makes the object the plot-weight source, print_color #010203
        // reads back as blue 3, and one user_text key counts as one key changed.
        var r = Ok(Op("create_primitive", UnitBox, "b"),
            Op("set_attributes", $$$"""{"target":{"ref":"b"},"name":"Crate","layer_id":"{{{layer}}}","color":[0,128,255],"line_weight":0.5,"print_color":"#010203","visible":false,"user_text":{"k":"v"}}"""));
        var a = Attributes(Single(r, 1, "modified_ids"));
        Assert.Equal("Crate", a.Name);
        Assert.Equal(layer, TestHost.Ui(() => _s.Doc.Layers[a.LayerIndex]!.Id.ToString()));
        Assert.Equal((0, 128, 255), (a.ObjectColor.R, a.ObjectColor.G, a.ObjectColor.B));
        Assert.Equal((0.5, ObjectPlotWeightSource.PlotWeightFromObject), (a.PlotWeight, a.PlotWeightSource));
        Assert.Equal(3, a.PlotColor.B);
        Assert.False(a.Visible);
        Assert.Equal("v", a.GetUserString("k"));
        Assert.Equal(1, Data(r, 1).GetProperty("user_text_keys_changed").GetInt32());
        // The box is new in this batch, so its summary carries its geometry, not metadata only.
        Assert.False(r.GetProperty("object_summaries")[0].TryGetProperty("metadata_only", out _));
    }

    // ---- manage_layers, block ----

    [Fact]
    public void ManageLayers_EveryAction()
    {
        // Creating "Site::Walls" also makes "Site", so a later create of "Site" reports
        // already_existed.
        var r = Ok(Op("manage_layers", """{"action":"create","name":"Site::Walls","color":"#00FF00"}"""),
            Op("create_primitive", """{"type":"point","location":[0,0,0],"layer":"Site::Walls"}"""));
        var created = Data(r, 0);
        Assert.Equal("Site::Walls", created.GetProperty("layer_path").GetString());
        var id = created.GetProperty("layer_id").GetString()!;
        var point = Single(r, 1);

        // Renaming to Fences and setting the parent to root makes the full path just "Fences"; the
        // list row still counts the one point on it.
        r = Ok(Op("manage_layers", """{"action":"create","name":"Site"}"""),
            Op("manage_layers", $$"""{"action":"rename","layer_id":"{{id}}","new_name":"Fences"}"""),
            Op("manage_layers", $$"""{"action":"set_properties","layer_id":"{{id}}","visible":false,"locked":true,"color":"#0000FF","parent_layer_id":"root"}"""),
            Op("manage_layers", """{"action":"list"}"""));
        Assert.True(Data(r, 0).GetProperty("already_existed").GetBoolean());
        var layer = TestHost.Ui(() => _s.Doc.Layers.FindId(Guid.Parse(id)))!;
        Assert.Equal(("Fences", false, true, 255), (layer.FullPath, layer.IsVisible, layer.IsLocked, layer.Color.B));
        var row = Data(r, 3).GetProperty("layers").EnumerateArray().Single(l => l.GetProperty("layer_id").GetString() == id);
        Assert.Equal(1, row.GetProperty("object_count").GetInt32());

        // Deleting the layer moves its one point to another layer; deleting the default layer at
        // index 0 is refused.
        r = Ok(Op("manage_layers", $$"""{"action":"delete","layer_id":"{{id}}"}"""));
        Assert.Equal(1, Data(r, 0).GetProperty("objects_rehomed").GetInt32());
        Assert.Null(TestHost.Ui(() => _s.Doc.Layers.FindId(Guid.Parse(id))));
        Assert.NotEqual(layer.Index, Attributes(point).LayerIndex);

        var defaultLayer = TestHost.Ui(() => _s.Doc.Layers[0]!.Id);
        AssertError(Error(Op("manage_layers", $$"""{"action":"delete","layer_id":"{{defaultLayer}}"}""")), "BAD_ARGS", "default layer");
    }

    [Fact]
    public void Block_DefineInsertListAndExplode()
    {
        // The box is consumed into Chair. The instance at (10,0,0), turned 90°, maps (1,0,0) to
        // (10,1,0), and the definition lists one instance.
        var r = Ok(Op("create_primitive", UnitBox, "b"),
            Op("block", """{"action":"create_definition","definition_name":"Chair","base_point":[0,0,0],"target":{"ref":"b"}}"""),
            Op("block", """{"action":"insert_instance","definition_name":"Chair","insertion_point":[10,0,0],"rotation_degrees":90}""", "i"),
            Op("block", """{"action":"list_definitions"}"""),
            Op("block", """{"action":"list_instances","definition_name":"Chair"}"""));
        Assert.Equal(Single(r, 0), Single(r, 1, "consumed_ids"));
        var instance = Assert.IsType<InstanceObject>(Find(Single(r, 2)));
        Assert.Equal(new Point3d(10, 1, 0), instance.InstanceXform * new Point3d(1, 0, 0));
        var definition = Data(r, 3).GetProperty("definitions")[0];
        Assert.Equal(("Chair", 1), (definition.GetProperty("name").GetString(), definition.GetProperty("instance_count").GetInt32()));
        Assert.Equal(instance.Id.ToString(), Data(r, 4).GetProperty("instances")[0].GetProperty("instance_id").GetString());

        // The ref bound in the first batch still names the instance in the next one.
        r = Ok(Op("block", """{"action":"explode_instance","target":{"ref":"i"}}"""));
        // Explosion consumes the instance, and the box is turned the same way: x -1..0 and y 0..1,
        // moved 10 in x to give 9..10.
        Assert.Equal(instance.Id.ToString(), Single(r, 0, "consumed_ids"));
        AssertBox(Box(Single(r, 0)), 9, 0, 0, 10, 1, 1);
    }

    [Fact]
    public void Block_InstanceTurnedOntoItsSide_IsNotReportedExact()
    {
        // Spaces are stripped from the summaries text so the match holds however the JSON is
        // spaced.
        var r = Ok(Op("create_primitive", UnitBox, "b"),
            Op("block", """{"action":"create_definition","definition_name":"Post","base_point":[0,0,0],"target":{"ref":"b"}}"""),
            Op("block", """{"action":"insert_instance","definition_name":"Post","insertion_point":[0,0,0],"normal":[1,0,0]}"""));
        // rotation_degrees carries only the turn about Z, so this tilt cannot be replayed from it.
        Assert.Contains("\"instance_transform_exact\":false", r.GetProperty("object_summaries").ToString().Replace(" ", ""));
    }

    [Fact]
    public void Block_RenameUpdateReplaceAndDelete()
    {
        // Op 4 is the instance of A, bound to "i". Op 7 replaces A2's geometry with the 3×3×3 box.
        // Op 8 points the instance at B. The instance still used A2 when op 7 ran, so op 7 reports
        // one instance updated.
        var r = Ok(Op("create_primitive", UnitBox, "b"),
            Op("block", """{"action":"create_definition","definition_name":"A","base_point":[0,0,0],"target":{"ref":"b"}}"""),
            Op("create_primitive", """{"type":"point","location":[5,5,5]}""", "p"),
            Op("block", """{"action":"create_definition","definition_name":"B","base_point":[5,5,5],"target":{"ref":"p"}}"""),
            Op("block", """{"action":"insert_instance","definition_name":"A","insertion_point":[0,0,0]}""", "i"),
            Op("block", """{"action":"rename_definition","definition_name":"A","new_definition_name":"A2"}"""),
            Op("create_primitive", $$"""{"type":"box","origin":[0,0,0],"plane":{{XY}},"size":[3,3,3]}""", "nb"),
            Op("block", """{"action":"update_definition","definition_name":"A2","new_geometry_target":{"ref":"nb"}}"""),
            Op("block", """{"action":"replace_instance","target":{"ref":"i"},"definition_name":"B"}"""));
        Assert.Equal(1, Data(r, 7).GetProperty("instances_updated").GetInt32());
        var a2 = TestHost.Ui(() => _s.Doc.InstanceDefinitions.Find("A2"))!;
        Assert.Null(TestHost.Ui(() => _s.Doc.InstanceDefinitions.Find("A")));
        AssertBox(TestHost.Ui(() => a2.GetObjects()[0].Geometry.GetBoundingBox(true)), 0, 0, 0, 3, 3, 3);
        var instance = Single(r, 4);
        Assert.Equal(instance, Single(r, 8, "modified_ids"));
        Assert.Equal("B", TestHost.Ui(() => ((InstanceObject)_s.Doc.Objects.FindId(Guid.Parse(instance))!).InstanceDefinition.Name));

        // B still has the instance, so a plain delete fails with HAS_INSTANCES; delete_instances
        // then consumes the instance along with the definition.
        AssertError(Error(Op("block", """{"action":"delete_definition","definition_name":"B"}""")), "HAS_INSTANCES", "1 instance");
        r = Ok(Op("block", """{"action":"delete_definition","definition_name":"B","delete_instances":true}"""));
        Assert.Equal(instance, Single(r, 0, "consumed_ids"));
        Assert.Null(Find(instance));
        Assert.Null(TestHost.Ui(() => _s.Doc.InstanceDefinitions.Find("B")));
    }

    // ---- annotate, materials, document text, cplane, view ----

    [Fact]
    public void Annotate_TextLeaderHatchAndModifyHatch()
    {
        // The rectangle comes from an earlier batch and reaches the hatch by id, not by ref.
        var rect = Single(Ok(Op("create_primitive", $$"""{"type":"rectangle","origin":[0,0,0],"plane":{{XY}},"width":2,"height":1}""")), 0);
        // The leader's points span (0,0) to (3,1), with (1,1) given twice. The text is centred at
        // height 2 on the Notes layer. The hatch rotation of 90 is given in degrees and read back
        // as π/2 radians.
        var r = Ok(Op("manage_layers", """{"action":"create","name":"Notes"}"""),
            Op("annotate", """{"kind":"text","text":"Hi","plane":{"origin":[1,1,0],"x_axis":[1,0,0],"y_axis":[0,1,0]},"height":2,"justification":"center","layer":"Notes"}"""),
            Op("annotate", """{"kind":"leader","points":[[0,0,0],[1,1,0],[1,1,0],[3,1,0]],"text":"L"}"""),
            Op("annotate", $$"""{"kind":"hatch","curve_ids":["{{rect}}"],"pattern":"Grid","scale":2,"rotation":90}"""));
        var text = Assert.IsType<TextEntity>(Geometry(Single(r, 1)));
        Assert.Equal(("Hi", 2.0, TextJustification.Center), (text.PlainText, text.TextHeight, text.Justification));
        Assert.Equal("Notes", TestHost.Ui(() => _s.Doc.Layers[Attributes(Single(r, 1)).LayerIndex]!.FullPath));
        AssertBox(Box(Single(r, 2)), 0, 0, 0, 3, 1, 0);
        var hatchId = Single(r, 3);
        var hatch = Assert.IsType<Hatch>(Geometry(hatchId));
        AssertBox(Box(hatchId), 0, 0, 0, 2, 1, 0);
        Assert.Equal(("Grid", 2.0), (PatternName(hatch.PatternIndex), hatch.PatternScale));
        Assert.Equal(Math.PI / 2, hatch.PatternRotation, 6);

        // modify_hatch changes only pattern and scale; the earlier rotation of π/2 stays.
        r = Ok(Op("annotate", $$"""{"kind":"modify_hatch","ids":["{{hatchId}}"],"pattern":"Solid","scale":3}"""));
        Assert.Equal(hatchId, Single(r, 0, "modified_ids"));
        hatch = Assert.IsType<Hatch>(Geometry(hatchId));
        Assert.Equal(("Solid", 3.0), (PatternName(hatch.PatternIndex), hatch.PatternScale));
        Assert.Equal(Math.PI / 2, hatch.PatternRotation, 6);
    }

    [Fact]
    public void ManageMaterials_CreateListAndAssign()
    {
        // create returns the material's table index as its id; assigning by name makes the object
        // the material source, and list then counts one material.
        var r = Ok(Op("manage_materials", """{"action":"create","name":"Steel","color":"#808080","gloss":0.5,"transparency":0.25}"""),
            Op("create_primitive", UnitBox, "b"),
            Op("set_attributes", """{"target":{"ref":"b"},"material":"Steel"}"""),
            Op("manage_materials", """{"action":"list"}"""));
        var created = Data(r, 0);
        Assert.Equal(("#808080", 0.25), (created.GetProperty("color").GetString(), created.GetProperty("transparency").GetDouble()));
        var index = created.GetProperty("id").GetInt32();
        Assert.Equal("Steel", Data(r, 2).GetProperty("material_name").GetString());
        var a = Attributes(Single(r, 1));
        Assert.Equal((index, ObjectMaterialSource.MaterialFromObject), (a.MaterialIndex, a.MaterialSource));
        Assert.Equal(1, Data(r, 3).GetProperty("count").GetInt32());
        Assert.Equal("Steel", TestHost.Ui(() => _s.Doc.Materials[index]!.Name));

        // A second create with the same name is refused.
        AssertError(Error(Op("manage_materials", """{"action":"create","name":"Steel"}""")), "BAD_ARGS", "already exists");
    }

    [Fact]
    public void ManageDocumentText_WriteDeleteAndRead()
    {
        // Writing null for a key deletes it, so read returns only project; the document strings
        // show the same.
        var r = Ok(Op("manage_document_text", """{"action":"write","user_text":{"project":"P1","level":"L2"}}"""));
        Assert.Equal(2, Data(r, 0).GetProperty("keys_written").GetInt32());
        r = Ok(Op("manage_document_text", """{"action":"write","user_text":{"level":null}}"""),
            Op("manage_document_text", """{"action":"read"}"""));
        Assert.Equal(1, Data(r, 0).GetProperty("keys_deleted").GetInt32());
        Assert.Equal("""{"project":"P1"}""", Data(r, 1).GetProperty("user_text").GetRawText());
        Assert.Equal(("P1", null), TestHost.Ui(() => (_s.Doc.Strings.GetValue("project"), _s.Doc.Strings.GetValue("level"))));
    }

    [Theory]
    [InlineData("""{"action":"set_plane","plane":{"origin":[1,2,3],"x_axis":[0,1,0],"y_axis":[0,0,1]}}""", 1, 2, 3, 1, 0, 0)]
    [InlineData("""{"action":"set_preset","preset":"front"}""", 0, 0, 0, 0, -1, 0)]
    [InlineData("""{"action":"set_three_point","origin":[1,0,0],"x_point":[1,2,0],"y_point":[0,1,0]}""", 1, 0, 0, 0, 0, 1)]
    [InlineData("""{"action":"set_elevation","elevation":5}""", 0, 0, 5, 0, 0, 1)]
    [InlineData("""{"action":"set_rotate","axis":"x","angle_degrees":90}""", 0, 0, 0, 0, -1, 0)]
    [InlineData("""{"action":"set_surface","target":{"ref":"b"},"point":[0.5,0.5,5]}""", 0.5, 0.5, 1, 0, 0, 1)]
    public void ManageCplane_SetsTheViewportCplane(string args, double ox, double oy, double oz, double zx, double zy, double zz)
    {
        // Expected origin and Z axis. For set_three_point, X toward (1,2,0) from (1,0,0) is
        // (0,1,0), Y toward (0,1,0) is (-1,1,0), and X × Y is (0,0,1). A 90° set_rotate about x
        // turns Z to (0,-1,0). set_surface carries (0.5,0.5,5) to the unit box's top at z 1.
        var r = Ok(Op("create_primitive", UnitBox, "b"), Op("manage_cplane", args));
        var plane = TestHost.Ui(() => _s.Doc.Views.ActiveView!.ActiveViewport.ConstructionPlane());
        AssertPoint(new Point3d(ox, oy, oz), plane.Origin);
        AssertPoint(new Point3d(zx, zy, zz), (Point3d)plane.ZAxis);
        // The reported origin must match the viewport's construction plane.
        var reported = Data(r, 1).GetProperty("cplane").GetProperty("origin");
        AssertPoint(plane.Origin, new Point3d(reported[0].GetDouble(), reported[1].GetDouble(), reported[2].GetDouble()));
    }

    [Fact]
    public void ManageCplane_NamedPlanesSaveRestoreListDelete()
    {
        var r = Ok(Op("manage_cplane", """{"action":"set_preset","preset":"front"}"""),
            Op("manage_cplane", """{"action":"save_named","name":"Elev"}"""),
            Op("manage_cplane", """{"action":"set_preset","preset":"top"}"""),
            Op("manage_cplane", """{"action":"restore_named","name":"Elev"}"""));
        // The saved name is kept even on rollback; restoring Elev after top brings back the front
        // Z of (0,-1,0).
        Assert.True(r.GetProperty("results")[1].GetProperty("kept_on_rollback").GetBoolean());
        AssertPoint(new Point3d(0, -1, 0), (Point3d)TestHost.Ui(() => _s.Doc.Views.ActiveView!.ActiveViewport.ConstructionPlane()).ZAxis);

        Assert.Equal("Elev", Data(Ok(Op("manage_cplane", """{"action":"list_named"}""")), 0).GetProperty("named_cplanes")[0].GetString());
        // Names compare without regard to case, so "elev" clashes with "Elev".
        AssertError(Error(Op("manage_cplane", """{"action":"save_named","name":"elev"}""")), "ALREADY_EXISTS", "elev");
        Ok(Op("manage_cplane", """{"action":"delete_named","name":"Elev"}"""));
        Assert.Equal(0, TestHost.Ui(() => _s.Doc.NamedConstructionPlanes.Count));
        // Once deleted, Elev can no longer be restored.
        AssertError(Error(Op("manage_cplane", """{"action":"restore_named","name":"Elev"}""")), "NOT_FOUND", "Elev");
    }

    [Fact]
    public void View_ZoomExtentsFramesTheSceneFromAbove()
    {
        // The 2×4×6 box is centred at (1,2,3); zoom extents must target that centre with a
        // parallel camera above the box's top.
        Ok(Op("create_primitive", $$"""{"type":"box","origin":[0,0,0],"plane":{{XY}},"size":[2,4,6]}"""));
        var r = Ok(Op("view", """{"action":"zoom_extents"}"""));
        Assert.True(Data(r, 0).GetProperty("zoomed").GetBoolean());
        var vp = TestHost.Ui(() => _s.Doc.Views.ActiveView!.ActiveViewport);
        AssertPoint(new Point3d(1, 2, 3), vp.CameraTarget);
        Assert.False(vp.IsPerspectiveProjection);
        Assert.True(vp.CameraLocation.Z > 3);
    }

    // ---- argument errors the ops report ----

    [Theory]
    [InlineData("transform", """{"type":"translate","delta":[1,0,0]}""", "BAD_ARGS", "Missing required arg 'target'")]
    [InlineData("array", """{"type":"linear","direction":[1,0,0],"count":2,"spacing":1,"target":{"ref":"nope"}}""", "BAD_ARGS", "Unknown ref 'nope'")]
    [InlineData("deform", """{"type":"twist","axis_start":[0,0,0],"axis_end":[0,0,1],"angle_degrees":9,"target":"b"}""", "BAD_ARGS", "must be an object")]
    [InlineData("extrude", """{"type":"straight","direction":[0,0,1],"distance":1,"target":{"ids":["not-a-guid"]}}""", "BAD_ARGS", "Invalid GUID")]
    [InlineData("transform", """{"type":"translate","delta":[1,0,0],"target":{"ids":["00000000-0000-0000-0000-00000000beef"]}}""", "NOT_FOUND", "beef")]
    [InlineData("array", """{"type":"linear","direction":[1,0,0],"count":2,"spacing":1,"target":{"ids":["00000000-0000-0000-0000-00000000beef"]}}""", "NOT_FOUND", "beef")]
    [InlineData("deform", """{"type":"stretch","axis_start":[0,0,0],"axis_end":[0,0,1],"length":2,"target":{"ids":["00000000-0000-0000-0000-00000000beef"]}}""", "NOT_FOUND", "beef")]
    [InlineData("set_attributes", """{"name":"x","target":{"ids":["00000000-0000-0000-0000-00000000beef"]}}""", "NOT_FOUND", "beef")]
    [InlineData("curve", """{"type":"extend","end":"end","length":1,"target":{"ids":["00000000-0000-0000-0000-00000000beef"]}}""", "NOT_FOUND", "beef")]
    [InlineData("project", """{"onto":{"ref":"b"},"target":{"ids":["00000000-0000-0000-0000-00000000beef"]}}""", "NOT_FOUND", "beef")]
    [InlineData("block", """{"action":"explode_instance","target":{"ids":["00000000-0000-0000-0000-00000000beef"]}}""", "BAD_ARGS", "beef")]
    public void Ops_RefuseMissingOrUnknownTargets(string op, string args, string code, string fragment) =>
        AssertError(Refused(op, args), code, fragment);

    /// <summary>
    /// An unknown type, mode, kind or action gives BAD_ARGS; the empty fragment lets any message
    /// pass.
    /// </summary>
    [Theory]
    [InlineData("create_primitive", """{"type":"blob"}""")]
    [InlineData("transform", """{"type":"shear","target":{"ref":"b"}}""")]
    [InlineData("array", """{"type":"spiral"}""")]
    [InlineData("place", """{"mode":"volume"}""")]
    [InlineData("deform", """{"type":"melt","target":{"ref":"b"}}""")]
    [InlineData("extrude", """{"type":"sideways"}""")]
    [InlineData("surface", """{"type":"quilt"}""")]
    [InlineData("curve", """{"type":"knot"}""")]
    [InlineData("group", """{"action":"merge"}""")]
    [InlineData("manage_layers", """{"action":"merge"}""")]
    [InlineData("block", """{"action":"merge"}""")]
    [InlineData("annotate", """{"kind":"stamp"}""")]
    [InlineData("manage_materials", """{"action":"delete"}""")]
    [InlineData("manage_document_text", """{"action":"append"}""")]
    [InlineData("manage_cplane", """{"action":"flip"}""")]
    [InlineData("view", """{"action":"orbit"}""")]
    public void Ops_RefuseAnUnknownTypeOrAction(string op, string args) =>
        AssertError(Refused(op, args), "BAD_ARGS", "");

    /// <summary>
    /// Each case has args of the right shape that the op cannot use. Some pass the wrong geometry
    /// for a ref ("l" is a line, "b" the unit box). Others give clashing or out-of-range values.
    /// Others are degenerate, such as collinear points, a leader of two equal points, or a split
    /// point off the curve.
    /// </summary>
    [Theory]
    [InlineData("extrude", """{"type":"straight","direction":[0,0,1],"distance":1,"target":{"ref":"b"}}""", "BAD_ARGS", "extrude takes curves only")]
    [InlineData("curve", """{"type":"fillet","radius":1,"target":{"ref":"b"}}""", "BAD_ARGS", "expected a Curve")]
    [InlineData("surface", """{"type":"loft","profiles":[{"ref":"l"},{"ref":"b"}]}""", "BAD_ARGS", "expected a Curve")]
    [InlineData("place", """{"mode":"path","path":{"ref":"b"},"count":2,"target":{"ref":"l"}}""", "BAD_ARGS", "expected a Curve")]
    [InlineData("project", """{"onto":{"ref":"l"},"target":{"ref":"b"}}""", "BAD_ARGS", "'onto' accepts")]
    [InlineData("project", """{"onto":{"origin":[0,0,0],"x_axis":[1,0,0],"y_axis":[0,1,0]},"direction":[1,0,0],"target":{"ref":"l"}}""", "BAD_ARGS", "parallel")]
    [InlineData("block", """{"action":"explode_instance","target":{"ref":"b"}}""", "BAD_ARGS", "expected a block instance")]
    [InlineData("manage_cplane", """{"action":"set_surface","target":{"ref":"l"}}""", "BAD_ARGS", "Brep or Mesh")]
    [InlineData("place", """{"mode":"path","path":{"ref":"l"},"count":2,"target":{"ref":"b"},"base_point":[0,0,0],"source_plane":{"origin":[0,0,0],"x_axis":[1,0,0],"y_axis":[0,1,0]}}""", "BAD_ARGS", "mutually exclusive")]
    [InlineData("curve", """{"type":"offset","distance":-1,"plane_normal":[0,0,1],"direction":"outward","target":{"ref":"l"}}""", "BAD_ARGS", "positive")]
    [InlineData("curve", """{"type":"offset","distance":1,"plane_normal":[0,0,1],"direction":"outward","target":{"ref":"l"}}""", "AMBIGUOUS_OFFSET_DIRECTION", "straight")]
    [InlineData("curve", """{"type":"split","at":[[5,1,0]],"target":{"ref":"l"}}""", "POINT_NOT_ON_CURVE", "not on any target curve")]
    [InlineData("curve", """{"type":"join","targets":[{"ref":"l"}]}""", "BAD_ARGS", "at least 2")]
    [InlineData("curve", """{"type":"divide","count":2,"spacing":1,"target":{"ref":"l"}}""", "BAD_ARGS", "exactly one")]
    [InlineData("array", """{"type":"rectangular","x_count":2,"x_spacing":1,"y_count":2,"y_spacing":1,"y_dir":[2,0,0],"target":{"ref":"b"}}""", "BAD_ARGS", "parallel")]
    [InlineData("set_attributes", """{"target":{"ref":"b"},"user_text":{}}""", "BAD_ARGS", "No attributes to set")]
    [InlineData("group", """{"action":"dissolve","group":"nope"}""", "NOT_FOUND", "nope")]
    [InlineData("annotate", """{"kind":"leader","points":[[0,0,0],[0,0,0]]}""", "LEADER_DEGENERATE", "")]
    [InlineData("annotate", """{"kind":"leader","points":[[0,0,0],[1,0,0],[0,1,0],[0,0,1]]}""", "LEADER_NON_COPLANAR", "common plane")]
    [InlineData("annotate", """{"kind":"modify_hatch","ids":["00000000-0000-0000-0000-00000000beef"]}""", "BAD_ARGS", "At least one of")]
    [InlineData("manage_document_text", """{"action":"write","user_text":{"DalnoRel":"x"}}""", "BAD_ARGS", "reserved")]
    [InlineData("manage_cplane", """{"action":"set_three_point","origin":[0,0,0],"x_point":[1,0,0],"y_point":[2,0,0]}""", "BAD_ARGS", "collinear")]
    [InlineData("orient", """{"type":"three_point","from_pts":[[0,0,0],[1,0,0],[2,0,0]],"to_pts":[[0,0,0],[0,1,0],[1,0,0]],"target":{"ref":"b"}}""", "BAD_ARGS", "collinear")]
    [InlineData("block", """{"action":"insert_instance","definition_name":"Ghost","insertion_point":[0,0,0]}""", "NOT_FOUND", "Ghost")]
    public void Ops_RefuseArgumentsTheyCannotUse(string op, string args, string code, string fragment) =>
        AssertError(Refused(op, args), code, fragment);

    // ---- helpers ----

    private static string UnitBox => $$"""{"type":"box","origin":[0,0,0],"plane":{{XY}},"size":[1,1,1]}""";

    /// <summary>Adds a "target" ref member to a JSON object literal.</summary>
    private static string WithTarget(string args, string name) => $$"""{"target":{"ref":"{{name}}"},""" + args[1..];

    /// <summary>Objects a case builds on; the one it works on is named "t".</summary>
    private static IEnumerable<string> Setup(string key) => key switch
    {
        "box" => [Op("create_primitive", $$"""{"type":"box","origin":[-1,-1,0],"plane":{{XY}},"size":[2,2,4]}""", "t")],
        "spine" => [Op("create_primitive", """{"type":"line","from":[0,0,0],"to":[0,0,4]}""", "t")],
        "flow_curve" => [Op("create_primitive", """{"type":"line","from":[0,0,0],"to":[10,0,0]}""", "a"),
            Op("create_primitive", """{"type":"line","from":[0,0,0],"to":[0,10,0]}""", "c"),
            Op("create_primitive", """{"type":"point","location":[5,0,1]}""", "t")],
        "flow_surface" => [Op("create_primitive", $$"""{"type":"rectangle_surface","origin":[0,0,0],"plane":{{XY}},"width":10,"height":10}""", "a"),
            Op("create_primitive", $$"""{"type":"rectangle_surface","origin":[0,0,5],"plane":{{XY}},"width":20,"height":20}""", "c"),
            Op("create_primitive", """{"type":"point","location":[5,5,1]}""", "t")],
        "rect" => [Op("create_primitive", $$"""{"type":"rectangle","origin":[0,0,0],"plane":{{XY}},"width":2,"height":1,"name":"prof"}""", "t")],
        "circle" => [Op("create_primitive", """{"type":"circle","center":[0,0,0],"normal":[0,0,1],"radius":1,"name":"prof"}""", "t")],
        "circles" => [Op("create_primitive", """{"type":"circle","center":[0,0,0],"normal":[0,0,1],"radius":1}""", "t"),
            Op("create_primitive", """{"type":"circle","center":[0,0,2],"normal":[0,0,1],"radius":1}""", "u")],
        "upright" => [Op("create_primitive", """{"type":"line","from":[1,0,0],"to":[1,0,2]}""", "t")],
        "corner" => [Op("create_primitive", """{"type":"polyline","points":[[0,0,0],[4,0,0],[4,4,0]]}""", "t")],
        "line10" => [Op("create_primitive", """{"type":"line","from":[0,0,0],"to":[10,0,0]}""", "t")],
        "twolines" => [Op("create_primitive", """{"type":"line","from":[0,0,0],"to":[1,0,0]}""", "t"),
            Op("create_primitive", """{"type":"line","from":[3,1,0],"to":[4,1,0]}""", "u")],
        "chain" => [Op("create_primitive", """{"type":"line","from":[0,0,0],"to":[1,0,0]}""", "t"),
            Op("create_primitive", """{"type":"line","from":[1,0,0],"to":[1,1,0]}""", "u")],
        "high_line" => [Op("create_primitive", """{"type":"line","from":[0,0,5],"to":[2,0,7]}""", "t")],
        "high_point" => [Op("create_primitive", """{"type":"point","location":[1,0,2]}""", "t"),
            Op("create_primitive", $$"""{"type":"rectangle_surface","origin":[-5,-5,0],"plane":{{XY}},"width":10,"height":10}""", "s")],
        _ => throw new ArgumentException(key),
    };

    /// <summary>Runs the op after a line "l" and a unit box "b"; returns the batch's error.</summary>
    private JsonElement Refused(string op, string args) => Error(
        Op("create_primitive", """{"type":"line","from":[0,0,0],"to":[10,0,0]}""", "l"),
        Op("create_primitive", UnitBox, "b"),
        Op(op, args));

    /// <summary>
    /// Runs the ops as one batch and requires failure; the full result goes into the assert message
    /// so a passing batch shows what it did.
    /// </summary>
    private JsonElement Error(params string[] ops)
    {
        var r = Run(ops);
        Assert.False(r.GetProperty("ok").GetBoolean(), r.ToString());
        return r.GetProperty("error");
    }

    /// <summary>
    /// The code must match exactly, and the fragment need only appear somewhere in the message.
    /// </summary>
    private static void AssertError(JsonElement error, string code, string fragment)
    {
        Assert.Equal(code, error.GetProperty("code").GetString());
        Assert.Contains(fragment, error.GetProperty("message").GetString());
    }

    /// <summary>
    /// Requires exactly one id of that kind from the op at that index, created_ids by default.
    /// </summary>
    private static string Single(JsonElement r, int op, string kind = "created_ids") => Assert.Single(Ids(r, op, kind));

    /// <summary>
    /// The null-forgiving Find means a missing object fails the test with a null dereference.
    /// </summary>
    private GeometryBase Geometry(string id) => Find(id)!.Geometry;

    private ObjectAttributes Attributes(string id) => Find(id)!.Attributes;

    /// <summary>
    /// Reads the pattern name from the document's hatch pattern table, on the UI thread.
    /// </summary>
    private string PatternName(int index) => TestHost.Ui(() => _s.Doc.HatchPatterns[index]!.Name);

    /// <summary>
    /// Unions the tight boxes of all the given objects through each box's eight corners. Starting
    /// from BoundingBox.Empty lets the first corner set the box.
    /// </summary>
    private BoundingBox Box(params string[] ids) => TestHost.Ui(() =>
    {
        var box = BoundingBox.Empty;
        foreach (var id in ids)
            foreach (var corner in _s.Doc.Objects.FindId(Guid.Parse(id))!.Geometry.GetBoundingBox(true).GetCorners())
                box.Union(corner);
        return box;
    });

    /// <summary>
    /// Each of the six min and max values must lie within the tolerance, 0.01 by default; on
    /// failure the message lists the actual box to three decimals.
    /// </summary>
    private static void AssertBox(BoundingBox box, double x0, double y0, double z0, double x1, double y1, double z1, double tolerance = 0.01)
    {
        var want = new[] { x0, y0, z0, x1, y1, z1 };
        var got = new[] { box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z };
        Assert.True(want.Zip(got).All(p => Math.Abs(p.First - p.Second) <= tolerance),
            $"box [{string.Join(", ", got.Select(v => v.ToString("0.###")))}], expected [{string.Join(", ", want)}]");
    }

    /// <summary>
    /// The points must agree to within 1e-6.
    /// </summary>
    private static void AssertPoint(Point3d want, Point3d got) =>
        Assert.True(want.DistanceTo(got) < 1e-6, $"point {got}, expected {want}");
}
