/*
 * Reads trader restock countdowns from screenshots of the game window over several passes, merges
 * them into per-trader deadlines, and keeps a list of watched countdowns that a dispatcher timer
 * turns into popup and sound alerts. The sync handler writes _screenClockStates (the latest
 * per-trader read results) and _syncedTraderDeadlines (absolute reset times), and the label and
 * start-watch handlers read both. Watched timers live in _traderRows and are persisted in
 * settings. Timers that have come due wait in the _traderPending queue until an alert can be
 * shown. Each change to the rows saves them, refreshes the rows, then calls ConfigureTraderTimer,
 * so the timer runs only while some countdown is unannounced or an alert is still queued.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using StashLens.Recognition;
using StashLens.Services;

namespace StashLens;

public partial class MainWindow
{
    /// <summary>
    /// Runs up to TraderSyncPassCount capture-and-read passes and merges them into one result. A
    /// pass that fails recoverably is logged and skipped. Cancellation through _dataLifetime ends
    /// the whole sync quietly. Only the newest successful frame and read are kept for the
    /// diagnostic snapshot.
    /// </summary>
    private async void SyncTraderScreen_Click(object sender, RoutedEventArgs e)
    {
        // Because the handler is async void, a second click during an await would start a parallel
        // sync without this flag.
        if (_syncingTraders) return;
        _syncingTraders = true;
        TraderSyncButton.IsEnabled = false;
        TraderSyncProgress.Visibility = Visibility.Visible;
        var token = _dataLifetime.Token;
        bool detailed = _settings.DetailedItemDiagnostics;
        var passes = new List<(DateTimeOffset CapturedAt, IReadOnlyList<TraderSyncState> States)>(TraderSyncPassCount);
        ScreenCapture? latestCapture = null;
        TraderScreenRead? latestRead = null;
        try
        {
            for (int pass = 1; pass <= TraderSyncPassCount; pass++)
            {
                token.ThrowIfCancellationRequested();
                TraderSyncStatus.Foreground = AppTheme.Muted;
                TraderSyncStatus.Text = $"Reading trader countdowns · pass {pass} of {TraderSyncPassCount}…";
                // Lets the status text paint before the capture and read begin.
                await Dispatcher.Yield(DispatcherPriority.Render);
                token.ThrowIfCancellationRequested();
                var hwnd = ItemCapture.FindVisibleTarkovWindow();
                // With no visible game window the loop stops, but the passes gathered so far
                // (possibly none) are still merged below.
                if (hwnd == IntPtr.Zero) break;
                ScreenCapture? capture = null;
                try
                {
                    var frame = ItemCapture.WindowMonitor(hwnd);
                    capture = frame;
                    // The read runs off the UI thread. The lambda captures the local frame rather
                    // than capture, which is cleared later.
                    var read = await Task.Run(() => TraderScreenReader.Read(frame.Image, frame.CapturedAt, token, detailed), token);
                    // A read with null States is still recorded as a pass with nothing confirmed.
                    passes.Add((frame.CapturedAt, read.States ?? Array.Empty<TraderSyncState>()));
                    // Ownership hand-off: the previous newest frame is disposed, this frame
                    // becomes the newest, and clearing capture keeps the finally block from
                    // disposing it. If Read throws, capture is still set and the finally disposes
                    // the frame.
                    latestCapture?.Dispose();
                    latestCapture = frame;
                    latestRead = read;
                    capture = null;
                }
                catch (Exception ex) when (ex is not OperationCanceledException && FailureDiagnostics.IsRecoverable(ex))
                {
                    FailureDiagnostics.TryWrite(App.ErrorLogPath, $"Trader sync pass {pass}", ex);
                }
                finally { capture?.Dispose(); }
            }

            token.ThrowIfCancellationRequested();
            var merged = TraderScreenSync.MergePasses(passes);
            // Must be assigned before ApplyTraderScreenSync, which reads these states to drop
            // traders confirmed at zero.
            _screenClockStates = merged.States;
            ApplyTraderScreenSync(merged.Timers);
            UpdateTraderSyncLabel();
            ShowTraderSyncResult(merged.States.Count(s => s.Confirmed));
            TraderSyncProgress.Visibility = Visibility.Collapsed;
            // The snapshot is written only when at least one pass succeeded.
            if (latestCapture is not null && latestRead is not null)
            {
                var lastFrame = latestCapture;
                var lastRead = latestRead;
                await Task.Run(() =>
                {
                    var snapshot = new { capturedAt = lastFrame.CapturedAt,
                        timers = lastRead.Timers, words = lastRead.Words, states = lastRead.States,
                        detail = lastRead.Crops,
                        merge = new { passCount = passes.Count, passes = passes.Select(p => new { capturedAt = p.CapturedAt, states = p.States }), merged.States, merged.Timers } };
                    try
                    {
                        // The image diagnostic depends on the detailed setting, but the JSON
                        // summary of the last sync is written every time.
                        if (detailed)
                            SaveCapturedDiagnostic("last-trader-frame", lastFrame, snapshot);
                        Directory.CreateDirectory(DataFolder);
                        File.WriteAllText(Path.Combine(DataFolder, "last-trader-sync.json"),
                            JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true }));
                    }
                    catch (Exception ex) when (FailureDiagnostics.IsRecoverable(ex))
                    {
                        FailureDiagnostics.TryWrite(App.ErrorLogPath, "Save trader sync diagnostic", ex);
                    }
                }, token);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (FailureDiagnostics.IsRecoverable(ex))
        {
            // Any other recoverable failure is logged and reported as zero confirmed traders,
            // unless the window is closing.
            FailureDiagnostics.TryWrite(App.ErrorLogPath, "Trader sync", ex);
            if (!_closing) ShowTraderSyncResult(0);
        }
        finally
        {
            // Runs after the awaited snapshot save, so the last frame is not disposed while that
            // task still uses it.
            latestCapture?.Dispose();
            _syncingTraders = false;
            // Controls are left alone while the window is closing.
            if (!_closing)
            {
                TraderSyncButton.IsEnabled = true;
                TraderSyncProgress.Visibility = Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// Picks one of three messages by comparing the confirmed count with the trader total. For
    /// example, with 8 traders and 5 confirmed, it shows the partial-sync colour and text.
    /// </summary>
    private void ShowTraderSyncResult(int confirmed)
    {
        int total = TraderWatch.Traders.Count;
        if (confirmed == total)
        {
            TraderSyncStatus.Foreground = TraderSyncedBrush;
            TraderSyncStatus.Text = $"All {total} traders synced.";
        }
        else if (confirmed > 0)
        {
            TraderSyncStatus.Foreground = TraderPartialBrush;
            TraderSyncStatus.Text = $"{confirmed} of {total} traders synced. Make sure every trader and countdown is visible.";
        }
        else
        {
            TraderSyncStatus.Foreground = TraderUnconfirmedBrush;
            TraderSyncStatus.Text = "No trader times confirmed. Open Trading and make sure all trader countdowns are visible.";
        }
    }

    private void TraderChoice_Changed(object sender, SelectionChangedEventArgs e) => UpdateTraderSyncLabel();

    /// <summary>
    /// Describes the selected trader's countdown in a fixed order. A confirmed zero countdown comes
    /// first, then a still-future synced deadline, then an unconfirmed read, then a finished or
    /// missing countdown.
    /// </summary>
    private void UpdateTraderSyncLabel()
    {
        // Returns without doing anything while the label doesn't exist yet or the selection isn't
        // a TraderIdentity.
        if (TraderSyncedTime is null || TraderChoiceBox.SelectedItem is not TraderIdentity trader) return;
        var screen = _screenClockStates.FirstOrDefault(s => s.TraderId == trader.Id);
        var now = DateTimeOffset.UtcNow;
        // A confirmed 00:00:00 read takes priority over any older stored deadline for the same
        // trader.
        if (screen is { Confirmed: true, Countdown: { } d } && d == TimeSpan.Zero)
            TraderSyncedTime.Text = "Read from game · 00:00:00 · no active restock countdown";
        else if (_syncedTraderDeadlines.TryGetValue(trader.Id, out var deadline) && deadline > now)
        {
            // The latest read failed for this trader, so the deadline shown comes from an earlier
            // sync. A deadline of 10:05:00 checked at 10:00:00 shows five minutes remaining.
            string source = screen is { Confirmed: false } ? "Earlier sync" : "Synced";
            TraderSyncedTime.Text = $"{source} · {TraderWatch.Format(deadline - now)} remaining";
        }
        else if (screen is { Confirmed: false })
            TraderSyncedTime.Text = $"Unconfirmed in the latest sync · {screen.Reason}";
        else TraderSyncedTime.Text = screen is { Confirmed: true }
            ? "The synced countdown has finished."
            : "No synced countdown. Open Trading in Tarkov to sync.";
    }

    /// <summary>
    /// Folds merged screen timers into the synced deadlines and the watched rows. The deadlines are
    /// built in a copy and swapped in at the end. Traders confirmed at zero lose their stored
    /// deadline.
    /// </summary>
    private void ApplyTraderScreenSync(IReadOnlyList<TraderCountdown> timers)
    {
        var now = DateTimeOffset.UtcNow;
        var deadlines = _syncedTraderDeadlines.ToDictionary(p => p.Key, p => p.Value);
        foreach (var state in _screenClockStates.Where(s => s.Confirmed && s.Countdown == TimeSpan.Zero))
            deadlines.Remove(state.TraderId);
        foreach (var timer in timers)
        {
            // The deadline is stored even if it has already passed, but only future timers replace
            // a watched row's timer.
            deadlines[timer.TraderId] = timer.ResetsAt;
            var watch = _traderRows.FirstOrDefault(row => row.Id == timer.TraderId);
            if (watch is null || timer.ResetsAt <= now) continue;
            // One-second sync jitter must not notify. A different screen reset must notify once.
            bool differentReset = Math.Abs((watch.Timer.ResetsAt - timer.ResetsAt).TotalSeconds) > 1;
            if (differentReset || watch.Timer.Source != "screen")
            {
                // If the old timer is due, a copy marked as notified is queued for its alert
                // before the row takes the new timer.
                if (TraderWatch.IsDue(watch.Timer, now)) _traderPending.Enqueue(watch.Timer with { Notified = true });
                watch.Timer = timer;
            }
        }
        // Swap first, then save, refresh the rows, and reconfigure the timer so the running timer
        // matches the new rows.
        _syncedTraderDeadlines = deadlines;
        SaveTraderWatches();
        RefreshTraderRows(now);
        ConfigureTraderTimer();
    }

    /// <summary>
    /// One-time setup: fills the controls from settings, loads the saved timers into rows, and
    /// subscribes the tick handler. Calling it again would add a second Tick subscription.
    /// </summary>
    private void InitializeTraderWatch()
    {
        TraderChoiceBox.ItemsSource = TraderWatch.Traders;
        TraderChoiceBox.SelectedIndex = 0;
        TraderPopupBox.IsChecked = _settings.TraderWatchPopups;
        TraderSoundBox.IsChecked = _settings.TraderWatchSound;
        TraderGameOnlyBox.IsChecked = _settings.TraderWatchGameOnly;
        // Formatted with the current culture, the same culture int.TryParse uses when the value is
        // read back in CommitTraderPopupSeconds.
        TraderPopupSecondsBox.Text = _settings.TraderPopupSeconds.ToString(System.Globalization.CultureInfo.CurrentCulture);
        TraderVolumeSlider.Value = _settings.TraderWatchVolume;
        var now = DateTimeOffset.UtcNow;
        foreach (var timer in TraderWatch.Copy(_settings.TraderWatches))
        {
            // Never retroactively announce old saved timers when opening the tab.
            _traderRows.Add(new TraderWatchRow(timer.ResetsAt <= now ? timer with { Notified = true } : timer));
        }
        TraderCountdownList.ItemsSource = _traderRows;
        _traderTimer.Tick += TraderTimer_Tick;
        RefreshTraderRows(now);
        UpdateTraderSyncLabel();
    }

    private void ShowTraderHome_Click(object sender, RoutedEventArgs e) => ShowHomeMode(2, true);

    /// <summary>
    /// Stops the timer, then restarts it only when needed. An app instance running a startup check
    /// never runs the timer.
    /// </summary>
    private void ConfigureTraderTimer()
    {
        _traderTimer.Stop();
        if (System.Windows.Application.Current is App app && app.IsStartupCheck) return;
        if (_traderRows.Any(r => !r.Timer.Notified) || _traderPending.Count > 0) _traderTimer.Start();
    }

    private void RefreshTraderRows(DateTimeOffset now)
    {
        foreach (var row in _traderRows) row.Update(now);
        TraderEmptyText.Visibility = _traderRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Copies every row timer into settings and saves the whole settings object, so this call also
    /// persists the notification options. If saving fails, the rows stay in memory and a status
    /// message is shown.
    /// </summary>
    private void SaveTraderWatches()
    {
        _settings.TraderWatches = _traderRows.Select(r => r.Timer).ToList();
        try { _settings.Save(); }
        catch (Exception ex) when (FailureDiagnostics.IsRecoverable(ex))
        {
            TraderWatchStatus.Text = "Trader-watch settings could not be saved.";
        }
    }

    /// <summary>
    /// Starts or replaces the watch for the selected trader. A typed duration wins over a synced
    /// deadline. For example, 01:25:00 entered at 12:00:00 UTC resets at 13:25:00 UTC.
    /// </summary>
    private void StartTraderWatch_Click(object? sender, RoutedEventArgs e)
    {
        if (TraderChoiceBox.SelectedItem is not TraderIdentity trader) return;
        var now = DateTimeOffset.UtcNow;
        DateTimeOffset resetsAt;
        string source;
        if (!string.IsNullOrWhiteSpace(TraderDurationBox.Text))
        {
            if (!TraderWatch.TryDuration(TraderDurationBox.Text, out var duration))
            {
                TraderWatchStatus.Text = "Enter a countdown as hh:mm:ss, for example 01:25:00.";
                return;
            }
            resetsAt = now + duration;
            source = "manual";
        }
        else if (_syncedTraderDeadlines.TryGetValue(trader.Id, out resetsAt) && resetsAt > now)
        {
            source = "screen";
        }
        else
        {
            TraderWatchStatus.Text = "Open Trading in Tarkov and sync from the game, or enter its countdown.";
            return;
        }

        var existing = _traderRows.FirstOrDefault(r => r.Id == trader.Id);
        // Only one row is kept per trader, so any existing row is replaced.
        if (existing is not null) _traderRows.Remove(existing);
        _traderRows.Add(new TraderWatchRow(new TraderCountdown(trader.Id, trader.Name, resetsAt, source, false)));
        // Drops any queued alert for this trader so an earlier reset is not announced after the
        // watch restarts.
        RemovePending(trader.Id);
        SaveTraderWatches();
        RefreshTraderRows(now);
        ConfigureTraderTimer();
        TraderWatchStatus.Text = $"Watching {trader.Name} · resets at {resetsAt.ToLocalTime():HH:mm:ss}.";
    }

    private void StopTraderWatch_Click(object sender, RoutedEventArgs e)
    {
        // The trader id comes from the clicked button's Tag. Any other sender does nothing.
        if (sender is not Button { Tag: string id }) return;
        var row = _traderRows.FirstOrDefault(r => r.Id == id);
        if (row is not null) _traderRows.Remove(row);
        RemovePending(id);
        SaveTraderWatches();
        RefreshTraderRows(DateTimeOffset.UtcNow);
        ConfigureTraderTimer();
    }

    private void RemovePending(string id)
    {
        // Queue<T> can't remove items from its middle, so the queue is rebuilt without this
        // trader's entries, keeping their order.
        var keep = _traderPending.Where(t => t.TraderId != id).ToArray();
        _traderPending.Clear();
        foreach (var timer in keep) _traderPending.Enqueue(timer);
    }

    // These toggles bind to settings when the tab is built. They must save immediately.
    private void TraderNotificationOptions_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores the events raised when InitializeTraderWatch sets IsChecked, so loading the form
        // doesn't write settings back.
        if (!_formReady) return;
        _settings.TraderWatchPopups = TraderPopupBox.IsChecked == true;
        _settings.TraderWatchSound = TraderSoundBox.IsChecked == true;
        _settings.TraderWatchGameOnly = TraderGameOnlyBox.IsChecked == true;
        SaveTraderWatches();
    }

    private void TraderVolume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The same load guard applies to the slider's initial value.
        if (!_formReady) return;
        _settings.TraderWatchVolume = e.NewValue;
        SaveTraderWatches();
    }

    private void TraderPopupSeconds_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (_formReady) CommitTraderPopupSeconds();
    }

    private void TraderPopupSeconds_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter commits even before the form is ready. Handled stops the key from being processed
        // further.
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        CommitTraderPopupSeconds();
    }

    /// <summary>
    /// Checks the popup duration against the range 1 to 30. Input such as "0", "45" or "abc" shows
    /// the error and leaves the setting unchanged. Settings are saved only when the value actually
    /// changes. The result tells TestTraderAlert_Click whether to go on.
    /// </summary>
    private bool CommitTraderPopupSeconds()
    {
        int seconds;
        bool invalid = !int.TryParse(TraderPopupSecondsBox.Text, out seconds)
            || seconds < 1
            || seconds > 30;
        if (invalid)
        {
            TraderPopupError.Text = "Enter a whole number from 1 to 30 seconds.";
            TraderPopupError.Visibility = Visibility.Visible;
            return false;
        }
        TraderPopupError.Visibility = Visibility.Collapsed;
        if (_settings.TraderPopupSeconds != seconds)
        {
            _settings.TraderPopupSeconds = seconds;
            SaveTraderWatches();
        }
        return true;
    }

    /// <summary>
    /// Marks each due row as notified and queues it. At most one alert is shown per tick, and only
    /// while no toast is open, so queued alerts appear one after another.
    /// </summary>
    private void TraderTimer_Tick(object? sender, EventArgs e)
    {
        var now = DateTimeOffset.UtcNow;
        bool changed = false;
        foreach (var row in _traderRows)
        {
            if (!TraderWatch.IsDue(row.Timer, now)) continue;
            row.Timer = row.Timer with { Notified = true };
            _traderPending.Enqueue(row.Timer);
            changed = true;
        }
        RefreshTraderRows(now);
        UpdateTraderSyncLabel();
        if (changed) SaveTraderWatches();
        // With the game-only option set, queued alerts wait until the game window is in the
        // foreground. The non-empty queue keeps the timer running until then.
        if ((!_settings.TraderWatchGameOnly || ItemClickListener.IsTarkovWindow(Native.GetForegroundWindow())) && _traderPending.Count > 0 && _traderToast is null)
        {
            var timer = _traderPending.Dequeue();
            TraderWatchStatus.Text = $"{timer.TraderName} restock countdown finished.";
            ShowTraderAlert(timer.TraderName, false);
        }
        // The timer stops once every row has been announced and nothing is left in the queue.
        if (!_traderRows.Any(r => !r.Timer.Notified) && _traderPending.Count == 0) _traderTimer.Stop();
    }

    private void TestTraderAlert_Click(object sender, RoutedEventArgs e)
    {
        // The popup duration is checked only when popups are enabled, since only the toast uses
        // it.
        if (_settings.TraderWatchPopups && !CommitTraderPopupSeconds())
        {
            TraderPopupSecondsBox.Focus();
            return;
        }
        // Falls back to "Trader" when nothing is selected.
        string name = ((TraderChoiceBox as ComboBox)?.SelectedItem as TraderIdentity)?.Name ?? "Trader";
        TraderWatchStatus.Text = _settings.TraderWatchPopups || _settings.TraderWatchSound
            ? "Test reminder played using your notification settings."
            : "Popup and sound are both disabled. Countdown timers still work.";
        ShowTraderAlert(name, true);
    }

    private void ShowTraderAlert(string trader, bool test)
    {
        if (_settings.TraderWatchPopups)
        {
            // A new alert closes any open toast, so only one is on screen at a time.
            _traderToast?.Close();
            var toast = new TraderResetToast(TraderMonitor(), trader, test, _settings.TraderPopupSeconds);
            _traderToast = toast;
            // Clears the field only if it still points to this toast, so closing an older toast
            // can't clear the reference to a newer one.
            toast.Closed += (_, _) => { if (ReferenceEquals(_traderToast, toast)) _traderToast = null; };
            toast.Show();
        }
        // Sound off or a volume of 0 skips playback entirely.
        if (!_settings.TraderWatchSound || _settings.TraderWatchVolume == 0) return;
        try
        {
            var volume = _settings.TraderWatchVolume;
            // The SoundPlayer is cached and its tone rebuilt only when the volume setting changes.
            if (_traderSound is null || _traderSoundVolume != volume)
            {
                _traderSound?.Stop();
                _traderSound?.Dispose();
                _traderSound = new SoundPlayer(new MemoryStream(CreateTraderTone(volume)));
                _traderSoundVolume = volume;
            }
            _traderSound.Play();
        }
        catch (Exception ex) when (FailureDiagnostics.IsRecoverable(ex))
        {
            TraderWatchStatus.Text = "The reminder sound could not play.";
        }
    }

    // Resolve Tarkov's monitor through its actual window rectangle. A missing game falls back to
    // the foreground window's monitor without inventing a screen origin or size.
    private static System.Drawing.Rectangle TraderMonitor()
    {
        // Each Process object is disposed. A process that exits or can't be queried is skipped,
        // and the next one is tried.
        foreach (var process in Process.GetProcessesByName("EscapeFromTarkov"))
        {
            using (process)
            {
                try { if (process.MainWindowHandle != IntPtr.Zero) return System.Windows.Forms.Screen.FromHandle(process.MainWindowHandle).Bounds; }
                catch (Exception ex) when (FailureDiagnostics.IsRecoverable(ex)) { }
            }
        }
        return System.Windows.Forms.Screen.FromHandle(Native.GetForegroundWindow()).Bounds;
    }

    // Short 22.05 kHz mono tone generated in memory; avoids shipping another binary asset.
    internal static byte[] CreateTraderTone(double volume = .50)
    {
        // 3,969 samples at 22,050 Hz is about 0.18 seconds of sound.
        const int rate = 22_050, samples = 3_969;
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.ASCII, true))
        {
            // The RIFF size is the 36 header bytes after this field plus the data bytes: 36 +
            // 7,938 = 7,974.
            writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(36 + samples * 2);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); writer.Write(16);
            // PCM format 1, one channel, 22,050 samples per second. The byte rate is 44,100, with
            // 2-byte blocks of 16 bits.
            writer.Write((short)1); writer.Write((short)1); writer.Write(rate);
            writer.Write(rate * 2); writer.Write((short)2); writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(samples * 2);
            // The peak of 4,000 is scaled by the clamped volume, so a volume of 0.5 gives an
            // amplitude of 2,000.
            var peak = 4_000 * Math.Clamp(volume, 0, 1);
            for (int i = 0; i < samples; i++)
            {
                // The sin² envelope rises from 0 to 1 at the midpoint and falls back to 0, so the
                // 880 Hz tone starts and ends without a click.
                var envelope = Math.Pow(Math.Sin(Math.PI * i / (samples - 1)), 2);
                writer.Write((short)(peak * envelope * Math.Sin(2 * Math.PI * 880 * i / rate)));
            }
            writer.Flush();
            // The writer was opened with leaveOpen set, and Flush runs first, so the stream still
            // holds every byte when it is copied out.
            return stream.ToArray();
        }
    }
}
