/*
 * Drives the plug-in's panel end to end: PanelHost loads the plug-in once per process, opens the
 * panel on a new document and turns the scripts the panel ran in its page back into (type, data)
 * messages from each window.__hostDispatch call. PanelTests posts page commands as JSON web
 * messages and types lines at the services fixture. It then waits for a services log line or for a
 * matching page message. Page checks start from a Mark taken just before acting, so traffic that
 * was already on the page can't satisfy them. Each test gets its own document, page and cleared
 * services log, and Dispose frees the account's connection for the next test.
 */
using System.Text.Json;
using DalnoRel.Server;
using Eto.Forms;
using Rhino;
using Rhino.Runtime;
using Rhino.UI;
using Rhino.UI.EtoStandIn;

namespace DalnoRel.Tests;

/// <summary>The plug-in as Rhino loads it, once per test process, and its panel on a new document.</summary>
internal static class PanelHost
{
    /// <summary>
    /// Guards the one-time load so concurrent callers can't each load a plug-in.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Null until the first read of Plugin; from then on every read returns this one instance.
    /// </summary>
    private static DalnoRelPlugin? _plugin;
    /// <summary>
    /// The panel type's GUID, the id every Panels.IsPanelVisible check here asks about.
    /// </summary>
    public static readonly Guid PanelId = typeof(DalnoRelPanel).GUID;

    public static DalnoRelPlugin Plugin
    {
        get
        {
            lock (Gate)
            {
                if (_plugin == null)
                {
                    // With a document open the first-run opener shows the panel once the UI idles.
                    TestHost.NewDoc();
                    // Loads the plug-in's assembly through the host, once for the whole test
                    // process.
                    _plugin = (DalnoRelPlugin)StandInHost.LoadPlugIn(typeof(DalnoRelPlugin).Assembly);
                    // The first test to touch Plugin fails here if the panel never opens by
                    // itself; later tests such as FirstRun_OpenedOnceAndRecorded start from this
                    // open having happened.
                    Assert.True(TestHost.WaitUntil(() => TestHost.Ui(() => Panels.IsPanelVisible(PanelId))), "no first-run open");
                }
                // Other test classes create plug-ins of their own (Rhino creates one per process);
                // the panel reaches its plug-in through Instance.
                typeof(DalnoRelPlugin).GetProperty(nameof(DalnoRelPlugin.Instance))!.SetValue(null, _plugin);
                return _plugin;
            }
        }
    }

    /// <summary>Opens a new document, opens the panel on it with the command, and returns its page
    /// once the page is loaded (it has received its first __hostDispatch).</summary>
    public static WebViewHandler OpenPanel()
    {
        // Reading Plugin forces the one-time load, and its first-run open, before this test's
        // document exists.
        _ = Plugin;
        // A new document per call, so each test works on an empty document;
        // OpBatchFromChat_RunsInDocument relies on this when it expects exactly one object.
        TestHost.NewDoc();
        Assert.True(StandInHost.RunCommand("DalnoRelStaging"));
        Assert.True(TestHost.Ui(() => Panels.IsPanelVisible(PanelId)));
        // Read right after the command opened the panel, so the test holds whichever page handler
        // was recorded last.
        var page = WebViewHandler.Last!;
        // Polls the page's script log until a script mentions show_auth_screen; the test fails
        // with "page not loaded" if none does.
        Assert.True(TestHost.WaitUntil(() => page.Scripts.Any(s => s.Contains("show_auth_screen"))), "page not loaded");
        return page;
    }

    /// <summary>The messages the page got through __hostDispatch, from script number `from` on.</summary>
    public static List<(string Type, JsonElement Data)> Messages(WebViewHandler page, int from = 0) =>
        page.Scripts.Skip(from)
            .Where(s => s.StartsWith("window.__hostDispatch("))
            .SelectMany(s => JsonDocument.Parse(s["window.__hostDispatch(".Length..^1]).RootElement.Clone().EnumerateArray())
            .Select(m => (m.GetProperty("type").GetString()!, m.TryGetProperty("data", out var d) ? d : default))
            .ToList();

    /// <summary>
    /// Polls until a message after script `from` has this type and, when match is given, satisfies
    /// it, or returns false after timeoutMs (10 s by default). Messages drops the
    /// "window.__hostDispatch(" prefix and the final character, parses the rest as a JSON array and
    /// yields one pair per element, giving default data when an element has no "data" property.
    /// Each poll parses all scripts from `from` again, so new ones are picked up.
    /// </summary>
    public static bool PageGot(WebViewHandler page, int from, string type, Func<JsonElement, bool>? match = null, int timeoutMs = 10000) =>
        TestHost.WaitUntil(() => Messages(page, from).Any(m => m.Type == type && (match == null || match(m.Data))), timeoutMs);

    /// <summary>
    /// Returns the property only when e is an object and the property is a JSON string. Default
    /// data, a number or a missing name all give null, so match lambdas can compare it without
    /// checking kinds first.
    /// </summary>
    public static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}

/// <summary>The panel on the stand-in Eto platform: page commands through DalnoRelPanel to the
/// services, and what the services send back to the page; the Usage and Settings tabs.</summary>
[Collection("services")]
public sealed class PanelTests : IDisposable
{
    private const string Mira = "mira@harbor.example";   // grant:read:any
    private const string Tomas = "tomas@harbor.example"; // org, no permissions
    private readonly ServicesFixture _services;
    /// <summary>
    /// This test's own panel page, opened fresh in the constructor.
    /// </summary>
    private readonly WebViewHandler _page;

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a new document, a new page and
    /// a cleared services log.
    /// </summary>
    public PanelTests(ServicesFixture services)
    {
        _services = services;
        _page = PanelHost.OpenPanel();
        // Cleared after opening, so ServicesGot only sees lines caused by the test itself.
        _services.ClearLines();
    }

    private static DalnoRelPlugin Plugin => PanelHost.Plugin;

    /// <summary>
    /// The number of scripts the page has run so far; passing it as `from` limits a check to what
    /// arrives afterwards.
    /// </summary>
    private int Mark => _page.Scripts.Count;

    /// <summary>
    /// Hands the panel a command as if the page's script had posted it.
    /// </summary>
    private void Page(string json) => _page.PostWebMessage(json);

    /// <summary>Signs in through the page's login command with the account chosen at the services' console.</summary>
    private void SignIn(string email = Tomas, bool connects = true)
    {
        // A session left by an earlier test is ended first. The wait on the services' logout line
        // makes sure it is gone before the new login.
        if (Plugin.AuthManager.State != AuthState.NotAuthenticated)
        {
            // The revoke is awaited, so it can't end the session signed in next.
            _services.ClearLines();
            Plugin.AuthManager.Logout();
            Assert.True(_services.WaitForLine(l => l.StartsWith("[auth] logout")));
        }
        // Sets which account the services hand out at login, so it must come before the login
        // command.
        _services.ChooseAccount(email);
        // Cleared again so the waits below only see lines from this sign-in.
        _services.ClearLines();
        Page("""{"cmd":"login"}""");
        Assert.True(TestHost.WaitUntil(() => Plugin.AuthManager.State == AuthState.Authenticated), "not signed in");
        // connects: false lets Login_ConnectOutcomeReachesPage sign in an account whose connection
        // is not expected to succeed.
        if (connects) Assert.True(TestHost.WaitUntil(() => Plugin.ServerConnection.IsConnected), "not connected");
    }

    /// <summary>
    /// Waits up to timeoutMs (10 s by default) for a services line containing the fragment. Only
    /// lines since the last ClearLines are there to match.
    /// </summary>
    private bool ServicesGot(string fragment, int timeoutMs = 10000) => _services.WaitForLine(l => l.Contains(fragment), timeoutMs);

    /// <summary>
    /// Joins the text of every append_streaming message since `from`, in order, so whatever chunks
    /// an answer arrived in compare as one string against the full expected answer.
    /// </summary>
    private string Streamed(int from) => string.Concat(PanelHost.Messages(_page, from)
        .Where(m => m.Type == "append_streaming").Select(m => PanelHost.Str(m.Data, "text")));

    /// <summary>The panel's controls, in layout order.</summary>
    private static List<T> All<T>() where T : Control => TestHost.Ui(() => DalnoRelPlugin.FindPanel()!.Children.OfType<T>().ToList());

    /// <summary>
    /// First throws when no control matches, so a missing control fails the test at once instead of
    /// yielding null.
    /// </summary>
    private static T Find<T>(Func<T, bool> match) where T : Control => TestHost.Ui(() => All<T>().First(match));

    /// <summary>Whether the control and every container it is in are visible.</summary>
    private static bool Shown(Control c) => c.Visible && (c.Parent is not { } parent || Shown(parent));

    /// <summary>
    /// True only for a label with exactly this text that is visible along with all its containers,
    /// so a visible label inside a hidden container doesn't count.
    /// </summary>
    private static bool LabelShown(string text) => TestHost.Ui(() => All<Label>().Any(l => l.Text == text && Shown(l)));

    /// <summary>
    /// Selects the tab page by its caption on the UI thread; the Settings test waits for a settings
    /// GET after each selection.
    /// </summary>
    private void SelectTab(string text) => TestHost.Ui(() =>
    {
        var tabs = Find<TabControl>(_ => true);
        tabs.SelectedPage = tabs.Pages.First(p => p.Text == text);
    });

    public void Dispose()
    {
        // The account's single connection slot is left free for the next test.
        _services.Type("displace");
        // Waits at most 5 s for the plug-in to see it was displaced. The result isn't asserted,
        // since a test that never connected has nothing to drop.
        TestHost.WaitUntil(() => !Plugin.ServerConnection.IsConnected, 5000);
        _services.ClearLines();
    }

    /// <summary>
    /// The constructor left the panel open, so the first run of the command closes it and the
    /// second opens it again.
    /// </summary>
    [Fact]
    public void Command_TogglesPanel()
    {
        Assert.True(StandInHost.RunCommand("DalnoRelStaging"));
        Assert.False(TestHost.Ui(() => Panels.IsPanelVisible(PanelHost.PanelId)));
        Assert.True(StandInHost.RunCommand("DalnoRelStaging"));
        Assert.True(TestHost.Ui(() => Panels.IsPanelVisible(PanelHost.PanelId)));
    }

    [Fact]
    public void FirstRun_OpenedOnceAndRecorded()
    {
        // Plugin's first access already waited for the first-run open, so the recorded flag must
        // be set by now.
        Assert.True(TestHost.Ui(() => Config.FirstRunPanelShown));
        TestHost.NewDoc();
        // Gives the idle-time opener two seconds in which it must not open the panel on the new
        // document.
        UiThread.WaitIdle(TimeSpan.FromSeconds(2));
        Assert.False(TestHost.Ui(() => Panels.IsPanelVisible(PanelHost.PanelId)));
    }

    /// <summary>
    /// Only the dalnorel.local host may load in the page's frames; navigation to any other origin
    /// is cancelled.
    /// </summary>
    [Theory]
    [InlineData("https://dalnorel.local/plugin.html", false)]
    [InlineData("https://evil.example/plugin.html", true)]
    public void Page_NavigationOffVirtualHostIsCancelled(string uri, bool cancelled) =>
        Assert.Equal(cancelled, _page.NavigateFrame(uri).Cancel);

    [Fact]
    public void Page_MicrophoneIsGrantedForVoice()
    {
        // The panel answers a microphone request with Allow and marks it handled.
        var args = _page.RequestPermission(PermissionKind.Microphone);
        Assert.Equal((PermissionState.Allow, true), (args.State, args.Handled));
    }

    /// <summary>
    /// Both accounts first get the login_progress screen. Tomas then gets set_connected, and the
    /// second account gets the not_activated screen. JsonElement.ToString on a JSON true gives
    /// "True", which is why the expected value is written that way.
    /// </summary>
    [Theory]
    [InlineData(Tomas, "set_connected", "is_connected", "True")]
    [InlineData("lena@kestrel.example", "show_auth_screen", "screen_type", "not_activated")]
    public void Login_ConnectOutcomeReachesPage(string email, string type, string field, string value)
    {
        var mark = Mark;
        SignIn(email, connects: false);
        Assert.True(PanelHost.PageGot(_page, mark, "show_auth_screen", d => PanelHost.Str(d, "screen_type") == "login_progress"));
        Assert.True(PanelHost.PageGot(_page, mark, type, d => d.TryGetProperty(field, out var v) && v.ToString() == value));
        // The services log an authorization_code token issued to the chosen account, so the login
        // went through the code exchange.
        Assert.True(ServicesGot("[auth] token (authorization_code) issued to " + email));
    }

    /// <summary>
    /// The answer the services stream for this text is checked word for word, and the run must end
    /// with set_agent_busy false.
    /// </summary>
    [Fact]
    public void SendMessage_StreamsAnswerAndEndsBusy()
    {
        SignIn();
        var mark = Mark;
        Page("""{"cmd":"send_message","text":"hello panel","mode":"agent"}""");
        Assert.True(ServicesGot("\"method\":\"chat/user_message\""));
        Assert.True(ServicesGot("\"content\":\"hello panel\""));
        Assert.True(PanelHost.PageGot(_page, mark, "set_agent_busy", d => !d.GetProperty("busy").GetBoolean()));
        Assert.Contains(PanelHost.Messages(_page, mark), m => m.Type == "start_streaming");
        Assert.Equal("You wrote: \"hello panel\".", Streamed(mark));
    }

    /// <summary>
    /// No SignIn, so there is no connection: the command yields a toast and the text must not reach
    /// the services within 1.5 s.
    /// </summary>
    [Fact]
    public void SendMessage_NotConnected_ToastAndNothingSent()
    {
        // Relies on the previous test's Dispose having dropped any connection.
        Assert.False(Plugin.ServerConnection.IsConnected);
        var mark = Mark;
        Page("""{"cmd":"send_message","text":"anyone there?"}""");
        Assert.True(PanelHost.PageGot(_page, mark, "show_toast", d => PanelHost.Str(d, "message") == "Not connected to server"));
        Assert.False(ServicesGot("anyone there?", 1500));
    }

    /// <summary>
    /// A chat message whose text is an ops batch runs as a batch. The services see an "ops-"
    /// request id, the page gets an ops/commit result with status ok, and the document then holds
    /// the created box.
    /// </summary>
    [Fact]
    public void OpBatchFromChat_RunsInDocument()
    {
        SignIn();
        var mark = Mark;
        Page("""{"cmd":"send_message","text":"{\"ops\":[{\"op\":\"create_primitive\",\"args\":{\"type\":\"box\",\"origin\":[0,0,0],\"size\":[2,3,4],\"plane\":{\"x_axis\":[1,0,0],\"y_axis\":[0,1,0]}}}]}"}""");
        Assert.True(ServicesGot("\"id\":\"ops-"));
        Assert.True(PanelHost.PageGot(_page, mark, "update_tool_result", d => PanelHost.Str(d, "tool_name") == "ops/commit" && PanelHost.Str(d, "status") == "ok"));
        // Single fails unless the batch created exactly one object in the new document.
        var box = TestHost.Ui(() => RhinoDoc.ActiveDoc!.Objects.Single().Geometry.GetBoundingBox(true));
        // A box at origin (0,0,0) with size (2,3,4) along the world axes spans to the point
        // (2,3,4), so that is its bounding box maximum.
        Assert.Equal(new Rhino.Geometry.Point3d(2, 3, 4), box.Max);
        Assert.True(PanelHost.PageGot(_page, mark, "set_agent_busy", d => !d.GetProperty("busy").GetBoolean()));
    }

    [Fact]
    public void Stop_AbortsRunAndPageShowsInterrupted()
    {
        SignIn();
        var mark = Mark;
        // Stop is posted right after the send, while the long answer is still streaming.
        Page("""{"cmd":"send_message","text":"a long answer please, with many words to stream for a while"}""");
        Page("""{"cmd":"stop"}""");
        Assert.True(ServicesGot("\"method\":\"agent/abort\""));
        // The abort must come back to the page as an interruption with reason user_abort before
        // busy clears.
        Assert.True(PanelHost.PageGot(_page, mark, "add_run_interrupted", d => PanelHost.Str(d, "reason") == "user_abort"));
        Assert.True(PanelHost.PageGot(_page, mark, "set_agent_busy", d => !d.GetProperty("busy").GetBoolean()));
    }

    [Fact]
    public void NewChat_ResetsServerChatAndClearsPage()
    {
        SignIn();
        var mark = Mark;
        Page("""{"cmd":"new_chat"}""");
        Assert.True(ServicesGot("\"method\":\"chat/reset\""));
        Assert.True(PanelHost.PageGot(_page, mark, "clear_all"));
    }

    /// <summary>
    /// Each case plays a card the server starts. The services type a JSON-RPC notification, the
    /// page must get the card with its id, and the page's reply must reach the services as the
    /// given fragment. The question case is matched only up to "request_id", since the test doesn't
    /// fix that value.
    /// </summary>
    [Theory]
    [InlineData("""{"jsonrpc":"2.0","method":"chat/ask_question","params":{"tool_call_id":"q1","questions":[{"header":"Size","question":"How big?","multi_select":false,"options":[{"label":"Small","description":"1 m"}]}]}}""",
        "ask_question", "tool_call_id", "q1",
        """{"cmd":"answer_question","tool_call_id":"q1","answers":[{"question_index":0,"selected_labels":["Small"]}]}""",
        "\"method\":\"chat/answer_question\",\"params\":{\"request_id\"")]
    [InlineData("""{"jsonrpc":"2.0","method":"chat/approval_request","params":{"approval_id":"a1","tool_call_id":"t1","description":"Delete","ops":[{"op_name":"delete","summary":"delete 1 object"}]}}""",
        "show_approval", "approval_id", "a1",
        """{"cmd":"resolve_approval","approval_id":"a1","decision":"approve"}""",
        "{\"jsonrpc\":\"2.0\",\"method\":\"chat/approval_response\",\"params\":{\"approval_id\":\"a1\",\"decision\":\"approve\"}}")]
    public void ServerCard_ReachesPageAndItsAnswerGoesBack(string server, string type, string idField, string id, string reply, string sent)
    {
        SignIn();
        var mark = Mark;
        _services.Type(server);
        Assert.True(PanelHost.PageGot(_page, mark, type, d => PanelHost.Str(d, idField) == id));
        Page(reply);
        Assert.True(ServicesGot(sent));
    }

    [Fact]
    public void VersionRequired_BlocksSending()
    {
        SignIn();
        var mark = Mark;
        // Once the page is told an update is required, send_message is held back: the text must
        // not reach the services within 1.5 s.
        _services.Type("""{"jsonrpc":"2.0","method":"plugin/version_required","params":{"required_plugin_version":"99.0.0"}}""");
        Assert.True(PanelHost.PageGot(_page, mark, "set_update_required", d => d.GetProperty("required").GetBoolean()));
        Page("""{"cmd":"send_message","text":"blocked?"}""");
        Assert.False(ServicesGot("blocked?", 1500));
    }

    [Fact]
    public void Displaced_PageShowsBannerAndDisconnected()
    {
        SignIn();
        var mark = Mark;
        // Here the displace command names the account; Dispose sends it without one.
        _services.Type("displace " + Tomas);
        Assert.True(PanelHost.PageGot(_page, mark, "show_connection_status", d => PanelHost.Str(d, "message") == "Disconnected by another session"));
        Assert.True(PanelHost.PageGot(_page, mark, "set_connected", d => !d.GetProperty("is_connected").GetBoolean()));
    }

    /// <summary>
    /// A capture puts an image on the page, and the next message carries it: the streamed answer
    /// reports one image.
    /// </summary>
    [Fact]
    public void Capture_ChipIsSentWithNextMessage()
    {
        SignIn();
        var mark = Mark;
        Page("""{"cmd":"capture_viewport"}""");
        Assert.True(PanelHost.PageGot(_page, mark, "add_image_from_plugin"));
        Page("""{"cmd":"send_message","text":"see this"}""");
        Assert.True(PanelHost.PageGot(_page, mark, "stop_streaming"));
        Assert.Equal("You wrote: \"see this\" with 1 image(s).", Streamed(mark));
    }

    [Fact]
    public void SettingsTab_LogOut_ShowsWelcomeForgetsTokenAndRevokesAtService()
    {
        SignIn();
        SelectTab("Settings");
        var mark = Mark;
        // Clicked on the UI thread like a user would; the page must go back to the welcome screen
        // and show the panel as disconnected.
        TestHost.Ui(() => Find<Button>(b => b.Text == "Log Out").PerformClick());
        Assert.True(PanelHost.PageGot(_page, mark, "show_auth_screen", d => PanelHost.Str(d, "screen_type") == "welcome"));
        Assert.True(PanelHost.PageGot(_page, mark, "set_connected", d => !d.GetProperty("is_connected").GetBoolean()));
        // The services must log that the session ended and one refresh token was revoked.
        Assert.True(ServicesGot($"[auth] logout: session of {Tomas} ended, 1 refresh token(s) revoked"));
        // The refresh token is gone from the plug-in's settings, so nothing is left to restore.
        Assert.False(TestHost.Ui(() => Plugin.Settings.TryGetString("cred_refresh_token", out _)));
        var auth = Plugin.AuthManager;
        Assert.Equal(AuthState.NotAuthenticated, auth.State);
        Assert.Null(auth.Profile);
        // With nobody signed in the access token comes back null; Result blocks on the async call.
        Assert.Null(auth.GetAccessToken().Result);
        // A restarted plug-in has no sign-in to restore.
        Assert.Equal(AuthState.NotAuthenticated, AuthTests.Restore(out _));
    }

    [Fact]
    public void SettingsTab_VoiceLanguageAndAutoApproveSavedAtCoreApi()
    {
        SignIn(Mira);
        // Both controls are found before the tab switch, among all of the panel's children, and
        // are reused after the tab reloads.
        var box = Find<CheckBox>(c => c.Text == "Automatic tool approval");
        var languages = Find<DropDown>(d => d.Items.Any(i => i.Text == "Choose a language"));
        SelectTab("Settings");
        WaitLoaded();
        // Flips whatever value the account has now, so the test works from either starting value.
        var next = TestHost.Ui(() => box.Checked != true);
        TestHost.Ui(() => box.Checked = next);
        Assert.True(ServicesGot("PATCH /users/me/settings (" + Mira + ") -> 200"));
        // The checkbox save shows one visible Saved label; the language save below must make it
        // two.
        Assert.True(TestHost.WaitUntil(() => All<Label>().Any(l => l.Text == "Saved" && l.Visible)));
        SaveLanguage(languages, "French");
        Assert.True(TestHost.WaitUntil(() => All<Label>().Count(l => l.Text == "Saved" && l.Visible) == 2));
        // Reads the settings back through the Core API: the language must be stored as the code fr
        // and auto-approve as flipped.
        var settings = Plugin.CorePlatformApi.GetSettingsAsync().Result;
        Assert.Equal(PlatformFetchStatus.Ok, settings.Status);
        Assert.Equal(("fr", next), (settings.Value!.VoiceLanguage, settings.Value.AutoApproveTools));
        // Leaving Settings and coming back reloads the tab, and the controls must then show the
        // values saved at the server.
        SelectTab("Chat");
        SelectTab("Settings");
        WaitLoaded();
        Assert.Equal(next, TestHost.Ui(() => box.Checked));
        Assert.Equal("French", TestHost.Ui(() => languages.Items[languages.SelectedIndex].Text));
        // Mira's settings are put back for the other tests.
        _services.ClearLines();
        // Sets the original value back, the opposite of what was saved above.
        TestHost.Ui(() => box.Checked = !next);
        Assert.True(ServicesGot("PATCH /users/me/settings (" + Mira + ") -> 200"));
        SaveLanguage(languages, "English");
    }

    /// <summary>Picks the language in the drop-down and clicks Save, as the user does.</summary>
    private void SaveLanguage(DropDown languages, string language)
    {
        _services.ClearLines();
        // Selects by the position of the item whose text matches, on the UI thread.
        TestHost.Ui(() => languages.SelectedIndex = languages.Items.Select(i => i.Text).ToList().IndexOf(language));
        TestHost.Ui(() => Find<Button>(b => b.Text == "Save").PerformClick());
        Assert.True(ServicesGot("PATCH /users/me/settings (" + Mira + ") -> 200"));
    }

    /// <summary>
    /// Waits for the settings GET and then for no visible "Loading…" label, and clears the log so
    /// the next PATCH wait sees only that request.
    /// </summary>
    private void WaitLoaded()
    {
        // Fails the test if the tab never asked the services for the settings.
        Assert.True(ServicesGot("GET /users/me/settings"));
        Assert.True(TestHost.WaitUntil(() => !All<Label>().Any(l => l.Visible && l.Text == "Loading…")), "tab still loading");
        _services.ClearLines();
    }

    [Fact]
    public void UsageTab_LoadsUsageActivityAndOrgGrants_AndCountsTheMessagesSent()
    {
        SignIn(Mira);
        SelectTab("Usage");
        // The value follows its caption.
        var labels = All<Label>();
        var credits = labels[labels.FindIndex(l => l.Text == "Credits used") + 1];
        var messages = labels[labels.FindIndex(l => l.Text == "Messages") + 1];
        // Waits until the messages value parses as an int, which shows the usage has loaded.
        Assert.True(TestHost.WaitUntil(() => TestHost.Ui(() => int.TryParse(messages.Text, out _))), "no usage shown");
        // The totals the services counted for this account (other tests may have chatted as it).
        using var http = new HttpClient();
        // Fetches the same usage with the plug-in's own token so the expected totals match
        // whatever the account has used. Both are formatted N0 with the invariant culture, so 1234
        // would show as "1,234".
        http.DefaultRequestHeaders.Authorization = new("Bearer", Plugin.AuthManager.GetAccessToken().Result);
        var usage = JsonDocument.Parse(http.GetStringAsync(Config.CoreApiBaseUrl + "/users/me/usage").Result).RootElement;
        Assert.Equal((true, usage.GetProperty("credits").GetDouble().ToString("N0", System.Globalization.CultureInfo.InvariantCulture),
                usage.GetProperty("messages").GetInt64().ToString("N0", System.Globalization.CultureInfo.InvariantCulture)),
            TestHost.Ui(() => (Shown(messages), credits.Text, messages.Text)));
        // The expected empty-state labels for this account's activity and grants.
        Assert.True(TestHost.WaitUntil(() => LabelShown("No recent activity."))); // billing unpaid: no transactions
        Assert.True(TestHost.WaitUntil(() => LabelShown("No active grants."))); // the org's grants, shown to Mira
        Assert.True(ServicesGot($"[core] GET /org/credit-grants ({Mira}) -> 200"));
        // The count before sending, to compare with after the tab reloads.
        var before = int.Parse(TestHost.Ui(() => messages.Text));
        SelectTab("Chat");
        var mark = Mark;
        Page("""{"cmd":"send_message","text":"count me"}""");
        Assert.True(PanelHost.PageGot(_page, mark, "stop_streaming"));
        SelectTab("Usage");
        // Going back to Usage reloads it; the count must rise by exactly one for the one message
        // sent.
        Assert.True(TestHost.WaitUntil(() => TestHost.Ui(() => messages.Text) == (before + 1).ToString()));
    }
}
