// The start: does Rhino's part for the DalnoRel plug-in on the RhinoCommon stand-in. It starts the
// UI thread and the Eto platform, opens a document, loads DalnoRel.dll as Rhino does, then reads
// lines from standard input: a command name runs that command (the plug-in's own, or one of
// Rhino's SelAll, SelNone, Delete, Undo, Exit); `page <json>` delivers a message from the page as
// WebView2 would. RhinoApp.WriteLine output and each script sent to the page are printed.
using System.Reflection;
using Rhino.Runtime;
using Rhino.UI.EtoStandIn;

UiThread.Start();
EtoHost.Initialize();
WebViewHandler.ScriptExecuted += script => Console.WriteLine($"[page] {script}");
StandInHost.OpenDocument();
StandInHost.LoadPlugIn(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "DalnoRel.dll")));
Console.WriteLine("Ready. Type a command (DalnoRelStaging, SelAll, SelNone, Delete, Undo, Exit) or page <json>.");

string? line;
var exited = false;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0) continue;
    if (line.StartsWith("page ", StringComparison.Ordinal))
    {
        var json = line[5..];
        UiThread.Invoke(() => WebViewHandler.Last?.PostWebMessage(json));
        continue;
    }
    StandInHost.RunCommand(line);
    if (exited = line.Equals("Exit", StringComparison.OrdinalIgnoreCase)) break;
}
// The end of the input closes Rhino as its window would.
if (!exited) StandInHost.RunCommand("Exit");
UiThread.WaitIdle(TimeSpan.FromSeconds(5));
