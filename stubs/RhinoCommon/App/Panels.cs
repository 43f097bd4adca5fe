// Stand-in for Rhino.UI.Panels: the registry of plug-in panels. A per-document panel is created
// (with the document's serial number) the first time it is opened for that document; opening and
// closing only change its visibility and raise Show. A document's panels are disposed when it closes.
using Rhino.PlugIns;

namespace Rhino.UI;

public enum PanelType { PerDoc, System }

public class ShowPanelEventArgs : EventArgs
{
    public Guid PanelId { get; init; }
    public bool Show { get; init; }
}

public static class Panels
{
    private sealed record Registration(PlugIn PlugIn, Type Type, string Caption, PanelType Kind);

    private static readonly Dictionary<Guid, Registration> Registered = new();
    private static readonly Dictionary<(Guid Id, uint Doc), object> Created = new();
    private static readonly HashSet<Guid> Visible = new();

    public static event EventHandler<ShowPanelEventArgs>? Show;

    public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, System.Drawing.Icon? icon, PanelType panelStyle) =>
        Registered[panelType.GUID] = new Registration(plugin, panelType, caption, panelStyle);

    public static void OpenPanel(Guid panelId)
    {
        if (!Registered.TryGetValue(panelId, out var reg))
            throw new ArgumentException($"No panel registered with id {panelId}", nameof(panelId));
        var doc = ActiveSerial(reg);
        if (!Created.ContainsKey((panelId, doc)))
            Created[(panelId, doc)] = reg.Kind == PanelType.PerDoc
                ? Activator.CreateInstance(reg.Type, doc)!
                : Activator.CreateInstance(reg.Type)!;
        if (Visible.Add(panelId))
            Show?.Invoke(null, new ShowPanelEventArgs { PanelId = panelId, Show = true });
    }

    public static void ClosePanel(Guid panelId)
    {
        if (Visible.Remove(panelId))
            Show?.Invoke(null, new ShowPanelEventArgs { PanelId = panelId, Show = false });
    }

    public static bool IsPanelVisible(Guid panelId) => Visible.Contains(panelId);

    /// <summary>The stand-in has one panel container, so "in any container" changes nothing.</summary>
    public static bool IsPanelVisible(Guid panelId, bool isSelectedTab) => Visible.Contains(panelId);

    public static T? GetPanel<T>(uint documentSerialNumber) where T : class =>
        Created.TryGetValue((typeof(T).GUID, documentSerialNumber), out var panel) ? panel as T : null;

    /// <summary>Disposes the closing document's per-document panels, as Rhino does.</summary>
    internal static void DocumentClosed(uint documentSerialNumber)
    {
        foreach (var key in Created.Keys.Where(k => k.Doc == documentSerialNumber).ToList())
        {
            var panel = Created[key];
            Created.Remove(key);
            if (Visible.Remove(key.Id))
                Show?.Invoke(null, new ShowPanelEventArgs { PanelId = key.Id, Show = false });
            (panel as IDisposable)?.Dispose();
        }
    }

    private static uint ActiveSerial(Registration reg) =>
        reg.Kind == PanelType.PerDoc ? RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0 : 0;
}
