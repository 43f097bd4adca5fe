// Stand-in for Rhino.RhinoApp: the application-level events and the UI-thread dispatch Rhino
// gives a plug-in, on the stand-in's UI thread (Rhino.Runtime.UiThread).
using Rhino.Runtime;

namespace Rhino;

public static class RhinoApp
{
    /// <summary>Raised on the UI thread each time its work queue drains.</summary>
    public static event EventHandler? Idle;

    /// <summary>Raised on the UI thread when the application starts closing.</summary>
    public static event EventHandler? Closing;

    public static bool IsClosing { get; private set; }
    public static bool IsExiting { get; private set; }
    public static bool IsRunningHeadless => false;

    /// <summary>The stand-in reports itself as Rhino 8, service release 0.</summary>
    public static Version Version { get; } = new(8, 0);
    public static int ExeServiceRelease => 0;

    public static bool InvokeRequired => !UiThread.IsUiThread;

    public static void InvokeOnUiThread(Action action) => UiThread.Post(action);

    /// <summary>Rhino's command line: here, standard output.</summary>
    public static void WriteLine(string message) => Console.WriteLine(message);

    internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

    internal static void BeginClosing()
    {
        IsClosing = true;
        Closing?.Invoke(null, EventArgs.Empty);
        IsExiting = true;
    }
}
