/*
 * Hosts a Rhino dockable panel whose Chat tab is an embedded WebView and whose other tabs show
 * usage and settings, and connects that page to the plugin's server connection, auth manager and
 * the active Rhino document. Commands from the page arrive through the command channel, pass the
 * update-required gate, and are dispatched to handlers that read or change the Rhino model and
 * send notifications over the shared connection. Every message to the page goes out through the
 * host messenger, and paths that need the page updated at once follow their posts with FlushNow.
 * Connection, auth and batch-executor events flow the other way and become messenger posts. The
 * plugin's composition root must exist before construction, and the Rhino, connection, executor
 * and auth subscriptions made in the constructor are removed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using DalnoRel.UI.Tabs;
using Server = DalnoRel.Server;

namespace DalnoRel
{
    /// <summary>
    /// The fixed type GUID is how Rhino identifies this panel class. The panel's Content is a
    /// three-page TabControl holding Chat (the WebView), Usage and Settings.
    /// </summary>
    [Guid("D7B4E621-3F8A-4C5D-BE2E-9A1C6D8F4E03")]
    public class DalnoRelPanel : Panel
    {
        // Cap on the named objects the reference-index export may list, so a pathological
        // scene cannot stall the panel thread while building the ref: completer index.
        private const int MaxReferenceIndexObjects = 10000;

        /// <summary>
        /// Owns the embedded WebView. Its Ready event triggers the first full push of chat,
        /// toolbar, auth and connection state to the page.
        /// </summary>
        private readonly UI.WebViewHost _webViewHost;
        /// <summary>
        /// Raises CommandReceived with a command name and its JSON payload for each command from
        /// the page. HandleWebViewCommand consumes it.
        /// </summary>
        private readonly UI.CommandChannel _commandChannel;
        /// <summary>
        /// Single outbound path to the page, shared with the chat controller, image attachments and
        /// settings tab, which each receive this instance.
        /// </summary>
        private readonly UI.HostMessenger _messenger;
        /// <summary>
        /// Turns server messages and batch-op progress into chat updates. Its Busy member issues
        /// the request ids used by the send and answer paths, and it records approval decisions and
        /// stop requests.
        /// </summary>
        private readonly UI.ChatController _chatController;
        /// <summary>
        /// Display store taken from the plugin. User messages are added here before they are sent,
        /// and RefreshFromDisplay rebuilds the chat from it when the WebView becomes ready.
        /// </summary>
        private readonly Server.DisplayStore _display;
        private readonly UI.ImageAttachments _imageAttachments;
        /// <summary>
        /// The two TabPage fields are kept only so OnTabChanged can tell which page became selected
        /// and refresh the matching tab.
        /// </summary>
        private readonly UsageTab _usageTab;
        private readonly TabPage _usageTabPage;
        private readonly SettingsTab _settingsTab;
        private readonly TabPage _settingsTabPage;
        /// <summary>
        /// Set once, at the very start of Dispose. Watchdog ticks, selection events and the
        /// voice-enabled callback check it so they do nothing on a disposed panel.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Allows exactly one silent token refresh and reconnect per run of AUTH_FAILED rejections.
        /// It is cleared by a successful connection and when the welcome screen is finally shown.
        /// </summary>
        private bool _authRetryAttempted;
        private readonly UITimer _layoutWatchdog;
        /// <summary>
        /// Eto's UITimer interval is measured in seconds, so the layout watchdog fires once per
        /// second for the life of the panel.
        /// </summary>
        private const int LayoutWatchdogIntervalSeconds = 1;
        // Vertical space the tab strip occupies above the embedded WebView. Subtracting the
        // allowance keeps the page anchored to the tab content's bottom edge.
        private const int LayoutTabStripAllowance = 48;

        // WebView controls must be touched on their creator thread. Cached here so other threads
        // can route control access through Eto's async dispatch instead.
        private readonly int _uiThreadId = Environment.CurrentManagedThreadId;

        /// <summary>
        /// Construction order matters. The WebView host and messenger come first because the
        /// command channel, chat controller, image attachments and settings tab all take the
        /// messenger. The plugin's Display, AgentBusy and CorePlatformApi must already exist,
        /// otherwise an InvalidOperationException is thrown.
        /// </summary>
        public DalnoRelPanel(uint documentSerialNumber)
        {
            // Registers with the plugin before anything else. UnregisterPanel in Dispose is the
            // matching call.
            DalnoRelPlugin.Instance?.RegisterPanel(this);
            // Records the loaded Eto assembly version once per panel creation, which helps when
            // reading logs from different hosts.
            Server.Log.Info($"Eto runtime: {typeof(Eto.Forms.Application).Assembly.GetName().Version}");

            _webViewHost = new UI.WebViewHost();
            // Eto may re-layout the cached WebView while this tab is detached, freezing its bounds
            // in a 0-sized layout rect. The watchdog re-sizes the hosted view to the panel
            // content (see CheckEmbeddedWebViewLayout).
            _layoutWatchdog = new UITimer { Interval = LayoutWatchdogIntervalSeconds };
            // The watchdog is started immediately, before the tab control exists.
            // CheckEmbeddedWebViewLayout returns early while Content is null or zero-sized, so
            // early ticks are harmless.
            _layoutWatchdog.Elapsed += OnLayoutWatchdogElapsed;
            _layoutWatchdog.Start();
            // The messenger gets five hooks: a script runner into the WebView, a timer adapter, a
            // UI-thread test that compares with the id captured at field initialisation, a
            // dispatcher that queues work onto Eto's UI thread, and LogBridge for its own
            // anomalies.
            _messenger = new UI.HostMessenger(
                script => _webViewHost.WebView.ExecuteScriptAsync(script),
                new EtoTimerAdapter(),
                () => Environment.CurrentManagedThreadId == _uiThreadId,
                action => Eto.Forms.Application.Instance.AsyncInvoke(action),
                log: LogBridge);
            // The channel is built over the same host and messenger. Subscribing here means every
            // command passes through HandleWebViewCommand.
            _commandChannel = new UI.CommandChannel(_webViewHost, _messenger);
            _commandChannel.CommandReceived += HandleWebViewCommand;
            // Display and AgentBusy come from the plugin's composition root. A panel built before
            // the root is ready fails here rather than running with missing collaborators.
            _display = DalnoRelPlugin.Instance?.Display
                ?? throw new InvalidOperationException("Panel created before plugin composition root initialized");
            var ab = DalnoRelPlugin.Instance?.AgentBusy
                ?? throw new InvalidOperationException("Panel created before plugin composition root initialized");
            _chatController = new UI.ChatController(_messenger, _display, ab);
            // Snapshot requests from the chat controller are routed to TurnSnapshotSender by
            // trigger type in OnSnapshotRequested.
            _chatController.SnapshotRequested += OnSnapshotRequested;
            _imageAttachments = new UI.ImageAttachments(_messenger, this);
            // Both tab builders also require CorePlatformApi on the plugin and throw the same
            // InvalidOperationException when it is missing.
            _usageTab = BuildUsageTab();
            _settingsTab = BuildSettingsTab(_messenger);

            // Ready is hooked only after every collaborator exists, because OnWebViewReady uses
            // the messenger, chat controller and settings tab.
            _webViewHost.Ready += OnWebViewReady;

            var tabControl = new TabControl();
            tabControl.Pages.Add(new TabPage { Text = "Chat", Content = _webViewHost.WebView });
            _usageTabPage = new TabPage { Text = "Usage", Content = _usageTab.Content };
            tabControl.Pages.Add(_usageTabPage);
            _settingsTabPage = new TabPage { Text = "Settings", Content = _settingsTab.Content };
            tabControl.Pages.Add(_settingsTabPage);
            // Selecting a page triggers a refresh of Usage or Settings. The Chat page needs none
            // because it is kept current by messenger posts.
            tabControl.SelectedIndexChanged += OnTabChanged;
            Content = tabControl;

            // Selection changes in any document push the toolbar chip state. Opening, switching or
            // closing a document drops the captured selection snapshot.
            RhinoDoc.SelectObjects += OnSelectionChanged;
            RhinoDoc.DeselectObjects += OnSelectionChanged;
            RhinoDoc.DeselectAllObjects += OnDeselectAll;
            RhinoDoc.EndOpenDocument += OnDocumentReset;
            RhinoDoc.ActiveDocumentChanged += OnDocumentReset;
            RhinoDoc.CloseDocument += OnDocumentReset;

            // Subscribe to the plugin-level connection. Panel can reload (Rhino moves the panel
            // to a different dock position), so subscription lives on the panel rather than the
            // connection — the connection outlives any individual panel.
            var conn = DalnoRelPlugin.Instance?.ServerConnection;
            // Without a connection the panel still builds, but it receives no server messages,
            // state changes, update notices or batch events.
            if (conn != null)
            {
                conn.MessageReceived += _chatController.OnServerMessage;
                conn.StateChanged += OnConnectionStateChanged;
                conn.UpdateRequired += OnUpdateRequired;

                // Batch op start and completion feed the chat controller directly. Flush requests
                // and batch termination are handled on this panel.
                var executor = conn.BatchExecutor;
                executor.OpStarted += _chatController.OnBatchOpStarted;
                executor.OpCompleted += _chatController.OnBatchOpCompleted;
                executor.RequestFlush += OnRequestFlush;
                executor.BatchTerminated += OnBatchTerminatedRefreshCplane;
            }

            var authManager = DalnoRelPlugin.Instance?.AuthManager;
            // Auth changes drive the auth screen and the account section of the settings tab
            // through OnAuthStateChanged.
            if (authManager != null)
            {
                authManager.AuthStateChanged += OnAuthStateChanged;
            }

            Server.Log.Info("DalnoRel panel created");
        }

        /// <summary>
        /// MarkReady is called before anything else is posted. The chat is then rebuilt from the
        /// display store, the toolbar chip, auth screen and connection banner are restored from
        /// live state, and one FlushNow sends them together.
        /// </summary>
        private void OnWebViewReady()
        {
            _messenger.MarkReady();
            _chatController.RefreshFromDisplay();
            // Rhino's SelectObjects / DeselectObjects handlers couldn't push while the WebView
            // was loading. Re-push the state now that the WebView is listening, so a selection
            // that happened during WebView construction shows up on the chip.
            var ready = RhinoDoc.ActiveDoc;
            // Selection events that fired while the WebView was still loading would otherwise
            // leave the chip out of date until the next selection change.
            if (ready is not null) PushToolbarState(ready);

            var authManager = DalnoRelPlugin.Instance?.AuthManager;
            var conn = DalnoRelPlugin.Instance?.ServerConnection;
            // The auth screen is restored only when an auth manager exists. RestoreConnectionUi
            // handles a null connection itself.
            if (authManager != null) RestoreAuthScreen(authManager);
            RestoreConnectionUi(conn, authManager);

            _messenger.FlushNow();
        }

        private void OnLayoutWatchdogElapsed(object? sender, EventArgs e) => CheckEmbeddedWebViewLayout();

        /// <summary>
        /// Re-asserts the WebView size from the panel content on every watchdog tick. It does
        /// nothing after disposal, before Content is set, or while the content has no area.
        /// </summary>
        private void CheckEmbeddedWebViewLayout()
        {
            if (_disposed) return;
            var webView = _webViewHost.WebView;
            var panelContent = Content;
            if (panelContent == null) return;
            var panelWidth = panelContent.Width;
            var panelHeight = panelContent.Height;
            // Skip while the panel is hidden or collapsed to nothing; there is no visible
            // viewport to track yet.
            if (panelWidth <= 0 || panelHeight <= 0) return;
            // Example: a 400 by 600 content area gives a 400 by 552 WebView. A content height of
            // 30 would go negative after the 48-pixel allowance, so Math.Max clamps it to 1.
            var contentHeight = Math.Max(1, panelHeight - LayoutTabStripAllowance);
            // Drive size directly: a remembered layout rect can leave the actual viewport
            // collapsed, so re-assert the WebView's size after a host layout pass.
            webView.Size = new Eto.Drawing.Size(panelWidth, contentHeight);
        }

        /// <summary>
        /// Maps the current auth state to a screen name through AuthScreenMap. The account section
        /// is filled only for an authenticated user.
        /// </summary>
        private void RestoreAuthScreen(Server.AuthManager authManager)
        {
            _messenger.Post(UI.HostMessages.ShowAuthScreen(UI.AuthScreenMap.ForState(authManager.State)));
            if (authManager.State == Server.AuthState.Authenticated) _settingsTab.UpdateAccountSection(authManager);
        }

        /// <summary>
        /// Rebuilds the banner or auth screen for a page that loads after the connection state is
        /// already set, following OnConnectionStateChanged. A connected connection goes straight to
        /// ApplyConnectedUiState, which also applies any required-update state.
        /// </summary>
        private void RestoreConnectionUi(Server.ServerConnection? conn, Server.AuthManager? authManager)
        {
            if (conn == null) return;
            if (conn.IsConnected)
            {
                ApplyConnectedUiState(conn);
                return;
            }

            // Case order matters. The AUTH_FAILED guard must precede the general
            // rejected-with-code case. A rejected state with a null code, and kinds with no case
            // here such as Displaced or BusyElsewhere, fall to default, which shows a connecting
            // banner only for an authenticated user and otherwise posts nothing.
            switch (conn.State.Kind)
            {
                case Server.ConnectionStateKind.PendingActivation:
                    _messenger.Post(UI.HostMessages.HideConnectionStatus());
                    _messenger.Post(UI.HostMessages.ShowAuthScreen("not_activated"));
                    break;
                case Server.ConnectionStateKind.Reconnecting:
                    _messenger.Post(UI.HostMessages.ShowConnectionStatus(conn.State.Message ?? "Reconnecting…"));
                    break;
                case Server.ConnectionStateKind.RateLimited:
                    _messenger.Post(UI.HostMessages.ShowConnectionStatus(conn.State.Message ?? "Too many sign-in attempts — retrying…"));
                    break;
                case Server.ConnectionStateKind.Rejected when conn.State.Code == "AUTH_FAILED":
                    _messenger.Post(UI.HostMessages.ShowAuthScreen("welcome"));
                    break;
                case Server.ConnectionStateKind.Rejected when conn.State.Code is not null:
                    _messenger.Post(UI.HostMessages.ShowConnectionStatus("Connection rejected — click to reconnect"));
                    break;
                default:
                    if (authManager?.State == Server.AuthState.Authenticated)
                    {
                        _messenger.Post(UI.HostMessages.ShowConnectionStatus("Connecting to server..."));
                    }
                    break;
            }
        }

        /// <summary>
        /// Central dispatcher for page commands. Each command name maps to one handler. Names not
        /// listed here are offered to HandleViewportZoomCommand, and only then logged as unrouted
        /// with the command name alone.
        /// </summary>
        private void HandleWebViewCommand(string cmd, JsonElement doc)
        {
            // The update-required gate runs before routing, so a blocked command reaches no
            // handler at all.
            if (BlockInputWhenUpdateRequired(cmd)) return;

            switch (cmd)
            {
                case "send_message":
                    HandleSendMessage(doc);
                    break;

                case "answer_question":
                    HandleAnswerQuestion(doc);
                    break;

                case "resolve_approval":
                    HandleResolveApproval(doc);
                    break;

                case "stop":
                    HandleStop();
                    break;

                case "new_chat":
                    HandleNewChat();
                    break;

                case "compact_context":
                    HandleCompactContext();
                    break;

                case "capture_viewport":
                    _imageAttachments.CaptureViewport();
                    break;

                case "request_selected_objects":
                    HandleRequestSelectedObjects();
                    break;

                case "request_reference_index":
                    HandleRequestReferenceIndex();
                    break;

                case "open_image_picker":
                    _imageAttachments.OpenImagePicker();
                    break;

                case "remove_image":
                    HandleRemoveImage(doc);
                    break;

                case "paste_image_from_clipboard":
                    _imageAttachments.PasteFromClipboard();
                    break;

                case "attach_image":
                    HandleAttachImage(doc);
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

                case "resolve_entities":
                    HandleResolveEntities(doc);
                    break;

                case "voice_audio":
                    HandleVoiceAudio(doc);
                    break;

                case "retry_connection":
                    // Both retry_connection and check_activation end in ServerConnection.Retry.
                    // With no plugin instance or connection they do nothing.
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

                case "js_error":
                    HandleJsError(doc);
                    break;

                default:
                    // Only the name of an unknown command is logged; its payload is never written.
                    if (!HandleViewportZoomCommand(cmd, doc))
                        Server.Log.Warn(new Server.PluginLogEvent("WEBVIEW_COMMAND_UNROUTED",
                            new Dictionary<string, object?> { ["command_type"] = cmd }));
                    break;
            }
        }

        /// <summary>
        /// Returns true when the command must be dropped. UserInputGate.OutcomeFor decides from the
        /// command name and the connection's IsUpdateRequired flag. A blocked outcome may also log
        /// an event, show the update screen or send a voice error code, and everything posted is
        /// flushed at once. With no connection nothing is blocked.
        /// </summary>
        private bool BlockInputWhenUpdateRequired(string cmd)
        {
            var conn = DalnoRelPlugin.Instance?.ServerConnection;
            if (conn is null) return false;
            var outcome = UI.UserInputGate.OutcomeFor(cmd, conn.IsUpdateRequired);
            if (!outcome.IsBlocked) return false;
            if (outcome.LogEvent is not null) Server.Log.Warn(outcome.LogEvent);
            if (outcome.ShowUpdateScreen) ApplyUpdateRequiredUi(conn.RequiredPluginVersion);
            if (outcome.VoiceErrorCode is not null)
                _messenger.Post(UI.HostMessages.SetVoiceError(outcome.VoiceErrorCode, "Plugin update required"));
            _messenger.FlushNow();
            return true;
        }

        /// <summary>
        /// Returns whether the command was one of the three zoom commands, which lets the main
        /// switch tell handled from unrouted.
        /// </summary>
        private bool HandleViewportZoomCommand(string cmd, JsonElement doc)
        {
            switch (cmd)
            {
                case "zoom_to_objects":
                    HandleZoomToObjects(doc);
                    return true;

                case "zoom_to_layer":
                    HandleZoomToLayer(doc);
                    return true;

                case "zoom_to_block_definition":
                    HandleZoomToBlockDefinition(doc);
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Sends a user chat turn. It validates connection and content, records the message for
        /// display, captures scene state, takes a busy request id, and sends chat/user_message with
        /// a failure callback keyed to that id.
        /// </summary>
        private void HandleSendMessage(JsonElement doc)
        {
            // Text is trimmed, so input made only of whitespace counts as empty. A missing
            // property or a JSON null gives null.
            string? text = doc.TryGetProperty("text", out var te) ? te.GetString()?.Trim() : null;
            var conn = DalnoRelPlugin.Instance?.ServerConnection;
            // The connection check runs before DrainPending, so a send while disconnected leaves
            // the attachment list untouched.
            if (conn == null || !conn.IsConnected)
            {
                _messenger.Post(UI.HostMessages.ShowToast("Not connected to server", "error"));
                return;
            }

            var pending = _imageAttachments.DrainPending();
            // A send needs either text or at least one image. With neither, nothing is stored,
            // captured or sent.
            if (string.IsNullOrEmpty(text) && pending.Count == 0) return;

            // Omit the images field when empty so the field stays absent on the wire.
            List<string>? images = pending.Count > 0 ? pending : null;

            // A missing or null mode defaults to agent, and the same value goes into the payload.
            var mode = doc.TryGetProperty("mode", out var mo) ? (mo.GetString() ?? "agent") : "agent";
            var references = ParseReferences(doc);

            // The message is recorded locally before the send, and the failure path does not
            // remove it.
            StoreDisplay(new Dictionary<string, object>
            {
                ["type"] = "user_message",
                ["text"] = text ?? "",
                ["references"] = references,
                ["images"] = images,
            });

            // The steps below capture scene state as it was when the message was sent: the
            // selection snapshot, viewport state and CPlane chip, the scene index rebuild, and
            // finally document context.
            var activeDoc = RhinoDoc.ActiveDoc;
            CaptureSelectionSnapshot(activeDoc);

            var viewportState = activeDoc is not null
                ? UI.CPlaneHelper.CaptureViewportState(activeDoc)
                : null;

            // Push the freshly-resolved CPlane chip alongside the outgoing message.
            if (activeDoc is not null) UI.CPlaneHelper.PushChipUpdate(_messenger, activeDoc);

            // Content-Hash Sync: bind the object-ID→hash projection to this conversational turn's scene.
            conn.RebuildSceneIndexForUserMessage(Server.UserMessageTrigger.Message);

            // Capture even when activeDoc is null; the context is then simply left unset.
            var documentContext = CaptureDocumentContext(conn, activeDoc);

            // The conversation is marked active and a request id is taken from Busy just before
            // sending. The same id goes in the payload and is passed to OnUserMessageSendFailed,
            // so only this request's busy state is failed.
            conn.SetConversationActive(true);
            string requestId = _chatController.Busy.Begin();
            var sendTask = conn.SendNotificationAsync("chat/user_message", new Server.Models.UserMessagePayload
            {
                Content = text ?? "",
                Images = images,
                References = references,
                Mode = mode,
                ViewportState = viewportState,
                RequestId = requestId,
                DocumentContext = documentContext,
            });
            // The callback runs only when the send task reports non-delivery. A successful send
            // needs no further handling here.
            Server.SendOutcome.OnNotDelivered(sendTask, () => OnUserMessageSendFailed(requestId));
        }

        /// <summary>
        /// Logs only the request id, fails the matching busy request, and posts the toast through
        /// AsyncInvoke so the post runs on the UI thread whichever thread reported the failure.
        /// </summary>
        private void OnUserMessageSendFailed(string requestId)
        {
            Server.Log.Warn(new Server.PluginLogEvent("USER_MESSAGE_SEND_FAILED", new Dictionary<string, object?>
            {
                ["request_id"] = requestId,
            }));
            _chatController.Busy.SendFailed(requestId);
            Eto.Forms.Application.Instance.AsyncInvoke(
                () => _messenger.Post(UI.HostMessages.ShowToast("Not connected to server", "error")));
        }

        /// <summary>
        /// Same steps as the user-message failure path, under its own log event code, so the two
        /// kinds of failed send can be told apart.
        /// </summary>
        private void OnAnswerQuestionSendFailed(string requestId)
        {
            Server.Log.Warn(new Server.PluginLogEvent("ANSWER_QUESTION_SEND_FAILED", new Dictionary<string, object?>
            {
                ["request_id"] = requestId,
            }));
            _chatController.Busy.SendFailed(requestId);
            Eto.Forms.Application.Instance.AsyncInvoke(
                () => _messenger.Post(UI.HostMessages.ShowToast("Not connected to server", "error")));
        }

        // Document context is captured only when a document is active; returning null here
        // (no active doc) just leaves the field unset.
        private static Server.Models.DocumentContext? CaptureDocumentContext(Server.ServerConnection conn, RhinoDoc? activeDoc)
            => activeDoc is not null ? conn.CaptureDocumentContext() : null;

        /// <summary>
        /// Returns null when references is absent or not an array, which leaves the field unset.
        /// Otherwise ReferenceParser builds the list and reports how many entries it could not
        /// match.
        /// </summary>
        private static List<Server.Models.UserReference>? ParseReferences(JsonElement doc)
        {
            if (!doc.TryGetProperty("references", out var refsEl) || refsEl.ValueKind != JsonValueKind.Array)
                return null;

            // Entries that cannot be matched are counted and logged as a single warning with the
            // count. The parsed references are still returned and sent.
            var references = UI.ReferenceParser.Parse(refsEl, out var unmatched);
            if (unmatched > 0)
            {
                Server.Log.Warn(new Server.PluginLogEvent("LAYER_REFERENCE_BOUNDARY_REJECTED", new Dictionary<string, object?>
                {
                    ["boundary_type"] = "ui_to_plugin",
                    ["issue_count"] = unmatched,
                }));
            }
            return references;
        }

        /// <summary>
        /// Stores the ids of the currently selected objects together with the active document's id.
        /// With no active document the store is cleared, so a later turn cannot use ids from a
        /// document that is no longer active.
        /// </summary>
        private static void CaptureSelectionSnapshot(RhinoDoc? activeDoc)
        {
            if (activeDoc is null) { Server.SelectionSnapshotStore.Clear(); return; }

            // The two false arguments leave lights and grips out of the snapshot.
            var ids = activeDoc.Objects.GetSelectedObjects(false, false).Select(o => o.Id).ToList();
            Server.SelectionSnapshotStore.Capture(ids, Server.DocumentIdentity.GetDocumentId(activeDoc));
            Server.Log.Debug(new Server.PluginLogEvent("SELECTION_SNAPSHOT_CAPTURED", new Dictionary<string, object?>
            {
                ["count"] = ids.Count,
            }));
        }

        // Selection snapshot is scoped to the active document; a new/switched document leaves
        // the previously captured ids dangling, so drop them at the channel reset point.
        private static void OnDocumentReset(object? sender, DocumentEventArgs e)
        {
            // Fires for document open, active-document switch and close alike. All three leave
            // earlier ids meaningless.
            Server.SelectionSnapshotStore.Clear();
        }

        // Any batch termination (finish / halt / error) may have changed the active CPlane, so
        // re-resolve it from live Rhino and push the refreshed chip.
        private void OnBatchTerminatedRefreshCplane(Server.BatchTerminalStatus _)
        {
            // With no active document there is no CPlane to resolve, so nothing is pushed.
            var doc = RhinoDoc.ActiveDoc;
            if (doc is not null) UI.CPlaneHelper.PushChipUpdate(_messenger, doc);
        }

        /// <summary>
        /// Relays the user's answers to a question tool call. It logs receipt first, then requires
        /// a connection, a tool_call_id and an answers array, in that order, before sending
        /// chat/answer_question with a busy request id.
        /// </summary>
        private void HandleAnswerQuestion(JsonElement doc)
        {
            // A non-string tool_call_id is treated the same as a missing one.
            var toolCallId = doc.TryGetProperty("tool_call_id", out var tcEl) && tcEl.ValueKind == JsonValueKind.String
                ? tcEl.GetString() : null;
            var hasAnswers = doc.TryGetProperty("answers", out var answersEl) && answersEl.ValueKind == JsonValueKind.Array;
            var answersLen = hasAnswers ? answersEl.GetArrayLength() : 0;
            // tool_call_id is operational, not biographical — safe to log.
            Server.Log.Info(new Server.PluginLogEvent("ANSWER_QUESTION_RECEIVED", new Dictionary<string, object?>
            {
                ["tool_call_id"] = toolCallId ?? "absent",
                ["answers_length"] = answersLen,
            }));
            var conn = DalnoRelPlugin.Instance?.ServerConnection;
            // The not-connected check comes after the receipt log, so an answer given while
            // offline still leaves a trace of its tool call id.
            if (conn == null || !conn.IsConnected)
            {
                Server.Log.Warn(new Server.PluginLogEvent("ANSWER_QUESTION_NOT_CONNECTED"));
                _messenger.Post(UI.HostMessages.ShowToast("Not connected to server", "error"));
                return;
            }

            if (string.IsNullOrEmpty(toolCallId))
            {
                Server.Log.Warn(new Server.PluginLogEvent("ANSWER_QUESTION_MISSING_TOOL_CALL_ID"));
                return;
            }

            // An answers array that is present but empty passes this check and is sent with zero
            // items.
            if (!hasAnswers)
            {
                Server.Log.Warn(new Server.PluginLogEvent("ANSWER_QUESTION_MISSING_ANSWERS", new Dictionary<string, object?>
                {
                    ["tool_call_id"] = toolCallId,
                }));
                return;
            }

            // Items without a numeric question_index are dropped rather than failing the whole
            // reply. The logged answer_count is taken after that filter.
            var answers = answersEl.EnumerateArray()
                .Select(ParseAnswerQuestionItem)
                .Where(a => a != null)
                .Select(a => a!)
                .ToList();

            Server.Log.Info(new Server.PluginLogEvent("ANSWER_QUESTION_RELAYING", new Dictionary<string, object?>
            {
                ["tool_call_id"] = toolCallId,
                ["answer_count"] = answers.Count,
            }));

            // Content-Hash Sync: refresh the scene projection ahead of the reply send, same as
            // the user-message path.
            conn.RebuildSceneIndexForUserMessage(Server.UserMessageTrigger.AskAnswer);
            var documentContext = CaptureDocumentContext(conn, RhinoDoc.ActiveDoc);

            // Unlike HandleSendMessage, this path neither marks the conversation active nor
            // captures the selection snapshot or viewport state. It only rebuilds the scene index
            // and captures document context.
            string requestId = _chatController.Busy.Begin();
            var sendTask = conn.SendNotificationAsync("chat/answer_question", new Server.Models.AnswerQuestionPayload
            {
                ToolCallId = toolCallId,
                Answers = answers,
                RequestId = requestId,
                DocumentContext = documentContext,
            });
            Server.SendOutcome.OnNotDelivered(sendTask, () => OnAnswerQuestionSendFailed(requestId));
        }

        /// <summary>
        /// Parses one answer object, or returns null when question_index is missing or not a
        /// number. Every other field is optional and stays null or false when absent or of the
        /// wrong JSON kind.
        /// </summary>
        private static Server.Models.AnswerQuestionItem? ParseAnswerQuestionItem(JsonElement el)
        {
            if (!el.TryGetProperty("question_index", out var qiEl) || qiEl.ValueKind != JsonValueKind.Number)
                return null;

            // Only the JSON literal true counts as skipped. A string such as "true" or a number
            // gives false.
            var skipped = el.TryGetProperty("skipped", out var skipEl) && skipEl.ValueKind == JsonValueKind.True;

            List<string>? selectedLabels = null;
            if (el.TryGetProperty("selected_labels", out var slEl) && slEl.ValueKind == JsonValueKind.Array)
            {
                // Null and empty labels are removed, so ["A", "", "B"] becomes ["A", "B"].
                selectedLabels = slEl.EnumerateArray()
                    .Select(x => x.GetString())
                    .Where(x => !string.IsNullOrEmpty(x))
                    .Select(x => x!)
                    .ToList();
            }

            var customText = el.TryGetProperty("custom_text", out var ctEl) && ctEl.ValueKind == JsonValueKind.String
                ? ctEl.GetString() : null;

            List<Server.Models.UserReference>? references = null;
            if (el.TryGetProperty("references", out var refsEl) && refsEl.ValueKind == JsonValueKind.Array)
            {
                // Unmatched references inside an answer are dropped silently, unlike the top-level
                // message path, which logs a count.
                references = UI.ReferenceParser.Parse(refsEl, out _);
            }

            return new Server.Models.AnswerQuestionItem
            {
                QuestionIndex = qiEl.GetInt32(),
                Skipped = skipped,
                SelectedLabels = selectedLabels,
                CustomText = customText,
                References = references,
            };
        }

        /// <summary>
        /// Sends an approval decision. Both approval_id and decision must be non-empty strings. The
        /// decision is recorded on Busy before the notification is sent.
        /// </summary>
        private void HandleResolveApproval(JsonElement doc)
        {
            var approvalId = doc.TryGetProperty("approval_id", out var aidEl) && aidEl.ValueKind == JsonValueKind.String
                ? aidEl.GetString() : null;
            var decision = doc.TryGetProperty("decision", out var decEl) && decEl.ValueKind == JsonValueKind.String
                ? decEl.GetString() : null;

            // approval_id is operational; decision (approve/reject) is the user's call — also
            // safe (not biography, not payload).
            Server.Log.Info(new Server.PluginLogEvent("RESOLVE_APPROVAL_RECEIVED", new Dictionary<string, object?>
            {
                ["approval_id"] = approvalId ?? "absent",
                ["decision"] = decision ?? "absent",
            }));

            var conn = DalnoRelPlugin.Instance?.ServerConnection;
            if (conn == null || !conn.IsConnected)
            {
                Server.Log.Warn(new Server.PluginLogEvent("RESOLVE_APPROVAL_NOT_CONNECTED"));
                _messenger.Post(UI.HostMessages.ShowToast("Not connected to server", "error"));
                return;
            }

            // The missing-fields log records whether a decision was present, not its value.
            if (string.IsNullOrEmpty(approvalId) || string.IsNullOrEmpty(decision))
            {
                Server.Log.Warn(new Server.PluginLogEvent("RESOLVE_APPROVAL_MISSING_FIELDS", new Dictionary<string, object?>
                {
                    ["approval_id"] = approvalId ?? "absent",
                    ["has_decision"] = !string.IsNullOrEmpty(decision),
                }));
                return;
            }

            // If the later send fails, only a warning is logged; the decision recorded here and
            // the page stay as they are.
            _chatController.Busy.RecordApprovalDecision(approvalId, decision);

            var sendTask = conn.SendNotificationAsync("chat/approval_response", new Server.Models.ApprovalResponsePayload
            {
                ApprovalId = approvalId,
                Decision = decision,
            });
            Server.SendOutcome.OnNotDelivered(sendTask, () =>
                Server.Log.Warn(new Server.PluginLogEvent("RESOLVE_APPROVAL_SEND_FAILED")));
        }

        /// <summary>
        /// Busy.StopRequested runs even when there is no connection, so the local stop state
        /// changes whether or not an abort went out.
        /// </summary>
        private void HandleStop()
        {
            var conn = DalnoRelPlugin.Instance?.ServerConnection;
            // The abort is fire-and-forget: its task is discarded with no delivery check.
            conn?.SendNotificationAsync("agent/abort", new { });
            _chatController.Busy.StopRequested();
        }

        /// <summary>
        /// Without a connection nothing happens, including the local clearing. Otherwise the
        /// conversation is marked inactive and a reset is sent, then the chat controller state and
        /// pending images are cleared locally.
        /// </summary>
        private void HandleNewChat()
        {
            var conn = DalnoRelPlugin.Instance?.ServerConnection;
            if (conn == null) return;

            conn.SetConversationActive(false);
            conn.SendNotificationAsync("chat/reset", new { });

            _chatController.ClearState();
            _imageAttachments.Clear();
        }

        /// <summary>
        /// Fire-and-forget request for the server to compact the conversation context. Nothing
        /// changes locally.
        /// </summary>
        private static void HandleCompactContext()
        {
            var conn = DalnoRelPlugin.Instance?.ServerConnection;
            if (conn == null) return;

            conn.SendNotificationAsync("chat/compact", new { });
        }

        /// <summary>
        /// Starts the auth manager's login flow. Its result comes back through AuthStateChanged and
        /// OnAuthStateChanged.
        /// </summary>
        private static void HandleLogin()
        {
            var auth = DalnoRelPlugin.Instance?.AuthManager;
            if (auth == null) return;

            auth.StartLogin();
        }

        private static void HandleCancelLogin()
        {
            var auth = DalnoRelPlugin.Instance?.AuthManager;
            auth?.CancelLogin();
        }

        private static void HandleCheckActivation()
        {
            DalnoRelPlugin.Instance?.ServerConnection?.Retry();
        }

        /// <summary>
        /// Passes null when image_base64 is absent or not a string. ImageAttachments decides what
        /// to do with that.
        /// </summary>
        private void HandleAttachImage(JsonElement doc)
        {
            var b64 = doc.TryGetProperty("image_base64", out var b64El) && b64El.ValueKind == JsonValueKind.String
                ? b64El.GetString() : null;
            _imageAttachments.AttachFromWebView(b64);
        }

        /// <summary>
        /// The index is ignored unless it is a JSON number. Range checking is left to
        /// ImageAttachments.RemoveAt.
        /// </summary>
        private void HandleRemoveImage(JsonElement doc)
        {
            if (!doc.TryGetProperty("index", out var indexEl)) return;
            if (indexEl.ValueKind != JsonValueKind.Number) return;
            _imageAttachments.RemoveAt(indexEl.GetInt32());
        }

        /// <summary>
        /// Sends the page a description of every selected object: id, name (null when empty),
        /// object type, layer id and full path, and block definition name for block instances. An
        /// empty selection produces a warning toast instead.
        /// </summary>
        private void HandleRequestSelectedObjects()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            var selected = doc.Objects.GetSelectedObjects(false, false).ToArray();
            if (selected.Length == 0)
            {
                _messenger.Post(UI.HostMessages.ShowToast("No objects selected", "warning"));
                return;
            }

            var entries = selected.Select(obj =>
            {
                bool isInstance = obj is InstanceObject;
                string? blockName = isInstance
                    ? ((InstanceObject)obj).InstanceDefinition?.Name
                    : null;
                // Each object's layer is looked up by the object's layer index in the same
                // document.
                var layer = doc.Layers[obj.Attributes.LayerIndex];
                return (object)new Dictionary<string, object?>
                {
                    ["id"] = obj.Id.ToString(),
                    ["name"] = string.IsNullOrEmpty(obj.Name) ? null : obj.Name,
                    ["type"] = obj.ObjectType.ToString(),
                    ["layer_id"] = layer.Id.ToString(),
                    ["layer_path"] = layer.FullPath,
                    ["is_block_instance"] = isInstance,
                    ["block_definition_name"] = blockName,
                };
            }).ToArray();

            _messenger.Post(UI.HostMessages.OnSelectedObjects(entries));
        }

        /// <summary>
        /// Builds the data for the reference completer: live layers with colour and state,
        /// per-layer object counts, named objects up to the cap, and block definition names. It
        /// then assembles the index off the UI thread.
        /// </summary>
        private void HandleRequestReferenceIndex()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            // Rhino model calls stay on this thread; the payload assembly is neutral and runs off it.
            int currentLayerIndex = doc.Layers.CurrentLayerIndex;
            var layerSnapshots = doc.Layers
                .Where(l => !l.IsDeleted)
                .Select(l =>
                {
                    var id = l.Id.ToString();
                    var fullPath = l.FullPath;
                    var name = l.Name;
                    // The colour is written as #RRGGBB in upper-case hex; a layer colour of R=255,
                    // G=128, B=0 gives "#FF8000". The last flag marks the current layer.
                    return new DalnoRel.Server.Ops.ReferenceLayerSnapshot(
                        id, fullPath, name, $"#{l.Color.R:X2}{l.Color.G:X2}{l.Color.B:X2}",
                        l.IsVisible, l.IsLocked, l.Index == currentLayerIndex, l.Index);
                })
                .ToList();

            var layerObjectCounts = new Dictionary<int, int>();
            var objectSnapshots = new List<DalnoRel.Server.Ops.ReferenceObjectSnapshot>();
            foreach (var obj in doc.Objects)
            {
                if (obj.IsDeleted) continue;
                int layerIdx = obj.Attributes.LayerIndex;
                // Per-layer counts include unnamed objects and keep counting past the cap. Only
                // the named-object list stops at MaxReferenceIndexObjects.
                layerObjectCounts[layerIdx] = layerObjectCounts.TryGetValue(layerIdx, out var cnt) ? cnt + 1 : 1;
                if (string.IsNullOrEmpty(obj.Name) || objectSnapshots.Count >= MaxReferenceIndexObjects) continue;
                bool isInst = obj is InstanceObject;
                string? blockDef = isInst ? ((InstanceObject)obj).InstanceDefinition?.Name : null;
                var layer = doc.Layers[layerIdx];
                objectSnapshots.Add(new DalnoRel.Server.Ops.ReferenceObjectSnapshot(
                    obj.Id.ToString(), obj.Name!, obj.ObjectType.ToString(),
                    layer.Id.ToString(), layer.FullPath,
                    obj.Attributes.Visible, obj.IsLocked, isInst, blockDef));
            }

            // Deleted definitions and definitions with empty names are left out of the name list.
            var blockDefinitionNames = doc.InstanceDefinitions
                .Where(def => !def.IsDeleted && !string.IsNullOrEmpty(def.Name))
                .Select(def => def.Name)!
                .ToList<string>();

            // The task is not awaited. A failure is logged with only the exception type name, and
            // the page is not told.
            _ = Task.Run(() =>
            {
                try
                {
                    var index = DalnoRel.Server.Ops.ReferenceIndexAssembler.Assemble(
                        layerSnapshots, layerObjectCounts, objectSnapshots, blockDefinitionNames);
                    Eto.Forms.Application.Instance.AsyncInvoke(() =>
                        _messenger.Post(UI.HostMessages.UpdateReferenceIndex(index)));
                }
                catch (Exception ex)
                {
                    Server.Log.Warn(new Server.PluginLogEvent("REFERENCE_INDEX_ASSEMBLY_FAILED", new Dictionary<string, object?>
                    {
                        ["exception_type"] = ex.GetType().Name,
                    }));
                }
            });
        }

        /// <summary>
        /// Replaces the current selection with the objects whose ids are listed. Ids that do not
        /// parse are skipped without being counted; ids that parse but match no object count as
        /// missing.
        /// </summary>
        private void HandleSelectObjectsInViewport(JsonElement doc)
        {
            if (!doc.TryGetProperty("ids", out var idsEl) || idsEl.ValueKind != JsonValueKind.Array) return;
            var rhinoDoc = RhinoDoc.ActiveDoc;
            if (rhinoDoc == null) return;

            // The existing selection is cleared before any id is checked, so a request whose ids
            // all fail still leaves nothing selected.
            rhinoDoc.Objects.UnselectAll();
            int selected = 0, missing = 0;
            foreach (var idEl in idsEl.EnumerateArray())
            {
                var idStr = idEl.GetString();
                if (idStr == null || !Guid.TryParse(idStr, out var guid)) continue;
                var obj = rhinoDoc.Objects.FindId(guid);
                if (obj is not null)
                {
                    obj.Select(true);
                    selected++;
                }
                else
                {
                    missing++;
                }
            }
            rhinoDoc.Views.Redraw();

            // Example: 3 found and 2 missing gives "3 related objects selected (2 more no longer
            // in the scene)". If every id was unparseable, both counts are zero and no toast is
            // shown.
            if (selected > 0 && missing > 0)
                _messenger.Post(UI.HostMessages.ShowToast($"{selected} related objects selected ({missing} more no longer in the scene)"));
            else if (selected > 0)
                _messenger.Post(UI.HostMessages.ShowToast($"{selected} objects selected"));
            else if (missing > 0)
                _messenger.Post(UI.HostMessages.ShowToast("Related objects no longer exist", "warning"));
        }

        /// <summary>
        /// Selects every live object on one layer, given by GUID. A missing or non-string id, an
        /// unparseable GUID, and an unknown or deleted layer each log a debug reason and show a
        /// warning toast. A missing active document returns silently.
        /// </summary>
        private void HandleSelectByLayer(JsonElement doc)
        {
            if (!doc.TryGetProperty("layer_id", out var lidEl) || lidEl.ValueKind != JsonValueKind.String)
            {
                Server.Log.Debug(LayerSelectionSkipped("invalid_reference"));
                _messenger.Post(UI.HostMessages.ShowToast("Layer reference is invalid", "warning"));
                return;
            }
            var layerId = lidEl.GetString();
            if (string.IsNullOrEmpty(layerId) || !Guid.TryParse(layerId, out var guid))
            {
                Server.Log.Debug(LayerSelectionSkipped("invalid_id"));
                _messenger.Post(UI.HostMessages.ShowToast("Layer reference is invalid", "warning"));
                return;
            }

            var rhinoDoc = RhinoDoc.ActiveDoc;
            if (rhinoDoc == null) return;

            var layer = rhinoDoc.Layers.FindId(guid);
            if (layer is null || layer.IsDeleted)
            {
                Server.Log.Debug(LayerSelectionSkipped("not_found"));
                _messenger.Post(UI.HostMessages.ShowToast("Layer not found", "warning"));
                return;
            }

            // Unselecting happens only after the layer is confirmed, so a failed lookup leaves the
            // user's selection as it was.
            rhinoDoc.Objects.UnselectAll();
            var objects = rhinoDoc.Objects.FindByLayer(layer);
            int selected = 0;
            if (objects is not null)
            {
                foreach (var obj in objects)
                {
                    if (obj.IsDeleted) continue;
                    obj.Select(true);
                    selected++;
                }
            }
            rhinoDoc.Views.Redraw();

            if (selected > 0)
                _messenger.Post(UI.HostMessages.ShowToast($"{selected} objects selected on layer"));
            else
                _messenger.Post(UI.HostMessages.ShowToast("Layer is empty", "warning"));
        }

        /// <summary>
        /// Builds the debug event for skipped layer-chip selections, carrying only the operation
        /// and a short reason code.
        /// </summary>
        private static Server.PluginLogEvent LayerSelectionSkipped(string reason) => new("LAYER_CHIP_SELECTION_SKIPPED", new Dictionary<string, object?>
        {
            ["operation"] = "select_by_layer",
            ["reason"] = reason,
        });

        /// <summary>
        /// Selects all live instances of a block definition found by exact name. A missing or
        /// deleted definition shows a warning and keeps the current selection.
        /// </summary>
        private void HandleSelectByBlockDefinition(JsonElement doc)
        {
            if (!doc.TryGetProperty("name", out var nameEl)) return;
            var name = nameEl.GetString();
            if (string.IsNullOrEmpty(name)) return;

            var rhinoDoc = RhinoDoc.ActiveDoc;
            if (rhinoDoc == null) return;

            var def = rhinoDoc.InstanceDefinitions.Find(name);
            if (def is null || def.IsDeleted)
            {
                _messenger.Post(UI.HostMessages.ShowToast("No instances found", "warning"));
                return;
            }

            // References come from GetReferences(0). Deleted instances are skipped and not
            // counted, so a definition whose instances are all deleted reports none found.
            var references = def.GetReferences(0);
            rhinoDoc.Objects.UnselectAll();
            int selected = 0;
            if (references is not null)
            {
                foreach (var inst in references)
                {
                    if (inst.IsDeleted) continue;
                    inst.Select(true);
                    selected++;
                }
            }
            rhinoDoc.Views.Redraw();

            if (selected > 0)
                _messenger.Post(UI.HostMessages.ShowToast($"{selected} instances selected"));
            else
                _messenger.Post(UI.HostMessages.ShowToast("No instances found", "warning"));
        }

        /// <summary>
        /// Applies the same validation as HandleSelectByLayer, without the debug logging. It moves
        /// only the view and leaves the selection unchanged.
        /// </summary>
        private void HandleZoomToLayer(JsonElement doc)
        {
            if (!doc.TryGetProperty("layer_id", out var lidEl) || lidEl.ValueKind != JsonValueKind.String)
            {
                _messenger.Post(UI.HostMessages.ShowToast("Layer reference is invalid", "warning"));
                return;
            }
            var layerId = lidEl.GetString();
            if (string.IsNullOrEmpty(layerId) || !Guid.TryParse(layerId, out var guid))
            {
                _messenger.Post(UI.HostMessages.ShowToast("Layer reference is invalid", "warning"));
                return;
            }

            var rhinoDoc = RhinoDoc.ActiveDoc;
            if (rhinoDoc == null) return;

            var layer = rhinoDoc.Layers.FindId(guid);
            if (layer is null || layer.IsDeleted)
            {
                _messenger.Post(UI.HostMessages.ShowToast("Layer not found", "warning"));
                return;
            }

            var objects = rhinoDoc.Objects.FindByLayer(layer);
            var matched = objects?.Where(obj => !obj.IsDeleted).ToList() ?? new List<RhinoObject>();
            // A false result, from no active view or an invalid union box, is reported to the user
            // as an empty layer.
            if (!ZoomToObjects(rhinoDoc, matched))
                _messenger.Post(UI.HostMessages.ShowToast("Layer is empty", "warning"));
        }

        /// <summary>
        /// Zooms to the live instances of a named block definition, reusing the lookup rules of
        /// HandleSelectByBlockDefinition.
        /// </summary>
        private void HandleZoomToBlockDefinition(JsonElement doc)
        {
            if (!doc.TryGetProperty("name", out var nameEl)) return;
            var name = nameEl.GetString();
            if (string.IsNullOrEmpty(name)) return;

            var rhinoDoc = RhinoDoc.ActiveDoc;
            if (rhinoDoc == null) return;

            var def = rhinoDoc.InstanceDefinitions.Find(name);
            if (def is null || def.IsDeleted)
            {
                _messenger.Post(UI.HostMessages.ShowToast("No instances found", "warning"));
                return;
            }

            var references = def.GetReferences(0);
            // The Cast widens the instance objects to RhinoObject so they fit ZoomToObjects'
            // parameter.
            var matched = references?
                .Where(inst => !inst.IsDeleted)
                .Cast<RhinoObject>()
                .ToList() ?? new List<RhinoObject>();
            if (!ZoomToObjects(rhinoDoc, matched))
                _messenger.Post(UI.HostMessages.ShowToast("No instances found", "warning"));
        }

        /// <summary>
        /// Resolves text candidates from the page to objects, layers or blocks, and answers with a
        /// reply tagged by request_id. A missing request id or candidates array ends the request
        /// without a reply.
        /// </summary>
        private void HandleResolveEntities(JsonElement doc)
        {
            if (!doc.TryGetProperty("request_id", out var reEl) || reEl.ValueKind != JsonValueKind.String) return;
            var requestId = reEl.GetString();
            if (string.IsNullOrEmpty(requestId)) return;
            if (!doc.TryGetProperty("candidates", out var caEl) || caEl.ValueKind != JsonValueKind.Array) return;

            var rhinoDoc = RhinoDoc.ActiveDoc;
            var results = new List<Dictionary<string, object?>>();
            foreach (var cEl in caEl.EnumerateArray())
            {
                if (cEl.ValueKind != JsonValueKind.String) continue;
                var text = cEl.GetString();
                if (string.IsNullOrEmpty(text)) continue;

                // Without an active document every candidate is reported as not_found, keeping one
                // result per usable candidate.
                results.Add(rhinoDoc is null ? NotFoundEntity(text) : ResolveEntity(rhinoDoc, text));
            }
            // Every result builder sets kind, so the cast in the resolved count is always on a
            // string.
            Server.Log.Debug(new Server.PluginLogEvent("ENTITY_REFERENCES_RESOLVED", new Dictionary<string, object?>
            {
                ["operation"] = "resolve_entities",
                ["candidate_count"] = results.Count,
                ["resolved_count"] = results.Count(entry => (string)entry["kind"]! != "not_found"),
            }));
            // A reply is posted for every request that passes the id and array checks, even one
            // with zero results.
            _messenger.Post(UI.HostMessages.OnEntitiesResolved(requestId, results.Cast<object>().ToArray()));
        }

        /// <summary>
        /// Picks one rule per candidate, in order. A GUID is tried as an object, then as a layer.
        /// Text containing "::" is tried as a layer path. Anything else is tried as a block
        /// definition name.
        /// </summary>
        private static Dictionary<string, object?> ResolveEntity(RhinoDoc doc, string text)
        {
            if (Guid.TryParse(text, out var guid))
                return ResolveByGuid(doc, text, guid);

            // Rhino joins layer paths with "::", so a candidate containing it is resolved as a
            // layer path; anything else is looked up as a block name.
            if (text.Contains("::", StringComparison.Ordinal))
                return ResolveByLayerPath(doc, text);

            return ResolveByBlockName(doc, text);
        }

        /// <summary>
        /// An object hit returns the object's id, name, type and layer. A GUID that matches no live
        /// object is then tried as a layer id.
        /// </summary>
        private static Dictionary<string, object?> ResolveByGuid(RhinoDoc doc, string text, Guid guid)
        {
            var obj = doc.Objects.FindId(guid);
            if (obj is not null && !obj.IsDeleted)
            {
                var layer = doc.Layers[obj.Attributes.LayerIndex];
                return new Dictionary<string, object?>
                {
                    ["kind"] = "object",
                    ["text"] = text,
                    ["id"] = obj.Id.ToString(),
                    ["name"] = string.IsNullOrEmpty(obj.Name) ? null : obj.Name,
                    ["type"] = obj.ObjectType.ToString(),
                    ["layer_id"] = layer.Id.ToString(),
                    ["layer_path"] = layer.FullPath,
                };
            }

            var layerByGuid = doc.Layers.FindId(guid);
            if (layerByGuid is not null && !layerByGuid.IsDeleted)
                return LayerEntity(text, layerByGuid);

            // A bare GUID is a layer/object handle, never a model name, so it does not fall
            // through to the block-name rule.
            return NotFoundEntity(text);
        }

        private static Dictionary<string, object?> ResolveByLayerPath(RhinoDoc doc, string text)
        {
            // The exact full-path match wins first, using ordinal, case-sensitive string equality.
            var exact = doc.Layers.FirstOrDefault(l => !l.IsDeleted && l.FullPath == text);
            if (exact is not null) return LayerEntity(text, exact);

            // A partial-path candidate matches a layer only at a full ancestor-path boundary
            // ("..::text"); several layers may share the same trailing segments, in which case
            // it is unresolved rather than guessed.
            var suffixMatches = doc.Layers
                .Where(l => !l.IsDeleted && l.FullPath.EndsWith("::" + text, StringComparison.Ordinal))
                .ToList();
            // Example: with layers "Site::Walls::Ext" and "Bldg::Walls::Ext", the candidate
            // "Walls::Ext" matches both and is not_found, while "Site::Walls::Ext" resolves
            // exactly. "alls::Ext" matches neither, because the match must start right after a
            // "::".
            return suffixMatches.Count == 1 ? LayerEntity(text, suffixMatches[0]) : NotFoundEntity(text);
        }

        /// <summary>
        /// The block name must match exactly and case-sensitively. Deleted definitions are skipped.
        /// </summary>
        private static Dictionary<string, object?> ResolveByBlockName(RhinoDoc doc, string text)
        {
            var definition = doc.InstanceDefinitions.FirstOrDefault(d => !d.IsDeleted && d.Name == text);
            return definition is null
                ? NotFoundEntity(text)
                : new Dictionary<string, object?>
                {
                    ["kind"] = "block",
                    ["text"] = text,
                    ["name"] = definition.Name,
                };
        }

        /// <summary>
        /// Shared shape for layer results from both the GUID rule and the path rule. The original
        /// candidate text is echoed back so the page can pair results with candidates.
        /// </summary>
        private static Dictionary<string, object?> LayerEntity(string text, Rhino.DocObjects.Layer layer) => new()
        {
            ["kind"] = "layer",
            ["text"] = text,
            ["layer_id"] = layer.Id.ToString(),
            ["layer_path"] = layer.FullPath,
        };

        private static Dictionary<string, object?> NotFoundEntity(string text) => new()
        {
            ["kind"] = "not_found",
            ["text"] = text,
        };

        /// <summary>
        /// Logs a script error reported by the page and forwards it to the server through
        /// NotifyUiError. Only the error text has a default, used when the property is absent; the
        /// other fields stay null when missing.
        /// </summary>
        private static void HandleJsError(JsonElement doc)
        {
            // Payload shape mirrors window.addEventListener("error", ...) so source and
            // position are kept.
            var error = doc.TryGetProperty("error", out var errEl) ? errEl.GetString() : "Unknown JS error";
            var source = doc.TryGetProperty("source", out var srcEl) ? srcEl.GetString() : null;
            int? lineNumber = doc.TryGetProperty("lineno", out var lnEl) && lnEl.ValueKind == JsonValueKind.Number
                ? lnEl.GetInt32() : null;
            int? columnNumber = doc.TryGetProperty("colno", out var cnEl) && cnEl.ValueKind == JsonValueKind.Number
                ? cnEl.GetInt32() : null;
            var stack = doc.TryGetProperty("stack", out var stEl) ? stEl.GetString() : null;

            // Echo to the local log too, then forward to the server.
            var location = $"at line {lineNumber?.ToString() ?? "?"}:{columnNumber?.ToString() ?? "?"}";
            var sourcePart = source != null ? $" [{source}]" : "";
            Server.Log.Debug($"WebView JS error{sourcePart} {location}: {error}");

            var conn = DalnoRelPlugin.Instance?.ServerConnection;
            conn?.NotifyUiError(error, source, lineNumber, columnNumber, stack);
        }

        /// <summary>
        /// Submits recorded audio. Both audio_base64 and mime_type must be present and non-empty,
        /// or the command is dropped without feedback.
        /// </summary>
        private void HandleVoiceAudio(JsonElement doc)
        {
            var b64 = doc.TryGetProperty("audio_base64", out var b64El) ? b64El.GetString() : null;
            var mime = doc.TryGetProperty("mime_type", out var mimeEl) ? mimeEl.GetString() : null;
            if (string.IsNullOrEmpty(b64) || string.IsNullOrEmpty(mime)) return;

            var conn = DalnoRelPlugin.Instance?.ServerConnection;
            // When disconnected, the page gets a voice-specific error code rather than a toast.
            if (conn == null || !conn.IsConnected)
            {
                Server.Log.Warn(new Server.PluginLogEvent("VOICE_SUBMIT_NOT_CONNECTED"));
                PostVoiceNotConnected();
                return;
            }

            // As with text messages, the scene index is rebuilt before the send so the turn is
            // bound to the current scene.
            conn.RebuildSceneIndexForUserMessage(Server.UserMessageTrigger.VoiceSubmit);
            var sendTask = conn.SendNotificationAsync("voice/submit", new { audio_base64 = b64, mime_type = mime });
            Server.SendOutcome.OnNotDelivered(sendTask, OnVoiceSubmitSendFailed);
        }

        /// <summary>
        /// Delivery failures are reported off the UI thread, so the voice error is queued through
        /// AsyncInvoke.
        /// </summary>
        private void OnVoiceSubmitSendFailed()
        {
            Server.Log.Warn(new Server.PluginLogEvent("VOICE_SUBMIT_SEND_FAILED"));
            Eto.Forms.Application.Instance.AsyncInvoke(PostVoiceNotConnected);
        }

        private void PostVoiceNotConnected()
            => _messenger.Post(UI.HostMessages.SetVoiceError("SESSION_UNAVAILABLE", "Not connected to server"));

        /// <summary>
        /// Zooms to whichever listed ids are found; deleted objects are not filtered out. The zoom
        /// result is ignored, so ids that match nothing give no feedback.
        /// </summary>
        private static void HandleZoomToObjects(JsonElement doc)
        {
            if (!doc.TryGetProperty("ids", out var idsEl) || idsEl.ValueKind != JsonValueKind.Array) return;

            var rhinoDoc = RhinoDoc.ActiveDoc;
            if (rhinoDoc == null) return;

            var matched = new List<RhinoObject>();
            foreach (var idEl in idsEl.EnumerateArray())
            {
                var idStr = idEl.GetString();
                if (idStr == null || !Guid.TryParse(idStr, out var guid)) continue;
                var obj = rhinoDoc.Objects.FindId(guid);
                if (obj is not null) matched.Add(obj);
            }
            ZoomToObjects(rhinoDoc, matched);
        }

        /// <summary>
        /// Returns false when there is no active view or the union bounding box is not valid, and
        /// callers use that to show their own warning. Otherwise it zooms the active viewport and
        /// redraws.
        /// </summary>
        private static bool ZoomToObjects(RhinoDoc rhinoDoc, IEnumerable<RhinoObject> objects)
        {
            var view = rhinoDoc.Views.ActiveView;
            if (view == null) return false;

            var bbox = Server.Ops.ObjectBounds.Union(objects);
            if (!bbox.IsValid) return false;

            // Pads the box by 10% of its diagonal on every side. A 30 by 40 by 0 box has diagonal
            // 50, so it grows by 5 on each side, to 40 by 50 by 10.
            bbox.Inflate(bbox.Diagonal.Length * 0.1);
            view.ActiveViewport.ZoomBoundingBox(bbox);
            rhinoDoc.Views.Redraw();
            return true;
        }

        /// <summary>
        /// Maps each connection state kind to UI. Kinds not listed here post nothing.
        /// </summary>
        private void OnConnectionStateChanged(Server.ConnectionState state)
        {
            switch (state.Kind)
            {
                case Server.ConnectionStateKind.Active:
                    OnServerConnected();
                    break;
                case Server.ConnectionStateKind.Reconnecting:
                    ShowDisconnectedBanner(state.Message ?? "Reconnecting…");
                    break;
                case Server.ConnectionStateKind.RateLimited:
                    ShowDisconnectedBanner(state.Message ?? "Too many sign-in attempts — retrying…");
                    break;
                case Server.ConnectionStateKind.Displaced:
                    ShowDisconnectedBanner(state.Message ?? "Disconnected by another session");
                    break;
                case Server.ConnectionStateKind.BusyElsewhere:
                    // A BusyElsewhere state with no message shows an empty banner while still
                    // marking the page disconnected.
                    ShowDisconnectedBanner(state.Message ?? "");
                    break;
                case Server.ConnectionStateKind.Rejected:
                    OnHandshakeRejected(state.Code ?? "UNKNOWN", state.Message ?? "");
                    break;
                case Server.ConnectionStateKind.PendingActivation:
                    OnPendingActivation();
                    break;
            }
        }

        private void OnServerConnected()
        {
            // A successful connection ends any AUTH_FAILED retry cycle, so a later rejection may
            // retry once again.
            _authRetryAttempted = false;
            _messenger.Post(UI.HostMessages.ShowAuthScreen(null));
            // Re-apply the connected UI from the live connection so the update-required state
            // is honoured on every reconnect.
            var conn = DalnoRelPlugin.Instance?.ServerConnection;
            if (conn != null)
            {
                ApplyConnectedUiState(conn);
            }
            else
            {
                // Fallback for a connected event with no connection object: clears the update and
                // banner state and marks the page connected, without fetching the voice setting.
                _messenger.Post(UI.HostMessages.SetUpdateRequired(false));
                _messenger.Post(UI.HostMessages.HideConnectionStatus());
                _messenger.Post(UI.HostMessages.SetConnected(true));
                _messenger.FlushNow();
            }
        }

        /// <summary>
        /// Posts without flushing; the banner goes out with the next flush the messenger performs.
        /// </summary>
        private void ShowDisconnectedBanner(string message)
        {
            _messenger.Post(UI.HostMessages.ShowConnectionStatus(message));
            _messenger.Post(UI.HostMessages.SetConnected(false));
        }

        /// <summary>
        /// Shows the update-required screen as soon as the connection reports it, flushing so it
        /// appears at once.
        /// </summary>
        private void OnUpdateRequired(string requiredVersion)
        {
            ApplyUpdateRequiredUi(requiredVersion);
            _messenger.FlushNow();
        }

        /// <summary>
        /// AUTH_FAILED first triggers one silent token refresh and reconnect. A second AUTH_FAILED
        /// before any successful connection shows the welcome screen. RATE_LIMITED shows the
        /// welcome screen with the server message, and any other code shows a reconnect banner.
        /// </summary>
        private void OnHandshakeRejected(string code, string message)
        {
            if (code == "AUTH_FAILED")
            {
                if (!_authRetryAttempted)
                {
                    _authRetryAttempted = true;
                    var auth = DalnoRelPlugin.Instance?.AuthManager;
                    if (auth != null)
                    {
                        // Runs on the thread pool so the token refresh does not block the UI
                        // thread. A fresh token leads to Retry, and the outcome comes back as
                        // another state change.
                        Task.Run(async () =>
                        {
                            auth.InvalidateAccessToken();
                            var freshToken = await auth.GetAccessToken().ConfigureAwait(false);
                            if (freshToken != null)
                            {
                                DalnoRelPlugin.Instance?.ServerConnection?.Retry();
                            }
                            else
                            {
                                // Invoke waits for the UI thread, so the welcome screen is posted
                                // and flushed before the task ends.
                                Eto.Forms.Application.Instance.Invoke(() =>
                                {
                                    _messenger.Post(UI.HostMessages.ShowAuthScreen("welcome"));
                                    _messenger.Post(UI.HostMessages.SetConnected(false));
                                    _messenger.FlushNow();
                                });
                            }
                        });
                        return;
                    }
                }

                // Reached on a repeated failure, or when there is no auth manager. Clearing the
                // flag lets a later sign-in retry once again.
                _authRetryAttempted = false;
                _messenger.Post(UI.HostMessages.ShowAuthScreen("welcome"));
                _messenger.Post(UI.HostMessages.SetConnected(false));
                _messenger.FlushNow();
                return;
            }

            if (code == "RATE_LIMITED")
            {
                // An empty or whitespace server message is replaced by a generic prompt to sign in
                // again.
                var msg = string.IsNullOrWhiteSpace(message) ? "Too many sign-in attempts — please sign in again." : message;
                _messenger.Post(UI.HostMessages.ShowAuthScreen("welcome", msg));
                _messenger.Post(UI.HostMessages.SetConnected(false));
                _messenger.FlushNow();
                return;
            }

            _messenger.Post(UI.HostMessages.ShowConnectionStatus("Connection rejected — click to reconnect"));
            _messenger.Post(UI.HostMessages.SetConnected(false));
            _messenger.FlushNow();
        }

        /// <summary>
        /// Activation is still pending, so the banner is hidden and the not_activated auth screen
        /// is shown in its place.
        /// </summary>
        private void OnPendingActivation()
        {
            _messenger.Post(UI.HostMessages.HideConnectionStatus());
            _messenger.Post(UI.HostMessages.ShowAuthScreen("not_activated"));
            _messenger.Post(UI.HostMessages.SetConnected(false));
            _messenger.FlushNow();
        }

        /// <summary>
        /// Auth events may come from any thread, so the whole update runs through Invoke on the UI
        /// thread. Signed-out and expired sessions also mark the page disconnected and hide the
        /// account section.
        /// </summary>
        private void OnAuthStateChanged(Server.AuthState state)
        {
            Eto.Forms.Application.Instance.Invoke(() =>
            {
                _messenger.Post(UI.HostMessages.ShowAuthScreen(UI.AuthScreenMap.ForState(state)));
                switch (state)
                {
                    case Server.AuthState.NotAuthenticated:
                    case Server.AuthState.SessionExpired:
                        _messenger.Post(UI.HostMessages.SetConnected(false));
                        _settingsTab.HideAccountSection();
                        break;
                    case Server.AuthState.Authenticated:
                        var auth = DalnoRelPlugin.Instance?.AuthManager;
                        if (auth != null) _settingsTab.UpdateAccountSection(auth);
                        break;
                }
                _messenger.FlushNow();
            });
        }

        /// <summary>
        /// The update-required check comes before marking the page connected, so an outdated plugin
        /// shows its update screen even after a reconnect. The voice setting is fetched after the
        /// flush.
        /// </summary>
        private void ApplyConnectedUiState(Server.ServerConnection conn)
        {
            if (conn.IsUpdateRequired)
            {
                ApplyUpdateRequiredUi(conn.RequiredPluginVersion);
            }
            else
            {
                _messenger.Post(UI.HostMessages.SetUpdateRequired(false));
                _messenger.Post(UI.HostMessages.HideConnectionStatus());
            }

            _messenger.Post(UI.HostMessages.SetConnected(true));
            _messenger.FlushNow();

            FetchAndPushVoiceEnabled();
        }

        // Voice availability comes from the org settings. Any fetch failure is logged and
        // leaves the push to a later connect.
        private void FetchAndPushVoiceEnabled()
        {
            // Without a platform API, the voice flag is not pushed at all.
            var api = DalnoRelPlugin.Instance?.CorePlatformApi;
            if (api == null) return;
            // The fetch runs on the thread pool. A non-success status or null value is logged and
            // leaves the page's voice flag as it was.
            _ = Task.Run(async () =>
            {
                var result = await api.GetOrgAsync().ConfigureAwait(false);
                if (result.Status != Server.PlatformFetchStatus.Success || result.Value == null)
                {
                    Server.Log.Warn(new Server.PluginLogEvent("VOICE_ENABLED_FETCH_FAILED", new Dictionary<string, object?>
                    {
                        ["fetch_status"] = result.Status.ToString(),
                    }));
                    return;
                }
                bool voiceEnabled = result.Value.Settings.VoiceEnabled;
                Eto.Forms.Application.Instance.Invoke(() =>
                {
                    // The panel may have been disposed while the fetch was running, so the
                    // disposed flag is checked on the UI thread before posting.
                    if (_disposed) return;
                    _messenger.Post(UI.HostMessages.SetVoiceEnabled(voiceEnabled));
                    _messenger.FlushNow();
                });
            });
        }

        /// <summary>
        /// Sets both the banner text and the update-required flag. Callers decide when to flush.
        /// </summary>
        private void ApplyUpdateRequiredUi(string? requiredVersion)
        {
            _messenger.Post(UI.HostMessages.ShowConnectionStatus(BuildUpdateRequiredMessage(requiredVersion)));
            _messenger.Post(UI.HostMessages.SetUpdateRequired(true));
        }

        private static string BuildUpdateRequiredMessage(string? requiredVersion)
        {
            string versionDetail = "";
            // The version in parentheses is added only for a non-blank value. Null or whitespace
            // leaves the sentence without it.
            if (!string.IsNullOrWhiteSpace(requiredVersion)) versionDetail = $" (v{requiredVersion})";

            return "A newer version of DalnoRel plugin" + versionDetail + " is available.\n\n" +
                   "Restart Rhino to finish the update.\n\n" +
                   "If you still see this message after restart, open Package Manager and make sure that automatic updates are enabled.";
        }

        /// <summary>
        /// Selection events for any document update the chip, using the document carried by the
        /// event rather than the active one.
        /// </summary>
        private void OnSelectionChanged(object? sender, RhinoObjectSelectionEventArgs e)
        {
            if (_disposed) return;
            PushToolbarState(e.Document);
        }

        private void OnDeselectAll(object? sender, RhinoDeselectAllObjectsEventArgs e)
        {
            if (_disposed) return;
            PushToolbarState(e.Document);
        }

        /// <summary>
        /// Sends the selected count, the distinct layers of the selected objects, and the current
        /// layer. Example: three objects on two layers give count 3 and two layer entries. With
        /// nothing selected, the entities list is null.
        /// </summary>
        private void PushToolbarState(RhinoDoc doc)
        {
            var selected = doc.Objects.GetSelectedObjects(false, false).ToArray();
            int count = selected.Length;
            var layerRef = new UI.HostMessages.LayerRefData(
                doc.Layers.CurrentLayer.Id.ToString(), doc.Layers.CurrentLayer.FullPath);

            UI.HostMessages.LayerRefData[]? entities = null;
            if (count > 0)
            {
                // Grouping by layer id removes duplicate layers while keeping the order of first
                // appearance.
                entities = selected
                    .Select(obj => doc.Layers[obj.Attributes.LayerIndex])
                    .GroupBy(layer => layer.Id)
                    .Select(group => new UI.HostMessages.LayerRefData(
                        group.First().Id.ToString(), group.First().FullPath))
                    .ToArray();
            }

            _messenger.Post(UI.HostMessages.UpdateToolbarState(
                new UI.HostMessages.ToolbarStateData(count, entities, layerRef)));
        }

        /// <summary>
        /// Per-turn snapshots are deferred; every other trigger captures immediately for the given
        /// turn index.
        /// </summary>
        private static void OnSnapshotRequested(RhinoDoc doc, int turnIndex, UI.SnapshotTrigger trigger)
        {
            if (trigger == UI.SnapshotTrigger.Turn)
                UI.TurnSnapshotSender.DeferCapture(doc, turnIndex);
            else
                UI.TurnSnapshotSender.CaptureNow(doc, turnIndex);
        }

        private static UsageTab BuildUsageTab()
        {
            var api = DalnoRelPlugin.Instance?.CorePlatformApi
                ?? throw new InvalidOperationException("Panel created before plugin composition root initialized");
            var presenter = new Server.UsageTabPresenter(api);
            // The permission check is a delegate, so it re-reads the plugin's current auth profile
            // each time the tab asks rather than fixing it at construction.
            return new UsageTab(presenter, () => DalnoRelPlugin.Instance?.AuthManager?.Profile?.CanReadGrants == true);
        }

        private static SettingsTab BuildSettingsTab(UI.HostMessenger messenger)
        {
            var api = DalnoRelPlugin.Instance?.CorePlatformApi
                ?? throw new InvalidOperationException("Panel created before plugin composition root initialized");
            var presenter = new Server.SettingsTabPresenter(api);
            // The same lazy pattern: the settings tab asks whether the user is authenticated at
            // the moment it needs to know.
            return new SettingsTab(messenger, presenter,
                () => DalnoRelPlugin.Instance?.AuthManager?.State == Server.AuthState.Authenticated);
        }

        private void OnTabChanged(object? sender, EventArgs e)
        {
            // Only Usage and Settings are refreshed. Selecting Chat does nothing here.
            if (sender is not TabControl tc) return;
            // Refresh a tab only when it becomes the selected page.
            if (tc.SelectedPage == _usageTabPage)
                _usageTab.Refresh();
            else if (tc.SelectedPage == _settingsTabPage)
                _settingsTab.Refresh();
        }

        /// <summary>
        /// Lets the batch executor push queued page updates at the points it chooses.
        /// </summary>
        private void OnRequestFlush()
        {
            _messenger.FlushNow();
        }

        /// <summary>
        /// Only user-message records are added from this panel, before they are sent.
        /// </summary>
        private void StoreDisplay(Dictionary<string, object?> record)
        {
            _display.Add(record);
        }

        // Routes HostMessenger's internal anomalies through the plugin Log. HostMessenger carries
        // no PII; the enqueued payload stays out of the log.
        private static void LogBridge(string severity, string eventCode, Dictionary<string, object?>? fields)
        {
            // Fields are attached only when present, so events with no detail keep the simpler
            // event shape.
            var evt = fields is not null ? new Server.PluginLogEvent(eventCode, fields) : new Server.PluginLogEvent(eventCode);
            // Only the severity "error" maps to Log.Error; any other value, including unknown
            // ones, is logged as a warning.
            if (severity == "error") Server.Log.Error(evt);
            else Server.Log.Warn(evt);
        }

        /// <summary>
        /// Disposal runs at most once because of the disposed flag. The plugin is notified and the
        /// panel unregistered on every path. The event unsubscriptions and disposal of owned
        /// components run only for an explicit dispose, followed by the base Panel dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed) return;
            _disposed = true;

            // Whether a document is still active is captured once and shared by the shutdown trace
            // and the plugin's disposing hook.
            bool rhinoDocPresent = RhinoDoc.ActiveDoc != null;
            Server.ShutdownTrace.Mark($"panel:dispose:start activeDoc={(rhinoDocPresent ? "present" : "null")}");
            DalnoRelPlugin.Instance?.OnPanelDisposing(rhinoDocPresent);
            Server.Log.Info("Panel dispose started");

            DalnoRelPlugin.Instance?.UnregisterPanel(this);
            // These unsubscriptions mirror the constructor's. Leaving them would keep the
            // long-lived connection and auth manager calling into a disposed panel.
            if (disposing)
            {
                _layoutWatchdog.Stop();
                _layoutWatchdog.Elapsed -= OnLayoutWatchdogElapsed;
                RhinoDoc.SelectObjects -= OnSelectionChanged;
                RhinoDoc.DeselectObjects -= OnSelectionChanged;
                RhinoDoc.DeselectAllObjects -= OnDeselectAll;
                RhinoDoc.EndOpenDocument -= OnDocumentReset;
                RhinoDoc.ActiveDocumentChanged -= OnDocumentReset;
                RhinoDoc.CloseDocument -= OnDocumentReset;

                var conn = DalnoRelPlugin.Instance?.ServerConnection;
                if (conn != null)
                {
                    conn.MessageReceived -= _chatController.OnServerMessage;
                    conn.StateChanged -= OnConnectionStateChanged;
                    conn.UpdateRequired -= OnUpdateRequired;

                    var executor = conn.BatchExecutor;
                    executor.OpStarted -= _chatController.OnBatchOpStarted;
                    executor.OpCompleted -= _chatController.OnBatchOpCompleted;
                    executor.RequestFlush -= OnRequestFlush;
                    executor.BatchTerminated -= OnBatchTerminatedRefreshCplane;
                }

                var authManager = DalnoRelPlugin.Instance?.AuthManager;
                if (authManager != null)
                {
                    authManager.AuthStateChanged -= OnAuthStateChanged;
                }

                // The chat controller is detached before the channel, messenger and WebView are
                // disposed, since it posts through the messenger.
                _chatController.Detach();
                _commandChannel.Dispose();
                _messenger.Dispose();
                _webViewHost.Dispose();
                _usageTab.Dispose();
                _settingsTab.Dispose();
                // Capture data held for this session is cleared once the panel's components are
                // gone.
                DalnoRel.Server.Ops.CaptureStore.ClearSession();
            }
            base.Dispose(disposing);
            Server.ShutdownTrace.Mark("panel:dispose:done");
        }
    }
}
