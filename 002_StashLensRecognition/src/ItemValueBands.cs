/*
 * Sorts item quotes into value bands by displayed price, preferring the 24-hour market price over
 * the trader price. A total at or above PurpleTotal is checked first; otherwise the price per grid
 * slot is compared against the per-slot thresholds from highest to lowest.
 */
using System.Text.Json.Serialization;

namespace StashLens.Recognition;

public sealed record ItemValueThresholds(
    int RedPerSlot,
    int OrangePerSlot,
    int GreenPerSlot,
    int PurpleTotal)
{
    public static ItemValueThresholds Default { get; } = new(0, 5_000, 15_000, 100_000);

    [JsonIgnore]
    public bool IsValid => RedPerSlot >= 0 &&
        OrangePerSlot > RedPerSlot &&
        GreenPerSlot > OrangePerSlot &&
        PurpleTotal > 0;
}

public static class ItemValueBands
{
    public static int? DisplayedPrice(ItemQuote item) => item.Market24h ?? item.TraderRubles;

    public static int? PricePerSlot(ItemQuote item)
    {
        var price = DisplayedPrice(item);
        // The area is at least 1, so a zero size cannot divide by zero; integer division
        // truncates, e.g. 25,001 over 2 slots gives 12,500.
        var area = Math.Max(1, item.Width * item.Height);
        return price is null ? null : price.Value / area;
    }

    public static ItemValueBand Classify(
        ItemQuote item,
        ItemValueThresholds? thresholds = null)
    {
        // Missing or invalid thresholds are replaced as a whole by Default.
        var limits = thresholds?.IsValid == true ? thresholds : ItemValueThresholds.Default;
        var price = DisplayedPrice(item);
        // A null price compares false here and then falls through to Unavailable.
        if (price >= limits.PurpleTotal) return ItemValueBand.VeryHigh;

        var perSlot = PricePerSlot(item);
        if (perSlot is null) return ItemValueBand.Unavailable;
        var value = perSlot.Value;
        return value >= limits.GreenPerSlot ? ItemValueBand.High :
            value >= limits.OrangePerSlot ? ItemValueBand.Medium :
            value >= limits.RedPerSlot ? ItemValueBand.Low :
            ItemValueBand.Neutral;
    }
}
