/*
 * Deletes target objects from the document and drops them from the reference store. It reports
 * which ids were deleted and which were not found.
 */
using Rhino;
using DalnoRel.Server.Models;

namespace DalnoRel.Server.Ops;

public class DeleteOp : IOp
{
    public string Name => "delete";

    public OpResult Execute(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var targetIds = ArgHelper.ResolveTarget(args, refs);
        var deleted = new List<string>();
        var skipped = new List<string>();

        foreach (var id in targetIds)
        {
            var obj = doc.Objects.FindId(id);
            if (obj is null)
            {
                // Ids with no object are skipped rather than failed, and are reported under
                // "skipped_not_found".
                skipped.Add(id.ToString());
                continue;
            }
            // A failed delete stops at once; objects earlier in the list stay deleted, leave the
            // reference store and are reported.
            if (!doc.Objects.Delete(id, true))
            {
                refs.RemoveIds(deleted.Select(Guid.Parse));
                return new OpResult
                {
                    Ok = false,
                    ModifiedIds = deleted,
                    Error = new ErrorInfo { Code = "OP_FAILED", Message = $"Failed to delete object {id}" }
                };
            }
            deleted.Add(id.ToString());
        }

        // All targets leave the reference store, skipped ones included.
        refs.RemoveIds(targetIds);
        // Deleted ids count as both modified and consumed.
        var result = new OpResult
        {
            Ok = true,
            ModifiedIds = deleted,
            ConsumedIds = deleted
        };
        if (skipped.Count > 0)
        {
            result.Data = new Dictionary<string, object?>
            {
                ["skipped_not_found"] = skipped
            };
        }
        return result;
    }
}
