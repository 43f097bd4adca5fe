namespace DalnoRel.Server;

/// <summary>
/// Single-flight gate for token refresh: if N concurrent /calculate handlers all 401, only one
/// POST /session/refresh fires and the other callers read its result. Re-checks the cached token
/// after acquiring the gate so a caller that raced ahead picks up the other's success instead of
/// redundantly refreshing again.
/// </summary>
internal sealed class TokenRefreshGate : IDisposable
{
    /// <summary>
    /// A single seat is shared by the refresh path and RunExclusiveAsync, so the two never overlap.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Return the cached token if still valid; otherwise take the single gate seat and either
    /// return a fresher cached value (someone else just refreshed) or run <paramref name="refreshAsync"/>.
    /// </summary>
    public async Task<string?> GetOrRefreshAsync(
        Func<string?> readFreshTokenOrNull,
        Func<Task<string?>> refreshAsync)
    {
        var cached = readFreshTokenOrNull();
        // This check takes no lock, so the common case of a valid token never waits on the gate.
        if (cached is not null) return cached;

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A caller that waited may find the token another holder just refreshed, and then
            // skips its own refresh.
            cached = readFreshTokenOrNull();
            if (cached is not null) return cached;
            // A null result from the refresh is passed straight back; nothing is cached here.
            return await refreshAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Run <paramref name="body"/> while holding the gate seat.</summary>
    public async Task<T> RunExclusiveAsync<T>(Func<Task<T>> body)
    {
        // The seat is not reentrant: calling GetOrRefreshAsync from inside body would deadlock.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return await body().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose() => _gate.Dispose();
}
