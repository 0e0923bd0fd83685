/*
 * Holds the main window's state and two async self-check routines. Each routine drives real
 * windows, screen captures and recognisers, reports every condition through a require callback
 * that takes a pass flag and a message, and writes JSON and PNG evidence into the given directory.
 * CheckWishlistMasksAsync matches catalogue icons on a synthetic scene before and after painting a
 * bottom-left badge, and expects the two scores to be identical. CheckPriceCaptureAsync checks the
 * home page, the price strips, overlay placement and opacity, and window exclusion during OS
 * capture. It then runs the vision reader on fixture images. Both routines dereference _items, so
 * the catalogue must already be loaded.
 */
using StashLens.Recognition;
using StashLens.Models;
using StashLens.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Input;
using Microsoft.Win32;
using WinColor = System.Drawing.Color;
using WinControl = System.Windows.Forms.Control;
using WinPoint = System.Drawing.Point;
using WPoint = System.Windows.Point;
using WinRect = System.Drawing.Rectangle;
using WinSize = System.Drawing.Size;
using WpfMessageBox = System.Windows.MessageBox;
namespace StashLens;
public partial class MainWindow : Window
{
    private bool _refreshingGoons;
    private GoonReport? _goonReport;
    /// <summary>
    /// Action stored for going back from an info view; it stays null until one is assigned.
    /// </summary>
    private System.Action? _returnFromInfo;
    private ItemClickListener? _itemClicks;
    private CancellationTokenSource? _pendingItemClick;
    private ItemPricePanel? _itemPanel;
    /// <summary>
    /// Starts at DateTime.MinValue, the earliest representable time, until a confirmation time is
    /// recorded.
    /// </summary>
    private DateTime _lastConfirmedItemAt = DateTime.MinValue;
    private WinPoint? _hoverScanAnchor;
    private bool _hoverLookupCancelled;
    private Bitmap? _lastItemScanImage;
    private string? _lastItemScanJson;
    private DateTime _lastInspectionDiagnostic = DateTime.MinValue;
    private DateTime _lastHoverDiagnostic = DateTime.MinValue;
    private WinPoint? _hoverWaitingAt;
    private const int ItemHotkeyId = 0x51A6;
    private bool _itemRegistered;
    private bool _refreshingItems;
    private ItemPricesWindow? _itemWindow;
    private ItemPriceOverlay? _itemCard;
    private CancellationTokenSource? _itemRunning;
    private const int TraderSyncPassCount = 3;
    private bool _syncingTraders;
    private TraderResetToast? _traderToast;
    private System.Media.SoundPlayer? _traderSound;
    /// <summary>
    /// Starts at -1 instead of an actual volume level.
    /// </summary>
    private double _traderSoundVolume = -1;
    private bool _updating;
    private bool _checkingUpdate;
    private bool _updatePromptOpen;
    private Task<ItemVisionReader>? _itemVisionReaderTask;
    private Task? _imageSetup;
    private string? _lastDisplayedItem;
    /// <summary>
    /// CompactWidth equals the 380-pixel width passed literally when the Item Values home is
    /// rendered below.
    /// </summary>
    private const double CompactWidth = 380;
    private const double OpeningHeight = 620;
    private const double ShortHeight = 320;
    private bool _heightFitPending;
    private readonly AmmoCatalog _starterCatalog;
    private readonly IReadOnlyList<IconReference> _starterReferences;
    private readonly IReadOnlyList<VerifiedAmmoItem> _datedVisualItems;
    private readonly AmmoLibrary _library;
    private readonly string _assetRoot;
    private AmmoCatalog _catalog;
    private AmmoScanner _scanner;
    private string? _recognitionFingerprint;
    private OverlayWindow? _overlay;
    private OverlayMode _overlayMode;
    private ScanSummary? _lastScan;
    private MarketScan? _lastMarket;
    private Rectangle _lastBounds;
    private CancellationTokenSource? _running;
    private System.Windows.Forms.NotifyIcon? _tray;
    private System.Drawing.Icon? _trayIcon;
    private IntPtr _handle;
    private bool _registered;
    private bool _refreshingPrices;
    private bool _refreshingAmmoData;
    private bool _closing;
    private bool _formReady;
    private bool _changingOverlay;
    private bool _restoreAfterCapture;
    private CancellationTokenSource? _scanCountdown;
    /// <summary>
    /// For each item, Single throws unless exactly one catalogue entry has that short name. Rows
    /// are serialised only after every item and orientation has been checked, so an exception
    /// leaves no JSON file.
    /// </summary>
    private async Task CheckWishlistMasksAsync(string directory, Action<bool, string> require)
    {
        var rows = new List<object>();
        foreach (var label in new[] { "FCond", "L1", "SJ9", "eTG-c", "Trimadol" })
        {
            var item = _items!.Items.Single(i => i.ShortName == label);
            using var original = new Bitmap(Path.Combine(ItemImageData.Icons, item.Id + ".png"));
            // Non-square items are checked upright and turned 90 degrees, because the badge corner
            // lands on different pixels. Square items are checked only once.
            foreach (var rotated in item.Width != item.Height ? new[] { false, true } : new[] { false })
            {
                using var icon = (Bitmap)original.Clone();
                if (rotated)
                {
                    icon.RotateFlip(RotateFlipType.Rotate90FlipNone);
                }
                // The scene adds a 16-pixel margin on every side. For a 64×64 icon the scene is
                // 96×96, bounds are (16,16,64,64) and the cursor sits at the centre (48,48).
                using var scene = new Bitmap(icon.Width + 32, icon.Height + 32);
                using (var graphics = Graphics.FromImage(scene))
                {
                    graphics.Clear(WinColor.FromArgb(32, 35, 34));
                    graphics.DrawImageUnscaled(icon, 16, 16);
                }
                var bounds = new Rectangle(16, 16, icon.Width, icon.Height);
                var cursor = new WinPoint(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
                // The matcher is limited to this one item, so the check compares scores rather
                // than the choice between candidates.
                var matcher = new FullSourceItemMatcher(ItemImageData.Icons, [item]);
                var before = await Task.Run(() => matcher.Match(scene, bounds, cursor, 1, true, CancellationToken.None));
                using (var graphics = Graphics.FromImage(scene))
                {
                    var badge = ItemBadgeRegion.BottomLeft(icon.Width, icon.Height);
                    // Badge coordinates are relative to the icon, so they are shifted by the same
                    // 16-pixel margin to land on the drawn icon.
                    badge.Offset(16, 16);
                    graphics.FillRectangle(System.Drawing.Brushes.White, badge);
                    // The outline uses width and height minus one so the cyan border stays inside
                    // the filled badge rectangle.
                    graphics.DrawRectangle(System.Drawing.Pens.Cyan, badge.X, badge.Y, badge.Width - 1, badge.Height - 1);
                }
                var after = await Task.Run(() => matcher.Match(scene, bounds, cursor, 1, true, CancellationToken.None));
                rows.Add(new { label, rotated, before, after });
                // Passing needs both matches to name this item with scores less than 0.001 apart.
                // That shows the painted badge area has no measurable effect on the comparison.
                require(before is not null && after is not null && before.Id == item.Id && after.Id == item.Id && Math.Abs(before.Score - after.Score) < 0.001,
                    "Generated bottom-left badge does not change full original pixel comparison: " + label + (rotated ? " rotated" : ""));
            }
        }
        File.WriteAllText(Path.Combine(directory, "wishlist-mask-generated.json"), System.Text.Json.JsonSerializer.Serialize(rows, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }
    private async Task CheckPriceCaptureAsync(string directory, Action<bool, string> require)
    {
        ShowHomeMode(0, false);
        // UpdateLayout forces a layout pass so that the IsVisible checks reflect mode 0 straight
        // away.
        UpdateLayout();
        require(ValueHomePage.IsVisible && !HomePage.IsVisible
            && ItemModeButton.IsVisible && AmmoModeButton.IsVisible,
            "Item Values and Ammo are separate primary modes");
        require(ValueDisplayBox.IsVisible && CursorOpacitySlider.IsVisible && PinnedOpacitySlider.IsVisible,
            "Overlay display and separate opacity sliders are visible on the Item Values home");
        RenderWindow(this, directory, "item-values-home.png", 380, OpeningHeight);
        CheckValueColourSettings(directory, require);
        await CheckItemFeedbackAsync(directory, require);
        var quote = _items!.Items.Single(i => i.Id == "5c0126f40db834002a125382");
        var price = new PriceTextView(quote, "", 0, 14, ItemOverlayAnimation.Smooth);
        require(price.Background is System.Windows.Media.SolidColorBrush text && text.Color.A == 0,
            "Price text overlay has no opaque background by default");
        foreach (var band in new[] { ItemValueBand.Low, ItemValueBand.Medium, ItemValueBand.High, ItemValueBand.VeryHigh })
        {
            // First throws if no catalogue item falls into a band, so the catalogue must hold at
            // least one item per band.
            var stripQuote = _items.Items.First(q => ItemValueBands.Classify(q) == band);
            var strip = new PriceTextView(stripQuote, "", 0, 14, ItemOverlayAnimation.Smooth);
            // Each band must produce its own label: VeryHigh gives TOP VALUE, High gives HIGH
            // VALUE, Medium gives MID VALUE and Low gives LOW VALUE.
            require(Descendants(strip).OfType<TextBlock>().Any(t => t.Text ==
                (band == ItemValueBand.VeryHigh ? "TOP VALUE" : band == ItemValueBand.High ? "HIGH VALUE" : band == ItemValueBand.Medium ? "MID VALUE" : "LOW VALUE")),
                "Price strip visibly labels the " + band.ToString() + " value band");
            var stripWindow = new Window { Content = strip, Width = 240, Height = 145, Background = System.Windows.Media.Brushes.Black };
            try { RenderWindow(stripWindow, directory, "price-strip-" + band.ToString().ToLowerInvariant() + ".png", 240, 145); } finally { stripWindow.Close(); }
        }
        // The slider values are saved so the finally block can put them back after the slider
        // checks move them.
        var oldCursor = CursorOpacitySlider.Value;
        var oldPinned = PinnedOpacitySlider.Value;
        var popup = new ItemPriceOverlay { Opacity = 0.6 };
        try
        {
            popup.ShowFeedback(new Rectangle(0, 0, 1000, 750), new WinPoint(300, 500), quote, PriceScanState.Succeeded);
            // Yielding at Loaded priority lets the card lay out, so Canvas position and
            // DesiredSize are populated before they are read.
            await Dispatcher.Yield(DispatcherPriority.Loaded);
            var card = (FrameworkElement)((Canvas)popup.Content!).Children[0];
            // With the cursor at (300,500), the card passes only if its left edge is right of
            // x=300 and its bottom edge is above y=500.
            require(Canvas.GetLeft(card) > 300 && Canvas.GetTop(card) + card.DesiredSize.Height < 500,
                "Price text appears above and right of the cursor when it fits");
            require(Math.Abs(popup.Opacity - .6) < .01, "Cursor overlay opacity applies independently");
            // Assigning the popup as _itemCard lets the cursor slider change reach it. It is
            // cleared in finally before the popup closes.
            _itemCard = popup;
            CursorOpacitySlider.Value = .65;
            PinnedOpacitySlider.Value = .8;
            // The cursor slider must change the live popup to .65, while the pinned value of .8
            // shows up only in settings. This proves the two are separate.
            require(Math.Abs(popup.Opacity - .65) < .001 && Math.Abs(_settings!.PinnedPriceOpacity - .8) < .001,
                "Moving the actual sliders changes cursor opacity live and keeps pinned opacity separate");
            // Loading settings again from storage confirms that both values were saved and not
            // only held in memory.
            var reloadedSettings = AppSettings.Load();
            require(Math.Abs(reloadedSettings.CursorPriceOpacity - .65) < .001 && Math.Abs(reloadedSettings.PinnedPriceOpacity - .8) < .001,
                "Both opacity percentages persist for the next launch");
        }
        finally
        {
            _itemCard = null;
            popup.Close();
            CursorOpacitySlider.Value = oldCursor;
            PinnedOpacitySlider.Value = oldPinned;
        }
        // A green background behind a red cover makes the proof internally consistent.
        var sentinelBack = new Window { WindowStyle = WindowStyle.None, ResizeMode = System.Windows.ResizeMode.NoResize, Width = 180, Height = 180, Left = 80, Top = 80, Topmost = true, ShowInTaskbar = false, Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 180, 50)) };
        // The red cover is shown after the green backing, so it sits on top. A capture that skips
        // the cover should therefore read green at the same spot.
        var sentinel = new Window { WindowStyle = WindowStyle.None, ResizeMode = System.Windows.ResizeMode.NoResize, Width = 180, Height = 180, Left = 80, Top = 80, Topmost = true, ShowInTaskbar = false, Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 25, 30)) };
        try
        {
            sentinelBack.Show();
            sentinel.Show();
            await Dispatcher.Yield(DispatcherPriority.Render);
            await Task.Delay(100);
            // Point (80,80) inside the 180×180 cover is converted to screen coordinates, so it
            // falls inside both windows.
            var point = sentinel.PointToScreen(new WPoint(80, 80));
            var wasVisible = sentinel.IsVisible;
            var wasState = sentinel.WindowState;
            using (ItemCapture.ExcludeWindows([sentinel]))
            {
                var excluded = false;
                var captures = new List<object>();
                // Exclusion may take effect late, so there are up to eight attempts, each after an
                // idle yield and a 100 ms pause. The loop stops at the first green reading.
                for (var attempt = 0; attempt < 8 && !excluded; attempt++)
                {
                    await Dispatcher.Yield(DispatcherPriority.ContextIdle);
                    await Task.Delay(100);
                    using var capture = Capture.ForegroundMonitor();
                    var pixels = BitmapPixels.Read(capture.Image);
                    // Screen coordinates are made relative to the captured monitor by subtracting
                    // its origin, so the check works on any monitor layout.
                    var x = (int)point.X - capture.Bounds.Left;
                    var y = (int)point.Y - capture.Bounds.Top;
                    // Rgb is indexed as three bytes per pixel, with red at the offset, green at +1
                    // and blue at +2.
                    var offset = (y * pixels.Width + x) * 3;
                    // Green (20,180,50) passes because 180 > 120 and 20 < 70. The red cover
                    // (220,25,30) fails on both tests.
                    excluded = pixels.Rgb[offset + 1] > 120 && pixels.Rgb[offset] < 70;
                    captures.Add(new { attempt, x, y, r = pixels.Rgb[offset], g = pixels.Rgb[offset + 1], b = pixels.Rgb[offset + 2] });
                    // Each attempt overwrites the same PNG, so the file keeps only the last
                    // capture. The JSON keeps every attempt.
                    capture.Image.Save(Path.Combine(directory, "capture-exclusion.png"), System.Drawing.Imaging.ImageFormat.Png);
                }
                File.WriteAllText(Path.Combine(directory, "capture-exclusion.json"), System.Text.Json.JsonSerializer.Serialize(captures, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                require(excluded, "Actual OS capture excludes the covering window and reads the underlying pixels");
                // The window's visibility and state are compared with the values recorded before
                // exclusion, so exclusion must not rely on hiding or minimising it.
                require(sentinel.IsVisible == wasVisible && sentinel.WindowState == wasState,
                    "Capture exclusion never hides, shows or minimizes the window");
            }
        }
        finally
        {
            sentinel.Close();
            sentinelBack.Close();
        }
        // This first read happens before any icon templates are loaded, so the headset must be
        // identified from inspection text alone.
        var reader = new ItemVisionReader(_items.Items);
        using (var image = Capture.FromFile(Path.Combine(System.Environment.CurrentDirectory, "tests/fixtures/item-vision/inspection-headset.png")))
        {
            var result = await Task.Run(() => reader.Read(image.Image, new WinSize(1920, 1080), new WinPoint(400, 200), true, false, true, false, CancellationToken.None, true, false));
            File.WriteAllText(Path.Combine(directory, "actual-rat-eye-inspection.json"), System.Text.Json.JsonSerializer.Serialize(result));
            // The is pattern accepts either method name, and the Id comparison must also hold.
            require(result.Match.Item?.Id == "5b432b965acfc47a8774094e"
                && result.Method is "Inspection title" or "Inspection name",
                "Real headset inspection title identifies the catalogue item without image matching");
        }
        var archive = Environment.GetEnvironmentVariable("STASHLENS_ITEM_ARCHIVE");
        require(archive is not null && File.Exists(archive), "Full-resolution native test archive was prepared explicitly before offline UI tests");
        var data = await Task.Run(() => ItemImageData.Install(archive!, CancellationToken.None));
        // The installed folder must hold exactly the asserted number of PNGs, and ItemImageData
        // must report itself ready.
        require(Directory.EnumerateFiles(data, "*.png").Count() == 5408 && ItemImageData.Ready,
            "Production image installer preserves every canonical item PNG and ignores the non-item custom dogtag");
        await Task.Run(() => reader.InitializeIcons(data, false, true, CancellationToken.None));
        // Template loading must produce at least one template and create the item-template-cache
        // folder under App.DataFolder.
        require(reader.LoadedTemplates > 0 && Directory.Exists(Path.Combine(App.DataFolder, "item-template-cache")),
            "Native image templates load successfully into the private unbranded cache");
        using (var image = Capture.FromFile(Path.Combine(System.Environment.CurrentDirectory, "tests/fixtures/item-vision/medical-backpack.png")))
        {
            // The Method must end with "+ title", which shows the icon match was confirmed by
            // reading the item title.
            var result = await Task.Run(() => reader.Read(image.Image, new WinSize(1920, 1080), new WinPoint(130, 130), true, true, false, true, CancellationToken.None, true, false));
            File.WriteAllText(Path.Combine(directory, "actual-rat-eye-icon.json"), System.Text.Json.JsonSerializer.Serialize(result));
            require(result.Match.Item?.Id == "544fb3f34bdc2d03748b456a" && result.Method!.EndsWith("+ title"),
                "Actual RatEye geometry plus two exact native item-title reads recognises Morphine without the raw blue-injector misidentification");
            // A no-title icon-only read must still abstain on the known 0.935 visual confusion.
            var iconOnly = await Task.Run(() => reader.Read(image.Image, new WinSize(1920, 1080), new WinPoint(130, 130), false, true, false, true, CancellationToken.None, true, false));
            // A null match counts as a pass here, because the icon-only read should abstain.
            require(iconOnly.Match.Item == null, "Icon-only mode abstains on the known .935 visual confusion rather than pricing the wrong injector");
        }
        // The window is left in home mode 1 once all checks are done.
        ShowHomeMode(1, false);
    }
}
