using System.Drawing;
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;

namespace DalnoRel.Tests;

/// <summary>Jobs 15-16 on the stand-in document: what the plug-in tells the agent server when the
/// user changes the scene, undoes an agent batch, or changes or switches the document.</summary>
public sealed class DocumentTests : IDisposable
{
    /// <summary>
    /// A single create_primitive line op tagged with step_number 3; the undo test expects that same
    /// 3 back as agent_undo_step.
    /// </summary>
    private const string LineBatch =
        """{"step_number":3,"ops":[{"op":"create_primitive","args":{"type":"line","from":[0,0,0],"to":[5,0,0]}}]}""";

    private readonly AgentSession _s = new();

    public void Dispose() => _s.Dispose();

    /// <summary>
    /// Re-parses the whole sent log on each call, so it also sees messages sent since the last
    /// look. Messages without a method are skipped. Clone keeps each params element usable apart
    /// from the document it was parsed from.
    /// </summary>
    private List<JsonElement> Notes(string method) => _s.Transport.Sent
        .Select(t => JsonDocument.Parse(t).RootElement)
        .Where(e => e.TryGetProperty("method", out var m) && m.GetString() == method)
        .Select(e => e.GetProperty("params").Clone())
        .ToList();

    /// <summary>The n-th (1-based) notification of that method, once it has been sent.</summary>
    private JsonElement Note(string method, int n = 1)
    {
        // Polls for up to 5000 ms and then reads the log again, so the result is the n-th message
        // in send order; for example, n = 2 gives the second scene/invalidated.
        Assert.True(TestHost.WaitUntil(() => Notes(method).Count >= n, 5000), $"no {method} #{n}");
        return Notes(method)[n - 1];
    }

    /// <summary>
    /// Opens the conversation on the UI thread; before this, the tests expect no scene or undo
    /// notifications.
    /// </summary>
    private void Active() => TestHost.Ui(() => _s.Connection.SetConversationActive(true));

    /// <summary>
    /// Adds a line from (x0,0,0) to (x1,0,0) on the UI thread and returns its id; AddLine(0, 10)
    /// gives length 10 and corners (0,0,0) and (10,0,0).
    /// </summary>
    private Guid AddLine(double x0, double x1, ObjectAttributes? attrs = null) =>
        TestHost.Ui(() => _s.Doc.Objects.AddCurve(new LineCurve(new Point3d(x0, 0, 0), new Point3d(x1, 0, 0)), attrs));

    /// <summary>
    /// Reads a JSON number array as doubles in their given order.
    /// </summary>
    private static double[] Nums(JsonElement array) => array.EnumerateArray().Select(e => e.GetDouble()).ToArray();

    [Fact]
    public void UserAdd_IsReportedWithLayerBoxAndMetrics()
    {
        Active();
        var id = AddLine(0, 10);

        // A user add made with the conversation open appears under ungrouped.added in the first
        // scene/invalidated, on the Default layer; its bbox reads as six numbers, the min corner
        // and then the max corner.
        var added = Note("scene/invalidated").GetProperty("ungrouped").GetProperty("added")[0];
        Assert.Equal(id.ToString(), added.GetProperty("id").GetString());
        Assert.Equal("Default", added.GetProperty("layer_path").GetString());
        Assert.Equal(new double[] { 0, 0, 0, 10, 0, 0 }, Nums(added.GetProperty("bbox").GetProperty("min")));
        Assert.Equal(10, added.GetProperty("metrics").GetProperty("length").GetDouble());
    }

    [Fact]
    public void ChangesOutsideAConversation_AreNeverSent()
    {
        AddLine(0, 1);
        // The pause gives any report of the first line time to go out before the conversation
        // starts, so a late report would break the single-notification check below.
        Thread.Sleep(500);
        Active();
        var later = AddLine(2, 3);

        var added = Note("scene/invalidated").GetProperty("ungrouped").GetProperty("added");
        // Only the line added after Active is listed, and no second notification follows.
        Assert.Equal(later.ToString(), Assert.Single(added.EnumerateArray()).GetProperty("id").GetString());
        Assert.Single(Notes("scene/invalidated"));
    }

    [Fact]
    public void UserDeleteCommand_IsReportedUnderTheCommand()
    {
        var id = AddLine(0, 1);
        Active();
        // Running the commands through the host puts the deletion under commands, with the command
        // name, its result and its diffs.
        StandInHost.RunCommand("SelAll");
        StandInHost.RunCommand("Delete");

        var command = Note("scene/invalidated").GetProperty("commands")[0];
        Assert.Equal("Delete", command.GetProperty("command").GetString());
        Assert.Equal("Success", command.GetProperty("result").GetString());
        Assert.Equal(id.ToString(), command.GetProperty("diffs").GetProperty("removed")[0].GetString());
    }

    [Fact]
    public void AttributeChange_ReportsOnlyTrackedDifferences()
    {
        var walls = TestHost.Ui(() => _s.Doc.Layers.AddPath("Walls"));
        var id = AddLine(0, 1);
        Active();
        // Object color while the color comes from the layer is not a visible change.
        TestHost.Ui(() =>
        {
            var a = _s.Doc.Objects.FindId(id)!.Attributes.Duplicate();
            a.ObjectColor = Color.Blue;
            _s.Doc.Objects.ModifyAttributes(id, a, true);
        });
        // Waits, then shows that the colour-only change produced no notification.
        Thread.Sleep(400);
        Assert.Empty(Notes("scene/invalidated"));

        TestHost.Ui(() =>
        {
            var a = _s.Doc.Objects.FindId(id)!.Attributes.Duplicate();
            a.Name = "Wall A";
            a.LayerIndex = walls;
            // Switching the source to ColorFromObject makes the red visible, so color and
            // color_src are reported; visibility did not change, so it must be absent.
            a.ColorSource = ObjectColorSource.ColorFromObject;
            a.ObjectColor = Color.Red;
            _s.Doc.Objects.ModifyAttributes(id, a, true);
        });

        var attrs = Note("scene/invalidated").GetProperty("ungrouped").GetProperty("modified")[0].GetProperty("attributes");
        Assert.Equal("Default", attrs.GetProperty("layer").GetProperty("before").GetProperty("path").GetString());
        Assert.Equal("Walls", attrs.GetProperty("layer").GetProperty("after").GetProperty("path").GetString());
        Assert.Equal("Wall A", attrs.GetProperty("name").GetProperty("after").GetString());
        Assert.Equal("object", attrs.GetProperty("color_src").GetProperty("after").GetString());
        Assert.Equal("#FF0000", attrs.GetProperty("color").GetProperty("after").GetString());
        Assert.False(attrs.TryGetProperty("visible", out _));
    }

    [Fact]
    public void LayerAddModifyDelete_AreReportedWithIndexDelta()
    {
        Active();
        // AddPath on a nested path also adds the parent, so both layers arrive in one
        // notification, parent first; delta entry 1 is Trees, added with no objects.
        var trees = TestHost.Ui(() => _s.Doc.Layers.AddPath("Site::Trees"));
        var first = Note("scene/invalidated");
        Assert.Equal(new[] { "Site", "Site::Trees" },
            first.GetProperty("layer_changes").EnumerateArray().Select(l => l.GetProperty("layer_path").GetString()));
        var delta = first.GetProperty("scene_index_delta").GetProperty("layers")[1];
        Assert.Equal("added", delta.GetProperty("event").GetString());
        Assert.Equal(0, delta.GetProperty("object_count_before").GetInt32());

        TestHost.Ui(() =>
        {
            var layer = _s.Doc.Layers[trees]!;
            layer.Color = Color.Lime;
            _s.Doc.Layers.Modify(layer, trees, true);
            _s.Doc.Layers.Delete(trees, true);
        });
        var changes = Note("scene/invalidated", 2).GetProperty("layer_changes");
        Assert.Equal("modified", changes[0].GetProperty("event").GetString());
        Assert.Equal("#00FF00", changes[0].GetProperty("changes").GetProperty("color").GetProperty("new").GetString());
        Assert.Equal("deleted", changes[1].GetProperty("event").GetString());
    }

    [Fact]
    public void UserMove_IsReportedAsTranslationWithBothBoxes()
    {
        var id = AddLine(0, 1);
        Active();
        // A move by (5,0,0) is reported as a translation with that delta; the boxes, min then max,
        // go from (0,0,0,1,0,0) to (5,0,0,6,0,0).
        TestHost.Ui(() => _s.Doc.Objects.Transform(id, Transform.Translation(new Vector3d(5, 0, 0)), true));

        var modified = Note("scene/invalidated").GetProperty("ungrouped").GetProperty("modified")[0];
        Assert.Equal(id.ToString(), modified.GetProperty("id").GetString());
        Assert.Equal("translation", modified.GetProperty("transform").GetProperty("kind").GetString());
        Assert.Equal(new double[] { 5, 0, 0 }, Nums(modified.GetProperty("transform").GetProperty("delta")));
        Assert.Equal(new double[] { 0, 0, 0, 1, 0, 0 }, Nums(modified.GetProperty("bbox").GetProperty("before")));
        Assert.Equal(new double[] { 5, 0, 0, 6, 0, 0 }, Nums(modified.GetProperty("bbox").GetProperty("after")));
    }

    [Fact]
    public void AgentBatchChanges_AreNotEchoedAsSceneChanges()
    {
        Active();
        // The agent's own commit must not come back as a user scene change, checked after a 500 ms
        // wait.
        Assert.True(_s.Commit(LineBatch).GetProperty("ok").GetBoolean());
        Thread.Sleep(500);
        Assert.Empty(Notes("scene/invalidated"));
    }

    [Fact]
    public void UserUndoOfAgentBatch_SendsAgentRecordWithStep()
    {
        Active();
        // The id created by op 0 must appear as removed under the Undo command, and the undo
        // carries step 3 from LineBatch's step_number.
        var id = _s.Commit(LineBatch).GetProperty("results")[0].GetProperty("created_ids")[0].GetString();
        Assert.True(StandInHost.RunCommand("Undo"));

        var undo = Note("scene/undo");
        Assert.True(undo.GetProperty("is_agent_record").GetBoolean());
        Assert.Equal(3, undo.GetProperty("agent_undo_step").GetInt32());
        var command = Note("scene/invalidated").GetProperty("commands")[0];
        Assert.Equal("Undo", command.GetProperty("command").GetString());
        Assert.Equal(id, command.GetProperty("diffs").GetProperty("removed")[0].GetString());
        Assert.Empty(TestHost.Ui(() => _s.Doc.Objects.ToList()));
    }

    [Fact]
    public void UserUndoOfOwnCommand_IsNotAnAgentRecord()
    {
        AddLine(0, 1);
        Active();
        StandInHost.RunCommand("SelAll");
        StandInHost.RunCommand("Delete");
        // Undoing the user's own Delete is reported, but without agent_undo_step.
        StandInHost.RunCommand("Undo");

        var undo = Note("scene/undo");
        Assert.False(undo.GetProperty("is_agent_record").GetBoolean());
        Assert.False(undo.TryGetProperty("agent_undo_step", out _));
    }

    [Fact]
    public void UndoWithoutConversation_SendsNothing()
    {
        // Without Active, neither the commit nor the user's undo leads to a scene/undo.
        _s.Commit(LineBatch);
        StandInHost.RunCommand("Undo");
        Thread.Sleep(300);
        Assert.Empty(Notes("scene/undo"));
    }

    [Fact]
    public void FailedBatch_RollsBackWithoutReportingAnUndo()
    {
        Active();
        // The second op is unknown, so the whole batch fails and the first op's line is taken
        // back; that rollback must not be reported as an undo.
        var r = _s.Commit("""{"ops":[{"op":"create_primitive","args":{"type":"line","from":[0,0,0],"to":[5,0,0]}},{"op":"no_such_op","args":{}}]}""");

        Assert.False(r.GetProperty("ok").GetBoolean());
        Assert.Equal("rolled_back", r.GetProperty("rollback_status").GetString());
        Assert.Empty(TestHost.Ui(() => _s.Doc.Objects.ToList()));
        Thread.Sleep(300);
        Assert.Empty(Notes("scene/undo"));
    }

    [Fact]
    public void NewDocument_SendsOneDocumentChanged()
    {
        // Opening a new document sends one document/changed carrying units and the document's own
        // tolerance; the sleep gives any duplicate time to arrive.
        var doc = TestHost.NewDoc();

        var context = Note("document/changed").GetProperty("document_context");
        Assert.Equal("Millimeters", context.GetProperty("units").GetString());
        Assert.Equal(doc.ModelAbsoluteTolerance, context.GetProperty("tolerance").GetDouble());
        Thread.Sleep(300);
        Assert.Single(Notes("document/changed"));
    }

    [Fact]
    public void UnitChange_SendsPropertiesChanged_SameToleranceSendsNothing()
    {
        TestHost.Ui(() => _s.Doc.ModelUnitSystem = UnitSystem.Meters);
        Assert.Equal("Meters", Note("document/properties_changed").GetProperty("document_context").GetProperty("units").GetString());

        // Setting the tolerance to the value it already has is not a change, so properties_changed
        // stays at one and no document/changed appears.
        TestHost.Ui(() => _s.Doc.ModelAbsoluteTolerance = _s.Doc.ModelAbsoluteTolerance);
        Thread.Sleep(300);
        Assert.Single(Notes("document/properties_changed"));
        Assert.Empty(Notes("document/changed"));
    }

    [Fact]
    public void DocumentIdentity_IsSentOnceAfterTheFirstOkBatch()
    {
        // A failed batch sends no identity. The first ok batch sends the id stored in the document
        // string DalnoRel/DocumentId, and a later ok batch does not send it again.
        Assert.False(_s.Commit("""{"ops":[{"op":"no_such_op","args":{}}]}""").GetProperty("ok").GetBoolean());
        Assert.Empty(Notes("document/identity"));

        _s.Commit(LineBatch);
        var id = Note("document/identity").GetProperty("document_id").GetString();
        Assert.Equal(TestHost.Ui(() => _s.Doc.Strings.GetValue("DalnoRel", "DocumentId")), id);

        _s.Commit(LineBatch);
        Thread.Sleep(300);
        Assert.Single(Notes("document/identity"));
    }
}
