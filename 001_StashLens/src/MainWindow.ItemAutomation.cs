/*
 * Adds the main window's help and welcome pages and its automatic item lookup, plus diagnostic
 * capture and export. The help and welcome pages are built in code by appending headings, text and
 * buttons to InfoBody. ConfigureItemAutomation runs again after each settings change and wires the
 * hover timer, the click listener and the pinned panel to match the settings. Hover ticks and item
 * clicks both go through _itemGate, so only one lookup reads the screen at a time. Captured frames
 * and recognition JSON are kept for the support ZIP, and _itemDiagnosticGate keeps disk writes
 * from running alongside the ZIP export.
 */
using Diagnostics = System.Diagnostics.Debug;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using Microsoft.Win32;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using Win = System.Windows;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using StashLens.Recognition;
using StashLens.Services;
using Point = System.Drawing.Point;

namespace StashLens;

public partial class MainWindow : Window
{
    private void ItemHelp_Click(object sender, RoutedEventArgs e)
    {
        // Index 0 here, 1 for ammo and 2 for trader are passed along with the button that opened
        // the page. The sections below are appended after OpenToolHelp runs, so the page must be
        // opened first.
        OpenToolHelp("ITEM VALUES HELP", "Item Values", 0, ItemHelpButton);
        AddHelpSection("HOVER LOOKUP", "Turn on item lookup and enable Automatically look up hovered items. Rest the pointer on an item for the full-name tooltip. The scanner reads that name first and can use the item’s short title and image if needed.");
        // The text is built from the current settings each time the page opens, so it shows
        // whether Shift is needed and the current hotkey.
        var action = _settings.ItemClickRequiresShift ? "Shift + left-click" : "left-click";
        AddHelpSection("CLICK, INSPECT AND SHORTCUT", $"Use {action} on an item, or open Inspect to read the full title when automatic inspection is enabled. Press {_settings.ItemLookupHotkey} with Tarkov in focus to rescan. Manual scan in 3 seconds gives you time to switch to Tarkov.");
        // ValueLegend builds its text from the saved thresholds, so the legend matches the colours
        // in use when the page opens.
        AddHelpSection("DISPLAY AND PRICES", "Choose the price beside the cursor, the detailed pinned panel, or both. The price uses the 24-hour flea estimate when available and the best trader estimate otherwise. " + PriceTextView.ValueLegend(_settings.ValueThresholds));
        AddHelpSection("VALUE COLOURS", "Open Value colours on Item Values to set the minimum for each colour. Red, orange and green use rubles per slot. Purple uses the total. Prices below the red minimum use grey. Save applies the amounts to all price displays.");
        AddHelpSection("OVERLAY SETTINGS", "Adjust cursor and pinned opacity on Item Values. In Overlay settings, choose text size, the pinned background, cursor duration and scan animation. Unlock the pinned panel to drag it, then lock it for click-through use. Reset panel position moves it back.");
        AddHelpSection("SCAN FEEDBACK", "The blue edges mean the scanner is reading. Amber means it is waiting for a retry, green means it identified the item, and red means it could not identify it. On a red result, try Inspect or save the scan for support.");
    }

    private void AmmoHelp_Click(object sender, RoutedEventArgs e)
    {
        OpenToolHelp("AMMO HELP", "Ammo", 1, AmmoHelpButton);
        // The hotkey and, below, the penetration cutoff are read when the page is built, so a
        // later settings change shows the next time it opens.
        AddHelpSection("START, CANCEL OR HIDE A SCAN", $"Choose Inventory or Market offers and use {_settings.Hotkey} with Tarkov in focus. The Scan button gives you three seconds to switch to the game. Press {_settings.Hotkey} again to cancel while reading or to hide finished highlights. The next scan takes a fresh screenshot.");
        AddHelpSection("INVENTORY", $"Open your stash or inventory with the ammo you want to scan visible. Green KEEP follows your saved penetration cutoff of {_settings.MinimumPenetration} or higher. Red SELL marks confidently confirmed rounds below the cutoff or with a saved sell override. Orange CHECK means the identity needs checking. Ammo preferences stores keep and sell overrides by round and calibre.");
        AddHelpSection("SELLING AMMO FROM BOXES", "On the trader Sell screen, open your ammo boxes and scan in Inventory mode. StashScanner compares cartridge images and uses clear prices and stack counts to help tell similar rounds apart. Check any orange highlights before selling.");
        AddHelpSection("MARKET OFFERS", "Open the flea market or trader offers to compare visible purchasable rounds within each calibre. Green marks the highest penetration, orange marks the middle and red marks the lowest. Ties share a colour. CHECK marks an unreadable identity. Grey marks locked or unconfirmed offers. The cutoff and saved overrides apply to Inventory.");
    }

    private void TraderHelp_Click(object sender, RoutedEventArgs e)
    {
        OpenToolHelp("TRADER-WATCH HELP", "Trader-watch", 2, TraderHelpButton);
        AddHelpSection("SYNC FROM GAME", "Open Trading in Tarkov with every trader and countdown visible. Select Sync from game once and keep Trading visible through all 3 passes. Green means all supported traders were confirmed. Amber shows a partial count, and red means none were confirmed.");
        AddHelpSection("START A REMINDER", "Choose a trader, leave the manual field empty to use a synced clock, and select Start countdown. If a clock is missing, type the countdown shown in game in hh:mm:ss format. Keep the app running for reminders, including when it is in the tray.");
        AddHelpSection("NOTIFICATIONS", "Choose whether to show a popup or play a sound. Set the popup duration and sound volume, then use Test notification to preview them. Enable Only notify while Tarkov is active to wait until the game is in focus before receiving restock reminders.");
    }

    private void Welcome_Click(object sender, RoutedEventArgs e)
    {
        // The callback returns to the settings page and puts focus back on the Welcome button, so
        // keyboard users land where they started.
        ShowWelcomePage(() =>
        {
            SelectPage(SettingsPage);
            FocusAfterNavigation(WelcomeButton);
        });
    }

    private void ShowWelcomePage(Action? backToSettings = null)
    {
        // A null backToSettings is passed straight to OpenInfoPage for the back action.
        OpenInfoPage("Welcome to StashScanner!", "Back to settings", backToSettings);
        AddInfoText("Enjoying StashScanner? Help keep it free.", true);
        AddInfoText("StashScanner is built independently and supported by the Tarkov community.");
        AddInfoText("Your contribution helps fund updates, maintenance and new features while keeping the essential tools free for everyone.");
        // AddInfoButton returns the button, which lets this one be made bold after it is added.
        AddInfoButton("Support StashScanner on Patreon ❤️", () => OpenWebLink(AppBranding.PatreonUrl)).FontWeight = FontWeights.Bold;
        AddInfoButton("Buy me a Coffee!", () => OpenWebLink(AppBranding.BuyMeACoffeeUrl));
        AddInfoButton("Join us on Discord", OpenDiscordInvite);
        // The share page gets a closure that rebuilds this page with the same backToSettings, so
        // going back from sharing keeps the path to settings.
        AddInfoButton("Tell a friend", () => ShowSharePage(() => ShowWelcomePage(backToSettings)));
        // With no way back to settings, focus moves to the button for the saved home mode. Any
        // value other than 0, 1 or 2 falls back to the item button.
        if (backToSettings is null)
        {
            FocusAfterNavigation(_settings.ItemHomeMode switch
            {
                0 => ItemModeButton,
                1 => AmmoModeButton,
                2 => TraderModeButton,
                _ => ItemModeButton
            });
        }
    }

    private void ShowSharePage(Action backToWelcome)
    {
        OpenInfoPage("TELL A FRIEND", "Back to welcome", backToWelcome);
        var invitation = AppBranding.ShareInvitation;
        // A read-only TextBox rather than a TextBlock lets the user select and copy parts of the
        // invitation by hand.
        var body = new TextBox
        {
            Text = invitation,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 16,
            Margin = new Thickness(0, 0, 0, 8)
        };
        // Gives screen readers a name for the text box, which has no visible label.
        AutomationProperties.SetName(body, "Message to share");
        InfoBody.Children.Add(body);
        AddInfoButton("Copy invitation", () =>
        {
            // Clipboard access can throw if another process holds the clipboard. Recoverable
            // failures only change the status text, and anything else still propagates.
            try
            {
                Clipboard.SetText(invitation);
                ShowInfoStatus("Invitation copied.");
            }
            catch (Exception ex) when (FailureDiagnostics.IsRecoverable(ex))
            {
                ShowInfoStatus("Could not copy to the clipboard. Try again.");
            }
        }, true);
    }

    /// <summary>
    /// Adds a heading styled with the SectionLabel resource. An empty text adds the heading alone,
    /// with no empty paragraph below it.
    /// </summary>
    private void AddHelpSection(string title, string text)
    {
        var heading = new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
        heading.SetResourceReference(FrameworkElement.StyleProperty, "SectionLabel");
        InfoBody.Children.Add(heading);
        if (text.Length > 0)
        {
            AddInfoText(text);
        }
    }

    /// <summary>
    /// Each paragraph wraps at 16 pt, and a 10-unit bottom margin spaces it from the next element.
    /// </summary>
    private void AddInfoText(string text, bool bold = false) => InfoBody.Children.Add(new TextBlock
    {
        Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 16, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, Margin = new Thickness(0, 0, 0, 10)
    });
    /// <summary>
    /// Buttons are left-aligned and 34 units high. Primary buttons use the SilverButton style and
    /// the others NavigationButton. The click runs the given action, and the button is returned so
    /// callers can style it further.
    /// </summary>
    private Button AddInfoButton(string text, Action action, bool primary = false)
    {
        var button = new Button { Content = text, Height = 34, Margin = new Thickness(0, 0, 0, 6), HorizontalContentAlignment = HorizontalAlignment.Left };
        button.SetResourceReference(FrameworkElement.StyleProperty, primary ? "SilverButton" : "NavigationButton");
        button.Click += (_, _) => action();
        InfoBody.Children.Add(button);
        return button;
    }

    private void OpenWebsiteBanner_Click(object sender, RoutedEventArgs e) => OpenWebLink(AppBranding.WebsiteBannerUrl);

    private void OpenWebLink(Uri uri)
    {
        // UseShellExecute hands the URL to the system's default handler. The returned Process,
        // which may be null, is disposed straight away because nothing waits on it.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) when (FailureDiagnostics.IsRecoverable(ex))
        {
            // When the info page is open the error appears inline in its status line, and
            // otherwise in a message box owned by this window.
            if (InfoPage.IsVisible) ShowInfoStatus("Could not open the link.");
            else System.Windows.MessageBox.Show(this, "Could not open the link.", AppBranding.DisplayName);
        }
    }

    private void OpenDiscordInvite()
    {
        try
        {
            // A registered shell open command for the discord protocol shows that the desktop app
            // can take the invite link.
            using var key = Registry.ClassesRoot.OpenSubKey(@"discord\shell\open\command");
            if (key?.GetValue(null) is string command && !string.IsNullOrWhiteSpace(command))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppBranding.DiscordDesktopInvite) { UseShellExecute = true })?.Dispose();
                return;
            }
        }
        catch (Exception ex) when (FailureDiagnostics.IsRecoverable(ex)) { /* The web invite is the safe fallback. */ }
        // Reached when no handler is registered, the command is blank, or the registry read
        // failed.
        OpenWebLink(AppBranding.DiscordInviteUrl);
    }

    private void ShowInfoStatus(string message)
    {
        // The status line stays visible with the latest message until the page is rebuilt or
        // another message replaces it.
        InfoActionStatus.Text = message;
        InfoActionStatus.Visibility = Visibility.Visible;
    }

    private void ConfigureItemAutomation()
    {
        // A startup check run never sets up timers, hooks or overlays.
        if (System.Windows.Application.Current is App app && app.IsStartupCheck) return;
        // Safe to call repeatedly: each part is stopped, reset or recreated to match the current
        // settings.
        ConfigureInspectionTimer();
        _hoverTimer.Stop();
        // Unsubscribing before subscribing keeps HoverTimer_Tick attached once, however many times
        // this runs.
        _hoverTimer.Tick -= HoverTimer_Tick;
        _hoverTimer.Tick += HoverTimer_Tick;
        // Any hover progress is dropped, so a settings change never continues an earlier hover
        // attempt.
        _hoverPolicy.Reset();
        // A pending hover wait is cleared with text that says whether lookup is still on.
        if (_hoverWaitingAt is not null) ClearBusyItemFeedback(_settings.AutoItemLookup ? "Ready · hover over an item" : "Item lookup paused");
        if (_settings.AutoItemLookup && _settings.AutoHoverScan) _hoverTimer.Start();
        // Price images are prepared unless detection mode is 1.
        if (_settings.AutoItemLookup && _settings.ItemDetectionMode != 1)
        {
            PreparePriceImagesAsync(false);
        }
        if (_settings.AutoItemLookup && (System.Windows.Application.Current is not App startupApp || !startupApp.IsStartupCheck))
        {
            // Only one click listener is created. If it cannot be created, lookup goes on and the
            // status line points the user to the shortcut.
            if (_itemClicks is null)
            {
                try { _itemClicks = new ItemClickListener(Dispatcher, OnItemClick); }
                catch (Exception ex) when (FailureDiagnostics.IsRecoverable(ex)) { ItemLookupState.Text = "Click lookup unavailable; use your item shortcut. " + ex.GetBaseException().Message; }
            }
        }
        // Turning lookup off removes the click hook and cancels both a click that is waiting and a
        // lookup in progress.
        if (!_settings.AutoItemLookup)
        {
            _itemClicks?.Dispose();
            _itemClicks = null;
            _pendingItemClick?.Cancel();
            _itemRunning?.Cancel();
        }
        // The cursor card is dismissed when lookup is off or overlay mode 1 is chosen. Modes 1 and
        // 2 need the pinned panel, and other modes close it.
        if (!_settings.AutoItemLookup || _settings.ItemOverlayMode == 1) _itemCard?.Dismiss();
        if (_settings.ItemOverlayMode is 1 or 2) EnsureItemPanel();
        else { _itemPanel?.Close(); _itemPanel = null; }
        _itemPanel?.SetLocked(_settings.ItemPanelLocked);
    }
    private void AutoHover_Changed(object sender, RoutedEventArgs e)
    {
        // Returns while the form is still loading or when the box already matches the setting, so
        // nothing is saved or rebuilt needlessly.
        if (!_formReady || _settings.AutoHoverScan == AutoHoverBox.IsChecked.GetValueOrDefault()) return;
        _settings.AutoHoverScan = AutoHoverBox.IsChecked.GetValueOrDefault();
        _settings.Save();
        ConfigureItemAutomation();
        RefreshValueHome();
    }

    /// <summary>
    /// Runs on each hover timer tick. It first clears or cancels work that no longer matches the
    /// cursor, and then may start one hover lookup.
    /// </summary>
    private async void HoverTimer_Tick(object? sender, EventArgs e)
    {
        var cursor = System.Windows.Forms.Cursor.Position;
        // The pointer counts as over the game only when the cursor is visible and the foreground
        // window is the game's.
        var overTarkov = ItemClickListener.CursorVisible && ItemClickListener.IsTarkovWindow(Native.GetForegroundWindow());
        // A succeeded card is dismissed once the pointer leaves the game or moves off the item the
        // card belongs to.
        if (_itemCard is { IsVisible: true, ScanState: PriceScanState.Succeeded } card && (!overTarkov || !card.IsAt(cursor))) card.Dismiss();
        if (_hoverWaitingAt is { } waitingAt && (!overTarkov || !HoverLookupPolicy.SamePlace(waitingAt, cursor))) ClearBusyItemFeedback("Ready · hover over an item");
        // A running hover lookup is cancelled as soon as the pointer moves, and this tick ends
        // there without starting another.
        if (_hoverScanAnchor is { } runningAt && _itemRunning is not null && (!overTarkov || !HoverLookupPolicy.SamePlace(runningAt, cursor))) { _itemRunning.Cancel(); return; }
        // No hover lookup starts while closing, updating, an update prompt is open, another scan
        // runs, a click is pending or a countdown is shown.
        if (_closing || _updating || _updatePromptOpen || _running is not null || _itemRunning is not null || _pendingItemClick is not null || _scanCountdown is not null) return;
        if (!overTarkov) { _hoverPolicy.Reset(); return; }
        // Never queue behind automatic or hotkey lookup: that would capture stale, later frames.
        if (!await _itemGate.WaitAsync(0)) return;
        // A zero timeout makes the gate wait return at once, so a busy gate skips this tick. When
        // the policy declines, the gate taken above must be given back here.
        if (!_hoverPolicy.ShouldLookup(cursor, _hoverClock.Elapsed))
        {
            _itemGate.Release();
            return;
        }
        // The last-confirmed time from before the scan is kept, so the scan can be judged a
        // success if that time moves forward.
        var confirmedBefore = _lastConfirmedItemAt;
        _hoverScanAnchor = cursor;
        try
        {
            // The final argument is true only for the first three policy attempts, and never when
            // detection mode is 2.
            await LookupItemCoreAsync(cursor, true, _dataLifetime.Token, false, null, true, _hoverPolicy.Attempt < 3 && _settings.ItemDetectionMode != 2);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (FailureDiagnostics.IsRecoverable(ex))
        {
            FailureDiagnostics.TryWrite(App.ErrorLogPath, "Automatic hover lookup", ex);
        }
        finally
        {
            // Clearing the anchor stops later ticks from cancelling a lookup that has already
            // finished.
            _hoverScanAnchor = null;
            // A cancelled attempt is handed back to the policy. An attempt counts as complete only
            // if the pointer is still in the same place, passing whether this lookup confirmed a
            // new item.
            if (_hoverLookupCancelled) _hoverPolicy.CancelAttempt();
            else if (HoverLookupPolicy.SamePlace(cursor, System.Windows.Forms.Cursor.Position)) _hoverPolicy.Complete(_lastConfirmedItemAt > confirmedBefore);
            _itemGate.Release();
        }
    }

    /// <summary>
    /// Runs for each click the listener reports. The click is ignored unless lookup is on, nothing
    /// else is scanning, and the click landed in the visible-cursor game window, with Shift held
    /// when the settings require it.
    /// </summary>
    private void OnItemClick(Point cursor, nint window, bool shift)
    {
        if (_closing || !_settings.AutoItemLookup || _updating || _updatePromptOpen || _running is not null || _scanCountdown is not null ||
            !ItemClickListener.IsTarkovWindow(window) || !ItemClickListener.CursorVisible) return;
        if (_settings.ItemClickRequiresShift && !shift) return;
        // A succeeded card for a different spot is dismissed, while clicking the same item again
        // leaves its card in place.
        if (_itemCard is { ScanState: PriceScanState.Succeeded } previousCard && !previousCard.IsAt(cursor)) previousCard.Dismiss();
        // A new click replaces any waiting click and running lookup. Its token is linked to the
        // data lifetime, so shutting down also cancels it.
        _pendingItemClick?.Cancel();
        _itemRunning?.Cancel();
        _pendingItemClick = CancellationTokenSource.CreateLinkedTokenSource(_dataLifetime.Token);
        // Fire and forget: AfterItemClickAsync handles its own exceptions and cleanup.
        _ = AfterItemClickAsync(cursor, window, _pendingItemClick);
    }

    private async Task AfterItemClickAsync(Point cursor, nint window, CancellationTokenSource pending)
    {
        try
        {
            // The frame is captured right at the click, before the delay, so the lookup reads the
            // screen as it was when clicked.
            if (Native.GetForegroundWindow() != window) return;
            using var clickedFrame = ItemCapture.ForegroundMonitor();
            // After the 450 ms wait, each busy condition and the foreground window are checked
            // again, because any of them may have changed in the meantime.
            await Task.Delay(450, pending.Token);
            if (_closing || _running is not null || _scanCountdown is not null || _updating || _updatePromptOpen || Native.GetForegroundWindow() != window) return;
            // Unlike hover, a click waits for the gate, and the wait can be cancelled by a newer
            // click.
            await _itemGate.WaitAsync(pending.Token);
            try
            {
                if (Native.GetForegroundWindow() == window) await LookupItemCoreAsync(cursor, true, pending.Token, false, clickedFrame);
            }
            finally { _itemGate.Release(); }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (FailureDiagnostics.IsRecoverable(ex))
        {
            if (!_closing) ItemLookupState.Text = "Click lookup unavailable: " + ex.GetBaseException().Message;
        }
        finally
        {
            // A newer click may already have replaced the field. Only this click's own source is
            // cleared, while it is always disposed here.
            if (ReferenceEquals(_pendingItemClick, pending)) _pendingItemClick = null;
            pending.Dispose();
        }
    }
    private void EnsureItemPanel()
    {
        if (_itemPanel is not null) return;
        // The callback receives the position after the panel is dragged and saves it. A failed
        // save only updates the status text.
        _itemPanel = new ItemPricePanel(_settings.ItemPanelLocked, (x, y) =>
        {
            _settings.ItemPanelX = x; _settings.ItemPanelY = y;
            try { _settings.Save(); }
            catch (Exception ex) when (FailureDiagnostics.IsRecoverable(ex)) { ItemLookupState.Text = "Could not save panel position."; }
        }, _settings.ItemOverlayBackdrop, _settings.ItemOverlayTextSize);
        _itemPanel.SetAppearance(_settings.ItemOverlayBackdrop, _settings.ItemOverlayTextSize, _settings.ItemOverlayMotion);
        _itemPanel.SetValueThresholds(_settings.ValueThresholds);
        // When the panel closes, the field is cleared so the next EnsureItemPanel creates a new
        // one.
        _itemPanel.Closed += (_, _) => _itemPanel = null;
        // The opacity setting is clamped to 0–1 before use, so a stored 1.4 becomes 1 and -0.2
        // becomes 0.
        _itemPanel.Opacity = Math.Clamp(_settings.PinnedPriceOpacity, 0, 1);
        _itemPanel.Show();
        // The panel is placed after Show. Null coordinates are passed through as saved.
        _itemPanel.Place(_settings.ItemPanelX, _settings.ItemPanelY);
    }

    private void ResetItemPanel_Click(object sender, RoutedEventArgs e)
    {
        // The saved position is cleared and the open panel is placed with nulls, the same as when
        // no position has been saved.
        _settings.ItemPanelX = null;
        _settings.ItemPanelY = null;
        _itemPanel?.Place(null, null);
        try { _settings.Save(); }
        catch (Exception ex) when (FailureDiagnostics.IsRecoverable(ex)) { ItemLookupState.Text = "Could not save panel position."; }
    }

    /// <summary>
    /// Writes a paired PNG and JSON named after stem, only when detailed diagnostics are on. The
    /// JSON holds the SHA-256 of the exact PNG bytes, tying the log to its image.
    /// </summary>
    private void SaveCapturedDiagnostic(string stem, ScreenCapture capture, object evidence)
    {
        if (!_settings.DetailedItemDiagnostics) return;
        // The wait blocks the calling thread while an export or another diagnostic write holds the
        // gate.
        _itemDiagnosticGate.Wait();
        try
        {
            Directory.CreateDirectory(DataFolder);
            using var png = new MemoryStream();
            capture.Image.Save(png, ImageFormat.Png);
            // An encoded image over 24 MiB (25,165,824 bytes) writes neither file. The finally
            // block still releases the gate.
            if (png.Length > 24L * 1024 * 1024) return;
            var bytes = png.ToArray();
            var json = System.Text.Json.JsonSerializer.Serialize(new
            {
                CapturedAtUtc = capture.CapturedAt,
                capture.Bounds,
                capture.MonitorDevice,
                AppVersion = AppBranding.BuildVersion,
                ImageSha256 = Convert.ToHexString(SHA256.HashData(bytes)),
                Evidence = evidence
            });
            File.WriteAllBytes(Path.Combine(DataFolder, stem + ".png"), bytes);
            File.WriteAllText(Path.Combine(DataFolder, stem + ".json"), json);
        }
        catch (Exception ex) when (FailureDiagnostics.IsRecoverable(ex))
        {
            FailureDiagnostics.TryWrite(App.ErrorLogPath, "Save captured diagnostic", ex);
        }
        finally { _itemDiagnosticGate.Release(); }
    }

    private void DetailedItemLogs_Changed(object sender, RoutedEventArgs e)
    {
        if (!_formReady) return;
        _settings.DetailedItemDiagnostics = DetailedItemLogsBox.IsChecked.GetValueOrDefault();
        _settings.Save();
    }

    /// <summary>
    /// Saves scan history in the background. Inspection and hover records are each limited to one
    /// per 5 seconds unless prioritize is set, and other scans are never throttled.
    /// </summary>
    private void QueueItemScanHistory(ScreenCapture capture, string json, bool inspection, bool hover = false, bool prioritize = false)
    {
        if (!_settings.DetailedItemDiagnostics || _closing) return;
        if (!prioritize && inspection && DateTime.UtcNow - _lastInspectionDiagnostic < TimeSpan.FromSeconds(5)) return;
        // The time is recorded only after the throttle check passes, so skipped calls never push
        // the window forward.
        if (inspection) _lastInspectionDiagnostic = DateTime.UtcNow;
        if (!prioritize && hover && DateTime.UtcNow - _lastHoverDiagnostic < TimeSpan.FromSeconds(5)) return;
        if (hover) _lastHoverDiagnostic = DateTime.UtcNow;
        // The background task gets its own clone and disposes it, so the caller's capture is left
        // untouched.
        var copy = (Bitmap)capture.Image.Clone();
        _itemDiagnosticWrite = Task.Run(() => { try { SaveItemScanHistory(copy, json); } finally { copy.Dispose(); } });
    }

    /// <summary>
    /// Keeps only the latest scan for export. The previous image is disposed when replaced, so the
    /// field owns its bitmap.
    /// </summary>
    private void RememberItemScan(ScreenCapture capture, string json)
    {
        var copy = (Bitmap)capture.Image.Clone();
        _lastItemScanImage?.Dispose();
        _lastItemScanImage = copy;
        _lastItemScanJson = json;
    }

    private async void ExportItemScan_Click(object sender, RoutedEventArgs e)
    {
        // Export is offered only when there is a remembered scan, a history folder, or a saved
        // ammo or trader frame.
        var hasLastFrame = File.Exists(Path.Combine(DataFolder, "last-ammo-frame.json")) || File.Exists(Path.Combine(DataFolder, "last-trader-frame.json"));
        if (_lastItemScanImage is null && !ItemScanHistory.Folders().Any() && !hasLastFrame)
        {
            ValueStateText.Text = "Run an item/ammo scan or trader sync first, then save its details here.";
            return;
        }
        var dialog = new SaveFileDialog
        {
            Title = "Save captured screen and recognition log",
            Filter = "Diagnostic ZIP (*.zip)|*.zip",
            FileName = AppBranding.DisplayName + "-support.zip"
        };
        if (dialog.ShowDialog(this) != true) return;
        // The image is cloned before awaiting, so the ZIP uses its own bitmap even if a new scan
        // replaces _lastItemScanImage meanwhile.
        using var image = _lastItemScanImage is null ? null : (Bitmap)_lastItemScanImage.Clone();
        var json = _lastItemScanJson;
        try
        {
            ValueStateText.Text = "Saving recent scan details…";
            // Holding the diagnostic gate keeps background diagnostic writes from changing files
            // in DataFolder while they are read into the ZIP.
            await _itemDiagnosticGate.WaitAsync();
            try { await Task.Run(() => WriteItemScanZip(dialog.FileName, image, json, true)); }
            finally { _itemDiagnosticGate.Release(); }
            ValueStateText.Text = "Recent scan details saved locally. Review the captured screens before sharing the ZIP.";
        }
        catch (Exception ex) when (FailureDiagnostics.IsRecoverable(ex))
        {
            ValueStateText.Text = "Could not save scan details: " + ex.GetBaseException().Message;
        }
    }

    /// <summary>
    /// Builds the support ZIP. Every PNG added counts against a 24 MiB total, starting with the
    /// captured screen, while the JSON files and logs have only per-file limits.
    /// </summary>
    internal static void WriteItemScanZip(string destination, Bitmap? image, string? json, bool includeHistory = false)
    {
        // FileMode.Create overwrites an existing file at the chosen path.
        using var stream = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Create);
        using var pngStream = new MemoryStream();
        image?.Save(pngStream, ImageFormat.Png);
        if (image is not null)
        {
            // A ZipArchive in Create mode allows only one open entry at a time, so each entry
            // stream is closed before the next is created. The PNG is stored without compression.
            using var imageEntry = archive.CreateEntry("captured-screen.png", CompressionLevel.NoCompression).Open();
            pngStream.Position = 0;
            pngStream.CopyTo(imageEntry);
        }
        // With no image the length is zero, so the whole budget is left for the other PNGs.
        long imageBytes = pngStream.Length;
        if (includeHistory)
        {
            foreach (var stem in new[] { "last-ammo-frame", "last-trader-frame" })
                foreach (var extension in new[] { ".json", ".png" })
                {
                    var path = Path.Combine(DataFolder, stem + extension);
                    if (!File.Exists(path)) continue;
                    var length = new FileInfo(path).Length;
                    // A file over 24 MiB is skipped whatever its type. Frame JSON files do not
                    // count against the shared image budget.
                    if (length > 24L * 1024 * 1024) continue;
                    if (extension == ".png")
                    {
                        // A PNG that would exceed the shared budget is skipped, but later smaller
                        // ones may still fit. For example, with 20 MiB used, a 6 MiB frame is
                        // skipped while a later 3 MiB image is added.
                        if (imageBytes + length > 24L * 1024 * 1024) continue;
                        imageBytes += length;
                    }
                    archive.CreateEntryFromFile(path, "scans/" + stem + extension);
                }
        }
        if (includeHistory)
            foreach (var folder in ItemScanHistory.Folders())
                foreach (var file in new[] { "recognition.json", "captured-screen.png" })
                {
                    var path = Path.Combine(folder.FullName, file);
                    if (!File.Exists(path)) continue;
                    if (file.EndsWith(".png", StringComparison.Ordinal))
                    {
                        var length = new FileInfo(path).Length;
                        // Skip an image that would exceed the 24 MiB budget; smaller ones may still fit.
                        if (imageBytes + length > 24L * 1024 * 1024) continue;
                        imageBytes += length;
                    }
                    // History entries keep their folder name, so each recognition.json stays next
                    // to its own screenshot.
                    archive.CreateEntryFromFile(path, "history/" + folder.Name + "/" + file);
                }
        if (json is not null)
        {
            // The remembered recognition JSON goes at the archive root next to
            // captured-screen.png.
            using var log = new StreamWriter(archive.CreateEntry("recognition.json").Open());
            log.Write(json);
        }
        foreach (var file in new[] { "item-recognition-error.txt", "item-diagnostic-write-error.txt", "item-image-setup-error.txt",
            "item-image-setup.json", "item-engine.log", "last-item-click-recognition.json",
            "last-item-hover-recognition.json", "last-item-failed-recognition.json",
            "last-item-manual-recognition.json", "last-item-inspection-recognition.json",
            "last-recognition.json", "last-ocr-diagnostics.txt", "last-trader-sync.json",
            "last-startup.txt", "settings.json", "ammo-current.json" })
        {
            var path = Path.Combine(DataFolder, file);
            // Logs and state files are added under errors/ only if present and at most 1 MiB each.
            if (File.Exists(path) && new FileInfo(path).Length <= 1024 * 1024)
                archive.CreateEntryFromFile(path, "errors/" + file);
        }
        // This writer was declared last, so it is disposed first and flushes the README before the
        // archive and file stream close.
        using var readme = new StreamWriter(archive.CreateEntry("README.txt").Open());
        readme.Write("This local diagnostic contains the latest captured item screen and available paired ammo/trader screenshots with SHA256-bound logs, current settings/ammo metadata and recent testing history. Up to 40 metadata records are retained. Older screenshots are pruned at 24 MiB; automatic inspection history is sampled every five seconds. No upload was performed. Review the images before sharing this ZIP.");
    }

    private PriceTextView ValueQuoteView()
    {
        // The view is made once and then reused from ValueQuoteContent, so later calls share one
        // view and its thresholds.
        if (ValueQuoteContent.Content is PriceTextView existing) return existing;
        var view = new PriceTextView(null, "No item selected. Click an item in Tarkov or open Inspect.", 0, _settings.ItemOverlayTextSize, _settings.ItemOverlayMotion);
        view.SetValueThresholds(_settings.ValueThresholds);
        ValueQuoteContent.Content = view;
        return view;
    }
}
