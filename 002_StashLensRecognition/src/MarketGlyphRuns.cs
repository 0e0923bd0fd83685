/*
 * Splits a word box into a prefix part and a digit part by finding column runs that contain bright
 * pixels. Thresholds 100, 140 and 180 are tried in turn until the run count equals the expected
 * glyph count.
 */
using System.Drawing;

namespace StashLens.Recognition;

public static class MarketGlyphRuns
{
    public static (Rectangle Prefix, Rectangle Digits)? SplitNumeric(
        PixelImage image,
        Rectangle word,
        int glyphCount,
        int prefixCount)
    {
        if (word.Left < 0 || word.Top < 0 || word.Right > image.Width || word.Bottom > image.Height ||
            word.Width <= 0 || word.Height <= 0 || prefixCount <= 0 || prefixCount >= glyphCount) return null;
        foreach (var threshold in new[] { 100, 140, 180 })
        {
            var runs = new List<(int Left, int Right)>();
            var start = -1;
            // The loop goes one column past the right edge with ink forced false there, so a run
            // touching the edge still closes.
            for (var x = word.Left; x <= word.Right; x++)
            {
                var ink = x < word.Right && Enumerable.Range(word.Top, word.Height)
                    .Any(y => image.Luma(x, y) >= threshold);
                if (ink && start < 0) start = x;
                if (!ink && start >= 0) { runs.Add((start, x)); start = -1; }
            }
            if (runs.Count != glyphCount) continue;
            // The split is the middle of the gap after the last prefix glyph; a run ending at 20
            // and the next starting at 24 give 22.
            var split = (runs[prefixCount - 1].Right + runs[prefixCount].Left) / 2;
            return (Rectangle.FromLTRB(word.Left, word.Top, split, word.Bottom),
                Rectangle.FromLTRB(split, word.Top, word.Right, word.Bottom));
        }
        return null;
    }
}
