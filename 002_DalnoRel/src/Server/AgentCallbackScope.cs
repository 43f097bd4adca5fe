using System.Threading;

namespace DalnoRel.Server;

/// <summary>
/// Thread-safe scope owned by one execute and passed to staging. The scope is deliberately a counter
/// rather than a Boolean: several callers may enter it, and one caller must not exit another caller's
/// ownership. Exits without a matching enter are counted as underflows.
/// </summary>
internal sealed class AgentCallbackScope : IAgentCallbackScope
{
    private int _depth;
    private int _underflowCount;

    public void Enter() => Interlocked.Increment(ref _depth);

    public void Exit()
    {
        while (true)
        {
            // A compare-and-swap loop keeps the depth from going below zero. If two exits race at
            // depth 1, only one decrements; the other retries, sees 0 and counts an underflow.
            var current = Volatile.Read(in _depth);
            if (current == 0)
            {
                Interlocked.Increment(ref _underflowCount);
                return;
            }
            if (Interlocked.CompareExchange(ref _depth, current - 1, current) == current)
                return;
        }
    }

    public bool IsActive => Volatile.Read(in _depth) > 0;

    public int Depth => Volatile.Read(in _depth);

    /// <summary>
    /// Each counter is reset atomically, but not both together. For example, depth 2 with 1
    /// underflow yields a balance of (2, 1) and leaves both at 0.
    /// </summary>
    public AgentCallbackScopeBalance TakeBalance()
        => new(Interlocked.Exchange(ref _depth, 0), Interlocked.Exchange(ref _underflowCount, 0));
}
