/*
 * Builds an Eto.Forms settings panel with these parts: server and Core API endpoint pickers, an
 * optional LAN address input, a first-run reset, account details, preferences (voice language and
 * automatic tool approval), organization details and a spatial-awareness toggle. Refresh cancels
 * any load still running and starts a new presenter load on a background task. Results return to
 * the UI thread through Application.Instance.AsyncInvoke, where Render puts each section into its
 * error-with-retry or content state. Save handlers borrow the current load's token, so a later
 * Refresh or HideAccountSection cancels pending saves and drops their UI updates. Each queued UI
 * callback checks _disposed before touching controls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using DalnoRel.Server;

namespace DalnoRel.UI.Tabs;

internal sealed class SettingsTab : IDisposable
{
    private readonly SettingsTabPresenter _presenter;
    private readonly Func<bool> _isAuthenticated;
    private readonly Label _userNameLabel = new Label { Text = "" };
    private readonly Label _userEmailLabel = new Label { Text = "", TextColor = Colors.Gray };
    private readonly Button _logoutButton = new Button { Text = "Log Out" };
    private readonly GroupBox _accountSection;
    private readonly GroupBox _preferencesSection;
    private readonly Label _preferencesStatus;
    private readonly Button _preferencesRetry;
    private readonly DynamicLayout _preferencesContent;
    private readonly DropDown _voiceLanguageDropDown;
    private readonly Button _voiceSaveButton;
    private readonly Label _voiceStatus;
    private readonly CheckBox _autoApproveCheckBox;
    private readonly Label _autoApproveStatus;
    private bool _suppressAutoApproveEvent;
    private readonly GroupBox _spatialSection;
    private readonly CheckBox _includeHiddenCheckBox;
    private readonly GroupBox _organizationSection;
    private readonly Label _orgStatus;
    private readonly Button _orgRetry;
    private readonly DynamicLayout _orgContent;
    private readonly Label _orgDisplayNameLabel;
    private readonly Label _orgSeatCountLabel;
    private readonly Label _orgZoneLabel;
    private readonly Label _orgVoiceEnabledLabel;
    private readonly DropDown _serverUrlDropDown;
    private readonly DropDown _coreApiUrlDropDown;
    private readonly Label _lanPrefixLabel;
    private readonly TextBox _lanOctetTextBox;
    private readonly TableRow _lanInputRow;
    /// <summary>
    /// Assigned after the sections are built but before the server dropdown, whose handlers post
    /// toasts through it.
    /// </summary>
    private readonly HostMessenger _messenger;
    private readonly Button _resetFirstRunButton;
    private readonly Label _resetFirstRunStatus;
    /// <summary>
    /// Owned by the latest Refresh; its token is shared by the load and by any saves started while
    /// that load is current.
    /// </summary>
    private CancellationTokenSource? _cts;

    public Control Content { get; }

    public SettingsTab(HostMessenger messenger, SettingsTabPresenter presenter, Func<bool> isAuthenticated)
    {
        _presenter = presenter;
        _isAuthenticated = isAuthenticated;
        _logoutButton.Click += (_, _) => HandleLogout();

        _preferencesStatus = StatusLabel();
        _voiceLanguageDropDown = BuildVoiceLanguageDropDown();
        _voiceSaveButton = new Button { Text = "Save", Enabled = false };
        _voiceStatus = StatusLabel();
        _voiceSaveButton.Click += (_, _) => HandleVoiceSave();
        _voiceLanguageDropDown.SelectedIndexChanged += (_, _) => HandleVoiceLanguageChanged();
        _autoApproveCheckBox = new CheckBox { Text = "Automatic tool approval" };
        _autoApproveCheckBox.CheckedChanged += (_, _) => HandleAutoApproveChanged();
        _autoApproveStatus = StatusLabel();
        _preferencesRetry = RetryButton();
        _preferencesContent = BuildPreferencesContent();

        _orgStatus = StatusLabel();
        _orgRetry = RetryButton();
        _orgDisplayNameLabel = new Label { Text = "" };
        _orgSeatCountLabel = new Label { Text = "" };
        _orgZoneLabel = new Label { Text = "" };
        _orgVoiceEnabledLabel = new Label { Text = "" };
        _orgContent = BuildOrgContent();

        _includeHiddenCheckBox = new CheckBox { Text = "Include hidden objects in spatial awareness" };
        // The saved value is set before CheckedChanged is subscribed, so the initial assignment
        // does not write Config back or log a toggle.
        _includeHiddenCheckBox.Checked = Config.IncludeHiddenObjects;
        _includeHiddenCheckBox.CheckedChanged += (_, _) => HandleIncludeHiddenChanged();

        _accountSection = BuildAccountSection();
        _preferencesSection = Section("Preferences", _preferencesStatus, _preferencesRetry, _preferencesContent);
        _organizationSection = Section("Organization", _orgStatus, _orgRetry, _orgContent);
        _spatialSection = BuildSpatialSection();

        _messenger = messenger;

        _serverUrlDropDown = BuildServerUrlDropDown();
        // The handler is attached after BuildServerUrlDropDown selects the stored option, so
        // restoring the selection does not trigger a reconnect.
        _serverUrlDropDown.SelectedIndexChanged += (_, _) => HandleServerUrlChanged();

        _coreApiUrlDropDown = BuildCoreApiUrlDropDown();
        _coreApiUrlDropDown.SelectedIndexChanged += (_, _) => HandleCoreApiUrlChanged();

        _lanPrefixLabel = new Label { Text = "192.168.0." };
        // Text is set in the initializer before TextChanged is subscribed, so loading the stored
        // octet does not call ApplyLanUrl.
        _lanOctetTextBox = new TextBox { Text = Config.GetLanLastOctet(), PlaceholderText = "e.g. 98", Width = 60 };
        _lanOctetTextBox.TextChanged += (_, _) => HandleLanOctetChanged();
        // The single cell holds an inner table with the prefix label and textbox;
        // UpdateLanInputVisibility hides that inner table, and with it both controls.
        _lanInputRow = new TableRow(new TableCell[]
        {
            new TableLayout
            {
                Rows = { new TableRow(new TableCell(_lanPrefixLabel, false), new TableCell(_lanOctetTextBox, true)) },
                Spacing = new Size(4, 0)
            }
        });

        _resetFirstRunButton = new Button { Text = "Reset" };
        _resetFirstRunButton.Click += (_, _) => HandleResetFirstRun();
        _resetFirstRunStatus = StatusLabel();

        // Built last because AddDevServerRows reads the server dropdown, LAN row, Core API
        // dropdown and reset controls created above.
        Content = BuildLayout();
    }

    private GroupBox BuildAccountSection()
    {
        var content = new DynamicLayout
        {
            Padding = new Padding(4),
            Spacing = new Size(4, 4)
        };
        content.AddRow(_userNameLabel);
        content.AddRow(_userEmailLabel);
        content.AddRow(_logoutButton);

        // Hidden until UpdateAccountSection finds a profile.
        return new GroupBox
        {
            Text = "Account",
            Content = content,
            Visible = false
        };
    }

    /// <summary>
    /// Sections built here stay hidden until Refresh sees an authenticated user.
    /// </summary>
    private static GroupBox Section(string title, Label status, Button retry, Control content)
    {
        return new GroupBox
        {
            Text = title,
            Content = BuildGroupBody(status, retry, content),
            Visible = false
        };
    }

    private Control BuildLayout()
    {
        // Falls back to "unknown" when the plugin instance or its Version is null.
        string version = DalnoRelPlugin.Instance?.Version ?? "unknown";

        var layout = new DynamicLayout
        {
            Padding = new Padding(12),
            Spacing = new Size(8, 8)
        };

        AddDevServerRows(layout);
        layout.AddRow(_accountSection);
        layout.AddRow(_preferencesSection);
        layout.AddRow(_organizationSection);
        layout.AddRow(_spatialSection);
        // A null control with yscale acts as a stretching spacer that pushes the version label to
        // the bottom.
        layout.Add(null, yscale: true);
        layout.AddRow(new Label { Text = "Plugin version: v" + version });

        return new Scrollable
        {
            Content = layout,
            Border = BorderType.None
        };
    }

    /// <summary>
    /// Shows the profile's name and email, with a null email shown as empty text, and hides the
    /// section when there is no profile.
    /// </summary>
    public void UpdateAccountSection(AuthManager authManager)
    {
        UserProfile? profile = authManager.Profile;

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

    /// <summary>
    /// Hides every auth-dependent section, leaving spatial awareness visible, and cancels the load
    /// and any saves sharing its token; the source is disposed on the next Refresh or Dispose.
    /// </summary>
    public void HideAccountSection()
    {
        _accountSection.Visible = false;
        _preferencesSection.Visible = false;
        _organizationSection.Visible = false;
        _cts?.Cancel();
    }

    public void Refresh()
    {
        // After Dispose, Refresh does nothing, so a Retry click on a disposed tab starts no load.
        if (_disposed) return;

        // When unauthenticated, it only hides the sections and starts no load.
        if (!_isAuthenticated())
        {
            _preferencesSection.Visible = false;
            _organizationSection.Visible = false;
            return;
        }

        _preferencesSection.Visible = true;
        _organizationSection.Visible = true;

        // The old source is cancelled before being replaced, so an earlier LoadAsync sees its own
        // token cancelled and drops its result. For example, after two quick Refresh calls only
        // the second load renders.
        _cts?.Cancel();
        _cts?.Dispose();
        var cts = new CancellationTokenSource();
        _cts = cts;

        SetLoading();
        // Not awaited; LoadAsync catches its own exceptions and marshals its result to the UI
        // thread itself.
        _ = LoadAsync(cts.Token);
    }

    private async Task LoadAsync(CancellationToken token)
    {
        SettingsTabView view;
        try
        {
            // ConfigureAwait(false) lets the continuation run off the UI thread, which is why
            // rendering goes through AsyncInvoke below.
            view = await _presenter.LoadAsync(token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception)
        {
            Log.Warn(new PluginLogEvent("SETTINGS_TAB_LOAD_FAILED", null));
            view = AllErrorView();
        }
        // Checked again because cancellation can arrive after the presenter has already returned.
        if (token.IsCancellationRequested) return;

        Application.Instance.AsyncInvoke(() =>
        {
            // Checked a third time on the UI thread, since a Refresh or Dispose may run between
            // queuing and execution.
            if (token.IsCancellationRequested || _disposed) return;
            Render(view);
        });
    }

    /// <summary>
    /// Both sections show "Loading…" with Retry and content hidden until Render replaces that
    /// state.
    /// </summary>
    private void SetLoading()
    {
        _preferencesStatus.Visible = true;
        _preferencesStatus.Text = "Loading…";
        _preferencesRetry.Visible = false;
        _preferencesContent.Visible = false;
        _orgStatus.Visible = true;
        _orgStatus.Text = "Loading…";
        _orgRetry.Visible = false;
        _orgContent.Visible = false;
    }

    private void Render(SettingsTabView view)
    {
        RenderPreferences(view.Settings);
        RenderOrg(view.Org);
    }

    private void RenderPreferences(SettingsGroup group)
    {
        // A Ready status with null Values is treated the same as an error.
        if (group.Status != SectionStatus.Ready || group.Values == null)
        {
            _preferencesContent.Visible = false;
            _preferencesStatus.Visible = true;
            _preferencesStatus.Text = "Couldn't load settings.";
            _preferencesRetry.Visible = true;
            return;
        }

        _preferencesStatus.Visible = false;
        _preferencesRetry.Visible = false;
        _preferencesContent.Visible = true;

        SelectVoiceLanguage(group.Values.VoiceLanguage);
        _voiceStatus.Visible = false;
        // Save stays disabled while the placeholder is selected, for example when the stored
        // language is null or not in the list.
        _voiceSaveButton.Enabled = SelectedVoiceLanguage() != null;

        // The flag makes HandleAutoApproveChanged return early, so showing the loaded value does
        // not send it back as a save.
        _suppressAutoApproveEvent = true;
        _autoApproveCheckBox.Checked = group.Values.AutoApproveTools;
        _suppressAutoApproveEvent = false;
        // Re-enabled here because a save cancelled by Refresh never runs its callback, which would
        // otherwise leave the box disabled.
        _autoApproveCheckBox.Enabled = true;
        _autoApproveStatus.Visible = false;
    }

    private void RenderOrg(OrgGroup group)
    {
        if (group.Status != SectionStatus.Ready || group.Info == null)
        {
            _orgContent.Visible = false;
            _orgStatus.Visible = true;
            _orgStatus.Text = "Couldn't load organization.";
            _orgRetry.Visible = true;
            return;
        }

        _orgStatus.Visible = false;
        _orgRetry.Visible = false;
        _orgContent.Visible = true;
        _orgDisplayNameLabel.Text = "Name: " + group.Info.DisplayName;
        _orgSeatCountLabel.Text = "Seats: " + group.Info.SeatCount;
        _orgZoneLabel.Text = "Zone: " + group.Info.Zone;
        _orgVoiceEnabledLabel.Text = "Voice enabled: " + (group.Info.VoiceEnabled ? "Yes" : "No");
    }

    /// <summary>
    /// Used when the presenter throws, so both sections show their error text and Retry.
    /// </summary>
    private static SettingsTabView AllErrorView()
    {
        return new SettingsTabView(
            new SettingsGroup(SectionStatus.Error, null),
            new OrgGroup(SectionStatus.Error, null));
    }

    private void HandleVoiceSave()
    {
        string? language = SelectedVoiceLanguage();
        if (language == null) return;
        // Uses the current load's token, or CancellationToken.None if Refresh has never run.
        var token = _cts?.Token ?? CancellationToken.None;

        // The button stays disabled until the save callback or the next Render re-enables it, so
        // repeat clicks can't start overlapping saves.
        _voiceSaveButton.Enabled = false;
        _voiceStatus.Visible = true;
        _voiceStatus.Text = "Saving…";
        SaveVoiceLanguageAsync(language, token);
    }

    private async Task SaveVoiceLanguageAsync(string language, CancellationToken token)
    {
        SaveOutcome outcome;
        try
        {
            outcome = await _presenter.SaveVoiceLanguageAsync(language, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception)
        {
            // Any non-cancellation exception is shown as the same failure text as a Failed
            // outcome.
            outcome = SaveOutcome.Failed;
        }
        // A cancelled save posts nothing; the next Render resets the button and hides the status.
        if (token.IsCancellationRequested) return;

        Application.Instance.AsyncInvoke(() =>
        {
            if (_disposed) return;
            // Recomputed from the current selection, since the user may have changed it while the
            // save ran.
            _voiceSaveButton.Enabled = SelectedVoiceLanguage() != null;
            _voiceStatus.Visible = true;
            _voiceStatus.Text = outcome == SaveOutcome.Saved ? "Saved" : "Couldn't save. Try again.";
        });
    }

    private void HandleAutoApproveChanged()
    {
        if (_suppressAutoApproveEvent) return;
        // Checked is a nullable bool; null counts as off.
        bool next = _autoApproveCheckBox.Checked == true;
        var token = _cts?.Token ?? CancellationToken.None;

        // Disabled during the save so another toggle cannot start a second save before this one
        // finishes.
        _autoApproveCheckBox.Enabled = false;
        _autoApproveStatus.Visible = false;
        SaveAutoApproveAsync(next, token);
    }

    private async Task SaveAutoApproveAsync(bool next, CancellationToken token)
    {
        SaveOutcome outcome;
        try
        {
            outcome = await _presenter.SaveAutoApproveAsync(next, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception)
        {
            outcome = SaveOutcome.Failed;
        }
        if (token.IsCancellationRequested) return;

        Application.Instance.AsyncInvoke(() =>
        {
            if (_disposed) return;
            _autoApproveCheckBox.Enabled = true;
            if (outcome == SaveOutcome.Saved)
            {
                _autoApproveStatus.Visible = true;
                _autoApproveStatus.Text = "Saved";
            }
            else
            {
                // On failure the box reverts under suppression, so the revert itself does not
                // start another save. Example: the user checks the box (next is true), the save
                // fails, and the box returns to unchecked with the error text.
                _suppressAutoApproveEvent = true;
                _autoApproveCheckBox.Checked = !next;
                _suppressAutoApproveEvent = false;
                _autoApproveStatus.Visible = true;
                _autoApproveStatus.Text = "Couldn't save. Try again.";
            }
        });
    }

    /// <summary>
    /// Item 0 is a placeholder, so dropdown item i + 1 corresponds to VoiceLanguageCodes.All[i].
    /// </summary>
    private static DropDown BuildVoiceLanguageDropDown()
    {
        var dd = new DropDown();
        dd.Items.Add("Choose a language");
        foreach (string code in VoiceLanguageCodes.All) dd.Items.Add(LabelFor(code));
        dd.SelectedIndex = 0;
        return dd;
    }

    /// <summary>
    /// Shows the culture's English name; a code the runtime does not recognise is logged and shown
    /// as the raw code.
    /// </summary>
    private static string LabelFor(string code)
    {
        try
        {
            return CultureInfo.GetCultureInfo(code).EnglishName;
        }
        catch (CultureNotFoundException)
        {
            Log.Warn(new PluginLogEvent("VOICE_LANGUAGE_CULTURE_NOT_FOUND", new Dictionary<string, object?>
            {
                ["code"] = code
            }));
            return code;
        }
    }

    /// <summary>
    /// Maps the dropdown index back to a code; index 0, -1 or past the list gives null. Example:
    /// index 3 returns All[2].
    /// </summary>
    private string? SelectedVoiceLanguage()
    {
        int index = _voiceLanguageDropDown.SelectedIndex;
        return index < 1 || index > VoiceLanguageCodes.All.Count ? null : VoiceLanguageCodes.All[index - 1];
    }

    /// <summary>
    /// A null code, or one not found in the list, selects the placeholder.
    /// </summary>
    private void SelectVoiceLanguage(string? code)
    {
        if (code == null)
        {
            _voiceLanguageDropDown.SelectedIndex = 0;
            return;
        }
        for (int i = 0; i < VoiceLanguageCodes.All.Count; i++)
        {
            if (VoiceLanguageCodes.All[i] == code)
            {
                _voiceLanguageDropDown.SelectedIndex = i + 1;
                return;
            }
        }
        _voiceLanguageDropDown.SelectedIndex = 0;
    }

    /// <summary>
    /// Hides a stale "Saved" or error message once the selection changes.
    /// </summary>
    private void HandleVoiceLanguageChanged()
    {
        _voiceStatus.Visible = false;
        _voiceSaveButton.Enabled = SelectedVoiceLanguage() != null;
    }

    /// <summary>
    /// Status labels start hidden and empty; SetLoading and the render methods show them.
    /// </summary>
    private static Label StatusLabel()
    {
        return new Label { Text = "", TextColor = SystemColors.DisabledText, Visible = false };
    }

    /// <summary>
    /// Retry calls Refresh, which reloads both Preferences and Organization, not just the failed
    /// section.
    /// </summary>
    private Button RetryButton()
    {
        var b = new Button { Text = "Retry", Visible = false };
        b.Click += (_, _) => Refresh();
        return b;
    }

    /// <summary>
    /// Status, retry and content are stacked; the render methods decide which of them is visible.
    /// </summary>
    private static Control BuildGroupBody(Label status, Button retry, Control content)
    {
        var body = new DynamicLayout
        {
            Padding = new Padding(4),
            Spacing = new Size(4, 4)
        };
        body.AddRow(status);
        body.AddRow(retry);
        body.AddRow(content);
        return body;
    }

    private DynamicLayout BuildPreferencesContent()
    {
        var layout = new DynamicLayout
        {
            Spacing = new Size(4, 6),
            Visible = false
        };
        layout.AddRow(new Label { Text = "Voice language" });
        layout.AddRow(_voiceLanguageDropDown);

        var voiceRow = new DynamicLayout { Spacing = new Size(8, 0) };
        voiceRow.BeginHorizontal();
        voiceRow.Add(_voiceSaveButton);
        voiceRow.Add(_voiceStatus, xscale: true);
        voiceRow.EndHorizontal();
        layout.AddRow(voiceRow);

        var autoApproveRow = new DynamicLayout { Spacing = new Size(8, 0) };
        autoApproveRow.BeginHorizontal();
        autoApproveRow.Add(_autoApproveCheckBox);
        autoApproveRow.Add(_autoApproveStatus, xscale: true);
        autoApproveRow.EndHorizontal();
        layout.AddRow(autoApproveRow);

        return layout;
    }

    private GroupBox BuildSpatialSection()
    {
        var content = new DynamicLayout
        {
            Padding = new Padding(4),
            Spacing = new Size(4, 4)
        };
        content.AddRow(_includeHiddenCheckBox);

        return new GroupBox
        {
            Text = "Spatial awareness",
            Content = content
        };
    }

    /// <summary>
    /// Writes the setting straight to Config and logs the new value; no presenter call or reconnect
    /// is involved.
    /// </summary>
    private void HandleIncludeHiddenChanged()
    {
        bool include = _includeHiddenCheckBox.Checked == true;
        Config.SetIncludeHiddenObjects(include);
        Log.Info(new PluginLogEvent("SPATIAL_HIDDEN_TOGGLE", new Dictionary<string, object?>
        {
            ["include_hidden"] = include
        }));
    }

    private DynamicLayout BuildOrgContent()
    {
        var layout = new DynamicLayout
        {
            Spacing = new Size(4, 4),
            Visible = false
        };
        layout.AddRow(_orgDisplayNameLabel);
        layout.AddRow(_orgSeatCountLabel);
        layout.AddRow(_orgZoneLabel);
        layout.AddRow(_orgVoiceEnabledLabel);
        return layout;
    }

    /// <summary>
    /// Logs out and then retries the server connection; a null plugin, auth manager or connection
    /// skips that step.
    /// </summary>
    private static void HandleLogout()
    {
        var plugin = DalnoRelPlugin.Instance;
        var auth = plugin?.AuthManager;
        auth?.Logout();
        plugin?.ServerConnection?.Retry();
    }

    private static DropDown BuildServerUrlDropDown()
    {
        var dd = new DropDown();
        // Labels are added in index order because the same index selects the URL from
        // Config.ServerUrlOptions.
        for (int i = 0; i < Config.ServerUrlLabels.Length; i++)
            dd.Items.Add(Config.ServerUrlLabels[i]);

        // Select current value
        dd.SelectedIndex = GetCurrentServerUrlIndex();
        return dd;
    }

    /// <summary>
    /// Called from BuildLayout after the LAN row exists, so the visibility update matches the
    /// restored selection.
    /// </summary>
    private void AddDevServerRows(DynamicLayout layout)
    {
        layout.AddRow(new Label { Text = "Server" });
        layout.AddRow(_serverUrlDropDown);
        layout.AddRow(_lanInputRow);
        UpdateLanInputVisibility();
        layout.AddRow(new Label { Text = "Core API" });
        layout.AddRow(_coreApiUrlDropDown);
        layout.AddRow(new Label { Text = "Reset first-run flag" });
        layout.AddRow(_resetFirstRunButton);
        layout.AddRow(_resetFirstRunStatus);
        // The blank label row acts as a spacer between these controls and the sections below.
        layout.AddSeparateRow(new Label { Text = " " });
    }

    private void HandleResetFirstRun()
    {
        // The status is made visible first so either message below is shown.
        _resetFirstRunStatus.Visible = true;
        try
        {
            Config.SetFirstRunPanelShown(false);
        }
        catch (System.Exception ex)
        {
            // Only the exception type name is logged.
            Log.Warn(new PluginLogEvent("FIRST_RUN_FLAG_RESET_FAILED", new Dictionary<string, object?>
            {
                ["error_type"] = ex.GetType().Name
            }));
            _resetFirstRunStatus.Text = "Couldn't reset the flag. Check the plugin log.";
            return;
        }

        Log.Info(new PluginLogEvent("FIRST_RUN_FLAG_RESET", null));
        _resetFirstRunStatus.Text = "Close the DalnoRel panel, then restart Rhino. The panel opens by itself.";
    }

    private void HandleServerUrlChanged()
    {
        int index = _serverUrlDropDown.SelectedIndex;
        // SelectedIndex is -1 when nothing is selected, and such indexes are ignored.
        if (index < 0 || index >= Config.ServerUrlOptions.Length) return;

        string url = Config.ServerUrlOptions[index];
        UpdateLanInputVisibility();

        // The LAN sentinel is stored as the server URL, and ApplyLanUrl reconnects only if the
        // textbox holds a usable octet.
        if (url == "lan://custom")
        {
            // Switching to custom LAN mode. Apply with the current LAN octet.
            Config.SetServerUrl("lan://custom");
            ApplyLanUrl();
        }
        else
        {
            Config.SetServerUrl(url);
            var plugin = DalnoRelPlugin.Instance;
            plugin?.ServerConnection?.Retry();
            // ServerUrlLabels is indexed by the same position as ServerUrlOptions.
            string label = Config.ServerUrlLabels[index];
            _messenger.Post(HostMessages.ShowToast($"Server: {label}. Connecting...", "info"));
        }
    }

    /// <summary>
    /// Runs on every keystroke, so typing "9" and then "98" applies and reconnects twice if both
    /// values are accepted.
    /// </summary>
    private void HandleLanOctetChanged() => ApplyLanUrl();

    private void ApplyLanUrl()
    {
        // Null text counts as empty; an empty octet clears the stored value and skips
        // reconnecting.
        string octet = _lanOctetTextBox.Text?.Trim() ?? "";
        if (octet.Length == 0)
        {
            Config.SetLanLastOctet("");
            return;
        }
        string url;
        try
        {
            url = Config.BuildLanUrl(octet);
        }
        catch (ArgumentException)
        {
            // An ArgumentException from BuildLanUrl becomes a warning toast, and the stored octet
            // is left unchanged.
            _messenger.Post(HostMessages.ShowToast($"Invalid LAN octet \"{octet}\" — enter 0-255.", "warning"));
            return;
        }
        // The octet is stored only after BuildLanUrl has accepted it.
        Config.SetLanLastOctet(octet);
        _messenger.Post(HostMessages.ShowToast($"Server: {url}. Connecting...", "info"));
        var plugin = DalnoRelPlugin.Instance;
        plugin?.ServerConnection?.Retry();
    }

    private void UpdateLanInputVisibility()
    {
        int index = _serverUrlDropDown.SelectedIndex;
        // Out-of-range or -1 indexes count as not custom, so the LAN input is hidden.
        bool isCustom = index >= 0
            && index < Config.ServerUrlOptions.Length
            && Config.ServerUrlOptions[index] == "lan://custom";
        _lanInputRow.Cells[0].Control.Visible = isCustom;
    }

    private static int GetCurrentServerUrlIndex()
    {
        // Tries the LAN sentinel first, then a case-insensitive match against the options.
        string current = Config.ServerUrl;

        // LAN mode is stored as the sentinel "lan://custom"; the textbox holds the actual IP.
        if (Config.IsLanServerSelected)
        {
            for (int i = 0; i < Config.ServerUrlOptions.Length; i++)
                if (Config.ServerUrlOptions[i] == "lan://custom")
                    return i;
        }

        for (int i = 0; i < Config.ServerUrlOptions.Length; i++)
        {
            if (string.Equals(Config.ServerUrlOptions[i], current, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return 0; // default to first option
    }

    private static DropDown BuildCoreApiUrlDropDown()
    {
        var dd = new DropDown();
        // Labels follow the order of CoreApiUrlOptions, since HandleCoreApiUrlChanged uses one
        // index for both arrays.
        for (int i = 0; i < Config.CoreApiUrlLabels.Length; i++)
            dd.Items.Add(Config.CoreApiUrlLabels[i]);

        dd.SelectedIndex = GetCurrentCoreApiUrlIndex();
        return dd;
    }

    /// <summary>
    /// Only stores the Core API URL and posts a toast; unlike a server change, it does not retry
    /// the connection.
    /// </summary>
    private void HandleCoreApiUrlChanged()
    {
        int index = _coreApiUrlDropDown.SelectedIndex;
        if (index < 0 || index >= Config.CoreApiUrlOptions.Length) return;

        string url = Config.CoreApiUrlOptions[index];
        Config.SetCoreApiBaseUrl(url);
        string label = Config.CoreApiUrlLabels[index];
        _messenger.Post(HostMessages.ShowToast($"Core API: {label}.", "info"));
    }

    private static int GetCurrentCoreApiUrlIndex()
    {
        string current = Config.CoreApiBaseUrl;
        for (int i = 0; i < Config.CoreApiUrlOptions.Length; i++)
        {
            if (string.Equals(Config.CoreApiUrlOptions[i], current, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        // An unmatched stored URL selects the first option.
        return 0;
    }

    /// <summary>
    /// Read by Refresh and by each AsyncInvoke callback.
    /// </summary>
    private bool _disposed;
    public void Dispose()
    {
        // Repeat calls return here, so the source is cancelled and disposed only once; the
        // controls are not disposed by this method.
        if (_disposed) return;
        _disposed = true;
        _cts?.Cancel();
        _cts?.Dispose();
    }
}
