/*
 * Refreshes the ammunition recognition data, refreshes price quotes, handles the preference and
 * library dialogs, and runs a screen scan that ends in a highlight overlay. The data refresh can
 * apply cached data first, then fetches current metadata and reference images, and rebuilds and
 * applies the recognition model after each stage, so recognition stays usable while downloads
 * continue. A scan captures the foreground monitor and runs either the market scanner or the grid
 * detector and scanner on a background task. It stores the outcome in _lastScan or _lastMarket,
 * which ShowOverlayMode turns into an overlay window and HideOverlay clears. Flags such as
 * _refreshingAmmoData, _refreshingPrices, _running and _changingOverlay stop an operation from
 * starting again while it is still in progress.
 */
#pragma warning disable CA1416
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.RegularExpressions;
using Capture = StashLens.Services.Capture;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using StashLens.Models;
using StashLens.Recognition;
using StashLens.Services;

namespace StashLens;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs up to three stages: an optional cached model, then a model built from fresh metadata
    /// with saved images, then one built from downloaded images. If the fetched metadata has no
    /// items, it takes a fallback path instead. That path builds a model from the starter catalog
    /// and the dated visual items and returns before the later stages.
    /// </summary>
    private async Task RefreshAmmoDataAsync(bool loadCacheFirst = false,
        bool forceIcons = false)
    {
        // A second call made while one refresh is running is dropped, not queued. The flag is only
        // cleared in the finally block.
        if (_refreshingAmmoData || _closing)
            return;
        _refreshingAmmoData = true;
        RefreshAmmoDataButton.IsEnabled = false;
        AmmoDataState.Text = "Refreshing ammunition data…";
        // The token comes from the window's data lifetime. When the window is closing, the finally
        // block disposes that source.
        var cancellation = _dataLifetime.Token;
        // Diagnostics from every stage are gathered here and written out in the finally block,
        // even after a failure, cancellation or the early fallback return.
        var diagnostics = new List<string>();
        try
        {
            if (loadCacheFirst)
            {
                // The bundled-snapshot preference is applied before the grid cache is loaded, so
                // the cached grids are matched against the preferred snapshot's VisualItems.
                var cached = await Task.Run(() =>
                {
                    var cachedSnapshot = PreferBundledSnapshot(
                        AmmoMetadataService.LoadCache(MetadataCacheFile));
                    var cachedGrids = ReferenceBootstrap.LoadCache(
                        ReferenceCacheFile, cachedSnapshot.VisualItems);
                    var cachedBodies = MaskedReferenceBootstrap.LoadCache(
                        MaskedReferenceCacheFile, cachedSnapshot.Items);
                    return (snapshot: cachedSnapshot, model: BuildRecognitionModel(
                        cachedSnapshot, cachedGrids, cachedBodies));
                }, cancellation);
                // An empty cached snapshot is not applied, and the current model stays in place
                // until the network stage.
                if (cached.snapshot.Items.Count > 0)
                {
                    await ApplyRecognitionModelAsync(cached.model, cancellation);
                    AmmoDataState.Text = AmmoDataDescription(
                        cached.snapshot, cached.model) + " · refreshing…";
                }
            }

            // One client, with redirects turned off, is shared by the metadata service and both
            // image builders. It is disposed when the method exits, after every awaited task has
            // finished.
            using var handler = new HttpClientHandler { AllowAutoRedirect = false };
            using var client = new HttpClient(handler) {
                Timeout = TimeSpan.FromSeconds(20)
            };
            client.DefaultRequestHeaders.UserAgent.ParseAdd(AppBranding.HttpUserAgent);
            var snapshot = await Task.Run(() =>
            {
                var metadata = new AmmoMetadataService(client);
                return metadata.GetCurrentAsync(
                    MetadataCacheFile, cancellation,
                    loadCacheFirst || forceIcons);
            }, cancellation);
            // The same bundled-snapshot preference used for the cache is applied to the fetched
            // result.
            snapshot = PreferBundledSnapshot(snapshot);
            diagnostics.AddRange(snapshot.Diagnostics);
            if (snapshot.Items.Count == 0)
            {
                if (!_closing)
                    AmmoDataState.Text = "Current stats unavailable · retrieving dated round/packet references…";
                Task<ReferenceBootstrapResult> fallbackGridTask = Task.Run(() =>
                    new ReferenceBootstrap(client,
                        ReferenceImageDecoder.Decode).BuildAsync(
                        _datedVisualItems, ReferenceCacheFile, cancellation,
                        forceIcons), cancellation);
                // Bullet-body references are built only from non-pack items. Grid references use
                // all the dated items, packs included.
                Task<MaskedReferenceBootstrapResult> bodiesTask = Task.Run(() =>
                    new MaskedReferenceBootstrap(client,
                        ReferenceImageDecoder.DecodeAlpha).BuildAsync(
                        _datedVisualItems.Where(i => !i.IsPack),
                        MaskedReferenceCacheFile, cancellation, forceIcons),
                    cancellation);
                // WhenAll waits for both downloads and rethrows if either fails. The two awaits
                // that follow only read results that are already complete.
                await Task.WhenAll(fallbackGridTask, bodiesTask);
                var packets = await fallbackGridTask;
                var bodies = await bodiesTask;
                diagnostics.AddRange(packets.Diagnostics);
                diagnostics.AddRange(bodies.Diagnostics);

                // The scanner and ModelFingerprint get the same starter-plus-downloaded grid
                // references, the same bodies and the same dated items.
                var fallbackModel = await Task.Run(() =>
                    new RecognitionModel(
                        _starterCatalog,
                        new AmmoScanner(_starterCatalog,
                            _starterReferences.Concat(packets.References).ToArray(),
                            bodies.References, _datedVisualItems),
                        ModelFingerprint(_starterCatalog,
                            _starterReferences.Concat(packets.References).ToArray(),
                            bodies.References, _datedVisualItems),
                        packets.References.Count, bodies.References.Count,
                        _datedVisualItems), cancellation);
                await ApplyRecognitionModelAsync(fallbackModel, cancellation);
                if (!_closing)
                    AmmoDataState.Text =
                        $"Current stats unavailable · {packets.References.Count} grid / {bodies.References.Count} bullet refs · dated July 2026 PvE stats";
                return;
            }

            // A model built from the images saved earlier is applied before any download starts,
            // so the fresh metadata is in use at once.
            var cachedModel = await Task.Run(() =>
                BuildRecognitionModel(snapshot,
                    ReferenceBootstrap.LoadCache(ReferenceCacheFile,
                        snapshot.VisualItems),
                    MaskedReferenceBootstrap.LoadCache(
                        MaskedReferenceCacheFile, snapshot.Items)),
                cancellation);
            await ApplyRecognitionModelAsync(cachedModel, cancellation);
            if (!_closing)
                AmmoDataState.Text = AmmoDataDescription(snapshot, cachedModel) +
                    " · updating bullet images…";

            // Grid and masked references download in parallel over the shared client. forceIcons
            // is passed through to both builders.
            Task<ReferenceBootstrapResult> gridTask = Task.Run(() =>
                new ReferenceBootstrap(client, ReferenceImageDecoder.Decode)
                    .BuildAsync(snapshot.VisualItems, ReferenceCacheFile,
                        cancellation, forceIcons),
                cancellation);
            Task<MaskedReferenceBootstrapResult> maskedTask = Task.Run(() =>
                new MaskedReferenceBootstrap(client,
                    ReferenceImageDecoder.DecodeAlpha).BuildAsync(
                    snapshot.Items, MaskedReferenceCacheFile, cancellation,
                    forceIcons),
                cancellation);
            await Task.WhenAll(gridTask, maskedTask);
            var gridResult = await gridTask;
            var maskedResult = await maskedTask;
            diagnostics.AddRange(gridResult.Diagnostics);
            diagnostics.AddRange(maskedResult.Diagnostics);
            // The model built from the freshly returned references replaces the interim one built
            // from the cache.
            var model = await Task.Run(() => BuildRecognitionModel(snapshot,
                gridResult.References, maskedResult.References), cancellation);
            await ApplyRecognitionModelAsync(model, cancellation);
            if (!_closing)
            {
                // Example: grid downloads 10, reuses 30; masked downloads 5, reuses 40, fails 2.
                // The status ends "15 images downloaded, 70 saved · 2 unavailable". The last part
                // is left out when failed is 0.
                int downloaded = gridResult.Downloaded + maskedResult.Downloaded;
                int reused = gridResult.Reused + maskedResult.Reused;
                int failed = gridResult.Failed + maskedResult.Failed;
                AmmoDataState.Text = AmmoDataDescription(snapshot, model) +
                    $" · {downloaded} images downloaded, {reused} saved" +
                    (failed > 0 ? $" · {failed} unavailable" : "");
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (FailureDiagnostics.IsRecoverable(ex))
        {
            // Only recoverable errors get here. Cancellation that was requested is ignored
            // silently above, and any other exception propagates. Earlier applied models stay in
            // use.
            FailureDiagnostics.TryWrite(App.ErrorLogPath,
                "Ammunition data/image refresh", ex);
            diagnostics.Add("Refresh unavailable: " + ex);
            if (!_closing)
                AmmoDataState.Text = "Ammunition refresh unavailable; existing data remains usable. Details: %LOCALAPPDATA%\\StashLens\\last-error.txt";
        }
        finally
        {
            // Runs on every exit path, including the early return from the fallback branch.
            WriteAmmoDataDiagnostics(diagnostics);
            _refreshingAmmoData = false;
            // While the window stays open the button is enabled again. When it is closing, the
            // lifetime source is disposed instead, once this refresh no longer needs its token.
            if (!_closing)
                RefreshAmmoDataButton.IsEnabled = true;
            else
                _dataLifetime.Dispose();
        }
    }

    /// <summary>
    /// Example: 120 items, 8 of them without penetration, 30 packs, a model with 150 grid and 100
    /// masked references, read from cache. This yields "112 ammo / 30 packet identities · 8 support
    /// items ignored · 150 grid / 100 bullet image references · saved &lt;local time&gt;".
    /// </summary>
    private static string AmmoDataDescription(AmmoMetadataSnapshot snapshot,
        RecognitionModel model)
    {
        var state = snapshot.FromCache
            ? $"saved {snapshot.RetrievedAt.ToLocalTime():g}"
            : $"updated {snapshot.RetrievedAt.ToLocalTime():g}";
        if (snapshot.IsStale) state += " (older saved data)";
        // "; refresh unavailable" is added only to cached snapshots whose diagnostics contain that
        // phrase, matched case-insensitively.
        if (snapshot.FromCache && snapshot.Diagnostics.Any(d =>
            d.Contains("refresh unavailable", StringComparison.OrdinalIgnoreCase)))
            state += "; refresh unavailable";
        // A null Packs list counts as 0 packet identities.
        return $"{snapshot.Items.Count(i => i.PenetrationApplicable)} ammo / {snapshot.Packs?.Count ?? 0} packet identities · " +
            $"{snapshot.Items.Count(i => !i.PenetrationApplicable)} support items ignored · " +
            $"{model.GridReferences} grid / {model.MaskedReferences} bullet image references · {state}";
    }

    /// <summary>
    /// Overwrites the diagnostics file on each call. IO and access errors are swallowed so that
    /// writing diagnostics can never throw out of the refresh's finally block.
    /// </summary>
    private static void WriteAmmoDataDiagnostics(
        IEnumerable<string> diagnostics)
    {
        try
        {
            Directory.CreateDirectory(DataFolder);
            File.WriteAllLines(Path.Combine(
                DataFolder, "last-ammo-data-diagnostics.txt"), diagnostics);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private void AmmoPreferences_Click(object sender, RoutedEventArgs e)
    {
        // A null preference list is passed to the dialog as a new empty list.
        var dialog = new AmmoPreferencesWindow(_catalog,
            _settings.AmmoPreferences ?? new List<AmmoPreference>()) {
            Owner = this
        };
        if (dialog.ShowDialog() != true) return;
        // The copy is taken before the new preferences are assigned, so a failed save can restore
        // the in-memory settings to match the file.
        var previous = AmmoPreferenceRules.Copy(_settings.AmmoPreferences);
        _settings.AmmoPreferences = dialog.Preferences;
        try
        {
            _settings.Save();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _settings.AmmoPreferences = previous;
            System.Windows.MessageBox.Show(this, ex.Message,
                "Could not save ammunition preferences");
            return;
        }
        // After a successful save, any overlay is hidden and any running scan cancelled. The new
        // preferences show only after a fresh scan.
        HideOverlay();
        CurrentState.Text = "Ammo preferences saved · " +
            _settings.Hotkey + " starts a new scan";
    }

    private void AmmoLibrary_Click(object sender, RoutedEventArgs e)
    {
        // When no library was loaded, a message is shown and no library window opens.
        if (_library is null)
        {
            System.Windows.MessageBox.Show(this,
                "The local library could not be verified. Rebuild from the complete source ZIP.",
                "Ammo library");
            return;
        }
        new AmmoLibraryWindow(_library, _settings.TargetArmorClass) {
            Owner = this
        }.ShowDialog();
    }

    /// <summary>
    /// The async void event handler only awaits the Task-returning method, which handles its own
    /// expected exceptions.
    /// </summary>
    private async void RefreshPrices_Click(object sender, RoutedEventArgs e)
    {
        await RefreshPricesAsync();
    }

    private async Task RefreshPricesAsync()
    {
        // Overlapping refreshes are dropped. The request has no cancellation token, so only the
        // 15-second client timeout bounds it.
        if (_refreshingPrices) return;
        _refreshingPrices = true;
        PriceState.Text = "Refreshing approximate PvP market prices…";
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd(AppBranding.HttpUserAgent);
            var quotes = await AmmoPrices.FetchAsync(client, CancellationToken.None);
            // An empty quote set is thrown as an error before the cache file or _prices is
            // touched.
            if (quotes.Count == 0)
                throw new InvalidDataException("No supported ammunition price quotes returned");
            quotes.Save(PriceCacheFile);
            _prices = quotes;
            PriceState.Text = $"{quotes.Count} cached price quotes · ~₽/round · tarkov.dev · {DateTime.Now:g}";
            // Redraws an active overlay so that its price labels use the new quotes.
            if (_overlayMode != OverlayMode.Off) ShowOverlayMode(_overlayMode);
        }
        catch (Exception ex) when (ex is HttpRequestException or
            TaskCanceledException or IOException or JsonException or
            UnauthorizedAccessException or InvalidOperationException)
        {
            PriceState.Text = "Price refresh unavailable; valid cached quotes remain usable. Recognition works offline.";
        }
        finally
        {
            _refreshingPrices = false;
        }
    }

    private void HideOverlay()
    {
        // Cancels any running scan and clears both stored results, so ShowOverlayMode has nothing
        // left to redraw.
        _running?.Cancel();
        _overlayMode = OverlayMode.Off;
        _lastScan = null;
        _lastMarket = null;
        if (_overlay is not null)
        {
            _overlay.Close();
            _overlay = null;
        }
        CurrentState.Text = "Overlay hidden";
        ClearActivity();
        UpdateScanAction();
    }

    private void CompleteInventoryScan(ScanSummary result,
        Drawing.Rectangle bounds)
    {
        _lastScan = result;
        _lastBounds = bounds;
        // A completed inventory scan always opens in the RedGreenOrange mode.
        ShowOverlayMode(OverlayMode.RedGreenOrange);
    }

    private void ShowOverlayMode(OverlayMode mode)
    {
        // A market result takes precedence over an inventory scan. Any mode other than Off
        // redraws the market overlay.
        if (_lastMarket is not null)
        {
            if (mode == OverlayMode.Off) HideOverlay();
            else ShowMarketOverlay();
            return;
        }
        // With no market result, an Off request or a missing scan result hides everything.
        if (mode == OverlayMode.Off || _lastScan is null)
        {
            HideOverlay();
            return;
        }
        // The previous overlay window is closed before a new one is built from the stored scan.
        _overlay?.Close();
        _overlayMode = mode;
        // A slot is drawn when the mode includes its decision and empty state, and it is either
        // decided or plausible ammo. Prices and armor ratings are attached only to decided slots
        // with the matching setting on. "SELL OVERRIDE" marks reasons containing the exact
        // explicit-preference phrase.
        var filteredHits = (_lastScan.Results ?? Array.Empty<SlotResult>())
            .Where(r => OverlayModes.Includes(mode, r.Decision, r.Empty) &&
                (r.Decision != AmmoDecision.Unknown || r.PlausibleAmmo))
            .Select(r => new AmmoHit(r.Bounds, r.DisplayCode ??
                "Uncertain ammunition", r.Penetration.HasValue
                    ? $"{r.Calibre} · Pen {r.Penetration}" : r.Reason, r.Decision, (float)r.Confidence,
                _settings.ShowPrices && r.Decision != AmmoDecision.Unknown
                    ? _prices.Label(r.Code, r.Calibre,
                        DateTimeOffset.UtcNow) : null,
                _settings.ShowArmorRatings && r.Decision != AmmoDecision.Unknown
                    ? _library?.Rating(r.Code, r.Calibre, r.Penetration,
                        _settings.TargetArmorClass) : null,
                r.Reason.Contains("explicit ammo preference: SELL",
                    StringComparison.Ordinal) ? "SELL OVERRIDE" : null))
            .ToList();
        _overlay = new OverlayWindow(_lastBounds, filteredHits);
        _overlay.Show();
        // The counts come from the whole scan summary, not from the filtered hit list.
        CurrentState.Text = $"{OverlayModes.Label(mode)} · {_lastScan.Sell} red · " +
            $"{_lastScan.Keep} green · {_lastScan.Uncertain} orange · Pen => " +
            $"{_settings.MinimumPenetration} · {_settings.Hotkey} hides highlights";
        SetActivity("Highlights ready", 100);
        UpdateScanAction();
    }

    private async Task ToggleOverlayAsync()
    {
        // Does nothing while the overlay is changing, an update is running or its prompt is open.
        if (_changingOverlay || _updating || _updatePromptOpen) return;
        if (_settings.ItemHomeMode == 0)
            ShowHomeMode(1, true);
        _pendingItemClick?.Cancel();
        if (_itemRunning is not null)
        {
            _itemRunning.Cancel();
            // The gate is taken and released at once, only to wait until the cancelled item work
            // has let go of it.
            await _itemGate.WaitAsync();
            _itemGate.Release();
            if (_closing) return;
        }
        // Pressing the hotkey during a scan cancels it through HideOverlay.
        if (_running is not null)
        {
            HideOverlay();
            return;
        }
        if (_overlayMode != OverlayMode.Off)
        {
            var previous = _overlayMode;
            var previousScan = _lastScan;
            _changingOverlay = true;
            UpdateScanAction();
            SetActivity("Updating highlights…", null);
            try
            {
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
                // Hides the overlay only if no new scan result or mode change arrived during the
                // render yield.
                if (!_closing && ReferenceEquals(previousScan, _lastScan) && previous == _overlayMode)
                    ShowOverlayMode(OverlayMode.Off);
            }
            finally
            {
                _changingOverlay = false;
                if (!_closing) UpdateScanAction();
            }
            return;
        }
        if (_hoverWaitingAt is not null)
            ClearBusyItemFeedback("Ready · hover over an item");
        else
            _itemCard?.Dismiss();
        // The new source becomes _running. The finally block clears _running only if it still
        // points to this source.
        var cts = new CancellationTokenSource();
        _running = cts;
        UpdateScanAction();
        // Settings, scanner, fingerprint and version are captured up front, so the background work
        // stays consistent even if a new model is applied during the scan.
        var scanSettings = _settings.Snapshot();
        var scanner = _scanner;
        var fingerprint = _recognitionFingerprint;
        var version = AppBranding.BuildVersion;
        var progress = scanSettings.ScanTarget == ScanTarget.Market
            ? TrackMarketScan(cts) : TrackScan(cts);
        var marketItems = _activeVisualItems.Where(i => !i.IsPack).ToArray();
        var marketData = _marketDataDescription;
        CurrentState.Text = "Capturing foreground monitor…";
        SetActivity(CurrentState.Text, null);
        try
        {
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
            cts.Token.ThrowIfCancellationRequested();
            bool marketCapture = scanSettings.ScanTarget ==
                ScanTarget.Market;
            // For inventory scans the window is hidden for 120 ms before capture so that it does
            // not show in the image. Market capture skips this.
            if (_restoreAfterCapture && !marketCapture)
            {
                Hide();
                await Task.Delay(120, cts.Token);
            }
            // The capture is disposed when the try block ends, after both scan paths have finished
            // with its image.
            using var capture = marketCapture
                ? await CaptureMarketMonitorAsync(Capture.ForegroundMonitor,
                    cts.Token)
                : Capture.ForegroundMonitor();
            if (_restoreAfterCapture)
            {
                if (!marketCapture) RestoreWithoutActivation();
                ScanButton.IsEnabled = true;
            }
            if (scanSettings.ScanTarget == ScanTarget.Market)
            {
                var market = await Task.Run(() => new MarketScanner().Scan(
                    capture.Image, marketItems, marketData,
                    scanSettings.MinimumOcrConfidence, cts.Token, progress),
                    cts.Token);
                cts.Token.ThrowIfCancellationRequested();
                _lastBounds = capture.Bounds;
                _lastMarket = market;
                SaveMarketDiagnostics(market);
                // A market result with no offers is still stored and its diagnostics saved, but no
                // overlay is shown.
                if (market.Offers.Count == 0)
                {
                    ClearActivity();
                    CurrentState.Text = "No full ammunition offer names found — open the market list or test its screenshot.";
                    return;
                }
                ShowMarketOverlay();
                return;
            }
            CurrentState.Text = "Detecting inventory grids…";
            SetActivity(CurrentState.Text, null);
            var summary = await Task.Run(() =>
            {
                var cells = _detector.Detect(capture.Image, cts.Token);
                ScanSummary result;
                // When the detector finds no cells, saved regions for the captured monitor are
                // scanned instead. With none saved, ScanCells runs on the empty cell list.
                if (cells.Count == 0)
                {
                    var regions = scanSettings.Regions.Where(x =>
                        x.MonitorDevice == capture.MonitorDevice).ToList();
                    result = regions.Count > 0
                        ? scanner.Scan(capture.Image, regions,
                            scanSettings, cts.Token, progress)
                        : scanner.ScanCells(capture.Image, cells,
                            scanSettings, cts.Token, progress);
                }
                else
                    result = scanner.ScanCells(capture.Image, cells,
                        scanSettings, cts.Token, progress);
                cts.Token.ThrowIfCancellationRequested();
                // Both diagnostic files are written on the background thread before the summary is
                // returned.
                RecognitionDiagnostics.TrySave(DataFolder,
                    result.Results ?? Array.Empty<SlotResult>(),
                    scanSettings.MinimumPenetration, version, fingerprint);
                SaveCapturedDiagnostic("last-ammo-frame", capture, new {
                    result.Results, scanSettings.MinimumPenetration,
                    version, fingerprint });
                return result;
            }, cts.Token);
            cts.Token.ThrowIfCancellationRequested();
            // Scanned equal to 0 ends the scan without an overlay, leaving any previous one
            // untouched.
            if (summary.Scanned == 0)
            {
                ClearActivity();
                CurrentState.Text = "No ammo grids found on this monitor — try screenshot test or manual fallback";
                return;
            }
            SetActivity("Drawing highlights…", null);
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
            cts.Token.ThrowIfCancellationRequested();
            CompleteInventoryScan(summary, capture.Bounds);
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including a hotkey press during the scan, only clears the activity
            // display.
            if (!_closing)
            {
                ClearActivity();
                CurrentState.Text = "Scan cancelled";
            }
        }
        catch (Exception ex)
        {
            // Any other failure hides the overlay and reports the message, unless the window is
            // closing.
            if (!_closing)
            {
                HideOverlay();
                CurrentState.Text = "Scan failed";
                System.Windows.MessageBox.Show(this, ex.Message,
                    AppBranding.DisplayName + " scan error");
            }
        }
        finally
        {
            // The source is always disposed, but _running is cleared only if no newer scan has
            // replaced it.
            if (ReferenceEquals(_running, cts)) _running = null;
            cts.Dispose();
            if (!_closing) UpdateScanAction();
        }
    }
}
#pragma warning restore CA1416
