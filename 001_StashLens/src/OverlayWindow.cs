using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using StashLens.Models;
using StashLens.Recognition;
using StashLens.Services;
using Rectangle = System.Drawing.Rectangle;

namespace StashLens;

/// <summary>
/// Click-through, non-activating, topmost window over the scanned monitor that outlines each
/// scan hit in its decision colour with its caption, price and armour badge.
/// </summary>
internal sealed class OverlayWindow : Window
{
    readonly Rectangle _bounds;
    readonly Canvas _canvas;

    /// <summary><paramref name="bounds"/> is the captured monitor in screen pixels; hit bounds
    /// are pixels within it.</summary>
    internal OverlayWindow(Rectangle bounds, IEnumerable<AmmoHit> hits)
    {
        _bounds = bounds;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = ShowActivated = false;
        Topmost = true;
        IsHitTestVisible = false;
        _canvas = new Canvas { Width = bounds.Width, Height = bounds.Height, IsHitTestVisible = false };
        foreach (var hit in hits) Draw(hit);
        Content = _canvas;
        SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(this).Handle;
            // Layered plus transparent passes every click to the game underneath.
            Native.SetExtendedStyle(handle, new(Native.GetExtendedStyle(handle).ToInt64() |
                Native.WS_EX_LAYERED | Native.WS_EX_TRANSPARENT | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW));
            Place(handle);
            // Moving onto the monitor first makes GetDpiForWindow report that monitor's DPI.
            var dpi = Native.GetDpiForWindow(handle);
            var dip = dpi == 0 ? 1 : 96.0 / dpi;
            _canvas.LayoutTransform = new ScaleTransform(dip, dip);
            Width = bounds.Width * dip;
            Height = bounds.Height * dip;
            // Setting the WPF size can move the native window, so the pixel bounds are applied again.
            Place(handle);
        };
    }

    void Place(nint handle) => Native.SetWindowPos(handle, Native.HWND_TOPMOST, _bounds.X, _bounds.Y,
        _bounds.Width, _bounds.Height, Native.SWP_NOACTIVATE);

    void Draw(AmmoHit hit)
    {
        var color = ScreenshotPreviewWindow.HitColor(hit);
        var outline = new System.Windows.Shapes.Rectangle
        {
            Width = Math.Max(1, hit.Bounds.Width - 4), Height = Math.Max(1, hit.Bounds.Height - 4),
            Stroke = new SolidColorBrush(color), StrokeThickness = HighlightStyle.OutlineThickness,
            Fill = new SolidColorBrush(Color.FromArgb(40, color.R, color.G, color.B))
        };
        Add(outline, hit.Bounds.X + 2, hit.Bounds.Y + 2);
        // Captions stack upwards from the bottom edge of the hit: label, then price.
        var bottom = hit.Bounds.Bottom - 2;
        foreach (var text in new[] { hit.OverlayLabel, hit.PriceLabel })
        {
            if (text is null) continue;
            bottom -= 16;
            Add(new TextBlock { Text = text, FontSize = 11, Foreground = new SolidColorBrush(color), Background = Brushes.Black,
                Padding = new(2, 0, 2, 0) }, hit.Bounds.X + 2, bottom);
        }
        if (hit.ArmorRating is { } rating)
            Add(new TextBlock { Text = rating.Text, FontSize = 9, Foreground = Brushes.Black, Padding = new(1),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(rating.Color)) },
                hit.Bounds.X + 2, hit.Bounds.Y + 2);
    }

    void Add(UIElement element, double x, double y)
    {
        Canvas.SetLeft(element, x);
        Canvas.SetTop(element, y);
        _canvas.Children.Add(element);
    }
}
