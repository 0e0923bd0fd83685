/*
 * Handlers for calibration, screenshot testing and window shutdown. Calibration captures the
 * foreground monitor after a short delay and lets the user draw grid regions, which then replace
 * that monitor's saved regions. Both screenshot tests load an image file and refuse to start while
 * `_running` or `_scanCountdown` is set. They then store their own token in `_running`, run
 * recognition on a worker thread with settings captured at the start, and show a preview whose
 * hits carry armor ratings. Closing sets `_closing` first, so any handler still awaiting skips its
 * UI updates, and then stops timers and releases hotkeys, windows and the tray icon.
 */
using Microsoft.Win32;
using StashLens.Models;
using StashLens.Recognition;
using StashLens.Services;
using StashLens.ItemVision;
using System;
using System.ComponentModel;
using System.Linq;
using System.Media;
using System.Text.RegularExpressions;
using Capture = StashLens.Services.Capture;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Drawing;
using System.Threading.Tasks;
using ToolTip = System.Windows.Controls.ToolTip;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace StashLens;

public partial class MainWindow : Window
{
    /// <summary>
    /// The window hides itself, and the 3-second delay gives the user time to bring the game to the
    /// foreground before the monitor is captured. If SaveForm fails, nothing is captured.
    /// </summary>
    async void Calibrate_Click(object sender, RoutedEventArgs e)
    {
        if (!SaveForm()) return;
        HideOverlay();
        System.Windows.MessageBox.Show(this,
            "Click OK, then focus Escape from Tarkov within 3 seconds. " + AppBranding.DisplayName + " will capture the active monitor for calibration. Drag across each ammo-box grid, keeping the title bar outside the selection.",
            "Calibrate screenshot");
        Hide();
        await Task.Delay(3000);
        try
        {
            using ScreenCapture capture = Capture.ForegroundMonitor();
            var calibration = new CalibrationWindow(capture, _settings.CellSize, _settings.Regions) { Owner = this };
            if (calibration.ShowDialog() == true)
            {
                // Regions for this monitor are removed before the new ones are added, so
                // recalibrating a monitor replaces its regions instead of appending duplicates,
                // while other monitors' regions stay.
                _settings.Regions.RemoveAll(x => x.MonitorDevice == capture.MonitorDevice);
                _settings.Regions.AddRange(calibration.Regions);
                _settings.Save();
                RefreshRegions();
            }
        }
        catch (Exception ex) { System.Windows.MessageBox.Show(this, ex.Message, "Calibration failed"); }
        finally { ShowSettings(); }
    }
    async void AutoTestImage_Click(object sender, RoutedEventArgs e)
    {
        // This guard keeps a screenshot test from overlapping a live scan or a pending countdown.
        if (_running != null || _scanCountdown != null)
        {
            CurrentState.Text = "A scan is already running; cancel it before opening a screenshot.";
            return;
        }
        OpenFileDialog dialog = new()
        {
            Filter = "Screenshots (*.png;*.jpg)|*.png;*.jpg;*.jpeg",
            Title = "Test automatic full-screen inventory detection"
        };
        // SaveForm runs only after a file is chosen, so cancelling the dialog leaves the form
        // unsaved.
        if (dialog.ShowDialog(this) != true
            || !SaveForm()) return;
        HideOverlay();
        using CancellationTokenSource cts = new();
        // Storing this token in `_running` makes the entry guard of other handlers treat a scan as
        // active until it is cleared.
        _running = cts;
        UpdateScanAction();
        // Settings, scanner and fingerprint are captured here so the worker uses the values from
        // the start of the scan even if the fields change meanwhile.
        var settings = _settings.Snapshot();
        var scanner = _scanner;
        string? recognitionFingerprint = _recognitionFingerprint;
        // The combined screenshot analysis does both detection and OCR. Show a live progress note and an
        // indeterminate bar immediately, while the grid search and slots are processed off the UI thread.
        var progress = TrackScan(cts);
        try
        {
            CurrentState.Text = "Detecting screenshot grids…";
            SetActivity(CurrentState.Text, null);
            // Yielding at Render priority lets the status text paint before the file load and the
            // scan begin.
            await Dispatcher.Yield(DispatcherPriority.Render);
            using ScreenCapture capture = Capture.FromFile(dialog.FileName);
            (ScanSummary summary, string? warning) = await Task.Run(()
                => scanner.ScanAutomatically(capture.Image, settings, cts.Token, progress), cts.Token);
            // The scan can return normally after a late cancel; this turns that case into the
            // cancelled branch, which skips diagnostics and the preview.
            cts.Token.ThrowIfCancellationRequested();
            // A null Results list is passed as an empty array, so diagnostics still get a
            // collection.
            RecognitionDiagnostics.TrySave(DataFolder, summary.Results ?? Array.Empty<SlotResult>(), settings.MinimumPenetration, AppBranding.BuildVersion, recognitionFingerprint);
            CurrentState.Text = $"{summary.Scanned} slots · {summary.Keep} KEEP · {summary.Sell} SELL · {summary.Empty} empty · {summary.Uncertain} uncertain ammo · {summary.NonAmmo} other items";
            SetActivity(warning == null ? "Screenshot scan complete" : "Grid preview ready; OCR unavailable", 100);
            // `_running` is cleared before the modal preview opens, so the window doesn't show a
            // running scan while the preview is up.
            _running = null;
            UpdateScanAction();
            new ScreenshotPreviewWindow(capture, AddArmorRatings(summary)) { Owner = this }.ShowDialog();
            if (warning != null)
                System.Windows.MessageBox.Show(this, "Grid detection succeeded, but OCR could not start: " + warning, "OCR diagnostic");
        }
        catch (OperationCanceledException)
        {
            // Once `_closing` is set, status text and message boxes are skipped because the window
            // is being torn down.
            if (!_closing)
            {
                ClearActivity();
                CurrentState.Text = "Screenshot scan cancelled";
            }
        }
        catch (Exception ex)
        {
            if (!_closing)
            {
                ClearActivity();
                System.Windows.MessageBox.Show(this, ex.Message, "Automatic screenshot test failed");
            }
        }
        finally { if (ReferenceEquals(_running, cts)) _running = null; if (!_closing) UpdateScanAction(); }
    }
    /// <summary>
    /// Unlike the automatic test, the user draws the grids by hand, and those regions are used for
    /// this scan only, never saved to settings.
    /// </summary>
    async void TestImage_Click(object sender, RoutedEventArgs e)
    {
        if (_running != null || _scanCountdown != null)
        {
            CurrentState.Text = "A scan is already running; cancel it before opening a screenshot.";
            return;
        }
        OpenFileDialog dialog = new()
        {
            Filter = "Screenshots (*.png;*.jpg)|*.png;*.jpg;*.jpeg",
            Title = "Open screenshot to inspect grid positions"
        };
        if (dialog.ShowDialog(this) != true
            || !SaveForm()) return;
        HideOverlay();
        using CancellationTokenSource cts = new();
        try
        {
            using ScreenCapture capture = Capture.FromFile(dialog.FileName);
            // An empty region list opens calibration blank instead of showing the saved regions.
            CalibrationWindow calibration = new(capture, _settings.CellSize, Array.Empty<ScanRegion>())
            {
                Owner = this
            };
            calibration.ShowDialog();
            // If the dialog is not accepted, the handler returns before `_running` is set, so the
            // finally block has nothing of its own to clear.
            if (!calibration.Accepted) return;
            _running = cts;
            UpdateScanAction();
            SetActivity("Recognising selected screenshot grids…");
            var settings = _settings.Snapshot();
            var scanner = _scanner;
            // The regions are copied to an array so the worker doesn't read the calibration
            // window's list.
            var regions = calibration.Regions.ToArray();
            // The recognition runs off the UI thread and reports through the progress object.
            var progress = TrackScan(cts);
            ScanSummary summary = await Task.Run(()
                => scanner.Scan(capture.Image, regions, settings, cts.Token, progress), cts.Token);
            cts.Token.ThrowIfCancellationRequested();
            _running = null;
            UpdateScanAction();
            SetActivity("Screenshot scan complete", 100);
            new ScreenshotPreviewWindow(capture, AddArmorRatings(summary)) { Owner = this }.ShowDialog();
        }
        catch (OperationCanceledException)
        {
            if (!_closing)
            {
                ClearActivity();
                CurrentState.Text = "Screenshot scan cancelled";
            }
        }
        catch (Exception ex)
        {
            if (!_closing)
            {
                ClearActivity();
                System.Windows.MessageBox.Show(this, ex.Message, "Screenshot test failed");
            }
        }
        finally { if (ReferenceEquals(_running, cts)) _running = null; if (!_closing) UpdateScanAction(); }
    }

    /// <summary>
    /// Each hit is matched to the first result with equal Bounds. The rating is looked up only when
    /// ShowArmorRatings is on and the decision is not Sell. For example, a Sell hit, a hit while
    /// the setting is off, or a missing `_library` all give a null ArmorRating. When no result
    /// matches, Rating receives null code, calibre and penetration.
    /// </summary>
    ScanSummary AddArmorRatings(ScanSummary summary) => summary with
    {
        Hits = summary.Hits.Select(hit =>
        {
            var result = summary.Results?.FirstOrDefault(r => r.Bounds == hit.Bounds);
            return hit with { ArmorRating = _settings.ShowArmorRatings && hit.Decision != AmmoDecision.Sell
                ? _library?.Rating(result?.Code, result?.Calibre, result?.Penetration, _settings.TargetArmorClass) : null };
        }).ToList()
    };

    void ShowSettings() { Show(); WindowState = WindowState.Normal; Activate(); }
    void Tray_Click(object sender, RoutedEventArgs e) => Hide();
    void Exit_Click(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// `_closing` is set before anything is released, so the catch blocks of pending scans see it.
    /// </summary>
    void Window_Closing(object? sender, CancelEventArgs e)
    {
        _closing = true;
        _goonTimer.Stop();
        _traderTimer.Stop();
        _traderToast?.Close();
        _traderSound?.Dispose();
        _inspectionTimer.Stop();
        // The cursor watcher holds the last screenshot and a cancellation token; both are released before the
        // window goes away.
        _hoverTimer.Stop();
        // The image is set to null after disposal so later code can't use the disposed bitmap.
        _lastItemScanImage?.Dispose();
        _lastItemScanImage = null;
        _pendingItemClick?.Cancel();
        _itemClicks?.Dispose();
        _itemPanel?.Close();
        _itemRunning?.Cancel();
        _itemCard?.Close();
        _itemWindow?.Close();
        if (_itemRegistered) Native.UnregisterHotKey(_handle, ItemHotkeyId);
        // Cancelling the countdown and the data lifetime signals pending background work to stop
        // at its next check.
        _scanCountdown?.Cancel(); _dataLifetime.Cancel();
        // The updater closes StashLens deliberately. Keep the data task bound to the UI context so its final
        // continuation can run and return control to the installer; it stops at the next cancellation check.
        if (!_refreshingAmmoData) _dataLifetime.Dispose();
        HideOverlay();
        if (_registered) Native.UnregisterHotKey(_handle, Native.HOTKEY_ID);
        // The tray icon is hidden before it is disposed.
        if (_tray is not null) { _tray.Visible = false; _tray.Dispose(); }
        _trayIcon?.Dispose();
    }
}
