// Stand-in for the Eto WebView of the platform Rhino gives a plug-in on Windows and the WebView2
// browser behind it (Handler.Control.CoreWebView2, which WebViewHost reaches by reflection). No
// browser runs: a page is kept as text, scripts sent to it are recorded, and the host or a test
// plays the page's part (PostWebMessage, RequestPermission, RequestNewWindow, NavigateFrame).
// Loads complete later on the UI thread, as a browser's do.
using Eto.Forms;
using Rhino.Runtime;

namespace Rhino.UI.EtoStandIn;

public sealed class WebViewHandler : ControlHandler<WebView, WebView.ICallback>, WebView.IHandler
{
    readonly List<string> _scripts = new();

    public WebViewHandler()
    {
        Core = new CoreWebView2(this);
        Control = new WebView2Control(Core);
        Last = this;
    }

    /// <summary>The handler of the WebView created last.</summary>
    public static WebViewHandler? Last { get; private set; }

    /// <summary>Raised with each script the plug-in sends to a page.</summary>
    public static event Action<string>? ScriptExecuted;

    public CoreWebView2 Core { get; }

    /// <summary>The loaded document: the html given to LoadHtml or the text of the navigated file.</summary>
    public string? Html { get; private set; }

    public IReadOnlyList<string> Scripts
    {
        get { lock (_scripts) return _scripts.ToArray(); }
    }

    public Uri Url { get; private set; }

    Uri WebView.IHandler.Url
    {
        get => Url;
        set => Core.Navigate(value.AbsoluteUri);
    }

    public void LoadHtml(string html, Uri baseUri) => UiThread.Post(() => Loaded(html, baseUri));

    internal void Loaded(string? html, Uri uri)
    {
        Html = html;
        Url = uri;
        Callback.OnNavigated(Widget, new WebViewLoadedEventArgs(uri));
        Callback.OnDocumentLoaded(Widget, new WebViewLoadedEventArgs(uri));
    }

    // No script engine runs the page, so a script gives no value back.
    public string? ExecuteScript(string script)
    {
        Record(script);
        return null;
    }

    public Task<string?> ExecuteScriptAsync(string script)
    {
        Record(script);
        return Task.FromResult<string?>(null);
    }

    void Record(string script)
    {
        lock (_scripts) _scripts.Add(script);
        ScriptExecuted?.Invoke(script);
    }

    /// <summary>The page posts a string message (window.chrome.webview.postMessage); raised on the UI thread.</summary>
    public void PostWebMessage(string json) => OnUi(() => Core.RaiseWebMessage(json));

    /// <summary>The page asks for a permission; returns the arguments as the handlers left them.</summary>
    public PermissionRequestedEventArgs RequestPermission(PermissionKind kind) => OnUi(() => Core.RaisePermission(kind));

    /// <summary>The page opens a new window (window.open, target=_blank); returns the arguments as the handlers left them.</summary>
    public NewWindowRequestedEventArgs RequestNewWindow(string uri) => OnUi(() => Core.RaiseNewWindow(uri));

    /// <summary>A frame of the page navigates; returns the arguments as the handlers left them.</summary>
    public NavigationStartingEventArgs NavigateFrame(string uri) => OnUi(() => Core.RaiseFrameNavigation(uri));

    static T OnUi<T>(Func<T> f) => UiThread.IsUiThread ? f() : UiThread.Invoke(f);

    static void OnUi(Action a)
    {
        if (UiThread.IsUiThread) a();
        else UiThread.Invoke(a);
    }

    public bool CanGoBack => false;
    public bool CanGoForward => false;
    public string DocumentTitle => throw Unsupported.Member();
    public bool BrowserContextMenuEnabled { get; set; } = true;
    public void GoBack() => throw Unsupported.Member();
    public void GoForward() => throw Unsupported.Member();
    public void Stop() => throw Unsupported.Member();
    public void Reload() => throw Unsupported.Member();
    public void ShowPrintDialog() => throw Unsupported.Member();
}

/// <summary>The native WebView2 control: its CoreWebView2 is ready at once and gone once disposed.</summary>
public sealed class WebView2Control(CoreWebView2 core) : IDisposable
{
    public CoreWebView2? CoreWebView2 { get; private set; } = core;

    public void Dispose() => CoreWebView2 = null;
}

public sealed class CoreWebView2
{
    readonly WebViewHandler _view;
    readonly Dictionary<string, string> _folders = new(StringComparer.OrdinalIgnoreCase);

    internal CoreWebView2(WebViewHandler view) => _view = view;

    public event EventHandler<NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<NavigationStartingEventArgs>? FrameNavigationStarting;
    public event EventHandler<NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<PermissionRequestedEventArgs>? PermissionRequested;
    public event EventHandler<WebMessageReceivedEventArgs>? WebMessageReceived;

    /// <summary>Pages at https://hostName/ are read from folderPath.</summary>
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, HostResourceAccessKind accessKind)
        => _folders[hostName] = folderPath;

    /// <summary>Raises NavigationStarting; unless cancelled, loads the page and raises the WebView's DocumentLoaded.</summary>
    public void Navigate(string uri) => UiThread.Post(() =>
    {
        var args = new NavigationStartingEventArgs(uri);
        NavigationStarting?.Invoke(this, args);
        if (args.Cancel) return;
        var url = new Uri(uri);
        // Only mapped folders are served: nothing is fetched from the network, so any other host
        // loads an empty document.
        string? text = null;
        if (_folders.TryGetValue(url.Host, out var folder))
        {
            var path = Path.Combine(folder, Uri.UnescapeDataString(url.AbsolutePath.TrimStart('/')));
            if (File.Exists(path)) text = File.ReadAllText(path);
        }
        _view.Loaded(text, url);
    });

    internal void RaiseWebMessage(string message) => WebMessageReceived?.Invoke(this, new WebMessageReceivedEventArgs(message));

    internal PermissionRequestedEventArgs RaisePermission(PermissionKind kind)
    {
        var args = new PermissionRequestedEventArgs(kind);
        PermissionRequested?.Invoke(this, args);
        return args;
    }

    internal NewWindowRequestedEventArgs RaiseNewWindow(string uri)
    {
        var args = new NewWindowRequestedEventArgs(uri);
        NewWindowRequested?.Invoke(this, args);
        return args;
    }

    internal NavigationStartingEventArgs RaiseFrameNavigation(string uri)
    {
        var args = new NavigationStartingEventArgs(uri);
        FrameNavigationStarting?.Invoke(this, args);
        return args;
    }
}

/// <summary>How a mapped folder may be reached; the plug-in maps with the first kind.</summary>
public enum HostResourceAccessKind { Deny }

public enum PermissionKind { Unknown = 0, Microphone = 1 }

public enum PermissionState { Default, Allow, Deny }

public sealed class NavigationStartingEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Cancel { get; set; }
}

public sealed class NewWindowRequestedEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Handled { get; set; }
}

public sealed class PermissionRequestedEventArgs(PermissionKind kind) : EventArgs
{
    public PermissionKind PermissionKind { get; } = kind;
    public PermissionState State { get; set; }
    public bool Handled { get; set; }
}

public sealed class WebMessageReceivedEventArgs(string message) : EventArgs
{
    public string TryGetWebMessageAsString() => message;
}
