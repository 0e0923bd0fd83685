/*
 * Runs market-offer scans and a built-in self-check for them. The click handler loads a screenshot
 * and runs the market scanner on a background task. It reports progress and honours cancellation
 * through the source stored in _running, saves diagnostics, then shows the hits in a preview. The
 * capture helper hides this app's windows while a caller-supplied capture runs. CheckMarketAsync
 * draws a synthetic market page and runs native OCR and recognition on it. It writes JSON
 * artifacts and passes each expectation about ranking, overlay captions, toggling and cancellation
 * to the require callback.
 */
using Microsoft.Win32;
using StashLens.Models;
using StashLens.Recognition;
using StashLens.Services;
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Input = System.Windows.Input;
using WinForms = System.Windows.Forms;

namespace StashLens;

public partial class MainWindow : Window
{
    private async void MarketTestImage_Click(object sender, RoutedEventArgs e)
    {
        // Only one scan may run at a time: either an active cancellation source or a pending
        // countdown blocks opening a screenshot.
        if (_running is not null || _scanCountdown is not null) { CurrentState.Text = "Cancel the current scan before opening a screenshot."; return; }
        var dialog = new OpenFileDialog { Filter = "Screenshots (*.png;*.jpg)|*.png;*.jpg;*.jpeg", Title = "Test full ammunition names in market offers" };
        if (dialog.ShowDialog(this) != true) return;
        HideOverlay();
        using var cts = new CancellationTokenSource();
        // _running is set before UpdateScanAction so the scan button reflects the running state.
        // The finally block clears it only if it still holds this source, so a newer scan's source
        // is never wiped.
        _running = cts;
        UpdateScanAction();
        // Pack items are excluded, and these settings are copied into locals so the background
        // lambda works with values fixed when the scan starts.
        var items = _activeVisualItems.Where(i => !i.IsPack).ToArray();
        var description = _marketDataDescription;
        var progress = TrackMarketScan(cts);
        var minimumConfidence = _settings.MinimumOcrConfidence;
        try
        {
            using var capture = Capture.FromFile(dialog.FileName);
            SetActivity("Reading market offer names…");
            // Yielding at render priority lets the activity text paint before the CPU-heavy scan
            // begins.
            await Dispatcher.Yield(DispatcherPriority.Render);
            var scan = await Task.Run(() => new MarketScanner().Scan(capture.Image, items, description, minimumConfidence, cts.Token, progress),
                cts.Token);
            // A cancellation that lands after the scan returns still stops here, so a cancelled
            // result is neither saved nor shown.
            cts.Token.ThrowIfCancellationRequested();
            SaveMarketDiagnostics(scan);
            // The running state is cleared before the modal preview opens, so the main window
            // stops showing a scan in progress while the preview is up.
            _running = null;
            UpdateScanAction();
            SetActivity("Market screenshot complete", 100);
            new ScreenshotPreviewWindow(capture, new ScanSummary(MarketHits(scan), scan.Offers.Count,
                scan.Offers.Count(o => o.Band == MarketBand.High), null, 0, null, null),
                "Market: green highest, orange between, red lowest penetration among visible purchasable offers, per calibre. Grey = locked/unconfirmed; CHECK = unresolved. " + description)
            { Owner = this }.ShowDialog();
        }
        catch (OperationCanceledException)
        {
            // While the window is closing, UI updates are skipped in both failure paths.
            if (!_closing) { ClearActivity(); CurrentState.Text = "Market screenshot cancelled"; }
        }
        catch (Exception ex)
        {
            if (!_closing) { ClearActivity(); MessageBox.Show(this, ex.Message, "Market screenshot failed"); }
        }
        finally { if (ReferenceEquals(_running, cts)) _running = null; if (!_closing) UpdateScanAction(); }
    }
    /// <summary>
    /// Hides every visible, non-minimized window of this application so none appears in the
    /// capture. It waits for a render pass plus 160 ms, then calls the capture delegate. The
    /// finally block re-shows the same windows without activating them, even when cancellation
    /// interrupts the delay.
    /// </summary>
    private async Task<ScreenCapture> CaptureMarketMonitorAsync(Func<ScreenCapture> capture,
        CancellationToken cancellation)
    {
        // The array snapshot fixes which windows get re-shown, and minimized windows are never
        // hidden or shown here.
        var windows = System.Windows.Application.Current.Windows.Cast<Window>().Where(w => w.IsVisible && w.WindowState != WindowState.Minimized).ToArray();
        try
        {
            foreach (var window in windows) window.Hide();
            await Dispatcher.Yield(DispatcherPriority.Render);
            await Task.Delay(160, cancellation);
            cancellation.ThrowIfCancellationRequested();
            return capture();
        }
        finally { if (!_closing) foreach (var window in windows) { var oldActivation = window.ShowActivated; window.ShowActivated = false; try { window.Show(); } finally { window.ShowActivated = oldActivation; } } }
    }
    /// <summary>
    /// Self-check for market mode: each require call pairs a condition with the description of what
    /// it proves.
    /// </summary>
    private async Task CheckMarketAsync(string directory, Action<bool, string> require)
    {
        // Index 1 selects the market target, and UpdateLayout forces the labels to refresh before
        // they are read and rendered.
        ScanTargetBox.SelectedIndex = 1; UpdateLayout();
        // Reloading settings from disk confirms the choice was saved, not just held in memory.
        require(_settings.ScanTarget == ScanTarget.Market && AppSettings.Load().ScanTarget == ScanTarget.Market, "Market mode selection persists");
        require(ScanActionLabel.Text == "SCAN MARKET OFFERS" && ScanIntroduction.Text.Contains("F9") &&
                GreenLegend.Text == "BEST" && RedLegend.Text == "LOWEST" && OrangeLegend.Text == "MIDDLE",
            "Market Home explains relative penetration without inventory SELL wording");
        // Market mode hides the inventory cutoff, but the stored minimum penetration must stay 35.
        require(InventoryThresholdControls.Visibility == Visibility.Collapsed && _settings.MinimumPenetration == 35,
            "Market hides irrelevant inventory cutoff without changing saved 35");
        RenderWindow(this, directory, "market-home.png", CompactWidth, OpeningHeight);
        var drawing = new DrawingVisual();
        var items = _activeVisualItems.Where(i => !i.IsPack).ToArray();
        // Seven 5.56x45 rounds; Single throws if any code is missing or duplicated in that
        // calibre.
        var chosen = new[] { "HP", "FMJ", "RRLP", "M856", "Warmage", "M855", "M855A1" }
            .Select(c => items.Single(i => i.Code == c && i.Calibre == "5.56x45")).ToArray();
        using (var dc = drawing.RenderOpen())
        {
            void DrawSegoeText(string text, int left, int top, double size, bool bold) =>
                dc.DrawText(new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface(new System.Windows.Media.FontFamily("Segoe UI"), FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
                    size, System.Windows.Media.Brushes.White, 1), new System.Windows.Point(left, top));
            // The 1400x720 canvas matches both the bitmap size and the size later passed to
            // recognition.
            dc.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromRgb(24, 30, 29)), null, new Rect(0, 0, 1400, 720));
            DrawSegoeText("SYNTHETIC OCR TEST — NOT A GAME SCREENSHOT", 25, 10, 15, false);
            for (var i = 0; i < chosen.Length; i++)
            {
                // Rows sit 85 px apart from y=65, so the last row (i=6) is at y=575 and its box
                // spans 567 to 647, inside the 720 height.
                var y = 65 + i * 85;
                dc.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromRgb(35, 41, 39)), new System.Windows.Media.Pen(System.Windows.Media.Brushes.Black, 1), new Rect(0, y - 8, 1400, 80));
                DrawSegoeText(i == 0 ? "Jaeger" : "Peacekeeper", 55, y + 15, 19, false);
                DrawSegoeText(chosen[i].FullName, 260, y, 19, true);
                DrawSegoeText("Total 230000 (limit 360)", 260, y + 27, 16, false);
                DrawSegoeText("Ammo > Rounds", 260, y + 47, 12, false);
                // Prices are simply the row number, 1 $ to 7 $.
                DrawSegoeText((i + 1) + " $", 930, y + 17, 23, false);
                // Only the seventh row, M855A1, is marked LOCKED; the checks below expect it to
                // resolve as locked.
                DrawSegoeText(i == 6 ? "LOCKED" : "PURCHASE", 1150, y + 15, 19, false);
            }
        }
        // At 96 DPI, device-independent units equal pixels, so the drawing maps one-to-one onto
        // the 1400x720 bitmap.
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(1400, 720, 96, 96, System.Windows.Media.PixelFormats.Pbgra32); bitmap.Render(drawing);
        var path = Path.Combine(directory, "market-synthetic-input.png"); var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder(); encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using (var stream = File.Create(path)) encoder.Save(stream);
        using (var capture = Capture.FromFile(path))
        {
            // Raw OCR words are read at 0.8 minimum confidence and serialized, so recognition
            // failures can be traced to the OCR output.
            var words = await Task.Run(() => new MarketScanner().Read(BitmapPixels.Read(capture.Image), CancellationToken.None, null, null, 0.8));
            File.WriteAllText(Path.Combine(directory, "market-native-words.json"), JsonSerializer.Serialize(words, new JsonSerializerOptions { WriteIndented = true }));
            var offers = MarketRecognition.Recognize(words, items, new System.Drawing.Size(1400, 720), 0.8);
            var scan = new MarketScan(offers, "Synthetic WPF native OCR test; bundled PvP stats dated 2026-11-14");
            File.WriteAllText(Path.Combine(directory, "market-synthetic-result.json"), JsonSerializer.Serialize(scan, new JsonSerializerOptions { WriteIndented = true }));
            // Every synthetic title must resolve to an item.
            require(offers.Count == 7 && offers.All(o => o.Item is not null), "Actual Windows native OCR resolves all seven complete synthetic market titles and calibres");
            require(offers.Single(o => o.Best).Item?.Code == "M855" && offers.Single(o => o.Band == MarketBand.Low).Item?.Code == "Warmage", "Actual native market scan ranks M855 green and Warmageddon red");
            // Seven offers minus the best, the lowest and the locked one leaves four middle bands.
            require(offers.Count(o => o.Band == MarketBand.Middle) == 4 && offers.Single(o => o.Item?.Code == "M855A1").Availability == MarketAvailability.Locked, "Actual native market scan gives four intermediate oranges and excludes locked M855A1");
            var summary = new ScanSummary(MarketHits(scan), offers.Count, 0);
            var preview = new ScreenshotPreviewWindow(capture, summary, "SYNTHETIC OCR TEST: highest green, intermediate orange, lowest red; locked grey. Not real-game accuracy.") { Owner = this };
            // The preview exists only long enough to be rendered to PNG and is always closed.
            try { preview.Show(); RenderWindow(preview, directory, "market-synthetic-overlays.png", 1400, 820); } finally { preview.Close(); }
            var overlay = new OverlayWindow(new Rectangle(0, 0, 1400, 720), MarketHits(scan));
            try
            {
                overlay.Show(); await Dispatcher.Yield(DispatcherPriority.Loaded);
                require(!overlay.IsHitTestVisible && overlay.Topmost && !overlay.ShowActivated, "Market uses the existing nonactivating click-through topmost overlay");
                // Caption texts are gathered from the overlay's visual tree to confirm penetration
                // values and labels actually render.
                var messages = Descendants((DependencyObject)overlay.Content).OfType<TextBlock>().Select(t => t.Text).ToArray();
                require(messages.Contains("Pen 31 · BEST VISIBLE") && messages.Contains("Pen 3 · LOWER PEN") && messages.Contains("Pen 44 · LOCKED"), "Actual market overlay renders explicit penetration and best/lowest/locked captions");
            }
            finally { overlay.Close(); }
            // A completed scan is simulated by setting the stored result and bounds directly
            // before showing the overlay.
            _lastMarket = scan; _lastBounds = new Rectangle(0, 0, 1400, 720); ShowMarketOverlay();
            require(_overlayMode == OverlayMode.RedGreenOrange && _overlay is not null && ScanActionLabel.Text == "HIDE HIGHLIGHTS", "Market displays all rank colours together on the first completed scan");
            // Toggling must hide the overlay and also discard _lastMarket, so no stale result can
            // be shown again.
            await ToggleOverlayAsync();
            require(_overlayMode == OverlayMode.Off && _overlay is null && _lastMarket is null, "Market next hotkey action hides and discards its static result without another capture");
            using (var cts = new CancellationTokenSource())
            {
                _running = cts;
                var progress = TrackMarketScan(cts);
                // One of two passes reported maps to 50 on both progress bars.
                progress.Report(new ScanProgress(1, 2));
                await Dispatcher.Yield(DispatcherPriority.ContextIdle);
                require(ScanProgressBar.Value == 50 && SettingsProgressBar.Value == 50,
                    "Market progress counts one of two completed native OCR passes");
                // Switching back to Inventory must cancel the market scan, and the 2-of-2 report
                // that follows must be ignored, leaving the bar collapsed.
                ScanTargetBox.SelectedIndex = 0;
                progress.Report(new ScanProgress(2, 2));
                await Dispatcher.Yield(DispatcherPriority.ContextIdle);
                require(cts.IsCancellationRequested && ScanProgressBar.Visibility == Visibility.Collapsed,
                    "Changing target cancels the market scan and rejects stale progress");
                // No scan task owns this source, so the check clears _running itself.
                _running = null; UpdateScanAction();
            }
            // Returning to Inventory must restore the KEEP legend, the inventory action label and
            // the unchanged 35 cutoff.
            ScanTargetBox.SelectedIndex = 0; UpdateLayout();
            require(_settings.MinimumPenetration == 35 && GreenLegend.Text == "KEEP" && ScanActionLabel.Text == "SCAN INVENTORY", "Returning to Inventory restores original rules and action labels");
        }
    }
}
