/*
 * Hosts a Rhino plugin that ties sign-in, a server connection, an agent-busy display and a
 * per-document panel into one lifecycle. The constructor builds the shared services and wires
 * batch and connection events into the busy tracker. OnLoad registers the panel and starts a
 * first-run opener. A session starts lazily the first time the panel shows: it hooks closing,
 * command and auth events and starts auth in the background, and each later switch to
 * Authenticated triggers a reconnect. Closing events, quit commands, panel disposal, a timed probe
 * and OnShutdown all route into TriggerEarlyShutdown, which runs its body once; OnShutdown then
 * disposes panels, unhooks events and releases the connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;
using DalnoRel.Server;
using DalnoRel.UI;

namespace DalnoRel;

public class DalnoRelPlugin : PlugIn
{
    /// <summary>
    /// Kept apart from ActivePanels so the shutdown probe can read it with Volatile.Read without
    /// taking the lock; UnregisterPanel clamps it at zero.
    /// </summary>
    private int _activePanelCount;

    /// <summary>
    /// Holds 0 or 1 and is set only by Interlocked.Exchange in TriggerEarlyShutdown;
    /// OnPanelDisposing and the probe read it to skip work once it is set.
    /// </summary>
    private int _shutdownInitiated;  // So we only do an early shutdown once.

    /// <summary>
    /// Volatile because Rhino event handlers write it and the probe's thread-pool task reads it.
    /// </summary>
    private volatile bool _rhinoClosing;

    // Set while a shutdown-signal probe is running.
    private int _shutdownProbeScheduled;

    /// <summary>
    /// Guarded by _activePanelsLock; OnShutdown copies it under the lock and disposes each panel.
    /// </summary>
    internal readonly HashSet<DalnoRelPanel> ActivePanels = new();
    private readonly object _activePanelsLock = new();

    internal AuthManager AuthManager { get; } = new();

    private readonly SessionStartGate _sessionGate = new();
    /// <summary>
    /// Holds the trigger for the next panel open until OnPanelShow takes it.
    /// </summary>
    private readonly PendingOpenTrigger _pendingOpenTrigger;

    private readonly FirstRunPanelState _firstRunState;
    private FirstRunPanelOpener? _firstRunOpener;

    private readonly IUiDispatcher _uiDispatcher = new RhinoUiDispatcher();

    // Created once at construction and never recreated, so the connection
    // survives panel close/reopen.
    internal ServerConnection ServerConnection { get; }

    internal CorePlatformApi CorePlatformApi { get; }
    internal DisplayStore Display { get; } = new();
    internal AgentBusyLifecycle AgentBusy { get; }

    private readonly HttpClient _coreApiHttp = new();

    public DalnoRelPlugin()
    {
        _pendingOpenTrigger = new PendingOpenTrigger(_sessionGate);
        _firstRunState = new FirstRunPanelState(
            () => Config.FirstRunPanelShown,
            () => Config.SetFirstRunPanelShown(true),
            ClearPendingOpenTrigger,
            LogFirstRunFlagWriteFailed,
            () => Environment.TickCount64);

        // Instance is set before the connection and API members are built, so code that reads it
        // during construction sees them unset.
        Instance = this;

        // One token provider serves both the server connection and the core API client, so both
        // read tokens from the same AuthManager.
        var tokens = new AuthManagerTokenProvider(AuthManager);

        // CaptureHelloInfo and the transport factory are passed as delegates, so the hello data
        // and a new transport are produced on demand rather than fixed at construction.
        ServerConnection = new ServerConnection(
            _uiDispatcher,
            tokens,
            CaptureHelloInfo,
            // Re-read per connect attempt.
            () => _sessionGate.Trigger,
            () => new ClientWebSocketTransport());

        // The base URL is passed as a method rather than a value, so the client obtains it by
        // calling Config.
        var coreApi = new CoreApiClient(tokens, _coreApiHttp,
            Config.GetCoreApiBaseUrl,
            evt => Log.Warn(evt));
        CorePlatformApi = new CorePlatformApi(coreApi,
            evt => Log.Warn(evt));

        AgentBusy = new AgentBusyLifecycle(
            Display,
            _uiDispatcher,
            evt => Log.Info(evt),
            evt => Log.Warn(evt));
        // Wired in the constructor, before OnLoad and its headless check; UnsubscribeAgentBusy in
        // OnShutdown removes the same handlers.
        SubscribeAgentBusy();
    }

    // The plugin owns the wiring from batch and connection events
    // into the agent-busy lifecycle.
    private void SubscribeAgentBusy()
    {
        var be = ServerConnection.BatchExecutor;
        be.OpStarted += OnBatchOpStartedForBusy;
        be.BatchTerminated += OnBatchTerminatedForBusy;
        ServerConnection.MessageReceived += AgentBusy.OnServerMessage;
        ServerConnection.StateChanged += AgentBusy.OnConnectionStateChanged;
    }

    /// <summary>
    /// Must mirror SubscribeAgentBusy handler for handler; method-group delegates to the same
    /// target compare equal, so each -= removes its match.
    /// </summary>
    private void UnsubscribeAgentBusy()
    {
        var be = ServerConnection.BatchExecutor;
        be.OpStarted -= OnBatchOpStartedForBusy;
        be.BatchTerminated -= OnBatchTerminatedForBusy;
        ServerConnection.MessageReceived -= AgentBusy.OnServerMessage;
        ServerConnection.StateChanged -= AgentBusy.OnConnectionStateChanged;
    }

    /// <summary>
    /// The payloads are ignored; only the fact that a batch op started or terminated reaches the
    /// busy lifecycle.
    /// </summary>
    private void OnBatchOpStartedForBusy(BatchOpStarted _) => AgentBusy.BatchStarted();

    private void OnBatchTerminatedForBusy(BatchTerminalStatus _) => AgentBusy.BatchTerminated();

    public static DalnoRelPlugin? Instance { get; private set; }

    // Three-part form of the assembly version.
    public string Version =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Any non-Windows OS reports "mac", and a missing Eto version becomes "unknown".
    /// </summary>
    private HelloInfo CaptureHelloInfo() => new(
        Version,
        RhinoApp.Version.ToString(),
        RhinoApp.ExeServiceRelease,
        OperatingSystem.IsWindows() ? "win" : "mac",
        typeof(Eto.Forms.Application).Assembly.GetName().Version?.ToString() ?? "unknown",
        Environment.Version.ToString(),
        BuildConfig: HelloBuildConfig());

    // The build's own identifier.
    private static string HelloBuildConfig() => "stag";

    public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

    /// <summary>
    /// Returns null with no active document; because the panel is per document, the lookup is keyed
    /// by that document's serial number.
    /// </summary>
    internal static DalnoRelPanel? FindPanel()
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return null;
        return Panels.GetPanel<DalnoRelPanel>(doc.RuntimeSerialNumber);
    }

    internal void RegisterPanel(DalnoRelPanel panel)
    {
        lock (_activePanelsLock) ActivePanels.Add(panel);
        Interlocked.Increment(ref _activePanelCount);
    }

    internal void UnregisterPanel(DalnoRelPanel panel)
    {
        lock (_activePanelsLock) ActivePanels.Remove(panel);
        var remaining = Interlocked.Decrement(ref _activePanelCount);
        // Keeps the count from staying negative, e.g. an unregister with no matching register
        // takes it from 0 to -1 and this resets it to 0.
        if (remaining < 0) Interlocked.Exchange(ref _activePanelCount, 0);
    }

    /// <summary>
    /// The crash handlers are attached before the headless check, so headless runs still log them,
    /// but they get no settings cleanup, panel or session.
    /// </summary>
    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        ShutdownTrace.Mark("plugin:onload:start");
        Log.Lifecycle(new PluginLogEvent(
            "PLUGIN_LOADED",
            new Dictionary<string, object?>
            {
                ["build_type"] = GetBuildFlavor(),
                ["load_time_type"] = LoadTime.ToString(),
            }));

        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        if (RhinoApp.IsRunningHeadless)
        {
            Log.Info(new PluginLogEvent("PLUGIN_HEADLESS_SKIP"));
            return LoadReturnCode.Success;
        }

        // Touch settings eagerly on the Rhino UI thread.
        // Doing it here lets later reads/writes hit the cached property safely.
        lock (PluginSettingsGate.Lock)
        {
            _ = Settings;
        }
        // Runs after Settings is loaded above, so it reads and writes an already cached settings
        // object.
        RemoveRetiredSettings();

        // Attached before the first-run opener starts, so an open it causes passes through
        // OnPanelShow.
        Panels.Show += OnPanelShow;

        // The panel's type GUID is its identity; OnPanelShow matches shows against this same
        // value.
        var panelId = typeof(DalnoRelPanel).GUID;
        Panels.RegisterPanel(
            this,
            typeof(DalnoRelPanel),
            GetPanelTitle(),
            null,
            PanelType.PerDoc
        );

        Log.Lifecycle(new PluginLogEvent(
            "PANEL_REGISTERED",
            new Dictionary<string, object?>
            {
                ["build_type"] = GetBuildFlavor(),
                ["panel_id"] = panelId,
                ["panel_type"] = PanelType.PerDoc,
            }));

        _firstRunOpener = new FirstRunPanelOpener(
            _firstRunState,
            SetPendingOpenTrigger,
            panelId);
        _firstRunOpener.Start();

        ShutdownTrace.Mark("plugin:onload:done");
        return LoadReturnCode.Success;
    }

    // Removes retired settings keys that are still present.
    private static void RemoveRetiredSettings()
    {
        try
        {
            // Array.Empty is the fallback handed to the gate; with nothing present the method
            // returns without any write.
            var present = PluginSettingsGate.Read(s => RetiredSettingKeys.Present(s.Keys), Array.Empty<string>());
            if (present.Count == 0) return;

            PluginSettingsGate.Write(s =>
            {
                foreach (var key in present) s.DeleteItem(key);
            });
            Log.Info(new PluginLogEvent(
                "RETIRED_SETTINGS_REMOVED",
                new Dictionary<string, object?> { ["count"] = present.Count }));
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, and the failure does not stop OnLoad.
            Log.Warn(new PluginLogEvent(
                "RETIRED_SETTINGS_REMOVE_FAILED",
                new Dictionary<string, object?> { ["error_type"] = ex.GetType().Name }));
        }
    }

    private static string GetPanelTitle()
    {
        return "DalnoRel Staging";
    }

    private static string GetBuildFlavor()
    {
        return "staging";
    }

    internal void SetPendingOpenTrigger(PanelOpenTrigger trigger) => _pendingOpenTrigger.Set(trigger);
    internal void ClearPendingOpenTrigger() => _pendingOpenTrigger.Clear();

    private void OnPanelShow(object? sender, ShowPanelEventArgs e)
    {
        // Ignores hide events and shows of any other panel.
        if (!e.Show || e.PanelId != typeof(DalnoRelPanel).GUID) return;

        // Take consumes the pending trigger, so a later manual show does not reuse it.
        var trigger = _pendingOpenTrigger.Take();
        EnsureSessionStarted(trigger);

        // RecordShown runs on every show because it is evaluated before the trigger check; the
        // event is logged only when it returns true for a first-run automatic open.
        if (_firstRunState.RecordShown() && trigger == PanelOpenTrigger.FirstRunAuto)
            Log.Lifecycle(new PluginLogEvent("FIRST_RUN_PANEL_OPENED"));
    }

    private static void LogFirstRunFlagWriteFailed(Exception ex)
        => Log.Error(new PluginLogEvent(
            "FIRST_RUN_FLAG_WRITE_FAILED",
            new Dictionary<string, object?> { ["error_type"] = ex.GetType().Name }));

    private void EnsureSessionStarted(PanelOpenTrigger trigger)
    {
        // Everything below runs only when the gate admits this call, so before a panel has shown
        // there are no closing, command or auth hooks.
        if (!_sessionGate.TryStart(trigger)) return;

        RhinoApp.Closing += OnRhinoClosing;
        Command.BeginCommand += OnBeginCommand;
        AuthManager.AuthStateChanged += OnAuthenticatedConnect;

        Log.Lifecycle(new PluginLogEvent(
            "SESSION_STARTED",
            new Dictionary<string, object?>
            {
                ["open_trigger"] = PanelOpenTriggers.ToWire(trigger),
            }));

        // Runs on the thread pool without being awaited; InitializeAuth catches every exception,
        // so the task does not fault.
        _ = Task.Run(InitializeAuth);
    }

      private void OnAuthenticatedConnect(AuthState state)
      {
          // The connect cycle is kicked from the authenticated state here.
          if (state != AuthState.Authenticated) return;
          // Called on every transition into Authenticated, not only the first.
          ServerConnection.Retry();
      }

      private async Task InitializeAuth()
      {
        try
        {
            // ConfigureAwait(false) lets the completion log run on the thread pool instead of the
            // Rhino UI thread.
            await AuthManager.InitializeAsync().ConfigureAwait(false);
            Log.Info(new PluginLogEvent("AUTH_INIT_COMPLETED", new Dictionary<string, object?>
            {
                ["auth_state"] = AuthManager.State.ToString(),
            }));
        }
        catch (Exception ex)
        {
            Log.Warn(new PluginLogEvent("AUTH_INIT_FAILED", new Dictionary<string, object?>
            {
                ["error_type"] = ex.GetType().Name,
            }));
        }
    }

    // Last-resort crash visibility.
    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception ex)
            Log.Error(new PluginLogEvent(
                "UNHANDLED_EXCEPTION",
                new Dictionary<string, object?>
                {
                    ["error_type"] = ex.GetType().Name,
                }));
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        Log.Error(new PluginLogEvent(
            "UNOBSERVED_TASK_EXCEPTION",
            new Dictionary<string, object?>
            {
                ["error_type"] = e.Exception.GetBaseException().GetType().Name,
            }));
        // Marks the exception handled after it has been logged.
        e.SetObserved();
    }

    // Owns _shutdownInitiated's state machine and the actual teardown call.
    // OnRhinoClosing handles Rhino-app closing signals;
    // OnBeginCommand handles quit/restart command spellings.
    // Short-circuits on repeat-call.
    private void TriggerEarlyShutdown(string reason)
    {
        // Exchange returns the previous value, so only the first caller sees 0; e.g. after Closing
        // has fired, the OnShutdown backstop returns here.
        if (Interlocked.Exchange(ref _shutdownInitiated, 1) == 1) return;
        ShutdownTrace.Mark("plugin:trigger-early-shutdown:" + reason);
        // Log.ShuttingDown is set even when no session ever started.
        Log.ShuttingDown = true;
        // The connection is shut down only once a session has started.
        if (_sessionGate.HasStarted)
            ServerConnection.BeginShutdown(reason);
        ShutdownTrace.Mark("plugin:trigger-early-shutdown:" + reason + ":done");
    }

    /// <summary>
    /// With no active document during closing it shuts down at once; with no document otherwise it
    /// starts the probe unless shutdown already began; with a document present it only leaves a
    /// trace mark.
    /// </summary>
    internal void OnPanelDisposing(bool activeDocPresent)
    {
        ShutdownTrace.Mark($"plugin:panel-disposing activeDocPresent={activeDocPresent} rhinoClosing={_rhinoClosing}");
        if (!activeDocPresent && _rhinoClosing)
        {
            TriggerEarlyShutdown("panel_dispose_no_active_doc");
            return;
        }

        if (!activeDocPresent && _shutdownInitiated == 0)
            ScheduleShutdownSignalProbe();
    }

    private void OnRhinoClosing(object sender, EventArgs e)
    {
        _rhinoClosing = true;
        TriggerEarlyShutdown("rhino_closing");
    }

    // Quit/restart commands also begin an early shutdown.
    private void OnBeginCommand(object? sender, CommandEventArgs e)
    {
        var commandName = e.CommandEnglishName;
        if (!ShutdownCommandPolicy.IsShutdownCommand(commandName, isMac: !OperatingSystem.IsWindows())) return;

        ShutdownTrace.Mark("plugin:command-begin:" + commandName);
        // Setting _rhinoClosing first means a panel disposed later in the quit takes the immediate
        // path in OnPanelDisposing.
        _rhinoClosing = true;
        TriggerEarlyShutdown("command_" + commandName);
    }

    // Bounded fallback: if Rhino is in an app-closing window and the last
    // panel has been disposed without a document, stop background work.
    private void ScheduleShutdownSignalProbe()
    {
        // Allows one probe at a time; the finally block clears the flag, so a later disposal can
        // schedule another.
        if (Interlocked.Exchange(ref _shutdownProbeScheduled, 1) == 1) return;

        _ = Task.Run(async () =>
        {
            try
            {
                // Twelve ticks of 250 ms bound the probe to about three seconds; if no signal
                // appears it ends without acting.
                for (var i = 0; i < 12; i++)
                {
                    await Task.Delay(250).ConfigureAwait(false);
                    if (_shutdownInitiated == 1) return;

                    var noPanels = Volatile.Read(ref _activePanelCount) == 0;
                    var appClosingSignal = _rhinoClosing || RhinoApp.IsClosing || RhinoApp.IsExiting;
                    ShutdownTrace.Mark(
                        $"plugin:shutdown-signal-probe tick={i} noPanels={noPanels} appClosingSignal={appClosingSignal}");
                    if (noPanels && appClosingSignal)
                    {
                        TriggerEarlyShutdown("panel_dispose_shutdown_signal");
                        return;
                    }
                }
            }
            finally
            {
                Interlocked.Exchange(ref _shutdownProbeScheduled, 0);
            }
        });
    }

    protected override void OnShutdown()
    {
        ShutdownTrace.Mark("plugin:onshutdown:start");
        _firstRunOpener?.Stop();
        Panels.Show -= OnPanelShow;
        // Idempotent backstop for shutdown flows where neither Closing
        // nor a quit-command BeginCommand fired.
        TriggerEarlyShutdown("plugin_shutdown");

        DalnoRelPanel[] panels;
        lock (_activePanelsLock)
        {
            // Dispose runs on a copy and outside the lock, so a panel that unregisters itself
            // during Dispose does not change the set being iterated.
            panels = ActivePanels.ToArray();
        }
        foreach (var panel in panels)
        {
            try { panel.Dispose(); } catch { /* tolerant of teardown order */ }
        }
        // Removing handlers that EnsureSessionStarted never added is harmless, so this holds
        // whether or not a session started.
        RhinoApp.Closing -= OnRhinoClosing;
        Command.BeginCommand -= OnBeginCommand;
        AuthManager.AuthStateChanged -= OnAuthenticatedConnect;
        AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
        TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;

        UnsubscribeAgentBusy();

        // The connection is disposed after the busy handlers are detached, and the HttpClient that
        // this plugin created is released after it.
        ServerConnection.Dispose();
        _coreApiHttp.Dispose();

        base.OnShutdown();
        ShutdownTrace.Mark("plugin:onshutdown:done");
    }
}
