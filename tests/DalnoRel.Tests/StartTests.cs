using Rhino.Runtime;
using Rhino.UI;

namespace DalnoRel.Tests;

/// <summary>The start, as examples/RhinoHost does it: the host loads the plug-in, the command opens
/// the panel, and the panel's page is loaded.</summary>
public sealed class StartTests
{
    [Fact]
    public void Start_CommandOpensPanelWithItsPage()
    {
        var page = PanelHost.OpenPanel();
        Assert.True(TestHost.Ui(() => Panels.IsPanelVisible(PanelHost.PanelId)));
        Assert.Equal("https://dalnorel.local/plugin.html", page.Url.AbsoluteUri);
        Assert.Contains("window.__hostDispatch = function", page.Html);
        Assert.Contains(PanelHost.Messages(page), m => m.Type == "show_auth_screen");
    }
}
