/*
 * Serves the selection_query op by reading the stored selection snapshot and checking it against
 * the open document. A missing snapshot, or one whose document id differs from this document's,
 * gives an ok response with an empty selection. Otherwise snapshot ids whose objects no longer
 * exist are counted as dropped, and the survivors are compared with the live selection. When the
 * two differ, a second "live" set is added beside the snapshot set, and both sets come from
 * BuildSet, so they share one shape.
 */
using DalnoRel.Server;
using DalnoRel.Server.Models;
using Rhino;
using Rhino.DocObjects;

namespace DalnoRel.Server.Ops;

/// <summary>Op handler for <c>selection_query</c>; returns the captured <see cref="SelectionSnapshot"/> revalidated against the live document. No snapshot yet is a valid empty response, not an error.</summary>
public static class SelectionQuery
{
    public static OpResult Run(RhinoDoc doc)
    {
        string activeViewport = doc.Views.ActiveView?.ActiveViewport?.Name ?? "";
        SelectionSnapshot? snapshot = SelectionSnapshotStore.Current;

        // A snapshot taken in another document is treated like no snapshot at all, so ids are
        // never looked up in the wrong document.
        string currentDocId = DocumentIdentity.GetDocumentId(doc);
        if (snapshot == null || snapshot.DocumentId != currentDocId)
        {
            return EmptyResult(activeViewport, hasSnapshot: false, capturedAt: null);
        }

        // Revalidate gets the ordered snapshot ids and this set of ids still present, and returns
        // the surviving ids and how many were dropped.
        var captured = new HashSet<Guid>(snapshot.ObjectIds.Where(id => doc.Objects.FindId(id) != null));
        (List<Guid> aliveIds, int dropped) = SelectionSnapshotMath.Revalidate(snapshot.ObjectIds, captured);

        // OfType drops any null from FindId, so only objects that resolve reach the row and layer
        // builders.
        var aliveObjects = aliveIds
            .Select(id => doc.Objects.FindId(id))
            .OfType<RhinoObject>()
            .ToList();

        // Lights and grips are left out of the live selection, so they cannot make it differ from
        // the snapshot.
        var liveObjects = doc.Objects.GetSelectedObjects(includeLights: false, includeGrips: false).ToList();
        var liveIds = liveObjects.Select(o => o.Id).ToList();
        bool changedSince = SelectionSnapshotMath.ChangedSince(aliveIds, liveIds);

        var selection = BuildSet(doc, aliveObjects, new Dictionary<string, object?> { ["dropped_since_send"] = dropped });

        var data = new Dictionary<string, object?>
        {
            ["has_snapshot"] = true,
            ["captured_at"] = snapshot.CapturedAt.ToString("o"),
            ["selection"] = selection,
            ["changed_since_send"] = changedSince,
            ["viewport_name"] = activeViewport,
        };

        // The live set is built only when it differs, so an unchanged selection is not serialised
        // twice.
        if (changedSince)
        {
            data["live"] = BuildSet(doc, liveObjects, extra: null);
        }

        Log.Debug(new PluginLogEvent("SELECTION_QUERY_SERVED",
            new Dictionary<string, object?>
            {
                ["snapshot_count"] = aliveObjects.Count,
                ["dropped"] = dropped,
                ["changed_since_send"] = changedSince,
                ["live_count"] = liveObjects.Count,
            }));
        return new OpResult { Ok = true, Data = data };
    }

    /// <summary>Build the <c>{ objects, layers, count, …extra }</c> dict shape used for both <c>selection</c> and the optional <c>live</c> set.</summary>
    private static Dictionary<string, object?> BuildSet(
        RhinoDoc doc,
        IReadOnlyList<RhinoObject> objects,
        Dictionary<string, object?>? extra)
    {
        var set = new Dictionary<string, object?>
        {
            ["objects"] = ObjectRowBuilder.Build(doc, objects),
            ["layers"] = LayerResolver.BuildLayerDictionary(doc, objects),
            ["count"] = objects.Count,
        };
        if (extra != null)
        {
            // Keys in extra overwrite base keys of the same name; here that adds
            // dropped_since_send to the snapshot set only.
            foreach ((string key, object? value) in extra) set[key] = value;
        }
        return set;
    }

    /// <summary>Canonical "nothing captured" envelope with an empty <c>{ objects: [], layers: [], count: 0, dropped_since_send: 0 }</c> selection.</summary>
    private static OpResult EmptyResult(string activeViewport, bool hasSnapshot, string? capturedAt)
    {
        var emptyPayload = new Dictionary<string, object?>
        {
            ["objects"] = new List<Dictionary<string, object?>>(),
            ["layers"] = new List<Dictionary<string, object?>>(),
            ["count"] = 0,
            ["dropped_since_send"] = 0,
        };

        var data = new Dictionary<string, object?>
        {
            ["has_snapshot"] = hasSnapshot,
            ["selection"] = emptyPayload,
            ["changed_since_send"] = false,
            ["viewport_name"] = activeViewport,
        };
        // captured_at appears only when a timestamp is passed; Run passes null, so the empty
        // response leaves it out.
        if (capturedAt != null) data["captured_at"] = capturedAt;

        Log.Debug(new PluginLogEvent("SELECTION_QUERY_SERVED",
            new Dictionary<string, object?>
            {
                ["has_snapshot"] = hasSnapshot,
                ["snapshot_count"] = 0,
            }));
        return new OpResult { Ok = true, Data = data };
    }
}
