// Stand-in for the Eto.Forms platform that Rhino gives a plug-in: Rhino owns the Eto Application and
// registers the platform's handlers. This one registers handlers for just the controls DalnoRel
// creates (see Controls.cs, WebView.cs, Resources.cs); they hold their state and draw nothing.
// Application.Invoke/AsyncInvoke and UITimer ticks run on the stand-in's UI thread (Rhino.Runtime.UiThread).
using Eto;
using Eto.Drawing;
using Eto.Forms;
using Rhino.Runtime;

namespace Rhino.UI.EtoStandIn;

/// <summary>Creates the Eto Application with the stand-in platform, once, for the host and tests.</summary>
public static class EtoHost
{
    static readonly object Gate = new();

    public static Application? Application { get; private set; }

    /// <summary>Creates the Eto Application on the UI thread (start it first with UiThread.Start()).</summary>
    public static void Initialize()
    {
        lock (Gate)
        {
            if (Application != null) return;
            var platform = new StandInPlatform();
            Application = UiThread.IsUiThread ? new Application(platform) : UiThread.Invoke(() => new Application(platform));
            // Widgets are created on any thread (tests, the host's console thread), as the platform
            // is Rhino's for the whole process.
            Platform.Initialize(platform);
        }
    }
}

public sealed class StandInPlatform : Platform
{
    public override string ID => "RhinoStandIn";

    public override bool IsDesktop => true;

    public StandInPlatform()
    {
        Add<Application.IHandler>(() => new ApplicationHandler());
        Add<UITimer.IHandler>(() => new UITimerHandler());
        Add<SystemColors.IHandler>(() => new SystemColorsHandler());
        Add<Panel.IHandler>(() => new PanelHandler());
        Add<TabControl.IHandler>(() => new TabControlHandler());
        Add<TabPage.IHandler>(() => new TabPageHandler());
        Add<TableLayout.IHandler>(() => new TableLayoutHandler());
        Add<Scrollable.IHandler>(() => new ScrollableHandler());
        Add<GroupBox.IHandler>(() => new GroupBoxHandler());
        Add<Label.IHandler>(() => new LabelHandler());
        Add<Button.IHandler>(() => new ButtonHandler());
        Add<CheckBox.IHandler>(() => new CheckBoxHandler());
        Add<TextBox.IHandler>(() => new TextBoxHandler());
        Add<DropDown.IHandler>(() => new DropDownHandler());
        Add<GridView.IHandler>(() => new GridViewHandler());
        Add<GridColumn.IHandler>(() => new GridColumnHandler());
        Add<TextBoxCell.IHandler>(() => new TextBoxCellHandler());
        Add<WebView.IHandler>(() => new WebViewHandler());
        Add<Bitmap.IHandler>(() => new BitmapHandler());
        Add<Font.IHandler>(() => new FontHandler());
        Add<Clipboard.IHandler>(() => new ClipboardHandler());
        Add<OpenFileDialog.IHandler>(() => new OpenFileDialogHandler());
    }
}

static class Unsupported
{
    public static Exception Member([System.Runtime.CompilerServices.CallerMemberName] string name = "")
        => new NotSupportedException(name + " is not part of the Eto stand-in");
}

public sealed class ApplicationHandler : WidgetHandler<object, Application, Application.ICallback>, Application.IHandler
{
    public void Invoke(Action action)
    {
        if (UiThread.IsUiThread) action();
        else UiThread.Invoke(action);
    }

    public void AsyncInvoke(Action action) => UiThread.Post(action);

    // Rhino runs the event loop and owns the application: a plug-in neither runs nor quits it.
    public void Attach(object context) { }
    public void Run() => throw Unsupported.Member();
    public void Quit() => throw Unsupported.Member();
    public void Open(string url) => throw Unsupported.Member();
    public void OnMainFormChanged() { }
    public void Restart() => throw Unsupported.Member();
    public void RunIteration() => throw Unsupported.Member();
    public bool QuitIsSupported => false;
    public Keys CommonModifier => Keys.Control;
    public Keys AlternateModifier => Keys.Alt;
    public string BadgeLabel { get; set; }
    public bool IsActive => true;
    public Theme Theme { get; set; }
}

/// <summary>Raises Elapsed on the UI thread every Interval seconds between Start and Stop.</summary>
public sealed class UITimerHandler : WidgetHandler<object, UITimer, UITimer.ICallback>, UITimer.IHandler
{
    Timer? _timer;
    int _queued;

    public double Interval { get; set; } = 1;

    public void Start()
    {
        Stop();
        var period = TimeSpan.FromSeconds(Interval);
        Timer? timer = null;
        timer = new Timer(_ => Tick(timer!), null, period, period);
        _timer = timer;
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    void Tick(Timer timer)
    {
        // One tick waits in the UI queue at a time, so a busy UI thread is not flooded.
        if (Interlocked.Exchange(ref _queued, 1) == 1) return;
        UiThread.Post(() =>
        {
            _queued = 0;
            if (_timer == timer) Callback.OnElapsed(Widget, EventArgs.Empty);
        });
    }

    protected override void Dispose(bool disposing)
    {
        Stop();
        base.Dispose(disposing);
    }
}

/// <summary>The colours of Windows' default light theme, the desktop Rhino runs on.</summary>
public sealed class SystemColorsHandler : SystemColors.IHandler
{
    public Color DisabledText => Color.FromArgb(0x6D, 0x6D, 0x6D);
    public Color ControlText => Colors.Black;
    public Color HighlightText => Colors.White;
    public Color Control => Color.FromArgb(0xF0, 0xF0, 0xF0);
    public Color ControlBackground => Colors.White;
    public Color Highlight => Color.FromArgb(0x00, 0x78, 0xD7);
    public Color WindowBackground => Colors.White;
    public Color SelectionText => Colors.White;
    public Color Selection => Color.FromArgb(0x00, 0x78, 0xD7);
    public Color LinkText => Color.FromArgb(0x00, 0x66, 0xCC);
}
