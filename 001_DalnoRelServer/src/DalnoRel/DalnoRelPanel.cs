/*
 * Hosts the chat assistant inside a Rhino panel with three tabs: a WebView chat page, a usage tab
 * with credit grids, and a settings tab with account details. The page sends commands back by
 * setting its title to a "cmd:" prefix; the panel then reads the command JSON by script and routes
 * it to handlers that work with the plugin's server connection, auth manager and the active Rhino
 * document. Server notifications arrive in OnServerMessage, which turns them into JavaScript calls
 * and also stores display records on the connection so RefreshChatWebView can rebuild the
 * transcript after a page reload. All scripts go through ExecWebView, which holds them until the
 * page is ready and then batches them on a short timer; many handlers call FlushWebViewBatch to
 * push state out at once. Dispose removes the Rhino, WebView, connection, batch executor and auth
 * subscriptions, then tears down the WebView2 objects reached by reflection and deletes the staged
 * HTML folder.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Bitmap = System.Drawing.Bitmap;
using Graphics = System.Drawing.Graphics;
using ImageFormat = System.Drawing.Imaging.ImageFormat;
using Font = Eto.Drawing.Font;
using DalnoRel.Server;
using DalnoRel.Server.Models;

namespace DalnoRel;

/// <summary>
/// The attribute fixes the GUID that reflection reports for this panel type, so it stays the same
/// across builds.
/// </summary>
[Guid("A3D3B847-2E2A-4D8A-9F1C-6E3B5A7C9D01")]
public class DalnoRelPanel : Panel
{
    /// <summary>
    /// Shows a spinner page first, then the real chat page; the second and later DocumentLoaded
    /// events are what mark it ready.
    /// </summary>
    private readonly WebView _chatWebView;
    /// <summary>
    /// Set only on the second or later DocumentLoaded. While false, ExecWebView stores scripts in
    /// _chatWebViewQueue instead of batching them.
    /// </summary>
    private bool _chatWebViewReady;
    /// <summary>
    /// Scripts produced before the page is ready. They are joined with ";\n", run in one
    /// ExecuteScript call when the page finishes loading, and then cleared.
    /// </summary>
    private readonly List<string> _chatWebViewQueue = new();
    /// <summary>
    /// Tells the first DocumentLoaded (the spinner page) apart from later ones. It never goes back
    /// to false, so virtual host setup runs at most once per panel.
    /// </summary>
    private bool _webView2Initialized;
    /// <summary>
    /// Set only after the folder mapping succeeds; CleanupTempDir deletes this folder on dispose.
    /// </summary>
    private string? _chatHtmlTempDir;

    // Account section
    private readonly Label _userNameLabel;
    /// <summary>
    /// Filled by UpdateAccountSection from the auth profile; blank until a profile is known.
    /// </summary>
    private readonly Label _userEmailLabel;
    private readonly Button _logoutButton;
    /// <summary>
    /// Hidden until UpdateAccountSection finds a profile, and hidden again when auth state drops
    /// back to not authenticated.
    /// </summary>
    private readonly GroupBox _accountSection;

    // Credits tab
    private readonly Label _creditsBalanceLabel;
    /// <summary>
    /// Bound to _grantsRows. HandleBalanceUpdate refills that list and assigns it to DataStore
    /// again.
    /// </summary>
    private readonly GridView _grantsGrid;
    /// <summary>
    /// Bound to _transactionsRows and refreshed the same way as the grants grid.
    /// </summary>
    private readonly GridView _transactionsGrid;
    private readonly List<CreditsGrantRow> _grantsRows = new();
    private readonly List<CreditsTransactionRow> _transactionsRows = new();
    /// <summary>
    /// Checked by the load, title, selection and script entry points so that events arriving after
    /// Dispose do nothing.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Kept as object because it is reached only through reflection; TeardownWebView2 needs it to
    /// detach the permission handler.
    /// </summary>
    private object? _coreWebView2;
    /// <summary>
    /// Keeps the exact delegate instance that was added, since removing an event handler needs that
    /// same instance.
    /// </summary>
    private Delegate? _permissionHandler;

    // Image state
    private const int MaxPendingImages = 3;
    /// <summary>
    /// Longest allowed side, in pixels, for picked and pasted images and for manual viewport
    /// captures; larger images are scaled down with their aspect ratio kept.
    /// </summary>
    private const int MaxImageEdge = 1024;
    /// <summary>
    /// Base64 PNG strings waiting to go out with the next message. The picker, paste and capture
    /// paths each refuse to add when the count has reached MaxPendingImages, and HandleSendMessage
    /// empties the list.
    /// </summary>
    private readonly List<string> _pendingImages = new();

    // Chat context
    private const int MaxSelectedObjects = 50;
    /// <summary>
    /// Only passed to the page in the toolbar state; the panel does not act on it otherwise.
    /// </summary>
    private const int MentionConfirmThreshold = 20;
    /// <summary>
    /// Upper bound on named objects listed in the reference index, counted in document enumeration
    /// order.
    /// </summary>
    private const int MaxReferenceIndexObjects = 10000;

    // WebView rendering (batched)
    private readonly Queue<string> _webViewBatch = new();
    /// <summary>
    /// Created lazily by the first ExecWebView after the page is ready, and stopped by each flush.
    /// </summary>
    private UITimer? _webViewFlushTimer;
    /// <summary>
    /// 50 ms: scripts queued within this window of the first one run together in a single
    /// ExecuteScript call.
    /// </summary>
    private const double WebViewFlushIntervalSeconds = 0.05;

    // Auth state
    private bool _authRetryAttempted;

    // Streaming text tracking
    private bool _isStreamingText;
    /// <summary>
    /// True between startThinkingStream and stopThinkingStream; FinishStreamingThinking uses it so
    /// the stop script is sent only once.
    /// </summary>
    private bool _isStreamingThinking;
    /// <summary>
    /// False until the current text stream has received a chunk with something other than leading
    /// newlines.
    /// </summary>
    private bool _hasLeadingTextContent;
    /// <summary>
    /// Set when any text delta streamed this turn, so chat/assistant_text does not add the same
    /// answer a second time.
    /// </summary>
    private bool _hadStreamingTextThisTurn;
    /// <summary>
    /// FIFO of start/append/stop streaming scripts, drained in order through ExecWebView.
    /// </summary>
    private readonly Queue<string> _streamingScriptQueue = new();
    /// <summary>
    /// Re-entry guard for DrainStreamingScriptQueue.
    /// </summary>
    private bool _streamingScriptBusy;

    // State tracking
    private string? _currentChatId;
    /// <summary>
    /// Last chat id from session info; a different id in a later session info clears the UI.
    /// </summary>
    private string? _lastBalanceAsOf;
    /// <summary>
    /// Turn index of the last snapshot uploaded with a turn number, or -1 when none has been
    /// uploaded since the agent became busy or the UI was cleared.
    /// </summary>
    private int _lastSentSnapshotTurnIndex = -1;
    /// <summary>
    /// Kept so RefreshChatWebView can show the context bar again after the page reloads.
    /// </summary>
    private ContextUsagePayload? _lastContextUsage;

    // Batch state (panel-side; no negative-action router on panel)
    private bool _batchInProgressForPanel;
    /// <summary>
    /// Notifications held back while a batch runs, kept with their raw payload so they can be
    /// passed back through OnServerMessage unchanged.
    /// </summary>
    private readonly List<(string Type, JsonElement? Payload)> _deferredBatchNotifications = new();

    /// <summary>
    /// Leaves out null members when serializing, so optional keys disappear from the JSON sent to
    /// the page. No naming policy is set, so dictionary keys and anonymous member names are written
    /// exactly as spelled. The same options are used for deserialization, where the ignore
    /// condition has no effect.
    /// </summary>
    private static readonly JsonSerializerOptions CompactJsonOptions = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Registers with the plugin, builds the three tabs, and then subscribes to Rhino selection
    /// events, the server connection, its batch executor and the auth manager. The WebView handlers
    /// are attached before the spinner HTML loads, so the first DocumentLoaded is not missed.
    /// </summary>
    public DalnoRelPanel(uint documentSerialNumber)
    {
        // Registration comes first, before any UI is built; Dispose undoes it with
        // UnregisterPanel.
        DalnoRelPlugin.Instance?.RegisterPanel(this);
        Log.Info($"Eto runtime: {typeof(Application).Assembly.GetName().Version}");

        // === CHAT TAB ===
        var tabControl = new TabControl();

        // The load handler drives the two-stage start-up, and the title handler is the
        // page-to-panel command channel.
        _chatWebView = new WebView();
        _chatWebView.DocumentLoaded += OnChatWebViewLoaded;
        _chatWebView.DocumentTitleChanged += OnChatWebViewTitleChanged;
        // Loads only the placeholder; its DocumentLoaded starts virtual host setup, which then
        // navigates to the real page.
        LoadChatWebViewHtml();

        tabControl.Pages.Add(new TabPage
        {
            Text = "Chat",
            Content = _chatWebView
        });

        // === USAGE TAB ===
        _creditsBalanceLabel = new Label
        {
            Text = "Balance: —",
            Font = new Font(SystemFont.Bold, 12)
        };

        // Every column is a text cell bound to a string property, so all numbers and dates are
        // formatted before they reach the rows.
        _grantsGrid = new GridView { ShowHeader = true, AllowColumnReordering = false };
        _grantsGrid.Columns.Add(new GridColumn
        {
            HeaderText = "Type",
            DataCell = new TextBoxCell { Binding = Binding.Property<CreditsGrantRow, string>(r => r.Type) },
            Width = 100
        });
        _grantsGrid.Columns.Add(new GridColumn
        {
            HeaderText = "Budget",
            DataCell = new TextBoxCell { Binding = Binding.Property<CreditsGrantRow, string>(r => r.Budget) },
            Width = 100
        });
        _grantsGrid.Columns.Add(new GridColumn
        {
            HeaderText = "Remaining",
            DataCell = new TextBoxCell { Binding = Binding.Property<CreditsGrantRow, string>(r => r.Remaining) },
            Width = 100
        });
        _grantsGrid.Columns.Add(new GridColumn
        {
            HeaderText = "Expires",
            DataCell = new TextBoxCell { Binding = Binding.Property<CreditsGrantRow, string>(r => r.Expires) },
            Width = 120
        });
        // The grid reads from the same list instance that HandleBalanceUpdate clears and refills.
        _grantsGrid.DataStore = _grantsRows;

        // Same setup as the grants grid, bound to the transaction rows.
        _transactionsGrid = new GridView { ShowHeader = true, AllowColumnReordering = false };
        _transactionsGrid.Columns.Add(new GridColumn
        {
            HeaderText = "Date",
            DataCell = new TextBoxCell { Binding = Binding.Property<CreditsTransactionRow, string>(r => r.Date) },
            Width = 120
        });
        _transactionsGrid.Columns.Add(new GridColumn
        {
            HeaderText = "Turns",
            DataCell = new TextBoxCell { Binding = Binding.Property<CreditsTransactionRow, string>(r => r.Turns) },
            Width = 60
        });
        _transactionsGrid.Columns.Add(new GridColumn
        {
            HeaderText = "Cost",
            DataCell = new TextBoxCell { Binding = Binding.Property<CreditsTransactionRow, string>(r => r.Cost) },
            Width = 100
        });
        _transactionsGrid.Columns.Add(new GridColumn
        {
            HeaderText = "User",
            DataCell = new TextBoxCell { Binding = Binding.Property<CreditsTransactionRow, string>(r => r.User) },
            Width = 100
        });
        _transactionsGrid.DataStore = _transactionsRows;

        // Both grids are added with yscale, so they share the spare vertical space between them.
        var usagePageLayout = new DynamicLayout
        {
            Padding = new Padding(12),
            Spacing = new Size(8, 8)
        };
        usagePageLayout.AddRow(_creditsBalanceLabel);
        usagePageLayout.AddRow(new Label { Text = "Credit Grants", Font = new Font(SystemFont.Bold, 10) });
        usagePageLayout.Add(_grantsGrid, yscale: true);
        usagePageLayout.AddRow(new Label { Text = "Recent Activity", Font = new Font(SystemFont.Bold, 10) });
        usagePageLayout.Add(_transactionsGrid, yscale: true);

        tabControl.Pages.Add(new TabPage
        {
            Text = "Usage",
            Content = usagePageLayout
        });

        // === SETTINGS TAB ===
        _userNameLabel = new Label { Text = "" };
        _userEmailLabel = new Label { Text = "", TextColor = Colors.Gray };
        _logoutButton = new Button { Text = "Log Out" };
        // Logging out clears the auth state and then retries the connection so that the handshake
        // runs again.
        _logoutButton.Click += (_, _) => HandleLogout();

        var accountLayout = new DynamicLayout
        {
            Padding = new Padding(4),
            Spacing = new Size(4, 4)
        };
        accountLayout.AddRow(_userNameLabel);
        accountLayout.AddRow(_userEmailLabel);
        accountLayout.AddRow(_logoutButton);

        // Starts hidden and appears only once a user profile is available.
        _accountSection = new GroupBox
        {
            Text = "Account",
            Content = accountLayout,
            Visible = false
        };

        var settingsLayout = new DynamicLayout
        {
            Padding = new Padding(12),
            Spacing = new Size(8, 8)
        };
        settingsLayout.AddRow(_accountSection);
        // A null control with yscale takes the remaining height, pushing the version label to the
        // bottom of the tab.
        settingsLayout.Add(null, yscale: true);
        // Falls back to "unknown" when the plugin instance is not available.
        var version = DalnoRelPlugin.Instance?.Version ?? "unknown";
        settingsLayout.AddRow(new Label { Text = $"Plugin version: v{version}" });

        tabControl.Pages.Add(new TabPage
        {
            Text = "Settings",
            Content = settingsLayout
        });

        Content = tabControl;

        // === Event subscriptions ===
        RhinoDoc.SelectObjects += OnSelectionChanged;
        RhinoDoc.DeselectObjects += OnSelectionChanged;
        RhinoDoc.DeselectAllObjects += OnDeselectAll;

        // If the plugin has no connection at this point, no server events are subscribed and the
        // panel receives no server notifications.
        var conn = DalnoRelPlugin.Instance?.ServerConnection;
        if (conn != null)
        {
            conn.MessageReceived += OnServerMessage;
            conn.Connected += OnServerConnected;
            conn.Disconnected += OnServerDisconnected;
            conn.HandshakeRejected += OnHandshakeRejected;
            conn.PendingActivation += OnPendingActivation;
            conn.Displaced += OnServerDisplaced;
            conn.BusyElsewhere += OnBusyElsewhere;
            conn.UpdateRequired += OnUpdateRequired;

            var exec = conn.BatchExecutor;
            exec.OpStarted += OnBatchOpStarted;
            exec.OpCompleted += OnBatchOpCompleted;
            // Lets the batch executor force queued scripts out immediately instead of waiting for
            // the flush timer.
            exec.RequestFlush += FlushWebViewBatch;
            exec.BatchTerminated += OnBatchTerminated;
        }

        var authManager = DalnoRelPlugin.Instance?.AuthManager;
        if (authManager != null)
        {
            // Auth changes switch the page between welcome, login progress and chat, and trigger a
            // reconnect once the user is authenticated.
            authManager.AuthStateChanged += OnAuthStateChanged;
        }

        Log.Info("DalnoRel panel created");
    }

    /// <summary>
    /// Dark placeholder with a spinner, shown until the real page has loaded.
    /// </summary>
    private void LoadChatWebViewHtml()
    {
        _chatWebView.LoadHtml("""
            <html>
            <head><style>
            body{margin:0;height:100vh;display:flex;flex-direction:column;align-items:center;justify-content:center;background:#1e1e1e;font-family:-apple-system,BlinkMacSystemFont,'Segoe UI',Roboto,sans-serif}
            .spinner{width:32px;height:32px;border:3px solid #3c3c3c;border-top-color:#569cd6;border-radius:50%;animation:spin .8s linear infinite;margin-bottom:14px}
            @keyframes spin{to{transform:rotate(360deg)}}
            .label{color:#858585;font-size:13px;letter-spacing:.3px}
            </style></head>
            <body><div class="spinner"></div><div class="label">DalnoRel loading</div></body>
            </html>
            """);
    }

    /// <summary>
    /// Wraps the core handler so an exception is logged instead of escaping from the WebView event.
    /// </summary>
    private void OnChatWebViewLoaded(object? sender, WebViewLoadedEventArgs e)
    {
        if (_disposed) return;

        try
        {
            OnChatWebViewLoadedCore();
        }
        catch (Exception ex)
        {
            Log.Error($"WebView loaded handler failed: {ex.Message}");
        }
    }

    /// <summary>
    /// The first call stages and maps the real page; every later call treats the page as loaded,
    /// flushes queued scripts, and restores the transcript, toolbar, auth screen and connection
    /// banner.
    /// </summary>
    private void OnChatWebViewLoadedCore()
    {
        if (!_webView2Initialized)
        {
            _webView2Initialized = true;
            InitializeWebView2VirtualHost();
        }
        else
        {
            // 2nd+ DocumentLoaded: this is the https://dalnorel.local/plugin.html page.
            _chatWebViewReady = true;

            // Flush any commands queued before the page finished loading
            if (_chatWebViewQueue.Count > 0)
            {
                // Runs directly rather than through ExecWebView, so these early scripts run ahead
                // of everything that follows in this method.
                _chatWebView.ExecuteScript(string.Join(";\n", _chatWebViewQueue));
                _chatWebViewQueue.Clear();
            }

            // The page starts empty after every load, so the transcript is rebuilt from the
            // connection's display store.
            RefreshChatWebView();

            // Sends the current selection and layer state so the toolbar is correct without
            // waiting for a selection event.
            var eventDoc = RhinoDoc.ActiveDoc;
            if (eventDoc != null)
                PushToolbarState(eventDoc);

            var authMgr = DalnoRelPlugin.Instance?.AuthManager;
            var conn = DalnoRelPlugin.Instance?.ServerConnection;

            // Show the right auth screen based on current auth state.
            // Pass null for authenticated so the overlay collapses.
            if (authMgr != null)
            {
                // Other auth states leave the auth screen untouched.
                switch (authMgr.State)
                {
                    case AuthState.NotAuthenticated:
                    case AuthState.SessionExpired:
                        ExecWebView("showAuthScreen('welcome')");
                        break;

                    case AuthState.Authenticating:
                        ExecWebView("showAuthScreen('login_progress')");
                        break;

                    case AuthState.Authenticated:
                        ExecWebView("showAuthScreen(null)");
                        UpdateAccountSection(authMgr);
                        break;
                }
            }

            // Example: disconnected with a pending activation shows the activation screen; with
            // rejection code "AUTH_FAILED" it shows welcome; with any other code it shows the
            // reconnect banner; with no code but an authenticated user it shows "Connecting to
            // server..."; otherwise nothing more is shown.
            if (conn != null && !conn.IsConnected)
            {
                if (conn.IsPendingActivation)
                {
                    HideConnectionStatus();
                    ExecWebView("showAuthScreen('not_activated')");
                }
                else
                {
                    var code = conn.LastHandshakeRejectionCode;

                    if (code == "AUTH_FAILED")
                    {
                        ExecWebView("showAuthScreen('welcome')");
                    }
                    else if (code != null)
                    {
                        ShowConnectionStatus("Connection rejected — click to reconnect");
                    }
                    else if (authMgr?.State == AuthState.Authenticated)
                    {
                        ShowConnectionStatus("Connecting to server...");
                    }
                }
            }
            else if (conn != null && conn.IsConnected)
            {
                // Also flushes, so the connected state appears at once.
                ApplyConnectedUiState(conn);
            }
        }
    }

    /// <summary>
    /// Maps a WebView2 local folder as a virtual host name so the page gets a
    /// secure context (https origin), which microphone access requires.
    /// Falls back to loading the HTML directly when that is not possible.
    /// </summary>
    private void InitializeWebView2VirtualHost()
    {
        // Each step that cannot go on falls back to FallbackLoadHtml, and so does any exception;
        // the page is therefore always loaded one way or the other, unless the embedded resource
        // itself is missing.
        try
        {
            var handler = _chatWebView.Handler;
            Log.Debug($"WebView handler type: {handler?.GetType().FullName ?? "null"}");
            // Reads the Eto handler's underlying platform control by reflection, so this code
            // needs no compile-time reference to the WebView2 types.
            var winFormsControl = handler?.GetType().GetProperty("Control")?.GetValue(handler);
            if (winFormsControl == null)
            {
                Log.Warn("WebView2 virtual host: could not access underlying Control");
                FallbackLoadHtml();
                return;
            }

            // Null when the WebView2 core has not been created yet; the plain HTML fallback is
            // used in that case.
            var coreWebView2 = winFormsControl.GetType().GetProperty("CoreWebView2")?.GetValue(winFormsControl);
            if (coreWebView2 == null)
            {
                Log.Warn("WebView2 virtual host: CoreWebView2 not yet initialized");
                FallbackLoadHtml();
                return;
            }

            Log.Debug($"CoreWebView2 type: {coreWebView2.GetType().FullName}");
            // Kept so TeardownWebView2 can detach the permission handler later.
            _coreWebView2 = coreWebView2;

            // Stage plugin.html from embedded resources into a temp folder so the
            // virtual host can serve it.
            var tempDir = Path.Combine(Path.GetTempPath(), "DalnoRel", $"pluginui-{Guid.NewGuid():N}");
            // A new GUID-named folder is used for each panel instance, so two panels never share a
            // staged copy.
            Directory.CreateDirectory(tempDir);
            var tempHtmlPath = Path.Combine(tempDir, "plugin.html");

            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // The first manifest resource whose name ends with the file name, compared without
            // case, is used.
            var resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("PluginUI.html", StringComparison.OrdinalIgnoreCase));
            if (resourceName == null)
            {
                Log.Error("PluginUI.html embedded resource not found");
                FallbackLoadHtml();
                return;
            }
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    Log.Error("Could not open PluginUI.html embedded resource stream");
                    FallbackLoadHtml();
                    return;
                }
                // Creates the file or overwrites it, then copies the resource bytes into it.
                using var fileStream = File.Create(tempHtmlPath);
                stream.CopyTo(fileStream);
            }

            // Map the folder: COREWEBVIEW2_HOST_RESOURCE_ACCESS_KIND 0 = Allow
            var setMapping = coreWebView2.GetType().GetMethod("SetVirtualHostNameToFolderMapping");
            if (setMapping == null)
            {
                Log.Warn("WebView2 virtual host: SetVirtualHostNameToFolderMapping not found");
                FallbackLoadHtml();
                return;
            }
            // The enum type is read from the method's third parameter so the value can be built
            // without referencing that enum type directly.
            var enumType = setMapping.GetParameters()[2].ParameterType;
            var enumAllowValue = Enum.ToObject(enumType, 0);
            setMapping.Invoke(coreWebView2, new[] { (object?)"dalnorel.local", tempDir, enumAllowValue });
            // Recorded only after the mapping call returns without throwing, so CleanupTempDir
            // deletes only a folder that was actually mapped.
            _chatHtmlTempDir = tempDir;
            Log.Info("WebView2 virtual host mapped: https://dalnorel.local/");

            // Registered before navigation so that a permission request raised while the page
            // loads already has a handler.
            RegisterPermissionHandler(coreWebView2);

            // Navigate to the mapped URL (secure context for getUserMedia).
            var navigate = coreWebView2.GetType().GetMethod("Navigate", new[] { typeof(string) });
            if (navigate != null)
            {
                // The DocumentLoaded that follows this navigation arrives with the initialized
                // flag already set, so it takes the ready path.
                navigate.Invoke(coreWebView2, new[] { (object?)"https://dalnorel.local/plugin.html" });
            }
            else
            {
                Log.Warn("WebView2 virtual host: Navigate method not found");
                FallbackLoadHtml();
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"WebView2 virtual host setup failed: {ex.Message}");
            FallbackLoadHtml();
        }
    }

    /// <summary>
    /// Attaches the static handler to the WebView2 PermissionRequested event by reflection.
    /// CreateDelegate can bind the method to the event's own handler type because both of its
    /// parameters are object, which accepts any sender and argument type. A missing method would
    /// make CreateDelegate throw, and that is caught by the caller's try block.
    /// </summary>
    private void RegisterPermissionHandler(object coreWebView2)
    {
        var evtDef = coreWebView2.GetType().GetEvent("PermissionRequested");
        if (evtDef == null)
        {
            Log.Warn("WebView2 mic permission: PermissionRequested event not found");
            return;
        }

        var mi = typeof(DalnoRelPanel).GetMethod(
            nameof(OnWebView2PermissionRequested),
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        var handler = Delegate.CreateDelegate(evtDef.EventHandlerType!, mi!);
        evtDef.AddEventHandler(coreWebView2, handler);
        _permissionHandler = handler;
        Log.Info("WebView2 microphone permission handler registered");
    }

    /// <summary>
    /// Loads the page as an HTML string without the mapped origin. The DocumentLoaded that follows
    /// takes the ready path because the initialized flag is already true.
    /// </summary>
    private void FallbackLoadHtml()
    {
        Log.Warn("This Rhino build does not support WebView2 - voice input not available.");

        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("PluginUI.html", StringComparison.OrdinalIgnoreCase));
        if (resourceName == null)
        {
            Log.Error("FallbackLoadHtml: PluginUI.html embedded resource not found");
            return;
        }

        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream == null)
        {
            Log.Error("FallbackLoadHtml: could not open PluginUI.html resource stream");
            return;
        }
        using var streamReader = new StreamReader(stream);
        // Reads the whole resource into memory and passes it to the WebView as a string.
        _chatWebView.LoadHtml(streamReader.ReadToEnd());
    }

    /// <summary>
    /// Static, so it touches no panel state. Only requests whose PermissionKind converts to 1 are
    /// answered; they get State set to the enum value 1 and are marked handled, and every other
    /// kind is left for the default handling. Failures are logged and never rethrown into WebView2.
    /// </summary>
    private static void OnWebView2PermissionRequested(object sender, object args)
    {
        try
        {
            var permissionKindProp = args.GetType().GetProperty("PermissionKind");
            if (permissionKindProp == null) return;

            var kind = permissionKindProp.GetValue(args);
            if (kind == null) return;

            // The enum value is converted to an int with the invariant culture so it can be
            // compared with a plain number.
            if (Convert.ToInt32(kind, System.Globalization.CultureInfo.InvariantCulture) != 1)
                return;

            var stateProp = args.GetType().GetProperty("State");
            // The State enum value is built from the property's own type, again avoiding any
            // compile-time WebView2 reference.
            stateProp?.SetValue(args, Enum.ToObject(stateProp.PropertyType, 1));

            var handledProp = args.GetType().GetProperty("Handled");
            handledProp?.SetValue(args, true);

            Log.Info("WebView2 microphone permission granted");
        }
        catch (Exception ex)
        {
            Log.Warn($"WebView2 mic permission handler error: {ex.Message}");
        }
    }

    /// <summary>
    /// Titles without the "cmd:" prefix are ignored, so ordinary title changes do nothing.
    /// </summary>
    private void OnChatWebViewTitleChanged(object? sender, WebViewTitleEventArgs e)
    {
        // The page signals a pending command by setting its title to "cmd:...";
        // the command JSON itself is read back from window.__pendingCmd.
        var title = e.Title;
        if (title == null || !title.StartsWith("cmd:", StringComparison.Ordinal))
            return;

        // AsyncInvoke runs the read on a later UI loop pass, after the title-change event has
        // returned.
        Application.Instance.AsyncInvoke(() => ReadAndDispatchPendingCommand());
    }

    private void ReadAndDispatchPendingCommand()
    {
        if (_disposed) return;
        // Reads the command from the page global; the title only signals that a command is
        // waiting.
        var raw = _chatWebView.ExecuteScript("return window.__pendingCmd");

        if (string.IsNullOrEmpty(raw))
        {
            Log.Warn("cmd signal received but __pendingCmd was null/empty");
            return;
        }

        // Script results may come back JSON-quoted, so they are unwrapped before parsing.
        var json = UnquoteExecuteScriptResult(raw);
        HandleWebViewCommand(json);
    }

    /// <summary>
    /// The script result may come back as a quoted JSON string.
    /// Unwrap if quoted, else treat as raw.
    /// </summary>
    private static string UnquoteExecuteScriptResult(string raw)
    {
        // Example: the raw text "{\"cmd\":\"stop\"}" with outer quotes deserializes to
        // {"cmd":"stop"}. If that deserialization fails, the text is returned unchanged.
        if (raw.Length >= 2 && raw[0] == '"' && raw[^1] == '"')
        {
            try
            {
                return JsonSerializer.Deserialize<string>(raw) ?? raw;
            }
            catch
            {
                return raw;
            }
        }
        // No outer quotes — try the un-escape on a best-effort basis.
        if (raw.Contains("\\\""))
        {
            // Quote escapes are replaced first and backslash escapes second. Example:
            // {\"cmd\":\"stop\"} becomes {"cmd":"stop"}.
            return raw.Replace("\\\"", "\"").Replace("\\\\", "\\");
        }
        return raw;
    }

    /// <summary>
    /// Parses the command JSON and routes it by its "cmd" string. Invalid JSON is logged, and a
    /// missing "cmd" or an unknown command does nothing.
    /// </summary>
    private void HandleWebViewCommand(string json)
    {
        JsonElement doc;
        try
        {
            doc = JsonSerializer.Deserialize<JsonElement>(json);
        }
        catch
        {
            // Only the first 100 characters are logged, keeping long payloads such as images out
            // of the log.
            Log.Warn($"Invalid WebView command JSON: {json.Substring(0, Math.Min(json.Length, 100))}");
            return;
        }

        if (!doc.TryGetProperty("cmd", out var cmdProp)) return;
        var cmd = cmdProp.GetString();

        switch (cmd)
        {
            case "send_message":
                HandleSendMessage(doc);
                break;
            case "stop":
                HandleStop();
                break;
            case "new_chat":
                HandleNewChat();
                break;
            case "capture_viewport":
                HandleCaptureViewport();
                break;
            case "request_selected_objects":
                HandleRequestSelectedObjects();
                break;
            case "request_reference_index":
                HandleRequestReferenceIndex();
                break;
            case "open_image_picker":
                HandleOpenImagePicker();
                break;
            case "remove_image":
                HandleRemoveImage(doc);
                break;
            case "paste_image_from_clipboard":
                HandlePasteImageFromClipboard();
                break;
            case "select_objects_in_viewport":
                HandleSelectObjectsInViewport(doc);
                break;
            case "select_by_layer":
                HandleSelectByLayer(doc);
                break;
            case "select_by_block_definition":
                HandleSelectByBlockDefinition(doc);
                break;
            case "voice_audio":
                HandleVoiceAudio(doc);
                break;
            case "retry_connection":
                // Reconnects straight from the page's retry control; nothing in the panel changes
                // until a connection event arrives.
                DalnoRelPlugin.Instance?.ServerConnection?.Retry();
                break;
            case "login":
                HandleLogin();
                break;
            case "cancel_login":
                HandleCancelLogin();
                break;
            case "check_activation":
                HandleCheckActivation();
                break;
            case "activate_account":
                HandleActivateAccount(doc);
                break;
            case "js_error":
                HandleJsError(doc);
                break;
        }
    }

    // --- Command handlers ---

    private void HandleSendMessage(JsonElement doc)
    {
        // `text` may legitimately be "" when the user sends an image-only
        // message. Use empty-string fallback instead of returning early so the
        // image-only path does not silently drop the command.
        var text = doc.TryGetProperty("text", out var textProp)
            ? textProp.GetString()?.Trim()
            : null;

        // Collect images from the plugin UI payload.
        List<string>? images = null;
        // Nulls and empty strings are dropped from the page's image list.
        if (doc.TryGetProperty("images", out var imgProp) && imgProp.ValueKind == JsonValueKind.Array)
        {
            images = imgProp.EnumerateArray()
                .Select(x => x.GetString())
                .Where(x => !string.IsNullOrEmpty(x))
                .Select(x => x!)
                .ToList();
        }

        // Merge the pending image queue with any message-payload images.
        // Dedupe by 64-char prefix so the same image isn't sent twice.
        var combinedImages = new List<string>(_pendingImages);
        if (images != null)
        {
            // Pending images come first; a payload image is appended only if its first 64
            // characters are new. Example: a viewport capture that is already pending and also
            // sent by the page has the same prefix, so it is sent only once.
            var seenPrefixes = new HashSet<string>(combinedImages.Select(img => img.Length > 64 ? img.Substring(0, 64) : img));
            foreach (var img in images)
            {
                var prefix = img.Length > 64 ? img.Substring(0, 64) : img;
                if (seenPrefixes.Add(prefix))
                    combinedImages.Add(img);
            }
        }
        // The queue is emptied here, before any of the checks below, so it is empty even when the
        // method returns early.
        _pendingImages.Clear();

        // Reject only if BOTH text and images are empty. Image-only messages
        // are valid and are sent with text="".
        if (string.IsNullOrEmpty(text) && combinedImages.Count == 0) return;

        var conn = DalnoRelPlugin.Instance?.ServerConnection;
        // A toast is shown and nothing is stored or sent while there is no connection.
        if (conn == null || !conn.IsConnected)
        {
            ExecWebView("showToast('Not connected to server', 'error')");
            return;
        }

        // When an update is required, the message is not sent; the update banner is shown and
        // flushed instead.
        if (conn.IsUpdateRequired)
        {
            ApplyUpdateRequiredUi(conn.RequiredPluginVersion);
            FlushWebViewBatch();
            return;
        }

        // Null rather than an empty list when there are no images.
        var conversationImages = combinedImages.Count > 0 ? combinedImages : null;

        // Parse mode (Agent / Ask). Defaults to "agent" when omitted.
        string modeStr;
        if (!doc.TryGetProperty("mode", out var modeProp))
            modeStr = "agent";
        else
            modeStr = modeProp.GetString() ?? "agent";
        // The mode string is passed through as received, with no check against known values.
        var mode = modeStr;

        // Parse references.
        List<UserReference>? conversationReferences = null;
        // Each reference needs a "type"; references without one are skipped. Empty id strings are
        // dropped, while "names" keeps its null entries, so its length and positions match the
        // page's list.
        if (doc.TryGetProperty("references", out var refsProp) && refsProp.ValueKind == JsonValueKind.Array)
        {
            conversationReferences = new List<UserReference>();
            foreach (var refEl in refsProp.EnumerateArray())
            {
                var type = refEl.TryGetProperty("type", out var tProp) ? tProp.GetString() : null;
                if (type == null) continue;

                var reference = new UserReference { Type = type };
                if (refEl.TryGetProperty("full_path", out var fpProp))
                    reference.FullPath = fpProp.GetString();
                if (refEl.TryGetProperty("ids", out var idsProp) && idsProp.ValueKind == JsonValueKind.Array)
                    reference.Ids = idsProp.EnumerateArray()
                        .Select(x => x.GetString() ?? "")
                        .Where(x => x.Length > 0)
                        .ToList();
                if (refEl.TryGetProperty("names", out var namesProp) && namesProp.ValueKind == JsonValueKind.Array)
                    reference.Names = namesProp.EnumerateArray()
                        .Select(x => x.ValueKind == JsonValueKind.Null ? null : x.GetString())
                        .ToList();
                if (refEl.TryGetProperty("block_definition", out var bdProp)
                    && bdProp.ValueKind != JsonValueKind.Null)
                    reference.BlockDefinition = bdProp.GetString();
                if (refEl.TryGetProperty("objects", out var objsProp) && objsProp.ValueKind == JsonValueKind.Array)
                {
                    var objs = new List<UserReferenceObject>();
                    foreach (var objEl in objsProp.EnumerateArray())
                    {
                        // Objects without a non-blank string id are skipped, while the other
                        // object fields are optional.
                        if (!objEl.TryGetProperty("id", out var oidProp) || oidProp.ValueKind != JsonValueKind.String)
                            continue;
                        var oid = oidProp.GetString();
                        if (string.IsNullOrWhiteSpace(oid)) continue;
                        var uro = new UserReferenceObject { Id = oid };
                        if (objEl.TryGetProperty("name", out var oNameProp) && oNameProp.ValueKind != JsonValueKind.Null)
                            uro.Name = oNameProp.GetString();
                        if (objEl.TryGetProperty("type", out var oTypeProp) && oTypeProp.ValueKind != JsonValueKind.Null)
                            uro.Type = oTypeProp.GetString();
                        if (objEl.TryGetProperty("layer", out var oLayerProp) && oLayerProp.ValueKind != JsonValueKind.Null)
                            uro.Layer = oLayerProp.GetString();
                        // Only a real JSON boolean sets the block-instance flag; any other kind
                        // leaves it at its default.
                        if (objEl.TryGetProperty("is_block_instance", out var oIsBlockProp)
                            && oIsBlockProp.ValueKind is JsonValueKind.True or JsonValueKind.False)
                            uro.IsBlockInstance = oIsBlockProp.GetBoolean();
                        if (objEl.TryGetProperty("block_definition_name", out var oBdNameProp) && oBdNameProp.ValueKind != JsonValueKind.Null)
                            uro.BlockDefinitionName = oBdNameProp.GetString();
                        objs.Add(uro);
                    }
                    if (objs.Count > 0) reference.Objects = objs;
                }
                conversationReferences.Add(reference);
            }
            // An array whose entries were all skipped becomes null, the same as having no
            // "references" key.
            if (conversationReferences.Count == 0) conversationReferences = null;
        }

        // Store the user message and its references for display as chips.
        var chipRefs = conversationReferences != null
            ? conversationReferences.Select(r => new UserReferenceChip
            {
                Type = r.Type,
                Ids = r.Ids,
                Names = r.Names,
                BlockDefinition = r.BlockDefinition,
                FullPath = r.FullPath
            }).ToList()
            : null;

        // The key names match what RenderDisplayRecord reads for "user_message", so this record
        // can be replayed after a reload.
        StoreDisplay(new Dictionary<string, object?>
        {
            ["type"] = "user_message",
            ["text"] = text ?? "",
            ["references"] = chipRefs,
            ["images"] = conversationImages
        });

        // Mark chat as active
        conn.SetConversationActive(true);
        // Shows the busy state and thinking placeholder and resets the per-turn streaming and
        // snapshot tracking.
        SetAgentBusy(true);

        // The returned task is not awaited here.
        conn.SendNotificationAsync(
            "chat/user_message",
            new UserMessagePayload { Content = text ?? "", Images = conversationImages, References = conversationReferences, Mode = mode });
    }

    /// <summary>
    /// Sends an abort and clears the busy state at once, without waiting for the server's reply.
    /// </summary>
    private void HandleStop()
    {
        var conn = DalnoRelPlugin.Instance?.ServerConnection;
        conn?.SendNotificationAsync("agent/abort", new object());
        // Reset local UI immediately
        SetAgentBusy(false);
    }

    /// <summary>
    /// Returns without touching the UI when there is no connection; otherwise it marks the
    /// conversation inactive, asks the server to reset, and clears all local chat state.
    /// </summary>
    private void HandleNewChat()
    {
        var conn = DalnoRelPlugin.Instance?.ServerConnection;
        if (conn == null) return;

        conn.SetConversationActive(false);
        conn.SendNotificationAsync("chat/reset", new object());
        ClearPluginUiState();
    }

    /// <summary>
    /// Only starts the login flow; the page follows it through AuthStateChanged.
    /// </summary>
    private static void HandleLogin()
    {
        var authManager = DalnoRelPlugin.Instance?.AuthManager;
        if (authManager == null) return;

        authManager.StartLogin();
    }

    private static void HandleCancelLogin()
    {
        var authManager = DalnoRelPlugin.Instance?.AuthManager;
        authManager?.CancelLogin();
    }

    /// <summary>
    /// Checking activation is a reconnect; the handshake result decides which screen comes next.
    /// </summary>
    private static void HandleCheckActivation()
    {
        DalnoRelPlugin.Instance?.ServerConnection?.Retry();
    }

    /// <summary>
    /// Process an invite redemption: extract the code and send it over the
    /// server connection.
    /// </summary>
    private static void HandleActivateAccount(JsonElement doc)
    {
        var code = doc.TryGetProperty("code", out var codeProp)
            ? codeProp.GetString()?.Trim()
            : null;

        // A blank or whitespace-only code is ignored.
        if (string.IsNullOrEmpty(code)) return;

        var conn = DalnoRelPlugin.Instance?.ServerConnection;
        if (conn == null) return;

        conn.RedeemInvitation(code);
    }

    /// <summary>
    /// Retrying after logout makes the next handshake run without the old session.
    /// </summary>
    private static void HandleLogout()
    {
        var authManager = DalnoRelPlugin.Instance?.AuthManager;

        authManager?.Logout();

        DalnoRelPlugin.Instance?.ServerConnection?.Retry();
    }

    /// <summary>
    /// Captures the active view at up to MaxImageEdge on each side, encodes it as base64 PNG, adds
    /// it to the pending images, and passes it to the page tagged as a viewport capture.
    /// </summary>
    private void HandleCaptureViewport()
    {
        if (_pendingImages.Count >= MaxPendingImages)
        {
            // The number in the message matches MaxPendingImages.
            ExecWebView("showToast('Maximum 3 images allowed', 'warning')");
            return;
        }

        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return;

        try
        {
            var view = doc.Views.ActiveView;
            if (view == null)
            {
                ExecWebView("showToast('No active viewport', 'error')");
                return;
            }

            // The capture helper is given the size limits directly, so no separate resize step is
            // needed.
            using var bmp = DalnoRel.Server.Ops.ViewportCapture.Capture(view, MaxImageEdge, MaxImageEdge);
            if (bmp == null)
            {
                ExecWebView("showToast('Viewport capture failed', 'error')");
                return;
            }

            using var ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Png);
            var base64 = Convert.ToBase64String(ms.ToArray());
            // Pending images keep the order in which the page receives them, which is what
            // HandleRemoveImage relies on when it removes by index.
            _pendingImages.Add(base64);
            ExecWebView($"addImageFromPlugin({ToJsString(base64)}, 'viewport_capture')");
        }
        catch (Exception ex)
        {
            Log.Warn($"Viewport capture failed: {ex.Message}");
            ExecWebView("showToast('Viewport capture failed', 'error')");
        }
    }

    /// <summary>
    /// Sends the selected objects to the page as mention candidates, with id, name, type, full
    /// layer path and block information.
    /// </summary>
    private void HandleRequestSelectedObjects()
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return;

        // The two false arguments exclude lights and grips from the selection.
        var selected = doc.Objects.GetSelectedObjects(false, false).ToArray();
        if (selected.Length == 0)
        {
            ExecWebView("showToast('No objects selected', 'warning')");
            return;
        }

        // Example: 73 selected objects produce the toast "limited to 50 objects (had 73)" and only
        // the first 50 are sent.
        var capped = selected.Length > MaxSelectedObjects;
        if (capped)
        {
            ExecWebView($"showToast('Selection limited to {MaxSelectedObjects} objects (had {selected.Length})', 'warning')");
            selected = selected.Take(MaxSelectedObjects).ToArray();
        }

        var objects = selected.Select(obj =>
        {
            var isBlockInstance = obj is InstanceObject;
            string? blockDefName = isBlockInstance
                ? (obj as InstanceObject)?.InstanceDefinition?.Name
                : null;
            // The layer is looked up by the object's layer index to get its full path.
            var layerPath = doc.Layers[obj.Attributes.LayerIndex].FullPath;
            return new Dictionary<string, object?>
            {
                ["id"] = obj.Id.ToString(),
                ["name"] = string.IsNullOrEmpty(obj.Name) ? null : obj.Name,
                ["type"] = obj.ObjectType.ToString(),
                ["layer"] = layerPath,
                ["is_block_instance"] = isBlockInstance,
                ["block_definition_name"] = blockDefName
            };
        }).ToArray();

        var json = JsonSerializer.Serialize(objects, CompactJsonOptions);
        ExecWebView($"onSelectedObjects({ToJsString(json)})");
    }

    /// <summary>
    /// Sends the page a lookup index of live layers, named objects and named block definitions.
    /// Unnamed objects are left out, and at most MaxReferenceIndexObjects objects are included.
    /// </summary>
    private void HandleRequestReferenceIndex()
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return;

        // The color is written as six-digit hex; for example R=255, G=128, B=0 becomes "#FF8000".
        // object_count runs a layer lookup for every layer.
        var layers = doc.Layers
            .Where(l => !l.IsDeleted)
            .Select(l => new Dictionary<string, object?>
            {
                ["full_path"] = l.FullPath,
                ["name"] = l.Name,
                ["color"] = $"#{l.Color.R:X2}{l.Color.G:X2}{l.Color.B:X2}",
                ["visible"] = l.IsVisible,
                ["locked"] = l.IsLocked,
                ["object_count"] = doc.Objects.FindByLayer(l)?.Length ?? 0,
                ["is_current"] = l.Index == doc.Layers.CurrentLayerIndex
            })
            .ToArray();

        // The cap is applied after filtering, so it counts named, non-deleted objects only.
        var objects = doc.Objects
            .Where(obj => !obj.IsDeleted && !string.IsNullOrEmpty(obj.Name))
            .Take(MaxReferenceIndexObjects)
            .Select(obj =>
            {
                var isBlockInstance = obj is InstanceObject;
                var blockDefName = isBlockInstance
                    ? (obj as InstanceObject)?.InstanceDefinition?.Name
                    : null;
                var layerPath = doc.Layers[obj.Attributes.LayerIndex].FullPath;
                return new Dictionary<string, object?>
                {
                    ["id"] = obj.Id.ToString(),
                    ["name"] = obj.Name,
                    ["type"] = obj.ObjectType.ToString(),
                    ["layer"] = layerPath,
                    ["visible"] = obj.Attributes.Visible,
                    ["locked"] = obj.IsLocked,
                    ["is_block_instance"] = isBlockInstance,
                    ["block_definition_name"] = blockDefName
                };
            })
            .ToArray();

        // Only names are sent for block definitions; deleted and unnamed ones are skipped.
        var blockDefs = doc.InstanceDefinitions
            .Where(def => !def.IsDeleted && !string.IsNullOrEmpty(def.Name))
            .Select(def => new Dictionary<string, object?>
            {
                ["name"] = def.Name
            })
            .ToArray();

        var payload = new Dictionary<string, object?>
        {
            ["layers"] = layers,
            ["objects"] = objects,
            ["block_definitions"] = blockDefs
        };

        // The whole index is passed as one JSON string argument.
        var json = JsonSerializer.Serialize(payload, CompactJsonOptions);
        ExecWebView($"updateReferenceIndex({ToJsString(json)})");
    }

    /// <summary>
    /// Opens a modal file dialog, loads the chosen image with System.Drawing, scales it to
    /// MaxImageEdge, re-encodes it as PNG and queues it. Load or decode errors become a toast.
    /// </summary>
    private void HandleOpenImagePicker()
    {
        if (_pendingImages.Count >= MaxPendingImages)
        {
            ExecWebView("showToast('Maximum 3 images allowed', 'warning')");
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "Select Image",
            MultiSelect = false
        };
        dialog.Filters.Add(new FileFilter("Images", ".png", ".jpg", ".jpeg", ".gif", ".webp"));

        // Cancelling the dialog or getting back an empty file name leaves the pending images
        // unchanged.
        if (dialog.ShowDialog(this) != DialogResult.Ok) return;
        if (string.IsNullOrEmpty(dialog.FileName)) return;

        try
        {
            using var bmp = new Bitmap(dialog.FileName);
            // ResizeToMaxEdge always returns a new bitmap, so both the source and the result are
            // disposed here.
            using var resized = ResizeToMaxEdge(bmp, MaxImageEdge);
            using var ms = new MemoryStream();
            resized.Save(ms, ImageFormat.Png);
            var base64 = Convert.ToBase64String(ms.ToArray());
            _pendingImages.Add(base64);
            ExecWebView($"addImageFromPlugin({ToJsString(base64)}, 'image')");
        }
        catch (Exception ex)
        {
            Log.Warn($"Failed to load image: {ex.Message}");
            ExecWebView("showToast('Failed to load image', 'error')");
        }
    }

    /// <summary>
    /// The index counts into _pendingImages, in the order images were added. A missing index, a
    /// non-number or an index out of range is ignored.
    /// </summary>
    private void HandleRemoveImage(JsonElement doc)
    {
        if (!doc.TryGetProperty("index", out var indexProp)) return;
        if (indexProp.ValueKind != JsonValueKind.Number) return;
        var index = indexProp.GetInt32();
        if (index >= 0 && index < _pendingImages.Count)
            _pendingImages.RemoveAt(index);
    }

    /// <summary>
    /// At the limit this returns silently, with no toast, unlike the picker and capture paths.
    /// </summary>
    private void HandlePasteImageFromClipboard()
    {
        if (_pendingImages.Count >= MaxPendingImages) return;

        try
        {
            var img = Clipboard.Instance.Image;
            if (img == null)
            {
                ExecWebView("showToast('No image in clipboard', 'warning')");
                return;
            }

            // img is Eto Bitmap — convert to PNG stream, then resize
            using var etoBmp = new Eto.Drawing.Bitmap(img);
            using var msEto = new MemoryStream();
            etoBmp.Save(msEto, Eto.Drawing.ImageFormat.Png);
            // The stream is rewound so the decoder reads the PNG from its first byte.
            msEto.Position = 0;
            using var bmp = new Bitmap(msEto);
            using var resized = ResizeToMaxEdge(bmp, MaxImageEdge);
            using var msPng = new MemoryStream();
            resized.Save(msPng, ImageFormat.Png);
            var base64 = Convert.ToBase64String(msPng.ToArray());
            _pendingImages.Add(base64);

            ExecWebView($"addImageFromPlugin({ToJsString(base64)}, 'image')");
        }
        catch (Exception ex)
        {
            // Failures here are only logged; the user sees no toast.
            Log.Warn($"Failed to paste clipboard image: {ex.Message}");
        }
    }

    /// <summary>
    /// Logs a page script error and forwards all of its fields to the connection. A missing "error"
    /// becomes "Unknown JS error", and line and column are kept only when they are JSON numbers.
    /// </summary>
    private static void HandleJsError(JsonElement doc)
    {
        var error = doc.TryGetProperty("error", out var errorProp)
            ? errorProp.GetString()
            : "Unknown JS error";
        var source = doc.TryGetProperty("source", out var sourceProp)
            ? sourceProp.GetString()
            : null;
        int? lineno = doc.TryGetProperty("lineno", out var lineProp) && lineProp.ValueKind == JsonValueKind.Number
            ? lineProp.GetInt32()
            : null;
        int? colno = doc.TryGetProperty("colno", out var colProp) && colProp.ValueKind == JsonValueKind.Number
            ? colProp.GetInt32()
            : null;
        var stack = doc.TryGetProperty("stack", out var stackProp)
            ? stackProp.GetString()
            : null;

        Log.Warn($"WebView JS error: error={error}, source={source}, line={lineno}, col={colno}");

        var conn = DalnoRelPlugin.Instance?.ServerConnection;
        conn?.NotifyUiError(error, source, lineno, colno, stack);
    }

    /// <summary>
    /// Sends recorded audio for transcription; the reply comes back as voice/result or voice/error.
    /// </summary>
    private void HandleVoiceAudio(JsonElement doc)
    {
        var audioBase64 = doc.TryGetProperty("audio_base64", out var audioProp)
            ? audioProp.GetString()
            : null;
        var mimeType = doc.TryGetProperty("mime_type", out var mimeProp)
            ? mimeProp.GetString()
            : null;

        // Missing audio or a missing MIME type, or no connection, drops the recording silently.
        if (string.IsNullOrEmpty(audioBase64) || string.IsNullOrEmpty(mimeType)) return;

        var conn = DalnoRelPlugin.Instance?.ServerConnection;
        if (conn == null || !conn.IsConnected) return;

        conn.SendNotificationAsync(
            "voice/submit",
            new { audio_base64 = audioBase64, mime_type = mimeType });
    }

    /// <summary>
    /// Replaces the current selection with the objects whose ids still exist. Strings that do not
    /// parse as GUIDs are skipped without being counted.
    /// </summary>
    private void HandleSelectObjectsInViewport(JsonElement doc)
    {
        if (!doc.TryGetProperty("ids", out var idsProp)) return;
        if (idsProp.ValueKind != JsonValueKind.Array) return;

        var rdoc = RhinoDoc.ActiveDoc;
        if (rdoc == null) return;

        // The current selection is cleared first, so only the listed objects end up selected.
        rdoc.Objects.UnselectAll();
        var selected = 0;
        var missing = 0;

        foreach (var idEl in idsProp.EnumerateArray())
        {
            var guid = idEl.GetString();
            if (guid != null && System.Guid.TryParse(guid, out var objectId))
            {
                var obj = rdoc.Objects.FindId(objectId);
                if (obj != null)
                {
                    obj.Select(true);
                    selected++;
                }
                else
                {
                    missing++;
                }
            }
        }

        rdoc.Views.Redraw();
        // Example: three ids where one object was deleted show "2 related objects selected (1 more
        // no longer in the scene)".
        if (selected > 0 && missing > 0)
            ExecWebView($"showToast('{selected} related objects selected ({missing} more no longer in the scene)')");
        else if (selected > 0)
            ExecWebView($"showToast('{selected} objects selected')");
        else if (missing > 0)
            ExecWebView("showToast('Related objects no longer exist', 'warning')");
    }

    /// <summary>
    /// Selects every non-deleted object on the layer with the given full path, after clearing the
    /// current selection.
    /// </summary>
    private void HandleSelectByLayer(JsonElement doc)
    {
        if (!doc.TryGetProperty("layer_path", out var pathProp)) return;
        var path = pathProp.GetString();
        if (string.IsNullOrEmpty(path)) return;

        var rdoc = RhinoDoc.ActiveDoc;
        if (rdoc == null) return;

        // The second argument is the value returned when no layer has that path.
        var layerIdx = rdoc.Layers.FindByFullPath(path, -1);
        if (layerIdx < 0)
        {
            ExecWebView("showToast('Layer not found', 'warning')");
            return;
        }

        // The selection is cleared only after the layer has been found, so an unknown path leaves
        // the selection as it was.
        rdoc.Objects.UnselectAll();
        var objs = rdoc.Objects.FindByLayer(rdoc.Layers[layerIdx]);
        var count = 0;
        // A null lookup result is treated as an empty layer.
        foreach (var obj in objs ?? Array.Empty<RhinoObject>())
        {
            if (!obj.IsDeleted)
            {
                obj.Select(true);
                count++;
            }
        }

        rdoc.Views.Redraw();
        if (count > 0)
            ExecWebView($"showToast('{count} objects selected on layer')");
        else
            ExecWebView("showToast('Layer is empty', 'warning')");
    }

    /// <summary>
    /// Scans every document object and selects instances whose definition name matches exactly,
    /// using ordinal string comparison.
    /// </summary>
    private void HandleSelectByBlockDefinition(JsonElement doc)
    {
        if (!doc.TryGetProperty("name", out var nameProp)) return;
        var name = nameProp.GetString();
        if (string.IsNullOrEmpty(name)) return;

        var rdoc = RhinoDoc.ActiveDoc;
        if (rdoc == null) return;

        rdoc.Objects.UnselectAll();
        var count = 0;

        foreach (var obj in rdoc.Objects)
        {
            if (obj is InstanceObject instance
                && !obj.IsDeleted
                && instance.InstanceDefinition?.Name == name)
            {
                obj.Select(true);
                count++;
            }
        }

        rdoc.Views.Redraw();
        if (count > 0)
            ExecWebView($"showToast('{count} instances selected')");
        else
            ExecWebView("showToast('No instances found', 'warning')");
    }

    // --- WebView script helpers ---

    private void ExecWebView(string script)
    {
        // Scripts made before the page is ready go to the start-up queue; afterwards they are
        // batched. The timer is started only when it is idle, so the 50 ms window counts from the
        // first queued script, not the last. Example: scripts queued at 0, 10 and 40 ms run
        // together at about 50 ms.
        if (_disposed) return;
        if (!_chatWebViewReady)
        {
            _chatWebViewQueue.Add(script);
            return;
        }

        _webViewBatch.Enqueue(script);
        if (_webViewFlushTimer == null)
        {
            _webViewFlushTimer = new UITimer { Interval = WebViewFlushIntervalSeconds };
            // The handler is attached once, when the timer is created, so each tick flushes
            // exactly once.
            _webViewFlushTimer.Elapsed += (_, _) => FlushWebViewBatch();
        }
        if (!_webViewFlushTimer.Started)
            _webViewFlushTimer.Start();
    }

    /// <summary>
    /// Runs the whole batch as a single script. It is called by the timer and directly by handlers
    /// that need the page updated at once. Before the page is ready the batch is always empty,
    /// because those scripts go to the start-up queue instead.
    /// </summary>
    private void FlushWebViewBatch()
    {
        // The timer is stopped first, so the next ExecWebView starts a new 50 ms window.
        _webViewFlushTimer?.Stop();

        if (_disposed || _webViewBatch.Count == 0) return;

        var batch = string.Join(";\n", _webViewBatch);
        _webViewBatch.Clear();
        _chatWebView.ExecuteScript(batch);
    }

    private static string ToJsString(string value)
    {
        return JsonSerializer.Serialize(value ?? "", CompactJsonOptions);
    }

    /// <summary>
    /// Scales the image so its longer side equals maxEdge and keeps the aspect ratio. Example:
    /// 3000×2000 with maxEdge 1024 gives scale 0.3413 and a size of 1024×683. Images already within
    /// the limit are copied, so the caller always owns and disposes a separate bitmap.
    /// </summary>
    private static Bitmap ResizeToMaxEdge(Bitmap source, int maxEdge)
    {
        int w = source.Width;
        int h = source.Height;
        if (w <= maxEdge && h <= maxEdge) return new Bitmap(source);

        double scale = (double)maxEdge / Math.Max(w, h);
        int newW = (int)Math.Round(w * scale);
        int newH = (int)Math.Round(h * scale);

        var dest = new Bitmap(newW, newH);
        using var g = Graphics.FromImage(dest);
        // Bicubic interpolation is chosen for downscaling quality.
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.DrawImage(source, 0, 0, newW, newH);
        return dest;
    }

    private void ShowConnectionStatus(string message)
    {
        // The message is passed as an escaped literal, so quotes and newlines in it cannot break
        // the call.
        ExecWebView("showConnectionStatus(" + ToJsString(message) + ")");
    }

    private void HideConnectionStatus()
    {
        ExecWebView("hideConnectionStatus()");
    }

    /// <summary>
    /// Example: "1.2.3" becomes "A newer version of ... plugin (v1.2.3) is available." followed by
    /// the restart hint; a blank version leaves out the parenthesis.
    /// </summary>
    private static string BuildUpdateRequiredMessage(string? requiredVersion)
    {
        var versionSuffix = string.IsNullOrWhiteSpace(requiredVersion) ? "" : $" (v{requiredVersion})";
        return "A newer version of DalnoRel plugin" + versionSuffix + " is available.\n\n" +
            "Restart Rhino to finish the update.\n\n" +
            "If you still see this message after restart, open Package Manager and make sure " +
            "that automatic updates are enabled.";
    }

    /// <summary>
    /// Either shows the update banner or clears both the update flag and the status banner; then it
    /// marks the page connected and flushes so the change shows at once.
    /// </summary>
    private void ApplyConnectedUiState(ServerConnection conn)
    {
        if (conn.IsUpdateRequired)
        {
            ApplyUpdateRequiredUi(conn.RequiredPluginVersion);
        }
        else
        {
            ExecWebView("setUpdateRequired(false)");
            HideConnectionStatus();
        }

        ExecWebView("setConnected(true)");
        FlushWebViewBatch();
    }

    private void ApplyUpdateRequiredUi(string? requiredVersion)
    {
        ShowConnectionStatus(BuildUpdateRequiredMessage(requiredVersion));
        ExecWebView("setUpdateRequired(true)");
    }

    // --- Server event handlers ---

    private void OnServerConnected()
    {
        // A successful connection resets the retry flag, so a later AUTH_FAILED again gets one
        // token refresh.
        _authRetryAttempted = false;
        // Hide all auth screens and show connected state.
        ExecWebView("showAuthScreen(null)");
        // Without a connection object, the same connected state is applied without the update
        // check.
        var conn = DalnoRelPlugin.Instance?.ServerConnection;
        if (conn != null)
        {
            ApplyConnectedUiState(conn);
        }
        else
        {
            ExecWebView("setUpdateRequired(false)");
            HideConnectionStatus();
            ExecWebView("setConnected(true)");
            FlushWebViewBatch();
        }
    }

    /// <summary>
    /// While activation is pending, the activation screen stays up instead of a lost-connection
    /// banner.
    /// </summary>
    private void OnServerDisconnected()
    {
        var conn = DalnoRelPlugin.Instance?.ServerConnection;
        if (conn?.IsPendingActivation == true) return;

        ShowConnectionStatus("Connection lost — click to reconnect");
        // Any run in progress is treated as over, so the busy state and thinking placeholders are
        // cleared.
        SetAgentBusy(false);
        ExecWebView("setConnected(false)");
    }

    private void OnServerDisplaced(string message)
    {
        ShowConnectionStatus(message);
        SetAgentBusy(false);
        ExecWebView("setConnected(false)");
    }

    /// <summary>
    /// Unlike a displacement, this leaves the busy state as it is.
    /// </summary>
    private void OnBusyElsewhere(string message)
    {
        ShowConnectionStatus(message);
        ExecWebView("setConnected(false)");
    }

    /// <summary>
    /// Flushes right away so the banner does not wait for the batch timer.
    /// </summary>
    private void OnUpdateRequired(string requiredVersion)
    {
        ApplyUpdateRequiredUi(requiredVersion);
        FlushWebViewBatch();
    }

    /// <summary>
    /// On the first AUTH_FAILED, the access token is dropped and fetched again in the background;
    /// if a token comes back, the connection retries. A second AUTH_FAILED before any successful
    /// connect, or a failed refresh, shows the welcome screen. Example: rejected, refreshed,
    /// rejected again leads to the flag being reset and the welcome screen shown. Other codes only
    /// show the reconnect banner.
    /// </summary>
    private void OnHandshakeRejected(string code, string message)
    {
        if (code == "AUTH_FAILED")
        {
            if (!_authRetryAttempted)
            {
                _authRetryAttempted = true;
                var authManager = DalnoRelPlugin.Instance?.AuthManager;
                if (authManager != null)
                {
                    // The refresh runs on a pool thread so the UI thread is not blocked while
                    // waiting for the token.
                    _ = Task.Run(async () =>
                    {
                        authManager.InvalidateAccessToken();
                        var token = await authManager.GetAccessToken().ConfigureAwait(false);
                        if (token != null)
                        {
                            DalnoRelPlugin.Instance?.ServerConnection?.Retry();
                        }
                        else
                        {
                            // The page update is sent back to the UI thread because ExecWebView
                            // touches the WebView and unsynchronized queues.
                            Application.Instance.Invoke(() =>
                            {
                                ExecWebView("showAuthScreen('welcome')");
                                ExecWebView("setConnected(false)");
                                FlushWebViewBatch();
                            });
                        }
                    });
                    // The welcome screen is not shown yet; the result of the refresh decides what
                    // comes next.
                    return;
                }
            }
            // Reset so the next rejection sequence starts fresh.
            _authRetryAttempted = false;
            ExecWebView("showAuthScreen('welcome')");
            ExecWebView("setConnected(false)");
            FlushWebViewBatch();
        }
        else
        {
            ShowConnectionStatus("Connection rejected — click to reconnect");
            ExecWebView("setConnected(false)");
            FlushWebViewBatch();
        }
    }

    /// <summary>
    /// Hides any banner, shows the activation screen and marks the page disconnected, all flushed
    /// at once.
    /// </summary>
    private void OnPendingActivation()
    {
        HideConnectionStatus();
        ExecWebView("showAuthScreen('not_activated')");
        ExecWebView("setConnected(false)");
        FlushWebViewBatch();
    }

    // --- Auth event handlers ---

    private void OnAuthStateChanged(AuthState state)
    {
        // Invoke runs the body on the UI thread and waits for it, because both the page and the
        // Eto labels are updated here.
        Application.Instance.Invoke(() =>
        {
            switch (state)
            {
                case AuthState.NotAuthenticated:
                case AuthState.SessionExpired:
                    ExecWebView("showAuthScreen('welcome')");
                    ExecWebView("setConnected(false)");
                    // The account box is hidden when the user is signed out.
                    _accountSection.Visible = false;
                    break;

                case AuthState.Authenticating:
                    ExecWebView("showAuthScreen('login_progress')");
                    break;

                case AuthState.Authenticated:
                {
                    // Hide all screens (show embedded chat).
                    ExecWebView("showAuthScreen(null)");
                    var authMgr = DalnoRelPlugin.Instance?.AuthManager;
                    if (authMgr != null)
                        UpdateAccountSection(authMgr);
                    // Trigger reconnect now so the handshake happens with the new token.
                    DalnoRelPlugin.Instance?.ServerConnection?.Retry();
                    break;
                }
            }

            // Flushes whatever the branch above queued, so the auth screen changes without the
            // timer delay.
            FlushWebViewBatch();
        });
    }

    /// <summary>
    /// Shows name and email when a profile exists; otherwise it hides the box. A null email is
    /// shown as blank.
    /// </summary>
    private void UpdateAccountSection(DalnoRel.Server.AuthManager authManager)
    {
        var profile = authManager.Profile;
        if (profile != null)
        {
            _userNameLabel.Text = profile.DisplayName;
            _userEmailLabel.Text = profile.Email ?? "";
            _accountSection.Visible = true;
        }
        else
        {
            _accountSection.Visible = false;
        }
    }

    // --- Rhino event handlers ---

    private void OnSelectionChanged(object? sender, RhinoObjectSelectionEventArgs e)
    {
        // Every selection or deselection event sends the full toolbar state again.
        if (_disposed) return;
        PushToolbarState(e.Document);
    }

    private void OnDeselectAll(object? sender, RhinoDeselectAllObjectsEventArgs e)
    {
        if (_disposed) return;
        PushToolbarState(e.Document);
    }

    /// <summary>
    /// Builds the toolbar JSON from the document: selected count, limits, current layer, and, when
    /// objects are selected, their distinct layer paths and names, with "" for blank names in
    /// selection order.
    /// </summary>
    private void PushToolbarState(RhinoDoc doc)
    {
        var selectedObjects = doc.Objects.GetSelectedObjects(false, false).ToArray();
        var selectedCount = selectedObjects.Length;

        var stateDict = new Dictionary<string, object?>
        {
            ["selected_object_count"] = selectedCount,
            ["max_selected_objects"] = MaxSelectedObjects,
            ["confirm_threshold"] = MentionConfirmThreshold,
            ["active_layer_path"] = doc.Layers.CurrentLayer.FullPath,
            ["active_layer_name"] = doc.Layers.CurrentLayer.Name
        };

        if (selectedCount > 0)
        {
            // Distinct paths keep the order of first appearance in the selection.
            var layers = selectedObjects
                .Select(obj => doc.Layers[obj.Attributes.LayerIndex].FullPath)
                .Distinct()
                .ToArray();
            stateDict["selected_object_layers"] = layers;

            var names = selectedObjects.Select(obj => string.IsNullOrWhiteSpace(obj.Name) ? "" : obj.Name).ToArray();
            stateDict["selected_object_names"] = names;
        }

        var json = JsonSerializer.Serialize(stateDict, CompactJsonOptions);
        ExecWebView($"updateToolbarState({ToJsString(json)})");
    }

    /// <summary>
    /// Going busy resets the per-turn streamed-text flag and the snapshot turn index and shows the
    /// thinking placeholder; going idle hides the placeholder and stops the thinking animation.
    /// </summary>
    private void SetAgentBusy(bool busy)
    {
        ExecWebView($"setAgentBusy({(busy ? "true" : "false")})");
        if (busy)
        {
            _hadStreamingTextThisTurn = false;
            _lastSentSnapshotTurnIndex = -1;
            ExecWebView("showThinkingPlaceholder()");
        }
        else
        {
            ExecWebView("hideThinkingPlaceholder()");
            ExecWebView("stopThinking()");
        }
    }

    // Notifications the panel defers while a batch is running, so that
    // run completion / reset ordering is not reversed against the batch end.
    private static bool IsDeferredDuringBatch(string type)
    {
        // Five notification types are held back; run_complete and the reset, session and history
        // messages all rebuild or finish UI state.
        return type switch
        {
            "agent/turn_ended"
                or "agent/run_complete"
                or "chat/reset"
                or "chat/session_info"
                or "chat/history_replay" => true,
            // All other notifications stay inline so the panel sees
            // per-op streaming during a batch.
            _ => false,
        };
    }

    /// <summary>
    /// Routes each server notification to page scripts and, for transcript items, to the display
    /// store. The batch gate comes first; replayed items come back here after the flag is cleared,
    /// so they are not held back again. Any exception is logged, not rethrown.
    /// </summary>
    private void OnServerMessage(string type, JsonElement? payload)
    {
        // Batch-scope gate: terminating notifications are queued with their raw
        // payload and replayed in FlushDeferredNotifications once the batch ends.
        if (_batchInProgressForPanel && IsDeferredDuringBatch(type))
        {
            _deferredBatchNotifications.Add((type, payload));
            return;
        }

        try
        {
        switch (type)
        {
            case "chat/thinking_delta":
            {
                var td = Deserialize<TextPayload>(payload);
                if (td == null) break;
                // Thinking after answer content means a new cycle is starting —
                // finish the answer stream, then start the thinking display fresh.
                FinishStreamingText();
                HandleThinkingDelta(td.Content);
                break;
            }

            case "chat/thinking_stop":
                FinishStreamingThinking();
                break;

            case "chat/text_delta":
            {
                // Text deltas carry a stream id and index so the page can order the chunks.
                var td = Deserialize<TextDeltaPayload>(payload);
                if (td == null) break;
                // Open thinking output is closed before answer text starts.
                FinishStreamingThinking();
                HandleTextDelta(td.Content, td.StreamId, td.DeltaIndex);
                break;
            }

            case "chat/assistant_text":
            {
                var td = Deserialize<TextPayload>(payload);
                if (td == null) break;
                FinishStreamingText();
                FinishStreamingThinking();
                // When the answer already streamed this turn it is on the page, so only the record
                // is stored. The record is stored either way, so a replay shows the final text
                // once.
                if (!_hadStreamingTextThisTurn)
                {
                    WebViewAddMessage("assistant", "text", td.Content);
                }
                _hadStreamingTextThisTurn = false;
                StoreDisplay(new Dictionary<string, object?>
                {
                    ["type"] = "assistant_text",
                    ["content"] = td.Content
                });
                break;
            }

            case "chat/error":
            {
                var td = Deserialize<TextPayload>(payload);
                if (td == null) break;
                FinishStreamingText();
                FinishStreamingThinking();
                // Errors are shown as a system message and stored, so a replay shows them too.
                WebViewAddMessage("system", "error", td.Content);
                StoreDisplay(new Dictionary<string, object?>
                {
                    ["type"] = "error",
                    ["content"] = td.Content
                });
                break;
            }

            case "chat/run_interrupted":
            {
                var td = Deserialize<RunInterruptedPayload>(payload);
                if (td == null) break;
                FinishStreamingText();
                FinishStreamingThinking();
                // The reason is shown inline and stored for replay.
                ExecWebView($"addRunInterrupted({ToJsString(td.Reason)})");
                StoreDisplay(new Dictionary<string, object?>
                {
                    ["type"] = "run_interrupted",
                    ["reason"] = td.Reason
                });
                break;
            }

            case "chat/tool_start":
            {
                var td = Deserialize<ToolStartPayload>(payload);
                if (td == null) break;
                FinishStreamingText();
                FinishStreamingThinking();
                // Tool starts are shown live but not stored; a replay shows the call from its
                // tool_call record.
                HandleToolStart(td.ToolName, td.ToolCallId, td.Content);
                break;
            }

            case "chat/tool_call":
            {
                var td = Deserialize<ToolCallPayload>(payload);
                if (td == null) break;
                // HandleToolCall also ends any text stream.
                FinishStreamingThinking();
                HandleToolCall(td);
                break;
            }

            case "chat/tool_result":
            {
                var td = Deserialize<ToolResultPayload>(payload);
                if (td == null) break;
                // The optional parent id and selectable ids are added only when present, matching
                // the stored record.
                var dict = new Dictionary<string, object?>
                {
                    ["toolName"] = td.ToolName,
                    ["toolCallId"] = td.ToolCallId,
                    ["content"] = td.Content,
                    ["ok"] = td.Ok
                };
                if (td.ParentToolCallId != null) dict["parentToolCallId"] = td.ParentToolCallId;
                if (td.RelevantUiSelectableObjectIds != null) dict["relevantUiSelectableObjectIds"] = td.RelevantUiSelectableObjectIds;
                var json = JsonSerializer.Serialize(dict, CompactJsonOptions);
                ExecWebView($"updateToolResult({ToJsString(json)})");
                // The stored record uses the same keys as the live update, so RenderDisplayRecord
                // can show it again.
                StoreDisplay(BuildToolResultRecord(td.ToolName, td.ToolCallId, td.Content, td.Ok, td.ParentToolCallId, td.RelevantUiSelectableObjectIds));
                break;
            }

            case "chat/viewport_capture":
            {
                var td = Deserialize<ViewportCapturePayload>(payload);
                if (td == null) break;
                FinishStreamingText();
                FinishStreamingThinking();
                // The stored label uses the same "view (mode)" format that HandleViewportCapture
                // builds.
                HandleViewportCapture(td);
                StoreDisplay(new Dictionary<string, object?>
                {
                    ["type"] = "viewport_capture",
                    ["imageBase64"] = td.ImageBase64,
                    ["label"] = td.View + " (" + td.DisplayMode + ")"
                });
                break;
            }

            case "agent/turn_ended":
            {
                var td = Deserialize<TurnEndedPayload>(payload);
                if (td == null) break;

                // Snapshots are taken only for turns that made tool calls. The placeholder covers
                // the gap until the next output arrives.
                if (td.HadToolCalls)
                {
                    // Tool calls happened — show thinking before snapshot upload
                    ExecWebView("showThinkingPlaceholder()");
                    DeferSnapshotUpload(RhinoDoc.ActiveDoc, td.TurnIndex);
                }
                break;
            }

            case "agent/run_complete":
            {
                var td = Deserialize<RunCompletePayload>(payload);
                // A payload that cannot be parsed is skipped silently here.
                if (td != null) OnRunComplete(td);
                break;
            }

            case "chat/session_info":
            {
                var si = Deserialize<SessionInfoPayload>(payload);
                if (si == null) break;
                HandleSessionInfo(si);
                break;
            }

            case "chat/history_replay":
            {
                var hr = Deserialize<HistoryReplayPayload>(payload);
                if (hr == null) break;
                HandleHistoryReplay(hr);
                break;
            }

            case "chat/balance_update":
            {
                var bu = Deserialize<BalanceUpdatePayload>(payload);
                if (bu == null) break;
                HandleBalanceUpdate(bu);
                break;
            }

            case "chat/context_usage":
            {
                var cu = Deserialize<ContextUsagePayload>(payload);
                if (cu == null) break;
                // Remembered so the bar can be restored after a page reload.
                _lastContextUsage = cu;
                var usageJson = JsonSerializer.Serialize(cu, CompactJsonOptions);
                ExecWebView($"updateContextUsage({ToJsString(usageJson)})");
                break;
            }

            case "voice/result":
            {
                var vr = Deserialize<VoiceResultPayload>(payload);
                if (vr == null) break;
                // Only the text and the detected language are passed to the page.
                var resultJson = JsonSerializer.Serialize(new { text = vr.Text, language = vr.DetectedLanguage }, CompactJsonOptions);
                ExecWebView($"setVoiceResult({ToJsString(resultJson)})");
                break;
            }

            case "voice/error":
            {
                var ve = Deserialize<VoiceErrorPayload>(payload);
                if (ve == null) break;
                var errJson = JsonSerializer.Serialize(new { code = ve.ErrorCode, message = ve.Message }, CompactJsonOptions);
                ExecWebView($"setVoiceError({ToJsString(errJson)})");
                break;
            }

            case "chat/reset":
                // A server-side reset also marks the conversation inactive and clears all local
                // state, the same as a local new chat.
                DalnoRelPlugin.Instance?.ServerConnection?.SetConversationActive(false);
                ClearPluginUiState();
                break;

            case "auth/activation_result":
            {
                // Pass activation result to the page for inline display.
                // null payload → empty object so JS handler gets a valid JSON object.
                var activationJson = payload?.GetRawText() ?? "{}";
                ExecWebView($"onActivationResult({ToJsString(activationJson)})");
                break;
            }

            // Unknown types are logged and otherwise ignored.
            default:
                Log.Warn($"Unknown server message type: {type}");
                break;
        }
        }
        catch (Exception ex)
        {
            Log.Error("OnServerMessage failed", ex);
        }
    }

    /// <summary>
    /// Returns null for a missing payload or one that fails to deserialize, so each case above just
    /// skips.
    /// </summary>
    private static T? Deserialize<T>(JsonElement? element) where T : class
    {
        if (element == null) return null;
        try
        {
            return JsonSerializer.Deserialize<T>(element.Value, CompactJsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null when the key is missing or its value is not a string.
    /// </summary>
    private static string? GetStr(Dictionary<string, object?> d, string key)
    {
        return d.TryGetValue(key, out var v) ? v as string : null;
    }

    // --- Display data store ---

    private static void StoreDisplay(Dictionary<string, object?> record)
    {
        // Records live on the connection, not on the panel; RefreshChatWebView reads them back
        // after a page reload.
        var conn = DalnoRelPlugin.Instance?.ServerConnection;
        conn?.Display.Add(record);
    }

    // --- Message type handlers ---

    private void HandleTextDelta(string text, string? streamId, int deltaIndex)
    {
        // The first chunk opens a stream on the page. Leading newlines are dropped until real text
        // arrives. Example: chunks "\n\n", "Hi", "\nthere" send startStreaming, then "Hi", then
        // "\nthere"; the first chunk is dropped and later newlines are kept.
        if (!_isStreamingText)
        {
            _isStreamingText = true;
            _hadStreamingTextThisTurn = true;
            _hasLeadingTextContent = false;
            var idArg = streamId != null ? ToJsString(streamId) : "null";
            // The stream is started even if this first chunk later turns out to be only newlines.
            EnqueueStreamingScript($"startStreaming({idArg})");
        }

        // Strip leading newlines before the first real text chunk of this stream.
        // This prevents the blank line that appears after tool calls when the
        // response begins with \n\n.
        if (!_hasLeadingTextContent)
        {
            text = text.TrimStart('\n', '\r');
            if (text.Length == 0) return; // whitespace-only chunk, wait for real content
            _hasLeadingTextContent = true;
        }

        // The stream ID and delta index let the page detect out-of-order or missing chunks.
        EnqueueStreamingScript($"appendStreaming({ToJsString(text)}, {ToJsString(streamId ?? "")}, {deltaIndex})");
    }

    /// <summary>
    /// Sends stopStreaming only when a stream is open, so repeated calls from several message types
    /// are harmless.
    /// </summary>
    private void FinishStreamingText()
    {
        if (!_isStreamingText) return;
        _isStreamingText = false;
        _hasLeadingTextContent = false;
        EnqueueStreamingScript("stopStreaming()");
    }

    /// <summary>
    /// All streaming scripts go through this queue so start, append and stop keep their order.
    /// </summary>
    private void EnqueueStreamingScript(string script)
    {
        _streamingScriptQueue.Enqueue(script);
        DrainStreamingScriptQueue();
    }

    /// <summary>
    /// ExecWebView only queues or batches and never calls back in here, so one call drains the
    /// whole queue in FIFO order; the flag blocks a nested drain.
    /// </summary>
    private void DrainStreamingScriptQueue()
    {
        if (_streamingScriptBusy) return;
        while (_streamingScriptQueue.Count > 0)
        {
            _streamingScriptBusy = true;
            var script = _streamingScriptQueue.Dequeue();
            ExecWebView(script);
            _streamingScriptBusy = false;
        }
    }

    /// <summary>
    /// The anonymous member names become the JSON keys the page reads.
    /// </summary>
    private void HandleToolStart(string toolName, string toolCallId, string content)
    {
        var json = JsonSerializer.Serialize(new { toolName, toolCallId, content }, CompactJsonOptions);
        ExecWebView($"startToolCall({ToJsString(json)})");
    }

    /// <summary>
    /// Ends any open text stream, updates the tool card on the page, and stores the call for
    /// replay.
    /// </summary>
    private void HandleToolCall(ToolCallPayload p)
    {
        FinishStreamingText();
        var dict = new Dictionary<string, object?>
        {
            ["toolName"] = p.ToolName,
            ["toolCallId"] = p.ToolCallId,
            ["content"] = p.Content
        };
        if (p.ParentToolCallId != null) dict["parentToolCallId"] = p.ParentToolCallId;
        if (p.RelevantUiSelectableObjectIds != null) dict["relevantUiSelectableObjectIds"] = p.RelevantUiSelectableObjectIds;
        var json = JsonSerializer.Serialize(dict, CompactJsonOptions);
        ExecWebView($"updateToolCall({ToJsString(json)})");
        StoreDisplay(BuildToolCallRecord(p.ToolName, p.ToolCallId, p.Content, p.ParentToolCallId, p.RelevantUiSelectableObjectIds));
    }

    /// <summary>
    /// Unlike text, thinking chunks are appended as they are, with no trimming.
    /// </summary>
    private void HandleThinkingDelta(string text)
    {
        if (!_isStreamingThinking)
        {
            _isStreamingThinking = true;
            ExecWebView("startThinkingStream()");
        }
        ExecWebView($"appendThinkingStream({ToJsString(text)})");
    }

    /// <summary>
    /// Idempotent; called ahead of most visible output so thinking never stays open under it.
    /// </summary>
    private void FinishStreamingThinking()
    {
        if (!_isStreamingThinking) return;
        _isStreamingThinking = false;
        ExecWebView("stopThinkingStream()");
    }

    /// <summary>
    /// Shared by live tool calls and batch ops; the key names are the ones RenderDisplayRecord
    /// reads.
    /// </summary>
    private static Dictionary<string, object?> BuildToolCallRecord(string toolName, string toolCallId, string content, string? parentToolCallId, List<string>? selectableObjectIds = null)
    {
        var d = new Dictionary<string, object?>
        {
            ["type"] = "tool_call",
            ["toolName"] = toolName,
            ["toolCallId"] = toolCallId,
            ["content"] = content
        };
        if (parentToolCallId != null) d["parentToolCallId"] = parentToolCallId;
        if (selectableObjectIds != null) d["relevantUiSelectableObjectIds"] = selectableObjectIds;
        return d;
    }

    /// <summary>
    /// Same layout as the tool-call record plus the "ok" flag.
    /// </summary>
    private static Dictionary<string, object?> BuildToolResultRecord(string toolName, string toolCallId, string content, bool ok, string? parentToolCallId, List<string>? selectableObjectIds = null)
    {
        var d = new Dictionary<string, object?>
        {
            ["type"] = "tool_result",
            ["toolName"] = toolName,
            ["toolCallId"] = toolCallId,
            ["content"] = content,
            ["ok"] = ok
        };
        if (parentToolCallId != null) d["parentToolCallId"] = parentToolCallId;
        if (selectableObjectIds != null) d["relevantUiSelectableObjectIds"] = selectableObjectIds;
        return d;
    }

    // Batch ops are rendered through the same tool-call / tool-result
    // scripts that normal tool calls use.
    private void OnBatchOpStarted(BatchOpStarted e)
    {
        try
        {
            _batchInProgressForPanel = true;
            var d = BuildToolCallRecord(
                e.Op.ToolName, e.Op.ToolCallId, e.Op.ToolName,
                string.IsNullOrEmpty(e.Op.ParentToolCallId) ? null : e.Op.ParentToolCallId);
            var json = JsonSerializer.Serialize(d, CompactJsonOptions);
            ExecWebView($"updateToolCall({ToJsString(json)})");
        }
        catch (Exception ex)
        {
            Log.Warn($"OnBatchOpStarted handler failed: {ex.Message}");
        }
    }

    /// <summary>
    /// A successful op shows its tool name as the result text; a failed one shows the error
    /// content. Like op starts, the result is not added to the display store.
    /// </summary>
    private void OnBatchOpCompleted(BatchOpCompleted e)
    {
        try
        {
            var d = BuildToolResultRecord(
                e.Op.ToolName, e.Op.ToolCallId,
                e.Ok ? e.Op.ToolName : e.ErrorContent,
                e.Ok,
                string.IsNullOrEmpty(e.Op.ParentToolCallId) ? null : e.Op.ParentToolCallId,
                e.SelectableObjectIds);
            var json = JsonSerializer.Serialize(d, CompactJsonOptions);
            ExecWebView($"updateToolResult({ToJsString(json)})");
        }
        catch (Exception ex)
        {
            Log.Warn($"OnBatchOpCompleted handler failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Clearing the flag before the flush lets replayed notifications take the normal path.
    /// </summary>
    private void OnBatchTerminated(
        BatchTerminalStatus status, IReadOnlyList<object> innerOps)
    {
        try
        {
            _batchInProgressForPanel = false;
            // Replay every deferred notification in FIFO order.
            FlushDeferredNotifications();
        }
        catch (Exception ex)
        {
            Log.Warn($"OnBatchTerminated handler failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Copies and clears the list before replaying, so a notification deferred during the replay
    /// goes into the cleared list rather than the one being enumerated.
    /// </summary>
    private void FlushDeferredNotifications()
    {
        if (_deferredBatchNotifications.Count == 0) return;
        var queued = new List<(string Type, JsonElement? Payload)>(_deferredBatchNotifications);
        _deferredBatchNotifications.Clear();
        foreach (var (type, payload) in queued)
        {
            OnServerMessage(type, payload);
        }
    }

    /// <summary>
    /// Saves the capture to disk, then shows it; a save failure is logged and the image is still
    /// shown. An empty image does nothing.
    /// </summary>
    private void HandleViewportCapture(ViewportCapturePayload p)
    {
        if (string.IsNullOrEmpty(p.ImageBase64)) return;
        // Example: view "Top" in "Wireframe" gives the label "Top (Wireframe)", saved as
        // "Top_(Wireframe)".
        var label = p.View + " (" + p.DisplayMode + ")";

        // Save to disk
        try { DalnoRel.Server.Ops.CaptureStore.SaveCapture(p.ImageBase64, label.Replace(" ", "_")); }
        catch (Exception ex) { Log.Warn($"Failed to save capture to disk: {ex.Message}"); }

        ExecWebView($"addViewportCapture({ToJsString(p.ImageBase64)}, {ToJsString(label)})");
    }

    /// <summary>
    /// The conversation counts as active when it has messages. The UI is cleared when the chat id
    /// changes from a known one, or when the session was not restored from storage. Example: a
    /// first restored session A is kept; a later session B clears the UI.
    /// </summary>
    private void HandleSessionInfo(SessionInfoPayload info)
    {
        var changed = _currentChatId != null && _currentChatId != info.ChatId;
        _currentChatId = info.ChatId;

        var conn = DalnoRelPlugin.Instance?.ServerConnection;
        conn?.SetConversationActive(info.MessageCount > 0);

        if (changed || !info.RestoredFromDb)
        {
            ClearPluginUiState();
        }
    }

    /// <summary>
    /// Clears everything, then adds and renders each replayed message in order, and finally closes
    /// any tool cards still waiting for a result.
    /// </summary>
    private void HandleHistoryReplay(HistoryReplayPayload replay)
    {
        ClearPluginUiState();

        var conn = DalnoRelPlugin.Instance?.ServerConnection;

        foreach (var msg in replay.Messages)
        {
            var record = ReplayMessageToDisplayRecord(msg);
            conn?.Display.Add(record);
            RenderDisplayRecord(record);
        }

        ExecWebView("finishPendingToolCalls()");
    }

    /// <summary>
    /// Copies only the fields that are present. "ok" is written only when false, and
    /// RenderDisplayRecord treats a missing "ok" as true. The replay image list is stored under
    /// "images", the key user messages use.
    /// </summary>
    private static Dictionary<string, object?> ReplayMessageToDisplayRecord(ReplayMessagePayload msg)
    {
        var d = new Dictionary<string, object?> { ["type"] = msg.Type };
        if (msg.Content != null) d["content"] = msg.Content;
        if (msg.Text != null) d["text"] = msg.Text;
        if (msg.ToolName != null) d["toolName"] = msg.ToolName;
        if (msg.ToolCallId != null) d["toolCallId"] = msg.ToolCallId;
        if (!msg.Ok) d["ok"] = msg.Ok;
        if (msg.ImageBase64 != null) d["imageBase64"] = msg.ImageBase64;
        if (msg.Label != null) d["label"] = msg.Label;
        if (msg.References != null) d["references"] = msg.References;
        if (msg.ImageBase64s != null) d["images"] = msg.ImageBase64s;
        if (msg.ParentToolCallId != null) d["parentToolCallId"] = msg.ParentToolCallId;
        if (msg.RelevantUiSelectableObjectIds != null) d["relevantUiSelectableObjectIds"] = msg.RelevantUiSelectableObjectIds;
        return d;
    }

    /// <summary>
    /// Updates the balance label and rebuilds both grids from the payload.
    /// </summary>
    private void HandleBalanceUpdate(BalanceUpdatePayload balance)
    {
        // Idempotency guard for out-of-order arrivals.
        if (_lastBalanceAsOf != null && string.CompareOrdinal(balance.AsOf, _lastBalanceAsOf) < 0) return;
        // Ordinal comparison orders ISO timestamps of the same format by time; an older AsOf is
        // ignored, and an equal one is applied again.
        _lastBalanceAsOf = balance.AsOf;

        // N0 uses the current culture's group separator with no decimals, for example 12345
        // becomes "12,345" in an English culture.
        _creditsBalanceLabel.Text = $"Balance: {balance.CreditBalance:N0} credits";

        _grantsRows.Clear();
        foreach (var g in balance.Grants)
        {
            _grantsRows.Add(new CreditsGrantRow
            {
                Type = g.GrantType,
                Remaining = g.CreditRemaining.ToString("N0"),
                Budget = g.CreditBudget.ToString("N0"),
                Expires = FormatIsoToLocal(g.ExpiresAt)
            });
        }
        // The list is assigned again after refilling, since a plain List raises no change
        // notifications for the grid.
        _grantsGrid.DataStore = _grantsRows;

        _transactionsRows.Clear();
        foreach (var t in balance.RecentTransactions)
        {
            // Example: 1 becomes "1 turn", 3 becomes "3 turns".
            var turnsText = t.Turns == 1 ? "1 turn" : $"{t.Turns} turns";
            _transactionsRows.Add(new CreditsTransactionRow
            {
                Date = FormatIsoToLocal(t.SettledAt),
                Turns = turnsText,
                Cost = $"{t.CreditCost:N0} credits",
                User = t.DisplayName ?? ""
            });
        }
        _transactionsGrid.DataStore = _transactionsRows;
    }

    // --- Run complete ---

    private void OnRunComplete(RunCompletePayload run)
    {
        FinishStreamingText();
        FinishStreamingThinking();

        // The index is read before anything else in this method can change it.
        var preSentTurn = _lastSentSnapshotTurnIndex;
        SetAgentBusy(false);
        ExecWebView("finishPendingToolCalls()");

        var doc = RhinoDoc.ActiveDoc;
        if (doc != null)
        {
            doc.Objects.UnselectAll();
            doc.Views.Redraw();
        }

        // Turn-completion snapshot: if the last turn's snapshot was already
        // uploaded, skip. Otherwise upload the current viewport explicitly.
        var lastTurnIndex = run.Turns - 1;
        // Example: Turns = 3 gives last index 2; if the last snapshot was sent for turn 2 the
        // upload is skipped. Turns = 0 gives -1, so a snapshot is always uploaded.
        if (lastTurnIndex >= 0 && preSentTurn == lastTurnIndex)
        {
            // Snapshot already contains this final state; no need to resend.
            return;
        }
        // The final snapshot is sent without a turn index.
        FireSnapshotUpload(doc, null);
    }

    private void DeferSnapshotUpload(RhinoDoc? doc, int? turnIndex = null)
    {
        // The capture runs on a later UI loop pass, after the current notification has been
        // handled.
        Application.Instance.AsyncInvoke(() => FireSnapshotUpload(doc, turnIndex));
    }

    /// <summary>
    /// Capture the viewport and send a snapshot/upload notification,
    /// including the turn index when one is given.
    /// </summary>
    private void FireSnapshotUpload(RhinoDoc? doc, int? turnIndex = null)
    {
        // Nothing is sent unless the connection is up and the conversation is active; a missing
        // view or a failed capture also stops it quietly.
        var conn = DalnoRelPlugin.Instance?.ServerConnection;
        if (conn == null || !conn.IsConnected || !conn.IsConversationActive) return;

        var view = doc?.Views.ActiveView;
        if (view == null) return;

        try
        {
            var base64 = SnapshotHelper.CaptureViewportPng(view);
            if (base64 == null) return;

            object? uploadPayload = turnIndex.HasValue
                ? new { image_base64 = base64, turn_index = turnIndex.Value }
                : new { image_base64 = base64 };

            var sendTask = conn.SendNotificationAsync(
                "snapshot/upload",
                uploadPayload);
            // Send failures are only logged, through a continuation that runs only when the task
            // faults.
            sendTask.ContinueWith(t => Log.Warn($"Snapshot upload send failed: {t.Exception?.GetBaseException().Message ?? "unknown error"}"), TaskContinuationOptions.OnlyOnFaulted);

            if (turnIndex.HasValue)
            {
                // The index is recorded once sending has started, and OnRunComplete compares
                // against it.
                _lastSentSnapshotTurnIndex = turnIndex.Value;
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Snapshot upload failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Formats a parsed timestamp as local time with an abbreviated month, day and 24-hour time, no
    /// year, and invariant month names. Text that does not parse is returned unchanged, and null
    /// stays null.
    /// </summary>
    private static string? FormatIsoToLocal(string? isoUtc)
    {
        if (DateTimeOffset.TryParse(isoUtc, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var dto))
        {
            return dto.LocalDateTime.ToString("MMM d, HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        }
        return isoUtc;
    }

    // --- WebView message rendering ---

    private void WebViewAddMessage(string role, string type, string content, List<string>? images = null)
    {
        // The serializer options drop a null image list from the JSON.
        var msgObj = new { role, type, content, images };
        var json = JsonSerializer.Serialize(msgObj, CompactJsonOptions);
        ExecWebView($"addMessage({ToJsString(json)})");
    }

    /// <summary>
    /// Turns a stored record back into page calls. It is used by both the reload and history replay
    /// paths, so it must read the same keys that the live handlers store.
    /// </summary>
    private void RenderDisplayRecord(Dictionary<string, object?> record)
    {
        var type = GetStr(record, "type") ?? "";
        switch (type)
        {
            case "user_message":
            {
                var userMsgObj = new
                {
                    text = GetStr(record, "text") ?? "",
                    references = record.GetValueOrDefault("references"),
                    images = record.GetValueOrDefault("images")
                };
                var userMsgJson = JsonSerializer.Serialize(userMsgObj, CompactJsonOptions);
                ExecWebView($"addUserMessage({ToJsString(userMsgJson)})");
                break;
            }

            case "assistant_text":
            {
                var text = GetStr(record, "content");
                if (!string.IsNullOrEmpty(text))
                    WebViewAddMessage("assistant", "text", text);
                break;
            }

            case "error":
            {
                var text = GetStr(record, "content");
                if (!string.IsNullOrEmpty(text))
                    WebViewAddMessage("system", "error", text);
                break;
            }

            case "run_interrupted":
            {
                var reason = GetStr(record, "reason");
                if (!string.IsNullOrEmpty(reason))
                    ExecWebView($"addRunInterrupted({ToJsString(reason)})");
                break;
            }

            case "tool_call":
            {
                var dict = new Dictionary<string, object?>
                {
                    ["toolName"] = GetStr(record, "toolName"),
                    ["toolCallId"] = GetStr(record, "toolCallId"),
                    ["content"] = GetStr(record, "content") ?? GetStr(record, "toolName")
                };
                if (record.TryGetValue("parentToolCallId", out var p) && p != null) dict["parentToolCallId"] = p;
                if (record.TryGetValue("relevantUiSelectableObjectIds", out var s) && s != null) dict["relevantUiSelectableObjectIds"] = s;
                var json = JsonSerializer.Serialize(dict, CompactJsonOptions);
                ExecWebView($"addToolCall({ToJsString(json)})");
                break;
            }

            case "tool_result":
            {
                var resultDict = new Dictionary<string, object?>
                {
                    ["toolName"] = GetStr(record, "toolName"),
                    ["toolCallId"] = GetStr(record, "toolCallId"),
                    ["content"] = GetStr(record, "content") ?? "",
                    ["ok"] = record.GetValueOrDefault("ok", true)
                };
                if (record.TryGetValue("parentToolCallId", out var rp) && rp != null) resultDict["parentToolCallId"] = rp;
                if (record.TryGetValue("relevantUiSelectableObjectIds", out var rs) && rs != null) resultDict["relevantUiSelectableObjectIds"] = rs;
                var resultJson = JsonSerializer.Serialize(resultDict, CompactJsonOptions);
                ExecWebView($"updateToolResult({ToJsString(resultJson)})");
                break;
            }

            case "viewport_capture":
            {
                var b64 = GetStr(record, "imageBase64");
                if (!string.IsNullOrEmpty(b64))
                {
                    var label = GetStr(record, "label") ?? "capture";
                    ExecWebView($"addViewportCapture({ToJsString(b64)}, {ToJsString(label)})");
                }
                break;
            }

            default:
                Log.Warn($"Unknown display record type: {type}");
                break;
        }
    }

    // --- Chat history management ---

    private void RefreshChatWebView()
    {
        // Clears the page and replays every stored record. It does nothing without a connection.
        var conn = DalnoRelPlugin.Instance?.ServerConnection;
        if (conn == null) return;

        ExecWebView("clearAll()");

        foreach (var record in conn.Display.GetAll())
        {
            RenderDisplayRecord(record);
        }

        // Tool calls left without a result in the store are closed on the page.
        ExecWebView("finishPendingToolCalls()");

        // Re-apply last context usage so the bar is visible after panel reload.
        if (_lastContextUsage != null)
        {
            var usageJson = JsonSerializer.Serialize(_lastContextUsage, CompactJsonOptions);
            ExecWebView($"updateContextUsage({ToJsString(usageJson)})");
        }
    }

    /// <summary>
    /// Resets every per-chat field, including the deferred notifications, and drops scripts still
    /// waiting in the batch. It then empties the connection's display store and the page, sets the
    /// agent idle, and clears the session's saved captures. The clearAll and busy scripts queued at
    /// the end start a new batch.
    /// </summary>
    private void ClearPluginUiState()
    {
        _isStreamingText = false;
        _isStreamingThinking = false;
        _hasLeadingTextContent = false;
        _hadStreamingTextThisTurn = false;
        _lastSentSnapshotTurnIndex = -1;
        _streamingScriptQueue.Clear();
        _streamingScriptBusy = false;
        _webViewBatch.Clear();
        _webViewFlushTimer?.Stop();
        _pendingImages.Clear();
        _lastContextUsage = null;

        // Batch defer state.
        _batchInProgressForPanel = false;
        _deferredBatchNotifications.Clear();

        DalnoRelPlugin.Instance?.ServerConnection?.Display.Clear();
        ExecWebView("clearAll()");
        SetAgentBusy(false);
        DalnoRel.Server.Ops.CaptureStore.ClearSession();
    }

    /// <summary>
    /// Runs once. It records trace marks and tells the plugin at start and end; with disposing set,
    /// it detaches all handlers, stops and disposes the flush timer, clears captures, tears down
    /// WebView2 and deletes the staged folder.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (_disposed) return;
        _disposed = true;

        // Read once, so both plugin callbacks receive the same value.
        var hasActiveDoc = RhinoDoc.ActiveDoc != null;
        // Record the panel disposal before the heavier `disposing` branch so
        // the trace captures the dispose sequence even if cleanup stalls.
        DalnoRel.Server.ShutdownTrace.Mark(
            "panel:dispose:start activeDoc=" + (hasActiveDoc ? "present" : "null"));

        DalnoRelPlugin.Instance?.OnPanelDisposing(hasActiveDoc);
        Log.Info("Panel dispose started");

        DalnoRelPlugin.Instance?.UnregisterPanel(this);

        if (disposing)
        {
            RhinoDoc.SelectObjects -= OnSelectionChanged;
            RhinoDoc.DeselectObjects -= OnSelectionChanged;
            RhinoDoc.DeselectAllObjects -= OnDeselectAll;

            _chatWebView.DocumentLoaded -= OnChatWebViewLoaded;
            _chatWebView.DocumentTitleChanged -= OnChatWebViewTitleChanged;

            // The connection is looked up again here; detaching a handler that was never attached
            // has no effect.
            var conn = DalnoRelPlugin.Instance?.ServerConnection;
            if (conn != null)
            {
                conn.MessageReceived -= OnServerMessage;
                conn.Connected -= OnServerConnected;
                conn.Disconnected -= OnServerDisconnected;
                conn.HandshakeRejected -= OnHandshakeRejected;
                conn.PendingActivation -= OnPendingActivation;
                conn.Displaced -= OnServerDisplaced;
                conn.BusyElsewhere -= OnBusyElsewhere;
                conn.UpdateRequired -= OnUpdateRequired;

                var exec = conn.BatchExecutor;
                exec.OpStarted -= OnBatchOpStarted;
                exec.OpCompleted -= OnBatchOpCompleted;
                exec.RequestFlush -= FlushWebViewBatch;
                exec.BatchTerminated -= OnBatchTerminated;
            }

            var authManager = DalnoRelPlugin.Instance?.AuthManager;
            if (authManager != null)
            {
                authManager.AuthStateChanged -= OnAuthStateChanged;
            }

            _webViewFlushTimer?.Stop();
            _webViewFlushTimer?.Dispose();

            DalnoRel.Server.Ops.CaptureStore.ClearSession();

            TeardownWebView2();
            CleanupTempDir();
        }

        // The base class disposes the Eto controls after the WebView2 teardown above.
        base.Dispose(disposing);

        DalnoRel.Server.ShutdownTrace.Mark("panel:dispose:done");
        DalnoRelPlugin.Instance?.OnPanelDisposed(hasActiveDoc);
    }

    /// <summary>
    /// Detaches the permission handler using the stored delegate, drops the core reference, and
    /// disposes the underlying control. Each step is wrapped so one failure does not stop the next.
    /// </summary>
    private void TeardownWebView2()
    {
        DalnoRel.Server.ShutdownTrace.Mark("panel:webview2-teardown:start");

        if (_coreWebView2 != null)
        {
            try
            {
                if (_permissionHandler != null)
                {
                    var evtDef = _coreWebView2.GetType().GetEvent("PermissionRequested");
                    evtDef?.RemoveEventHandler(_coreWebView2, _permissionHandler);
                    _permissionHandler = null;
                }
            }
            catch
            {
                // Best effort during teardown.
            }
            finally
            {
                // The reference is cleared even when removing the handler throws.
                _coreWebView2 = null;
            }
        }

        try
        {
            var handler = _chatWebView.Handler;
            // The same reflected Control property used during setup, disposed when it implements
            // IDisposable.
            var winFormsControl = handler?.GetType().GetProperty("Control")?.GetValue(handler);
            (winFormsControl as IDisposable)?.Dispose();
        }
        catch
        {
            // Best effort during teardown.
        }

        DalnoRel.Server.ShutdownTrace.Mark("panel:webview2-teardown:done");
    }

    /// <summary>
    /// Deletes the staged page folder and everything in it; a missing folder or a delete error is
    /// ignored.
    /// </summary>
    private void CleanupTempDir()
    {
        if (_chatHtmlTempDir == null) return;
        try
        {
            if (Directory.Exists(_chatHtmlTempDir))
                Directory.Delete(_chatHtmlTempDir, true);
        }
        catch
        {
            // Best effort during teardown.
        }
    }
}
