// Stand-in for Rhino's main (UI) thread and its message pump: one dedicated thread that runs
// posted work in order and raises RhinoApp.Idle each time its queue drains.
namespace Rhino.Runtime;

/// <summary>The stand-in's UI thread. The host calls <see cref="Start"/> once.</summary>
public static class UiThread
{
    private static readonly object Gate = new();
    private static readonly Queue<Action> Work = new();
    private static Thread? _thread;
    private static bool _busy;

    public static void Start()
    {
        lock (Gate)
        {
            if (_thread != null) return;
            _thread = new Thread(Loop) { IsBackground = true, Name = "Rhino UI" };
            _thread.Start();
        }
    }

    public static bool IsUiThread => Thread.CurrentThread == _thread;

    public static void Post(Action a)
    {
        lock (Gate)
        {
            Work.Enqueue(a);
            Monitor.PulseAll(Gate);
        }
    }

    /// <summary>Runs inline on the UI thread; from any other thread, enqueues and waits.</summary>
    public static void Invoke(Action a) => Invoke<bool>(() => { a(); return true; });

    public static T Invoke<T>(Func<T> f)
    {
        if (IsUiThread) return f();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() =>
        {
            try { done.SetResult(f()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task.GetAwaiter().GetResult();
    }

    /// <summary>True once the queue is empty and nothing is running on the UI thread.</summary>
    public static bool WaitIdle(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        lock (Gate)
        {
            while (Work.Count > 0 || _busy)
            {
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) return false;
                Monitor.Wait(Gate, left);
            }
            return true;
        }
    }

    private static void Loop()
    {
        // Awaits started on the UI thread resume on it, as they do under Rhino's own context.
        SynchronizationContext.SetSynchronizationContext(new UiSynchronizationContext());
        var idleDue = false;
        while (true)
        {
            Action? next = null;
            lock (Gate)
            {
                while (Work.Count == 0 && !idleDue)
                {
                    _busy = false;
                    Monitor.PulseAll(Gate);
                    Monitor.Wait(Gate);
                }
                _busy = true;
                if (Work.Count > 0) next = Work.Dequeue();
            }
            if (next != null)
            {
                Run(next);
                idleDue = true;
                continue;
            }
            // The queue has drained: Idle once, then sleep until more work arrives.
            idleDue = false;
            Run(RhinoApp.RaiseIdle);
        }
    }

    private static void Run(Action a)
    {
        try { a(); }
        catch (Exception ex) { Console.Error.WriteLine("Unhandled exception on the UI thread: " + ex); }
    }

    private sealed class UiSynchronizationContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => UiThread.Post(() => d(state));
        public override void Send(SendOrPostCallback d, object? state) => Invoke(() => d(state));
        public override SynchronizationContext CreateCopy() => this;
    }
}
