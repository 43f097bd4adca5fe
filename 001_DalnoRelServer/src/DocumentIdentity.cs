using System;
using Rhino;

namespace DalnoRel.Server
{
    /// Stable per-document UUID parked in RhinoDoc.Strings under the DalnoRel
    /// section.
    ///
    /// Lets the server distinguish "user switched docs in the same window"
    /// (IDs differ) from "user re-activated the same doc" (IDs match).
    internal static class DocumentIdentity
    {
        private const string Section = "DalnoRel";
        private const string Entry   = "DocumentId";

        /// Returns the persisted id, or null if the doc has never been stamped.
        /// We do NOT auto-stamp on this path.
        internal static string? GetDocumentId(RhinoDoc doc)
        {
            var value = doc.Strings.GetValue(Section, Entry);
            // A blank or whitespace-only stored value counts as unstamped.
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        /// Ensures a UUID is persisted in the doc and returns it. Allocates a
        /// new Guid on first call. Callers relying on the ID outlasting the
        /// Rhino session must also Save the document so the Section survives
        /// the round-trip through the 3dm file.
        internal static string EnsureDocumentId(RhinoDoc doc)
        {
            var existing = GetDocumentId(doc);
            // Callers get the same id on every call once the doc is stamped. A blank value is
            // overwritten with a new Guid.
            if (existing != null) return existing;

            var fresh = Guid.NewGuid().ToString();
            doc.Strings.SetString(Section, Entry, fresh);
            return fresh;
        }
    }
}
