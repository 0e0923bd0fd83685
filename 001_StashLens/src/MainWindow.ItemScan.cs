/*
 * Runs item recognition on screen frames and turns each outcome into on-screen feedback and saved
 * scan records; it also defines a bindable row for trader countdowns.
 * ReplayItemVisionFixturesAsync sends fixture images with fixed cursor points through the same
 * reader, writes the results to JSON, then reads that JSON back to assert the expected item ids.
 * ScanItem captures a monitor frame or reuses a supplied one, reads the item off the UI thread,
 * classifies the result as stale, empty, pending or final, updates feedback and saves the case. It
 * shares _itemRunning and the hover fields with the other scan paths. TraderWatchRow wraps one
 * countdown and raises change notifications whenever Update is called.
 */
using StashLens.Recognition;
using StashLens.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using Capture = StashLens.Services.Capture;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace StashLens;

public partial class MainWindow : Window
{
    private async Task ReplayItemVisionFixturesAsync(string directory, Action<bool, string> require)
    {
        var reader = await ReaderAsync();
        // Icon references are loaded on the thread pool before any fixture is read, so the first
        // replay doesn't pay that cost inside its own timing.
        if (!reader.IconsReady)
        {
            await Task.Run(() => ItemVisionReader.EnsureReferencesAvailable());
        }

        // Each entry is a fixture file, a cursor point in that image's pixel coordinates, and the
        // item id the reader must return; one file can appear with several points.
        var replays = new (string File, int X, int Y, string ExpectedId)[]
        {
            ("user-cord.png", 1229, 321, "59e36c6f86f774176c10a2a7"),
            ("user-broken-lcd.png", 1070, 434, "5d1b309586f77425227d1676"),
            ("user-ofz.png", 809, 512, "5d0379a886f77420407aa271"),
            ("user-ofz.png", 868, 332, "590a391c86f774385a33c404"),
            ("user-ofz.png", 554, 606, "5d6fc87386f77449db3db94e")
        };
        var rows = new List<object>();
        foreach (var test in replays)
        {
            // The path is resolved against the current directory, so the replay only finds its
            // fixtures when run from the folder that contains tests/fixtures.
            ScreenCapture image = Capture.FromFile(Path.Combine(Environment.CurrentDirectory, "tests/fixtures/item-vision", test.File));
            try
            {
                var stopwatch = Stopwatch.StartNew();
                // The whole image's bounds serve as the monitor, so the fixture point is used
                // unchanged as the monitor-local cursor.
                var result = await Task.Run(() => reader.Read(image, new System.Drawing.Point(test.X, test.Y), image.Bounds));
                rows.Add(new
                {
                    File = test.File,
                    Expected = test.ExpectedId,
                    Milliseconds = stopwatch.ElapsedMilliseconds,
                    Result = result
                });
            }
            finally
            {
                image?.Dispose();
            }
        }
        // Results are written before CheckFullTooltipPriorityAsync runs, and the assertions below
        // read the file back, so they check what was actually persisted.
        File.WriteAllText(Path.Combine(directory, "user-item-replay.json"), JsonSerializer.Serialize(rows, new JsonSerializerOptions { WriteIndented = true }));
        await CheckFullTooltipPriorityAsync(directory, require);
        using var summary = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, "user-item-replay.json")));
        foreach (JsonElement row in summary.RootElement.EnumerateArray())
        {
            // The && stops the Id lookup when Item was serialized as null, so a miss fails this
            // requirement instead of throwing.
            require(row.GetProperty("Result").GetProperty("Match").GetProperty("Item").ValueKind == JsonValueKind.Object && row.GetProperty("Result").GetProperty("Match").GetProperty("Item").GetProperty("Id").GetString() == row.GetProperty("Expected").GetString(), "Exact user-captured click frame matches: " + row.GetProperty("File").GetString());
        }
        await CheckWishlistMasksAsync(directory, require);
    }

    private async Task ScanItem(System.Drawing.Point cursor, bool hoverPoll, bool inspectionPoll, bool automatic, bool tooltipOnly, CancellationToken request, ScreenCapture? clickFrame)
    {
        // A scan requested during shutdown, an update, an open prompt, another run or a countdown
        // is dropped, not queued.
        if (_closing || _updating || _updatePromptOpen || _running is not null || _scanCountdown is not null)
        {
            return;
        }

        // The linked token cancels when either the data lifetime ends or the caller's request is
        // cancelled; publishing it in _itemRunning lets other code cancel this scan.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_dataLifetime.Token, request);
        _itemRunning = cts;
        if (hoverPoll) _hoverLookupCancelled = false;
        var feedbackStarted = false;
        var feedbackResolved = false;
        // Stays empty until a frame is captured; the error handler uses that to decide whether
        // feedback can be placed on a monitor.
        System.Drawing.Rectangle monitor = default;
        ItemLookupProgress.Visibility = Visibility.Visible;
        ItemLookupProgress.IsIndeterminate = true;
        if (_itemWindow is not null)
        {
            _itemWindow.Progress.Visibility = Visibility.Visible;
            _itemWindow.Progress.IsIndeterminate = true;
        }
        try
        {
            cts.Token.ThrowIfCancellationRequested();
            // A supplied click frame was already captured, so the foreground-window check is
            // skipped for it.
            if (clickFrame is null && !ItemClickListener.IsTarkovWindow(Native.GetForegroundWindow()))
            {
                ItemLookupState.Text = ValueStateText.Text = "Switch to Tarkov before scanning an item.";
                return;
            }
            // Only a frame captured here is disposed at the end of the method; a passed-in
            // clickFrame is left to the caller.
            using var freshCapture = clickFrame is null ? ItemCapture.ForegroundMonitor() : null;
            var capture = clickFrame ?? freshCapture!;
            monitor = capture.Bounds;
            if (!monitor.Contains(cursor)) return;
            // Converts to monitor-local coordinates, e.g. monitor at (1920,0) and cursor
            // (2100,300) give (180,300).
            var local = new System.Drawing.Point(cursor.X - monitor.X, cursor.Y - monitor.Y);
            // The inspection setting applies to click scans but is ignored for hover polls unless
            // inspectionPoll itself is set.
            var inspection = inspectionPoll || (_settings.ItemInspectionMode && !hoverPoll);
            var rotated = _settings.ScanRotatedItemIcons;
            var detailed = _settings.DetailedItemDiagnostics;
            var mode = _settings.ItemDetectionMode;
            if (!inspectionPoll && !hoverPoll) ItemLookupState.Text = "Reading item…";
            // Created on the UI thread, so reports from the background read update ItemLookupState
            // on that thread.
            var inspectionProgress = new Progress<string>(text => ItemLookupState.Text = text);
            var reader = await ReaderAsync();
            var stopwatch = Stopwatch.StartNew();
            // The token only stops the task from starting; Read itself is not given it, which is
            // why cancellation is checked again right after.
            var result = await Task.Run(() => reader.Read(capture, local, monitor, rotated, inspection, mode, _settings.CacheItemTemplates, inspectionProgress, detailed, tooltipOnly), cts.Token);
            var recognitionMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
            cts.Token.ThrowIfCancellationRequested();
            // A hover result is stale when the cursor is hidden, the game window lost focus, or
            // the cursor left the sampled place according to HoverLookupPolicy.SamePlace.
            var stale = hoverPoll
                && (!ItemClickListener.CursorVisible
                    || !ItemClickListener.IsTarkovWindow(Native.GetForegroundWindow())
                    || !HoverLookupPolicy.SamePlace(cursor, System.Windows.Forms.Cursor.Position));
            if (stale) _hoverLookupCancelled = true;
            if (_closing) return;
            var recognized = result.Match.Item;
            // Swaps in the instance with the same id from the loaded item list; when no match
            // exists, the recognizer's own item is kept.
            if (recognized is not null && _items.Items.FirstOrDefault(candidate => candidate.Id == recognized.Id) is { } verified)
            {
                result = result with { Match = result.Match with { Item = verified } };
            }

            // An inspection poll counts as empty only when no item was found and no attempt
            // reached the "inspection native title" stage.
            var emptyInspection = inspectionPoll && result.Match.Item is null
                && !result.Attempts.Any(a => a.Stage == "inspection native title");
            var emptyHover = hoverPoll && !result.HasTarget;
            // Click and inspection misses are final at once; hover misses become final only from
            // attempt 3, e.g. attempt 1 still shows "retry 2/3".
            var finalFailure = result.Match.Item is null && (!hoverPoll || _hoverPolicy.Attempt >= 3);
            if (!stale && !emptyInspection && !emptyHover)
            {
                // When an inspection poll finds the item already shown in a visible card or mode-1
                // panel, the card's lifetime is extended instead of redrawing it.
                if (inspectionPoll && result.Match.Item?.Id == _lastDisplayedItem
                    && !feedbackStarted && (_itemCard?.IsVisible == true
                        || (_settings.ItemOverlayMode == 1 && _itemPanel?.IsVisible == true)))
                {
                    _itemCard?.RefreshLifetime();
                }
                else
                {
                    var description = result.Match.Item is { } item ? ItemPricesWindow.Describe(item)
                        : finalFailure ? "Item not identified. Try Inspect or save scans for support."
                        : $"Waiting for the full-name tooltip · retry {_hoverPolicy.Attempt + 1}/3";
                    ShowItemFeedback(monitor, cursor, result.Match.Item, description,
                        result.Match.Item is not null ? PriceScanState.Succeeded : finalFailure ? PriceScanState.Failed : PriceScanState.Scanning);
                }
                // Recorded even when null, so the next inspection poll compares against what was
                // last shown.
                _lastDisplayedItem = result.Match.Item?.Id;
                if (!inspectionPoll && result.Match.Item is not null) _lastConfirmedItemAt = DateTime.UtcNow;
                feedbackResolved = true;
            }
            else if (feedbackStarted || (hoverPoll && _hoverWaitingAt is not null && (stale || finalFailure)))
            {
                // Clears the hover "waiting" feedback once the hover became stale or failed
                // finally, so it doesn't linger.
                ClearBusyItemFeedback(emptyInspection ? "No Inspect window found." : "Ready · hover over an item");
                feedbackResolved = true;
            }

            // Saving runs in its own try so a recoverable save error is swallowed here and never
            // reaches the recognition-failure handler.
            try
            {
                var hoverAttempt = hoverPoll ? _hoverPolicy.Attempt : 0;
                var dpi = Native.GetDpiForWindow(_handle);
                var options = new
                {
                    _settings.AutoItemLookup, _settings.AutoHoverScan, _settings.AutoInspectionScan,
                    _settings.ItemInspectionMode, _settings.ScanRotatedItemIcons, _settings.CacheItemTemplates,
                    _settings.ItemClickRequiresShift, _settings.ItemImageFolder, detailed
                };
                var path = await Task.Run(() => KnownFailureCase.SaveItem(
                    DataFolder, capture, local, automatic, inspectionPoll, hoverPoll, hoverAttempt, stale, emptyInspection, emptyHover,
                    hoverPoll && finalFailure, result, recognitionMilliseconds, StartupMilliseconds, dpi, options));
                if (!_closing)
                {
                    // The case becomes the remembered scan for user scans, for polls that found an
                    // item while not stale, and for final non-empty failures.
                    if (((!inspectionPoll && !hoverPoll) || (!stale && result.Match.Item is not null))
                        || (!stale && !emptyInspection && !emptyHover && finalFailure))
                    {
                        RememberItemScan(capture, path);
                    }
                    // Every saved case is queued to history; the last flag marks a final hover
                    // failure.
                    QueueItemScanHistory(capture, path, inspectionPoll, hoverPoll, hoverPoll && !stale && !emptyInspection && !emptyHover && finalFailure);
                }
            }
            catch (Exception exception) when (FailureDiagnostics.IsRecoverable(exception)) { }
        }
        catch (OperationCanceledException)
        {
            // Lets the hover loop see that its lookup ended by cancellation.
            if (hoverPoll) _hoverLookupCancelled = true;
            if (!_closing && (feedbackStarted || (hoverPoll && _hoverWaitingAt is not null)))
            {
                ClearBusyItemFeedback(hoverPoll ? "Ready · hover over an item" : "Item lookup cancelled.");
                feedbackResolved = true;
            }
        }
        catch (Exception exception) when (FailureDiagnostics.IsRecoverable(exception))
        {
            FailureDiagnostics.TryWrite(Path.Combine(DataFolder, "item-recognition-error.txt"), "Item recognition", exception);
            if (!_closing)
            {
                // An empty monitor means the failure came before a frame was captured, so the
                // message goes to the status texts rather than positioned feedback.
                if (!monitor.IsEmpty)
                {
                    ShowItemFeedback(monitor, cursor, null, "Item recognition failed. Save scans for support.", PriceScanState.Failed);
                    feedbackResolved = true;
                }
                else ItemLookupState.Text = ValueStateText.Text = "Item recognition failed. Save scans for support.";
            }
        }
        finally
        {
            // Only the scan that still owns _itemRunning resets it and hides progress, so a newer
            // scan that took the slot keeps its state.
            if (_itemRunning == cts)
            {
                _itemRunning = null;
                if (!_closing)
                {
                    if (feedbackStarted && !feedbackResolved) ClearBusyItemFeedback("Ready · hover over an item");
                    ItemLookupProgress.Visibility = Visibility.Hidden;
                    if (_itemWindow is not null) _itemWindow.Progress.Visibility = Visibility.Hidden;
                }
            }
        }
    }
}

sealed class TraderWatchRow(StashLens.Recognition.TraderCountdown timer) : INotifyPropertyChanged
{
    internal StashLens.Recognition.TraderCountdown Timer = timer;
    public string Id => Timer.TraderId;
    public string Name => Timer.TraderName;
    public string Remaining { get; private set; } = "";
    /// <summary>
    /// Finished countdowns take priority; otherwise the wording follows Source, where "live" and
    /// "screen" have their own texts and any other value means entered by hand.
    /// </summary>
    public string Source => Timer.Notified ? "Countdown finished" : Timer.Source == "live" ? "Saved reset time" : Timer.Source == "screen" ? "Synced from game" : "Countdown entered from game";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Recomputes the remaining-time text from the given time and raises both Remaining and Source,
    /// since Notified can change between ticks; Id and Name are never announced.
    /// </summary>
    internal void Update(DateTimeOffset now)
    {
        Remaining = StashLens.Recognition.TraderWatch.Format(StashLens.Recognition.TraderWatch.Remaining(Timer, now));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Remaining)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Source)));
    }
}
