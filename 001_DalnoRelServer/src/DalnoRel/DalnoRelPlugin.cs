using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Rhino.PlugIns;
using Rhino.Commands;
using Rhino.UI;
using DalnoRel.Server;

namespace DalnoRel
{
    /// <summary>
    /// Rhino plugin entry point for DalnoRel.
    /// </summary>
    public class DalnoRelPlugin : PlugIn
    {
        public DalnoRelPlugin()
        {
            // Assigned in the constructor so static helpers can reach the plug-in as soon as the
            // host creates it, before OnLoad runs.
            Instance = this;
        }

        /// <summary>
        /// Gets the singleton instance of this plugin.
        /// </summary>
        public static DalnoRelPlugin Instance { get; private set; }

        /// <summary>
        /// Plugin version string derived from the assembly.
        /// </summary>
        public string Version => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

        /// <summary>
        /// The server connection instance.
        /// </summary>
        internal ServerConnection ServerConnection { get; } = new ServerConnection();

        /// <summary>
        /// Find the currently open DalnoRelPanel, or null if not found.
        /// </summary>
        internal static DalnoRelPanel FindPanel()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null) return null;
            // Panels are per document, so the lookup is keyed by the active document's serial
            // number; with no active document there is nothing to find.
            return Panels.GetPanel<DalnoRelPanel>(doc.RuntimeSerialNumber);
        }

        /// <summary>
        /// Auth manager for OAuth PKCE browser login.
        /// </summary>
        internal AuthManager AuthManager { get; } = new AuthManager();

        // -----------------------------------------------------------------
        // Panel tracking for clean shutdown
        // -----------------------------------------------------------------

        private int _activePanelCount;
        private int _shutdownInitiated;
        private volatile bool _rhinoClosing;
        private int _shutdownProbeScheduled;
        private int _forceExitScheduled;
        /// <summary>
        /// Tracks panels even after they are moved to other dock areas, so shutdown can dispose
        /// every one without asking the panel factory.
        /// </summary>
        internal readonly HashSet<DalnoRelPanel> ActivePanels = new();
        private readonly object _activePanelsLock = new();

        internal void RegisterPanel(DalnoRelPanel panel)
        {
            lock (_activePanelsLock) ActivePanels.Add(panel);
            // The count is kept apart from the set so shutdown checks can read it with
            // Volatile.Read and never take the lock.
            Interlocked.Increment(ref _activePanelCount);
        }

        internal void UnregisterPanel(DalnoRelPanel panel)
        {
            lock (_activePanelsLock) ActivePanels.Remove(panel);
            int newCount = Interlocked.Decrement(ref _activePanelCount);
            // Clamps at zero so an extra unregister cannot leave a negative count that would block
            // the "no panels left" checks.
            if (newCount < 0) Interlocked.Exchange(ref _activePanelCount, 0);
        }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            ShutdownTrace.Mark("plugin:onload:start");
            Log.Info("Plugin loaded");

            // Global exception handlers for unmanaged panels (e.g. moved to the
            // workspace Properties area) that don't run through our disposal guards.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            // Marks late task faults as observed after logging them, so they do not surface again
            // when the finalizer runs.
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            string panelCaption = "DalnoRel";
            Panels.RegisterPanel(
                this,
                typeof(DalnoRelPanel),
                panelCaption,
                null,
                PanelType.PerDoc);

            Log.Info($"{panelCaption} panel registered");

            // Subscribe to Rhino lifecycle events for clean shutdown
            RhinoApp.Closing += OnRhinoClosing;
            Command.BeginCommand += OnBeginCommand;

            // Initialize auth and connect to the server
            _ = InitializeAuthAndConnect();
            ShutdownTrace.Mark("plugin:onload:done");
            return LoadReturnCode.Success;
        }

        private async Task InitializeAuthAndConnect()
        {
            try
            {
                await AuthManager.InitializeAsync().ConfigureAwait(false);

                if (AuthManager.State == AuthState.Authenticated)
                {
                    // Connects only after a stored sign-in is restored; otherwise the connection
                    // waits until the user logs in.
                    ServerConnection.Start(Config.ServerUrl);
                    Log.Info($"Connecting to server at {Config.ServerUrl}");
                }
                else
                {
                    Log.Info($"Auth state after init: {AuthManager.State} — waiting for user login");
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"Auth initialization failed: {ex.Message}");
            }
        }

        // -----------------------------------------------------------------
        // Global exception handlers for unobserved / unmanaged exceptions
        // -----------------------------------------------------------------

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception ex)
                Log.Error("Unhandled exception", ex);
        }

        private static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            Log.Error("Unobserved task exception", e.Exception);
            e.SetObserved();
        }

        // -----------------------------------------------------------------
        // Shutdown handling — suppress connection errors when Rhino closes
        // -----------------------------------------------------------------

        private void TriggerEarlyShutdown(string reason)
        {
            // Runs once at most: closing, exit commands, panel disposal and OnShutdown can each
            // call this, and only the first does the work.
            if (Interlocked.Exchange(ref _shutdownInitiated, 1) == 1)
                return;

            ShutdownTrace.Mark($"plugin:trigger-early-shutdown:{reason}");
            // Set before the connection shuts down, so errors raised while it tears down are
            // logged as shutdown noise.
            Log.ShuttingDown = true;
            ServerConnection.BeginShutdown(reason);

            // During forced close paths RhinoApp.Closing can be delayed.
            // If the UI is already gone and there are no plugin UI panels left,
            // schedule a bounded hard exit as a last-resort safeguard.
            if (RhinoDoc.ActiveDoc is null && Volatile.Read(ref _activePanelCount) == 0)
                TryScheduleForceExit($"trigger:{reason}");

            ShutdownTrace.Mark($"plugin:trigger-early-shutdown:{reason}:done");
        }

        internal void OnPanelDisposing(bool activeDocPresent)
        {
            ShutdownTrace.Mark($"plugin:panel-disposing activeDocPresent={activeDocPresent} rhinoClosing={_rhinoClosing}");

            // During a forced kill, the panel is disposed when the document is
            // destroyed, but RhinoApp.IsClosing may not fire until application
            // teardown. If the active doc is gone and the user asked Rhino to
            // close, trigger cleanup immediately to avoid zombie threads.
            if (!activeDocPresent && _rhinoClosing)
            {
                // Returns early because the full shutdown has started and no probe is needed.
                TriggerEarlyShutdown("panel_dispose_no_active_doc");
                return;
            }

            // A panel closing with no active document may be a normal document close or the start
            // of an exit; the probe waits to see which.
            if (!activeDocPresent && _shutdownInitiated == 0)
                ScheduleShutdownSignalProbe();
        }

        internal void OnPanelDisposed(bool activeDocPresent)
        {
            // Once shutdown has started and the last panel is gone with no
            // active document, schedule the bounded hard exit.
            if (!activeDocPresent && _shutdownInitiated == 1)
            {
                // Only the last panel to go schedules the exit; earlier ones still hold UI.
                if (Volatile.Read(ref _activePanelCount) == 0)
                    TryScheduleForceExit("panel-disposed");
            }
        }

        private void OnRhinoClosing(object sender, EventArgs e)
        {
            _rhinoClosing = true;
            TriggerEarlyShutdown("rhino_closing");
        }

        private void OnBeginCommand(object sender, CommandEventArgs e)
        {
            // Front-run the shutdown when the user issues an explicit exit
            // command, so WebSocket errors during close are suppressed.
            string commandName = e.CommandEnglishName ?? string.Empty;
            // Compared case-insensitively against the English command name, so localized command
            // names still match. Close ends the app only on Windows; elsewhere it closes a document.
            if (commandName.Equals("exit", StringComparison.OrdinalIgnoreCase) ||
                commandName.Equals("quit", StringComparison.OrdinalIgnoreCase) ||
                (OperatingSystem.IsWindows() && commandName.Equals("close", StringComparison.OrdinalIgnoreCase)))
            {
                ShutdownTrace.Mark($"plugin:command-begin:{commandName}");
                _rhinoClosing = true;
                TriggerEarlyShutdown($"command_{commandName}");
            }
        }

        private void TryScheduleForceExit(string reason)
        {
            // One exit timer at most, however many paths ask for it.
            if (Interlocked.Exchange(ref _forceExitScheduled, 1) == 1)
                return;

            ShutdownTrace.Mark($"plugin:scheduling-force-exit:{reason}");
            _ = Task.Run(async () =>
            {
                // The 500 ms delay lets OnShutdown and pending logging finish before the process
                // is ended with code 0.
                await Task.Delay(500).ConfigureAwait(false);
                ShutdownTrace.Mark("plugin:force-exit");
                Environment.Exit(0);
            });
        }

        private void ScheduleShutdownSignalProbe()
        {
            if (Interlocked.Exchange(ref _shutdownProbeScheduled, 1) == 1)
                return;

            _ = Task.Run(async () =>
            {
                try
                {
                    // Polls 12 times at 250 ms, about 3 seconds, then gives up if no closing
                    // signal shows up.
                    for (int i = 0; i < 12; i++)
                    {
                        await Task.Delay(250).ConfigureAwait(false);

                        // Stops polling once another path has started shutdown.
                        if (_shutdownInitiated == 1)
                            return;

                        bool noPanels = Volatile.Read(ref _activePanelCount) == 0;
                        bool appClosingSignal = _rhinoClosing || RhinoApp.IsClosing || RhinoApp.IsExiting;

                        ShutdownTrace.Mark($"plugin:shutdown-signal-probe tick={i} noPanels={noPanels} appClosingSignal={appClosingSignal}");

                        if (noPanels && appClosingSignal)
                        {
                            TriggerEarlyShutdown("panel_dispose_shutdown_signal");
                            return;
                        }
                    }
                }
                finally
                {
                    // Cleared on every exit path so a later panel disposal can start a new probe.
                    Interlocked.Exchange(ref _shutdownProbeScheduled, 0);
                }
            });
        }

        /// <summary>
        /// Chance to do work when the plug-in is being unloaded.
        /// </summary>
        protected override void OnShutdown()
        {
            ShutdownTrace.Mark("plugin:onshutdown:start");
            // Still needed here because OnShutdown can be the first shutdown signal; the guard
            // makes repeat calls harmless.
            TriggerEarlyShutdown("plugin_shutdown");

            // Dispose ALL active panels — including unmanaged ones moved to the
            // workspace Properties area. We iterate the tracking set rather than
            // using the Panels.GetPanel<T> factory, which could create new panel
            // shells during shutdown.
            DalnoRelPanel[] panelsToDispose;
            lock (_activePanelsLock)
                panelsToDispose = ActivePanels.ToArray();

            foreach (var panel in panelsToDispose)
            {
                try
                {
                    panel.Dispose();
                }
                catch
                {
                    // Best-effort cleanup; don't let a panel dispose failure
                    // prevent the plugin from returning control to Rhino.
                }
            }

            // Unsubscribe from Rhino lifecycle events
            RhinoApp.Closing -= OnRhinoClosing;
            // Unsubscribed after the panels are disposed and before the connection is, so no late
            // exit command starts shutdown again.
            Command.BeginCommand -= OnBeginCommand;

            ServerConnection.Dispose();
            base.OnShutdown();
            ShutdownTrace.Mark("plugin:onshutdown:done");
        }
    }
}
