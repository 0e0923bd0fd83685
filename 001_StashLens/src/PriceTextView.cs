/*
 * Builds an item price card from four stacked text lines wrapped in a PriceStatusEdges, whose thin
 * edges show the scan state, while the card's own left border shows the quote's value-band colour.
 * SetQuote and SetMessage switch layouts by showing or collapsing the band, price and details
 * lines and setting the edge state. _quote keeps the shown quote so that new thresholds can
 * re-colour it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using StashLens.Models;
using StashLens.Recognition;

namespace StashLens;

/// <summary>
/// The item price card: value band, name, displayed price and details of one quote, or a status
/// message, inside status edges. The outer border takes the colour of the quote's value band.
/// </summary>
internal sealed class PriceTextView : Border
{
    readonly TextBlock _band = new() { FontWeight = FontWeights.Bold };
    readonly TextBlock _name = new() { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold };
    readonly TextBlock _price = new() { FontWeight = FontWeights.Bold };
    readonly TextBlock _details = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.LightGray };
    ItemQuote? _quote;
    /// <summary>
    /// Default bands apply until SetValueThresholds replaces them, and SetQuote classifies with
    /// whatever is held here at the time of the call.
    /// </summary>
    ItemValueThresholds _thresholds = ItemValueThresholds.Default;

    internal PriceStatusEdges StatusEdges { get; }
    internal PriceScanState ScanState => StatusEdges.State;

    internal PriceTextView(ItemQuote? quote, string message, double backdrop, double textSize, ItemOverlayAnimation motion)
    {
        var lines = new StackPanel { Margin = new(8, 5, 8, 6) };
        foreach (var line in new[] { _band, _name, _price, _details }) lines.Children.Add(line);
        StatusEdges = new(lines);
        Child = StatusEdges;
        // Only the left side has width, so the value colour shows as a 4-unit stripe beside the
        // 2-unit status edges.
        BorderThickness = new(4, 0, 0, 0);
        // StatusEdges must already exist here, because SetAppearance passes the motion on to it.
        SetAppearance(backdrop, textSize, motion);
        if (quote is null) SetMessage(message, PriceScanState.Idle); else SetQuote(quote);
    }

    /// <summary>One sentence explaining what each colour means under these thresholds.</summary>
    internal static string ValueLegend(ItemValueThresholds levels) =>
        $"Colours: purple = {levels.PurpleTotal:N0} ₽ or more in total; green = {levels.GreenPerSlot:N0} ₽ or more per slot; " +
        $"orange = {levels.OrangePerSlot:N0} ₽ or more per slot; " +
        (levels.RedPerSlot > 0 ? $"red = {levels.RedPerSlot:N0} ₽ or more per slot; grey = less." : "red = less.");

    /// <summary>Shows an identified item; recognition succeeded whatever its value band.</summary>
    internal void SetQuote(ItemQuote quote)
    {
        _quote = quote;
        var band = ItemValueBands.Classify(quote, _thresholds);
        var brush = PriceStatusEdges.ValueBrush(band);
        BorderBrush = _band.Foreground = _price.Foreground = brush;
        // Low, and any band not listed here, falls through to the LOW VALUE label.
        _band.Text = band switch
        {
            ItemValueBand.VeryHigh => "TOP VALUE",
            ItemValueBand.High => "HIGH VALUE",
            ItemValueBand.Medium => "MID VALUE",
            ItemValueBand.Unavailable => "NO PRICE",
            _ => "LOW VALUE"
        };
        _name.Text = quote.Name;
        // A null displayed price reads Unavailable; otherwise N0 groups digits by the current
        // culture, e.g. 125000 becomes 125,000 ₽ in an English culture.
        _price.Text = ItemValueBands.DisplayedPrice(quote) is { } price ? $"{price:N0} ₽" : "Unavailable";
        // Empty when there is no per-slot price, so the last line then starts with the footprint.
        var perSlot = ItemValueBands.PricePerSlot(quote) is { } slot ? $"{slot:N0} ₽ per slot · " : "";
        _details.Text = $"24h flea: {quote.MarketText}{(quote.NoFlea ? " (not on flea)" : "")}\nBest trader: {quote.TraderText}\n" +
            $"{perSlot}{quote.Width}×{quote.Height} · dated {quote.Updated:yyyy-MM-dd} · base item only";
        _band.Visibility = _price.Visibility = _details.Visibility = Visibility.Visible;
        // Succeeded even for NO PRICE: the edge reports recognition, while the stripe reports
        // value.
        StatusEdges.SetState(PriceScanState.Succeeded);
    }

    /// <summary>Shows a status line in place of any quote.</summary>
    internal void SetMessage(string text, PriceScanState state)
    {
        // Clearing the quote keeps SetValueThresholds from redrawing an old quote over this
        // message.
        _quote = null;
        BorderBrush = Brushes.Transparent;
        _name.Text = text;
        _band.Visibility = _price.Visibility = _details.Visibility = Visibility.Collapsed;
        StatusEdges.SetState(state);
    }

    /// <summary>Backdrop is the background opacity (0–1); 0 leaves the card see-through.</summary>
    internal void SetAppearance(double backdrop, double textSize, ItemOverlayAnimation motion)
    {
        // A non-finite backdrop counts as 0, which is fully see-through; e.g. 0.5 gives alpha
        // Math.Round(127.5) = 128.
        var alpha = double.IsFinite(backdrop) ? Math.Clamp(backdrop, 0, 1) : 0;
        Background = new SolidColorBrush(Color.FromArgb((byte)Math.Round(alpha * 255), 20, 22, 20));
        // Sizes are kept within 11–24, and a non-finite size falls back to 14; at 14 the band is
        // 11.2, the price 21 and the details 11.9.
        var size = double.IsFinite(textSize) ? Math.Clamp(textSize, 11, 24) : 14;
        _band.FontSize = size * 0.8;
        _name.FontSize = size;
        _price.FontSize = size * 1.5;
        _details.FontSize = size * 0.85;
        StatusEdges.SetMotion(motion);
    }

    /// <summary>Re-colours the shown quote for the user's value bands.</summary>
    internal void SetValueThresholds(ItemValueThresholds thresholds)
    {
        _thresholds = thresholds;
        // With no quote shown, the thresholds are only stored for the next SetQuote.
        if (_quote is not null) SetQuote(_quote);
    }
}
