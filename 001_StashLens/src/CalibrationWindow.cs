using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using StashLens.Models;
using StashLens.Services;
using Image = System.Windows.Controls.Image;
using Shape = System.Windows.Shapes.Rectangle;

namespace StashLens;

/// <summary>
/// Manual scan regions: shows a captured monitor and lets the user drag a rectangle across each
/// ammo-box grid. Regions are in capture pixels and belong to the capture's monitor.
/// </summary>
internal sealed class CalibrationWindow : Window
{
    readonly Canvas _canvas;
    readonly ScreenCapture _capture;
    readonly int _cellSize;
    readonly TextBlock _summary = new() { FontSize = 14, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>The regions drawn for this monitor; replaces the monitor's saved set when accepted.</summary>
    internal List<ScanRegion> Regions { get; } = [];
    internal bool Accepted { get; private set; }

    internal CalibrationWindow(ScreenCapture capture, int cellSize, IEnumerable<ScanRegion> existing)
    {
        _capture = capture;
        _cellSize = Math.Max(1, cellSize);
        Title = AppBranding.DisplayName + " — calibrate scan regions";
        Width = 1180; Height = 830;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        AppTheme.Apply(this);
        var root = new DockPanel { Margin = new(12) };
        var bar = new DockPanel { Margin = new(0, 0, 0, 10) };
        DockPanel.SetDock(bar, Dock.Top); root.Children.Add(bar);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(buttons, Dock.Right); bar.Children.Add(buttons);
        var clear = new Button { Content = "Clear", MinWidth = 90, Margin = new(8, 0, 0, 0) };
        var save = new Button { Content = "Save regions", IsDefault = true, MinWidth = 110, Margin = new(8, 0, 0, 0) };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 90, Margin = new(8, 0, 0, 0) };
        buttons.Children.Add(clear); buttons.Children.Add(save); buttons.Children.Add(cancel);
        bar.Children.Add(_summary);
        // The canvas uses the capture's pixel size, so mouse positions on it are capture pixels.
        _canvas = new Canvas { Width = capture.Image.Width, Height = capture.Image.Height, ClipToBounds = true, Cursor = Cursors.Cross };
        _canvas.Children.Add(new Image { Source = capture.AsBitmapImage(), Width = capture.Image.Width, Height = capture.Image.Height });
        root.Children.Add(new Viewbox { Child = _canvas, Stretch = Stretch.Uniform });
        Content = root;
        foreach (var region in existing.Where(r => r.MonitorDevice == capture.MonitorDevice)) Add(region.X, region.Y, region.Width, region.Height);
        Describe();

        Point start = default;
        Shape? dragging = null;
        _canvas.MouseLeftButtonDown += (_, e) =>
        {
            start = e.GetPosition(_canvas);
            dragging = new Shape { Stroke = Brushes.Orange, StrokeThickness = 2, StrokeDashArray = [4, 2] };
            Canvas.SetLeft(dragging, start.X); Canvas.SetTop(dragging, start.Y);
            _canvas.Children.Add(dragging);
            _canvas.CaptureMouse();
        };
        _canvas.MouseMove += (_, e) =>
        {
            if (dragging is null) return;
            var now = e.GetPosition(_canvas);
            Canvas.SetLeft(dragging, Math.Min(start.X, now.X)); Canvas.SetTop(dragging, Math.Min(start.Y, now.Y));
            dragging.Width = Math.Abs(now.X - start.X); dragging.Height = Math.Abs(now.Y - start.Y);
        };
        _canvas.MouseLeftButtonUp += (_, e) =>
        {
            if (dragging is null) return;
            _canvas.ReleaseMouseCapture();
            _canvas.Children.Remove(dragging);
            dragging = null;
            var end = e.GetPosition(_canvas);
            int Clamp(double value, int limit) => (int)Math.Round(Math.Clamp(value, 0, limit));
            int x = Clamp(Math.Min(start.X, end.X), capture.Image.Width), y = Clamp(Math.Min(start.Y, end.Y), capture.Image.Height);
            int right = Clamp(Math.Max(start.X, end.X), capture.Image.Width), bottom = Clamp(Math.Max(start.Y, end.Y), capture.Image.Height);
            // The scanner tiles whole cells only, so a selection smaller than one cell is dropped.
            if (right - x >= _cellSize && bottom - y >= _cellSize) Add(x, y, right - x, bottom - y);
            Describe();
        };
        clear.Click += (_, _) =>
        {
            Regions.Clear();
            foreach (var shape in _canvas.Children.OfType<Shape>().ToArray()) _canvas.Children.Remove(shape);
            Describe();
        };
        save.Click += (_, _) => { Accepted = true; DialogResult = true; };
    }

    void Add(int x, int y, int width, int height)
    {
        Regions.Add(new ScanRegion { MonitorDevice = _capture.MonitorDevice, X = x, Y = y, Width = width, Height = height });
        var shape = new Shape { Width = width, Height = height, Stroke = Brushes.LimeGreen, StrokeThickness = 2,
            Fill = new SolidColorBrush(Color.FromArgb(35, 50, 205, 50)) };
        Canvas.SetLeft(shape, x); Canvas.SetTop(shape, y);
        _canvas.Children.Add(shape);
    }

    void Describe() => _summary.Text = $"Drag across each ammo-box grid, keeping the title bar outside. " +
        $"{Regions.Count} region(s) · {Regions.Sum(r => (r.Width / _cellSize) * (r.Height / _cellSize))} cells of {_cellSize} px";
}
