/*
 * Shows a captured screen image with rectangles layered over it: faint blue outlines for every
 * detected tile, orange boxes for unresolved but plausible ammo, and colored outlines with
 * optional labels for hits. Whether the caller passes a market description decides three things:
 * the header text (otherwise built from the summary counts), whether every hit is drawn or only
 * Keep and Sell hits, and whether OCR samples appear at the bottom. The canvas keeps the capture's
 * pixel size, so tile coordinates map directly, and a Viewbox scales the whole picture to the
 * window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using StashLens.Services;
using StashLens.Models;
using StashLens.Recognition;

namespace StashLens;

/// <summary>Renders the captured screen as a scaled picture with detected tiles outlined.</summary>
public sealed class ScreenshotPreviewWindow : Window
{
    public ScreenshotPreviewWindow(ScreenCapture capture, ScanSummary summary, string? marketDescription = null)
    {
        Title = AppBranding.DisplayName + " — Screenshot recognition preview";
        Width = 1180;
        Height = 830;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;
        AppTheme.Apply(this);

        var root = new DockPanel();
        var info = new TextBlock
        {
            Text = marketDescription
                ?? $"{summary.Scanned} slots · {summary.Keep} KEEP · {summary.Sell} SELL · " +
                   $"{summary.Uncertain} uncertain ammo · {summary.NonAmmo} other items · {summary.Empty} empty. " +
                   $"Green = KEEP; red = SELL when enabled.",
            Margin = new Thickness(14),
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap
        };
        // Docked before the canvas is added, because the DockPanel gives its last child whatever
        // space is left.
        DockPanel.SetDock(info, Dock.Top);
        root.Children.Add(info);

        // Sized to the image's own pixel dimensions so that tile and hit rectangles, which are in
        // image coordinates, line up without any conversion; ClipToBounds trims anything drawn
        // past the image edges.
        var canvas = new Canvas { Width = capture.Image.Width, Height = capture.Image.Height, ClipToBounds = true };
        canvas.Children.Add(new Image { Source = capture.AsBitmapImage(), Width = capture.Image.Width, Height = capture.Image.Height, IsHitTestVisible = false });
        foreach (var tile in summary.Tiles ?? [])
        {
            // Matches a result to a tile by value equality of the rectangles, scanning all results
            // for each tile; a tile with no match, or a summary with no results, gets the
            // unclassified tooltip.
            var result = summary.Results?.FirstOrDefault(r => r.Bounds == tile);
            var rect = new System.Windows.Shapes.Rectangle
            {
                Width = Math.Max(1, tile.Width - 2), Height = Math.Max(1, tile.Height - 2),
                Stroke = new SolidColorBrush(Color.FromArgb(100, 95, 185, 255)),
                StrokeThickness = 0.5, Fill = Brushes.Transparent,
                ToolTip = result is null ? "Detected inventory slot (unclassified)" : RecognitionDiagnostics.Describe(result)
            };
            // Inset by 1 px on every side: a 64 px tile at X=100 gets a 62 px rectangle at X=101,
            // and Math.Max keeps the outline at least 1 px for tiles 2 px or smaller.
            Canvas.SetLeft(rect, tile.X + 1); Canvas.SetTop(rect, tile.Y + 1);
            canvas.Children.Add(rect);
        }
        // Flags only results left Unknown that are still plausible ammo and not empty; they are
        // inset by 2 px so they sit inside the tile outline.
        foreach (var uncertain in (summary.Results ?? []).Where(r => r.Decision == AmmoDecision.Unknown && r.PlausibleAmmo && !r.Empty))
        {
            var rect = new System.Windows.Shapes.Rectangle
            {
                Width = uncertain.Bounds.Width - 4, Height = uncertain.Bounds.Height - 4,
                Stroke = new SolidColorBrush(Color.FromRgb(255, 166, 40)), StrokeThickness = 1.5,
                Fill = new SolidColorBrush(Color.FromArgb(25, 255, 166, 40)),
                ToolTip = RecognitionDiagnostics.Describe(uncertain)
            };
            Canvas.SetLeft(rect, uncertain.Bounds.X + 2); Canvas.SetTop(rect, uncertain.Bounds.Y + 2);
            canvas.Children.Add(rect);
        }
        // With a market description every hit is drawn; without one, only Keep and Sell hits are
        // drawn.
        foreach (var hit in summary.Hits.Where(h => marketDescription is not null || h.Decision is AmmoDecision.Keep or AmmoDecision.Sell))
        {
            // The fill reuses the outline's RGB at alpha 40 of 255, so it is a faint tint of the
            // same color.
            var color = HitColor(hit);
            var outline = new System.Windows.Shapes.Rectangle
            {
                Width = hit.Bounds.Width - 4, Height = hit.Bounds.Height - 4,
                Stroke = new SolidColorBrush(color), StrokeThickness = 1.5,
                Fill = new SolidColorBrush(Color.FromArgb(40, color.R, color.G, color.B)),
                ToolTip = $"{hit.Name} · {hit.PenInfo} · match score {hit.Confidence:F3}"
            };
            Canvas.SetLeft(outline, hit.Bounds.X + 2);
            Canvas.SetTop(outline, hit.Bounds.Y + 2);
            canvas.Children.Add(outline);

            if (hit.OverlayLabel is {} overlayLabel)
            {
                var label = new TextBlock
                {
                    Text = overlayLabel,
                    FontSize = 12,
                    Foreground = new SolidColorBrush(color),
                    Background = Brushes.Black,
                    Padding = new Thickness(2)
                };
                Canvas.SetLeft(label, hit.Bounds.X + 2);
                // Placed 20 px above the tile's bottom edge; the armor badge below sits 15 px
                // above it, and because it is added later it draws on top where the two overlap.
                Canvas.SetTop(label, hit.Bounds.Bottom - 20);
                canvas.Children.Add(label);
            }

            if (hit.ArmorRating is { } rating)
            {
                var label = new TextBlock
                {
                    Text = rating.Text,
                    FontSize = 8,
                    Foreground = Brushes.Black,
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(rating.Color)),
                    Padding = new Thickness(1),
                    ToolTip = rating.Description
                };
                Canvas.SetLeft(label, hit.Bounds.X + 2);
                Canvas.SetTop(label, hit.Bounds.Bottom - 15);
                canvas.Children.Add(label);
            }
        }
        // Joins at most the first five OCR samples with " ; ". In market mode the block is
        // Collapsed, so it takes up no space.
        var diagnostics = new TextBlock
        {
            Text = "OCR samples: " + string.Join(" ; ", (summary.OcrSamples ?? []).Take(5)),
            Foreground = Brushes.LightGray,
            FontSize = 10,
            Margin = new Thickness(10, 3, 10, 8),
            Visibility = marketDescription is null ? Visibility.Visible : Visibility.Collapsed,
            TextWrapping = TextWrapping.Wrap
        };
        DockPanel.SetDock(diagnostics, Dock.Bottom);
        root.Children.Add(diagnostics);
        // Added last, so it fills the area between the top header and the bottom diagnostics;
        // Uniform stretch keeps the image's aspect ratio.
        root.Children.Add(new Viewbox { Child = canvas, Stretch = Stretch.Uniform, Margin = new Thickness(10) });
        Content = root;
    }

    /// <summary>
    /// Muted takes priority over the decision, so a muted Keep hit is gray; any decision other than
    /// Keep or Sell is orange.
    /// </summary>
    internal static Color HitColor(AmmoHit hit) => hit.Muted ? Colors.Gray : (hit.Decision switch
    {
        AmmoDecision.Keep => Colors.LimeGreen,
        AmmoDecision.Sell => Colors.Tomato,
        _ => Colors.Orange
    });
}
