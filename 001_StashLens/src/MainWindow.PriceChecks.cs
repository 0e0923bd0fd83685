/*
 * Holds three UI verification routines, the Goons status refresh and page navigation for the main
 * window. Each verification routine takes an output directory and a require callback that receives
 * a condition and a description. Each one saves screenshots or JSON into that directory and
 * restores any settings or fields it changed in a finally block. For Goons, ConfigureGoonTracking
 * loads a size-limited cache and starts the timer; RefreshGoonsAsync downloads and parses a
 * report, shows it through ShowGoonReport and rewrites the cache, or falls back to the last report
 * when a refresh fails. Navigation shows one ScrollViewer page at a time, and the info page keeps
 * a back action that is dropped when another page is selected.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Interop;
using StashLens.Models;
using StashLens.Recognition;
using StashLens.Services;

namespace StashLens;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Opens the value colours dialog with a real button click and drives it from a dispatcher
    /// callback that is queued before the click. Any exception inside that callback is stored in
    /// failure and rethrown once the click returns. If no dialog is found, the callback skips its
    /// checks and the settings comparison below fails instead.
    /// </summary>
    private void CheckValueColourSettings(
        string directory,
        Action<bool, string> require)
    {
        // Kept for two uses: the rejected save must leave the dialog's thresholds equal to it, and
        // the outer finally writes it back.
        var previous = _settings.ValueThresholds;
        // Four ascending cutoffs; the same numbers are typed into the four inputs below, so a
        // successful save must produce exactly this value.
        var expected = new ItemValueThresholds(400, 2400, 8000, 65_000);
        // Assigned inside the dispatcher callback and read after the click, so it carries the
        // callback's failure out to this thread of control.
        Exception? failure = null;

        try
        {
            // ContextIdle ranks below input and rendering, so the dialog opened by the click is
            // laid out before the callback searches for it.
            Dispatcher.InvokeAsync(() =>
            {
                var dialog = Application.Current.Windows
                    .OfType<ItemValueThresholdsWindow>()
                    .SingleOrDefault();
                if (dialog is null)
                    return;

                try
                {
                    require(
                        ReferenceEquals(dialog.Owner, this),
                        "Value colours opens an owned dialog");
                    // Indexes 0 to 3 are taken in visual-tree order and are filled in ascending
                    // order below.
                    var inputs = Descendants(dialog)
                        .OfType<System.Windows.Controls.TextBox>()
                        .ToArray();
                    require(
                        inputs.Length == 4,
                        "Value colours provides a numeric input for every colour");
                    var save = Descendants(dialog)
                        .OfType<System.Windows.Controls.Button>()
                        .Single(button => Equals(button.Content, "Save"));
                    // Rendered before any edits, so the screenshot shows the dialog as it first
                    // opens.
                    RenderWindow(
                        dialog,
                        directory,
                        "item-value-colours.png",
                        ShortHeight,
                        305);

                    // Invalid boundaries must not close the dialog or alter
                    // the already-installed settings.
                    inputs[0].Text = "8000";
                    // 8000 in the first box and 2000 in the second break the ascending order, so
                    // Save must reject them and leave the dialog visible with the previous
                    // thresholds.
                    inputs[1].Text = "2000";
                    save.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    require(
                        dialog.IsVisible && dialog.Thresholds == previous,
                        "Unordered slot cutoffs keep the dialog open");
                    // All four boxes are rewritten with the expected cutoffs, so values left over
                    // from the rejected attempt cannot remain.
                    inputs[0].Text = "400";
                    inputs[1].Text = "2400";
                    inputs[2].Text = "8000";
                    inputs[3].Text = "65000";
                    save.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                }
                catch (Exception exception)
                {
                    failure = exception;
                }
                finally
                {
                    // Closes the dialog only if Save left it open, so a failed check does not
                    // leave a window behind.
                    if (dialog.IsVisible)
                        dialog.Close();
                }
            }, DispatcherPriority.ContextIdle);
            // Raised after the callback is queued; the callback needs the dialog this click opens.
            ValueColoursButton.RaiseEvent(
                new RoutedEventArgs(ButtonBase.ClickEvent));

            // The wrapped exception still passes through the outer finally, which restores the
            // thresholds.
            if (failure is not null)
                throw new InvalidOperationException(
                    "Value colours dialog check failed",
                    failure);

            // Checking AppSettings.Load as well as the in-memory settings shows the thresholds
            // were written to storage, not just applied.
            require(
                _settings.ValueThresholds == expected &&
                    AppSettings.Load().ValueThresholds == expected,
                "Saving value colours updates the current and next session");
            // The legend text must equal what PriceTextView.ValueLegend produces for the same
            // thresholds.
            require(
                ValueBandLegend.Text ==
                PriceTextView.ValueLegend(expected),
                "Item Values explains the saved colour thresholds");
            // 70,000 is above the 65,000 top cutoff, so the quote falls in the VeryHigh band. A 1×1
            // size keeps any per-slot value at 70,000.
            var customQuote = _items!.Items.First() with
            {
                Width = 1,
                Height = 1,
                Market24h = 70_000
            };
            var view = new PriceTextView(
                customQuote,
                "",
                0,
                14,
                ItemOverlayAnimation.Smooth);
            var feedback = new ItemPriceOverlay();
            try
            {
                // Both views are new instances, so each is given the saved thresholds explicitly
                // before the colours are compared.
                view.SetValueThresholds(expected);
                feedback.SetValueThresholds(expected);
                feedback.ShowFeedback(
                    new Rectangle(0, 0, 1000, 750),
                    new System.Drawing.Point(300, 500),
                    customQuote,
                    PriceScanState.Succeeded);
                // Reference equality requires both views to use the same brush instance that
                // ValueBrush returns for VeryHigh, not just the same colour.
                var purple = PriceStatusEdges.ValueBrush(
                    ItemValueBand.VeryHigh);
                require(
                    ReferenceEquals(view.BorderBrush, purple) &&
                    ReferenceEquals(
                        Descendants(feedback)
                            .OfType<TextBlock>()
                            .Single()
                            .Foreground,
                        purple),
                    "The cursor and detailed prices agree on a customised purple threshold");
            }
            finally
            {
                feedback.Close();
            }
        }
        finally
        {
            // Restores, refreshes and saves the previous thresholds even after a failure, so the
            // test cutoffs do not carry into the current or next session.
            _settings.ValueThresholds = previous;
            RefreshValueThresholds();
            _settings.Save();
        }
    }

    /// <summary>
    /// Checks click-lookup defaults, installs and disposes the mouse hook, toggles the price panel
    /// lock at both the WPF and native levels, and waits for the timed cursor overlay to hide
    /// itself.
    /// </summary>
    private async Task CheckClickPricesAsync(
        string directory,
        Action<bool, string> require)
    {
        // Three separate new AppSettings instances are built, so only constructor defaults are
        // checked.
        require(
            new AppSettings().ItemPriceSeconds == 2 &&
                new AppSettings().AutoItemLookup &&
                new AppSettings().ItemClickRequiresShift,
            "Fresh settings default to modifier-click lookup and a two-second cursor card");
        // Verification must run without _itemClicks having been set.
        require(
            _itemClicks is null,
            "Startup/UI verification installs no global click listener");

        // Install the real Windows hook without creating mouse input.
        using (var listener = new ItemClickListener(
            Dispatcher,
            (_, _, _) => { }))
            require(
                listener.Installed,
                "Actual Windows passive mouse hook installs and disposes without sending input");

        // The window test must return false for this window's own handle.
        require(!ItemClickListener.IsTarkovWindow(
            new WindowInteropHelper(this).Handle),
            "Click detection excludes StashScanner windows");

        // Each overlay preference must keep its value when copied through Snapshot.
        var snapshot = _settings.Snapshot();
        require(
            snapshot.AutoItemLookup == _settings.AutoItemLookup &&
                snapshot.ItemPriceSeconds ==
                    _settings.ItemPriceSeconds &&
                snapshot.ItemOverlayMode ==
                    _settings.ItemOverlayMode &&
                snapshot.ItemOverlayMotion ==
                    _settings.ItemOverlayMotion,
            "Scan/settings snapshots retain item overlay preferences");

        // Owner is set before Show, so the panel is owned by this window when it appears.
        var panel = new ItemPricePanel(false, (_, _) => { }, 0, 14) { Owner = this };
        try
        {
            panel.Show();
            panel.Update(
                $"Corrugated hose\n24h flea: 79,269 ₽ · Best trader: 4,856 ₽ · Therapist\nDated estimate · base item only");
            panel.Place(null, null);
            // Forces measure and arrange so the hit-test and topmost checks and the render see a
            // laid-out panel.
            panel.UpdateLayout();
            require(
                panel.Topmost &&
                    panel.IsHitTestVisible,
                "Movable price panel is topmost and accepts dragging while unlocked");

            // Locking is verified at two levels: IsHitTestVisible on the WPF side and the extended
            // styles read from the native handle.
            panel.SetLocked(true);
            // WS_EX_TRANSPARENT (click-through) and WS_EX_NOACTIVATE must both be set on the
            // native handle once the panel is locked.
            var styles = Native.GetExtendedStyle(new WindowInteropHelper(panel).Handle)
                .ToInt64();
            // Each style flag is tested separately with a bitwise AND, so both bits must be set.
            require(
                !panel.IsHitTestVisible &&
                    (styles & Native.WS_EX_TRANSPARENT) != 0 &&
                    (styles & Native.WS_EX_NOACTIVATE) != 0,
                "Locked panel enables native click-through and nonactivation");
            panel.SetLocked(false);
            require(
                panel.IsHitTestVisible,
                "Panel can be unlocked again through settings");
            // Rendered after unlocking, so the image shows the panel in its draggable state.
            RenderWindow(
                panel,
                directory,
                "item-pinned-panel.png", 390, 240);
        }
        finally
        {
            // The finally closes the panel even when a check fails.
            panel.Close();
        }

        var timed = new ItemPriceOverlay();
        try
        {
            // RunContinuationsAsynchronously stops the awaiting code from running inline inside
            // the IsVisibleChanged handler.
            var hidden = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            timed.IsVisibleChanged += (_, change) =>
            {
                if (change.NewValue is bool isVisible && !isVisible)
                    hidden.TrySetResult();
            };
            // The wait below allows 1.5 seconds, which is a margin over the 0.5 passed here as the
            // first appearance argument.
            timed.SetAppearance(0.5, 14, ItemOverlayAnimation.Smooth);
            timed.ShowFeedback(
                new Rectangle(0, 0, 1000, 700),
                new System.Drawing.Point(200, 500),
                _items!.Items.First(),
                PriceScanState.Succeeded);
            require(
                timed.IsVisible &&
                    timed.ScanState == PriceScanState.Succeeded,
                "The timed cursor box shows the result before expiring");
            // WhenAny returns hidden.Task only if the overlay hid before the delay ended. The
            // overlay must then also be invisible and back in the Idle state.
            require(
                await Task.WhenAny(
                    hidden.Task,
                    Task.Delay(TimeSpan.FromSeconds(1.5))) == hidden.Task
                    && !timed.IsVisible &&
                    timed.ScanState == PriceScanState.Idle,
                "Cursor box hides at the configured expiry and clears its state");
        }
        finally
        {
            timed.Close();
        }
    }

    /// <summary>
    /// Runs several recognition cases in turn: a stored real tooltip crop, synthetic low-contrast
    /// tooltips for five short names, a clearly drawn unknown name that must stay unmatched, a
    /// composite that must reach the visible caption fallback through the icon-indexed reader, and
    /// the retention of a prioritised failed-hover history folder.
    /// </summary>
    private async Task CheckDimTooltipNamesAsync(
        string directory,
        ItemVisionReader reader,
        Action<bool, string> require)
    {
        // The fixture path is resolved from the process's current directory, so the check depends
        // on where the app was started.
        using (var actualTooltip = new System.Drawing.Bitmap(
            Path.Combine(
                Environment.CurrentDirectory,
                "tests/fixtures/item-vision/user-liberator-tooltip.png")))
        {
            // Text recognition runs on the thread pool; the await then resumes on the window's
            // context, where the settings and fields are used.
            var actual = await Task.Run(() => MarketScanner.ReadItemTextRegions(
                actualTooltip,
                [new System.Drawing.Rectangle(
                    0,
                    0,
                    actualTooltip.Width,
                    actualTooltip.Height)],
                _items!.Items,
                true,
                CancellationToken.None,
                null));
            // The result JSON is written before the ID check, so the output exists for inspection
            // whatever the outcome.
            File.WriteAllText(
                Path.Combine(directory, "tooltip-liberator-real-user-crop.json"),
                JsonSerializer.Serialize(new
                {
                    note = "Exact PNG crop from uploaded failed click log, not a generated tooltip",
                    actual.Match,
                    actual.Words
                }, new JsonSerializerOptions { WriteIndented = true }));
            require(actual.Match.Item?.Id ==
                        "66b5f68de98be930d701c00e",
                    "Exact failed user Liberator crop reads the actual 2.0/FDE full name with native OCR and no image index or number correction");
        }

        // Accumulates the results of all labels, and the JSON file is rewritten after each one, so
        // it always lists every label read so far.
        var results = new List<object>();
        foreach (var label in new[] { "Relax", "SJ6", "SJ9", "Trimadol", "Surv12" })
        {
            // Single throws unless exactly one catalogue item has this short name.
            var item = _items!.Items.Single(i => i.ShortName == label);
            using var image = new System.Drawing.Bitmap(
                1100,
                460);
            using (var graphics = System.Drawing.Graphics.FromImage(
                image))
            using (var font = new System.Drawing.Font(
                "Arial",
                12,
                System.Drawing.FontStyle.Regular,
                System.Drawing.GraphicsUnit.Pixel))
            using (var background = new System.Drawing.SolidBrush(
                System.Drawing.Color.FromArgb(5, 8, 8)))
            using (var dimText = new System.Drawing.SolidBrush(
                System.Drawing.Color.FromArgb(62, 67, 68)))
            {
                graphics.Clear(System.Drawing.Color.FromArgb(
                    18,
                    22,
                    20));
                // The box is sized to fit the text. For example, a name measuring 200.3 px becomes
                // ceil 201 + 28 = 229 px; the text starts 12 px inside the box's left edge at 245,
                // so it ends at 458 and leaves 16 px of margin before 474.
                var width = (int)Math.Ceiling(
                    graphics.MeasureString(item.Name, font).Width) + 28;
                graphics.FillRectangle(
                    background,
                    245,
                    145,
                    width,
                    38);
                graphics.DrawRectangle(
                    System.Drawing.Pens.Gray,
                    245,
                    145,
                    width,
                    38);
                // Grey text (62,67,68) on a near-black fill (5,8,8) gives the low contrast this
                // case exercises.
                graphics.DrawString(
                    item.Name,
                    font,
                    dimText,
                    257,
                    155);
            }

            // The Read flags here differ from those in the unknown-name and composite calls below;
            // the size and point stay the same as in the unknown-name call.
            var result = await Task.Run(() => reader.Read(
                image,
                new System.Drawing.Size(1920, 1080),
                new System.Drawing.Point(180, 170),
                true,
                true,
                false,
                true,
                CancellationToken.None,
                true,
                true,
                false,
                null,
                false));
            results.Add(new { label, item.Id, result });
            image.Save(
                Path.Combine(directory, "tooltip-dim-" + label + "-generated.png"),
                ImageFormat.Png);
            File.WriteAllText(
                Path.Combine(directory, "tooltip-dim-generated.json"),
                JsonSerializer.Serialize(
                    results,
                    new JsonSerializerOptions { WriteIndented = true }));
            // The item must match and the method must also be reported as "Item tooltip", so a
            // match by any other route fails.
            require(
                result.Match.Item?.Id == item.Id &&
                    result.Method == "Item tooltip",
                "Dim smaller full tooltip identifies " + label + " without an icon index");
        }

        // Brighter text on black, but the name adds a suffix; recognition must return no item
        // rather than a near match.
        using (var unknown = new System.Drawing.Bitmap(
            1100,
            460))
        {
            using (var graphics = System.Drawing.Graphics.FromImage(
                unknown))
            using (var font = new System.Drawing.Font(
                "Arial",
                14,
                System.Drawing.FontStyle.Regular,
                System.Drawing.GraphicsUnit.Pixel))
            {
                graphics.Clear(System.Drawing.Color.FromArgb(
                    18,
                    22,
                    20));
                graphics.FillRectangle(
                    System.Drawing.Brushes.Black,
                    245,
                    145,
                    310,
                    38);
                graphics.DrawRectangle(
                    System.Drawing.Pens.Gray,
                    245,
                    145,
                    310,
                    38);
                graphics.DrawString(
                    "Relaxation room key X",
                    font,
                    System.Drawing.Brushes.LightGray,
                    257,
                    155);
            }

            var unknownResult = await Task.Run(() => reader.Read(
                unknown,
                new System.Drawing.Size(1920, 1080),
                new System.Drawing.Point(180, 170),
                true,
                false,
                false,
                false,
                CancellationToken.None,
                true,
                true,
                false,
                null,
                false));
            require(unknownResult.Match.Item is null,
                "A clearly rendered unknown tooltip suffix remains unconfirmed after letter recovery");
        }

        // Icon indexing runs on the thread pool and only when the reader reports it is not ready
        // yet.
        var indexed = await ReaderAsync();
        if (!indexed.IconsReady)
            await Task.Run(() => indexed.InitializeIcons(
                ItemImageData.Icons,
                false,
                true,
                CancellationToken.None));

        // The fixture frame is drawn unscaled at the origin, then a black box with an unknown name
        // is painted at (220,75) over it. Recognition of the full tooltip therefore fails and must
        // fall back to the frame's own caption.
        using var original = new System.Drawing.Bitmap(Path.Combine(
            Environment.CurrentDirectory,
            "tests/fixtures/item-vision/medical-backpack.png"));
        using var composite = new System.Drawing.Bitmap(1280, 720);
        using (var graphics = System.Drawing.Graphics.FromImage(composite))
        using (var unknownFont = new System.Drawing.Font(
            "Arial",
            14,
            System.Drawing.FontStyle.Regular,
            System.Drawing.GraphicsUnit.Pixel))
        {
            graphics.Clear(System.Drawing.Color.FromArgb(18, 22, 20));
            graphics.DrawImageUnscaled(original, 0, 0);
            graphics.FillRectangle(System.Drawing.Brushes.Black,
                220, 75, 310, 39);
            graphics.DrawRectangle(System.Drawing.Pens.Gray,
                220, 75, 310, 39);
            graphics.DrawString(
                "Unconfirmed medical injector",
                unknownFont,
                System.Drawing.Brushes.LightGray,
                230,
                85);
        }
        composite.Save(Path.Combine(
            directory,
            "tooltip-caption-fallback-generated-composite.png"),
            ImageFormat.Png);
        // This call uses a different point, (130,140), and the composite's pixels, which are also
        // saved above for inspection.
        var fallback = await Task.Run(() => indexed.Read(
            composite,
            new System.Drawing.Size(1920, 1080),
            new System.Drawing.Point(130, 140),
            true,
            true,
            false,
            true,
            CancellationToken.None,
            false,
            true,
            false,
            null,
            true));
        File.WriteAllText(
            Path.Combine(directory,
                "tooltip-caption-fallback-generated-composite.json"),
            JsonSerializer.Serialize(
                fallback,
                new JsonSerializerOptions { WriteIndented = true }));
        // Requires both the expected item ID and an attempt whose stage is "visible tooltip
        // fallback", so a match by another stage fails.
        require(
            fallback.Match.Item?.Id ==
                "544fb3f34bdc2d03748b456a" &&
                fallback.Attempts.Any(attempt =>
                    attempt.Stage == "visible tooltip fallback"),
            "An unreadable full tooltip reaches the real frame's independently read Morphine caption in the first hover attempt, using the same pixels");

        // Both values are saved here and restored in the finally, so this case leaves the user's
        // diagnostics state unchanged.
        var detailed = _settings.DetailedItemDiagnostics;
        var sampledAt = _lastHoverDiagnostic;
        try
        {
            _settings.DetailedItemDiagnostics = true;
            // Setting the last sample time to now puts this failure inside the sampling interval,
            // so it is retained only if failure history takes priority.
            _lastHoverDiagnostic = DateTime.UtcNow;
            // The folder names before queuing let the new folder be found by set difference
            // afterwards.
            var before = ItemScanHistory.Folders()
                .Select(folder => folder.Name)
                .ToHashSet(StringComparer.Ordinal);
            // A clone is passed in, so the capture owns its own bitmap and the original stays
            // usable for the pixel comparison.
            using var frame = new ScreenCapture(
                (System.Drawing.Bitmap)original.Clone(),
                new System.Drawing.Rectangle(
                    0,
                    0,
                    original.Width,
                    original.Height),
                "[PRIORITIZED FAILURE HISTORY TEST]");
            var failure = JsonSerializer.Serialize(new
            {
                reason = "final-failed-hover",
                frame.CapturedAt
            });
            QueueItemScanHistory(
                frame,
                failure,
                false,
                true,
                true);
            // Awaits the pending diagnostic write, so recognition.json and captured-screen.png
            // exist before the folders are listed.
            await _itemDiagnosticWrite!;
            var folder = ItemScanHistory.Folders()
                .FirstOrDefault(folder => !before.Contains(folder.Name));
            // The stored log must equal the queued JSON string exactly.
            require(folder is not null &&
                    File.ReadAllText(Path.Combine(
                        folder.FullName,
                        "recognition.json")) == failure,
                "A final failed hover is retained even within five seconds of another sampled hover");
            using var retained = new System.Drawing.Bitmap(Path.Combine(
                folder!.FullName,
                "captured-screen.png"));
            // Compares raw RGB bytes, so any re-encoding or cropping of the saved frame fails the
            // check.
            require(
                BitmapPixels.Read(retained).Rgb.SequenceEqual(
                    BitmapPixels.Read(original).Rgb),
                "Prioritized failure history retains the exact source frame paired with its failure log");
        }
        finally
        {
            _settings.DetailedItemDiagnostics = detailed;
            _lastHoverDiagnostic = sampledAt;
        }
    }

    /// <summary>
    /// Cached report path inside DataFolder, read at startup and rewritten after each successful
    /// refresh.
    /// </summary>
    private static string GoonCacheFile =>
        Path.Combine(DataFolder, "goons-last-report.json");

    /// <summary>
    /// Builds the status as three runs: the fixed prefix, the map name in bold red, and the rest of
    /// the label. The label must begin with the prefix followed by the map name. For example, with
    /// a five-letter map the tail starts at 21 + 5 = 26. Returns the full label for use in
    /// tooltips.
    /// </summary>
    private string ShowGoonReport(
        GoonReport report,
        bool offline = false)
    {
        var label = GoonTracking.Label(
            report,
            DateTimeOffset.UtcNow,
            offline);
        GoonStatus.Inlines.Clear();
        GoonStatus.Inlines.Add(
            new Run("Goons last reported: "));
        GoonStatus.Inlines.Add(new Run(report.Map)
        {
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(
                System.Windows.Media.Color.FromRgb(226, 88, 78))
        });
        GoonStatus.Inlines.Add(new Run(label.Substring(
            "Goons last reported: ".Length + report.Map.Length)));
        return label;
    }

    /// <summary>
    /// A cache file of 4096 bytes or more is ignored, and a cached report is used only if IsValid
    /// accepts it at the current time. Recoverable load errors are logged, and startup continues
    /// without a report.
    /// </summary>
    private void ConfigureGoonTracking()
    {
        try
        {
            if (File.Exists(GoonCacheFile))
            {
                var info = new FileInfo(GoonCacheFile);
                var cached = info.Length < 4096
                    ? JsonSerializer.Deserialize<GoonReport>(
                        File.ReadAllText(GoonCacheFile))
                    : null;
                if (cached is not null && GoonTracking.IsValid(
                    cached,
                    DateTimeOffset.UtcNow))
                    _goonReport = cached;
            }
        }
        catch (Exception exception) when (
            FailureDiagnostics.IsRecoverable(exception))
        {
            FailureDiagnostics.TryWrite(
                App.ErrorLogPath,
                "Load Goons cache",
                exception);
        }


        // Each tick starts a refresh; _refreshingGoons makes a tick that arrives during a running
        // refresh return at once.
        _goonTimer.Tick += async (_, _) => await RefreshGoonsAsync();
        _goonTimer.Start();
        // Starts the first refresh immediately instead of waiting for the first tick.
        _ = RefreshGoonsAsync();
    }

    private async Task RefreshGoonsAsync()
    {
        // Skips if a refresh is already running or the window is closing. The flag is set on the
        // dispatcher thread before the first await, so overlapping calls see it.
        if (_refreshingGoons || _closing)
            return;

        _refreshingGoons = true;
        try
        {
            // A new client is created for each refresh, with a 10-second timeout and a 2 MiB limit
            // on the buffered response.
            using var client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(10),
                MaxResponseContentBufferSize = 2 * 1024 * 1024,
            };
            client.DefaultRequestHeaders.UserAgent.ParseAdd(
                AppBranding.HttpUserAgent);
            // The request uses _dataLifetime.Token, so cancelling it ends the refresh through the
            // catch path.
            var report = GoonTracking.Parse(
                await client.GetStringAsync(
                    "https://www.tarkov-goon-tracker.com/",
                    _dataLifetime.Token),
                DateTimeOffset.UtcNow);
            // A parse result of null is turned into an exception, so it uses the same offline
            // fallback as a network failure.
            if (report is null)
                throw new InvalidDataException(
                    "No valid Goons report returned.");

            // Checked again after the await, since closing may have begun while the request was in
            // flight.
            if (_closing)
                return;

            _goonReport = report;
            var text = ShowGoonReport(report);
            GoonStatus.ToolTip =
                $"{text}\nCommunity report · {"https://www.tarkov-goon-tracker.com/"}\nReported: {report.ReportedAt?.ToLocalTime().ToString("g") ?? "time unavailable"}\nChecked: {report.CheckedAt.ToLocalTime():g} · refreshes every 5 minutes";
            Directory.CreateDirectory(DataFolder);
            await File.WriteAllTextAsync(
                GoonCacheFile,
                JsonSerializer.Serialize(report),
                CancellationToken.None);
        }
        catch (Exception exception) when (
            FailureDiagnostics.IsRecoverable(exception))
        {
            if (!_closing)
            {
                // The assignment sets the status text and also yields the same string for the
                // tooltip; when a report exists, it is shown again marked as offline.
                string text = _goonReport is null ?
                    GoonStatus.Text = "Goons reports unavailable" :
                    ShowGoonReport(_goonReport, offline: true);
                GoonStatus.ToolTip =
                    $"{text}\nCommunity reports from {"https://www.tarkov-goon-tracker.com/"} · retrying every 5 minutes";
            }

            // Cancellation is still shown in the status but is not written to the error log.
            if (exception is not OperationCanceledException)
                FailureDiagnostics.TryWrite(
                    App.ErrorLogPath,
                    "Refresh Goons report",
                    exception);
        }
        finally
        {
            // Cleared in finally, so a failed refresh does not block later ticks.
            _refreshingGoons = false;
        }
    }

    /// <summary>
    /// Exactly one page in _windowPages stays visible, and each mode button is bold only when its
    /// page is selected.
    /// </summary>
    private void SelectPage(ScrollViewer selected)
    {
        foreach (var page in _windowPages)
            page.Visibility = ReferenceEquals(
                page,
                selected) ?
                Visibility.Visible : Visibility.Collapsed;
        ItemModeButton.FontWeight = ReferenceEquals(
            selected,
            ValueHomePage) ? FontWeights.Bold : FontWeights.Normal;
        AmmoModeButton.FontWeight = ReferenceEquals(
            selected,
            HomePage) ? FontWeights.Bold : FontWeights.Normal;
        TraderModeButton.FontWeight = ReferenceEquals(
            selected,
            TraderHomePage) ? FontWeights.Bold : FontWeights.Normal;
        // Leaving the info page drops its back action, so a later InfoBack_Click does nothing.
        if (!ReferenceEquals(selected, InfoPage))
            _returnFromInfo = null;
    }

    /// <summary>
    /// Stores the back action before selecting InfoPage, because SelectPage clears it only for
    /// other pages. Both back buttons are hidden when goBack is null, and their accessible name
    /// falls back from backName to backLabel and then to an empty string.
    /// </summary>
    private void OpenInfoPage(string title, string? backLabel = null,
        Action? goBack = null, string? backName = null)
    {
        _returnFromInfo = goBack;
        InfoTitle.Text = title;
        InfoBody.Children.Clear();
        InfoActionStatus.Visibility = Visibility.Collapsed;
        foreach (var backButton in new[] { InfoBackTop, InfoBackBottom })
        {
            backButton.Content = backLabel is null ? "" : "‹  " + backLabel;
            backButton.Visibility = goBack is null ?
                Visibility.Collapsed :
                Visibility.Visible;
            AutomationProperties.SetName(
                backButton,
                backName ?? backLabel ?? "");
        }
        SelectPage(InfoPage);
        InfoPage.ScrollToTop();
        // Focus moves to the top back button only when there is somewhere to go back to.
        if (goBack is not null)
            FocusAfterNavigation(InfoBackTop);
    }

    private void InfoBack_Click(object sender, RoutedEventArgs e) =>
        _returnFromInfo?.Invoke();

    /// <summary>
    /// Input priority runs after rendering and layout, so the newly shown button can take focus.
    /// The checks skip the focus if the window is closing or the button is hidden.
    /// </summary>
    private void FocusAfterNavigation(System.Windows.Controls.Button button)
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            if (!_closing && button.IsVisible)
                button.Focus();
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// The back action restores the given home mode and then returns focus to the help button that
    /// opened this page.
    /// </summary>
    private void OpenToolHelp(
        string title,
        string tool,
        int mode,
        System.Windows.Controls.Button helpButton)
    {
        OpenInfoPage(title, "Back to tool", () =>
        {
            ShowHomeMode(mode, false);
            FocusAfterNavigation(helpButton);
        }, "Back to " + tool);
    }
}
