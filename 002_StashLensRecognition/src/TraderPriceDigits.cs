/*
 * Reads a trader offer's rouble amount and stock quantity from an item-tile image.
 * TraderPriceLabel.Find first checks the tile's size and aspect ratio and brings it to label
 * scale. It then looks near the top-left corner for the rouble sign, confirms there is ink to the
 * sign's right, and checks for a stock-counter glyph. TraderPriceDigits turns the font's digit
 * samples into shifted bitmask templates once. Its Read method takes the sign's brightest colour
 * as the ink reference and reads the quantity line, then the amount line. A line is accepted only
 * when several thresholds or scales give the same number, and any failure makes Read return null.
 */
using System.Drawing;
using System.Globalization;
using System.Numerics;

namespace StashLens.Recognition;

/// <summary>Reads trader offer amounts and quantities by matching digit glyph templates.</summary>
internal sealed partial class TraderPriceDigits
{
    /// <summary>
    /// Also the stride of the ulong bit grid: 8 rows of 8 columns fill all 64 bits, so glyphs wider
    /// than 8 are skipped.
    /// </summary>
    private const int GlyphHeight = 8;
    /// <summary>
    /// Thresholds are in 255ths of the sign's ink colour; 122 requires each channel to reach about
    /// 48% of it.
    /// </summary>
    private static readonly int[] AmountThresholds = [122, 137, 152, 167, 182, 197];
    private static readonly int[] QuantityThresholds = [55, 68, 82, 95, 108, 122, 137, 152, 167];
    private readonly DigitTemplate[] _templates;

    /// <summary>Builds digit templates from the inventory font, shifted by up to one pixel in each direction.</summary>
    public TraderPriceDigits(InventoryFontOcr font)
    {
        // The set drops duplicate templates, since record-struct equality compares value, width,
        // pixel count and mask.
        HashSet<DigitTemplate> templates = [];
        foreach (var glyph in font.Samples.Where(glyph => glyph.Character[0] is >= '0' and <= '9' && glyph.Width <= GlyphHeight))
        {
            // Counted from the unshifted sample, so it stays the same for shifts that push ink off
            // the grid.
            var pixels = glyph.Ink.Sum(value => (int)value);
            // Nine offsets from -1 to 1 let a glyph one pixel out of alignment still match.
            for (var dy = -1; dy <= 1; dy++)
            {
                for (var dx = -1; dx <= 1; dx++)
                {
                    ulong ink = 0;
                    for (var y = 0; y < GlyphHeight; y++)
                    {
                        for (var x = 0; x < glyph.Width; x++)
                        {
                            var cx = x + dx;
                            var cy = y + dy;
                            // Shifted pixels that fall outside the 8x8 grid are dropped; bit index
                            // is row times 8 plus column.
                            if (cx >= 0 && cx < GlyphHeight && cy >= 0 && cy < GlyphHeight && glyph.Ink[y * glyph.Width + x] != 0)
                                ink |= 1UL << (cy * GlyphHeight + cx);
                        }
                    }

                    templates.Add(new DigitTemplate(glyph.Character[0] - '0', glyph.Width, pixels, ink));
                }
            }
        }

        _templates = templates.ToArray();
    }

    /// <summary>Reads the amount and quantity lines of a detected trader price label.</summary>
    public TraderStackPrice? Read(TraderPriceLabel label, ILabelReader? retry = null, CancellationToken token = default)
    {
        var image = label.Tile;
        // Adding 3 undoes the -3 applied in Find, so start and top are the sign's top-left corner.
        var start = label.BodyOffset.X + 3;
        var top = label.BodyOffset.Y + 3;
        // The crop matches the 11x15 rouble stencil; each channel starts at 128, so a dim sign
        // cannot lower the ink reference below that.
        var sign = image.Crop(new Rectangle(start, top, 11, 15));
        var red = 128;
        var green = 128;
        var blue = 128;
        for (var i = 0; i < sign.Rgb.Length; i += 3)
        {
            red = Math.Max(red, sign.Rgb[i]);
            green = Math.Max(green, sign.Rgb[i + 1]);
            blue = Math.Max(blue, sign.Rgb[i + 2]);
        }

        // The offer area ends 57 px right of the sign, clipped to the tile width.
        var offerRight = Math.Min(start + 57, image.Width);
        // The quantity line sits 47 px below the sign and starts 39 px to its right; the amount is
        // read only when the quantity succeeds.
        var count = ReadNumber(image, new Rectangle(start + 39, top + 47, offerRight - start - 39, GlyphHeight), (red, green, blue), QuantityThresholds, quantity: true);
        if (count is not { } quantity)
            return null;
        // The amount line shares the sign's top row and starts just past its 11 px width.
        var amountArea = new Rectangle(start + 12, top, offerRight - start - 12, GlyphHeight);
        var value = retry is null
            ? ReadNumber(image, amountArea, (red, green, blue), AmountThresholds, quantity: false)
            : ReadNativeAmount(image, amountArea, retry, token);
        if (value is not { } rouble)
            return null;
        return new TraderStackPrice(rouble, quantity);
    }

    /// <summary>Reads the whole amount line with an external label reader at two scales and accepts it only when both readings agree.</summary>
    private static int? ReadNativeAmount(PixelImage tile, Rectangle bounds, ILabelReader reader, CancellationToken token)
    {
        if (bounds.Width < 10 || bounds.Right > tile.Width || bounds.Bottom > tile.Height)
            return null;
        // First tries inverted grey (cutoff 0) at both scales, then fixed thresholds of 125 at 6x
        // and 145 at 8x.
        return Agree(0, 0) ?? Agree(125, 145);

        int? Agree(int sixCutoff, int eightCutoff)
        {
            var six = reader.Read(PrepareAmount(tile, bounds, 6, sixCutoff), "component-digits-trader-price-six-line", token);
            var eight = reader.Read(PrepareAmount(tile, bounds, 8, eightCutoff), "component-digits-trader-price-eight-line", token);
            var text = (six.RawText ?? six.Text).Trim();
            // Both readings need confidence of at least 0.75 and identical trimmed text of 1 to 6
            // digits with no leading zero; RawText is preferred when present.
            if (six.Confidence < 0.75f || eight.Confidence < 0.75f || text != (eight.RawText ?? eight.Text).Trim()
                || text.Length is < 1 or > 6 || text[0] == '0' || text.Any(c => c is < '0' or > '9'))
            {
                return null;
            }

            // At most six digits, so the value always fits an int.
            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : null;
        }
    }

    /// <summary>Copies the amount area onto padded paper, inverted or thresholded to dark text, and scales it up.</summary>
    private static PixelImage PrepareAmount(PixelImage tile, Rectangle area, int scale, int cutoff)
    {
        const int Padding = 3;
        const int TopPadding = 4;
        var width = area.Width + Padding * 2;
        var height = area.Height + TopPadding * 2;
        var rgb = new byte[width * height * 3];
        // Inverted mode uses a slightly grey background (230); threshold mode uses pure white.
        Array.Fill(rgb, (byte)(cutoff == 0 ? 230 : 255));
        for (var y = 0; y < area.Height; y++)
        {
            for (var x = 0; x < area.Width; x++)
            {
                var luma = tile.Luma(area.X + x, area.Y + y);
                var offset = (((y + TopPadding) * width) + Padding + x) * 3;
                // Inverted: luma 200 becomes 55, dark text on light paper; thresholded: luma at or
                // above the cutoff becomes black.
                rgb[offset] = rgb[offset + 1] = rgb[offset + 2] = cutoff == 0 ? (byte)(255 - luma) : (byte)(luma >= cutoff ? 0 : 255);
            }
        }

        // Example: a 45x8 area becomes 51x16 after padding, then 306x96 at scale 6.
        return new PixelImage(width, height, rgb).Resize(width * scale, height * scale);
    }

    /// <summary>
    /// Reads the digits of one line. A pixel is ink when every channel reaches the threshold's
    /// share of the sign's ink colour; each threshold gives one reading, and all readings that
    /// succeed must agree.
    /// </summary>
    private int? ReadNumber(PixelImage image, Rectangle area, (int Red, int Green, int Blue) ink, int[] thresholds, bool quantity)
    {
        // Width is capped at 64 because each row mask holds one bit per column in a ulong.
        if (area.Width < 1 || area.Width > 64 || area.Left < 0 || area.Top < 0 || area.Right > image.Width || area.Bottom > image.Height)
            return null;
        int? agreed = null;
        Span<ulong> mask = stackalloc ulong[GlyphHeight];
        foreach (var threshold in thresholds)
        {
            ulong columns = 0;
            for (var y = 0; y < GlyphHeight; y++)
            {
                mask[y] = 0;
                for (var x = 0; x < area.Width; x++)
                {
                    var offset = ((area.Y + y) * image.Width + area.X + x) * 3;
                    // Compares by cross-multiplying so no division is needed: with red ink 200 and
                    // threshold 122, red must be at least 96.
                    if (image.Rgb[offset] * 255 >= ink.Red * threshold && image.Rgb[offset + 1] * 255 >= ink.Green * threshold
                        && image.Rgb[offset + 2] * 255 >= ink.Blue * threshold)
                        mask[y] |= 1UL << x;
                }
                // A bit in columns is set when that column has ink in any row, which is what
                // separates glyphs.
                columns |= mask[y];
            }
            // Thresholds that fail are skipped; two successful thresholds that disagree reject the
            // line, and if none succeed the result is null.
            if (ReadGlyphs(mask, columns, quantity) is not { } value) continue;
            if (agreed is { } earlier && earlier != value) return null;
            agreed = value;
        }
        return agreed;
    }

    /// <summary>Splits ink columns into digit groups and scores each group against the digit templates.</summary>
    private int? ReadGlyphs(ReadOnlySpan<ulong> mask, ulong columns, bool quantity)
    {
        var result = 0;
        var groups = 0;
        Span<double> confidences = stackalloc double[10];
        while (columns != 0)
        {
            // left is the first ink column, and width is the length of the unbroken run that
            // starts there; for columns 0b0110 that gives left 1 and width 2.
            var left = BitOperations.TrailingZeroCount(columns);
            var width = BitOperations.TrailingZeroCount(~(columns >> left));
            // A run of 8 or more columns means glyphs touch, so digits must be separated by a
            // blank column; quantity allows 3 groups and amount 6.
            if (width >= GlyphHeight || ++groups > (quantity ? 3 : 6))
                return null;
            var groupMask = (1UL << width) - 1;
            columns &= ~(groupMask << left);
            ulong ink = 0;
            for (var y = 0; y < GlyphHeight; y++)
                ink |= ((mask[y] >> left) & groupMask) << (y * GlyphHeight);
            var pixels = BitOperations.PopCount(ink);
            confidences.Clear();
            foreach (var template in _templates)
                if (Math.Abs(width - template.Width) <= 2)
                    confidences[template.Value] = Math.Max(confidences[template.Value], 2.0 * BitOperations.PopCount(ink & template.Ink) / (pixels + template.Pixels));
            // Tracks the best digit and the runner-up score in one pass over digits 0 to 9.
            var digit = 0;
            var second = 0.0;
            for (var candidate = 1; candidate <= 9; candidate++)
            {
                if (confidences[candidate] > confidences[digit])
                {
                    second = confidences[digit];
                    digit = candidate;
                }
                else
                {
                    second = Math.Max(second, confidences[candidate]);
                }
            }

            // Rejects a weak best score, a lead under 0.02, or a leading zero.
            if (confidences[digit] < (quantity ? 0.80 : 0.76) || confidences[digit] - second < 0.02 || (groups == 1 && digit == 0))
                return null;
            // Groups are taken from the lowest bit, the leftmost column, so digits build up left
            // to right.
            result = result * 10 + digit;
        }

        // An empty mask leaves result at 0, which is rejected.
        if (result <= 0)
            return null;
        return result;
    }

    /// <summary>Pixel-exact stencil template of one digit.</summary>
    /// <param name="Value">Digit value, 0–9.</param>
    /// <param name="Width">Glyph width in pixels.</param>
    /// <param name="Pixels">Number of lit pixels in the glyph.</param>
    /// <param name="Ink">Glyph pixels, one per bit, row-major at a fixed eight-bit stride.</param>
    private readonly record struct DigitTemplate(int Value, int Width, int Pixels, ulong Ink);
}

/// <summary>A trader price label found on an item tile.</summary>
/// <param name="Tile">Item-tile image at label scale.</param>
/// <param name="BodyOffset">Offset of the price label body within the tile.</param>
/// <param name="StockOffer">Whether the stock-counter glyph is present.</param>
internal sealed record TraderPriceLabel(PixelImage Tile, Point BodyOffset, bool StockOffer)
{
    private const int Size = 62;

    /// <summary>
    /// An 11x15 stencil where '#' marks expected ink.
    /// </summary>
    private static readonly string[] Rouble =
    [
        ".########..",
        ".#########.",
        ".##.....###",
        ".##......##",
        ".##......##",
        ".##.....###",
        "##########.",
        "#########..",
        ".##........",
        "#########..",
        "#########..",
        ".##........",
        ".##........",
        ".##........",
        ".##........"
    ];

    /// <summary>
    /// An 18x8 stencil of the stock counter.
    /// </summary>
    private static readonly string[] StockCounter =
    [
        "#......####..#####",
        "#.....#....#....#.",
        "#.....#....#....#.",
        "#.....#....#....#.",
        "#.....#....#....#.",
        "#.....#....#....#.",
        "#.....#....#....#.",
        "#####..####.....#."
    ];

    /// <summary>Finds the best-matching currency sign of a price label on a roughly square item tile, rescaling the tile when needed.</summary>
    public static TraderPriceLabel? Find(PixelImage tile)
    {
        // Accepts sides of 24 to 512 px with an aspect ratio from 0.8 to 1.25.
        if (tile.Width is < 24 or > 512 || tile.Height is < 24 or > 512
            || tile.Width / (double)tile.Height is < 0.8 or > 1.25)
        {
            return null;
        }

        // Tiles of 57 to 68 px per side are used as they are; any other tile is stretched to
        // 62x62.
        var image = tile.Width is >= 57 and <= 68 && tile.Height is >= 57 and <= 68
            ? tile
            : tile.Resize(Size, Size);
        Point? best = null;
        // The starting value is the minimum overlap; because the test uses >=, a later position
        // with an equal score replaces an earlier one.
        var bestOverlap = 0.82;
        // Scans columns 0 to 10 and rows 0 to 11, keeping only positions with ink at two points of
        // the stencil's vertical stroke, rows 1 and 10 of column 2.
        foreach (var (x, y) in from row in Enumerable.Range(0, 12)
                               from column in Enumerable.Range(0, 11)
                               where Ink(image, column + 2, row + 1) && Ink(image, column + 2, row + 10)
                               select (column, row))
        {
            var overlap = GlyphOverlap(image, Rouble, x, y);
            if (overlap >= bestOverlap && HasAmount(image, x, y))
            {
                bestOverlap = overlap;
                // Stored 3 px up and left of the sign, which Read adds back.
                best = new Point(x - 3, y - 3);
            }
        }

        if (best is not { } offset)
            return null;
        var stockOffer = false;
        // Tries a 4x5 window of positions; any single placement scoring 0.76 or more marks a stock
        // offer.
        for (var y = offset.Y + 48; y <= offset.Y + 52; y++)
            for (var x = offset.X + 40; x <= offset.X + 43; x++)
                if (GlyphOverlap(image, StockCounter, x, y) >= 0.76)
                    stockOffer = true;
        return new TraderPriceLabel(image, offset, stockOffer);
    }

    /// <summary>Requires at least nine ink pixels in the amount area to the right of the currency sign.</summary>
    private static bool HasAmount(PixelImage image, int x, int y)
    {
        var inkPixels = 0;
        // Scans 9 rows and 11 columns starting 13 px right of the sign, returning as soon as the
        // ninth ink pixel is found.
        for (var row = y; row < y + 9; row++)
            for (var column = x + 13; column < x + 24; column++)
                if (Ink(image, column, row) && ++inkPixels is >= 9)
                    return true;
        return false;
    }

    /// <summary>Overlap ratio between text ink and the synthetic glyph.</summary>
    private static double GlyphOverlap(PixelImage image, string[] glyph, int x, int y)
    {
        // A placement that runs past the image edge scores 0.
        if (x < 0 || y < 0 || x + glyph[0].Length > image.Width || y + glyph.Length > image.Height)
            return 0.0;
        var hits = 0;
        var total = 0;
        for (var gy = 0; gy < glyph.Length; gy++)
            for (var gx = 0; gx < glyph[gy].Length; gx++)
            {
                var expected = glyph[gy][gx] == '#';
                var actual = Ink(image, x + gx, y + gy);
                if (expected && actual)
                    hits++;
                if (expected || actual)
                    total++;
            }

        // Intersection over union of expected and actual ink; every stencil has '#' cells, so
        // total is never zero.
        return (double)hits / total;
    }

    /// <summary>Bright, nearly colourless text ink.</summary>
    private static bool Ink(PixelImage image, int x, int y)
    {
        var offset = (y * image.Width + x) * 3;
        var r = image.Rgb[offset];
        var g = image.Rgb[offset + 1];
        var b = image.Rgb[offset + 2];
        // Example: (200,190,160) is ink, since its minimum is 160 and its spread is 40;
        // (250,200,120) is not, since its minimum is 120.
        return Math.Min(r, Math.Min(g, b)) >= 137 && Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b)) <= 50;
    }
}
