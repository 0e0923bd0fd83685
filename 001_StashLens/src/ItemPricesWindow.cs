/*
 * Lists a snapshot's quotes in a read-only grid, sorted by name and filtered by the search box
 * against full and short names. Selecting a row fills the details line from Describe. The refresh
 * and scan work is supplied by the caller; the scan button waits three seconds and runs the scan
 * only if the window is still visible. SetSnapshot rebuilds the view so new data can be swapped
 * in, while the internal controls let the owner report status and progress.
 */
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Data;
using StashLens.Models;
using StashLens.Recognition;

namespace StashLens;

/// <summary>Searchable, sortable, read-only completed-snapshot inspector.</summary>
public sealed class ItemPricesWindow : System.Windows.Window
{
    internal readonly DataGrid Table;
    internal readonly TextBlock Status;
    internal readonly TextBox SearchBox;
    internal readonly System.Windows.Controls.Button RefreshButton;
    internal readonly System.Windows.Controls.ProgressBar Progress;
    private readonly TextBlock _intro;
    private readonly TextBlock _details;
    /// <summary>
    /// Null only before the first SetSnapshot, which is why the search handler uses a null check.
    /// </summary>
    private ListCollectionView? _view;

    public ItemPricesWindow(ItemSnapshot snapshot, string hotkey, bool inspection, Func<Task> scan, Func<Task> refresh)
    {
        Title = AppBranding.DisplayName + " — item prices"; Width = 980; Height = 690; MinWidth = 650; MinHeight = 420;
        Topmost = true; WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        AppTheme.Apply(this);
        var root = new DockPanel { Margin = new(22) }; Content = root;
        var header = new StackPanel(); DockPanel.SetDock(header, System.Windows.Controls.Dock.Top); root.Children.Add(header);
        // FindResource throws if no HeadingFont resource is found for this window.
        header.Children.Add(new TextBlock { Text = "ITEM PRICES", FontFamily = (System.Windows.Media.FontFamily)FindResource("HeadingFont"), FontSize = 32, FontWeight = System.Windows.FontWeights.Bold });
        _intro = new TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap };
        // _intro must exist before UpdateHint writes to it.
        UpdateHint(hotkey, inspection); header.Children.Add(_intro);
        SearchBox = new() { Margin = new(0, 8, 0, 10) }; SearchBox.ToolTip = "Search any item name"; header.Children.Add(SearchBox);
        var actions = new WrapPanel(); RefreshButton = new() { Content = "Refresh item prices", Height = 40, Margin = new(0, 10, 8, 10) }; actions.Children.Add(RefreshButton);
        System.Windows.Controls.Button scanButton;
        actions.Children.Add(scanButton = new() { Content = "Scan in 3 seconds", Height = 40, Margin = new(0, 10, 0, 10) }); header.Children.Add(actions);
        Status = new() { Foreground = AppTheme.Muted, TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 14 }; header.Children.Add(Status);
        Progress = new() { Minimum = 0, Maximum = 100, Visibility = System.Windows.Visibility.Collapsed, Margin = new(0, 6, 0, 8) }; header.Children.Add(Progress);
        var footer = new StackPanel(); DockPanel.SetDock(footer, System.Windows.Controls.Dock.Bottom); root.Children.Add(footer);
        _details = new TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new(0, 10, 0, 0) }; footer.Children.Add(_details);
        footer.Children.Add(new TextBlock { Text = "PvP estimates from tarkov.dev · base item only. Attachments, contents, condition and fees are not valued. No automatic buying or selling.", TextWrapping = System.Windows.TextWrapping.Wrap, Foreground = AppTheme.Muted, FontSize = 14, Margin = new(0, 8, 0, 0) });
        Table = new() { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, SelectionMode = System.Windows.Controls.DataGridSelectionMode.Single };
        root.Children.Add(Table);
        // Each member name is both the binding path and the sort path; the call order is the
        // column order.
        Column("Item", "Name", width: 320); Column("24h flea ₽", "Market24h", "{0:N0}"); Column("Best trader ₽", "TraderRubles", "{0:N0}");
        Column("Trader", "Trader"); Column("₽ / slot", "MarketPerSlot", "{0:N0}"); Column("Slots", "Slots", width: 65); Column("Quote date", "Updated", "{0:yyyy-MM-dd}", 115);
        // Refresh reruns the filter with the current text on every change.
        SearchBox.TextChanged += (_, _) => _view?.Refresh();
        // Clearing the selection keeps the last details shown.
        Table.SelectionChanged += (_, _) => { if (Table.SelectedItem is ItemQuote quote) _details.Text = Describe(quote); };
        RefreshButton.Click += async (_, _) => await refresh();
        scanButton.Click += async (_, _) =>
        {
            // Disabled during the wait and the scan so repeated clicks cannot stack scans; finally
            // re-enables it even if the scan throws.
            scanButton.IsEnabled = false;
            try
            {
                await Task.Delay(3000);
                // If the window was hidden or closed during the delay, the scan is skipped.
                if (IsVisible) await scan();
            }
            finally { scanButton.IsEnabled = true; }
        };
        // Called last because the filter reads SearchBox and ItemsSource is set on Table.
        SetSnapshot(snapshot);
    }

    void Column(string title, string member, string format = "", double width = 110)
    {
        Table.Columns.Add(new DataGridTextColumn { Header = title, Binding = new System.Windows.Data.Binding(member) { StringFormat = format }, SortMemberPath = member, Width = new(width) });
    }

    internal void UpdateHint(string hotkey, bool inspection)
        => _intro.Text = hotkey + ": " + (inspection ? "read an open inspection title" : "rescan an item near your cursor") + ". Left-click lookup and a movable panel are configurable in Settings.";

    internal void SetSnapshot(ItemSnapshot snapshot)
    {
        // ToList gives the view its own list, so sorting and filtering work on a copy of the
        // snapshot's items.
        _view = new(snapshot.Items.ToList());
        _view.SortDescriptions.Add(new("Name", ListSortDirection.Ascending));
        // An empty or blank search shows everything; otherwise a case-insensitive substring match
        // on Name or ShortName, so "abc" matches "ABC kit".
        _view.Filter = o => o is ItemQuote q && (string.IsNullOrWhiteSpace(SearchBox.Text) ||
            q.Name.Contains(SearchBox.Text, System.StringComparison.OrdinalIgnoreCase) || q.ShortName.Contains(SearchBox.Text, System.StringComparison.OrdinalIgnoreCase));
        Table.ItemsSource = _view;
        // RetrievedAt is shown in local time with the short "g" pattern.
        Status.Text = $"{snapshot.Items.Count:N0} items · cache fetched {snapshot.RetrievedAt.ToLocalTime():g}. Prices use each row’s quote date; refresh for newer data.";
    }

    /// <summary>
    /// A default Updated reads as unknown date and is flagged, as is any quote older than one day,
    /// so a 30-hour-old quote ends with " · OLD / UNDATED ESTIMATE"; items without a flea listing
    /// get a further note.
    /// </summary>
    internal static string Describe(ItemQuote item) =>
        $"{item.Name}\n24h flea: {item.MarketText} · Best trader: {item.TraderText}\n{item.Width} × {item.Height} slots · Quote: {(item.Updated == default ? "unknown date" : item.Updated.ToLocalTime().ToString("g"))}" +
        (item.Updated == default || DateTimeOffset.UtcNow - item.Updated > TimeSpan.FromDays(1) ? " · OLD / UNDATED ESTIMATE" : "") +
        (item.NoFlea ? " · No flea listing" : "");
}
