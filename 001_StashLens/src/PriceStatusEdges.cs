using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using StashLens.Models;
using StashLens.Recognition;

namespace StashLens;

/// <summary>
/// Coloured edges around a price readout that show the scan state: moving or fading while a
/// scan is busy, solid green on success, solid red on failure, none when idle.
/// </summary>
internal sealed class PriceStatusEdges : Border
{
    static readonly SolidColorBrush Busy = Frozen(77, 163, 255), Waiting = Frozen(224, 176, 64),
        Success = Frozen(60, 200, 100), Failure = Frozen(229, 72, 60);
    static readonly SolidColorBrush Purple = Frozen(176, 108, 255), Green = Frozen(76, 196, 106),
        Orange = Frozen(240, 160, 48), Red = Frozen(229, 83, 75), Grey = Frozen(138, 138, 138);

    ItemOverlayAnimation _motion;
    Action? _stop;

    internal PriceStatusEdges(UIElement child)
    {
        Child = child;
        BorderThickness = new(2);
        BorderBrush = StatusBrush;
    }

    internal PriceScanState State { get; private set; }

    /// <summary>The solid colour of the current state; one shared instance per state.</summary>
    internal Brush StatusBrush => State switch
    {
        PriceScanState.Scanning => Busy,
        PriceScanState.Waiting => Waiting,
        PriceScanState.Succeeded => Success,
        PriceScanState.Failed => Failure,
        _ => Brushes.Transparent
    };

    internal bool IsAnimating => _stop is not null;

    /// <summary>The colour of a price's value band; one shared instance per band, so every
    /// display paints a band with the same brush.</summary>
    internal static Brush ValueBrush(ItemValueBand band) => band switch
    {
        ItemValueBand.VeryHigh => Purple,
        ItemValueBand.High => Green,
        ItemValueBand.Medium => Orange,
        ItemValueBand.Low => Red,
        _ => Grey
    };

    internal void SetState(PriceScanState state)
    {
        State = state;
        Refresh();
    }

    internal void SetMotion(ItemOverlayAnimation motion)
    {
        _motion = motion;
        Refresh();
    }

    void Refresh()
    {
        _stop?.Invoke();
        _stop = null;
        BorderBrush = StatusBrush;
        // Only busy states move; finished and idle edges stay still.
        if (State is not (PriceScanState.Scanning or PriceScanState.Waiting) || _motion == ItemOverlayAnimation.None) return;
        var color = ((SolidColorBrush)StatusBrush).Color;
        if (_motion == ItemOverlayAnimation.Fade)
        {
            var brush = new SolidColorBrush(color);
            brush.BeginAnimation(Brush.OpacityProperty, new DoubleAnimation(1, 0.35, TimeSpan.FromSeconds(0.9))
                { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
            BorderBrush = brush;
            _stop = () => brush.BeginAnimation(Brush.OpacityProperty, null);
            return;
        }
        // Smooth: a bright band of the state colour sweeps round the edges.
        var turn = new RotateTransform(0, 0.5, 0.5);
        var faint = Color.FromArgb(50, color.R, color.G, color.B);
        BorderBrush = new LinearGradientBrush(new GradientStopCollection
            { new(faint, 0), new(color, 0.5), new(faint, 1) }, 0) { RelativeTransform = turn };
        turn.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.6))
            { RepeatBehavior = RepeatBehavior.Forever });
        _stop = () => turn.BeginAnimation(RotateTransform.AngleProperty, null);
    }

    static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
