using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using StashLens.Models;
using StashLens.Recognition;
using StashLens.Services;
using Bitmap = System.Drawing.Bitmap;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

namespace StashLens;

public partial class MainWindow
{
    /// <summary>
    /// The item lookup behind the hotkey, click, hover and Inspect paths; callers hold _itemGate.
    /// A clickFrame is a frame the caller captured at the click and still owns; without one the
    /// foreground monitor is captured now. Inspection and hover polls leave the display alone when
    /// they find nothing, and tooltipOnly limits a hover read to the full-name tooltip.
    /// </summary>
    private Task LookupItemCoreAsync(Point cursor, bool automatic, CancellationToken request,
        bool inspectionRequest = false, ScreenCapture? clickFrame = null, bool hoverPoll = false,
        bool tooltipOnly = false)
        => ScanItem(cursor, hoverPoll, inspectionRequest, automatic, tooltipOnly, request, clickFrame);

    /// <summary>
    /// Milliseconds since the app process started, so a saved lookup shows whether it ran while the
    /// app was still warming up.
    /// </summary>
    private static double StartupMilliseconds
    {
        get
        {
            using var process = Process.GetCurrentProcess();
            return (DateTime.Now - process.StartTime).TotalMilliseconds;
        }
    }

    /// <summary>
    /// Adds one scan to the history. Runs on a worker thread; the diagnostic gate keeps it from
    /// writing while a support export reads the files, and a failed write is only logged.
    /// </summary>
    private void SaveItemScanHistory(Bitmap image, string json)
    {
        _itemDiagnosticGate.Wait();
        try { ItemScanHistory.Save(image, json); }
        catch (Exception ex) when (FailureDiagnostics.IsRecoverable(ex))
        {
            FailureDiagnostics.TryWrite(Path.Combine(DataFolder, "item-diagnostic-write-error.txt"), "Item scan history", ex);
        }
        finally { _itemDiagnosticGate.Release(); }
    }

    /// <summary>
    /// Sizes the window so its client area is width × height, keeping the current frame, then lays
    /// it out. The window's minimum and maximum sizes still apply.
    /// </summary>
    private void SetClientSize(double width, double height)
    {
        Width = width + ActualWidth - WindowSurface.ActualWidth;
        Height = height + ActualHeight - WindowSurface.ActualHeight;
        UpdateLayout();
    }

    /// <summary>
    /// Runs the dispatcher's queued work down to Background priority, so posted updates are applied
    /// before the caller reads the UI.
    /// </summary>
    private void DoEvents() => Dispatcher.Invoke(() => { }, DispatcherPriority.Background);

    /// <summary>
    /// Runs the click-price checks, then checks that the item tools refuse the ammo shortcut and
    /// save a valid set of lookup settings for the next session.
    /// </summary>
    private async Task CheckToolsAsync(string directory, Action<bool, string> require)
    {
        await CheckClickPricesAsync(directory, require);
        var hotkey = _settings.ItemLookupHotkey;
        var seconds = ItemDurationBox.Text;
        try
        {
            ItemHotkeyBox.SelectedItem = _settings.Hotkey;
            SaveTools_Click(this, new RoutedEventArgs());
            require(_settings.ItemLookupHotkey == hotkey && ItemLookupState.Text == "Choose a different key from your ammunition shortcut.",
                "Item tools refuse the ammo shortcut as the item lookup key");
            // F7 is never the ammo shortcut here, which the earlier checks set to F9.
            ItemHotkeyBox.SelectedItem = "F7";
            ItemDurationBox.Text = 2.5.ToString(System.Globalization.CultureInfo.CurrentCulture);
            SaveTools_Click(this, new RoutedEventArgs());
            var saved = AppSettings.Load();
            require(ItemLookupState.Text == "Lookup settings saved." && saved.ItemLookupHotkey == "F7" && saved.ItemPriceSeconds == 2.5,
                "Item tools save the lookup key and card duration for the next session");
        }
        finally
        {
            ItemHotkeyBox.SelectedItem = hotkey;
            ItemDurationBox.Text = seconds;
            SaveTools_Click(this, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Saves a generated frame the way ammo scans keep their latest frame, then checks its log
    /// against the frame and that the support ZIP carries both files.
    /// </summary>
    private Task CheckCurrentUserFramesAsync(string directory, Action<bool, string> require)
    {
        var detailed = _settings.DetailedItemDiagnostics;
        try
        {
            _settings.DetailedItemDiagnostics = true;
            using var frame = new ScreenCapture(new Bitmap(640, 360), new Rectangle(1920, 0, 640, 360), "[GENERATED AMMO FRAME]");
            SaveCapturedDiagnostic("last-ammo-frame", frame, new { Check = "current user frame" });
            using var log = JsonDocument.Parse(File.ReadAllText(Path.Combine(DataFolder, "last-ammo-frame.json")));
            var png = File.ReadAllBytes(Path.Combine(DataFolder, "last-ammo-frame.png"));
            require(ReadRectangle(log.RootElement.GetProperty("Bounds")) == frame.Bounds
                && log.RootElement.GetProperty("MonitorDevice").GetString() == frame.MonitorDevice
                && log.RootElement.GetProperty("ImageSha256").GetString() == Convert.ToHexString(SHA256.HashData(png)),
                "The latest ammo frame is kept with its monitor bounds and the hash of its exact PNG");
            var zipPath = Path.Combine(directory, "current-frame-export.zip");
            WriteItemScanZip(zipPath, null, null, true);
            using var zip = ZipFile.OpenRead(zipPath);
            require(zip.GetEntry("scans/last-ammo-frame.png") is not null && zip.GetEntry("scans/last-ammo-frame.json") is not null,
                "The support ZIP carries the latest ammo frame with its log");
        }
        finally { _settings.DetailedItemDiagnostics = detailed; }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks that a market capture which fails, or is cancelled during its wait, still shows every
    /// hidden app window again without activating it.
    /// </summary>
    private async Task CheckMarketRecoveryAsync(string directory, Action<bool, string> require)
    {
        bool activates = ShowActivated;
        int captures = 0;
        bool hiddenDuringCapture = false;
        ScreenCapture Fail()
        {
            captures++;
            hiddenDuringCapture = !IsVisible;
            throw new IOException("Generated market capture failure");
        }
        try { await CaptureMarketMonitorAsync(Fail, CancellationToken.None); }
        catch (IOException) { }
        require(captures == 1 && hiddenDuringCapture && IsVisible && ShowActivated == activates,
            "A failed market capture hides the app only while capturing and then restores it");
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        try { await CaptureMarketMonitorAsync(Fail, cancelled.Token); }
        catch (OperationCanceledException) { }
        require(captures == 1 && IsVisible && ShowActivated == activates,
            "A cancelled market capture takes no screenshot and restores the app");
    }

    /// <summary>
    /// Checks the market parts of the ammo library rows (price display and sorting) and the market
    /// diagnostics record.
    /// </summary>
    private Task CheckMarketComponentsAsync(string directory, Action<bool, string> require)
    {
        var template = new AmmoLibraryWindow.Row { Facts = _library.Rounds.First() };
        var cheap = RowWithMarket("""{"avg24hPrice":99}""", template);
        var dear = RowWithMarket("""{"avg24hPrice":1234.5}""", template);
        var unpriced = RowWithMarket("""{"avg24hPrice":null}""", template);
        require(cheap.Price == "99" && dear.Price == "1234.5" && unpriced.Price == "—",
            "Library prices come from each round's market data");
        foreach (var direction in new[] { ListSortDirection.Ascending, ListSortDirection.Descending })
            require(AmmoLibraryWindow.CompareField(unpriced, dear, "Price", direction) > 0 &&
                AmmoLibraryWindow.CompareField(cheap, dear, "Price", direction) == (direction == ListSortDirection.Ascending ? -1 : 1),
                $"Sorting prices {direction} orders priced rounds and keeps rounds without market data last");
        SaveMarketDiagnostics(new MarketScan([], "Generated empty market scan"));
        using var log = JsonDocument.Parse(File.ReadAllText(Path.Combine(DataFolder, "last-market-recognition.json")));
        require(log.RootElement.GetProperty("Semantics").GetString()!.EndsWith("not price/value ranking", StringComparison.Ordinal)
            && log.RootElement.GetProperty("scan").GetProperty("DataDescription").GetString() == "Generated empty market scan",
            "Market diagnostics keep the scan with its ranking semantics");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks the windows opened beside the main window: the single item prices window that mirrors
    /// the lookup status, and the ammo library with its search and armour class.
    /// </summary>
    private Task CheckSharedWindowsAsync(string directory, Action<bool, string> require)
    {
        var (status, lookupStatus) = (ValueStateText.Text, ItemLookupState.Text);
        ItemPrices_Click(this, new RoutedEventArgs());
        var prices = _itemWindow;
        try
        {
            ItemPrices_Click(this, new RoutedEventArgs());
            require(prices is not null && ReferenceEquals(_itemWindow, prices) && ReferenceEquals(prices.Owner, this) && prices.Topmost,
                "Item prices opens one owned topmost window and a second request reuses it");
            UpdateItemFeedbackText("Identified: generated check");
            require(prices!.Status.Text == "Identified: generated check", "The item prices window shows the lookup status");
            RenderWindow(prices, directory, "item-prices-window.png", 980, 690);
        }
        finally
        {
            prices?.Close();
            (ValueStateText.Text, ItemLookupState.Text) = (status, lookupStatus);
        }
        require(_itemWindow is null, "Closing the item prices window lets the next request open a new one");

        var library = new AmmoLibraryWindow(_library, 4) { Owner = this };
        try
        {
            library.Show();
            int all = library.VisibleRows.Count;
            require(all > 0 && library.VisibleRows.All(IsPenetrationApplicable), "The ammo library lists only rounds with penetration data");
            var calibre = library.VisibleRows[0].Calibre;
            library.SearchBox.Text = calibre;
            require(library.VisibleRows.Count > 0 && library.VisibleRows.Count < all && library.VisibleRows.All(row =>
                (row.Code + " " + row.Calibre + " " + row.Facts.FullName).Contains(calibre, StringComparison.OrdinalIgnoreCase)),
                "Searching the ammo library narrows it to matching rounds");
            library.ArmorClasses.SelectedItem = 5;
            require(library.Table.Columns.Any(column => Equals(column.Header, "Tier vs class 5")), "Changing armour class regrades the library");
            RenderWindow(library, directory, "ammo-library.png", 1100, 820);
        }
        finally { library.Close(); }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs a real inventory scan of three generated cells on the UI thread and checks that the
    /// progress bars advance with every slot while it runs, and ignore reports after cancellation.
    /// </summary>
    private Task CheckScanProgressAsync(string directory, Action<bool, string> require, Action doEvents)
    {
        ShowHomeMode(1);
        using var cts = new CancellationTokenSource();
        _running = cts;
        var tracked = TrackScan(cts);
        var shown = new List<double>();
        using var frame = new Bitmap(189, 63);
        Rectangle[] cells = [new(0, 0, 63, 63), new(63, 0, 63, 63), new(126, 0, 63, 63)];
        try
        {
            // Each report is posted to the dispatcher and pumped at once, so the bar is read while
            // the scan is still going.
            _scanner.ScanCells(frame, cells, _settings, cts.Token, new InlineProgress(p =>
            {
                tracked.Report(p);
                doEvents();
                shown.Add(ScanProgressBar.Value);
            }));
            double[] expected = [0, 100 / 3d, 200 / 3d, 100];
            require(shown.Count == 4 && shown.Zip(expected).All(v => Math.Abs(v.First - v.Second) < .01)
                && SettingsProgressBar.Value == 100 && CurrentState.Text == "Recognising ammunition · 3 / 3 slots",
                "Inventory scan progress advances with every slot while the scan runs");
            RenderWindow(this, directory, "scan-progress.png", CompactWidth, OpeningHeight);
            cts.Cancel();
            tracked.Report(new ScanProgress(1, 3));
            doEvents();
            require(ScanProgressBar.Value == 100, "Progress reported after cancelling a scan is ignored");
        }
        finally
        {
            _running = null;
            ClearActivity();
            UpdateScanAction();
        }
        return Task.CompletedTask;
    }
}
