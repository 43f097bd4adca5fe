using System;

namespace DalnoRel.Server;

/// <summary>
/// Pure state model for document opening, observer registration, and suppression.
/// One nesting counter represents each document-open kind, so overlapping reference
/// reads and delivery failures cannot leave a stale open active indefinitely.
/// </summary>
internal sealed class SceneEventGate
{
    /// <summary>
    /// This delegate is called on every ShouldReport read, so it must be cheap and callable from
    /// wherever the observer runs.
    /// </summary>
    private readonly Func<bool> _isAgentScopeActive;
    private bool _documentOpenInProgress;
    private bool _mergeInProgress;
    private int _mergedObjectCount;
    private int _referenceReadDepth;
    private int _referenceObjectCount;

    public SceneEventGate(Func<bool> isAgentScopeActive)
    {
        _isAgentScopeActive = isAgentScopeActive;
    }

    /// <summary>Whether an agent conversation is in progress.</summary>
    public bool ConversationActive { get; set; }

    /// <summary>A new-document open is in progress, so bulk index writes are suppressed.</summary>
    public bool DocumentOpenInProgress => _documentOpenInProgress;

    /// <summary>At least one reference-file read is in progress.</summary>
    public bool ReferenceReadInProgress => _referenceReadDepth > 0;

    /// <summary>
    /// Incremental scene-index writes are allowed unless a new-document open is active.
    /// </summary>
    public bool IndexWritesEnabled => !_documentOpenInProgress;

    /// <summary>
    /// The gate for a scene-diff REPORT specifically: scene-diff
    /// reports go to the active agent conversation only, so they also require an
    /// active conversation. That lets the observer skip the live snapshot
    /// entirely when nobody is listening. Index bookkeeping uses
    /// <see cref="IndexWritesEnabled"/> instead.
    /// </summary>
    public bool ShouldReport => ConversationActive &&
                                !_documentOpenInProgress &&
                                _referenceReadDepth == 0 &&
                                !_isAgentScopeActive();

    /// <summary>Classifies begin/end events. Reference reads win when both are true.</summary>
    public static DocumentOpenKind Classify(bool merge, bool reference)
    {
        // Reference is checked first, so an event flagged as both merge and reference is counted
        // as a reference read.
        if (reference) return DocumentOpenKind.Reference;
        return merge ? DocumentOpenKind.Merge : DocumentOpenKind.NewDocument;
    }

    /// <summary>Enter a document opening of the exact event's kind.</summary>
    public void BeginDocumentOpen(DocumentOpenKind kind)
    {
        switch (kind)
        {
            case DocumentOpenKind.NewDocument:
                // Unconditional begin: force-reset both stale counters.
                _documentOpenInProgress = true;
                // A new document discards any reference-read nesting left over from an earlier
                // read that never ended, so reporting cannot stay blocked.
                _referenceReadDepth = 0;
                _referenceObjectCount = 0;
                break;
            case DocumentOpenKind.Merge:
                // A duplicate merge-begin simply resets its own counter.
                _mergeInProgress = true;
                // Merges do not nest: a second begin restarts the count instead of adding to it.
                _mergedObjectCount = 0;
                break;
            case DocumentOpenKind.Reference:
                // Only the outermost nested read resets its count.
                if (_referenceReadDepth == 0)
                {
                    // Inner reads add to the outer read's count rather than starting their own.
                    _referenceObjectCount = 0;
                }
                _referenceReadDepth++;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown document open kind.");
        }
    }

    /// <summary>Count an AddObject delivered while a merge is open.</summary>
    public void CountAddedObject()
    {
        // Objects added outside a merge are not counted.
        if (_mergeInProgress) _mergedObjectCount++;
    }

    /// <summary>Count an object delivered while a reference read is open.</summary>
    public void CountReferenceObject()
    {
        if (_referenceReadDepth > 0) _referenceObjectCount++;
    }

    /// <summary>Finish an opening of the exact event's kind and return the work to coalesce.</summary>
    public DocumentOpenEnd EndDocumentOpen(DocumentOpenKind kind)
    {
        switch (kind)
        {
            case DocumentOpenKind.NewDocument:
            {
                _documentOpenInProgress = false;
                // A new-document end always asks for a rebuild and clears the flag, even without a
                // matching begin.
                return new DocumentOpenEnd(kind, 0, RebuildIndex: true, ClearCaches: false, Unmatched: false);
            }
            case DocumentOpenKind.Merge:
            {
                // The count is read before it is reset so the caller gets the merged total, for
                // example 12 objects.
                int count = _mergedObjectCount;
                _mergeInProgress = false;
                _mergedObjectCount = 0;
                return new DocumentOpenEnd(kind, count, RebuildIndex: false, ClearCaches: false, Unmatched: false);
            }
            case DocumentOpenKind.Reference:
                return EndReferenceRead();
            default:
                throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown document open kind.");
        }
    }

    /// <summary>
    /// Force-clear an opening's state so the next live snapshot rebuilds instead of
    /// patching against an index whose own write was suppressed.
    /// </summary>
    public DocumentOpenKind? AbandonStaleDocumentOpen()
    {
        DocumentOpenKind? abandoned = null;
        // A new-document open takes priority when both are active. An open merge is not cleared or
        // reported here.
        if (_documentOpenInProgress)
            abandoned = DocumentOpenKind.NewDocument;
        else if (_referenceReadDepth > 0)
            abandoned = DocumentOpenKind.Reference;

        _documentOpenInProgress = false;
        _referenceReadDepth = 0;
        _referenceObjectCount = 0;
        return abandoned;
    }

    private DocumentOpenEnd EndReferenceRead()
    {
        // An end with no open read leaves all state unchanged and is flagged as unmatched, so
        // depth never goes below zero.
        if (_referenceReadDepth == 0)
            return new DocumentOpenEnd(DocumentOpenKind.Reference, 0, false, false, Unmatched: true);
        _referenceReadDepth--;
        if (_referenceReadDepth > 0)
        {
            // An inner read ended while the outer read is still in progress,
            // so there is nothing to rebuild yet.
            return new DocumentOpenEnd(DocumentOpenKind.Reference, 0, RebuildIndex: false, ClearCaches: false, Unmatched: false);
        }

        // Only the outermost end returns the accumulated count, which includes objects from nested
        // reads.
        int count = _referenceObjectCount;
        _referenceObjectCount = 0;

        // While a new-document open is still in progress, its own end rebuilds the
        // index; otherwise the outermost reference read rebuilds here.
        bool rebuild = !_documentOpenInProgress;
        return new DocumentOpenEnd(
            DocumentOpenKind.Reference,
            count,
            RebuildIndex: rebuild,
            ClearCaches: rebuild,
            Unmatched: false);
    }
}
