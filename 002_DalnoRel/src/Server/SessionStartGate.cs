namespace DalnoRel.Server;

/// <summary>
/// One-shot gate; whichever panel-open path fires first claims the start and records its trigger.
/// Later calls to <see cref="TryStart"/> return false.
/// </summary>
internal sealed class SessionStartGate
{
    private const int NotStarted = 0;
    /// <summary>
    /// The state keeps trigger+1 so the zero value always means not started.
    /// </summary>
    private int _state = NotStarted;

    public bool TryStart(PanelOpenTrigger trigger) =>
        Interlocked.CompareExchange(ref _state, (int)trigger + 1, NotStarted) == NotStarted;

    public bool HasStarted => Volatile.Read(ref _state) != NotStarted;

    /// <summary>Null until <see cref="TryStart"/> succeeds.</summary>
    public PanelOpenTrigger? Trigger
    {
        get
        {
            var value = Volatile.Read(ref _state);
            // Subtract one to undo the offset added in TryStart.
            return value == NotStarted ? null : (PanelOpenTrigger)(value - 1);
        }
    }
}
