// The start: does Rhino's part for the DalnoRel plug-in on the RhinoCommon stand-in. It starts the
// UI thread and the Eto platform, opens a document, loads DalnoRel.dll as Rhino does, then reads
// lines from standard input: a command name runs that command (the plug-in's own, or one of
// Rhino's SelAll, SelNone, Delete, Undo, Exit); `page <json>` delivers a message from the page as
// WebView2 would; `tab <name>`, `click <text>`, `choose <n> <item>`, `type <text>` and `show` do
// what the user does at the panel's Eto tabs: select a tab, click the button or toggle the check
// box with that text, pick an item in the tab's n-th drop-down, type into the tab's text box, and
// look at the selected tab; `file <path>` answers the next open-file dialog with that file and
// `copy <image file>` puts that image on the clipboard. RhinoApp.WriteLine output and each script
// sent to the page are printed.
using System.Reflection;
using Eto.Drawing;
using Eto.Forms;
using Rhino.Runtime;
using Rhino.UI;
using Rhino.UI.EtoStandIn;

UiThread.Start();
EtoHost.Initialize();
WebViewHandler.ScriptExecuted += script => Console.WriteLine($"[page] {script}");
StandInHost.OpenDocument();
StandInHost.LoadPlugIn(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "DalnoRel.dll")));
Console.WriteLine("Ready. Type a command (DalnoRelStaging, SelAll, SelNone, Delete, Undo, Exit), page <json>, tab <name>, click <text>, choose <n> <item>, type <text>, show, file <path> or copy <image file>.");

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
    if (parts[0] is "file")
    {
        OpenFileDialogHandler.NextFileName = parts.Length > 1 ? Path.GetFullPath(parts[1]) : null;
        continue;
    }
    if (parts[0] is "copy")
    {
        var file = parts.Length > 1 ? parts[1] : "";
        if (!File.Exists(file)) Console.WriteLine($"No file \"{file}\".");
        else UiThread.Invoke(() =>
        {
            using var image = File.OpenRead(file);
            Clipboard.Instance.Image = new Bitmap(image);
        });
        continue;
    }
    if (parts[0] is "tab" or "click" or "choose" or "type" or "show")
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
    if (WebViewHandler.Last?.Widget.Parent?.Parent is not TabControl { Parent: { } panel } tabs || !Panels.IsPanelVisible(panel.GetType().GUID))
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
        case "choose":
            // The drop-down is addressed by its number in `show`; the item by its text.
            var choice = text.Split(' ', 2);
            var dropDowns = shown.OfType<DropDown>().ToList();
            var n = int.TryParse(choice[0], out var number) ? number : 0;
            var index = n >= 1 && n <= dropDowns.Count && choice.Length > 1
                ? dropDowns[n - 1].Items.Select(i => i.Text).ToList().IndexOf(choice[1]) : -1;
            if (index >= 0) dropDowns[n - 1].SelectedIndex = index;
            else Console.WriteLine($"No drop-down {choice[0]} with \"{(choice.Length > 1 ? choice[1] : "")}\" on the {tabs.SelectedPage.Text} tab.");
            break;
        case "type":
            if (shown.OfType<TextBox>().FirstOrDefault() is { } textBox) textBox.Text = text;
            else Console.WriteLine($"No text box on the {tabs.SelectedPage.Text} tab.");
            break;
        default:
            var dropDown = 0;
            foreach (var c in shown)
            {
                var state = c is CheckBox k ? (k.Checked == true ? "[x] " : "[ ] ") : c is Button ? "[button] " : c is TextBox ? "[text box] " : "";
                if (c is TextControl t && (t.Text?.Length > 0 || c is TextBox)) Console.WriteLine($"  {state}{t.Text}{(c.Enabled ? "" : " (disabled)")}");
                else if (c is DropDown d) Console.WriteLine($"  drop-down {++dropDown}: [{string.Join(" | ", d.Items.Select(i => i.Text))}] {d.SelectedValue}");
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
