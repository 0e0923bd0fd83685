using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;

namespace StashLens.Recognition;

/// <summary>Ammo item codes are a series of letters followed by a caliber number. Locates the
/// glyph boxes of both parts on an item tile, using pale, nearly gray pixels as ink, and
/// prepares a part as a padded, upscaled, inverted grayscale image.</summary>
public static class AmmoTitleParts
{
    public static (Rectangle Letters, Rectangle Digits)? Locate(PixelImage tile, string code)
    {
        var match = Regex.Match(code, "^([A-Za-z]+)[ .-]?([0-9]+)$");
        if (!match.Success) return null;
        int letterCount = match.Groups[1].Length;
        int digitCount = match.Groups[2].Length;
        // The band height scales with the tile: a 62-pixel tile gives 10 rows, and small tiles
        // never go below 5.
        int bandHeight = Math.Max(5, (int)Math.Round(tile.Height * 10.0 / 62));
        // The text band starts at the first row with some ink; rows that are inked almost
        // across the full width belong to the plate, not the lettering.
        int top = -1;
        for (int y = 1; y < Math.Min(tile.Height - bandHeight, tile.Height / 4); y++)
        {
            int bright = Enumerable.Range(1, tile.Width - 1)
                .Count(x => Ink(tile, x, y));
            if (bright >= 3 && bright < tile.Width * 0.85) { top = y; break; }
        }
        if (top < 0) return null;
        var columns = new List<(int Start, int End)>();
        int start = -1;
        // Runs one past the last column, which counts as blank, so a glyph touching the right edge
        // is still closed and kept.
        for (int x = 1; x <= tile.Width; x++)
        {
            bool on = x < tile.Width && Enumerable.Range(top, bandHeight).Any(y => Ink(tile, x, y));
            if (on && start < 0) start = x;
            if (!on && start >= 0)
            {
                int[] rows = Enumerable.Range(top, bandHeight)
                    .Where(y => Enumerable.Range(start, x - start).Any(xx => Ink(tile, xx, y)))
                    .ToArray();
                // Drops specks whose ink spans too few rows; with a 10-row band the span must be
                // at least 4.
                if (rows.Length > 0 && rows[^1] - rows[0] >= Math.Max(3, bandHeight * 4 / 10))
                    columns.Add((start, x));
                start = -1;
            }
        }
        // Each glyph must form its own inked column, so touching or split glyphs change the count
        // and give null instead of misplaced boxes.
        if (columns.Count != letterCount + digitCount) return null;
        return (new Rectangle(columns[0].Start, top, columns[letterCount - 1].End - columns[0].Start, bandHeight),
            new Rectangle(columns[letterCount].Start, top, columns[^1].End - columns[letterCount].Start, bandHeight));
    }

    public static PixelImage Prepare(PixelImage tile, Rectangle bounds, int scale)
    {
        var glyph = tile.Crop(bounds);
        var rgb = new byte[glyph.Rgb.Length];
        for (int y = 0; y < glyph.Height; y++)
            for (int x = 0; x < glyph.Width; x++)
            {
                int o = (y * glyph.Width + x) * 3;
                // Inverting luma turns the pale ink dark on a light background.
                rgb[o] = rgb[o + 1] = rgb[o + 2] = (byte)(255 - glyph.Luma(x, y));
            }
        var upscaled = new PixelImage(glyph.Width, glyph.Height, rgb).Resize(glyph.Width * scale, glyph.Height * scale);
        const int pad = 24;
        int width = upscaled.Width + pad * 2, height = upscaled.Height + pad * 2;
        // The 24-pixel margin is filled white to match the inverted background.
        var canvas = Enumerable.Repeat((byte)255, width * height * 3).ToArray();
        for (int y = 0; y < upscaled.Height; y++)
            Array.Copy(upscaled.Rgb, y * upscaled.Width * 3, canvas, ((y + pad) * width + pad) * 3, upscaled.Width * 3);
        return new PixelImage(width, height, canvas);
    }

    private static bool Ink(PixelImage tile, int x, int y)
    {
        int o = (y * tile.Width + x) * 3;
        int r = tile.Rgb[o], g = tile.Rgb[o + 1], b = tile.Rgb[o + 2];
        return tile.Luma(x, y) > 80 && Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b)) <= 45;
    }
}
