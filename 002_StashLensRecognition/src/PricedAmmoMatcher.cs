using System.Drawing;
using StashLens.Models;

namespace StashLens.Recognition;

/// <summary>
/// Decides cells that show a trader price label. The icon body is matched against the masked
/// references of the trusted items; in a batch the read stack price must also fit the matched
/// round at the one buy-back rate that the screen's cells share.
/// </summary>
internal sealed class PricedAmmoMatcher
{
    private readonly MaskedIconMatcher _matcher;
    private readonly VerifiedAmmoItem[] _items;

    public PricedAmmoMatcher(IReadOnlyList<MaskedIconReference> references, IEnumerable<VerifiedAmmoItem> trustedItems)
    {
        _matcher = new MaskedIconMatcher(references);
        // Packs have no masked body; left in, they would spoil the calibre coverage of their code.
        _items = trustedItems.Where(item => !item.IsPack).ToArray();
    }

    public IReadOnlyDictionary<Rectangle, SlotResult> RecognizeCells(
        PixelImage image,
        IReadOnlyList<Rectangle> cells,
        TraderPriceDigits priceDigits,
        TraderSellPriceTable traderPrices,
        IReadOnlyList<AmmoEntry> entries,
        int threshold,
        CancellationToken cancellation,
        IEnumerable<AmmoPreference>? preferences = null,
        ILabelReader? priceRetry = null)
    {
        var results = new Dictionary<Rectangle, SlotResult>();
        var identified = new List<(Rectangle Bounds, VerifiedAmmoItem Item, MaskedIconMatch Match, TraderStackPrice Price)>();
        foreach (var bounds in cells)
        {
            cancellation.ThrowIfCancellationRequested();
            // Cells without a price label are left to the caption path.
            if (TraderPriceLabel.Find(image.Crop(bounds)) is not { } label) continue;
            if (priceDigits.Read(label, priceRetry, cancellation) is not { } price)
            {
                results[bounds] = Unknown(bounds, "Trader price: amount or quantity unreadable");
                continue;
            }
            // Only rounds that some buy-back rate prices at exactly this stack stay candidates.
            var candidates = _items.Where(item => traderPrices.Rates.Any(rate => traderPrices.Matches(item.ItemId, price, rate))).ToArray();
            if (Identify(label.Tile, candidates, MaskedIconMatcher.MinimumScore, MaskedIconMatcher.MinimumCalibreMargin, cancellation) is not { } match)
            {
                results[bounds] = Unknown(bounds, $"Trader price {price.Rubles}/{price.Quantity}: no single verified image fits");
                continue;
            }
            identified.Add((bounds, match.Item, match.Match, price));
        }
        // One trader screen shows one buy-back rate: the rate that fits the most cells wins, and
        // a cell priced at any other rate stays unknown.
        int rate = traderPrices.Rates.OrderByDescending(r => identified.Count(c => traderPrices.Matches(c.Item.ItemId, c.Price, r))).FirstOrDefault();
        foreach (var cell in identified)
            results[cell.Bounds] = traderPrices.Matches(cell.Item.ItemId, cell.Price, rate)
                ? Decide(cell.Bounds, cell.Item, cell.Match, entries, threshold, preferences,
                    $"Trader price {cell.Price.Rubles}/{cell.Price.Quantity} at rate {rate}% + masked body")
                : Unknown(cell.Bounds, $"Trader price {cell.Price.Rubles}/{cell.Price.Quantity} disagrees with the screen's rate {rate}%");
        return results;
    }

    /// <summary>
    /// Without a readable price only a near-exact body match over every calibre of its code decides.
    /// </summary>
    public SlotResult Recognize(TraderPriceLabel label, Rectangle bounds, IReadOnlyList<AmmoEntry> entries, int threshold,
        CancellationToken cancellation)
        => Identify(label.Tile, _items, MaskedIconMatcher.NearExactMinimumScore, MaskedIconMatcher.NearExactMinimumMargin, cancellation) is { } match
            ? Decide(bounds, match.Item, match.Match, entries, threshold, null, "Trader price label + near-exact masked body")
            : Unknown(bounds, "Trader price: no near-exact verified image");

    public static SlotResult Unknown(Rectangle bounds, string reason)
        => new(bounds, AmmoDecision.Unknown, null, null, null, 0, false, reason, [], []);

    /// <summary>
    /// Matches the tile against every code of the candidates. The best code must also lead every
    /// other code by the margin that separates calibres inside one code.
    /// </summary>
    private (VerifiedAmmoItem Item, MaskedIconMatch Match)? Identify(PixelImage tile, IEnumerable<VerifiedAmmoItem> candidates,
        double minimumScore, double minimumMargin, CancellationToken cancellation)
    {
        var matches = candidates.Select(item => AmmoCatalog.Normalize(item.Code)).Distinct(StringComparer.Ordinal)
            .Select(code => _matcher.Match(tile, code, _items, cancellation)).OfType<MaskedIconMatch>()
            .OrderByDescending(match => match.Score).ToArray();
        if (matches.Length == 0) return null;
        var best = matches[0];
        double margin = Math.Min(best.Margin, best.Score - (matches.Length > 1 ? matches[1].Score : 0));
        if (!best.CompleteCalibreCoverage || best.Score < minimumScore || margin < minimumMargin) return null;
        var item = candidates.FirstOrDefault(i => i.ItemId == best.ItemId);
        return item is null ? null : (item, best);
    }

    private static SlotResult Decide(Rectangle bounds, VerifiedAmmoItem item, MaskedIconMatch match, IReadOnlyList<AmmoEntry> entries,
        int threshold, IEnumerable<AmmoPreference>? preferences, string reason)
    {
        var entry = entries.FirstOrDefault(e => e.Calibre == item.Calibre && AmmoCatalog.Normalize(e.Code) == AmmoCatalog.Normalize(item.Code));
        if (entry is null) return Unknown(bounds, reason + "; round not in the catalogue");
        var decision = AmmoPreferenceRules.Resolve(entry.Code, entry.Calibre, preferences) switch
        {
            AmmoPreferenceMode.Whitelist => AmmoDecision.Keep,
            AmmoPreferenceMode.Blacklist => AmmoDecision.Sell,
            _ => entry.Penetration >= threshold ? AmmoDecision.Keep : AmmoDecision.Sell
        };
        return new SlotResult(bounds, decision, entry.Code, entry.Calibre, entry.Penetration, match.Score, false, reason,
            [], [new Candidate(entry.Code, entry.Calibre, 0, match.Score, match.Score, true)], true, match);
    }
}
