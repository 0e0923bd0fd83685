/*
 * Groups OCR observations into tooltip title lines, each with the word boxes that belong to it,
 * and then decides whether a damaged title can be recovered as one catalogue item. Bundle produces
 * the reads that HasReadableTooltip, HasWordExtensionConflict and Match all consume. Match keeps a
 * candidate only after its confidence, spelling, digit, token, anchor and conflict checks pass. It
 * names an item only when two hits for that item come from different inputs with overlapping title
 * bounds and no hit points to another item. LetterDistance supplies the bounded edit distance used
 * to rank candidates.
 */
using System.Drawing;
using System.Text.RegularExpressions;

namespace StashLens.Recognition;

public static class TooltipNameRecovery
{
    /// <summary>
    /// Each "item-tooltip" observation opens a new read, and later "item-tooltip-word" observations
    /// attach to it only if they share its input identity and intersect its bounds. Words seen
    /// before the first line, and any other scopes, are dropped.
    /// </summary>
    public static IReadOnlyList<TooltipNativeRead> Bundle(IEnumerable<MarketWord> observations)
    {
        var reads = new List<TooltipNativeRead>();
        MarketWord? line = null;
        var words = new List<MarketWord>();
        foreach (var o in observations)
        {
            if (o.Scope == "item-tooltip")
            {
                // ToArray snapshots the words, because the same list is cleared and reused for the
                // next line.
                if (line != null) reads.Add(new(line, words.ToArray()));
                line = o; words.Clear();
            }
            else if (line != null && o.Scope == "item-tooltip-word" && o.InputIdentity == line.InputIdentity && line.Bounds.IntersectsWith(o.Bounds)) words.Add(o);
        }
        // Flushes the last open line, which no following title would otherwise close.
        if (line != null) reads.Add(new(line, words.ToArray()));
        return reads;
    }
    /// <summary>
    /// The word-count test comes before Average, so Average is never called on an empty word list.
    /// </summary>
    public static bool HasReadableTooltip(IReadOnlyList<TooltipNativeRead> reads) =>
        reads.Any(r => ItemRecognition.Normalize(r.Line.Text).Length >= 8 && r.Words.Count >= 2 && r.Words.Average(w => w.Confidence) >= 0.6);

    // Full-tooltip recovery's aligned word segmentation can beat the item index's shorter
    // name while the full line is still unreadable.  A long confident expected-name variant
    // or expected-name prefix/suffix word inside that apparently shorter line contradicts
    // it; do not force-fit too few words into that name.  The bounded recovery path still
    // owns a genuinely degraded but complete two-word title.
    public static bool HasWordExtensionConflict(ItemQuote item, IReadOnlyList<TooltipNativeRead> reads)
    {
        if (reads.Count == 0) return false;
        var full = ItemRecognition.Normalize(item.Name);
        var fullWords = ItemNameIndex.Tokens(item.Name);
        // The expected set holds the full-name tokens plus the normalized short name, so
        // extensions of the short name are also caught.
        var expected = new HashSet<string>(fullWords, StringComparer.Ordinal) { ItemRecognition.Normalize(item.ShortName) };
        return reads.Any(r => ItemRecognition.Normalize(r.Line.Text) != full && r.Words.Any(w =>
        {
            var text = ItemRecognition.Normalize(w.Text);
            // For example, if an expected token is "abc", a confident word "abcd" or "xabc"
            // conflicts, but "abc" itself or a word that is a name token does not. Two-letter
            // tokens count only when they mix a letter and a digit.
            return w.Confidence >= .85 && !fullWords.Contains(text) && expected.Any(t => (t.Length >= 3 || t.Length == 2 && t.Any(char.IsLetter) && t.Any(char.IsDigit)) && text.Length > t.Length && (text.StartsWith(t, StringComparison.Ordinal) || text.EndsWith(t, StringComparison.Ordinal)));
        }));
    }

    // A scaled tooltip deletes internal glyphs, breaking normal prefix/consonant recovery
    // ("Lichtheart of C" for Light-heart Core).  Token counts and digits remain independent
    // evidence, and the candidate must also own an adjacent tooltip header/requirement word.
    public static ItemMatch Match(IReadOnlyList<TooltipNativeRead> reads, IReadOnlyList<ItemQuote> items, ItemNameIndex? index = null)
    {
        index ??= new(items);
        // The candidates' items must come from this catalogue, so an index built over a different
        // list reference is refused.
        if (!ReferenceEquals(index.Items, items)) throw new ArgumentException("Item name index belongs to another catalogue", nameof(index));
        // Take(2) stops counting as soon as two distinct non-blank inputs are found.
        if (reads.Select(r => r.Line.InputIdentity).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().Take(2).Count() < 2)
            return new(null, "Another distinct native tooltip input is required", Rectangle.Empty);
        var hits = new List<(ItemQuote Item, TooltipNativeRead Read)>();
        foreach (var read in reads)
        {
            if (string.IsNullOrWhiteSpace(read.Line.InputIdentity) || read.Words.Count == 0 || read.Words.Any(w => w.Confidence is < 0 or > 1)) continue;
            if (read.Words.Average(w => w.Confidence) < .8 || read.Words.Any(w => w.InputIdentity != read.Line.InputIdentity || !read.Line.Bounds.IntersectsWith(w.Bounds))) continue;
            var text = ItemRecognition.Normalize(read.Line.Text);
            var digits = new string(text.Where(char.IsDigit).ToArray());
            // The normalized words must rebuild the normalized line exactly, which rules out lines
            // whose words were split or merged differently.
            if (string.Concat(read.Words.Select(w => ItemRecognition.Normalize(w.Text))) != text || text.Length < 12) continue;
            var tokens = Regex.Split(read.Line.Text, @"\s+").Select(ItemRecognition.Normalize).Where(t => t.Length > 0).ToArray();
            // Candidates must have the same digits and token count, a length within 2, and an edit
            // distance of at most 2. Score is 1 − distance / longer length.
            var candidates = index.RecoveryNames
                .Where(c => Math.Abs(c.Name.Length - text.Length) <= 2 && c.Digits == digits && c.Tokens.Length == tokens.Length)
                .Select(c => (c.Item, c.Name, c.Tokens, Distance: LetterDistance(text, c.Name))).Where(c => c.Distance <= 2)
                .Select(c => (c.Item, c.Name, c.Tokens, Score: 1.0 - (double)c.Distance / Math.Max(text.Length, c.Name.Length))).OrderByDescending(c => c.Score).Take(2).ToArray();
            // With 12 characters, distance 2 scores .833 and fails the .88 floor, so distance 2
            // needs at least 17 characters (.882). A runner-up within .05 makes the read
            // ambiguous.
            if (candidates.Length == 0 || candidates[0].Score < .88 || candidates.Length > 1 && candidates[0].Score - candidates[1].Score < .05) continue;
            var best = candidates[0];
            // Never synthesise a containing/extension string from one damaged window.
            if (text != best.Name && (text.StartsWith(best.Name, StringComparison.Ordinal) || best.Name.StartsWith(text, StringComparison.Ordinal) || text.EndsWith(best.Name, StringComparison.Ordinal))) continue;
            // The token-count filter guarantees that best.Tokens[i] exists for every index here.
            if (tokens.Where((t, i) => new string(t.Where(char.IsDigit).ToArray()) != new string(best.Tokens[i].Where(char.IsDigit).ToArray())).Any()) continue;
            if (tokens.Where((t, i) => t != best.Tokens[i] && (t.StartsWith(best.Tokens[i], StringComparison.Ordinal) || best.Tokens[i].StartsWith(t, StringComparison.Ordinal) || t.EndsWith(best.Tokens[i], StringComparison.Ordinal))).Any()) continue;
            if (!HasAnchor(read, best.Item, index)) continue;
            if (FullTooltipRecognition.HasConflict(best.Item, reads, items)) continue;
            // Rejects the candidate if any read spells a different item's full name exactly and
            // that item is anchored in it.
            if (reads.Any(r => index.FullNames.TryGetValue(ItemRecognition.Normalize(r.Line.Text), out var conflicting) && conflicting.Id != best.Item.Id && HasAnchor(r, conflicting, index))) continue;
            hits.Add((best.Item, read));
        }
        // Any second distinct item makes the result a disagreement. Otherwise a hit counts only if
        // another hit for the same item comes from a different input with intersecting title
        // bounds. The first confirmed hit supplies the returned bounds.
        return hits.Select(h => h.Item.Id).Distinct().Take(2).Count() > 1 ? new(null, "Native tooltip interpretations disagree about the item variant", Rectangle.Empty)
            : hits.Where(a => hits.Any(b => a.Item.Id == b.Item.Id && a.Read.Line.InputIdentity != b.Read.Line.InputIdentity && a.Read.Line.Bounds.IntersectsWith(b.Read.Line.Bounds))).GroupBy(h => h.Item.Id).ToArray() is { Length: 1 } groups
                ? new(groups[0].First().Item, "Two complete native tooltip titles with bounded letter recovery and confident identity words", groups[0].First().Read.Line.Bounds) : new(null, "Full tooltip spelling or variant remains unconfirmed", Rectangle.Empty);
    }
    // Real title words must be confident inside their own input and overlap its title line.
    static bool HasAnchor(TooltipNativeRead read, ItemQuote item, ItemNameIndex index)
    {
        var words = read.Words.Where(w => w.Confidence >= .85 && w.InputIdentity == read.Line.InputIdentity && read.Line.Bounds.IntersectsWith(w.Bounds)).Select(w => ItemRecognition.Normalize(w.Text)).ToHashSet(StringComparer.Ordinal);
        var identity = ItemNameIndex.Tokens(item.Name);
        var anchors = words.Where(identity.Contains).ToHashSet(StringComparer.Ordinal);
        var shortName = ItemRecognition.Normalize(item.ShortName);
        // An anchor qualifies in one of three ways: the short name maps back to this item in the
        // index, a token of at least 5 letters occurs in exactly one word set, or two or more
        // anchors together fit exactly one word set.
        return anchors.Contains(shortName) && index.Names.TryGetValue(shortName, out var owner) && owner.Item.Id == item.Id
            || anchors.Any(t => t.Length >= 5 && index.WordSets.Count(c => c.Words.Contains(t)) == 1)
            || anchors.Count >= 2 && index.WordSets.Count(c => anchors.IsSubsetOf(c.Words)) == 1;
    }

    /// <summary>
    /// Two-row Levenshtein distance. Any result above 2 is reported as 3, which is enough for
    /// callers that only accept 0 to 2.
    /// </summary>
    static int LetterDistance(string a, string b)
    {
        var prev = Enumerable.Range(0, b.Length + 1).ToArray();
        var cur = new int[b.Length + 1];
        for (var i = 1; i <= a.Length; i++)
        {
            cur[0] = i; var rowMin = i;
            for (var j = 1; j <= b.Length; j++)
            {
                cur[j] = Math.Min(Math.Min(prev[j] + 1, cur[j - 1] + 1), prev[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
                rowMin = Math.Min(rowMin, cur[j]);
            }
            // The row minimum never decreases from one row to the next, so once it passes 2 the
            // final distance must too. The swap reuses both arrays.
            if (rowMin > 2) return 3; (prev, cur) = (cur, prev);
        }
        // After the last swap, prev holds the final row. An empty a returns b.Length.
        return prev[b.Length];
    }
}
