/*
 * Drives the main window's item-price feedback and the market and scan-mode views. Feedback goes
 * to up to three displays: the in-app price view, a pinned panel and a cursor card.
 * ShowItemFeedback and ClearBusyItemFeedback push one status or quote to each display that exists,
 * and ItemOverlayMode decides whether the panel, the card or both are used. Two async self-checks
 * change settings for a while and drive these paths and LookupItemCoreAsync with made-up or
 * fixture frames. They report each expectation through a require callback and restore what they
 * changed in finally blocks. Market progress reporting, hit conversion, overlay display and
 * diagnostics saving complete the market path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using StashLens.Models;
using StashLens.Recognition;
using StashLens.Services;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

namespace StashLens;

public partial class MainWindow : Window
{
    /// <summary>
    /// Sends one result to every active display: a quote when one is given, otherwise the text and
    /// state. ItemOverlayMode picks the overlays: 1 updates only the pinned panel, 2 updates the
    /// panel and the cursor card, and any other value skips the panel and shows only the card. For
    /// example, mode 1 returns before the card code runs.
    /// </summary>
    private void ShowItemFeedback(Rectangle monitor, Point cursor, ItemQuote? quote,
        string text, PriceScanState state)
    {
        // Keeps the cursor position only while the state is Waiting. Any other state resets it to
        // null.
        _hoverWaitingAt = state == PriceScanState.Waiting ? cursor : null;
        PriceTextView view = ValueQuoteView();
        if (quote is null) view.SetMessage(text, state); else view.SetQuote(quote);
        // The shared status line shows the quote's name when there is a quote, and the message
        // text otherwise.
        UpdateItemFeedbackText(quote is null ? text : "Identified: " + quote.Name);
        if (_settings.ItemOverlayMode is 1 or 2)
        {
            EnsureItemPanel();
            if (quote is null) _itemPanel?.UpdateStatus(text, state);
            else _itemPanel?.UpdateQuote(quote);
        }
        if (_settings.ItemOverlayMode == 1) return;
        if (_itemCard is null)
        {
            // The cursor card is created once and then reused for later calls. Opacity is clamped
            // to 0..1, so a saved 1.4 becomes 1.
            var card = new ItemPriceOverlay { Opacity = Math.Clamp(_settings.CursorPriceOpacity, 0, 1) };
            card.SetAppearance(_settings.ItemPriceSeconds, _settings.ItemOverlayTextSize,
                _settings.ItemOverlayMotion);
            card.SetValueThresholds(_settings.ValueThresholds);
            // Clears the field only if it still points at this card, so a late Closed event from a
            // replaced card cannot drop the newer one.
            card.Closed += (_, _) =>
            {
                if (ReferenceEquals(_itemCard, card))
                    _itemCard = null;
            };
            _itemCard = card;
        }
        _itemCard.ShowFeedback(monitor, cursor, quote, state);
    }

    /// <summary>
    /// Resets every display to Idle with the given text. It hides the cursor card and forgets the
    /// last displayed item. It creates no panel: an absent panel stays absent.
    /// </summary>
    private void ClearBusyItemFeedback(string text)
    {
        _hoverWaitingAt = null;
        _itemCard?.Dismiss();
        _lastDisplayedItem = null;
        UpdateItemFeedbackText(text);
        ValueQuoteView().SetMessage(text, PriceScanState.Idle);
        _itemPanel?.UpdateStatus(text, PriceScanState.Idle);
    }

    /// <summary>
    /// Both text blocks get the same text. The separate item window is updated only while it is
    /// open.
    /// </summary>
    private void UpdateItemFeedbackText(string text)
    {
        ValueStateText.Text = ItemLookupState.Text = text;
        if (_itemWindow is not null) _itemWindow.Status.Text = text;
    }

    /// <summary>
    /// Reapplies the current text size and motion to each display that exists. The in-app view gets
    /// 0 where the cursor card gets ItemPriceSeconds.
    /// </summary>
    private void RefreshItemDisplaySettings()
    {
        ValueQuoteView().SetAppearance(0, _settings.ItemOverlayTextSize,
            _settings.ItemOverlayMotion);
        _itemPanel?.SetAppearance(_settings.ItemOverlayBackdrop,
            _settings.ItemOverlayTextSize, _settings.ItemOverlayMotion);
        _itemCard?.SetAppearance(_settings.ItemPriceSeconds, _settings.ItemOverlayTextSize,
            _settings.ItemOverlayMotion);
    }

    /// <summary>
    /// Self-check of the feedback states. It saves the settings and the in-app content it will
    /// change and closes any open card or panel so that fresh ones are built. It then goes through
    /// Scanning, Failed, Succeeded, Waiting and cancellation, and finally runs two real lookups on
    /// an empty frame. Everything saved is restored in the finally block, even when a step throws.
    /// </summary>
    private async Task CheckItemFeedbackAsync(string directory, Action<bool, string> require)
    {
        int originalMode = _settings.ItemOverlayMode;
        int originalDetection = _settings.ItemDetectionMode;
        double originalSeconds = _settings.ItemPriceSeconds;
        bool originalLocked = _settings.ItemPanelLocked;
        object? originalDisplay = ValueQuoteContent.Content;
        string originalStatus = ValueStateText.Text;
        ItemOverlayAnimation originalMotion = _settings.ItemOverlayMotion;
        // Empties the content host so the check below can confirm that the feedback path placed a
        // price view in it.
        ValueQuoteContent.Content = null;
        _itemCard?.Close();
        _itemPanel?.Close();
        try
        {
            // Mode 2 shows both the panel and the card. The 0.5 s lifetime is shorter than the 650
            // ms waits below, so those waits show whether busy states outlive it.
            _settings.ItemOverlayMode = 2;
            _settings.ItemPriceSeconds = 0.5;
            _settings.ItemPanelLocked = true;
            _settings.ItemOverlayMotion = ItemOverlayAnimation.Smooth;
            ShowItemFeedback(new Rectangle(0, 0, 1000, 750), new Point(300, 500), null,
                "Reading item…", PriceScanState.Scanning);
            // Yields at Loaded priority so the new windows finish loading before their visibility
            // is read.
            await System.Windows.Threading.Dispatcher.Yield(
                System.Windows.Threading.DispatcherPriority.Loaded);

            PriceTextView view = ValueQuoteContent.Content as PriceTextView
                ?? throw new InvalidOperationException("Item Values did not create its price view.");
            require((_itemCard?.IsVisible == true) && (_itemPanel?.IsVisible == true) &&
                view.ScanState == PriceScanState.Scanning && view.StatusEdges.IsAnimating,
                "Busy item scan has moving status edges in the app, cursor box and pinned panel");

            // Single throws unless each overlay holds exactly one edge element. Both are kept and
            // checked again in later states.
            PriceStatusEdges cursorEdges = Descendants(_itemCard).OfType<PriceStatusEdges>().Single();
            PriceStatusEdges pinnedEdges = Descendants(_itemPanel).OfType<PriceStatusEdges>().Single();
            require(cursorEdges.State == PriceScanState.Scanning &&
                pinnedEdges.State == PriceScanState.Scanning,
                "All three item displays share the active scan state");
            // Switches motion None, then Fade, then back to Smooth. Only the animation flag may
            // change; the scan state must stay Scanning.
            view.StatusEdges.SetMotion(ItemOverlayAnimation.None);
            require(!view.StatusEdges.IsAnimating &&
                view.ScanState == PriceScanState.Scanning,
                "Disabling animation preserves the visible reading state");
            view.StatusEdges.SetMotion(ItemOverlayAnimation.Fade);
            require(view.StatusEdges.IsAnimating, "Subtle fade animates the active edge opacity");
            view.StatusEdges.SetMotion(ItemOverlayAnimation.Smooth);
            RenderWindow(this, directory, "item-status-reading-generated.png",
                CompactWidth, OpeningHeight);
            // Waits 650 ms, past the 500 ms result lifetime set above.
            await Task.Delay(650);
            require(_itemCard?.IsVisible == true,
                "A busy cursor card stays visible beyond its configured completed-result lifetime");

            ShowItemFeedback(new Rectangle(0, 0, 1000, 750), new Point(300, 500), null,
                "Item not identified. Try Inspect or save scans for support.",
                PriceScanState.Failed);
            await System.Windows.Threading.Dispatcher.Yield(
                System.Windows.Threading.DispatcherPriority.Render);
            // The red test needs R above 1.5 × G. For example, R=200 and G=100 pass because 200 >
            // 150.
            require(ReferenceEquals(ValueQuoteContent.Content, view) &&
                view.ScanState == PriceScanState.Failed && !view.StatusEdges.IsAnimating &&
                view.StatusEdges.StatusBrush is SolidColorBrush red &&
                red.Color.R > red.Color.G * 1.5,
                "Failure updates the current view, stops its animation and shows solid red edges");
            // The cursor edges must share the same brush instance as the app view, not just an
            // equal colour.
            require(cursorEdges.State == PriceScanState.Failed &&
                ReferenceEquals(cursorEdges.StatusBrush, view.StatusEdges.StatusBrush),
                "The reused cursor box receives the same red failure state as the app");
            RenderWindow(this, directory, "item-status-failed-generated.png", CompactWidth,
                OpeningHeight);

            // Waits up to 1.5 s for the failed card to hide. The handler is attached before
            // IsVisible is read, so a hide that happens between the two is not missed.
            // RunContinuationsAsynchronously keeps the awaiting code from running inside the event
            // handler.
            ItemPriceOverlay failedCard = _itemCard!;
            var hidden = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            void Watch(object? _, DependencyPropertyChangedEventArgs change)
            {
                // Matches only a boxed false, meaning the card has just become hidden.
                if (change.NewValue is false) hidden.TrySetResult();
            }
            failedCard.IsVisibleChanged += Watch;
            try
            {
                if (!failedCard.IsVisible) hidden.TrySetResult();
                Task completed = await Task.WhenAny(hidden.Task, Task.Delay(
                    TimeSpan.FromSeconds(1.5)));
                require(ReferenceEquals(completed, hidden.Task) && !failedCard.IsVisible,
                    "The cursor box hides after a completed failure");
            }
            finally
            {
                // Detaches the handler even when the require callback throws.
                failedCard.IsVisibleChanged -= Watch;
            }

            // First throws if no listed item falls in the Low value band.
            ItemQuote low = _items.Items.First(i =>
                ItemValueBands.Classify(i, null) == ItemValueBand.Low);
            ShowItemFeedback(new Rectangle(0, 0, 1000, 750), new Point(300, 500), low, "",
                PriceScanState.Succeeded);
            // Recognition colour must not depend on the price band: G > R is required even for a
            // Low item.
            require(ReferenceEquals(ValueQuoteContent.Content, view) &&
                view.ScanState == PriceScanState.Succeeded && !view.StatusEdges.IsAnimating &&
                view.StatusEdges.StatusBrush is SolidColorBrush green &&
                green.Color.G > green.Color.R,
                "Successful recognition is green even when its separate price band is low value");

            ShowItemFeedback(new Rectangle(0, 0, 1000, 750), new Point(300, 500), null,
                "Waiting for the full-name tooltip · retry 2/3", PriceScanState.Waiting);
            // The card must hold a single, empty TextBlock, so the old price is cleared while
            // waiting.
            require(view.ScanState == PriceScanState.Waiting &&
                cursorEdges.State == PriceScanState.Waiting &&
                Descendants(_itemCard).OfType<TextBlock>().Single().Text.Length == 0,
                "Waiting clears the old cursor price and uses its own status");
            await Task.Delay(650);
            require((_itemCard?.IsVisible) == true,
                "The waiting state stays visible through the result expiry interval");
            // Cancel goes through ClearBusyItemFeedback; the card must hide and both detailed
            // views return to Idle.
            ClearBusyItemFeedback("Item lookup cancelled.");
            require(_itemCard is { IsVisible: false } && view.ScanState == PriceScanState.Idle &&
                pinnedEdges.State == PriceScanState.Idle,
                "Cancellation hides the cursor box and clears both detailed views to idle");

            // The two lookups on the same blank 1920×1080 frame differ only in the fourth
            // argument. The checks expect true to leave the prior display untouched and false to
            // end in a visible Failed state.
            _settings.ItemDetectionMode = 1;
            using var blankCapture = new ScreenCapture(new Bitmap(1920, 1080),
                new Rectangle(0, 0, 1920, 1080), "[GENERATED EMPTY TEST FRAME]");
            object? idleBeforeBlank = ValueQuoteContent.Content;
            await LookupItemCoreAsync(new Point(300, 500), true, CancellationToken.None, true,
                blankCapture, false, false);
            require(ReferenceEquals(ValueQuoteContent.Content, idleBeforeBlank) &&
                _itemCard is { IsVisible: false } && view.ScanState == PriceScanState.Idle,
                "Actual periodic Inspect lookup on an empty frame leaves the prior display alone instead of flashing a false red failure");
            await LookupItemCoreAsync(new Point(300, 500), true, CancellationToken.None, false,
                blankCapture, false, false);
            require(ValueQuoteContent.Content is PriceTextView { ScanState: PriceScanState.Failed } &&
                _itemCard is { IsVisible: true },
                "Actual explicit-click lookup on an unknown frame completes with red failure feedback in the app and overlay");
        }
        finally
        {
            // Closes the windows before restoring, so no overlay built with test settings stays
            // open.
            _itemCard?.Close();
            _itemPanel?.Close();
            _settings.ItemOverlayMode = originalMode;
            _settings.ItemDetectionMode = originalDetection;
            _settings.ItemPriceSeconds = originalSeconds;
            _settings.ItemPanelLocked = originalLocked;
            _settings.ItemOverlayMotion = originalMotion;
            ValueQuoteContent.Content = originalDisplay;
            ValueStateText.Text = originalStatus;
        }
    }

    /// <summary>
    /// Self-check of the live item path. It first checks settings migration from an old JSON key
    /// and the move of the existing image cache. It then runs a real lookup on a fixture image
    /// placed on a 1920×1080 canvas and checks the diagnostic JSON, the scan history and the
    /// support ZIP. Last, it confirms that an automatic poll on a blank frame leaves the
    /// clicked-frame evidence alone.
    /// </summary>
    private async Task CheckLiveItemPathAsync(string directory, Action<bool, string> require)
    {
        string oldPropertyJson = """
            {"RatEyeImageFolder":"C:/existing-icons","MinimumPenetration":35}
            """;
        // The old key must fill ItemImageFolder, and when the value is written again the old key
        // name must not appear.
        AppSettings migrated = JsonSerializer.Deserialize<AppSettings>(oldPropertyJson)!;
        string rewritten = JsonSerializer.Serialize(migrated);
        require(migrated.ItemImageFolder == "C:/existing-icons" &&
            migrated.MinimumPenetration == 35 && !rewritten.Contains("RatEye"),
            "Legacy image-folder settings migrate without branded JSON keys or changing the saved cutoff");

        string previousTestFolder = Path.Combine(App.DataFolder, "rat-eye-data-20261117");
        // Throws instead of merging, because the move below needs the target folder to be absent.
        if (Directory.Exists(previousTestFolder)) throw new IOException(
            "Unexpected old test-data folder");
        // Moves the current cache under the old folder name. MigratePreviousCache is then expected
        // to move it back with no download.
        Directory.Move(ItemImageData.Root, previousTestFolder);
        ItemImageData.MigratePreviousCache();
        require(ItemImageData.Ready && !Directory.Exists(previousTestFolder) &&
            !ItemImageData.Root.Contains("rat-eye"),
            "Existing full-quality image cache moves to an unbranded folder without a fresh download");

        bool oldInspection = _settings.ItemInspectionMode;
        int oldDetection = _settings.ItemDetectionMode;
        int oldDisplay = _settings.ItemOverlayMode;
        try
        {
            _settings.ItemInspectionMode = true;
            _settings.ItemDetectionMode = 0;
            _settings.ItemOverlayMode = 0;
            using var original = new Bitmap(Path.Combine(Environment.CurrentDirectory,
                "tests/fixtures/item-vision/inspection-headset.png"));
            // The black 24-bit canvas has the fixture drawn unscaled at the origin, so fixture
            // pixel coordinates such as the lookup point (400, 200) keep their meaning.
            using var canvas = new Bitmap(1920, 1080, PixelFormat.Format24bppRgb);
            using (Graphics graphics = Graphics.FromImage(canvas))
            {
                graphics.Clear(System.Drawing.Color.Black);
                graphics.DrawImageUnscaled(original, 0, 0);
            }

            // The capture gets its own clone, so disposing the canvas does not affect it.
            using var frozen = new ScreenCapture(
                (Bitmap)canvas.Clone(), new Rectangle(0, 0, 1920, 1080), "prefetched-native-fixture");
            // The 100 ms delay puts processing after capture time. The diagnostics must still
            // report the frame's own CapturedAt.
            await Task.Delay(100);
            await LookupItemCoreAsync(new Point(400, 200), true, CancellationToken.None,
                false, frozen, false, false);
            // Expects the exact item identifier string for the fixture.
            require(_lastDisplayedItem == "5b432b965acfc47a8774094e",
                "Production click pipeline recognises the supplied 24-bit captured frame while StashScanner is foreground");

            // Waits for the pending diagnostic write before reading the saved JSON.
            await _itemDiagnosticWrite!;
            using (JsonDocument saved = JsonDocument.Parse(_lastItemScanJson!))
            {
                require(saved.RootElement.GetProperty("CapturedAt").GetDateTimeOffset() ==
                    frozen.CapturedAt, "Click diagnostics retain the original frame timestamp across delayed processing");
                // A SHA-256 digest in hex is 64 characters (32 bytes × 2), so the length check
                // confirms a full hash is present.
                require(saved.RootElement.GetProperty("Attempts").GetArrayLength() > 0 &&
                    saved.RootElement.GetProperty("Capture").GetProperty("PixelSha256")
                        .GetString() is { Length: 64 },
                    "Production diagnostics include rejection stages and a hash of the actual captured pixels");

                require(ItemScanHistory.Folders().Any(folder =>
                    File.Exists(Path.Combine(folder.FullName, "captured-screen.png")) &&
                    File.Exists(Path.Combine(folder.FullName, "recognition.json"))),
                    "Detailed testing automatically retains matching screen and JSON history");

                string zipPath = Path.Combine(directory, "item-support-export.zip");
                // Writes the ZIP, reopens it, and compares the raw RGB bytes of the stored PNG
                // with the captured frame byte for byte.
                WriteItemScanZip(zipPath, _lastItemScanImage, _lastItemScanJson, true);
                using ZipArchive archive = ZipFile.OpenRead(zipPath);
                using Stream capture = archive.GetEntry("captured-screen.png")!.Open();
                using var image = new Bitmap(capture);
                byte[] sourcePixels = BitmapPixels.Read(frozen.Image).Rgb;
                byte[] exportedPixels = BitmapPixels.Read(image).Rgb;
                require(sourcePixels.AsSpan().SequenceEqual(exportedPixels),
                    "Support ZIP preserves every captured RGB pixel without resizing or lossy compression");
                using var json = new StreamReader(archive.GetEntry("recognition.json")!.Open());
                require(json.ReadToEnd() == _lastItemScanJson &&
                    archive.Entries.Any(e => e.FullName.StartsWith("history/")),
                    "One support ZIP includes the matching current log and recent scan history");
            }

            // Keeps the successful log so the blank automatic poll below can be shown not to
            // replace it.
            string lastSuccessfulLog = _lastItemScanJson!;
            using (var blank = new ScreenCapture(new Bitmap(1920, 1080), new Rectangle(0, 0, 1920, 1080), "blank-test-frame"))
            {
                await LookupItemCoreAsync(new Point(400, 200), true, CancellationToken.None,
                    true, blank, false, false);
                await _itemDiagnosticWrite!;
                require(_lastItemScanJson == lastSuccessfulLog,
                    "An empty automatic inspection poll does not overwrite clicked-frame support evidence");
                // The unrecognised inspection writes to its own file, which must still list an
                // "inspection detection" attempt.
                using var inspectionLog = JsonDocument.Parse(File.ReadAllText(
                    Path.Combine(App.DataFolder, "last-item-inspection-recognition.json")));
                require(inspectionLog.RootElement.GetProperty("Attempts").EnumerateArray()
                    .Any(a => a.GetProperty("Stage").GetString() == "inspection detection"),
                    "An unrecognised inspection still records marker-detection evidence in its own log");
            }
        }
        finally
        {
            // Restores the three changed settings and drops the card so later code builds a new
            // one.
            _settings.ItemInspectionMode = oldInspection;
            _settings.ItemDetectionMode = oldDetection;
            _settings.ItemOverlayMode = oldDisplay;
            _itemCard?.Close();
            _itemCard = null;
        }
    }

    /// <summary>
    /// Rewrites the legend and help text for the current scan target. OverlayInstructions is set
    /// only in market mode, so inventory mode keeps whatever text it had. Threshold controls are
    /// hidden in market mode.
    /// </summary>
    private void RefreshTargetHelp()
    {
        bool market = _settings.ScanTarget == ScanTarget.Market;
        if (market)
        {
            ScanIntroduction.Text = "Open the flea market or trader offers, then press " +
                _settings.Hotkey + ".";
            OverlayInstructions.Text = _settings.Hotkey +
                ": scan visible offers → hide highlights → scan again. Green: highest " +
                "penetration; orange: between; red: lowest, within each calibre. Locked/unconfirmed " +
                "offers are not ranked. Outlines are click-through.";
        }
        GreenLegend.Text = market ? "BEST" : "KEEP";
        RedLegend.Text = market ? "LOWEST" : "SELL";
        OrangeLegend.Text = market ? "MIDDLE" : "CHECK";
        GreenMeaning.Text = market ? "Highest matched penetration." :
            "At or above your threshold.";
        RedMeaning.Text = market ? "Lowest visible penetration." :
            "Below cutoff or SELL override.";
        OrangeMeaning.Text = market ? "Between highest and lowest." :
            "Unconfirmed identity, not low pen.";
        ModeFootnote.Text = market
            ? "Compare visible offers within each calibre. Ties share a colour. " +
              "CHECK = unreadable identity; grey = locked or unconfirmed. " +
              "Inventory cutoff/preferences do not affect market rank."
            : "Green: confirmed KEEP. Amber: identity needs checking. " +
              "Saved preferences can override the cutoff.";
        NoAutomationText.Text = market ? "No purchases made automatically." :
            "No items sold automatically.";
        InventoryThresholdControls.Visibility = market ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Index 1 selects Market; any other index selects Inventory. Changes made before the form is
    /// ready are ignored.
    /// </summary>
    private void ScanTarget_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_formReady) return;
        ScanTarget oldTarget = _settings.ScanTarget;
        _settings.ScanTarget = ScanTargetBox.SelectedIndex == 1
            ? ScanTarget.Market : ScanTarget.Inventory;
        // If saving fails with an IO or access error, the setting and the combo box are put back.
        // _formReady is false during that step, so the reselection returns early here instead of
        // saving again.
        try { _settings.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _settings.ScanTarget = oldTarget;
            _formReady = false;
            ScanTargetBox.SelectedIndex = oldTarget == ScanTarget.Market ? 1 : 0;
            _formReady = true;
            System.Windows.MessageBox.Show(this, ex.Message, "Could not save scan mode");
            return;
        }
        // Runs only after a successful save: it cancels any countdown, hides the old overlay and
        // refreshes the help and action text.
        _scanCountdown?.Cancel();
        HideOverlay();
        RefreshHotkeyHelp();
        UpdateScanAction();
        CurrentState.Text = (_settings.ScanTarget == ScanTarget.Market
            ? "Market offers" : "Inventory") + " ready · " + _settings.Hotkey +
            " starts a new scan";
    }

    /// <summary>
    /// Drops reports that arrive after closing, after cancellation, or once another scan has
    /// replaced _running. A Total of 0 shows an indeterminate state; otherwise progress is
    /// Completed/Total, for example 3 of 12 gives 25.
    /// </summary>
    private IProgress<ScanProgress> TrackMarketScan(CancellationTokenSource cts) =>
        new Progress<ScanProgress>(p =>
        {
            if (_closing || cts.IsCancellationRequested || _running != cts) return;
            string detail = p.Total == 0 ? "Finding market titles…" :
                $"Reading market names · {p.Completed} / {p.Total} OCR attempts";
            CurrentState.Text = detail;
            SetActivity(detail, p.Total == 0 ? null : p.Completed * 100.0 / p.Total);
        });

    /// <summary>
    /// Market bands reuse the inventory decisions and colours: High is Keep, Middle is Unknown,
    /// anything else is Sell. The last argument marks offers that cannot be selected.
    /// </summary>
    private static List<AmmoHit> MarketHits(MarketScan scan) => scan.Offers.Select(o =>
    {
        // Uses the matched item's full name and falls back to the visible OCR name when nothing
        // matched.
        string name = o.Item?.FullName ?? o.VisibleName;
        return new AmmoHit(o.Bounds, name, o.Reason, o.Band switch
            {
                MarketBand.High => AmmoDecision.Keep,
                MarketBand.Middle => AmmoDecision.Unknown,
                _ => AmmoDecision.Sell
            },
            0, null, null, o.Caption,
            o.Availability != MarketAvailability.PurchaseVisible);
    }).ToList();

    /// <summary>
    /// Closes any previous overlay before building one from the last market scan. It does nothing
    /// when no scan has completed.
    /// </summary>
    private void ShowMarketOverlay()
    {
        if (_lastMarket is null) return;
        _overlay?.Close();
        _overlayMode = OverlayMode.RedGreenOrange;
        _overlay = new OverlayWindow(_lastBounds, MarketHits(_lastMarket));
        _overlay.Show();
        int bestCount = _lastMarket.Offers.Count(o => o.Best);
        CurrentState.Text = $"Market · {bestCount} best visible · green highest / orange middle / red lowest per calibre · " +
            $"{_lastMarket.DataDescription} · {_settings.Hotkey} hides";
        SetActivity("Market highlights ready", 100);
        UpdateScanAction();
    }

    /// <summary>
    /// Saves the scan with a timestamp, app version and a note on how the ranking is meant. IO and
    /// access errors are ignored, so a failed write does not reach the caller; other exceptions
    /// still do.
    /// </summary>
    private static void SaveMarketDiagnostics(MarketScan scan)
    {
        try
        {
            string folder = DataFolder;
            string json = JsonSerializer.Serialize(new
            {
                SavedAt = DateTimeOffset.UtcNow,
                Version = AppBranding.InformationalVersion,
                Semantics = "Market; relative penetration within visible purchasable offers " +
                    "of the same calibre; not price/value ranking",
                scan
            }, new JsonSerializerOptions { WriteIndented = true });
            MarketDiagnosticHistory.Save(folder, json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
