/*
 * Shows a small price box near the cursor inside a click-through, always-on-top window that covers
 * one whole monitor. ShowFeedback stores the monitor, cursor and quote, sets the text and tint,
 * resizes the window when the monitor changed, moves the box and shows the window. RefreshLifetime
 * then starts the hide timer only after a scan has succeeded or failed, and the timer's tick calls
 * Dismiss, which clears the quote and text and hides. Native styles and placement need the window
 * handle, so they also run once at SourceInitialized.
 */
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using StashLens.Recognition;
using StashLens.Services;

namespace StashLens;

/// <summary>Transient item value feedback near the cursor.</summary>
internal sealed class ItemPriceOverlay : System.Windows.Window
{
    /// <summary>
    /// Extended styles added at SourceInitialized: layered, mouse input passes through, never takes
    /// focus, and shown as a tool window.
    /// </summary>
    const long WS_EX_LAYERED = 0x80000, WS_EX_TRANSPARENT = 0x20, WS_EX_NOACTIVATE = 0x08000000, WS_EX_TOOLWINDOW = 0x80;

    /// <summary>
    /// The two-second default is replaced by SetAppearance; the timer only runs once a scan has
    /// finished.
    /// </summary>
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };
    readonly Canvas _canvas = new() { IsHitTestVisible = false };
    readonly Border _box;
    readonly TextBlock _price;
    readonly PriceStatusEdges _edges;
    System.Drawing.Rectangle _monitor;
    System.Drawing.Point _cursor;
    ItemQuote? _quote;
    ItemValueThresholds _thresholds = ItemValueThresholds.Default;
    /// <summary>
    /// The state lives in the edge decoration; RefreshLifetime reads it to decide whether the box
    /// may time out.
    /// </summary>
    internal PriceScanState ScanState => _edges.State;

    internal ItemPriceOverlay()
    {
        WindowStyle = System.Windows.WindowStyle.None;
        AllowsTransparency = true;
        ResizeMode = System.Windows.ResizeMode.NoResize;
        ShowInTaskbar = ShowActivated = false;
        Topmost = true;
        IsHitTestVisible = false;
        AppTheme.Apply(this);
        Background = System.Windows.Media.Brushes.Transparent;
        _price = new() { Margin = new(7, 3, 7, 3), FontWeight = System.Windows.FontWeights.Bold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // The edge decoration wraps the price text and holds the current scan state.
        _edges = new(_price);
        _box = new()
        {
            MinWidth = 38, MinHeight = 25, Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(52, 52, 52)),
            BorderBrush = System.Windows.Media.Brushes.Black, BorderThickness = new(1), Child = _edges
        };
        _canvas.Children.Add(_box);
        Content = _canvas;
        // The handle exists only from here on, so the style change, the hit-test hook and the
        // first placement wait for this event.
        SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(this).Handle;
            Native.SetExtendedStyle(handle, new(Native.GetExtendedStyle(handle).ToInt64() |
                WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW));
            // Every non-client hit test is answered as transparent, so the overlay never catches
            // the mouse.
            HwndSource.FromHwnd(handle)?.AddHook(HitTest);
            PlaceOnMonitor();
            PlaceBox();
        };
        _timer.Tick += (_, _) => Dismiss();
        Closed += (_, _) => _timer.Stop();
    }

    internal void SetAppearance(double seconds, double textSize, Models.ItemOverlayAnimation motion)
    {
        _timer.Interval = TimeSpan.FromSeconds(seconds);
        // Non-finite sizes fall back to 14, and others are limited to 11..24, so 30 becomes 24.
        _price.FontSize = double.IsFinite(textSize) ? Math.Clamp(textSize, 11, 24) : 14;
        _edges.SetMotion(motion);
        if (IsVisible) PlaceBox();
    }

    internal void ShowFeedback(System.Drawing.Rectangle monitor, System.Drawing.Point cursor, ItemQuote? quote, PriceScanState state)
    {
        // Compared before the field is overwritten, so a move to another monitor still triggers a
        // resize.
        var changed = monitor != _monitor;
        _monitor = monitor; _cursor = cursor;
        var displayed = quote is null ? null : ItemValueBands.DisplayedPrice(quote);
        // Empty when there is no quote or no displayable price; 125000 shows as "125,000 ₽" under
        // an English culture.
        _price.Text = displayed is { } price ? $"{price:N0} ₽" : "";
        _quote = quote;
        // With a null quote the previous colour is kept, since the text is empty anyway.
        if (quote is not null) _price.Foreground = PriceStatusEdges.ValueBrush(ItemValueBands.Classify(quote, _thresholds));
        _edges.SetState(state);
        var handle = new WindowInteropHelper(this).Handle;
        // Before SourceInitialized the handle is zero; the event handler then does both placements
        // on first Show.
        if (handle != 0)
        {
            if (changed) PlaceOnMonitor();
            PlaceBox();
        }
        if (!IsVisible)
            Show();
        RefreshLifetime();
    }

    /// <summary>Same screen position.</summary>
    internal bool IsAt(System.Drawing.Point cursor) => HoverLookupPolicy.SamePlace(_cursor, cursor);

    /// <summary>Re-tints from the already classified quote when only the user's comfort bands change.</summary>
    internal void SetValueThresholds(ItemValueThresholds thresholds)
    {
        _thresholds = thresholds;
        if (_quote is not null) _price.Foreground = PriceStatusEdges.ValueBrush(ItemValueBands.Classify(_quote, thresholds));
    }

    /// <summary>An in-flight scan never times out: it stays until its price lands, and only
    /// then does the short reading lifetime start.</summary>
    internal void RefreshLifetime()
    {
        _timer.Stop();
        // Idle and in-flight states leave the timer stopped, so the box stays until a later call.
        if (IsVisible && ScanState is PriceScanState.Succeeded or PriceScanState.Failed) _timer.Start();
    }

    internal void Dismiss()
    {
        _timer.Stop();
        // Resetting to Idle keeps a hidden overlay from reporting a finished scan.
        _edges.SetState(PriceScanState.Idle);
        _quote = null;
        _price.Text = "";
        if (IsVisible) Hide();
    }

    void PlaceOnMonitor()
    {
        var handle = new WindowInteropHelper(this).Handle;
        // The first move puts the window on the target monitor so GetDpiForWindow reports that
        // monitor's DPI; the second call reapplies the exact pixel bounds after the DIP sizes are
        // set.
        Native.SetWindowPos(handle, Native.HWND_TOPMOST, _monitor.X, _monitor.Y, _monitor.Width, _monitor.Height,
            Native.SWP_NOACTIVATE);
        // At 144 DPI this is 0.667, so a 2560-pixel-wide monitor becomes a canvas about 1706.7
        // DIPs wide.
        var dip = DipPerPixel(handle);
        Width = _canvas.Width = _monitor.Width * dip;
        Height = _canvas.Height = _monitor.Height * dip;
        Native.SetWindowPos(handle, Native.HWND_TOPMOST, _monitor.X, _monitor.Y, _monitor.Width, _monitor.Height,
            Native.SWP_NOACTIVATE);
    }

    void PlaceBox()
    {
        var dip = DipPerPixel(new WindowInteropHelper(this).Handle);
        _box.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        var size = _box.DesiredSize;
        // The box starts 24 pixels right of the cursor, converted to DIPs, with an 8-DIP margin;
        // Math.Max keeps the upper bound at least 8 so Clamp cannot throw when the box is wider
        // than the window.
        Canvas.SetLeft(_box, Math.Clamp((_cursor.X - _monitor.X + 24) * dip, 8, Math.Max(8, Width - size.Width - 8)));
        // The box's bottom sits 16 DIPs above the cursor; near the monitor's top it is pushed down
        // to 8.
        Canvas.SetTop(_box, Math.Clamp((_cursor.Y - _monitor.Y) * dip - size.Height - 16, 8, Math.Max(8, Height - size.Height - 8)));
    }

    static double DipPerPixel(IntPtr handle)
    {
        var dpi = Native.GetDpiForWindow(handle);
        // A zero DPI is treated as 96, meaning one DIP per pixel.
        return dpi == 0 ? 1 : 96.0 / dpi;
    }

    static nint HitTest(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        // Other messages return 0 with handled left false, so WPF processes them normally.
        if (message != Native.WM_NCHITTEST) return 0;
        handled = true;
        return Native.HTTRANSPARENT;
    }
}
