/*
 * Checks the batch-level rules of ops/commit by reading the response JSON: ok, error code and
 * op_index, rollback_status, inner_ops_final and refs. The builders assemble op JSON by string
 * concatenation. Box places a 10-unit box at an x offset and can name it with "as", Move
 * translates along z, and Shell is given a thickness of 0 or an unknown id to make the batch fail
 * at a known index. Count and Bbox read the document on the UI thread, so the assertions see what
 * each batch left behind.
 */
using System.Text.Json;
using Rhino.Geometry;

namespace DalnoRel.Tests;

/// <summary>The rules every ops/commit batch follows: rollback, query path, refs across batches,
/// one batch at a time, unknown ops and bad params.</summary>
public sealed class BatchRulesTests : OpsTestBase
{
    private static string Box(int x, string? @as = null) =>
        "{\"op\":\"create_primitive\"," + (@as == null ? "" : $"\"as\":\"{@as}\",") +
        "\"args\":{\"type\":\"box\",\"plane\":{\"x_axis\":[1,0,0],\"y_axis\":[0,1,0]},\"origin\":[" + x + ",0,0],\"size\":[10,10,10]}}";

    private static string Move(string target, int dz) =>
        "{\"op\":\"transform\",\"args\":{\"type\":\"translate\",\"target\":" + target + ",\"delta\":[0,0," + dz + "]}}";

    private static string Shell(string id, int thickness) =>
        "{\"op\":\"shell\",\"args\":{\"target\":" + Target(id) + ",\"thickness\":" + thickness + "}}";

    private const string Summary = """{"op":"query","args":{"type":"scene_summary"}}""";

    /// <summary>
    /// Returns the first created id of result i, which is the one object a single create op makes.
    /// </summary>
    private static string Created(JsonElement r, int i = 0) => r.GetProperty("results")[i].GetProperty("created_ids")[0].GetString()!;

    /// <summary>
    /// Only objects not marked deleted are counted, so objects removed by a rollback or an undo
    /// drop out.
    /// </summary>
    private int Count() => TestHost.Ui(() => _s.Doc.Objects.Count(o => !o.IsDeleted));

    private BoundingBox Bbox(string id) => TestHost.Ui(() => _s.Doc.Objects.FindId(Guid.Parse(id))!.Geometry.GetBoundingBox(true));

    [Fact]
    public void A_failing_op_rolls_the_whole_batch_back_and_leaves_no_undo_step()
    {
        var kept = Created(Run(Box(0)));
        var before = Bbox(kept);
        // The second box and the move succeed, then the shell with thickness 0 fails at op_index
        // 2, so both earlier ops have to be reverted.
        var r = Run(Box(20), Move(Target(kept), 50), Shell(kept, 0));
        Assert.False(r.GetProperty("ok").GetBoolean());
        Assert.Equal("BAD_ARGS", r.GetProperty("error").GetProperty("code").GetString());
        Assert.Equal(2, r.GetProperty("error").GetProperty("op_index").GetInt32());
        Assert.Equal("rolled_back", r.GetProperty("rollback_status").GetString());
        // One object and an unchanged bounding box mean the new box is gone and the move was
        // undone.
        Assert.Equal(1, Count());
        Assert.Equal(before, Bbox(kept));
        // The rolled-back record is gone: the next undo takes back the earlier batch.
        TestHost.Ui(() => _s.Doc.Undo());
        // With no undo record left by the failed batch, this single undo removes the box from the
        // first batch.
        Assert.Equal(0, Count());
    }

    [Fact]
    public void A_failing_batch_that_changed_nothing_needs_no_rollback()
    {
        // A shell on a random id fails before anything changes, so there is nothing to roll back.
        var r = Run(Shell(Guid.NewGuid().ToString(), 1));
        Assert.False(r.GetProperty("ok").GetBoolean());
        Assert.Equal("not_needed", r.GetProperty("rollback_status").GetString());
    }

    [Fact]
    public void A_failing_batch_brings_back_a_layer_it_deleted()
    {
        var id = Data(Ok(Op("manage_layers", """{"action":"create","name":"Temp"}""")), 0).GetProperty("layer_id").GetString()!;
        // The delete succeeds, then the shell on an unknown id fails. Rollback has to restore the
        // deleted layer under its own id.
        var r = Run(Op("manage_layers", $$"""{"action":"delete","layer_id":"{{id}}"}"""), Shell(Guid.NewGuid().ToString(), 1));
        Assert.Equal("rolled_back", r.GetProperty("rollback_status").GetString());
        Assert.NotNull(TestHost.Ui(() => _s.Doc.Layers.FindId(Guid.Parse(id))));
    }

    [Fact]
    public void A_read_only_batch_takes_the_query_path()
    {
        Run(Box(0));
        // Every op here is read-only. The analyze on an unknown id fails with NOT_FOUND.
        var q = Run(Summary, """{"op":"manage_cplane","args":{"action":"list_named"}}""",
            "{\"op\":\"analyze\",\"args\":{\"target\":" + Target(Guid.NewGuid().ToString()) + "}}");
        // Query batches show no tool steps and open no undo record, so nothing is rolled back.
        Assert.False(q.TryGetProperty("inner_ops_final", out _), q.ToString());
        Assert.False(q.TryGetProperty("rollback_status", out _));
        Assert.Equal("NOT_FOUND", q.GetProperty("error").GetProperty("code").GetString());
        // A single modifying op moves the batch onto the commit path, and there inner_ops_final is
        // present, with 4 entries for these two ops.
        var m = Run(Summary, Box(20));
        Assert.True(m.GetProperty("ok").GetBoolean());
        Assert.Equal(4, m.GetProperty("inner_ops_final").GetArrayLength());
    }

    [Fact]
    public void Refs_named_with_as_resolve_in_a_later_batch_but_not_after_a_failed_one()
    {
        var first = Run(Box(0, "b"));
        var id = Created(first);
        // refs maps each "as" name to an array of created ids.
        Assert.Equal(id, first.GetProperty("refs").GetProperty("b")[0].GetString());
        Assert.True(Run(Move("""{"ref":"b"}""", 5)).GetProperty("ok").GetBoolean());
        // The box started with its minimum z at 0, and the move raised it by 5.
        Assert.Equal(5, Bbox(id).Min.Z);

        // The unknown op fails this batch, so the "gone" name is dropped together with the
        // rolled-back box.
        Run(Box(40, "gone"), """{"op":"frobnicate","args":{}}""");
        var r = Run("""{"op":"query","args":{"type":"get_object","target":{"ref":"gone"}}}""");
        Assert.Equal("BAD_ARGS", r.GetProperty("error").GetProperty("code").GetString());
        Assert.Contains("Unknown ref 'gone'", r.GetProperty("error").GetProperty("message").GetString());
    }

    [Fact]
    public void A_second_batch_while_one_runs_is_refused_as_busy()
    {
        // Builds a JSON-RPC ops/commit request with the given id, so each response can be matched
        // to its request.
        string Frame(string id) => $"{{\"jsonrpc\":\"2.0\",\"id\":\"{id}\",\"method\":\"ops/commit\",\"params\":{{\"ops\":[{Box(0)}]}}}}";
        string? Response(string id) => _s.Transport.Sent.FirstOrDefault(s => s.Contains($"\"id\":\"{id}\""));
        // The UI thread is held, so the first batch cannot get past its start while the second arrives.
        TestHost.Ui(() =>
        {
            _s.Transport.Push(Frame("first"));
            // The pause lets the first batch begin, while holding the UI thread stops it from
            // getting any further.
            Thread.Sleep(200);
            _s.Transport.Push(Frame("second"));
            // The wait runs while the UI thread is still held, so the second batch's answer can
            // only be the busy refusal.
            TestHost.WaitUntil(() => Response("second") != null, 5000);
        });
        var busy = JsonDocument.Parse(Response("second")!).RootElement.GetProperty("error");
        Assert.Equal(-32001, busy.GetProperty("code").GetInt32());
        Assert.Equal("Batch already in progress", busy.GetProperty("message").GetString());
        // Once the UI thread is released, the first batch finishes. The document ends up with
        // exactly its one box.
        Assert.True(TestHost.WaitUntil(() => Response("first") != null));
        Assert.True(JsonDocument.Parse(Response("first")!).RootElement.GetProperty("result").GetProperty("ok").GetBoolean());
        Assert.Equal(1, Count());
    }

    [Fact]
    public void An_unknown_op_fails_the_batch_with_UNKNOWN_OP()
    {
        var r = Run(Box(0), """{"op":"frobnicate","args":{}}""");
        Assert.Equal("UNKNOWN_OP", r.GetProperty("error").GetProperty("code").GetString());
        // The unknown op at index 1 fails the batch, and the box from index 0 is rolled back.
        Assert.Equal(1, r.GetProperty("error").GetProperty("op_index").GetInt32());
        Assert.Equal(0, Count());
    }

    [Theory]
    [InlineData("""{"ops":5}""")]
    [InlineData("{}")]
    public void Bad_params_are_answered_with_INVALID_PARAMS(string @params)
    {
        // Both a non-array ops value and a missing ops key are answered as a result with ok false,
        // not as a JSON-RPC error.
        var r = _s.Commit(@params);
        Assert.False(r.GetProperty("ok").GetBoolean());
        Assert.Equal("INVALID_PARAMS", r.GetProperty("error").GetProperty("code").GetString());
    }
}
