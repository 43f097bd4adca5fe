using System;
using Eto.Forms;
using DalnoRel.UI;

namespace DalnoRel;

/// <summary>
/// Production <see cref="ITimerAdapter"/> backed by <see cref="UITimer"/>, which raises
/// <c>Elapsed</c> on the platform GUI thread.
/// </summary>
internal sealed class EtoTimerAdapter : ITimerAdapter
{
    private readonly UITimer _timer;

    public EtoTimerAdapter()
    {
        // Elapsed fires every 50 ms on the GUI thread while started; the timer only runs between
        // Start and Stop.
        _timer = new UITimer { Interval = 0.05 };
        _timer.Elapsed += (_, _) => Elapsed?.Invoke();
    }

    public bool IsRunning => _timer.Started;

    public void Start() => _timer.Start();

    public void Stop() => _timer.Stop();

    public event Action? Elapsed;
}
