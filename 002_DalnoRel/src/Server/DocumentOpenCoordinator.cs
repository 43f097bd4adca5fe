/*
 * Turns Rhino's document-open begin and end callbacks into index and cache work. The
 * SceneEventGate holds the in-progress state, while this class holds only the command depth that
 * owns a pending open. Begin and End both classify the merge and reference flags into one open
 * kind and hand it to the gate. End then picks between logging, the reference path or a rebuild.
 * When an end never arrives, CommandEnded or RecoverAtUserMessage asks the gate to abandon the
 * stale open and runs the missed close-time work instead.
 */
namespace DalnoRel.Server
{
    using System.Collections.Generic;

    /// <summary>
    /// Coordinates document repopulation across Rhino's open shapes.
    /// Ordinary new/open documents invalidate early and rebuild once at close;
    /// merge replays Add through the scene hooks and only logs at close;
    /// reference reads rebuild at close and may add a reference cache clear.
    /// A missed open end is recovered when the owning command ends or at the
    /// next user message; this hook-backed state has no timer to leak.
    /// </summary>
    internal sealed class DocumentOpenCoordinator
    {
        /// <summary>
        /// Trigger codes reported in DOCUMENT_OPEN_END_MISSING; DocumentOpenDetection also serves
        /// as the rebuild reason when an ordinary open ends normally.
        /// </summary>
        internal const string EndCommandDetection = "end_command";
        internal const string DocumentOpenDetection = "document_open";

        private readonly SceneEventGate _gate;
        private readonly System.Func<int> _commandDepth;
        private readonly System.Action _clearIndex;
        private readonly System.Action _clearCaches;
        private readonly System.Action<string> _rebuild;
        private readonly System.Action<PluginLogEvent> _info;
        private readonly System.Action<PluginLogEvent> _warn;
        /// <summary>
        /// Command depth sampled when a new document or an unnested reference read began, and null
        /// while no open is pending; CommandEnded compares the current depth against it to tell
        /// when the owning command has returned.
        /// </summary>
        private int? _ownerCommandDepth;

        public DocumentOpenCoordinator(
            SceneEventGate gate,
            System.Func<int> commandDepth,
            System.Action clearIndex,
            System.Action clearCaches,
            System.Action<string> rebuild,
            System.Action<PluginLogEvent> info,
            System.Action<PluginLogEvent> warn)
        {
            _gate = gate;
            _commandDepth = commandDepth;
            _clearIndex = clearIndex;
            _clearCaches = clearCaches;
            _rebuild = rebuild;
            _info = info;
            _warn = warn;
        }

        public void Begin(bool merge, bool reference)
        {
            var kind = SceneEventGate.Classify(merge, reference);
            LogOpenEvent("DOCUMENT_OPEN_BEGIN", kind, merge, reference);
            if (StartsPendingOpen(kind))
            {
                // The depth is taken before the gate records this open, and a reference read
                // inside an already pending open keeps the outer owner's depth instead of
                // overwriting it.
                _ownerCommandDepth = _commandDepth();
            }

            // A new document starting while a reference read is still marked in progress means
            // that read's end was missed; it is reported here, before the gate registers the new
            // open.
            if (kind == DocumentOpenKind.NewDocument && _gate.ReferenceReadInProgress)
            {
                WarnEndMissing(DocumentOpenDetection, DocumentOpenKind.Reference);
            }

            _gate.BeginDocumentOpen(kind);
            // New documents replace the live model, so retaining that cache
            // across the replacement would risk serving source-document
            // objects/offsets under the new identity.
            if (kind != DocumentOpenKind.NewDocument)
            {
                return;
            }

            _clearIndex();
            _clearCaches();
        }

        public void End(bool merge, bool reference)
        {
            var kind = SceneEventGate.Classify(merge, reference);
            // The gate is updated before HasPendingOpen is checked below, so the owner depth is
            // dropped only when this end leaves nothing pending.
            var end = _gate.EndDocumentOpen(kind);
            LogOpenEvent("DOCUMENT_OPEN_END", kind, merge, reference);
            if (!HasPendingOpen())
            {
                _ownerCommandDepth = null;
            }

            switch (kind)
            {
                case DocumentOpenKind.Merge:
                    _info(new PluginLogEvent(
                        "DOCUMENT_MERGE_DETECTED",
                        new Dictionary<string, object?>
                        {
                            ["object_count"] = end.AddedObjectCount,
                        }));
                    break;
                case DocumentOpenKind.Reference:
                    OnReferenceReadEnded(end);
                    break;
                // New documents and any other kind rebuild once here, after Begin already cleared
                // the index and caches early.
                default:
                    _rebuild(DocumentOpenDetection);
                    break;
            }
        }

        public bool RecoverAtUserMessage(string triggerCode)
        {
            return Recover(triggerCode);
        }

        public void CommandEnded()
        {
            // A depth below the recorded owner means the owning command has returned; for example,
            // an open begun at depth 2 is recovered when the depth falls to 1, not while it is
            // still 2.
            if (_ownerCommandDepth is { } ownerDepth
                && _commandDepth() < ownerDepth)
            {
                Recover(EndCommandDetection);
            }
        }

        /// <summary>
        /// Unrecognized kinds map to "unknown" instead of throwing, since these codes only fill log
        /// fields.
        /// </summary>
        internal static string OpenKindCode(DocumentOpenKind kind) => kind switch
        {
            DocumentOpenKind.NewDocument => "new_document",
            DocumentOpenKind.Merge => "merge",
            DocumentOpenKind.Reference => "reference",
            _ => "unknown",
        };

        private bool StartsPendingOpen(DocumentOpenKind kind)
        {
            return kind switch
            {
                DocumentOpenKind.NewDocument => true,
                DocumentOpenKind.Reference => !HasPendingOpen(),
                _ => false,
            };
        }

        private bool HasPendingOpen()
            => _gate.DocumentOpenInProgress || _gate.ReferenceReadInProgress;

        private bool Recover(string detectedAt)
        {
            // Cleared even when nothing turns out to be stale, so a later CommandEnded does not
            // retry the recovery.
            _ownerCommandDepth = null;
            // The gate decides staleness and reports the kind it abandoned; null means no open was
            // pending, so there is no warning and no rebuild.
            if (_gate.AbandonStaleDocumentOpen() is not { } kind)
            {
                return false;
            }

            WarnEndMissing(detectedAt, kind);
            if (kind == DocumentOpenKind.Reference)
            {
                // A missed reference end gets the cache clear and rebuild it
                // would have had at close.
                _clearCaches();
                _rebuild("reference_read");
            }
            else
            {
                // Other missed ends only rebuild; clearing would erase
                // startup-populated state.
                _rebuild("document_open_recovered");
            }

            return true;
        }

        private void WarnEndMissing(string detectedAt, DocumentOpenKind kind)
        {
            _warn(new PluginLogEvent(
                "DOCUMENT_OPEN_END_MISSING",
                new Dictionary<string, object?>
                {
                    ["trigger_type"] = detectedAt,
                    ["open_kind"] = OpenKindCode(kind),
                }));
        }

        private void OnReferenceReadEnded(DocumentOpenEnd end)
        {
            // An end with no matching begin is only warned about; no caches are cleared and no
            // rebuild runs.
            if (end.Unmatched)
            {
                _warn(new PluginLogEvent("DOCUMENT_REFERENCE_END_UNMATCHED"));
                return;
            }

            _info(new PluginLogEvent(
                "DOCUMENT_REFERENCE_READ",
                new Dictionary<string, object?>
                {
                    ["object_count"] = end.AddedObjectCount,
                }));
            // Both the cache clear and the rebuild are driven by the gate's end result, so a
            // reference read can finish with either, both or neither.
            if (end.ClearCaches)
            {
                _clearCaches();
            }

            if (end.RebuildIndex)
            {
                _rebuild("reference_read");
            }
        }

        private void LogOpenEvent(string eventCode, DocumentOpenKind kind, bool merge, bool reference)
        {
            _info(new PluginLogEvent(
                eventCode,
                new Dictionary<string, object?>
                {
                    ["open_kind"] = OpenKindCode(kind),
                    ["is_merge"] = merge,
                    ["is_reference"] = reference,
                }));
        }
    }
}
