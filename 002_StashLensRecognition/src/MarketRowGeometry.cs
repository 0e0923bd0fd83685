using System.Drawing;
using System.Text.RegularExpressions;

namespace StashLens.Recognition;

/// <summary>Pure row-step and separator location (no live capture).</summary>
public static class MarketRowGeometry
{
    public static double EstimateStep(
        IEnumerable<Rectangle> titles, IEnumerable<Rectangle> controls, double glyphHeight)
    {
        double? Median(IEnumerable<double> centres)
        {
            var deduplicated = new List<double>();
            foreach (var value in centres.Order())
            {
                // Centres closer than 0.75 glyph heights are treated as the same row read twice,
                // so only the first of such a cluster counts.
                if (deduplicated.Count == 0 || value - deduplicated[^1] > glyphHeight * .75)
                    deduplicated.Add(value);
            }
            var steps = deduplicated.Zip(deduplicated.Skip(1), (a, b) => b - a)
                .Where(d => d >= glyphHeight * 2 && d <= glyphHeight * 10).Order().ToArray();
            // For an even count this takes the lower middle value: steps 30, 31, 33, 35 give 31.
            return steps.Length == 0 ? null : steps[(steps.Length - 1) / 2];
        }
        // Control boxes are tried first, then titles. If neither gives a usable step, the result
        // is 5 glyph heights.
        return Median(controls.Select(b => b.Top + b.Height / 2.0))
            ?? Median(titles.Select(b => b.Top + b.Height / 2.0))
            ?? glyphHeight * 5;
    }

    public static int FindDivider(
        PixelImage image, int left, int right, int estimate, int radius)
    {
        double Mean(int y)
        {
            double sum = 0; int count = 0;
            // Stays 2 px inside each edge and takes about 96 samples whatever the width. A 480 px
            // span uses a stride of 5.
            for (int x = Math.Max(0, left + 2); x < Math.Min(image.Width, right - 2);
                x += Math.Max(1, (right - left) / 96), count++)
                sum += image.Luma(x, y);
            // With no samples the row reads as white, so it can never pass the contrast test.
            return count == 0 ? 255 : sum / count;
        }
        // The window keeps y-2 and y+2 inside the image for the neighbour samples below.
        int from = Math.Max(2, estimate - radius),
            to = Math.Min(image.Height - 3, estimate + radius);
        // Spans narrower than 40 px are too noisy to search, so the clamped estimate is returned
        // unchanged.
        if (from > to || right - left < 40) return Math.Clamp(estimate, 0, image.Height);
        // If no row passes the contrast test, the estimate itself is returned.
        int best = Math.Clamp(estimate, 0, image.Height);
        double score = double.MaxValue;
        for (int y = from; y <= to; ++y)
        {
            var dark = Mean(y);
            // Both rows 2 px away must be brighter, because the smaller of the two is used.
            var contrast = Math.Min(Mean(y - 2), Mean(y + 2)) - dark;
            // The divider is a low-intensity horizontal line between lighter rows.
            if (contrast <= 6) continue;
            // Each pixel of distance from the estimate adds 0.4. A row of luma 40 that is 10 px
            // away scores 44 and beats luma 45 at the estimate.
            var candidate = dark + Math.Abs(y - estimate) * .4;
            if (candidate < score) { score = candidate; best = y; }
        }
        return best;
    }
}

/// <summary>Detached visual truth for a masked square market icon.</summary>
/// <param name="ItemId">Tarkov item identifier.</param>
/// <param name="Code">Verified product code, such as "M80".</param>
/// <param name="Calibre">Verified localised calibre text.</param>
/// <param name="Source">Relative capture source, whose name carries the code.</param>
/// <param name="BodyRgb">Row-major RGB body pixels.</param>
/// <param name="OpaqueMask">Row-major opacity flags in the same order as <paramref name="BodyRgb"/>.</param>
/// <param name="Version">Schema version.</param>
public sealed record MaskedIconReference(
    string ItemId, string Code, string Calibre, string Source,
    byte[] BodyRgb, byte[] OpaqueMask, int Version = 1);

/// <summary>Located localised calibre title band of one market row.</summary>
/// <param name="Band">Row-local calibre text band.</param>
/// <param name="Calibre">Located calibre glyphs.</param>
/// <param name="Words">Remaining page words after identity/calibre location.</param>
public sealed record MarketTitleParts(Rectangle Band, Rectangle Calibre, IReadOnlyList<MarketWord> Words)
{
    public static MarketTitleParts? Locate(
        Rectangle region, IReadOnlyList<MarketWord> pageWords, Size size,
        IReadOnlyList<VerifiedAmmoItem>? registry = null)
    {
        // Without a registry, words are accepted only through LooksLikeCalibre.
        var prefixes = (registry ?? []).Select(
            i => MarketRecognition.Normalize(i.FullName.Split(' ')[0]))
            .ToHashSet(StringComparer.Ordinal);
        var identity = pageWords.Where(w => w.Scope == "page"
            && w.Bounds.Left >= region.Left && w.Bounds.Right <= region.Right
            && w.Bounds.Top >= region.Top - 2 && w.Bounds.Top < region.Bottom
            && (MarketRecognition.LooksLikeCalibre(w.Text)
                || prefixes.Contains(MarketRecognition.Normalize(w.Text))))
            .OrderBy(w => w.Bounds.Top).ThenBy(w => w.Bounds.Left).ToArray();
        if (identity.Length == 0) return null;
        var first = identity[0];
        var calibreRun = pageWords.Where(w => w.Scope == "page"
            && w.InputIdentity == first.InputIdentity
            && w.Bounds.Left >= first.Bounds.Left && w.Bounds.Right <= region.Right
            && Math.Abs(w.Bounds.Top - first.Bounds.Top) <= Math.Max(2, first.Bounds.Height * .35))
            .OrderBy(w => w.Bounds.Left).ToArray();
        // At least the calibre and one more word are required.
        if (calibreRun.Length < 2) return null;
        int height = calibreRun.Select(w => w.Bounds.Height).Order().ToArray()[
            (calibreRun.Length - 1) / 2];
        // The variable/pack brackets can hang below the core title. Include nearby
        // vertically aligned words, but stop after approximately 1.5 title heights.
        int ResolveBaseline(MarketWord word)
        {
            var chain = pageWords.Where(w => w.Scope == "page"
                && Math.Abs(w.Bounds.Left - word.Bounds.Left) <= Math.Max(2, height * .2)
                && Math.Abs(w.Bounds.Top - word.Bounds.Top) <= 2
                && Math.Abs(w.Bounds.Width - word.Bounds.Width) <= Math.Max(3, height * .5))
                .Select(w => w.Bounds.Bottom).Append(word.Bounds.Bottom)
                .Order().ToArray();
            // A chain taller than 0.45 heights is treated as a hanging bracket and cut back to its
            // top word's bottom. The 1.5-height cap applies after that.
            var bounded = chain[^1] - chain[0] <= height * .45 ? chain[^1] : chain[0];
            return Math.Min(bounded, first.Bounds.Top + (int)Math.Ceiling(height * 1.5));
        }
        int floor = Math.Min(size.Height, calibreRun.Max(ResolveBaseline) + 1);
        var band = Rectangle.FromLTRB(
            Math.Max(0, first.Bounds.Left - 2), Math.Max(0, first.Bounds.Top - 1),
            Math.Min(size.Width, calibreRun.Max(w => w.Bounds.Right) + 2), floor);
        Rectangle Horizontal(Rectangle b) => Rectangle.FromLTRB(
            Math.Max(0, b.Left - 1), band.Top, Math.Min(size.Width, b.Right + 1), band.Bottom);
        return new MarketTitleParts(band, Horizontal(first.Bounds), calibreRun.Skip(1)
            .Select(w => w with { Bounds = Horizontal(w.Bounds) }).ToArray());
    }
    public static string? CodeAlphabet(
        string observed, string calibreText, IEnumerable<VerifiedAmmoItem> registry)
    {
        var items = registry.ToArray();
        // The numeric restriction takes precedence over the letters-only rule.
        if (NumericCodeAlphabet(observed, calibreText, items) is { } numeric) return numeric;
        // When every verified code of the calibre is free of digits, the reader
        // is restricted to letters.
        var calibre = MarketRecognition.Normalize(calibreText);
        VerifiedAmmoItem[] calibreItems = items.Where(i => !i.IsPack
            && MarketRecognition.Normalize(i.FullName.Split(' ')[0]) == calibre).ToArray();
        return calibreItems.Length > 0 && calibreItems.All(
            i => !i.FullName[(i.FullName.IndexOf(' ') + 1)..].Any(char.IsAsciiDigit))
            ? "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz" : null;
    }

    /// <summary>Reader alphabet restriction for numeric product codes.</summary>
    public static string? NumericCodeAlphabet(
        string observed, string calibreText, IEnumerable<VerifiedAmmoItem> registry)
    {
        var calibre = MarketRecognition.Normalize(calibreText);
        string[] codes = registry.Where(i => !i.IsPack
            && MarketRecognition.Normalize(i.FullName.Split(' ')[0]) == calibre)
            .Select(i => i.Code.ToUpperInvariant()).Distinct().ToArray();
        foreach (var match in codes.Select(c => Regex.Match(c, "^([A-Z]{1,5})[0-9]+$"))
            .Where(match => match.Success))
        {
            var prefix = match.Groups[1].Value;
            var code = observed.Trim().ToUpperInvariant();
            if (!code.StartsWith(prefix, StringComparison.Ordinal)
                || code.Length <= prefix.Length) continue;
            // The tail may hold digits or letters that are often misread as digits, as in "M8O".
            bool confusableDigits = !code[prefix.Length..]
                .Any(c => !char.IsAsciiDigit(c) && !"OQDBISZG@".Contains(c));
            // Every code of the calibre sharing this prefix must be purely
            // numeric after it before numeric confusions are admissible.
            bool uniqueFamily = !codes.Where(c => c.StartsWith(prefix, StringComparison.Ordinal))
                .Any(c => !Regex.IsMatch(c, "^" + prefix + "[0-9]+$"));
            // For example, prefix "M" yields "M0123456789".
            if (confusableDigits && uniqueFamily) return prefix + "0123456789";
        }
        return null;
    }
}
