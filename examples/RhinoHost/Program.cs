// The start: does Rhino's part for the DalnoRel plug-in on the RhinoCommon stand-in. It starts the
// UI thread and the Eto platform, opens a document, loads DalnoRel.dll as Rhino does, then reads
// lines from standard input: a command name runs that command (the plug-in's own, or one of
// Rhino's SelAll, SelNone, Delete, Undo, Exit); `page <json>` delivers a message from the page as
// WebView2 would; `tab <name>`, `click <text>` and `show` do what the user does at the panel's
// Eto tabs: select a tab, click the button or toggle the check box with that text, and look at
// the selected tab. RhinoApp.WriteLine output and each script sent to the page are printed.
using System.Reflection;
using Eto.Forms;
using Rhino.Runtime;
using Rhino.UI.EtoStandIn;

UiThread.Start();
EtoHost.Initialize();
WebViewHandler.ScriptExecuted += script => Console.WriteLine($"[page] {script}");
StandInHost.OpenDocument();
StandInHost.LoadPlugIn(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "DalnoRel.dll")));
Console.WriteLine("Ready. Type a command (DalnoRelStaging, SelAll, SelNone, Delete, Undo, Exit), page <json>, tab <name>, click <text> or show.");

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
    var parts = line.Split(' ', 2);
    if (parts[0] is "tab" or "click" or "show")
    {
        UiThread.Invoke(() => AtPanel(parts[0], parts.Length > 1 ? parts[1] : ""));
        continue;
    }
    StandInHost.RunCommand(line);
    if (exited = line.Equals("Exit", StringComparison.OrdinalIgnoreCase)) break;
}
// The end of the input closes Rhino as its window would.
if (!exited) StandInHost.RunCommand("Exit");
UiThread.WaitIdle(TimeSpan.FromSeconds(5));

// The user at the panel's tabs. The panel's TabControl holds the page's WebView on its Chat tab.
static void AtPanel(string verb, string text)
{
    if (WebViewHandler.Last?.Widget.Parent?.Parent is not TabControl tabs)
    {
        Console.WriteLine("The panel is not open.");
        return;
    }
    var shown = tabs.SelectedPage.Children.Where(c => !Hidden(c, tabs)).ToList();
    switch (verb)
    {
        case "tab":
            var page = tabs.Pages.FirstOrDefault(p => p.Text.Equals(text, StringComparison.OrdinalIgnoreCase));
            if (page != null) tabs.SelectedPage = page;
            else Console.WriteLine("Tabs: " + string.Join(", ", tabs.Pages.Select(p => p.Text)));
            break;
        case "click":
            var control = shown.FirstOrDefault(c => c is Button b && b.Text == text || c is CheckBox k && k.Text == text);
            if (control is Button button) button.PerformClick();
            else if (control is CheckBox box) box.Checked = box.Checked != true;
            else Console.WriteLine($"No button or check box \"{text}\" on the {tabs.SelectedPage.Text} tab.");
            break;
        default:
            foreach (var c in shown)
            {
                var state = c is CheckBox k ? (k.Checked == true ? "[x] " : "[ ] ") : c is Button ? "[button] " : "";
                if (c is TextControl { Text.Length: > 0 } t) Console.WriteLine($"  {state}{t.Text}{(c.Enabled ? "" : " (disabled)")}");
                else if (c is DropDown d) Console.WriteLine($"  [{string.Join(" | ", d.Items.Select(i => i.Text))}] {d.SelectedValue}");
                else if (c is GridView g) Console.WriteLine($"  [{g.DataStore.Count()} row(s)]");
            }
            break;
    }
}

static bool Hidden(Control c, Control root)
{
    for (var p = c; p != null && p != root; p = p.Parent)
        if (!p.Visible) return true;
    return false;
}
