namespace DalnoRel.Server
{
    using System;
    using System.Collections.Generic;
    using System.Text.Json;
    using System.Threading.Tasks;
    using Rhino;
    using DalnoRel.Server.Models;
    using DalnoRel.Server.Ops;

    /// <summary>
    /// Tracks the active Rhino document and pushes its context to the connector.
    /// Every Observe call corresponds to a document lifecycle event; dedup
    /// against the last observed snapshot decides whether the connector hears
    /// about it at all.
    /// </summary>
    internal sealed class DocumentInfoTracker
    {
        /// The no-document fallback: the unset unit system and at least Rhino's
        /// default model tolerance (0.001 inch), so the connector's hover dedup
        /// precision does not collapse to zero while no document is open.
        private const double NoDocumentTolerance = 0.01;

        // Indirected so tests can exercise Push without a real connection.
        private readonly System.Func<string, object, Task> _notify;
        /// <summary>
        /// Polled before each push; when it returns false the push is dropped entirely rather than
        /// queued, and only Capture at the next connect catches the connector up.
        /// </summary>
        private readonly System.Func<bool> _isConnected;
        private readonly System.Action<PluginLogEvent> _info;
        private readonly System.Action<PluginLogEvent> _warn;

        // The last observed active document. Written by the document event
        // handlers and read across threads by Capture and DocumentId. The
        // snapshot is immutable and the cross-thread accesses go through
        // volatile field access with CompareExchange.
        private DocumentSnapshot _active;

        // Serial number of the most recently closed document. Observing it again
        // would otherwise re-push the just-closed document as active.
        private uint? _lastClosedSerial;

        /// <summary>
        /// Takes the log sinks directly so a test can observe the logged events without the static
        /// Log.
        /// </summary>
        internal DocumentInfoTracker(
            System.Func<string, object, Task> notify,
            System.Func<bool> isConnected,
            System.Action<PluginLogEvent> info,
            System.Action<PluginLogEvent> warn)
        {
            _notify = notify;
            _isConnected = isConnected;
            _info = info;
            _warn = warn;
        }

        public DocumentInfoTracker(
            System.Func<string, object, Task> notify,
            System.Func<bool> isConnected)
            : this(notify, isConnected, Log.Info, Log.Warn)
        {
        }

        /// <summary>Seeds from the active document and subscribes to the document lifecycle events.</summary>
        public void Start()
        {
            // Seeds before subscribing, so an event raised during Start finds the startup document
            // already tracked and dedups against it.
            Seed(ReadActive());
            RhinoDoc.EndOpenDocument += OnEndOpenDocument;
            RhinoDoc.NewDocument += OnNewDocument;
            RhinoDoc.ActiveDocumentChanged += OnActiveDocumentChanged;
            RhinoDoc.CloseDocument += OnCloseDocument;
            RhinoDoc.DocumentPropertiesChanged += OnDocumentPropertiesChanged;
        }

        /// <summary>Unsubscribes from the document lifecycle events.</summary>
        public void Stop()
        {
            // Must unsubscribe the same handler instances Start added; a missed one keeps this
            // tracker alive through Rhino's static events.
            RhinoDoc.EndOpenDocument -= OnEndOpenDocument;
            RhinoDoc.NewDocument -= OnNewDocument;
            RhinoDoc.ActiveDocumentChanged -= OnActiveDocumentChanged;
            RhinoDoc.CloseDocument -= OnCloseDocument;
            RhinoDoc.DocumentPropertiesChanged -= OnDocumentPropertiesChanged;
        }

        /// <summary>Snapshot for the welcome payload; no-document fallback when unset.</summary>
        public DocumentContext Capture()
        {
            // One volatile read, so all three fields come from the same snapshot even while a
            // handler swaps it.
            var snapshot = System.Threading.Volatile.Read(ref _active);
            if (snapshot is not null)
            {
                return new DocumentContext
                {
                    DocumentId = snapshot.DocumentId,
                    Units = snapshot.Units,
                    Tolerance = WireTolerance(snapshot.Tolerance),
                };
            }

            // No DocumentId here: with nothing open the connector gets only Unset units and the
            // fallback tolerance.
            return new DocumentContext
            {
                Units = DocumentUnitSystem.Unset,
                Tolerance = NoDocumentTolerance,
            };
        }

        /// <summary>
        /// The active document's Document Identity, or null when no document is
        /// active or it has none. Cross-thread, like Capture.
        /// </summary>
        public string? DocumentId
            => System.Threading.Volatile.Read(ref _active)?.DocumentId;

        /// <summary>
        /// Publishes a freshly stamped Document Identity onto the tracked
        /// snapshot, without notifying the connector.
        /// <para>
        /// A compare-and-swap retry loop, not a plain write, so a lost
        /// read-modify-write cannot stamp a stale snapshot back over a document
        /// that was replaced meanwhile. Scoped to the snapshot's own document, so
        /// a document that changed while the stamp ran is never clobbered, nor
        /// does it return true for a stamp on a document that is no longer active.
        /// </para>
        /// </summary>
        public bool TryStampDocumentId(uint serialNumber, string documentId)
        {
            while (true)
            {
                // Re-reads on every pass so a retry works on whatever snapshot won the race, and
                // gives up once that is a different document.
                var current = System.Threading.Volatile.Read(ref _active);
                if (current is null || current.SerialNumber != serialNumber)
                {
                    return false;
                }

                // The record copy keeps units and tolerance from the snapshot being replaced; only
                // the identity changes.
                var stamped = current with { DocumentId = documentId };
                // Succeeds only if _active still holds the exact instance that was read; otherwise
                // another writer got in first and the loop retries.
                if (ReferenceEquals(System.Threading.Interlocked.CompareExchange(
                        ref _active, stamped, current), current))
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Seeds the tracker with the document open at plugin startup, without
        /// pushing: no connection exists yet, and Capture picks the context up at
        /// the first connect. Logs the document's clamped display decimals.
        /// </summary>
        internal void Seed(DocumentSnapshot snapshot)
        {
            // Written unconditionally, so seeding with null clears any tracked document.
            System.Threading.Volatile.Write(ref _active, snapshot);
            if (snapshot is not null)
            {
                LogDisplayDecimals(snapshot.Tolerance);
            }
        }

        /// <summary>
        /// One document lifecycle observation: ignored when there is no document
        /// or it is the one just closed. Otherwise replaces the tracked snapshot
        /// and, when the observed document's serial number differs from the last
        /// observation (or there was no prior document), notifies
        /// document/changed — or document/properties_changed while the document is
        /// unchanged but units or wire tolerance are.
        /// </summary>
        internal void Observe(DocumentSnapshot? snapshot, DocumentObservationReason reason)
        {
            // A dead Closing serial outlived its document. Treating a replay of it
            // as the open signal would restage a dead serial and prevent the next
            // real close from firing.
            if (snapshot is null || snapshot.SerialNumber == _lastClosedSerial)
            {
                return;
            }

            // Read-then-write is not atomic; handlers run on the UI thread (ReadActive asserts
            // it), so only TryStampDocumentId races here, and its stamp can be lost by this write.
            var previous = System.Threading.Volatile.Read(ref _active);
            System.Threading.Volatile.Write(ref _active, snapshot);
            // A serial change wins over any units or tolerance change, so a switch of document
            // always sends document/changed, never properties_changed.
            if (previous is null || previous.SerialNumber != snapshot?.SerialNumber)
            {
                LogDisplayDecimals(snapshot!.Tolerance);
                // Capture rereads _active rather than using snapshot, so the tolerance sent is
                // already reduced to the wire form (null when invalid).
                var context = Capture();
                Push("document/changed", new DocumentChangedPayload { DocumentContext = context }, context, reason);
            }
            else if (snapshot.Units != previous.Units
                || WireToleranceChanged(
                    WireTolerance(previous.Tolerance),
                    WireTolerance(snapshot.Tolerance)))
            {
                // The same document with changed wire-visible context.
                LogDisplayDecimals(snapshot.Tolerance);
                var context = Capture();
                Push("document/properties_changed", new DocumentPropertiesChangedPayload { DocumentContext = context }, context, reason);
            }
            // Otherwise it is the same document with the same wire effect. Intentionally silent.
        }

        /// <summary>DocumentClosing: drops the tracked document when it is the one closing.</summary>
        internal void OnClosing(uint serialNumber)
        {
            // Recorded even when the closing serial is not the tracked one, so a later observation
            // of that serial is still ignored.
            _lastClosedSerial = serialNumber;
            var active = System.Threading.Volatile.Read(ref _active);
            if (active?.SerialNumber == serialNumber)
            {
                // Only cleared when the tracked document is the one closing; closing a background
                // document leaves the active one in place.
                System.Threading.Volatile.Write(ref _active, null);
            }
        }

        private void OnEndOpenDocument(object sender, DocumentOpenEventArgs e)
            => Observe(ReadActive(), DocumentObservationReason.Open);

        private void OnNewDocument(object sender, DocumentEventArgs e)
            => Observe(ReadActive(), DocumentObservationReason.New);

        private void OnActiveDocumentChanged(object sender, DocumentEventArgs e)
            => Observe(ReadActive(), DocumentObservationReason.ActiveChanged);

        private void OnDocumentPropertiesChanged(object sender, DocumentEventArgs e)
            => Observe(ReadActive(), DocumentObservationReason.PropertiesChanged);

        private void OnCloseDocument(object sender, DocumentEventArgs e)
            => OnClosing(e.DocumentSerialNumber);

        private static DocumentSnapshot? ReadActive()
        {
            // RhinoDoc.ActiveDoc and its properties are read on the Rhino UI thread only; every
            // handler calls through here.
            UiThreadGuard.Assert("DocumentInfoTracker.ReadActive");
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null)
            {
                return null;
            }

            return new DocumentSnapshot(
                doc.RuntimeSerialNumber,
                MapUnits(doc.ModelUnitSystem),
                doc.ModelAbsoluteTolerance,
                DocumentIdentity.GetDocumentId(doc));
        }

        private static DocumentUnitSystem MapUnits(UnitSystem rhinoUnits)
        {
            // Goes by the enum member name, so the two enums need not share numeric values; a name
            // missing from the wire enum falls through.
            if (DocumentUnits.TryFromRhinoName(rhinoUnits.ToString(), out var units))
            {
                return units;
            }

            // Uses the static Log, not _warn, because this method is static; tests injecting sinks
            // will not see this event.
            Log.Warn(new PluginLogEvent(
                "DOCUMENT_UNITS_UNMAPPED",
                new Dictionary<string, object?>
                {
                    ["unit_code"] = (int)rhinoUnits,
                }));
            // units is Unset here, as TryFromRhinoName sets it on failure.
            return units;
        }

        private void Push(string method, object payload, DocumentContext context, DocumentObservationReason reason)
        {
            // Disconnected pushes are skipped, not buffered; the log line below is also skipped.
            if (!_isConnected())
            {
                return;
            }

            var fields = new Dictionary<string, object?>
            {
                ["method"] = method,
                ["reason"] = ReasonCode(reason),
                ["units"] = context.Units.ToString(),
                ["has_tolerance"] = context.Tolerance is not null,
                ["has_document_id"] = context.DocumentId is not null,
            };
            if (context.Tolerance is { } tolerance)
            {
                fields["tolerance"] = tolerance;
            }

            _info(new PluginLogEvent("DOCUMENT_CONTEXT_PUSHED", fields));
            // The notify task is not awaited, so Observe never blocks the UI thread; only a
            // faulted task reaches the continuation.
            _notify(method, payload).ContinueWith(
                static (t, state) =>
                {
                    var ex = t.Exception;
                    // Passing warn and method as state lets the lambda stay static and capture
                    // nothing.
                    if (state is not (System.Action<PluginLogEvent> warn, string name))
                    {
                        return;
                    }

                    // Only the exception type name is logged, never its message.
                    warn(new PluginLogEvent(
                        "DOCUMENT_CONTEXT_PUSH_FAILED",
                        new Dictionary<string, object?>
                        {
                            ["method"] = name,
                            ["error_type"] = (ex!.InnerException ?? ex).GetType().Name,
                        }));
                },
                (_warn, method),
                System.Threading.CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted,
                TaskScheduler.Default);
        }

        private void LogDisplayDecimals(double tolerance)
        {
            // An invalid tolerance only warns; it still goes out, as a null wire tolerance.
            if (!DisplayDecimals.IsValidTolerance(tolerance))
            {
                _warn(new PluginLogEvent("DOCUMENT_TOLERANCE_INVALID"));
                return;
            }

            // Logs nothing when the decimals needed no clamping.
            if (DisplayDecimals.ClampedBound(tolerance) is not { } bound)
            {
                return;
            }

            _info(new PluginLogEvent(
                "DISPLAY_DECIMALS_CLAMPED",
                new Dictionary<string, object?>
                {
                    ["length_decimals"] = DisplayDecimals.LengthFor(tolerance),
                    ["bound_type"] = BoundCode(bound),
                }));
        }

        private static double? WireTolerance(double tolerance)
            => DisplayDecimals.IsValidTolerance(tolerance) ? tolerance : null;

        private static bool WireToleranceChanged(double? previous, double? current)
            => previous.HasValue != current.HasValue
               || (previous.HasValue
                   && current.HasValue
                   && Math.Abs(previous.Value - current.Value) > 1e-12);

        private static string BoundCode(DisplayDecimalsBound bound) => bound switch
        {
            DisplayDecimalsBound.Min => "min",
            DisplayDecimalsBound.Max => "max",
            _ => throw new ArgumentOutOfRangeException(nameof(bound), bound, null),
        };

        private static string ReasonCode(DocumentObservationReason reason) => reason switch
        {
            DocumentObservationReason.Open => "open",
            DocumentObservationReason.New => "new",
            DocumentObservationReason.ActiveChanged => "active_changed",
            DocumentObservationReason.PropertiesChanged => "properties_changed",
            _ => throw new ArgumentOutOfRangeException(nameof(reason), reason, null),
        };
    }
}
