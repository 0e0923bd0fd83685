/*
 * Resolves which catalogue item the OCR readings name, and returns no item when the evidence is
 * weak or conflicting. Match joins each input identity's words into rows and whole clusters and
 * looks the clusters up by normalized name. It keeps an item only when two identities read it at
 * overlapping spots with no rival item there, then chooses by inspection mode or by cursor
 * distance. MatchImageEvidence confirms an image-matched candidate only with two overlapping name
 * readings from different identities and no conflicting overlapping text.
 */
using System.Drawing;
using System.Text.RegularExpressions;

namespace StashLens.Recognition;

/// <summary>
/// Item is null and Bounds empty whenever no price should be shown; Reason explains the outcome.
/// </summary>
public sealed record ItemMatch(ItemQuote? Item, string Reason, Rectangle Bounds);

/// <summary>
/// Conservative identity resolver. A cursor may choose among multiple visible names, but a
/// price is never returned for an empty/ambiguous frame or when image/name evidence conflicts.
/// </summary>
public static class ItemRecognition
{
    /// <summary>
    /// Maps '@' to '0', upper-cases and drops everything outside A-Z and 0-9, so "ak-74 n" becomes
    /// "AK74N".
    /// </summary>
    public static string Normalize(string text) => Regex.Replace(
        text.Replace('@', '0').ToUpperInvariant(), "[^A-Z0-9]", "");

    public static ItemMatch MatchImageEvidence(IEnumerable<MarketWord> observations,
        IReadOnlyList<ItemQuote> items, ItemQuote candidate, double score, double margin)
    {
        // A weak image score, or one barely ahead of the next, fails before any text is read.
        if (score < 0.90 || margin < 0.02)
            return new(null, "Image evidence is not sufficiently distinct", Rectangle.Empty);
        MarketWord[] words = observations.Where(w => !string.IsNullOrWhiteSpace(w.InputIdentity)).ToArray();
        string full = ItemRecognition.Normalize(candidate.Name), shortName = ItemRecognition.Normalize(candidate.ShortName);
        var hits = new List<MarketWord>();
        foreach (MarketWord w in words)
        {
            string text = Normalize(w.Text);
            bool inspection = w.Scope == "item-tooltip";
            bool native = text == (inspection ? full : shortName);
            // A truncated short-name reading counts only when it fits exactly one catalogue item.
            bool alias = !inspection && !text.Any(char.IsDigit) && IsTruncationOf(text, shortName) &&
                items.Count(i => IsTruncationOf(text, Normalize(i.ShortName))) == 1;
            // Tooltip words must equal the full name at confidence 0.45 or more; other words must
            // equal the short name, or be a unique truncation of it, at 0.85 or more.
            if ((native && w.Confidence >= (inspection ? 0.45 : 0.85)) || (alias && w.Confidence >= 0.85)) hits.Add(w);
        }
        // A hit confirms only if no overlapping reading extends the full or short name or equals
        // another item's name, and a hit from another identity overlaps it; for tooltip hits one
        // of that pair must reach 0.6.
        foreach (MarketWord hit in hits)
            if (!words.Any(w => w.Confidence >= 0.45 && w.Bounds.IntersectsWith(hit.Bounds) &&
                ((Normalize(w.Text).StartsWith(full, StringComparison.Ordinal) && Normalize(w.Text).Length > full.Length) ||
                 (Normalize(w.Text) != Normalize(candidate.Name) &&
                  Normalize(w.Text).StartsWith(shortName, StringComparison.Ordinal) && Normalize(w.Text).Length > shortName.Length) ||
                 (Normalize(w.Text) != full && Normalize(w.Text) != shortName &&
                  items.Any(other => other.Id != candidate.Id &&
                      (Normalize(w.Text) == Normalize(other.Name) || Normalize(w.Text) == Normalize(other.ShortName)))))) &&
                hits.Any(other => other.InputIdentity != hit.InputIdentity && other.Bounds.IntersectsWith(hit.Bounds) &&
                    (hit.Scope != "item-tooltip" || Math.Max(hit.Confidence, other.Confidence) >= 0.6)))
                return new(candidate, "Distinct full-resolution image and two native name readings", hit.Bounds);
        return new(null, "Image and native names do not confirm one identity", Rectangle.Empty);
    }

    public static ItemMatch Match(IEnumerable<MarketWord> observations,
        IReadOnlyList<ItemQuote> items, Point cursor, bool inspection, ItemNameIndex? index = null)
    {
        // An index is accepted only for this same list instance; without one, names are built from
        // items on every call.
        if (index is not null && !ReferenceEquals(index.Items, items))
            throw new ArgumentException("Item name index belongs to another catalogue", nameof(index));
        Dictionary<string, (ItemQuote Item, bool Full)> names = index?.Names ?? ItemNameIndex.BuildNames(items);
        var candidates = new List<(ItemQuote Item, bool Full, Rectangle Bounds, string Key)>();
        // Words with confidence outside 0 to 1 or with no input identity are ignored; each
        // identity is processed separately.
        foreach (var group in observations.Where(w => w.Confidence is >= 0 and <= 1 &&
                     !string.IsNullOrWhiteSpace(w.InputIdentity)).GroupBy(w => w.InputIdentity!))
        {
            var rows = new List<List<MarketWord>>();
            foreach (MarketWord word in group.OrderBy(w => w.Bounds.Top))
            {
                // A word joins the first row whose first word's top is within 40% of the word's
                // height, at least 3 px; a 20 px word allows 8 px.
                var row = rows.FirstOrDefault(r => Math.Abs(r[0].Bounds.Top - word.Bounds.Top)
                    <= Math.Max(3, word.Bounds.Height * .4));
                if (row is null) rows.Add([word]); else row.Add(word);
            }
            foreach (List<MarketWord> rawRow in rows)
            {
                MarketWord[] row = rawRow.OrderBy(w => w.Bounds.Left).ToArray();
                for (int start = 0; start < row.Length; start++)
                {
                    string key = ""; Rectangle b = row[start].Bounds;
                    for (int end = start; end < Math.Min(row.Length, start + 20); end++)
                    {
                        // A span stops at a horizontal gap wider than 2.5 times the span height,
                        // or 22 px if that is larger.
                        if (end > start && row[end].Bounds.Left - row[end - 1].Bounds.Right >
                            Math.Max(22, b.Height * 2.5)) break;
                        key += Normalize(row[end].Text);
                        b = Rectangle.Union(b, row[end].Bounds);
                        // Only whole clusters are looked up: a span with a close word just before
                        // or just after it is skipped, so a fragment of a longer name cannot
                        // match.
                        if (start != 0 && row[start].Bounds.Left - row[start - 1].Bounds.Right <=
                            Math.Max(22, b.Height * 2.5)) continue;
                        if (end != row.Length - 1 &&
                            row[end + 1].Bounds.Left - row[end].Bounds.Right <= Math.Max(22, b.Height * 2.5)) continue;
                        if (row.Skip(start).Take(end - start + 1).All(w => w.Confidence >= .85) &&
                            names.TryGetValue(key, out var entry))
                        {
                            // Keys under three characters count only when every word has a title
                            // scope.
                            if (key.Length < 3 && !row.Skip(start).Take(end - start + 1)
                                .All(w => w.Scope is "item-title" or "item-grid-title")) continue;
                            // Inspection mode keeps only full-name entries, and the listed
                            // interface words never become candidates.
                            if ((!inspection || entry.Full) && !new[] { "AMMO", "TASKS", "OVERALL", "SEARCH",
                                    "SKILLS", "BACK", "TOTAL", "FLEA" }.Contains(key))
                                candidates.Add((entry.Item, entry.Full, b, group.Key));
                        }
                    }
                }
            }
        }
        // A candidate survives only if the same item, read by another identity, is Near it and no
        // other item is; survivors merge per item, keeping the bounds closest to the cursor.
        var available = candidates.Where(c =>
                candidates.Any(other => other.Item.Id == c.Item.Id && other.Key != c.Key && Near(c.Bounds, other.Bounds)) &&
                !candidates.Any(other => other.Item.Id != c.Item.Id && Near(c.Bounds, other.Bounds)))
            .GroupBy(c => c.Item.Id).Select(g => new
        {
            Item = g.First().Item,
            Full = g.Any(c => c.Full),
            Bounds = g.OrderBy(c => Distance(c.Bounds)).First().Bounds
        }).ToArray();
        if (inspection)
        {
            var full = available.Where(c => c.Full).ToArray();
            // Exactly one full name must remain; zero or several gives no item.
            return full.Length == 1 ? new ItemMatch(full[0].Item, "Two exact native inspection-name reads", full[0].Bounds) :
                new ItemMatch(null, full.Length == 0 ? "No complete inspection name confirmed" :
                    "Multiple item names visible; use hover mode or select the item manually", Rectangle.Empty);
        }
        // Hover mode accepts names within max(90, 9 × height) of the cursor, so a 14 px name
        // allows 126 px.
        var hints = available.Where(c => Distance(c.Bounds) <= Math.Max(90, c.Bounds.Height * 9))
            .OrderBy(c => Distance(c.Bounds)).ToArray();
        if (hints.Length == 0) return new(null, "No item name confirmed near cursor. Open its inspection window or search the library.", Rectangle.Empty);
        // When the two nearest names are within 20 px of each other in distance, neither is
        // chosen.
        if (hints.Length > 1 && Math.Abs(Distance(hints[0].Bounds) - Distance(hints[1].Bounds)) < 20)
            return new(null, "Nearby item names are ambiguous; no price selected", Rectangle.Empty);
        return new(hints[0].Item, "Two exact native name reads near cursor", hints[0].Bounds);
        // Distance from the cursor to the nearest point of the rectangle, 0 when the cursor is
        // inside.
        double Distance(Rectangle b) => Math.Sqrt(Math.Pow(Math.Max(0, Math.Max(b.Left - cursor.X, cursor.X - b.Right)), 2) +
            Math.Pow(Math.Max(0, Math.Max(b.Top - cursor.Y, cursor.Y - b.Bottom)), 2));
    }

    /// <summary>
    /// True for overlapping boxes whose tops differ by at most the taller height.
    /// </summary>
    static bool Near(Rectangle a, Rectangle b) =>
        a.IntersectsWith(b) && Math.Abs(a.Top - b.Top) <= Math.Max(a.Height, b.Height);

    /// <summary>
    /// True when key is one or two characters longer than text, text has at least 6 and key at
    /// least 8 characters, key has no digits, and text differs from key's prefix in at most one
    /// place: "ABCXEF" truncates "ABCDEFGH".
    /// </summary>
    static bool IsTruncationOf(string text, string key) =>
        key.Length - text.Length is 1 or 2 && text.Length >= 6 && key.Length >= 8 &&
        !key.Any(char.IsDigit) && key.Take(text.Length).Zip(text, (a, b) => a != b ? 1 : 0).Sum() <= 1;
}
