namespace DalnoRel.Server;

/// <summary>
/// Holds the trigger of a pending panel-open request until the one-time ready
/// run claims it. Once the session has started, new triggers are ignored.
/// </summary>
internal sealed class PendingOpenTrigger
{
    /// <summary>
    /// -1 sits outside the trigger values cast into _pending, so it marks "nothing pending".
    /// </summary>
    private const int None = -1;
    private readonly SessionStartGate _gate;
    private int _pending = None;

    public PendingOpenTrigger(SessionStartGate gate)
    {
        _gate = gate;
    }

    public void Set(PanelOpenTrigger trigger)
    {
        // After the session starts, Set and Clear do nothing; only Take still changes the slot.
        if (_gate.HasStarted) return;
        Interlocked.Exchange(ref _pending, (int)trigger);
    }

    public void Clear()
    {
        if (_gate.HasStarted) return;
        Interlocked.Exchange(ref _pending, None);
    }

    /// <summary>
    /// Claims the pending trigger for the one-time ready run. Rhino is the
    /// fallback for a ready signal with no explicit command.
    /// </summary>
    public PanelOpenTrigger Take()
    {
        // Atomic swap, so a trigger is claimed by at most one Take even under races.
        var raw = Interlocked.Exchange(ref _pending, None);
        return raw == None ? PanelOpenTrigger.Rhino : (PanelOpenTrigger)raw;
    }
}
