/*
 * Finds up to eight item-name regions by pairing plausible OCR words with a marker icon just to
 * their left. Inspections slides squares of several sizes over a small window beside each word and
 * scores each square with Correlation. A word is kept only on a strong match. Its region starts
 * right of the icon and ends before the first dark-red pixel on the icon's centre row.
 */
using System.Drawing;

namespace StashLens.Recognition;

/// <summary>
/// Finds item-name regions that sit beside a matching marker icon, so that unrelated
/// large text cannot become an item identity.
/// </summary>
public static class ItemNameRegions
{
    public static IReadOnlyList<Rectangle> Inspections(PixelImage image, AlphaImage marker,
        IEnumerable<MarketWord> words, CancellationToken token)
    {
        var rects = new List<Rectangle>();
        var seen = new HashSet<(int X, int Y)>();
        foreach (MarketWord word in words.Where(w => w.Text.Length >= 3 && w.Bounds.Width >= 10 &&
            w.Bounds.Height is >= 7 and <= 55).OrderBy(w => w.Bounds.Top))
        {
            token.ThrowIfCancellationRequested();
            // Words whose top-left corner shares a 12 by 8 pixel cell with an earlier word are
            // skipped; Left 100, Top 50 falls in cell (8, 6).
            if (!seen.Add((word.Bounds.Left / 12, word.Bounds.Top / 8))) continue;
            double best = 0;
            Rectangle icon = default;
            // A 20 px word gives 21, so icon sizes 16 through 26 are tried.
            int glyphHeight = Math.Clamp((int)Math.Round(word.Bounds.Height * 1.05), 9, 40);
            foreach (int iconSize in Enumerable.Range(Math.Max(8, glyphHeight - 5), 11))
            {
                for (int y = Math.Max(0, word.Bounds.Top - 8);
                     y <= Math.Min(image.Height - iconSize, word.Bounds.Top + 5); y++)
                {
                    for (int x = Math.Max(0, word.Bounds.Left - iconSize - 14);
                         x <= Math.Min(image.Width - iconSize, word.Bounds.Left + 4); x++)
                    {
                        double score = Correlation(image, marker, new Rectangle(x, y, iconSize, iconSize));
                        if (score > best) { best = score; icon = new Rectangle(x, y, iconSize, iconSize); }
                    }
                }
            }
            // A best score below 0.82 means no marker sits beside the word.
            if (best < 0.82) continue;
            // The name region ends at the first dark-red pixel on the icon's centre row.
            int textLeft = icon.Right + 2, top = Math.Max(0, icon.Top - 2);
            int height = Math.Min(image.Height - top, icon.Height + 5);
            int right = Math.Min(image.Width, textLeft + 1200), middleY = icon.Top + icon.Height / 2;
            // Starting 40 px past the text start means a cut still leaves at least 37 px; without
            // a cut the region runs 1200 px or to the image edge.
            for (int x = textLeft + 40; x < right; x++)
            {
                int i = (middleY * image.Width + x) * 3;
                byte r = image.Rgb[i];
                if (r is >= 45 and <= 150 && image.Rgb[i + 1] < 45 && image.Rgb[i + 2] < 45 &&
                    image.Rgb[i] > image.Rgb[i + 1] * 1.8) { right = x - 3; break; }
            }
            if (right - textLeft < 30) continue;
            var bounds = new Rectangle(textLeft, top, right - textLeft, height);
            // A region within 12 px across and 8 px down of an accepted one counts as the same
            // name.
            if (rects.Any(r => Math.Abs(r.Left - bounds.Left) < 12 && Math.Abs(r.Top - bounds.Top) < 8)) continue;
            rects.Add(bounds);
            if (rects.Count >= 8) break;
        }
        return rects;
    }

    /// <summary>
    /// Pearson correlation, from -1 to 1, of marker and image brightness at 144 grid points, so
    /// uniform brightness or contrast changes do not lower the score.
    /// </summary>
    static double Correlation(PixelImage image, AlphaImage marker, Rectangle bounds)
    {
        double sa = 0, sb = 0, aa = 0, bb = 0, ab = 0; int n = 0;
        for (int gy = 0; gy < 12; gy++)
            for (int gx = 0; gx < 12; gx++)
            {
                int mx = Math.Min(marker.Width - 1, (int)((gx + .5) * marker.Width / 12));
                int my = Math.Min(marker.Height - 1, (int)((gy + .5) * marker.Height / 12));
                int mi = (my * marker.Width + mx) * 4; int a = marker.Rgba[mi + 3];
                double model = (marker.Rgba[mi] * 299 + marker.Rgba[mi + 1] * 587 + marker.Rgba[mi + 2] * 114) / 1000.0;
                // Transparent marker pixels are blended toward a fixed level of 26.
                model = (model * a + 26 * (255 - a)) / 255.0;
                double live = image.Luma(Math.Min(image.Width - 1, bounds.X + (int)((gx + .5) * bounds.Width / 12)),
                    Math.Min(image.Height - 1, bounds.Y + (int)((gy + .5) * bounds.Height / 12)));
                sa += model; sb += live; aa += model * model; bb += live * live; ab += model * live; n++;
            }
        double den = Math.Sqrt(Math.Max(0, (aa - sa * sa / n) * (bb - sb * sb / n)));
        // A flat patch or flat marker scores 0 rather than dividing by almost nothing.
        return den <= 1 ? 0 : (ab - sa * sb / n) / den;
    }
}
