/*
 * Wires the main window's item-value page, its sizing and its startup. Click handlers change
 * _settings, save, then call ConfigureItemAutomation and RefreshValueHome so settings and visible
 * controls stay in step. The constructor loads settings, prices and a recognition model,
 * preferring a cached metadata snapshot with items and otherwise building a scanner from bundled
 * dated visual items and starter references. Window_Loaded checks for updates before it registers
 * hotkeys, timers and the tray icon, and WindowProc routes the hotkey messages. Height is capped
 * by FitHeight, reached through QueueHeightFit, which merges layout, DPI, move and scroll-extent
 * changes into one deferred pass.
 */
using System.IO;
using System.Windows;

using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json;
using System.Threading;

using Forms = System.Windows.Forms;
using Brush = System.Windows.Media.Brush;
using Image = System.Windows.Controls.Image;
using StashLens.Services;
using StashLens.Models;
using StashLens.Recognition;
using IntPtr = System.IntPtr;
using Point = System.Windows.Point;
using Window = System.Windows.Window;


namespace StashLens;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the value-page controls from _settings; callers change and save settings first,
    /// then call this. The instruction text tests hover first, then shift+click, then plain click,
    /// so hover wins when both flags are set.
    /// </summary>
    private void RefreshValueHome()
    {
        ValueToggleButton.Content = _settings.AutoItemLookup ? "ITEM LOOKUP IS ON" : "START ITEM LOOKUP";
        AutoHoverBox.IsChecked = _settings.AutoHoverScan;
        ValueInstructions.Text = (_settings.AutoHoverScan ? "Hover over" :
            _settings.ItemClickRequiresShift ? "Shift + click" : "Click") +
            " an item or open Inspect in Tarkov. " + _settings.ItemLookupHotkey + " rescans manually.";
        ValueQuoteView();
        // The index is clamped to the three display choices; a stored mode of 5 selects index 2,
        // and setting SelectedIndex raises ValueDisplay_Changed, which then stores the clamped
        // value once the form is ready.
        if (ValueDisplayBox.SelectedIndex != _settings.ItemOverlayMode)
        {
            ValueDisplayBox.SelectedIndex = Math.Clamp(_settings.ItemOverlayMode, 0, 2);
        }
        ValuePinLockButton.Content = _settings.ItemPanelLocked ? "Unlock panel" : "Pin / lock panel";
    }

    private void ToggleValueLookup_Click(object sender, RoutedEventArgs e)
    {
        // The flag is mirrored to the settings-page checkbox and saved, then automation is
        // reconfigured before the home page is refreshed.
        _settings.AutoItemLookup = !_settings.AutoItemLookup;
        AutoItemLookupBox.IsChecked = _settings.AutoItemLookup;
        _settings.Save(); ConfigureItemAutomation(); RefreshValueHome();
        // Written last, so this outcome is the message left on screen after the refresh.
        ValueStateText.Text = _settings.AutoItemLookup
            ? "Ready · click an item or open Inspect"
            : "Item lookup paused";
    }

    private void ValueDisplay_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes raised while the constructor is still filling controls, before
        // _formReady is set.
        if (!_formReady) return;
        _settings.ItemOverlayMode = Math.Clamp(ValueDisplayBox.SelectedIndex, 0, 2);
        // Keeps the settings-page display box in step with the home-page box.
        ItemDisplayBox.SelectedIndex = _settings.ItemOverlayMode;
        _settings.Save(); ConfigureItemAutomation();
    }

    private void TogglePinLock_Click(object sender, RoutedEventArgs e)
    {
        // A mode of 0 is switched to 2 before the lock flag flips; this also happens when
        // unlocking.
        if (_settings.ItemOverlayMode == 0) _settings.ItemOverlayMode = 2;
        _settings.ItemPanelLocked = !_settings.ItemPanelLocked;
        ItemPanelLockBox.IsChecked = _settings.ItemPanelLocked;
        ItemDisplayBox.SelectedIndex = _settings.ItemOverlayMode;
        _settings.Save(); ConfigureItemAutomation(); RefreshValueHome();
    }

    private void ValueSettings_Click(object sender, RoutedEventArgs e)
    {
        // Deferred at Loaded priority so the settings page is laid out before the item lookup
        // section is scrolled into view.
        OpenSettings_Click(sender, e);
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(() => ItemLookupSection.BringIntoView()));
    }

    private void ValueColours_Click(object sender, RoutedEventArgs e)
    {
        // The prior thresholds are kept so a failed save can restore them in memory.
        var original = _settings.ValueThresholds;
        var editor = new ItemValueThresholdsWindow(original) { Owner = this };
        // Cancelling, or getting back thresholds equal to the current ones, skips both the save
        // and the refresh.
        if (editor.ShowDialog() != true || editor.Thresholds == original) return;
        try
        {
            _settings.ValueThresholds = editor.Thresholds; _settings.Save();
        }
        catch (Exception error) when (FailureDiagnostics.IsRecoverable(error))
        {
            // Rolls back so memory matches what was last saved, and returns before the views pick
            // up colours that were not stored.
            _settings.ValueThresholds = original;
            ValueStateText.Text = "Could not save value colours."; return;
        }
        RefreshValueThresholds();
    }

    private void RefreshValueThresholds()
    {
        // One thresholds value is pushed to the legend, the quote view, and the item panel and
        // card when they exist.
        var levels = _settings.ValueThresholds;
        ValueBandLegend.Text = PriceTextView.ValueLegend(levels);
        ValueQuoteView().SetValueThresholds(levels);
        _itemPanel?.SetValueThresholds(levels);

        _itemCard?.SetValueThresholds(levels);
    }

    private async void ManualValueScan_Click(object sender, RoutedEventArgs e)
    {
        // The fixed delay gives the user time to bring the game window forward before the lookup
        // reads the screen.
        ValueStateText.Text = "Switch to Tarkov · scanning in 3 seconds…";
        await Task.Delay(3000);
        // Skipped if the window started closing during the delay.
        if (!_closing) await LookupItemAsync();
    }

    private async void PrepareValueImages_Click(object sender, RoutedEventArgs e)
    {
        // Not forced, so an image setup that already succeeded with icons ready is reused.
        await PreparePriceImagesAsync(false);
    }

    private async void ImportItemImages_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Choose a folder containing item-ID PNG images"
        };
        if (dialog.ShowDialog(this) != true) return;

        // Accept either the containing folder or its icons folder.
        string selected = dialog.FolderName;
        // Candidates are tried in order; the first holding at least 100 PNGs wins, otherwise the
        // chosen folder itself is checked below.
        string[] candidates =
        [
            selected,
            Path.Combine(selected, "icons"),
            Path.Combine(selected, "Data", "icons")
        ];
        // Take(100) stops enumerating once the threshold is met, so a large folder is not listed
        // in full just to qualify.
        string folder = candidates.FirstOrDefault(path =>
            Directory.Exists(path) && Directory.EnumerateFiles(path, "*.png").Take(100).Count() == 100) ?? selected;
        int pngCount = Directory.EnumerateFiles(folder, "*.png").Count();
        // The chosen folder is counted in full; with fewer than 100 PNGs nothing is saved and no
        // rebuild starts.
        if (pngCount < 100)
        {
            ValueDataState.Text = "Choose the images folder containing item-ID PNG files.";
            return;
        }
        _settings.ItemImageFolder = folder; _settings.Save();
        _imageSetup = null; // force a fresh rebuild so changed files are not ignored
        // Forced so a reader whose icons are already ready is still rebuilt from the new folder.
        await PreparePriceImagesAsync(true);
    }

    private async Task PreparePriceImagesAsync(bool force = false)
    {
        // Image preparation does nothing while closing or when the app runs as a startup check.
        if (_closing || Application.Current is App { IsStartupCheck: true })
        {
            return;
        }

        // Without force, a reader task that finished successfully with icons ready needs no
        // further work.
        if (!force && _itemVisionReaderTask is { IsCompletedSuccessfully: true } && _itemVisionReaderTask.Result.IconsReady)
        {
            return;
        }
        // A setup still running is awaited instead of starting a second one, so concurrent callers
        // share one build.
        if (_imageSetup is { IsCompleted: false })
        {
            await _imageSetup; return;
        }
        // A finished or faulted earlier task is replaced by a fresh run.
        _imageSetup = PrepareItemImagesAsync();
        await _imageSetup;
    }

    private void ShowImageSetupStatus(string details, string summary)
    {
        // The details line is written on every call; only the summary line is conditional.
        ValueDataState.Text = details;
        // Startup does not preempt a visible lookup result or failure.
        if (ValueQuoteContent.Content is not PriceTextView view ||
            view.ScanState == PriceScanState.Idle)
        {
            ValueStateText.Text = summary;
        }
    }

    private void ConfigureInspectionTimer()
    {
        // Stop, then remove and re-add the handler, so repeated calls leave one Tick subscription
        // and a timer that runs only when the conditions below hold.
        _inspectionTimer.Stop();
        _inspectionTimer.Tick -= InspectionTimer_Tick;
        _inspectionTimer.Tick += InspectionTimer_Tick;
        // Polling needs auto lookup and inspection scanning on, a detection mode other than 1, and
        // a run that is not a startup check.
        if (_settings.AutoItemLookup && _settings.AutoInspectionScan &&
            _settings.ItemDetectionMode != 1 &&
            !(Application.Current is App { IsStartupCheck: true }))
        {
            _inspectionTimer.Start();
        }
    }

    private async void InspectionTimer_Tick(object? sender, EventArgs e)
    {
        // Backs off while a recently confirmed price is still showing: with ItemPriceSeconds of 4,
        // ticks within 5 seconds of the last confirmation return at once.
        if (DateTime.UtcNow - _lastConfirmedItemAt <
            TimeSpan.FromSeconds(_settings.ItemPriceSeconds + 1)) return;

        // Updates, running scans, item lookups, pending clicks and countdowns all take precedence
        // over this background poll.
        if (_closing || _updating || _updatePromptOpen ||
            _running is not null || _itemRunning is not null ||
            _pendingItemClick is not null || _scanCountdown is not null)
        {
            return;
        }
        // Polls only while the game window is in front and the cursor is visible.
        if (!ItemClickListener.IsTarkovWindow(Native.GetForegroundWindow()) ||
            !ItemClickListener.CursorVisible)
        {
            return;
        }
        // Zero-timeout wait: if another lookup holds the gate, this tick is dropped rather than
        // queued, and the gate is released only when it was taken.
        if (!await _itemGate.WaitAsync(0)) return;
        try
        {
            // Uses the live cursor position and the data lifetime token, marked as an inspection
            // request.
            await LookupItemCoreAsync(Forms.Cursor.Position, true, _dataLifetime.Token,
                inspectionRequest: true);
        }
        catch (OperationCanceledException)
        {
            // The user or shutdown superseded this poll.
        }
        catch (Exception error) when (FailureDiagnostics.IsRecoverable(error))
        {
            // Errors are reported only while the window is still open.
            if (!_closing)
            {
                ValueStateText.Text = "Inspection scan unavailable: " + error.GetBaseException().Message;
            }
        }
        finally { _itemGate.Release(); }
    }

    private void OpacitySlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_formReady) return;
        // Both sliders are read on every change, so moving either one saves both values.
        _settings.CursorPriceOpacity = CursorOpacitySlider.Value;
        _settings.PinnedPriceOpacity = PinnedOpacitySlider.Value;
        // Open overlays take the new opacity at once.
        if (_itemCard is not null) _itemCard.Opacity = _settings.CursorPriceOpacity;
        if (_itemPanel is not null) _itemPanel.Opacity = _settings.PinnedPriceOpacity;
        // A failed save keeps the new opacity for this session and only reports the failure.
        try { _settings.Save(); }
        catch (Exception error) when (FailureDiagnostics.IsRecoverable(error))
        {
            ValueStateText.Text = "Opacity changed; settings could not be saved.";
        }
    }


    private void InitializeWindowBounds()
    {
        // Width is fixed by setting minimum, maximum and current to CompactWidth; only height can
        // change.
        MinWidth = MaxWidth = Width = CompactWidth;
        Height = OpeningHeight;
        MinHeight = ShortHeight;
        // Every page's ScrollViewer is tracked so FitHeight can size the window for the tallest
        // one.
        _windowPages = [ValueHomePage, HomePage, TraderHomePage, SettingsPage, InfoPage];
        foreach (var page in _windowPages) page.ScrollChanged += PageExtentChanged;

        // Each of these events can change the available height or a content extent, so each queues
        // a fit.
        Loaded += (_, _) => QueueHeightFit();
        GoonFooter.SizeChanged += (_, e) => { if (e.HeightChanged) QueueHeightFit(); };
        SourceInitialized += Window_SourceInitialized;
        LocationChanged += (_, _) => QueueHeightFit();
        DpiChanged += (_, _) => QueueHeightFit();
        StateChanged += (_, _) =>
        {
            // This utility has no meaningful maximized state to show, so keep
            // it in its sized non-client mode.
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
            }

            QueueHeightFit();
        };
    }

    private void Window_SourceInitialized(object? sender, EventArgs e)
    {
        // The handle exists only from SourceInitialized on, so the message hook, title bar and
        // positioning happen here.
        _handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        System.Windows.Interop.HwndSource.FromHwnd(_handle)?.AddHook(WindowProc);
        AppBranding.UseDarkTitleBar(_handle);
        Native.DisableMaximize(_handle);
        // Opens on the monitor under the cursor: the window is first moved to that work area's
        // corner so CurrentDpiScale is read while it sits there, then centred.
        var area = Forms.Screen.FromPoint(Forms.Cursor.Position).WorkingArea;
        const uint noSize = 0x0001;
        const uint noZOrder = 0x0004;
        const uint noActivate = 0x0010;
        Native.SetWindowPos(_handle, IntPtr.Zero, area.Left, area.Top, 0, 0, noSize | noZOrder | noActivate);
        double dpi = CurrentDpiScale();
        // Caps MaxHeight for this monitor before the opening height is applied.
        FitHeight(area.Height, dpi);

        // Manual resizing remains available after opening.
        Height = Math.Min(OpeningHeight, MaxHeight);
        // Centring is in physical pixels, so the DIP size is scaled and rounded up; Math.Max pins
        // an oversized window to the edge. A 1920-pixel area with Width 400 at scale 1.5 gives 600
        // pixels and a left offset of 660.
        int left = area.Left +
            Math.Max(0, (area.Width - (int)Math.Ceiling(Width * dpi)) / 2);
        int top = area.Top +
            Math.Max(0, (area.Height - (int)Math.Ceiling(Height * dpi)) / 2);
        Native.SetWindowPos(_handle, IntPtr.Zero, left, top, 0, 0, noSize | noZOrder | noActivate);
    }

    private void PageExtentChanged(object sender, ScrollChangedEventArgs e)
    {
        // Only a page's own extent changes count; ScrollChanged events bubbling up from nested
        // scrollers have a different OriginalSource.
        if (ReferenceEquals(sender, e.OriginalSource) && e.ExtentHeightChange != 0) QueueHeightFit();
    }

    private void QueueHeightFit()
    {
        // While a fit is queued, further requests are dropped; the flag is cleared before fitting,
        // so changes caused by the fit can queue one more.
        if (_heightFitPending || _closing) return;
        _heightFitPending = true;
        Dispatcher.InvokeAsync(() =>
        {
            _heightFitPending = false;
            FitCurrentMonitor();
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void FitCurrentMonitor()
    {
        // Needs a handle and the Normal state; minimized or maximized windows are left as they
        // are.
        if (_handle == IntPtr.Zero || _closing || WindowState != WindowState.Normal) return;
        FitHeight(Forms.Screen.FromHandle(_handle).WorkingArea.Height, CurrentDpiScale());
    }

    private double CurrentDpiScale()
    {
        uint dpi = Native.GetDpiForWindow(_handle);
        // A result of 0 is treated as 96 DPI, scale 1; 144 DPI gives 1.5.
        return dpi == 0 ? 1 : dpi / 96d;
    }

    private void FitHeight(int availablePixels, double dpiScale)
    {
        // Converts physical pixels to DIPs, floored and at least 1: 1040 pixels at scale 1.25
        // gives 832.
        double available = Math.Max(1, Math.Floor(availablePixels / dpiScale));
        // All pages must settle, including hidden pages, because page switching
        // changes the outer frame height while the window top stays fixed.
        var page = _windowPages.MaxBy(p => p.ExtentHeight);
        // Skipped until layout has given an extent, a window height and a viewport for every page,
        // so the cap is never taken from unmeasured pages.
        if (page is not null && page.ExtentHeight > 0 && ActualHeight > 0 &&
            _windowPages.All(p => p.ViewportHeight > 0))
        {
            // Chrome is whatever the window adds around the tallest page's viewport. The cap is
            // that page's full content plus this frame, so the window never grows past the point
            // where it would stop scrolling.
            double chrome = Math.Max(0, ActualHeight - page.ViewportHeight);
            // ActualHeight 700 with a viewport of 600 gives chrome 100; an extent of 650 then caps
            // the window at 750 even on a taller monitor.
            available = Math.Min(available, Math.Ceiling(page.ExtentHeight + chrome));
        }
        // An unchanged cap returns early, which also stops a refit from setting the same limits
        // again.
        if (MaxHeight == available) return;
        // MinHeight drops below ShortHeight on short screens so the minimum never exceeds the
        // maximum.
        MinHeight = Math.Min(ShortHeight, available);
        MaxHeight = available;
        // Shrinks the window only when it no longer fits; this method never grows it.
        if (Height > available || ActualHeight > available) Height = available;
    }

    /// <summary>
    /// Per-user local application data folder holding the cache files below.
    /// </summary>
    private static string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StashLens");

    private static string MetadataCacheFile => Path.Combine(DataFolder, "ammo-current.json");
    private static string ReferenceCacheFile => Path.Combine(DataFolder, "icon-current.json");
    private static string MaskedReferenceCacheFile => Path.Combine(DataFolder, "icon-masked-current.json");
    private static string ImageImportLogFile => Path.Combine(DataFolder, "last-image-import.txt");
    private static string PriceCacheFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "StashLens", "prices.json");


    private readonly DispatcherTimer _goonTimer = new() { Interval = GoonTracking.RefreshInterval };
    /// <summary>
    /// Capacity one; InspectionTimer_Tick takes it only when it is free.
    /// </summary>
    private readonly SemaphoreSlim _itemGate = new(1, 1);
    private readonly DispatcherTimer _hoverTimer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    private readonly HoverLookupPolicy _hoverPolicy = new();
    private readonly System.Diagnostics.Stopwatch _hoverClock = System.Diagnostics.Stopwatch.StartNew();

    private readonly SemaphoreSlim _itemDiagnosticGate = new(1, 1);
    private Task _itemDiagnosticWrite = Task.CompletedTask;
    private ItemSnapshot _items = new(default, []);
    private IReadOnlyDictionary<string, DateTimeOffset> _syncedTraderDeadlines = new Dictionary<string, DateTimeOffset>();
    private IReadOnlyList<TraderSyncState> _screenClockStates = [];

    private readonly System.Collections.ObjectModel.ObservableCollection<TraderWatchRow> _traderRows = [];
    private readonly Queue<TraderCountdown> _traderPending = new();
    private readonly DispatcherTimer _traderTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer _inspectionTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Empty until InitializeWindowBounds fills it; MaxBy then returns null and FitHeight applies
    /// no content cap.
    /// </summary>
    private ScrollViewer[] _windowPages = [];
    /// <summary>
    /// Field initializers run before the constructor body, so settings and prices are already
    /// loaded when it starts.
    /// </summary>
    private AppSettings _settings = AppSettings.Load();
    private IReadOnlyList<VerifiedAmmoItem> _activeVisualItems = [];
    private readonly AutomaticGridDetector _detector = new();
    private string _marketDataDescription = "Dated July 2026 PvE stats";
    private AmmoPrices _prices = AmmoPrices.Load(PriceCacheFile);
    /// <summary>
    /// Token for background lookups; cancellation surfaces as OperationCanceledException, which the
    /// inspection tick ignores.
    /// </summary>
    private readonly CancellationTokenSource _dataLifetime = new();
    public MainWindow()
    {
        InitializeComponent();
        Icon = AppBranding.LoadWindowIcon();
        Title = AppBranding.WindowTitle;
        FooterVersion.Text = AppBranding.VersionLabel;
        ValueBandLegend.Text = PriceTextView.ValueLegend(_settings.ValueThresholds);
        InitializeWindowBounds();

        // Bundled assets are resolved together with a per-user cache folder.
        _assetRoot = AssetBundle.Resolve(
            Path.Combine(AppContext.BaseDirectory, "Assets"),
            Path.Combine(DataFolder, "asset-cache"));
        _starterCatalog = new AmmoCatalog(
            Path.Combine(AppContext.BaseDirectory, "Assets", "ammo-data.json"),
            Path.Combine(AppContext.BaseDirectory, "Assets", "canonical-identities.json"));
        // Missing reference files are skipped, and a file that deserializes to null adds nothing.
        _starterReferences = new[] { "icon-references.json", "verified-fixture-references.json" }
            .Select(file => Path.Combine(AppContext.BaseDirectory, "Assets", file))
            .Where(File.Exists)
            .SelectMany(file => JsonSerializer.Deserialize<IconReference[]>(
                File.ReadAllText(file), HybridRecognizer.JsonOptions) ?? [])
            .ToArray();
        _datedVisualItems = AmmoPackRegistry.LoadDatedVisualItems(
            Path.Combine(AppContext.BaseDirectory, "Assets", "ammo-pack-data.json"));
        try
        {
            _library = AmmoLibrary.Load(Path.Combine(_assetRoot, "AmmoLibrary"));
        }
        catch (Exception error) when (FailureDiagnostics.IsRecoverable(error))
        {
            // The compressed library is an accelerator; dated visual metadata remains active.
            FailureDiagnostics.TryWrite(App.ErrorLogPath, "Local ammunition library", error);
        }
        // A cached snapshot with items builds the full model; otherwise the starter catalog and
        // dated visual items are used.
        var cached = PreferBundledSnapshot(
            AmmoMetadataService.LoadCache(MetadataCacheFile));
        if (cached.Items.Count > 0)
        {
            var model = BuildRecognitionModel(
                cached,
                ReferenceBootstrap.LoadCache(ReferenceCacheFile, cached.VisualItems),
                MaskedReferenceBootstrap.LoadCache(MaskedReferenceCacheFile, cached.Items));
            _catalog = model.Catalog;
            _scanner = model.Scanner;
            _recognitionFingerprint = model.Fingerprint;
            _activeVisualItems = model.VisualItems;
            AmmoDataState.Text = AmmoDataDescription(cached, model);
            // Local ammo and market data are deliberately decoupled.
            _marketDataDescription =
                $"PvP stats snapshot {cached.RetrievedAt:yyyy-MM-dd}; refresh ammo data for updates";
        }
        else
        {
            // Fallback model: starter catalog, bundled plus cached references, and masked
            // references for non-pack items only.
            _activeVisualItems = _datedVisualItems;
            _catalog = _starterCatalog;
            var cachedReferences = ReferenceBootstrap.LoadCache(ReferenceCacheFile, _datedVisualItems);
            var maskedReferences = MaskedReferenceBootstrap.LoadCache(
                MaskedReferenceCacheFile,
                _datedVisualItems.Where(item => !item.IsPack));
            var references = _starterReferences
                .Concat(cachedReferences)
                .ToArray();
            _scanner = new AmmoScanner(
                _catalog,
                references,
                maskedReferences,
                _datedVisualItems);
            // The fingerprint is taken from the same inputs given to the scanner.
            _recognitionFingerprint = ModelFingerprint(
                _catalog,
                references,
                maskedReferences,
                _datedVisualItems);
        }

        // An unknown saved hotkey falls back to index 4, F10, and the setting is rewritten to
        // match the box.
        var hotkeys = new[] { "F6", "F7", "F8", "F9", "F10", "F11", "F12", "1", "2" };
        int hotkeyIndex = Array.IndexOf(hotkeys, _settings.Hotkey);
        HotkeyBox.SelectedIndex = hotkeyIndex >= 0 ? hotkeyIndex : 4;
        _settings.Hotkey = hotkeys[HotkeyBox.SelectedIndex];
        ScanTargetBox.SelectedIndex = _settings.ScanTarget == ScanTarget.Market ? 1 : 0;
        RefreshHotkeyHelp();
        CurrentState.Text = $"Ready · {_settings.Hotkey} starts a {(_settings.ScanTarget == ScanTarget.Market ? "market" : "inventory")} scan";
        ThresholdBox.Text = _settings.MinimumPenetration.ToString();
        SlotSizeBox.Text = _settings.CellSize.ToString();
        ShowRedBox.IsChecked = _settings.ShowSellHighlights;
        ShowPricesBox.IsChecked = _settings.ShowPrices;
        ShowArmorRatingsBox.IsChecked = _settings.ShowArmorRatings;
        // TargetArmorClass counts from 1 while the box index counts from 0.
        ArmorClassBox.SelectedIndex = _settings.TargetArmorClass - 1;
        RefreshRegions();
        InitializeTools();
        InitializeTraderWatch();

        // Set only after every control is filled, so change handlers start reacting from here on.
        _formReady = true;
        ShowHomeMode(_settings.ItemHomeMode, false);
        ShowWelcomePage(null);
        UpdateScanAction();
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (Application.Current is App { IsStartupCheck: true })
        {
            return;
        }
        // Hotkeys, timers and the tray are set up only after the update check has finished.
        await CheckUpdateAsync();
        if (_closing) return;  // update applied: exit right away
        // Hotkey registration uses _handle, which SourceInitialized has set before Loaded.
        TryRegisterHotkey(); ConfigureItemAutomation(); ConfigureTraderTimer(); ConfigureGoonTracking();
        _trayIcon = AppBranding.LoadTrayIcon();
        _tray = new Forms.NotifyIcon
        {
            Text = AppBranding.DisplayName + " ammo overlay",
            Icon = _trayIcon,
            Visible = true,
            ContextMenuStrip = new Forms.ContextMenuStrip()
        };
        // Tray callbacks go through Dispatcher.Invoke so they run on the window's thread.
        _tray.ContextMenuStrip.Items.Add("Show " + AppBranding.DisplayName, null, (_, _) => Dispatcher.Invoke(ShowSettings));
        _tray.ContextMenuStrip.Items.Add("Hide overlay", null, (_, _) => Dispatcher.Invoke(HideOverlay));
        _tray.ContextMenuStrip.Items.Add("Exit", null, (_, _) => Dispatcher.Invoke(Close));
        _tray.DoubleClick += (_, _) => Dispatcher.Invoke(ShowSettings);
        RefreshHotkeyHelp();
        // Both refreshes run without being awaited; prices are fetched only when price display is
        // on.
        RefreshAmmoDataAsync();
        if (_settings.ShowPrices) RefreshPricesAsync();
    }

    private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        const int WmHotkey = 0x0312;
        const int WmSysCommand = 0x0112;
        const long ScMaximize = 0xF030L;
        const int OverlayHotkeyId = 20901;
        // Hotkeys are ignored while an update is pending or running.
        if (msg == WmHotkey && (_updatePromptOpen || _updating))
        {
            handled = true; return IntPtr.Zero;
        }
        // Ignore every maximize request to keep this overlay in its sized mode.
        if (msg == WmSysCommand && (wParam.ToInt64() & 0xFFF0L) == ScMaximize)
        {
            handled = true; return IntPtr.Zero;
        }
        // The item lookup is started without awaiting so the message loop is not held up.
        if (msg == WmHotkey && wParam == new IntPtr(ItemHotkeyId))
        {
            handled = true; _ = LookupItemAsync(); return IntPtr.Zero;
        }
        if (msg == WmHotkey && wParam == new IntPtr(OverlayHotkeyId))
        {
            handled = true;
            // While a scan countdown runs, the overlay hotkey cancels it instead of toggling the
            // overlay.
            if (_scanCountdown is not null)
            {
                _scanCountdown.Cancel(); return IntPtr.Zero;
            }
            // With no scan running, an invalid home threshold blocks the toggle and sends the user
            // to the settings field.
            if (_running is null && !SaveHomeThreshold())
            {
                ShowHomeMode(1, false); ShowSettings(); ThresholdBox.Focus();
                return IntPtr.Zero;
            }
            _ = ToggleOverlayAsync();
        }
        // Unmatched messages leave handled unchanged, so default processing continues.
        return IntPtr.Zero;
    }

    private void TryRegisterHotkey()
    {
        const int OverlayHotkeyId = 20901;
        const uint NoRepeat = 0x4000;
        // Both hotkeys are unregistered before registering again, so changing the key does not
        // leave the old one bound.
        if (_itemRegistered)
        {
            Native.UnregisterHotKey(_handle, ItemHotkeyId); _itemRegistered = false;
        }
        if (_registered) { Native.UnregisterHotKey(_handle, OverlayHotkeyId); _registered = false; }
        // NoRepeat stops a held key from firing repeated hotkey messages.
        _registered = Native.RegisterHotKey(_handle, OverlayHotkeyId, NoRepeat, Native.KeyCode(_settings.Hotkey));
        CurrentState.Text = _registered ? "Ready · " + _settings.Hotkey + " toggles the overlay"
                                        : "Could not register " + _settings.Hotkey + " — another application may use it";
        RegisterItemHotkey();
    }

    private void RefreshRegions()
        => RegionsText.Text = $"Automatic full-monitor scan · database: {_catalog.Count} rounds · manual fallback regions: {_settings.Regions.Count}";

    private void RefreshHotkeyHelp()
    {
        OverlayInstructions.Text = _settings.Hotkey + ": scan with all colours → hide highlights → scan again. Orange means identity is unconfirmed. Outlines are click-through.";
        CutoffDescription.Text = $"Keep ammo with penetration => {_settings.MinimumPenetration}";
        ScanIntroduction.Text = "Open your inventory in Tarkov, then press " + _settings.Hotkey + ".";
        ScanHotkey.Text = _settings.Hotkey;
        ShortcutDescription.Text = "Shortcut: " + _settings.Hotkey;
        RefreshTargetHelp();
        // The tray does not exist yet when this runs from the constructor, so it is updated only
        // once created.
        if (_tray is not null) _tray.Text = AppBranding.DisplayName + " · " + _settings.Hotkey + " scans / hides highlights";
    }
}
