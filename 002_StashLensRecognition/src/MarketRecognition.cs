/*
 * Turns OCR words from a market screenshot into ammunition offers. Lines groups each input's words
 * into rows and splits them at wide gaps. Titles trims each segment to where a registry name or
 * calibre begins, looks it up by normalized name, and clusters reads of the same on-screen title
 * from different inputs. Recognize makes one offer per cluster: it sets a vertical band from row
 * spacing, reads PURCHASE/LOCKED rows to the right, and assigns an item only when two distinct
 * inputs agree confidently. Rank bands purchasable offers by penetration within each calibre, and
 * TitleRegions returns padded title rectangles, some inferred from controls.
 */
using System.Drawing;
using System.Text.RegularExpressions;

namespace StashLens.Recognition;

public static class MarketRecognition
{
    /// <summary>
    /// Uppercases, maps '×' to X, drops an MM that follows a digit, then strips everything but A-Z
    /// and 0-9. For example, "7.62x54mmR" becomes "7.62X54R" and then "762X54R", so spacing,
    /// punctuation and the mm suffix never affect a lookup.
    /// </summary>
    public static string Normalize(string text) =>
        Regex.Replace(Regex.Replace(text.ToUpperInvariant().Replace('×', 'X'),
            @"(?<=\d)\s*MM(?=\b|R\b)", ""), "[^A-Z0-9]", "");

    /// <summary>
    /// Yields the keys an item can be matched under. A .300 Blackout item also matches with the
    /// word Blackout left out, so ".300 Blackout X" is found as ".300 X" too.
    /// </summary>
    private static IEnumerable<string> Names(VerifiedAmmoItem item)
    {
        yield return Normalize(item.FullName);
        if (item.Calibre == ".300 Blackout" &&
            item.FullName.StartsWith(".300 Blackout ", StringComparison.OrdinalIgnoreCase))
            yield return Normalize(".300 " + item.FullName[".300 Blackout ".Length..]);
    }

    /// <summary>
    /// Matches text that starts like a calibre. That is either a digit run with dots or commas
    /// followed by x, ×, or /, or a dot followed by two or three digits. The letters O, Q, D, I, L,
    /// S, B and Z are accepted wherever a digit is expected.
    /// </summary>
    public static bool LooksLikeCalibre(string text) =>
        Regex.IsMatch(text, @"^\s*(?:[0-9OoQqDdIiLlSsBbZz][0-9OoQqDdIiLlSsBbZz.,]*\s*[xX×/]|\.\s*[0-9OoQqDdIiLlSsBbZz]{2,3}(?=\s|[A-Za-z]|$))");

    /// <summary>
    /// One read of a title by one input. Input is the first word's input identity, and Parts is
    /// kept only when the read is a single word.
    /// </summary>
    private sealed record Title(Rectangle Bounds, string Text, VerifiedAmmoItem? Item, string Input, bool Confident,
        double Confidence, string Scope, IReadOnlyList<MarketPiece>? Parts);

    /// <summary>
    /// Two reads count as independent only when their input identity sets share nothing. Each set
    /// comes from Parts, or from the single Input when there are no parts.
    /// </summary>
    private static bool Distinct(Title a, Title b) =>
        !(a.Parts?.Select(p => p.InputIdentity) ?? new[] { a.Input }).ToHashSet(StringComparer.Ordinal)
            .Overlaps(b.Parts?.Select(p => p.InputIdentity) ?? new[] { b.Input });

    /// <summary>
    /// Returns clusters of reads that share a screen position, ordered top to bottom and then left
    /// to right.
    /// </summary>
    private static List<List<Title>> Titles(IEnumerable<MarketWord> words, IReadOnlyList<VerifiedAmmoItem> items, Size size, double minimumConfidence)
    {
        // A normalized name shared by several items maps to all of them, which later leaves the
        // read without a single candidate.
        var itemsByName = items.SelectMany(i => Names(i).Select(n => (name: n, item: i)))
            .GroupBy(x => x.name).ToDictionary(g => g.Key, g => g.Select(x => x.item).DistinctBy(i => i.ItemId).ToArray());
        // First-word and remaining-words keys, used to find where a title starts inside a longer
        // line.
        var prefixes = items.Select(i => Normalize(i.FullName.Split(' ')[0])).ToHashSet(StringComparer.Ordinal);
        var bodies = items.Select(i => Normalize(string.Join(" ", i.FullName.Split(' ').Skip(1)))).Where(s => s.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
        var result = new List<List<Title>>();
        foreach (var line in Lines(words, size))
        {
            // Looks for the start in three stages. First comes the earliest run of one to three
            // words that forms a name prefix. Next comes a calibre-like word whose following words
            // form a name body. Last comes any calibre-like word.
            int start = -1;
            for (int i = 0; i < line.Length && start < 0; i++)
                for (int n = 1; n <= 3 && i + n <= line.Length; n++)
                    if (prefixes.Contains(Normalize(string.Join(" ", line.Skip(i).Take(n).Select(w => w.Text))))) { start = i; break; }
            if (start < 0)
                for (int i = 0; i < line.Length; i++)
                    if (LooksLikeCalibre(line[i].Text) && bodies.Contains(Normalize(string.Join(" ", string.Join(" ", line.Skip(i).Select(w => w.Text)).Split(' ').Skip(1))))) { start = i; break; }
            // FindIndex gives -1 when nothing matches, and that keeps the whole line below.
            if (start < 0) start = Array.FindIndex(line, w => LooksLikeCalibre(w.Text));
            // Leading words are cut off only when the full line is not already a known name. For
            // example, with words "Ammo 5.45x39mm PS" and a prefix key "545X39", start is 1 and
            // the segment begins at "5.45x39mm".
            MarketWord[] segment = start > 0 && !itemsByName.ContainsKey(Normalize(string.Join(" ", line.Select(w => w.Text)))) ? line[start..] : line;
            string text = string.Join(" ", segment.Select(w => w.Text));
            string normalized = Normalize(text);
            itemsByName.TryGetValue(normalized, out var candidates);
            // A line that names only non-ballistic items is dropped.
            if (candidates is { Length: > 0 } && candidates.All(i => !Ballistic(i))) continue;
            // These calibre patterns are skipped only when the text matched no registry name.
            if (candidates is null && Regex.IsMatch(text, @"^\s*(?:26\s*[xX×]\s*75|40\s*[xX×]\s*46|40\s*mm|20\s*[xX×]\s*1)(?:\s*mm)?\b", RegexOptions.IgnoreCase)) continue;
            if (candidates is null && !LooksLikeCalibre(text)) continue;
            // An item is proposed only when exactly one ballistic item has this name. Ambiguous
            // names keep the read but leave Item null.
            var candidate = candidates is { Length: 1 } && Ballistic(candidates[0]) ? candidates[0] : null;
            // The weakest word sets the read's confidence. The confident threshold never drops
            // below .8, even when a lower minimum is passed.
            double confidence = segment.Min(w => w.Confidence);
            var title = new Title(Union(segment.Select(w => w.Bounds)), text, candidate, segment[0].InputIdentity,
                double.IsFinite(confidence) && confidence >= Math.Max(.8, minimumConfidence), confidence, segment[0].Scope, segment.Length == 1 ? segment[0].Parts : null);
            // Lines are produced per input, so this cluster gathers reads of one title from
            // different inputs.
            var group = result.FirstOrDefault(g => SameTitle(g[0].Bounds, title.Bounds));
            if (group is null) result.Add([title]); else group.Add(title);
        }
        // Left edges of clusters that show some sign of being a title.
        var columns = result.Where(g => g.Any(t => t.Item is not null || prefixes.Contains(Normalize(t.Text.Split(' ')[0])) || bodies.Contains(Normalize(string.Join(" ", t.Text.Split(' ').Skip(1)))))).Select(g => g[0].Bounds).ToArray();
        // Kept clusters either have that sign or are left-aligned, within three heights, with a
        // cluster that does.
        return result.Where(g => g.Any(t => t.Item is not null || prefixes.Contains(Normalize(t.Text.Split(' ')[0])) || bodies.Contains(Normalize(string.Join(" ", t.Text.Split(' ').Skip(1))))) || columns.Any(b => Math.Abs(b.Left - g[0].Bounds.Left) <= Math.Max(b.Height, g[0].Bounds.Height) * 3)).OrderBy(g => g[0].Bounds.Y).ThenBy(g => g[0].Bounds.X).ToList();
    }

    /// <summary>
    /// Returns up to 40 padded title rectangles. It combines matched titles, aligned header lines,
    /// and rectangles guessed from PURCHASE/LOCKED controls.
    /// </summary>
    public static IReadOnlyList<Rectangle> TitleRegions(IEnumerable<MarketWord> words, IEnumerable<VerifiedAmmoItem> registry, Size size)
    {
        var observations = words.ToArray();
        var anchors = Titles(observations, registry.Where(i => !i.IsPack).ToArray(), size, .8)
            .Select(g => Union(g.Select(t => t.Bounds))).ToList();
        // Lines starting with a dot or digit that line up with a known title within two heights
        // are treated as extra titles.
        var headers = Lines(observations, size).Where(l =>
            Regex.IsMatch(l[0].Text, @"^[.0-9]") &&
            anchors.Any(a => Math.Abs(a.Left - l[0].Bounds.Left) <= Math.Max(a.Height, l[0].Bounds.Height) * 2))
            .Select(l => Union(l.Select(w => w.Bounds))).ToArray();
        foreach (var header in headers)
            if (!anchors.Any(a => SameTitle(a, header))) anchors.Add(header);
        if (anchors.Count > 0)
        {
            var controls = Lines(observations, size).Where(l =>
            {
                return Normalize(string.Join(" ", l.Select(w => w.Text))) is "PURCHASE" or "LOCKED";
            }).Select(l => Union(l.Select(w => w.Bounds))).ToArray();
            // Middle element of the sorted heights, which is the upper middle for an even count.
            int[] heights = [.. anchors.Select(a => a.Height).Order()];
            double height = heights[heights.Length / 2];
            // Pairs each control with the vertically nearest title lying fully to its left. An
            // empty Rectangle with width 0 means no such title, and that pair is filtered out.
            var relative = controls.Select(c => new { c, title = anchors.Where(a => a.Right < c.Left)
                .OrderBy(a => Math.Abs(a.Top + a.Height / 2.0 - c.Top - c.Height / 2.0)).FirstOrDefault() })
                .Where(x => x.title.Width > 0 && Math.Abs(x.c.Top + x.c.Height / 2.0 - x.title.Top - x.title.Height / 2.0) < height * 3)
                .Select(x => x.c.Top + x.c.Height / 2.0 - x.title.Top - x.title.Height / 2.0).Order().ToArray();
            if (relative.Length > 0)
            {
                // Example: with a median control-to-title offset of 20 and a height of 24, a
                // control centred at 720 gives top = 720 - 20 - 12 = 688. The guessed title spans
                // 688 to 712, centred at 700.
                double offset = relative[relative.Length / 2];
                int left = anchors.Select(a => a.Left).Order().ToArray()[anchors.Count / 2];
                int right = Math.Min(size.Width, anchors.Max(a => a.Right) + (int)(height * 2));
                foreach (var control in controls)
                {
                    int top = (int)Math.Round(control.Top + control.Height / 2.0 - offset - height / 2.0);
                    Rectangle guess = Rectangle.FromLTRB(left, Math.Max(0, top), right, Math.Min(size.Height, top + (int)height));
                    if (guess.Height > 0 && !anchors.Any(a => SameTitle(a, guess))) anchors.Add(guess);
                }
            }
        }
        // Widens each box to the right by at least 40 px or four heights, clamps it to the image,
        // and keeps the 40 topmost.
        return anchors.OrderBy(b => b.Top)
            .Select(b => Rectangle.FromLTRB(Math.Max(0, b.Left - 4), Math.Max(0, b.Top - 1), Math.Min(size.Width, b.Right + Math.Max(40, b.Height * 4)), Math.Min(size.Height, b.Bottom + 1))).Take(40)
            .ToArray();
    }

    /// <summary>
    /// Produces one offer per title cluster, then ranks them. Cancellation is checked before work
    /// starts and once per cluster.
    /// </summary>
    public static IReadOnlyList<MarketOffer> Recognize(IEnumerable<MarketWord> words, IEnumerable<VerifiedAmmoItem> registry,
        Size imageSize, double minimumConfidence = .8, CancellationToken cancellation = default, PixelImage? image = null)
    {
        cancellation.ThrowIfCancellationRequested();
        var observations = words.ToArray();
        var items = registry.Where(i => !i.IsPack).ToArray();
        var rows = Lines(observations, imageSize).ToArray();
        var titles = Titles(observations, items, imageSize, minimumConfidence);
        var offers = new List<MarketOffer>();
        foreach (var title in titles)
        {
            cancellation.ThrowIfCancellationRequested();
            // Page-scoped reads define the title box when there are any.
            var pageTitles = title.Where(c => c.Scope == "page").ToArray();
            var bounds = Union((pageTitles.Length > 0 ? pageTitles : [.. title]).Select(c => c.Bounds));
            var proposed = title.Where(c => c.Item is not null).Select(c => c.Item!).DistinctBy(i => i.ItemId).ToArray();
            VerifiedAmmoItem? item = proposed.Length == 1 ? proposed[0] : null;
            // When there is no single item, the ItemId test and the Item null test cannot both
            // pass, so exact is empty.
            var exact = title.Where(c => c.Item?.ItemId == item?.ItemId && c.Item is not null && c.Confident &&
                !string.IsNullOrWhiteSpace(c.Input)).DistinctBy(c => c.Input).ToArray();
            // A read with no item whose text extends one of the item's names suggests a longer,
            // different title.
            bool conflict = item is not null && title.Any(c => c.Item is null && Names(item).Any(n =>
                Normalize(c.Text).StartsWith(n, StringComparison.Ordinal) && Normalize(c.Text).Length > n.Length));
            // Needs two confident exact reads from different inputs with disjoint identities, and
            // no suffix conflict.
            bool corroborated = item is not null && exact.Any(a => exact.Any(b => a.Input != b.Input && Distinct(a, b))) && !conflict;
            Rectangle[] columns = [.. titles.Where(g => Math.Abs(g[0].Bounds.Left - bounds.Left) < bounds.Height * 3).Select(g => g[0].Bounds).OrderBy(b => b.Top)];
            // Controls anywhere in the image to the right of the title feed the row-step estimate.
            var rowsInBlock = rows.Where(l => l[0].Bounds.Left > bounds.Right + bounds.Height &&
                Normalize(string.Join(" ", l.Select(w => w.Text))) is ("PURCHASE" or "LOCKED")).ToArray();
            double step = MarketRowGeometry.EstimateStep(columns,
                rowsInBlock.Select(l => Union(l.Select(w => w.Bounds))), bounds.Height);
            // Top of the next aligned title below this one. If there is none, it falls back to one
            // step down.
            double nextTitle = columns.Where(b => b.Top > bounds.Top + bounds.Height).Select(b => (double)b.Top)
                .DefaultIfEmpty(bounds.Top + step).Min();
            // Example: with a top of 400, a step of 100 and the next title at 510, the band runs
            // from 377 to min(510, 500) - 23 = 477.
            int top = Math.Max(0, (int)Math.Round(bounds.Top - step * .23));
            int bottom = Math.Min(imageSize.Height, (int)Math.Round(Math.Min(nextTitle, bounds.Top + step) - step * .23));
            var offerRows = rows.Where(l => l[0].Bounds.Left > bounds.Right + bounds.Height &&
                l.Average(w => w.Bounds.Top + w.Bounds.Height / 2.0) >= top &&
                l.Average(w => w.Bounds.Top + w.Bounds.Height / 2.0) < bottom)
                .Select(l => (text: Normalize(string.Join(" ", l.Select(w => w.Text))), input: l[0].InputIdentity,
                    confident: l.All(w => double.IsFinite(w.Confidence) && w.Confidence >= Math.Max(.8, minimumConfidence)),
                    bounds: Union(l.Select(w => w.Bounds)))).ToArray();
            MarketAvailability availability;
            // LOCKED anywhere in the band overrides any PURCHASE.
            if (offerRows.Any(s => s.text == "LOCKED"))
                availability = MarketAvailability.Locked;
            else
            {
                var confidentPurchases = offerRows.Where(s => s.text == "PURCHASE" && s.confident).Select(s => s.input)
                    .Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.Ordinal).Count();
                // PURCHASE must be read confidently by two different inputs, and a single read
                // leaves availability Unconfirmed.
                availability = confidentPurchases >= 2
                    ? MarketAvailability.PurchaseVisible
                    : MarketAvailability.Unconfirmed;
            }
            // Extends half a step past the rightmost control, or to the image edge when there are
            // no controls. It is then clamped to at least the title's right edge.
            int priceRight = rowsInBlock.Length > 0 ? (int)Math.Round(rowsInBlock.Max(l => l.Max(w => w.Bounds.Right)) + step * .5) : imageSize.Width;
            int priceLeft = Math.Max(0, (int)Math.Round(columns.Min(b => b.Left) - step * 1.1));
            priceRight = Math.Clamp(priceRight, bounds.Right, imageSize.Width);
            // Pixel refinement runs only when the supplied image matches the OCR coordinate space.
            if (image is not null && image.Width == imageSize.Width && image.Height == imageSize.Height)
            {
                top = MarketRowGeometry.FindDivider(image, priceLeft, priceRight, top, (int)(step * .14));
                bottom = MarketRowGeometry.FindDivider(image, priceLeft, priceRight, bottom, (int)(step * .14));
            }
            // Always includes the title box, even when the refined band is smaller.
            var source = Rectangle.FromLTRB(priceLeft, Math.Min(top, bounds.Top), priceRight, Math.Max(bounds.Bottom, bottom));
            string reason = corroborated ? "Complete calibre/name confirmed by two distinct native OCR inputs; availability is screenshot-only"
                : proposed.Length > 1 ? "CHECK: competing canonical full names were read in this row"
                : conflict ? "CHECK: unresolved title suffix conflicts with the proposed identity"
                : $"CHECK: {exact.Length} confident exact native title reads; two are required";
            // The item is attached only when corroborated. Band and Best are placeholders here
            // until Rank replaces them.
            offers.Add(new MarketOffer(source, title[0].Text, corroborated ? item : null, availability,
                MarketBand.Check, false, reason,
                [.. title.Select(c => new MarketObservation(c.Text, c.Confidence, c.Input, c.Scope, c.Item?.ItemId, c.Parts))], bounds));
        }
        return Rank(offers);
    }

    /// <summary>
    /// Bands offers by penetration, separately for each calibre. Output keeps the input order.
    /// </summary>
    public static IReadOnlyList<MarketOffer> Rank(IEnumerable<MarketOffer> input)
    {
        // Every offer starts as Check, not best. Only ballistic, purchasable offers with an item
        // are changed below.
        var offers = input.Select(o => o with { Band = MarketBand.Check, Best = false }).ToArray();
        foreach (var group in offers.Select((o, i) => (o, i)).Where(x => x.o.Item is not null && Ballistic(x.o.Item) &&
                     x.o.Availability == MarketAvailability.PurchaseVisible).GroupBy(x => x.o.Item!.Calibre, StringComparer.Ordinal))
        {
            var values = group.Select(x => x.o.Item!.Penetration).Distinct().Order().ToArray();
            foreach (var entry in group)
            {
                // Penetration values are deduplicated and sorted ascending, so equal values share
                // a band. For example, 20, 30, 30, 45 give Low, Middle, Middle, High. A calibre
                // with one distinct value gets High because that test comes first.
                int rank = Array.IndexOf(values, entry.o.Item!.Penetration);
                var band = rank == values.Length - 1 ? MarketBand.High : rank == 0 ? MarketBand.Low : MarketBand.Middle;
                // Writes back by original index so the order is kept.
                offers[entry.i] = entry.o with { Band = band, Best = rank == values.Length - 1 };
            }
        }
        return offers;
    }

    private static bool Ballistic(VerifiedAmmoItem i) =>
        !i.IsPack && !NonBallisticItems.IsExcluded(new(i.Code, i.Calibre, i.Penetration, false, false, null, null, false, i.PenetrationApplicable));

    /// <summary>
    /// Example: with heights 20 and 24, the two centres must be within 15.6 px and the left edges
    /// within 48 px.
    /// </summary>
    private static bool SameTitle(Rectangle a, Rectangle b) =>
        Math.Abs(a.Top + a.Height / 2.0 - b.Top - b.Height / 2.0) < Math.Max(a.Height, b.Height) * .65
        && Math.Abs(a.Left - b.Left) < Math.Max(a.Height, b.Height) * 2;

    /// <summary>
    /// Aggregate without a seed throws on an empty sequence, so every caller must pass at least one
    /// rectangle.
    /// </summary>
    private static Rectangle Union(IEnumerable<Rectangle> rectangles) => rectangles.Aggregate(Rectangle.Union);

    /// <summary>
    /// Yields word segments for each input and scope. The words must lie inside the image, have a
    /// positive size, and contain non-blank text.
    /// </summary>
    private static IEnumerable<MarketWord[]> Lines(IEnumerable<MarketWord> words, Size size)
    {
        foreach (var group in words.Where(w => w.Bounds is { Width: > 0, Height: > 0 } && w.Bounds.Left >= 0 &&
                 w.Bounds.Top >= 0 && w.Bounds.Right <= size.Width && w.Bounds.Bottom <= size.Height &&
                 !string.IsNullOrWhiteSpace(w.Text)).GroupBy(w => (w.InputIdentity, w.Scope)))
        {
            var rows = new List<List<MarketWord>>();
            // Words go in order of vertical centre. Each joins the first row whose average centre
            // is within half of the larger of its height and the row's average height.
            foreach (var word in group.OrderBy(w => w.Bounds.Top + w.Bounds.Height / 2.0))
            {
                var row = rows.FirstOrDefault(r => Math.Abs(r.Average(w => w.Bounds.Top + w.Bounds.Height / 2.0) -
                    (word.Bounds.Top + word.Bounds.Height / 2.0)) < Math.Max(word.Bounds.Height, r.Average(w => w.Bounds.Height)) * .5);
                if (row is null) rows.Add([word]); else row.Add(word);
            }
            foreach (var row in rows)
            {
                var segment = new List<MarketWord>();
                foreach (var word in row.OrderBy(w => w.Bounds.Left))
                {
                    // A gap wider than max(20, 2.5 × the taller height) starts a new segment. For
                    // example, at height 16 the limit is 40, so a 50 px gap splits the row.
                    if (segment.Count > 0 && word.Bounds.Left - segment[^1].Bounds.Right >
                        Math.Max(20, Math.Max(word.Bounds.Height, segment[^1].Bounds.Height) * 2.5))
                    { yield return segment.ToArray(); segment.Clear(); }
                    segment.Add(word);
                }
                if (segment.Count > 0) yield return segment.ToArray();
            }
        }
    }
}
