/*
 * Identifies the inventory item under the cursor by comparing screen pixels with small stored item
 * images. Create reduces an item image with alpha to a Side×Side RGBA template of near-opaque
 * artwork pixels, and Save writes a library of templates to a Brotli-compressed binary file.
 * MatchAroundCursor finds grid cells near the cursor and infers the slot pitch. It scores every
 * template footprint in each placement that covers the cursor, then nudges the best hit by up to
 * two pixels and rescores every known item at that rectangle. An item is returned only when both
 * the top score and its lead over the runner-up clear fixed thresholds.
 */
using System.Drawing;
using System.IO.Compression;
using System.Text;

namespace StashLens.Recognition;

public sealed record ItemIconResult(
    ItemQuote? Item,
    Rectangle Bounds,
    double Score,
    double Margin,
    string Reason);

public sealed class ItemIconLibrary(IReadOnlyList<ItemIconTemplate> templates)
{
    /// <summary>
    /// Templates are always resampled to Side×Side pixels, whatever the source size, so any two
    /// templates compare pixel for pixel.
    /// </summary>
    public const int Side = 32;
    public IReadOnlyList<ItemIconTemplate> Templates { get; } = templates;
    // Captures an item's artwork, leaving out the name label at the top and the quantity
    // digits at the lower right corner.
    public static ItemIconTemplate Create(string id, AlphaImage image)
    {
        var rgba = new byte[Side * Side * 4];
        for (var y = 0; y < Side; y++)
        {
            for (var x = 0; x < Side; x++)
            {
                // Each template pixel takes the source pixel at its centre; for a 64-pixel-wide
                // image, x = 0 reads column (0.5 × 64 / 32) = 1.
                var sx = Math.Clamp((int)((x + .5) * image.Width / Side), 0, image.Width - 1);
                var sy = Math.Clamp((int)((y + .5) * image.Height / Side), 0, image.Height - 1);
                var s = (sy * image.Width + sx) * 4; var d = (y * Side + x) * 4;
                // Skipped pixels keep their zero bytes, so their alpha is 0 and Score ignores
                // them.
                if (sy < 12 || sx > image.Width * .58 && sy > image.Height - 15) continue;
                if (image.Rgba[s + 3] < 240) continue;
                Array.Copy(image.Rgba, s, rgba, d, 4);
            }
        }
        // The footprint in slots is round((pixels − 1) / 63), at least 1: a 127-pixel width gives
        // 126 / 63 = 2 slots, and a 64-pixel width gives 1.
        return new ItemIconTemplate(id, Math.Max(1, (int)Math.Round((image.Width - 1) / 63.0)), Math.Max(1, (int)Math.Round((image.Height - 1) / 63.0)), rgba);
    }

    public void Save(string file)
    {
        using var output = File.Create(file);
        using var brotli = new BrotliStream(output, CompressionLevel.SmallestSize);
        using var binary = new BinaryWriter(brotli, Encoding.UTF8);
        // The layout is the header string, the count, then per template the id, width, height and
        // raw pixel bytes; Write(byte[]) adds no length prefix, so a reader must take Side × Side
        // × 4 bytes itself.
        binary.Write("SLITEM01"); binary.Write(Templates.Count);
        foreach (var template in Templates)
        {
            binary.Write(template.Id); binary.Write(template.Width); binary.Write(template.Height); binary.Write(template.Rgba);
        }
    }

    /// <summary>
    /// The squared RGB error over the template's opaque pixels is divided by sqrt(Σtemplate² ×
    /// Σscreen²), and the result is 1 − min(1, ratio). It returns 0 when fewer than 24 (Side × .75)
    /// pixels are opaque or when the product is 100 or less, as on near-black areas.
    /// </summary>
    public static double Score(ItemIconTemplate template, PixelImage image, Rectangle bounds, bool rotated = false)
    {
        var error = 0.0; var a = 0.0; var b = 0.0; var count = 0;
        for (var y = 0; y < Side; y++)
        {
            for (var x = 0; x < Side; x++)
            {
                // When rotated, screen (x, y) reads template (y, Side − 1 − x), which turns the
                // template a quarter turn clockwise.
                var tx = rotated ? y : x; var ty = rotated ? Side - 1 - x : y;
                var ti = (ty * Side + tx) * 4; if (template.Rgba[ti + 3] < 240) continue;
                var sx = Math.Clamp(bounds.Left + (int)((x + .5) * bounds.Width / Side), 0, image.Width - 1);
                var sy = Math.Clamp(bounds.Top + (int)((y + .5) * bounds.Height / Side), 0, image.Height - 1);
                // The screen image has 3 bytes per pixel, while template pixels have 4.
                var si = (sy * image.Width + sx) * 3;
                for (var channel = 0; channel < 3; channel++)
                {
                    var tv = template.Rgba[ti + channel]; var iv = image.Rgb[si + channel];
                    error += (tv - iv) * (tv - iv); a += tv * tv; b += iv * iv;
                }
                count++;
            }
        }
        var contrast = Math.Sqrt(a * b);
        return count < Side * .75 || contrast <= 100 ? 0 : 1 - Math.Min(1, error / contrast);
    }

    public ItemIconResult MatchAroundCursor(PixelImage image, Point cursor, IReadOnlyList<ItemQuote> items, CancellationToken token)
    {
        var grids = new GridDetector().Detect(image, token);
        var near = grids.OrderBy(c => Distance(c, cursor)).Take(24).ToArray();
        // The lookup fails if no grid cell lies within 180 pixels of the cursor.
        if (near.Length == 0 || Distance(near[0], cursor) > 180)
            return new(null, Rectangle.Empty, 0, 0, "No item grid found at the cursor");
        // The pitch is the most common horizontal gap between cells on the same row (tops within 3
        // pixels), counting only gaps from 32 to 160.
        var pitch = near.SelectMany(a => near.Where(b => Math.Abs(a.Top - b.Top) <= 3 && b.Left > a.Left)
            .Select(b => b.Left - a.Left)).Where(d => d is >= Side and <= 160)
            .GroupBy(d => d).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();
        if (pitch == 0)
            pitch = near.Select(c => Math.Min(c.Width, c.Height) + 1).Where(s => s is >= Side and <= 160)
                .GroupBy(s => s).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();
        if (pitch == 0)
            return new(null, Rectangle.Empty, 0, 0, "No inventory scale found");
        var byId = items.ToDictionary(i => i.Id);
        var candidates = new Dictionary<string, (double Score, Rectangle Bounds)>();
        // Each template appears both as stored and with its sides swapped. Entries are grouped by
        // footprint, so templates of the same size share each candidate rectangle.
        var shapes = Templates.Where(t => byId.ContainsKey(t.Id))
            .SelectMany(t => new[] { (Template: t, Width: t.Width, Height: t.Height, Rotated: false),
                (Template: t, Width: t.Height, Height: t.Width, Rotated: true) })
            .GroupBy(t => (t.Width, t.Height)).ToArray();
        var seen = new HashSet<(int, int)>();
        foreach (var c in near.Take(8))
        {
            // Frame geometry may be near an item's edge. Score every discrete slot around the
            // cursor rather than trusting a single border estimate in low-contrast UI chrome.
            var baseLeft = c.Left - 1 + (int)Math.Floor((cursor.X - (c.Left - 1)) / (double)pitch) * pitch;
            var baseTop = c.Top - 1 + (int)Math.Floor((cursor.Y - (c.Top - 1)) / (double)pitch) * pitch;
            // Nearby cells often snap to the same anchor, and the seen set scores each anchor only
            // once.
            if (!seen.Add((baseLeft, baseTop))) continue;
            foreach (var footprint in shapes)
            {
                for (var wr = 0; wr < footprint.Key.Width; wr++)
                for (var hr = 0; hr < footprint.Key.Height; hr++)
                {
                    token.ThrowIfCancellationRequested();
                    // The wr and hr shifts place each slot of the footprint under the cursor in
                    // turn. The extra pixel covers the closing border line.
                    var r = new Rectangle(baseLeft - wr * pitch, baseTop - hr * pitch, footprint.Key.Width * pitch + 1, footprint.Key.Height * pitch + 1);
                    if (r.Left < 0 || r.Top < 0 || r.Right > image.Width || r.Bottom > image.Height || !r.Contains(cursor)) continue;
                    foreach (var entry in footprint)
                    {
                        var s = Score(entry.Template, image, r, entry.Rotated);
                        // Only the highest score per item id is kept, along with its rectangle.
                        if (!candidates.TryGetValue(entry.Template.Id, out var previous) || s > previous.Score) candidates[entry.Template.Id] = (s, r);
                    }
                }
            }
        }
        // Fewer than two distinct ids would leave no runner-up to measure a margin against.
        if (candidates.Count < 2)
            return new(null, Rectangle.Empty, 0, 0, "No distinct item image confirmed");
        var best = candidates.OrderByDescending(v => v.Value.Score).First();
        var bounds = best.Value.Bounds;
        var bestScore = best.Value.Score;
        var bestTemplate = Templates.First(t => t.Id == best.Key);
        // The ±2 pixel search, in both orientations, is run only for the winning template.
        foreach (var dx in new[] { -2, -1, 0, 1, 2 })
        foreach (var dy in new[] { -2, -1, 0, 1, 2 })
        {
            var r = new Rectangle(best.Value.Bounds.X + dx, best.Value.Bounds.Y + dy, best.Value.Bounds.Width, best.Value.Bounds.Height);
            if (r.Left < 0 || r.Top < 0 || r.Right > image.Width || r.Bottom > image.Height) continue;
            foreach (var rotated in new[] { false, true })
            {
                var s = Score(bestTemplate, image, r, rotated);
                if (s > bestScore) { bestScore = s; bounds = r; }
            }
        }
        // Every known item is scored again at the refined bounds, so look-alikes compete on the
        // same geometry and two different items must win decisively.
        foreach (var template in Templates.Where(t => byId.ContainsKey(t.Id)))
        {
            // A template is rescored in an orientation only if its aspect ratio is within .08 of
            // the refined rectangle's.
            var aspectMatch = Math.Abs(bounds.Width / (double)bounds.Height - template.Width / (double)template.Height) < .08;
            var rotatedMatch = Math.Abs(bounds.Width / (double)bounds.Height - template.Height / (double)template.Width) < .08;
            var s = Math.Max(aspectMatch ? Score(template, image, bounds) : 0,
                             rotatedMatch ? Score(template, image, bounds, true) : 0);
            // Scores replace earlier ones only when higher, so each id keeps its best score from
            // either pass.
            if (!candidates.TryGetValue(template.Id, out var previous) || s > previous.Score) candidates[template.Id] = (s, bounds);
        }
        var top = candidates.OrderByDescending(v => v.Value.Score).Take(2).ToArray();
        var margin = top[0].Value.Score - top[1].Value.Score;
        var result = top[0];
        // For example, a top score of .99 against a runner-up of .96 gives a margin of .03, which
        // is below .035, so no item is returned.
        var confident = result.Value.Score >= .985 && margin >= .035;
        // The winner's bounds and score are returned even when the match is not confident.
        return new(confident ? byId[result.Key] : null, result.Value.Bounds, result.Value.Score, margin,
            confident ? "RatEye-style image match with distinct alternatives" : "Image uncertain; read the label or open Inspect");
    }

    /// <summary>
    /// The result is the Euclidean distance from the point to the nearest edge of the rectangle, or
    /// 0 when the point is inside.
    /// </summary>
    private static double Distance(Rectangle r, Point p) => Math.Sqrt(Math.Pow(Math.Max(0, Math.Max(r.Left - p.X, p.X - r.Right)), 2) + Math.Pow(Math.Max(0, Math.Max(r.Top - p.Y, p.Y - r.Bottom)), 2));
}
