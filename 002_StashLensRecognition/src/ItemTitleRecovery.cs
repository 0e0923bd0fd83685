/*
 * Picks one item from OCR readings of a title, and only when independent readings agree on it.
 * Candidate names are normalized and length-filtered, and are kept only when that text maps to a
 * single item id. Each confident reading is ranked against the candidates by edit-distance
 * similarity. Short-name matches also need an icon template score from the image near the item
 * bounds. An item is returned only if every accepted hit names the same id, at least two distinct
 * input identities contributed, and one reading reached confidence .85.
 */
using System.Text.RegularExpressions;
using System.Drawing;
namespace StashLens.Recognition;

public static class ItemTitleRecovery
{
    public static ItemMatch Match(
        IEnumerable<MarketWord> readings,
        IReadOnlyList<ItemQuote> items,
        bool full,
        ItemIconLibrary? icons = null,
        PixelImage? image = null,
        Rectangle itemBounds = default)
    {
        // Text shared by different item ids is dropped, so a match can never point at two items;
        // the minimum length is 8 for full names and 5 for short names.
        var exact = items.Select(i => (Item: i, Text: ItemRecognition.Normalize(full ? i.Name : i.ShortName)))
            .Where(c => c.Text.Length >= (full ? 8 : 5)).GroupBy(c => c.Text)
            .Where(g => g.Select(c => c.Item.Id).Distinct().Count() == 1)
            .Select(g => g.First()).ToArray();
        var hits = new List<(ItemQuote Item, MarketWord Reading)>();
        foreach (var reading in readings.Where(w => w.Confidence >= .75 && w.Confidence <= 1 && !string.IsNullOrWhiteSpace(w.InputIdentity)))
        {
            // '@' is read as the digit zero before normalizing, so the digit comparison below
            // counts it.
            var normalized = ItemRecognition.Normalize(reading.Text.Replace('@', '0'));
            if (normalized.Length < (full ? 8 : 5)) continue;
            // A candidate must carry exactly the reading's digit sequence. A prefix or suffix
            // relation that is not an exact match excludes it, so a truncated or extended title is
            // not accepted.
            var ranked = exact
                .Where(c => Regex.Replace(c.Text,"[^0-9]","") == Regex.Replace(normalized, "[^0-9]", ""))
                .Where(c => c.Text == normalized || (!normalized.StartsWith(c.Text) &&
                    !c.Text.StartsWith(normalized) && !normalized.EndsWith(c.Text) && !c.Text.EndsWith(normalized)))
                .Select(c => new { c.Item, c.Text, Score = Similarity(normalized, c.Text) })
                .OrderByDescending(c => c.Score).Take(2).ToArray();
            // In full mode a leader below .90, or one within .08 of the runner-up, is rejected;
            // for example, scores .95 and .90 differ by .05 and are dropped.
            if (ranked.Length == 0 || ranked[0].Score < (full ? .90 : .85)) continue;
            if (ranked.Length > 1 && ranked[0].Score - ranked[1].Score < (full ? .08 : .12)) continue;
            if (!full)
            {
                if (icons is null || image is null || itemBounds.IsEmpty) continue;
                var template = icons.Templates.FirstOrDefault(t => t.Id == ranked[0].Item.Id);
                if (template is null) continue;
                var iconScore = 0.0;
                // Tries offsets from -2 to 1 on both axes with the box grown by two pixels, and
                // keeps the best score among rectangles that lie inside the image.
                for (var dx = -2; dx <= 1; dx++) for (var dy = -2; dy <= 1; dy++)
                {
                    var candidate = new Rectangle(itemBounds.X+dx, itemBounds.Y+dy, itemBounds.Width+2, itemBounds.Height+2);
                    if (candidate.Left>=0 && candidate.Top>=0 && candidate.Right<=image.Width && candidate.Bottom<=image.Height)
                        iconScore = Math.Max(iconScore, ItemIconLibrary.Score(template, image, candidate, false));
                }
                if (iconScore < .90) continue;
            }
            hits.Add((ranked[0].Item, reading));
        }
        var ids = hits.Select(h => h.Item.Id).Distinct().ToArray();
        if (ids.Length != 1) return new(null, full ? "Title remains ambiguous" : "Title remains ambiguous", Rectangle.Empty);
        var selected = hits.Where(h => h.Item.Id == ids[0]).ToArray();
        if (selected.Select(h => h.Reading.InputIdentity).Distinct().Count() < 2 ||
            !selected.Any(h => h.Reading.Confidence >= .85))
            return new(null, "Title needs another confident native reading", Rectangle.Empty);
        return new(selected[0].Item, full
            ? "Two native inspection titles with unique fuzzy match and verified numeric text"
            : "Native label recovery corroborated by the item image", selected[0].Reading.Bounds);
    }
    private static double Similarity(string first, string second)
    {
        // Gives 0 when the lengths differ by more than 2 or the edit distance exceeds 2. Otherwise
        // it gives 1 minus the distance over the longer length, so one substitution in eight
        // characters scores .875.
        if (Math.Abs(first.Length - second.Length) > 2) return 0;
        // Two rolling rows of the Levenshtein table are used; the swap leaves the newest row in
        // previous, which is why the result is read from there.
        var previous = Enumerable.Range(0, second.Length + 1).ToArray();
        var current = new int[second.Length + 1];
        for (var i = 1; i <= first.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= second.Length; j++)
                current[j] = Math.Min(Math.Min(previous[j] + 1, current[j - 1] + 1),
                    previous[j - 1] + (first[i - 1] == second[j - 1] ? 0 : 1));
            (previous, current) = (current, previous);
        }
        if (previous[^1] > 2) return 0;
        return 1 - previous[^1] / (double)Math.Max(first.Length, second.Length);
    }
}
