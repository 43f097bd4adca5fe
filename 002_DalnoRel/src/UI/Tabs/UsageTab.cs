/*
 * Shows the current user's usage and, when allowed, the organization's balance and grants, all in
 * one scrollable Eto.Forms layout. Refresh cancels any earlier load, puts every section into a
 * "Loading…" state and starts LoadAsync without awaiting it. LoadAsync awaits the presenter off
 * the UI thread, then posts the finished view back through Application.Instance.AsyncInvoke to
 * Render. Render and its helpers switch each section between its status label and its data
 * control. Both grids stay bound to backing lists owned by the tab, which are refilled in place.
 */
using Eto.Drawing;
using Eto.Forms;
using DalnoRel.Server;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DalnoRel.UI.Tabs;


// The Usage tab. Own-profile stats are always fetched and shown; the organization
// section (balance + grants) is included only when the grants gate says so.
// Each section is rendered from its own status, so a failed section shows an
// in-place "Couldn't load" message. The tab fetches on Refresh.
internal sealed class UsageTab : IDisposable
{

    public Control Content { get; }

    private readonly UsageTabPresenter _presenter;
    /// <summary>
    /// Called on every Refresh rather than once, so a change in the grants gate takes effect on the
    /// next refresh.
    /// </summary>
    private readonly System.Func<bool> _canReadGrants;
    /// <summary>
    /// These list instances are the grids' DataStore from construction onward; ReplaceRows refills
    /// them instead of swapping in new lists.
    /// </summary>
    private readonly List<ActivityRow> _activityRows = new();
    private readonly List<GrantRow> _grantRows = new();
    private readonly Label _usageStatus;
    private readonly Label _creditsUsedValue;
    private readonly Label _messagesValue;
    private readonly Panel _tilesPanel;
    private readonly Label _activityStatus;
    private readonly GridView _activityGrid;
    private readonly Panel _orgSection;
    private readonly Label _balanceLabel;
    private readonly Label _grantsStatus;
    private readonly GridView _grantsGrid;
    /// <summary>
    /// Source for the most recent load only; each Refresh replaces it, and its token decides
    /// whether a finished load may still render.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _disposed;

    public UsageTab(UsageTabPresenter presenter, System.Func<bool> canReadGrants)
    {
        _presenter = presenter;
        _canReadGrants = canReadGrants;

        // Order matters: the tile, balance and grants controls must exist before BuildTilesPanel,
        // BuildOrgSection and BuildLayout add them to containers.
        _usageStatus = StatusLabel();
        _creditsUsedValue = ValueLabel();
        _messagesValue = ValueLabel();
        _tilesPanel = BuildTilesPanel();

        _activityStatus = StatusLabel();
        _activityGrid = BuildActivityGrid();

        _balanceLabel = new Label { Text = "Balance: —", Font = new Font(SystemFont.Bold, 12F) };
        _grantsStatus = StatusLabel();
        _grantsGrid = BuildGrantsGrid();
        _orgSection = BuildOrgSection();

        Content = BuildLayout();
    }

    public void Refresh()
    {
        if (_disposed) return;

        // Cancelling the previous source makes an older, slower load drop its result instead of
        // overwriting the newer one.
        _cts?.Cancel();
        _cts?.Dispose();
        var cts = new CancellationTokenSource();
        _cts = cts;

        // The gate is read once, so the loading placeholders and the fetch agree on whether the
        // org section is included.
        var includeOrg = _canReadGrants();
        SetLoading(includeOrg);
        // The task is discarded; LoadAsync catches its own exceptions and decides by itself
        // whether to render.
        _ = LoadAsync(includeOrg, cts.Token);
    }

    private async Task LoadAsync(bool includeOrg, CancellationToken token)
    {
        UsageTabView view;
        try
        {
            // ConfigureAwait(false) lets the continuation run off the UI thread, which is why
            // every control update below goes through AsyncInvoke.
            view = await _presenter.LoadAsync(includeOrg, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A cancelled load renders nothing; the Refresh or Dispose that cancelled it now owns
            // the UI.
            return;
        }
        catch (Exception)
        {
            // Any other failure becomes an all-error view, so every section shows its retry text
            // instead of staying on "Loading…".
            Log.Warn(new PluginLogEvent("USAGE_TAB_LOAD_FAILED"));
            view = AllErrorView(includeOrg);
        }

        // Checked before queuing so a superseded load doesn't post a UI callback at all.
        if (token.IsCancellationRequested)
            return;

        Application.Instance.AsyncInvoke(() =>
        {
            // Checked again on the UI thread because Refresh or Dispose can run between queuing
            // and execution.
            if (token.IsCancellationRequested || _disposed)
                return;
            Render(view);
        });
    }

    private void SetLoading(bool includeOrg)
    {
        _usageStatus.Visible = true;
        _usageStatus.Text = "Loading…";
        _tilesPanel.Visible = false;

        _activityStatus.Visible = true;
        _activityStatus.Text = "Loading…";
        _activityGrid.Visible = false;

        // The org section is shown or hidden to match the gate, and its contents are reset to
        // placeholders either way.
        _orgSection.Visible = includeOrg;
        _grantsStatus.Visible = true;
        _grantsStatus.Text = "Loading…";
        _grantsGrid.Visible = false;
        _balanceLabel.Text = "Balance: —";
    }

    private void Render(UsageTabView view)
    {
        RenderTiles(view.MyUsage);
        RenderActivity(view.MyUsage);
        RenderOrg(view.Org);
    }

    private void RenderTiles(MyUsageView usage)
    {
        // Only Ready with non-null Tiles fills the tiles; Empty, Error or a Ready view with null
        // Tiles all show the retry message.
        if (usage.TilesStatus == SectionStatus.Ready && usage.Tiles != null)
        {
            _usageStatus.Visible = false;
            _tilesPanel.Visible = true;
            _creditsUsedValue.Text = usage.Tiles.CreditsUsed;
            _messagesValue.Text = usage.Tiles.Messages;
        }
        else
        {
            _tilesPanel.Visible = false;
            _usageStatus.Visible = true;
            _usageStatus.Text = "Couldn't load usage. Click Refresh to retry.";
        }
    }

    private void RenderActivity(MyUsageView usage)
    {
        // Ready shows the grid, Empty gets its own message, and every other status is treated as
        // an error.
        switch (usage.ActivityStatus)
        {
            case SectionStatus.Ready:
                _activityStatus.Visible = false;
                _activityGrid.Visible = true;
                ReplaceRows(_activityRows, usage.Activity, _activityGrid);
                break;
            case SectionStatus.Empty:
                ShowStatus(_activityStatus, _activityGrid, "No recent activity.");
                break;
            default:
                ShowStatus(_activityStatus, _activityGrid, "Couldn't load activity. Click Refresh to retry.");
                break;
        }
    }

    private void RenderOrg(OrgView org)
    {
        // Visibility comes from the view, not the gate; in the error path it mirrors includeOrg,
        // so a denied org section stays hidden.
        _orgSection.Visible = org.Visible;
        if (!org.Visible)
            return;

        switch (org.Status)
        {
            case SectionStatus.Ready:
                // The balance is shown only for Ready; the other branches reset it to the dash
                // placeholder.
                _balanceLabel.Text = $"Balance: {org.Balance}";
                _grantsStatus.Visible = false;
                _grantsGrid.Visible = true;
                ReplaceRows(_grantRows, org.Grants, _grantsGrid);
                break;
            case SectionStatus.Empty:
                _balanceLabel.Text = "Balance: —";
                ShowStatus(_grantsStatus, _grantsGrid, "No active grants.");
                break;
            default:
                _balanceLabel.Text = "Balance: —";
                ShowStatus(_grantsStatus, _grantsGrid, "Couldn't load grants. Click Refresh to retry.");
                break;
        }
    }

    private static void ShowStatus(Label status, Control grid, string text)
    {
        status.Visible = true;
        status.Text = text;
        grid.Visible = false;
    }

    /// <summary>
    /// Refills the backing list in place and then reassigns it to DataStore, so the grid re-reads
    /// the rows even though the list instance is unchanged.
    /// </summary>
    private static void ReplaceRows<T>(List<T> backing, IReadOnlyList<T> rows, GridView grid) where T : class
    {
        backing.Clear();
        backing.AddRange(rows);
        grid.DataStore = backing;
    }

    /// <summary>
    /// Marks every section Error with null tiles and empty row arrays; org visibility follows
    /// includeOrg, so RenderOrg hides or shows it exactly as SetLoading did.
    /// </summary>
    private static UsageTabView AllErrorView(bool includeOrg) => new(
        new MyUsageView(SectionStatus.Error, null, SectionStatus.Error, System.Array.Empty<ActivityRow>()),
        new OrgView(includeOrg, SectionStatus.Error, null, System.Array.Empty<GrantRow>()));

    /// <summary>
    /// Status labels start hidden and empty; SetLoading and the render methods make them visible.
    /// </summary>
    private static Label StatusLabel() => new()
    {
        Text = "",
        TextColor = SystemColors.DisabledText,
        Visible = false
    };

    private static Label ValueLabel() => new()
    {
        Text = "—",
        Font = new Font(SystemFont.Bold, 16F)
    };

    private Panel BuildTilesPanel()
    {
        // Hidden until a Ready usage view arrives; the trailing null with xscale is a stretching
        // spacer that keeps the two tiles packed to the left.
        var row = new DynamicLayout { Spacing = new Size(24, 2), Visible = false };
        row.BeginHorizontal();
        row.Add(BuildTile("Credits used", _creditsUsedValue));
        row.Add(BuildTile("Messages", _messagesValue));
        row.Add(null, xscale: true);
        row.EndHorizontal();
        return row;
    }

    private static Control BuildTile(string caption, Label value)
    {
        var tile = new DynamicLayout { Spacing = new Size(0, 2) };
        tile.AddRow(new Label { Text = caption, TextColor = SystemColors.DisabledText });
        tile.AddRow(value);
        return tile;
    }

    // Activity and grants grids: no pager, fixed height.
    private GridView BuildActivityGrid()
    {
        var grid = new GridView
        {
            ShowHeader = true,
            AllowColumnReordering = false,
            Visible = false,
            Height = 160
        };
        grid.Columns.Add(new GridColumn
        {
            HeaderText = "Date",
            DataCell = new TextBoxCell { Binding = Binding.Property<ActivityRow, string>(r => r.Date) },
            Width = 140
        });
        grid.Columns.Add(new GridColumn
        {
            HeaderText = "Cost",
            DataCell = new TextBoxCell { Binding = Binding.Property<ActivityRow, string>(r => r.Cost) },
            Width = 120
        });
        // Binding the backing list here means later refreshes only need to refill it.
        grid.DataStore = _activityRows;
        return grid;
    }

    private GridView BuildGrantsGrid()
    {
        var grid = new GridView
        {
            ShowHeader = true,
            AllowColumnReordering = false,
            Visible = false,
            Height = 160
        };
        grid.Columns.Add(new GridColumn
        {
            HeaderText = "Type",
            DataCell = new TextBoxCell { Binding = Binding.Property<GrantRow, string>(r => r.Type) },
            Width = 140
        });
        grid.Columns.Add(new GridColumn
        {
            HeaderText = "Remaining",
            DataCell = new TextBoxCell { Binding = Binding.Property<GrantRow, string>(r => r.Remaining) },
            Width = 100
        });
        grid.Columns.Add(new GridColumn
        {
            HeaderText = "Budget",
            DataCell = new TextBoxCell { Binding = Binding.Property<GrantRow, string>(r => r.Budget) },
            Width = 100
        });
        grid.Columns.Add(new GridColumn
        {
            HeaderText = "Expires",
            DataCell = new TextBoxCell { Binding = Binding.Property<GrantRow, string>(r => r.Expires) },
            Width = 120
        });
        // Same pattern as the activity grid: bound once to the backing list that ReplaceRows
        // refills.
        grid.DataStore = _grantRows;
        return grid;
    }

    private Panel BuildOrgSection()
    {
        // Starts hidden; SetLoading and RenderOrg control its visibility on each refresh.
        var section = new DynamicLayout { Spacing = new Size(8, 8), Visible = false };
        section.AddRow(new Label { Text = "Organization", Font = new Font(SystemFont.Bold, 10F) });
        section.AddRow(_balanceLabel);
        section.AddRow(new Label { Text = "Credit grants", Font = new Font(SystemFont.Bold, 10F) });
        section.AddRow(_grantsStatus);
        section.AddRow(_grantsGrid);
        return section;
    }

    private Control BuildLayout()
    {
        var refreshButton = new Button { Text = "Refresh" };
        // The button runs the same Refresh, so clicking during a load cancels that load and starts
        // a fresh one.
        refreshButton.Click += (_, _) => Refresh();

        var layout = new DynamicLayout { Padding = new Padding(12), Spacing = new Size(8, 8) };
        layout.BeginHorizontal();
        layout.Add(new Label { Text = "My usage", Font = new Font(SystemFont.Bold, 12F) });
        // The stretching spacer pushes the Refresh button to the right edge of the header row.
        layout.Add(null, xscale: true);
        layout.Add(refreshButton);
        layout.EndHorizontal();
        layout.AddRow(_usageStatus);
        layout.AddRow(_tilesPanel);

        layout.AddRow(new Label { Text = "My recent activity", Font = new Font(SystemFont.Bold, 10F) });
        layout.AddRow(_activityStatus);
        layout.AddRow(_activityGrid);
        layout.AddRow(_orgSection);

        // Wrapped in a Scrollable so the sections remain reachable when the tab is shorter than
        // the layout.
        return new Scrollable
        {
            Content = layout,
            Border = BorderType.None
        };
    }

    public void Dispose()
    {
        // Safe to call repeatedly; only the first call cancels.
        if (_disposed)
            return;
        // The flag is set before cancelling, so any render already queued through AsyncInvoke sees
        // _disposed and skips.
        _disposed = true;
        _cts?.Cancel();
        _cts?.Dispose();
    }
}
