/*
 * Shows a frameless, always-on-top reminder for a trader reset, or a test reminder, on a given
 * monitor, and closes itself after a short delay. The constructor builds three text lines inside a
 * bordered panel, then wires window events. When the native window is created, Win32 extended
 * styles keep it from taking focus, keep it off the taskbar and let clicks pass through. Once the
 * window is loaded and rendered, it moves to the monitor's top-right corner using the window's
 * DPI. The expiry timer starts only after the window is loaded and visible, and stops when the
 * window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;
using StashLens.Services;

namespace StashLens;

/// <summary>Frameless reset banner. Show-only: never activates the game and is click-through.</summary>
internal sealed class TraderResetToast : Window
{
    /// <summary>
    /// A DispatcherTimer ticks on the thread that owns this window, so its Tick handler can call
    /// Close directly.
    /// </summary>
    private readonly DispatcherTimer _expiry = new(DispatcherPriority.Normal);

    /// <param name="monitor">The targeted monitor; positioned in its top-right corner.</param>
    internal TraderResetToast(System.Drawing.Rectangle monitor, string trader, bool test = false, int seconds = 4)
    {
        Width = 320;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // WPF allows transparency only when WindowStyle is None, which is why WindowStyle is set
        // on the line above.
        AllowsTransparency = true;
        ShowInTaskbar = false;
        // Keeps Show from taking focus away from whatever window is active.
        ShowActivated = false;
        Topmost = true;
        IsHitTestVisible = false;
        AppTheme.Apply(this);
        // Lets the area outside the border show through, so only the border's nearly opaque fill
        // (alpha 240) is painted.
        Background = Brushes.Transparent;

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = test ? "TEST REMINDER" : "TRADER RESET",
            FontSize = 26,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(205, 221, 196))
        });
        stack.Children.Add(new TextBlock
        {
            Text = trader,
            FontSize = 22,
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0)
        });
        stack.Children.Add(new TextBlock
        {
            Text = test ? "This is how reset reminders appear." : "Restock countdown finished.",
            FontSize = 15,
            Foreground = new SolidColorBrush(Color.FromRgb(181, 192, 180)),
            Margin = new Thickness(0, 6, 0, 0)
        });

        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(240, 23, 30, 25)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(132, 149, 119)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(18, 12, 18, 14),
            Child = stack
        };
        Content = border;

        SourceInitialized += delegate
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            Native.SetExtendedStyle(hwnd, new IntPtr(
                Native.GetExtendedStyle(hwnd).ToInt64() |
                Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW |
                // Transparent ensures real mouse passthrough (not just same-
                // position WM_NCHITTEST); IsHitTestVisible covers WPF's own input path.
                Native.WS_EX_TRANSPARENT | Native.WS_EX_LAYERED));
            // Initial position in physical pixels, 8 px inside the monitor's top-left corner;
            // SWP_NOSIZE keeps the WPF-computed size, and MoveTopRight later moves the window.
            Native.SetWindowPos(hwnd, Native.HWND_TOPMOST,
                monitor.Left + 8, monitor.Top + 8, 0, 0,
                Native.SWP_NOACTIVATE | Native.SWP_NOSIZE);
        };
        void MoveTopRight()
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // Converts WPF's device-independent width to physical pixels: at 144 DPI the scale is
            // 1.5, so a 320-wide window becomes 480 px.
            var scale = Native.GetDpiForWindow(hwnd) / 96d;
            var width = (int)Math.Ceiling(ActualWidth * scale);
            // On a 0–1920 monitor with a 480 px window, X = 1920 − 480 − 20 = 1420; the Math.Max
            // keeps the window at least 8 px from the left edge on a narrow monitor.
            Native.SetWindowPos(hwnd, Native.HWND_TOPMOST,
                Math.Max(monitor.Left + 8, monitor.Right - width - 20), monitor.Top + 20, 0, 0,
                Native.SWP_NOACTIVATE | Native.SWP_NOSIZE);
        }

        // Do not arm expiry until shown.
        Loaded += delegate { Dispatcher.BeginInvoke(new Action(() =>
        {
            // The callback runs later at Loaded priority, so a window hidden before then neither
            // moves nor starts its countdown.
            if (!IsVisible) return;
            MoveTopRight();
            _expiry.Start();
        }), DispatcherPriority.Loaded); };
        // Repositions again after the first render, when ActualWidth reflects the final
        // size-to-content layout.
        ContentRendered += delegate { MoveTopRight(); };
        // Clamped to 1–30 seconds, so 0 gives 1 second and 60 gives 30.
        _expiry.Interval = TimeSpan.FromSeconds(Math.Clamp(seconds, 1, 30));
        _expiry.Tick += delegate { Close(); };
        // Stopping the timer keeps a later Tick from calling Close on a window that is already
        // closed.
        Closed += delegate { _expiry.Stop(); };
    }
}
