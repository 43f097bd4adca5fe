namespace DalnoRel.Server;

/// <summary>
/// Tracks the one login attempt in flight. Begin supersedes the previous attempt by cancelling
/// its token; an attempt is current only while its token is the latest and not cancelled.
/// </summary>
internal sealed class CurrentLoginAttempt : IDisposable
{
    private readonly object _lock = new();
    private CancellationTokenSource? _cts;

    /// <summary>
    /// The superseded source is cancelled but not disposed, so the old attempt can still read and
    /// link its token while it unwinds.
    /// </summary>
    public CancellationToken Begin()
    {
        lock (_lock)
        {
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            return _cts.Token;
        }
    }

    public bool IsCurrent(CancellationToken token)
    {
        lock (_lock)
            return _cts is not null && _cts.Token == token && !token.IsCancellationRequested;
    }

    /// <summary>Cancelling with no attempt in flight does nothing.</summary>
    public void Cancel()
    {
        lock (_lock)
            _cts?.Cancel();
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
        }
    }
}
