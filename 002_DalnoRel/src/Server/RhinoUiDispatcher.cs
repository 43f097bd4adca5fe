/*
 * Posts actions to Rhino's UI thread, dropping them once ShuttingDown is set.
 */
using Rhino;

namespace DalnoRel.Server;

internal sealed class RhinoUiDispatcher : IUiDispatcher
{
    /// <summary>
    /// Volatile, so a flag set on one thread is seen by Post on another.
    /// </summary>
    private volatile bool _shuttingDown;

    public bool ShuttingDown
    {
        get => _shuttingDown;
        set => _shuttingDown = value;
    }

    public void Post(Action action)
    {
        if (_shuttingDown) return;
        try { RhinoApp.InvokeOnUiThread(action); }
        catch { /* Rhino was already disposed */ }
    }
}
