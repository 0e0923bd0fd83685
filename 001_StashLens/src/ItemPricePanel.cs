/*
 * A movable, always-on-top panel showing the recognised item's price or a status message through a
 * PriceTextView. While unlocked, a single left click drags it and passes its new top-left screen
 * pixels to the moved callback. SetLocked switches click-through and no-activate styles and the
 * drag hint; it runs again at SourceInitialized because the styles need a handle. Place puts the
 * panel inside the work area of the monitor at a given point or under the cursor.
 */
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using StashLens.Models;
using StashLens.Recognition;
using StashLens.Services;

namespace StashLens;

/// <summary>Small, optional item feedback: the recognized tooltip item and its flea-market estimate.</summary>
internal sealed class ItemPricePanel : System.Windows.Window
{
    const long WS_EX_TRANSPARENT = 0x20, WS_EX_NOACTIVATE = 0x08000000, WS_EX_TOOLWINDOW = 0x80;

    readonly TextBlock _heading = new() { FontSize = 14, Foreground = AppTheme.Muted, Margin = new(0, 0, 0, 8) };
    readonly PriceTextView _view;
    /// <summary>
    /// Read by the drag handler and changed only through SetLocked.
    /// </summary>
    bool _locked;
    readonly Action<int, int> _moved;

    internal ItemPricePanel(bool locked, Action<int, int> moved, double backdrop = 0, double textSize = 14)
    {
        _locked = locked;
        _moved = moved;
        // The hint stays until a quote or status message replaces it.
        _view = new(null, "Click an item or open Inspect in Tarkov.", backdrop, textSize, ItemOverlayAnimation.Smooth);
        Title = AppBranding.DisplayName + " — item price panel";
        Width = 248; SizeToContent = System.Windows.SizeToContent.Height;
        MaxHeight = 650; MinHeight = 85;
        WindowStyle = System.Windows.WindowStyle.None; ResizeMode = System.Windows.ResizeMode.NoResize;
        AllowsTransparency = true; Topmost = true; ShowInTaskbar = ShowActivated = false;
        AppTheme.Apply(this);
        Background = System.Windows.Media.Brushes.Transparent;
        var stack = new StackPanel(); stack.Children.Add(_heading); stack.Children.Add(_view);
        var outer = new Border { Background = System.Windows.Media.Brushes.Transparent, Padding = new(2), Child = stack };
        Content = outer;
        outer.MouseLeftButtonDown += (_, e) =>
        {
            // Locked panels and double clicks do not start a drag.
            if (_locked || e.ClickCount != 1) return;
            // DragMove returns only when the button is released, so the rectangle read next is the
            // final position.
            DragMove();
            if (GetWindowRect(new WindowInteropHelper(this).Handle, out var rectangle))
                _moved(rectangle.Left, rectangle.Top);
        };
        // The locked value from the constructor can only set native styles once the handle exists.
        SourceInitialized += (_, _) => SetLocked(_locked);
    }

    internal void Update(string text)
    {
        // Plain messages always show with the Idle state.
        _view.SetMessage(text, PriceScanState.Idle);
    }

    internal void UpdateQuote(ItemQuote item)
    {
        _view.SetQuote(item);
    }

    /// <summary>What the floating readout is doing with no item in front of it.</summary>
    internal void UpdateStatus(string text, PriceScanState state)
    {
        _view.SetMessage(text, state);
    }

    internal void SetAppearance(double backdrop, double textSize, ItemOverlayAnimation motion)
    {
        _view.SetAppearance(backdrop, textSize, motion);
    }

    internal void SetValueThresholds(ItemValueThresholds thresholds)
    {
        _view.SetValueThresholds(thresholds);
    }

    internal void SetLocked(bool locked)
    {
        _locked = locked;
        _heading.Text = locked ? "" : "Drag to move · lock in Settings";
        _heading.Visibility = locked ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        var handle = new WindowInteropHelper(this).Handle;
        // Before the handle exists only the heading changes; the SourceInitialized call applies
        // the styles later.
        if (handle == IntPtr.Zero) return;
        // Tool window is always kept; transparent and no-activate are added when locked so clicks
        // reach the window beneath, and removed when unlocked so the panel can be dragged.
        var style = Native.GetExtendedStyle(handle).ToInt64() | WS_EX_TOOLWINDOW;
        if (locked) style |= WS_EX_TRANSPARENT | WS_EX_NOACTIVATE;
        else style &= ~(WS_EX_TRANSPARENT | WS_EX_NOACTIVATE);
        Native.SetExtendedStyle(handle, new IntPtr(style));
        IsHitTestVisible = !locked;
    }

    /// <summary>
    /// Returns screen pixels, unlike WPF's DIP-based Left and Top.
    /// </summary>
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr window, out WinRect rectangle);

    [StructLayout(LayoutKind.Sequential)]
    struct WinRect { public int Left, Top, Right, Bottom; }

    internal void Place(int? x, int? y)
    {
        var handle = new WindowInteropHelper(this).Handle;
        var cursor = System.Windows.Forms.Cursor.Position;
        // The monitor comes from the given point only when both coordinates are set, otherwise
        // from the cursor.
        var screen = System.Windows.Forms.Screen.FromPoint(x.HasValue && y.HasValue ? new(x.Value, y.Value) : cursor).WorkingArea;
        GetWindowRect(handle, out var r);
        // A missing or tiny rectangle is treated as at least 100 × 85 pixels.
        var width = Math.Max(100, r.Right - r.Left); var height = Math.Max(85, r.Bottom - r.Top);
        // Defaults to 18 pixels from the right edge; a work area ending at 1920 with a 248-pixel
        // window gives x = 1654, and Math.Max keeps Clamp valid when the window is wider than the
        // area.
        var px = Math.Clamp(x ?? (screen.Right - width - 18), screen.Left, Math.Max(screen.Left, screen.Right - width));
        // Defaults to 30 pixels below the work area's top, and is clamped so the bottom edge stays
        // inside.
        var py = Math.Clamp(y ?? (screen.Top + 30), screen.Top, Math.Max(screen.Top, screen.Bottom - height));
        // SWP_NOSIZE makes the zero width and height be ignored.
        Native.SetWindowPos(handle, Native.HWND_TOPMOST, px, py, 0, 0, Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
    }
}
