/*
 * Drives the trader-watch page end to end and reports each expectation through the require
 * callback, writing screenshots and JSON read results into the given directory. It works through
 * the page's own handlers: starting and stopping countdowns, committing popup seconds, showing
 * sync-status text, ticking the timer, applying screen-read timers and updating the synced label.
 * It also feeds bitmaps drawn in code to TraderScreenReader.Read, builds the notification tone and
 * shows a reset toast. Many steps build on earlier ones, so their order matters. Trader rows,
 * synced deadlines, screen clock states and the notification settings are captured first and
 * restored in the outer finally, which saves the watches and returns to home mode 1.
 */
using System.Windows;
using StashLens.Recognition;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Drawing;
using System.IO.Compression;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json;
using RatStash;
using StashLens.Models;
using StashLens.Services;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Controls;
using Brushes = System.Drawing.Brushes;
using Button = System.Windows.Controls.Button;
using Orientation = System.Windows.Controls.Orientation;
using Clipboard = System.Windows.Clipboard;

namespace StashLens;

public partial class MainWindow
{
    /// <summary>
    /// Each call to require pairs a condition with the expectation it checks; what happens when a
    /// condition is false is up to the caller.
    /// </summary>
    private async Task CheckTraderWatchAsync(string directory, System.Action<bool, string> require)
    {
        // UpdateLayout runs after the mode switch so that IsVisible reflects the new page before
        // the three visibility checks.
        ShowHomeMode(2);
        UpdateLayout();
        require(TraderHomePage.IsVisible && !ValueHomePage.IsVisible && !HomePage.IsVisible,
            "Trader-watch is a separate primary page with the matching app design");

        // The timers are read into an array before any row changes. Later steps replace a row's
        // Timer with a `with` copy instead of editing it, so this snapshot keeps the values from
        // before the run.
        var originalTimers = _traderRows.Select(r => r.Timer).ToArray();
        var originalDeadlines = _syncedTraderDeadlines;
        var originalStates = _screenClockStates;
        var popup = _settings.TraderWatchPopups;
        var sound = _settings.TraderWatchSound;
        var gameOnly = _settings.TraderWatchGameOnly;
        var popupSeconds = _settings.TraderPopupSeconds;
        var volume = _settings.TraderWatchVolume;
        try
        {
            // Clearing the rows lets the count checks start from zero. The "01:2" prefix still
            // matches if a second passes and the row shows 01:24:59.
            _traderRows.Clear();
            TraderChoiceBox.SelectedIndex = 0;
            TraderDurationBox.Text = "01:25:00";
            StartTraderWatch_Click(this, new RoutedEventArgs());
            require(_traderRows.Count == 1 && _traderRows[0].Remaining.StartsWith("01:2"),
                "Starting a trader countdown displays its remaining time");
            TraderChoiceBox.SelectedIndex = 1;
            TraderDurationBox.Text = "00:10:00";
            StartTraderWatch_Click(this, new RoutedEventArgs());
            // Yielding at ContextIdle lets the combo box build its visual tree before Descendants
            // looks for the TextBlock that shows the selected name.
            await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ContextIdle);
            require(Descendants(TraderChoiceBox).OfType<TextBlock>().Any(t => t.Text == "Therapist"),
                "Trader choice displays its readable name without internal record data");
            require(_traderRows.Count == 2 && _settings.TraderWatches.Count == 2,
                "Two traders can be watched independently and saved");
            // No save call comes between setting a box and the next check, so the checkbox changes
            // must reach _settings directly.
            TraderSoundBox.IsChecked = true;
            TraderPopupBox.IsChecked = false;
            require(_settings.TraderWatchSound && !_settings.TraderWatchPopups,
                "Trader sound and popup options save independently");
            // 7 must be accepted and 31 rejected. After the rejection the stored value must still
            // be 7.
            TraderPopupSecondsBox.Text = "7";
            require(CommitTraderPopupSeconds() && _settings.TraderPopupSeconds == 7,
                "A valid popup duration is stored");
            TraderPopupSecondsBox.Text = "31";
            require(!CommitTraderPopupSeconds() && _settings.TraderPopupSeconds == 7,
                "Invalid popup seconds leave the last valid duration in use");
            // 7 is committed again and the volume is set before AppSettings.Load, so the reloaded
            // file has to hold both values together.
            TraderPopupSecondsBox.Text = "7";
            CommitTraderPopupSeconds();
            TraderVolumeSlider.Value = 0.65;
            var reloadedSettings = AppSettings.Load();
            require(reloadedSettings.TraderPopupSeconds == 7
                && Math.Abs(reloadedSettings.TraderWatchVolume - 0.65) < 0.001,
                "Popup duration and volume persist together");
            // Three counts cover each status colour: zero, one short of all, and all. For example,
            // with 9 traders the partial text must begin "8 of 9" and the full text must read "All
            // 9 traders synced.".
            var traderCount = TraderWatch.Traders.Count;
            ShowTraderSyncResult(0);
            require(ReferenceEquals(TraderSyncStatus.Foreground, TraderUnconfirmedBrush)
                && TraderSyncStatus.Text.StartsWith("No trader times confirmed"),
                "A sync with zero confirmations has clear red guidance");
            ShowTraderSyncResult(traderCount - 1);
            require(ReferenceEquals(TraderSyncStatus.Foreground, TraderPartialBrush)
                && TraderSyncStatus.Text.StartsWith($"{traderCount - 1} of {traderCount}"),
                "A partial sync shows an amber confirmed count");
            ShowTraderSyncResult(traderCount);
            require(ReferenceEquals(TraderSyncStatus.Foreground, TraderSyncedBrush)
                && TraderSyncStatus.Text == $"All {traderCount} traders synced.",
                "A complete sync shows green and the supported trader count");
            // Sound, popups and game-only are all off. The first row's reset is moved one second
            // into the past, and the tick then runs twice. Notified must be set and nothing may be
            // left pending, so the second tick must not fire the reset again.
            TraderSoundBox.IsChecked = false;
            TraderGameOnlyBox.IsChecked = false;
            var row = _traderRows[0];
                row.Timer = row.Timer with
                {
                    ResetsAt = DateTimeOffset.UtcNow.AddSeconds(-1),
                    Notified = false
                };
                TraderTimer_Tick(null, EventArgs.Empty);
                TraderTimer_Tick(null, EventArgs.Empty);
                require(row.Timer.Notified && _traderPending.Count == 0,
                    "An elapsed trader timer completes exactly once, including with both notifications disabled");
            // The stop handler is given a Button whose Tag holds the second row's Id, which is how
            // it finds the row to remove.
            StopTraderWatch_Click(new Button { Tag = _traderRows[1].Id }, new RoutedEventArgs());
            require(_traderRows.Count == 1 && _settings.TraderWatches.Count == 1,
                "Stopping a selected trader removes only that reminder and saves the change");

            // One fixed captureTime is passed to every Read. That makes ResetsAt minus captureTime
            // format back to the exact clock drawn, e.g. "02:24:08" for Prapor.
            var captureTime = DateTimeOffset.UtcNow;
            var cases = new (string Trader, string Clock)[] { ("Prapor", "02:24:08"), ("Therapist", "00:42:26"), ("Peacekeeper", "00:05:37") };
            // Columns start at x = 65, 245 and 425. The first column gets a khaki rectangle from x
            // 55, 160 wide and 140 tall, with black text on it; the others are white text on the
            // dark green background.
            using var generated = new Bitmap(1500, 900);
            using (var g = Graphics.FromImage(generated))
            using (var font = new Font("Segoe UI", 18, GraphicsUnit.Pixel))
            {
                g.Clear(Color.FromArgb(22, 29, 25));
                for (int i = 0; i < cases.Length; i++)
                {
                    int x = 65 + i * 180;
                    if (i == 0)
                        g.FillRectangle(Brushes.Khaki, x - 10, 80, 160, 140);
                    var textBrush = i == 0 ? Brushes.Black : Brushes.White;
                    g.DrawString(cases[i].Trader, font, textBrush, x, 115);
                    g.DrawString(cases[i].Clock, font, textBrush, x, 160);
                }
            }
            generated.Save(Path.Combine(directory, "trader-sync-generated.png"), System.Drawing.Imaging.ImageFormat.Png);
            // Read runs on a worker thread. diagnosticPixels is true here, which is the case the
            // Crops check that follows depends on.
            var generatedRead = await Task.Run(() => TraderScreenReader.Read(
                generated, captureTime, CancellationToken.None, diagnosticPixels: true));
            File.WriteAllText(Path.Combine(directory, "trader-sync-generated.json"),
                JsonSerializer.Serialize(generatedRead, new JsonSerializerOptions { WriteIndented = true }));
            require(generatedRead.Timers.Count == 3 && cases.All(c => generatedRead.Timers.Any(t =>
                    t.TraderName == c.Trader && TraderWatch.Format(t.ResetsAt - captureTime) == c.Clock)),
                "Native trader OCR binds generated selected/dark trader names to their exact countdowns");
            // Each crop's base64 PNG is decoded and hashed with SHA-256. Convert.ToHexString gives
            // uppercase hex, so the stored Sha256 must use the same case to match.
            require(generatedRead.Crops is { Count: > 0 }
                && generatedRead.Crops.All(c => Convert.ToHexString(SHA256.HashData(
                    Convert.FromBase64String(c.PngBase64)))
                    == c.Sha256),
                "Trader logs embed the exact clock crops, without a second screenshot");

            // Once the screen timers are applied, Therapist (index 1) is started with an empty
            // duration. The new row must take the synced deadline and keep the "screen" source.
            ApplyTraderScreenSync(generatedRead.Timers);
            TraderChoiceBox.SelectedIndex = 1;
            TraderDurationBox.Text = "";
            StartTraderWatch_Click(this, new RoutedEventArgs());
            UpdateTraderSyncLabel();
            require(_traderRows.Any(r => r.Name == "Therapist" && r.Timer.Source == "screen")
                && TraderSyncedTime.Text.StartsWith("Synced"),
                "Synced countdowns can start reminders without manual typing and retain their source");

            // The compact layout puts 14-pixel names at x-12 and y 147 and a "4.37" rating at y
            // 176. A clock-like circle with two hands sits at x-21, with the 12-pixel clock text
            // at y 198. The columns are at 58, 238 and 418.
            using (var compactGenerated = new Bitmap(1500, 900))
            {
                using (var g = Graphics.FromImage(compactGenerated))
                using (var font = new Font("Segoe UI", 14, GraphicsUnit.Pixel))
                using (var clockFont = new Font("Segoe UI", 12, GraphicsUnit.Pixel))
                {
                    g.Clear(Color.FromArgb(22, 29, 25));
                    for (int i = 0; i < cases.Length; i++)
                    {
                        int x = 58 + i * 180;
                        g.DrawString(cases[i].Trader, font, Brushes.White, x - 12, 147);
                        g.DrawString("4.37", clockFont, Brushes.White, x, 176);
                        g.DrawEllipse(Pens.White, x - 21, 200, 12, 12);
                        g.DrawLine(Pens.White, x - 15, 201, x - 15, 206);
                        g.DrawLine(Pens.White, x - 15, 206, x - 12, 208);
                        g.DrawString(cases[i].Clock, clockFont, Brushes.White, x, 198);
                    }
                }
                var small = await Task.Run(() => TraderScreenReader.Read(
                    compactGenerated, captureTime, CancellationToken.None, diagnosticPixels: false));
                compactGenerated.Save(Path.Combine(directory, "trader-sync-small-generated.png"), System.Drawing.Imaging.ImageFormat.Png);
                File.WriteAllText(Path.Combine(directory, "trader-sync-small-generated.json"),
                    JsonSerializer.Serialize(small, new JsonSerializerOptions { WriteIndented = true }));
                require(small.Timers.Count == 3 && cases.All(c => small.Timers.Any(t =>
                        t.TraderName == c.Trader && TraderWatch.Format(t.ResetsAt - captureTime) == c.Clock)),
                    "Small native clocks remain readable beside restock symbols and ratings");
            }

            // Fence's clock is 00:00:00, so only eight of the nine traders are expected as timers.
            // Fence must appear only among the States, as confirmed with a zero countdown.
            var nine = new (string Trader, string Clock)[]
            {
                ("Prapor", "00:34:08"), ("Therapist", "01:12:45"), ("Fence", "00:00:00"),
                ("Skier", "02:00:56"), ("Peacekeeper", "01:34:21"), ("Mechanic", "00:14:53"),
                ("Ragman", "01:12:22"), ("Jaeger", "00:39:46"), ("Ref", "01:30:31")
            };
            // Columns are 125 pixels apart, from x 58 to 1058, on a 1920×1080 frame. Only the
            // first column is highlighted, and in that column the clock is drawn black as well.
            using (var generatedNine = new Bitmap(1920, 1080))
            {
                using (var g = Graphics.FromImage(generatedNine))
                using (var font = new Font("Segoe UI", 14, GraphicsUnit.Pixel))
                using (var small = new Font("Segoe UI", 12, GraphicsUnit.Pixel))
                {
                    g.Clear(Color.FromArgb(22, 29, 25));
                    for (int i = 0; i < nine.Length; i++)
                    {
                        int x = 58 + i * 125;
                        if (i == 0) g.FillRectangle(Brushes.Khaki, x - 48, 135, 120, 90);
                        var textBrush = i == 0 ? Brushes.Black : Brushes.White;
                        g.DrawString(nine[i].Trader, font, textBrush, x - 12, 147);
                        g.DrawString("4.37", small, Brushes.White, x, 176);
                        g.DrawEllipse(Pens.White, x - 21, 200, 12, 12);
                        g.DrawString(nine[i].Clock, small, textBrush, x, 198);
                    }
                }
                var read = await Task.Run(() => TraderScreenReader.Read(
                    generatedNine, captureTime, CancellationToken.None, diagnosticPixels: false));
                generatedNine.Save(Path.Combine(directory, "trader-sync-nine-generated.png"), System.Drawing.Imaging.ImageFormat.Png);
                File.WriteAllText(Path.Combine(directory, "trader-sync-nine-generated.json"),
                    JsonSerializer.Serialize(read, new JsonSerializerOptions { WriteIndented = true }));
                require(read.Timers.Count == 8 && nine.Where(c => c.Trader != "Fence").All(c =>
                        read.Timers.Any(t => t.TraderName == c.Trader && TraderWatch.Format(t.ResetsAt - captureTime) == c.Clock)),
                    "Nine-column generated scene confirms every nonzero trader clock without inventing a Fence restock");
                require(read.States?.Any(s => s.TraderName == "Fence" && s.Confirmed && s.Countdown == TimeSpan.Zero) == true,
                    "Fence zero is visibly read as no active countdown");
                // `?? []` keeps the state list non-null when Read returns no States. Single
                // requires exactly one trader named Fence.
                _screenClockStates = read.States ?? [];
                TraderChoiceBox.SelectedItem = TraderWatch.Traders.Single(t => t.Name == "Fence");
                UpdateTraderSyncLabel();
                // The label must show both the zero clock and the "no active" wording, so a zero
                // that was read is not mistaken for a failed sync.
                require(TraderSyncedTime.Text.Contains("00:00:00") && TraderSyncedTime.Text.Contains("no active"),
                    "Fence's read zero is distinguished from a failed sync in the actual controls");
            }
            // The page is rendered at the top and again after scrolling to the bottom.
            // UpdateLayout applies the scroll before the second render, and the page is scrolled
            // back up afterwards.
            RenderWindow(this, directory, "trader-watch.png", CompactWidth, OpeningHeight);
            TraderHomePage.ScrollToBottom();
            UpdateLayout();
            RenderWindow(this, directory, "trader-watch-bottom.png", CompactWidth, OpeningHeight);
            TraderHomePage.ScrollToTop();

            // At volume 0.5 the tone must be exactly 7982 bytes and start with the RIFF tag.
            // Skipping 44 bytes passes over the standard PCM WAVE header, so volume 0 must give
            // all-zero samples, and volume 1 must produce bytes different from volume 0.5.
            var tone = CreateTraderTone(0.5);
            require(tone.Length == 7982
                && Encoding.ASCII.GetString(tone, 0, 4) == "RIFF",
                "Notification tone is a short valid PCM wave without an external asset");
            require(CreateTraderTone(0).Skip(44).All(sample => sample == 0)
                && !CreateTraderTone(1).SequenceEqual(tone),
                "Volume alters the application tone samples and zero is silent");

            // The foreground window is read before the toast exists, so the later check can tell
            // whether showing the toast changed it.
            var foreground = Native.GetForegroundWindow();
            // The rectangle at (0,0) that is 1000×750 is the monitor area the position check
            // measures against.
            var toast = new TraderResetToast(new Rectangle(0, 0, 1000, 750), "Therapist", true, 1);
            try
            {
                var loaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                var expired = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // The handler is posted at Loaded priority so that ActualWidth and the screen
                // position are measured after layout. Any exception is routed into the loaded
                // task, so awaiting it brings the failure to the surface.
                toast.Loaded += (_, _) => Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                {
                    try
                    {
                        var position = toast.PointToScreen(new System.Windows.Point(0, 0));
                        // The scale is GetDpiForWindow divided by 96. For example, at 144 DPI a
                        // toast 300 DIP wide is 450 pixels, so X is expected at 1000 − 450 − 20 =
                        // 530, within ±2, with Y between 18 and 22.
                        var dpi = Native.GetDpiForWindow(new WindowInteropHelper(toast).Handle) / 96.0;
                        double width = toast.ActualWidth * dpi;
                        double expected = 1000 - Math.Ceiling(width) - 20;
                        File.WriteAllText(Path.Combine(directory, "trader-popup-position.json"),
                            JsonSerializer.Serialize(new { position.X, position.Y, WidthDip = toast.ActualWidth, Dpi = dpi, PixelWidth = width, Expected = expected }, new JsonSerializerOptions { WriteIndented = true }));
                        require(Math.Abs(position.X - expected) <= 2 && position.Y is >= 18 and <= 22,
                            "Trader reset reminder is placed at the top-right of the target game monitor at the active Windows DPI");
                        long extended = Native.GetExtendedStyle(new WindowInteropHelper(toast).Handle).ToInt64();
                        // WS_EX_TRANSPARENT lets clicks pass through, and WS_EX_NOACTIVATE keeps
                        // showing the popup from moving focus. The window that was in front before
                        // Show must still be in front.
                        require((extended & Native.WS_EX_TRANSPARENT) != 0 && (extended & Native.WS_EX_NOACTIVATE) != 0
                            && Native.GetForegroundWindow() == foreground,
                            "Trader popup is click-through and does not take game focus");
                        // The toast is rendered while it is still visible, since it closes itself
                        // shortly after.
                        RenderWindow(toast, directory, "trader-reset-toast.png", ShortHeight, 140);
                        loaded.TrySetResult();
                    }
                    catch (Exception exception) { loaded.TrySetException(exception); }
                }));
                // Closed completes the expired task, so the wait below can tell whether the toast
                // closed itself.
                toast.Closed += (_, _) => expired.TrySetResult();
                toast.Show();
                // WaitAsync throws a TimeoutException if the Loaded handler has not finished
                // within four seconds.
                await loaded.Task.WaitAsync(TimeSpan.FromSeconds(4));
                // The toast must close itself within 3.5 seconds, or the delay task wins the race.
                bool expiredInTime = await Task.WhenAny(expired.Task, Task.Delay(3500)) == expired.Task;
                require(expiredInTime && !toast.IsVisible,
                    "Trader popup uses a configured one-second display period");
            }
            finally { toast.Close(); }
        }
        finally
        {
            // The restore runs even when a step throws, so the page goes back to its state before
            // the run.
            _syncedTraderDeadlines = originalDeadlines;
            _screenClockStates = originalStates;
            _traderRows.Clear();
            // Rows are rebuilt as new TraderWatchRow objects from the snapshot timers. The rows
            // added during the run are discarded.
            foreach (var timer in originalTimers)
                _traderRows.Add(new TraderWatchRow(timer));
            // Resets queued by the test rows are dropped, so they cannot notify later.
            _traderPending.Clear();
            _settings.TraderWatchPopups = popup;
            _settings.TraderWatchSound = sound;
            _settings.TraderWatchGameOnly = gameOnly;
            // The popup seconds go back through the text box and CommitTraderPopupSeconds, the
            // same path used when the value is entered on the page.
            TraderPopupSecondsBox.Text = popupSeconds.ToString();
            CommitTraderPopupSeconds();
            TraderVolumeSlider.Value = volume;
            TraderPopupBox.IsChecked = popup;
            TraderSoundBox.IsChecked = sound;
            TraderGameOnlyBox.IsChecked = gameOnly;
            // Saving here makes the stored watches match the restored rows rather than the test
            // rows.
            SaveTraderWatches();
            ShowHomeMode(1);
        }
    }
}
