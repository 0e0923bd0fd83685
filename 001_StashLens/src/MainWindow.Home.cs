/*
 * Runs the main window's home and settings controls: scan button labels and progress bars, saving
 * the hotkey, the penetration threshold and the settings form, the scan countdown, and swapping in
 * recognition models. A scan starts in Scan_Click, which validates and saves the threshold, counts
 * down three seconds and hands over to ToggleOverlayAsync; TrackScan then feeds progress back into
 * the shared bars. Every save path writes to _settings first and restores the previous values when
 * Save throws an IO or access error. Models are built off the UI thread by ComposeRecognitionModel
 * and only published by ApplyRecognitionModelAsync, which replaces _catalog, _scanner and related
 * fields together on the dispatcher when the fingerprint differs.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using StashLens.Models;
using StashLens.Recognition;
using StashLens.Services;

namespace StashLens;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Sets the heading and button text from _running, _overlayMode and _changingOverlay, checked
    /// in that order for the label. For example, a running scan shows "CANCEL SCAN" unless
    /// highlights are being updated.
    /// </summary>
    void UpdateScanAction()
    {
        HomeHeading.Text = _running != null ? "SCANNING…"
            : _overlayMode == OverlayMode.Off ? "READY TO SCAN" : "SCAN COMPLETE";
        ScanActionLabel.Text = _changingOverlay
            ? "UPDATING HIGHLIGHTS…"
            : _running != null ? "CANCEL SCAN"
            : _overlayMode switch
              {
                  OverlayMode.RedGreen or OverlayMode.RedGreenOrange or OverlayMode.Red
                      => "HIDE HIGHLIGHTS",
                  _ => "SCAN INVENTORY",
              };

        // The market target overrides the label only when idle. Unlike the inventory labels, any
        // mode other than Off reads "HIDE HIGHLIGHTS" here, not only the three listed modes.
        if (_settings.ScanTarget == ScanTarget.Market && _running == null && !_changingOverlay)
            ScanActionLabel.Text = _overlayMode == OverlayMode.Off
                ? "SCAN MARKET OFFERS" : "HIDE HIGHLIGHTS";
    }

    /// <summary>
    /// Keeps both progress bars in step. A null percent makes them indeterminate, and values are
    /// clamped, so 130 shows as 100 and -5 as 0.
    /// </summary>
    void SetActivity(string stage, double? percent = null)
    {
        foreach (var bar in new[] { ScanProgressBar, SettingsProgressBar })
        {
            bar.Visibility = Visibility.Visible;
            bar.IsIndeterminate = percent is null;
            bar.Value = Math.Clamp(percent ?? 0, 0, 100);
        }

        SettingsActivityText.Text = stage;
        SettingsActivityText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Undoes SetActivity: both bars are reset to zero, made determinate and collapsed, and the
    /// stage text is hidden.
    /// </summary>
    void ClearActivity()
    {
        foreach (var bar in new[] { ScanProgressBar, SettingsProgressBar })
        {
            bar.IsIndeterminate = false;
            bar.Value = 0;
            bar.Visibility = Visibility.Collapsed;
        }
        SettingsActivityText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Progress&lt;T&gt; posts each report to the synchronization context captured when it is
    /// constructed, so the callback touches controls from that context.
    /// </summary>
    IProgress<ScanProgress> TrackScan(CancellationTokenSource cts)
    {
        return new Progress<ScanProgress>(p =>
        {
            // Drops stale reports: after closing, after this scan was cancelled, or once _running
            // refers to a newer scan's token source.
            if (_closing || cts.IsCancellationRequested || _running != cts) return;
            // Total of zero gives an indeterminate bar instead of dividing by zero; 12 of 48 slots
            // gives 25 percent.
            double? percent = p.Total == 0 ? null : p.Completed * 100d / p.Total;
            string stage = $"Recognising ammunition · {p.Completed} / {p.Total} slots";
            CurrentState.Text = stage;
            SetActivity(stage, percent);
        });
    }

    // Settings confirmations can temporarily activate StashLens so the owner can
    // see the dialog. Restore the external application without stealing keyboard
    // focus, preserving the ability to scan while the game remains active.

    void RestoreWithoutActivation()
    {
        if (_closing) return;
        // ShowActivated is cleared only around Show and then put back, so later calls to Show keep
        // their usual activation behaviour.
        bool old = ShowActivated;
        ShowActivated = false;
        Show();
        ShowActivated = old;
    }

    void OpenSettings_Click(object sender, RoutedEventArgs e)
    {
        // Scrolling to the top makes the settings page always open at its first section.
        SelectPage(SettingsPage);
        SettingsPage.ScrollToTop();
    }

    void BackHome_Click(object sender, RoutedEventArgs e) =>
        ShowHomeMode(_settings.ItemHomeMode, false);

    void ChangeHotkey_Click(object sender, RoutedEventArgs e)
    {
        // The combo box stays hidden until this button is used; Hotkey_SelectionChanged collapses
        // it again after a successful save.
        HotkeyBox.Visibility = Visibility.Visible;
        HotkeyBox.Focus();
        HotkeyBox.IsDropDownOpen = true;
    }

    void Hotkey_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // _formReady is false while selections are set in code, so those changes are not saved as
        // user choices.
        if (!_formReady || HotkeyBox.SelectedItem is not ComboBoxItem item) return;

        string previous = _settings.Hotkey;
        // A null item text keeps the previous hotkey.
        _settings.Hotkey = item.Content.ToString() ?? previous;
        try { _settings.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // On a failed save the setting and the visible selection both go back to the previous
            // hotkey. _formReady is cleared around the reselection so this handler returns early
            // instead of saving again.
            _settings.Hotkey = previous;
            _formReady = false;
            HotkeyBox.SelectedItem = HotkeyBox.Items.Cast<ComboBoxItem>()
                .First(i => (string)i.Content == previous);
            _formReady = true;
            System.Windows.MessageBox.Show(this, ex.Message, "Could not save hotkey");
            return;
        }

        RefreshHotkeyHelp();
        // Registration needs a window handle and is skipped while the app is running its startup
        // check.
        bool registerNow = _handle != IntPtr.Zero
            && !(System.Windows.Application.Current is App app && app.IsStartupCheck);
        if (registerNow) TryRegisterHotkey();
        // An active overlay is shown again in its current mode; otherwise the status line confirms
        // the new shortcut.
        if (_overlayMode != OverlayMode.Off) ShowOverlayMode(_overlayMode);
        else CurrentState.Text = "Shortcut saved · " + _settings.Hotkey + " cycles the highlights";
        // A failed registration replaces whichever status text was set just above.
        if (registerNow && !_registered)
            CurrentState.Text = "Could not register " + _settings.Hotkey + " — another application may use it";
        HotkeyBox.Visibility = Visibility.Collapsed;
    }

    // Persist the minimum immediately; the next scan uses the new value.
    bool SaveHomeThreshold()
    {
        // Returning true before the form is ready lets callers such as Scan_Click continue without
        // validating.
        if (!_formReady) return true;
        // Accepts whole numbers 0 to 120 inclusive, so "121", "-1" or "abc" show the error and
        // return false.
        if (!int.TryParse(ThresholdBox.Text, out int value) || value is < 0 or > 120)
        {
            ThresholdError.Text = "Enter a penetration value from 0 to 120.";
            ThresholdError.Visibility = Visibility.Visible;
            return false;
        }

        int previous = _settings.MinimumPenetration;
        _settings.MinimumPenetration = value;
        // Writes to disk only when the value changed. A failed write restores the old minimum, so
        // memory and disk keep the same value.
        try { if (previous != value) _settings.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _settings.MinimumPenetration = previous;
            ThresholdError.Text = "Could not save: " + ex.Message;
            ThresholdError.Visibility = Visibility.Visible;
            return false;
        }

        ThresholdError.Visibility = Visibility.Collapsed;
        // Rewrites the box in canonical form, for example " +045" becomes "45".
        ThresholdBox.Text = value.ToString();
        RefreshHotkeyHelp();
        if (previous != value)
        {
            // Any existing highlights were computed with the old minimum, so they are hidden.
            HideOverlay();
            CurrentState.Text = $"Rule saved · Keep penetration => {value} · next scan uses this rule";
        }
        return true;
    }

    /// <summary>
    /// The result is ignored here; invalid text just leaves the error visible.
    /// </summary>
    void Threshold_LostFocus(object sender, KeyboardFocusChangedEventArgs e) => SaveHomeThreshold();

    void Threshold_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marking Enter handled stops it reaching other handlers. Focus moves to the scan button
        // only when the value saved.
        e.Handled = true;
        if (SaveHomeThreshold()) ScanButton.Focus();
    }

    void IncreaseThreshold_Click(object sender, RoutedEventArgs e) => StepThreshold(1);

    void DecreaseThreshold_Click(object sender, RoutedEventArgs e) => StepThreshold(-1);

    void StepThreshold(int delta)
    {
        // Unparseable text falls back to the saved minimum: with "abc" in the box, a saved 30 and
        // a step of -1, the box becomes 29. The clamp keeps 120 + 1 at 120.
        int current = int.TryParse(ThresholdBox.Text, out int parsed)
            ? parsed : _settings.MinimumPenetration;
        ThresholdBox.Text = Math.Clamp(current + delta, 0, 120).ToString();
        SaveHomeThreshold();
    }

    async void Scan_Click(object sender, RoutedEventArgs e)
    {
        // While a scan runs, the button acts as "CANCEL SCAN" and passes straight to
        // ToggleOverlayAsync.
        if (_running != null)
        {
            await ToggleOverlayAsync();
            return;
        }
        if (!SaveHomeThreshold())
        {
            ThresholdBox.Focus();
            return;
        }
        // With highlights visible, the button hides them instead of starting a new scan.
        if (_overlayMode != OverlayMode.Off)
        {
            await ToggleOverlayAsync();
            return;
        }

        // Linked to _dataLifetime, so disposing or cancelling that source also ends the countdown.
        // It is exposed through _scanCountdown while it runs, and the button is disabled so a
        // second countdown cannot start.
        using var countdown = CancellationTokenSource.CreateLinkedTokenSource(_dataLifetime.Token);
        _scanCountdown = countdown;
        ScanButton.IsEnabled = false;
        try
        {
            // Counts 3, 2, 1, waiting one second after each message before the capture starts.
            for (int seconds = 3; seconds > 0; seconds--)
            {
                CurrentState.Text = $"Switch to Tarkov · scanning in {seconds}…";
                SetActivity(CurrentState.Text);
                await Task.Delay(1000, countdown.Token);
            }
            // The token is checked once more after the last delay. _scanCountdown is cleared and
            // _restoreAfterCapture set just before handing over to ToggleOverlayAsync.
            countdown.Token.ThrowIfCancellationRequested();
            _scanCountdown = null;
            _restoreAfterCapture = true;
            await ToggleOverlayAsync();
        }
        catch (OperationCanceledException)
        {
            // Cancellation from Task.Delay lands here; the UI is left alone when the window is
            // closing.
            if (!_closing)
            {
                ClearActivity();
                CurrentState.Text = "Scan cancelled";
            }
        }
        finally
        {
            // Runs for success, cancellation and errors alike, so the flags never stay set and the
            // window is shown again without taking focus.
            _scanCountdown = null;
            _restoreAfterCapture = false;
            if (!_closing)
            {
                ScanButton.IsEnabled = true;
                RestoreWithoutActivation();
            }
        }
    }

    bool SaveForm()
    {
        // Both values are validated before anything changes; a slot size of 30 rejects the whole
        // form, threshold included.
        if (!int.TryParse(ThresholdBox.Text, out int threshold) || threshold is < 0 or > 120
            || !int.TryParse(SlotSizeBox.Text, out int size) || size is < 40 or > 160)
        {
            System.Windows.MessageBox.Show(this,
                "Penetration threshold must be 0–120 and slot size 40–160 pixels.",
                "Invalid settings");
            return false;
        }
        // Falls back to "F10" when the selected item's text is null.
        string hotkey = ((ComboBoxItem)HotkeyBox.SelectedItem).Content.ToString() ?? "F10";
        bool hotkeyChanged = hotkey != _settings.Hotkey;
        // Taken before any assignment so a failed save can restore all seven values together.
        var previous = _settings.Snapshot();

        _settings.Hotkey = hotkey;
        _settings.MinimumPenetration = threshold;
        _settings.CellSize = size;
        _settings.ShowSellHighlights = ShowRedBox.IsChecked == true;
        _settings.ShowPrices = ShowPricesBox.IsChecked == true;
        _settings.ShowArmorRatings = ShowArmorRatingsBox.IsChecked == true;
        // Combo index 0 maps to armor class 1.
        _settings.TargetArmorClass = ArmorClassBox.SelectedIndex + 1;
        // A failed save restores the previous values, as the other save paths do.
        try { _settings.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            (_settings.Hotkey, _settings.MinimumPenetration, _settings.CellSize, _settings.ShowSellHighlights,
                _settings.ShowPrices, _settings.ShowArmorRatings, _settings.TargetArmorClass) =
                (previous.Hotkey, previous.MinimumPenetration, previous.CellSize, previous.ShowSellHighlights,
                previous.ShowPrices, previous.ShowArmorRatings, previous.TargetArmorClass);
            System.Windows.MessageBox.Show(this, ex.Message, "Could not save settings");
            return false;
        }
        RefreshHotkeyHelp();
        // Re-registers only when the hotkey actually changed and a window handle exists.
        if (hotkeyChanged && _handle != IntPtr.Zero) TryRegisterHotkey();
        return true;
    }

    void Save_Click(object sender, RoutedEventArgs e)
    {
        // Captured before SaveForm so a changed threshold can be detected afterwards.
        int previousThreshold = _settings.MinimumPenetration;
        if (SaveForm())
        {
            if (previousThreshold != _settings.MinimumPenetration)
            {
                // Highlights from the old threshold are hidden; the next scan uses the new one.
                HideOverlay();
                CurrentState.Text = _registered
                    ? $"Settings saved · Pen => {_settings.MinimumPenetration} · {_settings.Hotkey} starts a new scan"
                    : "Settings saved; could not register " + _settings.Hotkey;
            }
            else if (_overlayMode != OverlayMode.Off)
            {
                // Other settings may change how the overlay is drawn, so the current mode is shown
                // again.
                ShowOverlayMode(_overlayMode);
            }
            else
            {
                CurrentState.Text = _registered
                    ? "Settings saved · " + _settings.Hotkey + " scans / hides highlights modes"
                    : "Settings saved; could not register " + _settings.Hotkey;
            }
        }
    }

    // Build a complete recognition model before publishing it. Constructing the
    // scanner can parse several megabytes of image metadata, so it must never run
    // on the WPF UI thread. If any step fails, the previous catalog and scanner
    // remain active instead of leaving the application partially switched.
    RecognitionModel BuildRecognitionModel(
        AmmoMetadataSnapshot snapshot,
        IReadOnlyList<IconReference> currentReferences,
        IReadOnlyList<MaskedIconReference> maskedReferences)
    {
        // Current items from the snapshot are layered over the starter catalog; the stats
        // description records the snapshot's retrieval date.
        var catalog = _starterCatalog.WithCurrentItems(snapshot.Items);
        return ComposeRecognitionModel(catalog, snapshot.VisualItems.ToArray(),
            currentReferences, maskedReferences) with
        { StatsDescription = $"PvP stats snapshot {snapshot.RetrievedAt:yyyy-MM-dd}; refresh ammo data for updates" };
    }

    RecognitionModel ComposeRecognitionModel(
        AmmoCatalog catalog,
        IReadOnlyList<VerifiedAmmoItem> trusted,
        IReadOnlyList<IconReference> currentReferences,
        IReadOnlyList<MaskedIconReference> maskedReferences)
    {
        // Library grid references, or none when _library is null, are merged with the current ones
        // by AmmoLibrary.PreferNewer, keyed by ItemId and compared using Source.
        IReadOnlyList<IconReference> bundledGrid = AmmoLibrary.PreferNewer(
            _library?.GridReferences(trusted) ?? [], currentReferences,
            r => r.ItemId, r => r.Source);
        // Masked references leave out pack items, so they are built only from single rounds.
        IReadOnlyList<MaskedIconReference> bundledMasked = AmmoLibrary.PreferNewer(
            _library?.MaskedReferences(trusted.Where(i => !i.IsPack)) ?? [], maskedReferences,
            r => r.ItemId, r => r.Source);
        // Starter references come first and are part of the scanner and the fingerprint, but the
        // GridReferences count below covers only the merged library references.
        var combined = _starterReferences.Concat(bundledGrid).ToArray();
        var scanner = new AmmoScanner(catalog, combined, bundledMasked, trusted,
            _library?.TitleFont(), _library);
        return new RecognitionModel(catalog, scanner,
            ModelFingerprint(catalog, combined, bundledMasked, trusted),
            GridReferences: bundledGrid.Count,
            MaskedReferences: bundledMasked.Count,
            VisualItems: trusted);
    }

    AmmoMetadataSnapshot PreferBundledSnapshot(AmmoMetadataSnapshot snapshot)
    {
        // Keeps the given snapshot unless a library exists and the snapshot is empty or older than
        // the library capture. In that case the library snapshot is used, and the given snapshot's
        // diagnostics are carried over plus a note naming the capture date.
        if (_library == null || (snapshot.Items.Count != 0 && snapshot.RetrievedAt >= _library.CapturedAt))
            return snapshot;

        return _library.Snapshot with
        {
            Diagnostics = snapshot.Diagnostics.Concat([
                $"Using bundled PvP data captured {_library.CapturedAt:yyyy-MM-dd}"]).ToArray(),
        };
    }

    static string ModelFingerprint(AmmoCatalog catalog, IReadOnlyList<IconReference> references,
        IReadOnlyList<MaskedIconReference>? maskedReferences = null,
        IReadOnlyList<VerifiedAmmoItem>? trustedItems = null)
    {
        // Part of the hashed JSON, so changing this text changes every fingerprint even when the
        // data is identical.
        const string modelBehaviourVersion =
            "trader-price-digit-retry-and-keep-agreement";
        // Every list is sorted with ordinal comparison before serialising, so the same data in a
        // different order produces the same hash. Null masked or trusted lists serialise as empty
        // arrays.
        string json = JsonSerializer.Serialize(new
        {
            behaviour = modelBehaviourVersion,
            entries = catalog.Entries.OrderBy(e => e.Calibre, StringComparer.Ordinal)
                .ThenBy(e => e.Code, StringComparer.Ordinal),
            references = references
                .OrderBy(r => r.Calibre, StringComparer.Ordinal)
                .ThenBy(r => r.Code, StringComparer.Ordinal)
                // Distinguish references of the same item/calibre by their source hash.
                .ThenBy(r => ReferenceSourceHash(r.Source), StringComparer.Ordinal)
                .Select(r => new
                {
                    r.Code,
                    r.Calibre,
                    r.Features,
                    r.CalibreVerified,
                    r.LabelFeatures,
                    r.Presentation,
                    r.ItemId,
                    r.CalibreAlternativeIds,
                    SourceHash = ReferenceSourceHash(r.Source),
                }),
            maskedReferences = (maskedReferences ?? [])
                .OrderBy(r => r.ItemId, StringComparer.Ordinal)
                .Select(r => new
                {
                    r.ItemId,
                    r.Code,
                    r.Calibre,
                    r.Version,
                    r.BodyRgb,
                    r.OpaqueMask,
                    SourceHash = ReferenceSourceHash(r.Source),
                }),
            trusted = (trustedItems ?? [])
                .OrderBy(item => item.ItemId, StringComparer.Ordinal)
                .Select(item => new
                {
                    item.ItemId,
                    item.Code,
                    item.Calibre,
                    item.Penetration,
                    item.FullName,
                    item.Width,
                    item.Height,
                    item.ContentsAmmoItemId,
                    item.PackCount,
                    item.PenetrationApplicable,
                }),
        }, HybridRecognizer.JsonOptions);
        // The fingerprint is the SHA-256 of the UTF-8 JSON, as uppercase hex text.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    }

    static string ReferenceSourceHash(string? source)
    {
        // Reference sources are semicolon-delimited; return the trimmed part
        // that carries the sha256 hash.
        return (source ?? "").Split(';').Select(part => part.Trim())
            .FirstOrDefault(part => part.StartsWith("sha256=", StringComparison.Ordinal)) ?? "";
    }

    async Task ApplyRecognitionModelAsync(RecognitionModel model, CancellationToken cancellation)
    {
        // All field swaps run on the dispatcher, so UI code never sees a half-replaced catalog and
        // scanner pair.
        await Dispatcher.InvokeAsync(() =>
        {
            if (_closing || cancellation.IsCancellationRequested) return;
            // An identical fingerprint means the same model is already active, so nothing is
            // replaced or hidden.
            if (model.Fingerprint == _recognitionFingerprint) return;

            bool hadScanState = _running != null || _lastScan != null || _lastMarket != null;
            // Existing results came from the old scanner, so the overlay is hidden before the
            // swap.
            if (hadScanState) HideOverlay();
            _catalog = model.Catalog;
            _scanner = model.Scanner;
            // Null visual items or stats description fall back to the dated defaults.
            _activeVisualItems = model.VisualItems ?? _datedVisualItems;
            _marketDataDescription = model.StatsDescription ?? "Dated July 2026 PvE stats";
            _recognitionFingerprint = model.Fingerprint;
            // Regions are refreshed only after all the fields have been replaced.
            RefreshRegions();
            if (hadScanState)
                CurrentState.Text = "Ammunition data updated · " + _settings.Hotkey + " starts a new scan";
        });
    }

    async void RefreshAmmoData_Click(object sender, RoutedEventArgs e)
    {
        // The refresh button always asks for icons to be fetched again, via forceIcons.
        await RefreshAmmoDataAsync(forceIcons: true);
    }

    async void ImportIcons_Click(object sender, RoutedEventArgs e)
    {
        // Shares _refreshingAmmoData with the data refresh, so an import and a refresh never run
        // at once.
        if (_refreshingAmmoData || _closing) return;
        _refreshingAmmoData = true;
        RefreshAmmoDataButton.IsEnabled = false;
        var cancellation = _dataLifetime.Token;
        try
        {
            FailureDiagnostics.TryWriteStage(ImageImportLogFile, "Opening folder picker");
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Choose the extracted image library containing manifest.json and icons",
            };
            if (dialog.ShowDialog(this) != true || _closing)
            {
                FailureDiagnostics.TryWriteStage(ImageImportLogFile, "Folder selection cancelled");
                return;
            }

            string directory = dialog.FolderName;
            // Items, catalog and description are copied before any await, so background work uses
            // one consistent set even if a refresh publishes new values meanwhile.
            var items = _activeVisualItems.ToArray();
            var catalog = _catalog;
            string statsDescription = _marketDataDescription;
            AmmoDataState.Text = "Checking bullet image library…";
            FailureDiagnostics.TryWriteStage(ImageImportLogFile,
                "Folder selected; validating and decoding local images");
            using var http = new HttpClient();
            // Validating and decoding the images runs on the thread pool with the window's
            // lifetime token. The HttpClient is disposed when this method exits.
            var imported = await Task.Run(() => new MaskedReferenceBootstrap(http,
                ReferenceImageDecoder.DecodeAlpha).ImportLocalAsync(
                    directory, items, MaskedReferenceCacheFile, cancellation),
                cancellation);
            FailureDiagnostics.TryWriteStage(ImageImportLogFile,
                $"{imported.Downloaded} images imported; constructing recognition model");
            // Combines the freshly imported masked references with grid references loaded from the
            // cache and keeps the earlier stats description. The build runs off the UI thread, as
            // BuildRecognitionModel requires.
            var model = await Task.Run(() => ComposeRecognitionModel(catalog, items,
                ReferenceBootstrap.LoadCache(ReferenceCacheFile, items), imported.References) with
            { StatsDescription = statsDescription }, cancellation);
            FailureDiagnostics.TryWriteStage(ImageImportLogFile, "Recognition model built; applying update");
            // Publishing can still be skipped when closing, cancelled or when the fingerprint is
            // unchanged.
            await ApplyRecognitionModelAsync(model, cancellation);
            FailureDiagnostics.TryWriteStage(ImageImportLogFile, "Import completed");
            if (!_closing)
                AmmoDataState.Text = $"{imported.Downloaded} bullet images imported · {imported.Failed} rejected · existing penetration data retained";
        }
        catch (OperationCanceledException) { FailureDiagnostics.TryWriteStage(ImageImportLogFile, "Import cancelled"); }
        catch (Exception ex) when (FailureDiagnostics.IsRecoverable(ex))
        {
            // Recoverable failures are logged in full; the previous references stay active because
            // nothing was applied.
            FailureDiagnostics.TryWrite(App.ErrorLogPath, "Bullet image import", ex);
            FailureDiagnostics.TryWriteStage(ImageImportLogFile,
                "Import failed; see last-error.txt");
            if (!_closing)
            {
                AmmoDataState.Text = "Image import failed; existing references retained. Details: %LOCALAPPDATA%\\StashLens\\last-error.txt";
                System.Windows.MessageBox.Show(this, ex.Message + "\n\nDetails saved to " + App.ErrorLogPath,
                    "Bullet image import");
            }
        }
        finally
        {
            // When the window is closing, the button is left alone and _dataLifetime is disposed
            // here instead.
            _refreshingAmmoData = false;
            if (!_closing) RefreshAmmoDataButton.IsEnabled = true;
            else _dataLifetime.Dispose();
        }
    }
}
