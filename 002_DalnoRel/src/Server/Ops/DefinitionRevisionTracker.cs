namespace DalnoRel.Server.Ops
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Rhino;
    using Rhino.DocObjects;
    using Rhino.Geometry;

    /// <summary>
    /// In-process revision counters for instance definitions. Modifying a definition bumps it
    /// and every definition that transitively contains it.
    /// </summary>
    internal static class DefinitionRevisionTracker
    {
        /// <summary>
        /// Current revision for the key; unseen definitions are revision 0.
        /// </summary>
        internal static int GetRevision(int definitionIndex) =>
            _revisions.TryGetValue(definitionIndex, out int r) ? r : 0;

        /// <summary>
        /// Bump the edited definition and every definition that transitively contains it.
        /// Returns the set of containers that were bumped.
        /// </summary>
        internal static HashSet<int> OnDefinitionModified(RhinoDoc doc, int definitionIndex)
        {
            // The revision map is an unsynchronized static dictionary, so every mutation is
            // confined to the UI thread.
            UiThreadGuard.Assert("DefinitionRevisionTracker.OnDefinitionModified");
            // The edited definition is bumped separately because FindTransitiveContainers leaves
            // the target out of its result.
            Bump(definitionIndex);
            // References are rebuilt from the document on every call, so the walk follows current
            // nesting rather than a cached graph.
            HashSet<int> containers = FindTransitiveContainers(
                BuildDirectReferences(doc), definitionIndex);
            foreach (int container in containers)
            {
                Bump(container);
            }
            return containers;
        }

        /// <summary>
        /// Test seam: drop all counters (baseline resets).
        /// </summary>
        internal static void Clear()
        {
            UiThreadGuard.Assert("DefinitionRevisionTracker.Clear");
            _revisions.Clear();
        }

        internal static void Bump(int definitionIndex)
        {
            UiThreadGuard.Assert("DefinitionRevisionTracker.Bump");
            // A missing key leaves r at 0, so the first bump gives revision 1, above the implicit
            // 0 of unseen definitions.
            _revisions.TryGetValue(definitionIndex, out int r);
            _revisions[definitionIndex] = r + 1;
        }

        /// <summary>
        /// Breadth‑first upward walk — the result is every definition that transitively
        /// contains <paramref name="targetIndex"/> through InstanceReferenceGeometry direct
        /// references. The target itself is excluded.
        /// </summary>
        internal static HashSet<int> FindTransitiveContainers(
            IReadOnlyDictionary<int, HashSet<int>> directReferences,
            int targetIndex)
        {
            // Invert direct → per‑definition parent set, then walk upward from the target.
            // "Transitively contains" is exactly the upward walk: any parent of any
            // container‑of‑target is itself a container.
            var parentsOf = new Dictionary<int, List<int>>();
            // Example: direct {5:{7}, 9:{5}} inverts to parents {7:[5], 5:[9]}; a walk from 7
            // yields {5, 9}.
            foreach ((int parent, HashSet<int> children) in directReferences)
            {
                foreach (int child in children)
                {
                    if (!parentsOf.TryGetValue(child, out List<int>? parents))
                    {
                        parentsOf[child] = parents = new List<int>();
                    }
                    parents.Add(parent);
                }
            }

            var results = new HashSet<int>();
            var frontier = new Queue<int>();
            frontier.Enqueue(targetIndex);
            while (frontier.Count > 0)
            {
                int current = frontier.Dequeue();
                if (!parentsOf.TryGetValue(current, out List<int>? parents))
                {
                    continue;
                }
                foreach (int parent in parents)
                {
                    // The target is skipped, and `results.Add(parent)` returns false for any
                    // already‑visited definition, which also stops cycles. The returned set is
                    // the transitive closure minus the target.
                    if (parent != targetIndex && results.Add(parent))
                    {
                        frontier.Enqueue(parent);
                    }
                }
            }

            return results;
        }

        private static Dictionary<int, HashSet<int>> BuildDirectReferences(RhinoDoc doc)
        {
            var directReferences = new Dictionary<int, HashSet<int>>();
            for (int i = 0;
                i < doc.InstanceDefinitions.Count;
                i++)
            {
                InstanceDefinition? def = doc.InstanceDefinitions[i];
                if (def is null || def.IsDeleted)
                {
                    continue;
                }
                var children = new HashSet<int>();
                // A null object list is treated as empty, so the definition contributes no
                // references.
                foreach (RhinoObject obj in def.GetObjects() ?? Array.Empty<RhinoObject>())
                {
                    if (obj.Geometry is not InstanceReferenceGeometry instRef)
                    {
                        continue;
                    }
                    InstanceDefinition? child = doc.InstanceDefinitions.FindId(instRef.ParentIdefId);
                    // A dangling reference (child already deleted) contributes nothing.
                    if (child is not null)
                    {
                        children.Add(child.Index);
                    }
                }
                // Definitions with no nested references stay out of the map; the inversion does
                // not need them.
                if (children.Count > 0)
                {
                    directReferences[def.Index] = children;
                }
            }
            return directReferences;
        }

        private static readonly Dictionary<int, int> _revisions = new();
    }
}
