/*
 * Shows a spinner page in an Eto WebView and, on its first load, reaches the platform control's
 * CoreWebView2 object by reflection to serve the embedded PluginUI.html from a per-instance temp
 * folder mapped to the dalnorel.local virtual host. Before navigating there it registers handlers
 * for permission requests, top-level and frame navigations, new-window requests and web messages,
 * keeping each delegate so it can be removed later. Any missing member or exception on that path
 * loads the same HTML directly as a string through FallbackLoadHtml. Every DocumentLoaded after
 * the first raises Ready, and string messages posted by the page are forwarded through
 * NativeMessageReceived. Dispose sets a flag that stops the instance handlers, removes the stored
 * delegates, disposes the native control and deletes the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Eto.Forms;
using Rhino;
using DalnoRel.Server;

namespace DalnoRel.UI
{
    /// <summary>
    /// Hosts the plugin HTML/CSS/JS UI inside an Eto WebView.
    /// </summary>
    public sealed class WebViewHost : IDisposable
    {
        /// <summary>
        /// Created once in the constructor and never replaced, so every reflection lookup in this
        /// class goes through this wrapper's Handler.
        /// </summary>
        private readonly WebView _webView;
        /// <summary>
        /// Set on the first DocumentLoaded before setup runs and never reset, so setup is tried at
        /// most once per host even when it ends in the fallback.
        /// </summary>
        private bool _webView2Initialized;
        /// <summary>
        /// Set first in Dispose; the DocumentLoaded and web-message handlers check it and return,
        /// so nothing is raised after disposal.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Assigned only after the virtual-host mapping call returns; while it is null,
        /// CleanupTempDir deletes nothing.
        /// </summary>
        private string _chatHtmlTempDir;

        /// <summary>
        /// Underlying CoreWebView2 reference, kept so the registered event
        /// handlers can be removed on teardown.
        /// </summary>
        private object _coreWebView2;

        /// <summary>
        /// Delegate instances registered on the CoreWebView2 events, kept so
        /// teardown can remove exactly these handlers.
        /// </summary>
        private Delegate _permissionHandler;
        private Delegate _navigationHandler;
        /// <summary>
        /// A separate delegate instance bound to the same static method as the top-level guard, so
        /// it can be removed from its own event.
        /// </summary>
        private Delegate _frameNavigationHandler;
        private Delegate _newWindowHandler;
        /// <summary>
        /// The only stored delegate bound to this instance rather than a static method, so the
        /// CoreWebView2 holds a reference to this host until teardown removes it.
        /// </summary>
        private Delegate _webMessageHandler;

        /// <summary>
        /// Gets the underlying Eto WebView.
        /// </summary>
        public WebView WebView => _webView;

        /// <summary>
        /// Raised on each DocumentLoaded after the bootstrap page, whether the page came from the
        /// virtual host or from the fallback string.
        /// </summary>
        public event Action Ready;

        /// <summary>
        /// Raised when the embedded chat UI posts a string message
        /// (PostWebMessageAsString).
        /// </summary>
        public event Action<string> NativeMessageReceived;

        /// <summary>
        /// The handler is attached before the bootstrap page is loaded, so that page's
        /// DocumentLoaded, which starts the WebView2 setup, cannot be missed.
        /// </summary>
        public WebViewHost()
        {
            _webView = new WebView();
            _webView.DocumentLoaded += OnDocumentLoaded;
            LoadBootstrapHtml();
        }

        /// <summary>
        /// Self-contained placeholder with only inline CSS and no external resources. Its load is
        /// what starts the setup in OnDocumentLoadedCore.
        /// </summary>
        private const string BootstrapHtml = @"<html>
<head><style>
body{margin:0;height:100vh;display:flex;flex-direction:column;align-items:center;justify-content:center;background:#1e1e1e;font-family:-apple-system,BlinkMacSystemFont,'Segoe UI',Roboto,sans-serif}
.spinner{width:32px;height:32px;border:3px solid #3c3c3c;border-top-color:#569cd6;border-radius:50%;animation:spin .8s linear infinite;margin-bottom:14px}
@keyframes spin{to{transform:rotate(360deg)}}
.label{color:#858585;font-size:13px;letter-spacing:.3px}
</style></head>
<body><div class=""spinner""></div><div class=""label"">DalnoRel loading</div></body>
</html>";

        private void LoadBootstrapHtml()
        {
            _webView.LoadHtml(BootstrapHtml);
        }

        /// <summary>
        /// Catches every exception from the load logic so none propagates back into Eto's event
        /// dispatch; only an event code is logged, not the exception itself.
        /// </summary>
        private void OnDocumentLoaded(object sender, WebViewLoadedEventArgs e)
        {
            if (_disposed) return;
            try
            {
                OnDocumentLoadedCore();
            }
            catch (Exception) // handled + logged
            {
                Log.Error(new PluginLogEvent("WEBVIEW_LOADED_HANDLER_FAILED"));
            }
        }

        private void OnDocumentLoadedCore()
        {
            if (!_webView2Initialized)
            {
                // Set before setup runs, so the DocumentLoaded caused by the navigation or by the
                // fallback LoadHtml goes to the Ready branch.
                _webView2Initialized = true;
                // The first DocumentLoaded is the bootstrap page; every later one is the plugin UI.
                InitializeWebView2VirtualHost();
            }
            else
            {
                Ready?.Invoke();
            }
        }

        /// <summary>
        /// Looks up every WebView2 member by name through reflection, so a missing property, method
        /// or event ends in a logged warning and FallbackLoadHtml. Any exception thrown in between
        /// goes to the same fallback through the catch at the end.
        /// </summary>
        private void InitializeWebView2VirtualHost()
        {
            try
            {
                var platformHandler = _webView.Handler;
                Log.Debug("WebView handler type: " + (platformHandler?.GetType().FullName ?? "null"));

                // The platform handler exposes the native control through its Control property.
                var control = platformHandler?.GetType().GetProperty("Control")?.GetValue(platformHandler);
                // Null when the handler is null or has no Control property; both lead to the
                // fallback.
                if (control == null)
                {
                    Log.Warn("WebView2 virtual host: could not access underlying Control");
                    FallbackLoadHtml();
                    return;
                }

                var coreWebView2 = control.GetType().GetProperty("CoreWebView2")?.GetValue(control);
                // A control without a CoreWebView2 property, or with a null value, also leads to
                // the fallback.
                if (coreWebView2 == null)
                {
                    Log.Warn("WebView2 virtual host: CoreWebView2 not yet initialized");
                    FallbackLoadHtml();
                    return;
                }
                Log.Debug("CoreWebView2 type: " + coreWebView2.GetType().FullName);
                // Stored before the temp folder and handler work so TeardownWebView2 has the
                // object to remove handlers from, even if a later step fails.
                _coreWebView2 = coreWebView2;

                // Clean up leftover dirs from crashed prior sessions; per-instance name for same-PID coexistence.
                var tempRoot = Path.Combine(Path.GetTempPath(), "DalnoRel");
                // Runs before this instance's folder is created. It receives the current process
                // id and a liveness check, so folders of running processes are not touched.
                SweepStaleTempDirs(tempRoot);

                // The new Guid makes the name unique per host, so two hosts in the same process
                // get separate folders.
                var tempDir = Path.Combine(tempRoot, PluginUiTempFolders.FolderName(Environment.ProcessId, Guid.NewGuid()));
                Directory.CreateDirectory(tempDir);
                var htmlPath = Path.Combine(tempDir, "plugin.html");

                // Extract embedded PluginUI.html to temp
                var assembly = Assembly.GetExecutingAssembly();
                // Takes the first manifest resource whose name ends with PluginUI.html, ignoring
                // case; if none matches, the page cannot be served and the fallback runs, which
                // also will not find it.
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
                    using (var fileStream = File.Create(htmlPath))
                    {
                        stream.CopyTo(fileStream);
                    }
                }

                // SetVirtualHostNameToFolderMapping -- maps dalnorel.local to temp dir
                var setMapping = coreWebView2.GetType().GetMethod("SetVirtualHostNameToFolderMapping");
                if (setMapping == null)
                {
                    Log.Warn("WebView2 virtual host: SetVirtualHostNameToFolderMapping not found");
                    FallbackLoadHtml();
                    return;
                }

                // The enum type of the third parameter is read from the method signature, so no
                // compile-time reference to the WebView2 enum is needed; its member with value 0
                // is passed.
                var resourceAccessEnum = setMapping.GetParameters()[2].ParameterType;
                var deny = Enum.ToObject(resourceAccessEnum, 0);
                setMapping.Invoke(coreWebView2, new object[] { "dalnorel.local", tempDir, deny });

                // Recorded only now, after the mapping succeeded, so CleanupTempDir knows which
                // folder belongs to this host.
                _chatHtmlTempDir = tempDir;
                Log.Info("WebView2 virtual host mapped: https://dalnorel.local/");

                // All handlers are attached before Navigate, so the first navigation already
                // passes through the guard. That navigation targets dalnorel.local and is allowed,
                // and messages posted during page load reach the bridge.
                RegisterPermissionHandler(coreWebView2);
                RegisterNavigationGuard(coreWebView2);
                RegisterFrameNavigationGuard(coreWebView2);
                RegisterPopupBlocker(coreWebView2);
                RegisterNativeMessageBridge(coreWebView2);

                // Asks specifically for the overload taking a single string; if none exists, the
                // fallback loads the HTML instead.
                var coreWebView2Navigate = coreWebView2.GetType().GetMethod("Navigate", new[] { typeof(string) });
                if (coreWebView2Navigate != null)
                {
                    coreWebView2Navigate.Invoke(coreWebView2, new object[] { "https://dalnorel.local/plugin.html" });
                }
                else
                {
                    Log.Warn("WebView2 virtual host: Navigate method not found");
                    FallbackLoadHtml();
                }
            }
            catch (Exception) // handled + logged
            {
                Log.Warn(new PluginLogEvent("WEBVIEW2_VIRTUAL_HOST_FAILED"));
                // Reached after an exception at any step, including after some handlers were
                // registered; those stay attached until teardown.
                FallbackLoadHtml();
            }
        }

        /// <summary>
        /// Subscribes to CoreWebView2.PermissionRequested so the embedded UI
        /// can be granted microphone access.
        /// </summary>
        private void RegisterPermissionHandler(object coreWebView2)
        {
            // Each Register method follows the same pattern: find the event by name, build a
            // delegate of the event's own handler type from a method taking (object, object),
            // attach it and keep it for removal. Delegate.CreateDelegate accepts the object
            // parameters because the event's argument types are reference types.
            var permEvent = coreWebView2.GetType().GetEvent("PermissionRequested");
            if (permEvent == null)
            {
                Log.Warn("WebView2 mic permission: PermissionRequested event not found");
                return;
            }
            var handler = Delegate.CreateDelegate(permEvent.EventHandlerType,
                typeof(WebViewHost).GetMethod(nameof(OnWebView2PermissionRequested),
                    BindingFlags.Static | BindingFlags.NonPublic));
            permEvent.AddEventHandler(coreWebView2, handler);
            _permissionHandler = handler;
            Log.Info("WebView2 microphone permission handler registered");
        }

        /// <summary>
        /// Subscribes to CoreWebView2.NavigationStarting; the handler cancels
        /// any navigation that leaves the dalnorel.local virtual host.
        /// </summary>
        private void RegisterNavigationGuard(object coreWebView2)
        {
            var navEvent = coreWebView2.GetType().GetEvent("NavigationStarting");
            if (navEvent == null)
            {
                Log.Warn("WebView2 navigation guard: NavigationStarting event not found");
                return;
            }
            // Bound to the static OnWebView2NavigationStarting, which needs no instance state, so
            // this delegate does not keep the host alive.
            var handler = Delegate.CreateDelegate(navEvent.EventHandlerType,
                typeof(WebViewHost).GetMethod(nameof(OnWebView2NavigationStarting),
                    BindingFlags.Static | BindingFlags.NonPublic));
            navEvent.AddEventHandler(coreWebView2, handler);
            _navigationHandler = handler;
            Log.Info("WebView2 navigation guard registered");
        }

        /// <summary>
        /// Subscribes to CoreWebView2.FrameNavigationStarting with the same
        /// off-host guard, covering navigations inside child frames.
        /// </summary>
        private void RegisterFrameNavigationGuard(object coreWebView2)
        {
            var frameNavEvent = coreWebView2.GetType().GetEvent("FrameNavigationStarting");
            if (frameNavEvent == null)
            {
                Log.Warn("WebView2 frame navigation guard: FrameNavigationStarting event not found");
                return;
            }
            var frameHandler = Delegate.CreateDelegate(frameNavEvent.EventHandlerType,
                typeof(WebViewHost).GetMethod(nameof(OnWebView2NavigationStarting),
                    BindingFlags.Static | BindingFlags.NonPublic));
            frameNavEvent.AddEventHandler(coreWebView2, frameHandler);
            _frameNavigationHandler = frameHandler;
            Log.Info("WebView2 frame navigation guard registered");
        }

        /// <summary>
        /// Attaches OnWebView2NewWindowRequested to NewWindowRequested, so requests for a new
        /// window are handled there instead of opening another WebView window.
        /// </summary>
        private void RegisterPopupBlocker(object coreWebView2)
        {
            var evt = coreWebView2.GetType().GetEvent("NewWindowRequested");
            if (evt == null)
            {
                Log.Warn("WebView2 popup blocker: NewWindowRequested event not found");
                return;
            }
            var handler = Delegate.CreateDelegate(evt.EventHandlerType,
                typeof(WebViewHost).GetMethod(nameof(OnWebView2NewWindowRequested),
                    BindingFlags.Static | BindingFlags.NonPublic));
            evt.AddEventHandler(coreWebView2, handler);
            _newWindowHandler = handler;
            Log.Info("WebView2 popup blocker registered");
        }

        /// <summary>
        /// Subscribes to CoreWebView2.WebMessageReceived. The embedded
        /// PluginUI.html posts a string via window.chrome.webview.
        /// </summary>
        private void RegisterNativeMessageBridge(object coreWebView2)
        {
            var msgEvent = coreWebView2.GetType().GetEvent("WebMessageReceived");
            if (msgEvent == null)
            {
                Log.Warn("WebView2 native bridge: WebMessageReceived event not found");
                return;
            }
            // Bound to this instance because the handler must check _disposed and raise this
            // host's NativeMessageReceived.
            var handler = Delegate.CreateDelegate(msgEvent.EventHandlerType,
                this,
                typeof(WebViewHost).GetMethod(nameof(OnWebView2WebMessageReceived),
                    BindingFlags.Instance | BindingFlags.NonPublic));
            msgEvent.AddEventHandler(coreWebView2, handler);
            _webMessageHandler = handler;
            Log.Info("WebView2 native message bridge registered (postMessage → WebMessageReceived)");
        }

        /// <summary>
        /// Reads the message with TryGetWebMessageAsString through reflection; a null or non-string
        /// result raises nothing, and any exception from the call is caught and logged as an event
        /// code.
        /// </summary>
        private void OnWebView2WebMessageReceived(object sender, object args)
        {
            if (_disposed) return;
            try
            {
                var tryGet = args.GetType().GetMethod("TryGetWebMessageAsString");
                var result = tryGet?.Invoke(args, null);
                if (result is string jsonPayload)
                {
                    NativeMessageReceived?.Invoke(jsonPayload);
                }
            }
            catch (Exception) // handled + logged
            {
                Log.Warn(new PluginLogEvent("WEBVIEW2_MESSAGE_RECEIVE_FAILED"));
            }
        }

        /// <summary>
        /// Fallback: load PluginUI.html embedded resource directly.
        /// </summary>
        private void FallbackLoadHtml()
        {
            // The same message is logged whatever caused the fallback, including a missing
            // resource or a failed step after the mapping.
            Log.Warn("This Rhino build does not support WebView2 - voice input not available.");
            // Load the embedded resource as a string
            var assembly = Assembly.GetExecutingAssembly();
            // Uses the same first-match rule as the virtual-host path, so both paths serve the
            // same resource.
            var resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("PluginUI.html", StringComparison.OrdinalIgnoreCase));
            if (resourceName == null)
            {
                Log.Error("FallbackLoadHtml: PluginUI.html embedded resource not found");
                return;
            }

            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    Log.Error("FallbackLoadHtml: could not open PluginUI.html resource stream");
                    return;
                }
                using (var reader = new StreamReader(stream))
                {
                    // LoadHtml leads to another DocumentLoaded, which raises Ready because the
                    // setup flag is already set. The page is then not on dalnorel.local.
                    _webView.LoadHtml(reader.ReadToEnd());
                    // Only probes and logs; no macOS message handler is added, so
                    // NativeMessageReceived is never raised on this path.
                    TryRegisterMacMessageBridge();
                }
            }
        }

        /// <summary>
        /// Best-effort macOS WebKit script-message bridge diagnostic. The handler
        /// is not registered here; the probe only logs what the control exposes
        /// so it is clear why the mic is unavailable.
        /// </summary>
        private void TryRegisterMacMessageBridge()
        {
            // Each early return marks a point where the probed member is missing; only a full
            // match reaches the NATIVE_BRIDGE_MAC_NOT_REGISTERED warning.
            try
            {
                var platformHandler = _webView.Handler;
                var control = platformHandler?.GetType().GetProperty("Control")
                    ?.GetValue(platformHandler);
                if (control == null)
                    return;
                // WebView2-compatible hosts do not exist on macOS. If the control looks
                // like a WKWebView-backed Eto WebView, log that the WebKit bridge is blocked.
                var configProp = control.GetType().GetProperty("Configuration");
                if (configProp == null)
                {
                    Log.Info("Native message bridge: not a WKWebView — macOS bridge not applicable");
                    return;
                }
                var config = configProp.GetValue(control);
                var uccProp = config?.GetType().GetProperty("UserContentController");
                if (uccProp == null)
                {
                    Log.Warn("Native message bridge: WKUserContentController not found on macOS");
                    return;
                }
                var ucc = uccProp.GetValue(config);
                var addMethod = ucc?.GetType().GetMethod("AddScriptMessageHandler");
                if (addMethod == null)
                {
                    Log.Warn("Native message bridge: AddScriptMessageHandler not found — macOS bridge unavailable");
                    return;
                }
                // Logs the controller's type name and the parameter count of
                // AddScriptMessageHandler.
                Log.Warn(new PluginLogEvent("NATIVE_BRIDGE_MAC_NOT_REGISTERED", new Dictionary<string, object>
                {
                    ["ucc_type"] = ucc.GetType().FullName ?? "unknown",
                    ["add_method_param_count"] = addMethod.GetParameters().Length
                }));
            }
            catch (Exception) // handled + logged
            {
                Log.Warn(new PluginLogEvent("NATIVE_BRIDGE_MAC_PROBE_FAILED"));
            }
        }

        /// <summary>
        /// Static, so it touches no instance state. Every property is read by name, and a missing
        /// PermissionKind leaves the request untouched.
        /// </summary>
        private static void OnWebView2PermissionRequested(object sender, object args)
        {
            try
            {
                var permKindProp = args.GetType().GetProperty("PermissionKind");
                if (permKindProp == null) return;
                var permKind = permKindProp.GetValue(args);
                if (permKind == null) return;
                // The boxed enum value is converted to its underlying integer, so the comparison
                // needs no reference to the WebView2 enum type.
                var kindVal = Convert.ToInt32(permKind, CultureInfo.InvariantCulture);
                // Microphone only; other permission kinds keep WebView2's default handling.
                if (kindVal != 1 /* COREWEBVIEW2_PERMISSION_KIND_MICROPHONE */) return;
                var stateProp = args.GetType().GetProperty("State");
                // Writes the State enum member with value 1, built from the property's own type,
                // then marks the request Handled. A missing property is skipped by the
                // null-conditional calls.
                stateProp?.SetValue(args, Enum.ToObject(stateProp.PropertyType, 1));
                var handledProp = args.GetType().GetProperty("Handled");
                handledProp?.SetValue(args, true);
                Log.Info("WebView2 microphone permission granted");
            }
            catch (Exception) // handled + logged
            {
                Log.Warn(new PluginLogEvent("WEBVIEW2_MIC_PERMISSION_FAILED"));
            }
        }

        private static void OnWebView2NavigationStarting(object sender, object args)
        {
            try
            {
                var uriProp = args.GetType().GetProperty("Uri");
                if (uriProp == null) return;
                var uri = uriProp.GetValue(args) as string;
                if (string.IsNullOrEmpty(uri)) return;
                Uri parsed;
                // A URI that cannot be parsed as absolute falls through to cancel, with parsed
                // null, so the log shows only "://". Only the host is compared, so any scheme or
                // port on dalnorel.local passes.
                if (Uri.TryCreate(uri, UriKind.Absolute, out parsed) &&
                    string.Equals(parsed.Host, "dalnorel.local", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                var cancelProp = args.GetType().GetProperty("Cancel");
                cancelProp?.SetValue(args, true);
                // Only the scheme and host are logged, so paths and query strings of blocked URLs
                // never reach the log.
                Log.Warn("WebView2 navigation blocked: " + parsed?.Scheme + "://" + parsed?.Host);
            }
            catch (Exception ex) // handled + logged
            {
                Log.Warn(new PluginLogEvent("WEBVIEW2_NAVIGATION_GUARD_FAILED", new Dictionary<string, object>
                {
                    ["error_type"] = ex.GetType().Name
                }));
            }
        }

        /// <summary>
        /// Handled is set to true first, so no new WebView window opens whatever the URL turns out
        /// to be. Then the URL is logged in short form and possibly handed to the shell.
        /// </summary>
        private static void OnWebView2NewWindowRequested(object sender, object args)
        {
            try
            {
                var handledProp = args.GetType().GetProperty("Handled");
                handledProp?.SetValue(args, true);

                // Extract the URL via reflection (concrete arg type varies per WebView2 version)
                var uriProp = args.GetType().GetProperty("Uri");
                var uri = uriProp?.GetValue(args) as string;
                // Redact: query strings may carry verifier/auth codes.
                Uri parsedUri;
                // The return value is ignored; for a null or relative string parsedUri stays null
                // and the log line reads only "://".
                Uri.TryCreate(uri, UriKind.Absolute, out parsedUri);
                Log.Warn("WebView2 popup blocked: " + parsedUri?.Scheme + "://" + parsedUri?.Host);

                // Only open https URLs in the system browser to prevent
                // arbitrary command execution via crafted URI schemes.
                if (!string.IsNullOrEmpty(uri) &&
                    uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    // The full URL, query included, goes to the shell, which opens it in the
                    // default handler for https. Any other scheme is only logged.
                    Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
                }
            }
            catch (Exception ex) // handled + logged
            {
                Log.Warn(new PluginLogEvent("WEBVIEW2_POPUP_BLOCK_FAILED", new Dictionary<string, object>
                {
                    ["error_type"] = ex.GetType().Name
                }));
            }
        }

        /// <summary>
        /// Removes the CoreWebView2 event delegates so teardown cannot call back into
        /// the plugin, then disposes the native WebView2 control. Best-effort.
        /// </summary>
        private void TeardownWebView2()
        {
            // The start and done marks bracket teardown for shutdown tracing; the done mark is
            // written even when removals or disposal fail, because both parts catch everything.
            ShutdownTrace.Mark("panel:webview2-teardown:start");
            // Skipped when setup never reached the CoreWebView2. Each event is looked up again by
            // name, and each stored delegate is cleared after removal.
            if (_coreWebView2 != null)
            {
                try
                {
                    if (_navigationHandler != null)
                    {
                        _coreWebView2.GetType().GetEvent("NavigationStarting")
                            ?.RemoveEventHandler(_coreWebView2, _navigationHandler);
                        _navigationHandler = null;
                    }
                    if (_frameNavigationHandler != null)
                    {
                        _coreWebView2.GetType().GetEvent("FrameNavigationStarting")
                            ?.RemoveEventHandler(_coreWebView2, _frameNavigationHandler);
                        _frameNavigationHandler = null;
                    }
                    if (_newWindowHandler != null)
                    {
                        _coreWebView2.GetType().GetEvent("NewWindowRequested")
                            ?.RemoveEventHandler(_coreWebView2, _newWindowHandler);
                        _newWindowHandler = null;
                    }
                    if (_permissionHandler != null)
                    {
                        _coreWebView2.GetType().GetEvent("PermissionRequested")
                            ?.RemoveEventHandler(_coreWebView2, _permissionHandler);
                        _permissionHandler = null;
                    }
                    if (_webMessageHandler != null)
                    {
                        _coreWebView2.GetType().GetEvent("WebMessageReceived")
                            ?.RemoveEventHandler(_coreWebView2, _webMessageHandler);
                        _webMessageHandler = null;
                    }
                }
                catch
                {
                    // Best-effort: handler removal may fail while the runtime is shutting down.
                }
                finally
                {
                    // Cleared in finally, so a second teardown never retries removal on the same
                    // object.
                    _coreWebView2 = null;
                }
            }

            try
            {
                // The native control is fetched again from the wrapper's handler instead of being
                // cached, so this works whether or not the virtual-host setup succeeded.
                var platformHandler = _webView.Handler;
                var control = platformHandler?.GetType().GetProperty("Control")
                    ?.GetValue(platformHandler);
                // The native WebView2 control is IDisposable; Eto's WebView wrapper is not disposed here.
                if (control is IDisposable disposableControl)
                {
                    disposableControl.Dispose();
                }
            }
            catch
            {
                // Best-effort: the control may already be gone or unavailable.
            }
            ShutdownTrace.Mark("panel:webview2-teardown:done");
        }

        /// <summary>
        /// Deletes plugin UI temp dirs left behind by processes that are no longer running.
        /// </summary>
        private static void SweepStaleTempDirs(string tempRoot)
        {
            try
            {
                // Sweep returns counts of deleted and failed folders.
                var (deleted, failed) = PluginUiTempFolders.Sweep(tempRoot, Environment.ProcessId, PluginUiTempFolders.IsProcessRunning);
                // Nothing is logged when no folder was deleted or failed, which is the usual case.
                if (deleted == 0 && failed == 0) return;
                Log.Info(new PluginLogEvent("PLUGIN_UI_TEMP_SWEPT", new Dictionary<string, object>
                {
                    ["deleted"] = deleted,
                    ["failed"] = failed
                }));
            }
            catch (Exception ex)
            {
                Log.Warn(new PluginLogEvent("PLUGIN_UI_TEMP_SWEEP_FAILED", new Dictionary<string, object>
                {
                    ["error_type"] = ex.GetType().Name
                }));
            }
        }

        /// <summary>
        /// Removes this instance's plugin UI temp dir once the host is disposed —
        /// without this, every plugin-load cycle leaves a unique-name dir behind.
        /// </summary>
        private void CleanupTempDir()
        {
            // Null when setup stopped before the mapping or ran the fallback before it.
            if (_chatHtmlTempDir == null) return;
            try
            {
                // The recursive delete removes plugin.html together with the folder; an error is
                // logged with its type name only.
                if (Directory.Exists(_chatHtmlTempDir)) Directory.Delete(_chatHtmlTempDir, recursive: true);
            }
            catch (Exception ex)
            {
                Log.Warn(new PluginLogEvent("PLUGIN_UI_TEMP_DELETE_FAILED", new Dictionary<string, object>
                {
                    ["error_type"] = ex.GetType().Name
                }));
            }
        }

        /// <summary>
        /// Safe to call twice because of the flag. The flag is set first so the instance handlers
        /// return at once, then the DocumentLoaded handler is removed, then WebView2 is torn down,
        /// and the temp folder is deleted last.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _webView.DocumentLoaded -= OnDocumentLoaded;
            TeardownWebView2();
            CleanupTempDir();
        }

    }
}
