namespace DalnoRel.Server.Ops
{
    using System;
    using System.Collections.Generic;
    using Rhino;
    using Rhino.DocObjects;
    using DalnoRel.Server.Models;

    public class DeleteOp : IOp
    {
        public string Name => "delete";

        public OpResult Execute(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
        {
            var targetIds = ArgHelper.ResolveTarget(args, refs);

            // Deleted ids return to the client as consumed ids and leave the
            // registry in the same call.
            var deleted = new List<string>();
            var skipped = new List<string>();
            var removedIds = new List<Guid>();
            foreach (Guid id in targetIds)
            {
                // Ids missing from the document are reported instead of failing the call.
                if (doc.Objects.FindId(id) is null)
                {
                    skipped.Add(id.ToString());
                    removedIds.Add(id);
                    continue;
                }
                // A failed delete returns at once; objects deleted earlier in the loop stay
                // deleted, leave the registry and are reported as consumed ids.
                if (!doc.Objects.Delete(id, true))
                {
                    refs.RemoveIds(removedIds);
                    return new OpResult
                    {
                        Ok = false,
                        ConsumedIds = deleted,
                        Error = new ErrorInfo { Code = "OP_FAILED", Message = $"Failed to delete object {id}" }
                    };
                }
                deleted.Add(id.ToString());
                removedIds.Add(id);
            }

            // All target ids leave the registry, including skipped ones, since they no longer
            // refer to document objects.
            refs.RemoveIds(targetIds);

            // `skipped_not_found` lists ids that were not in the document.
            var op = new OpResult { Ok = true, ConsumedIds = deleted };
            if (skipped.Count > 0)
            {
                op.Data = new Dictionary<string, object>
                {
                    ["skipped_not_found"] = skipped
                };
            }
            return op;
        }
    }
}
