/*
 * Finds which reference item image best matches the screen area under the cursor. Match crops the
 * region around a detected geometry, scales it to reference resolution and template-matches each
 * size-compatible item, also in a 90° rotated form when asked. Only placements covering the cursor
 * are kept. Results are ranked, and the top item's normalized short name is used to gather
 * same-named alternatives. Load reads references from disk in parallel through a shared cache.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Drawing;

using StashLens.ItemVision.Processing;
using StashLens.Recognition;

using OpenCvSharp;
using OpenCvSharp.Extensions;

namespace StashLens.Services;

/// <summary>
/// Result of a match: the winning id, score and screen bounds, up to three top candidates, the
/// ranked candidates sharing the winner's name, and whether every same-named item was scored.
/// </summary>
internal sealed record FullSourceItemMatch(
    string Id,
    double Score,
    Rectangle Bounds,
    IReadOnlyList<ImageCandidate> Candidates,
    IReadOnlyList<ImageCandidate> NameCandidates,
    bool CompleteNameAlternatives);

internal sealed class FullSourceItemMatcher
{
    private readonly string _directory;

    private readonly IReadOnlyList<ItemQuote> _items;

    /// <summary>
    /// Shared across calls and parallel workers; entries stay loaded and are not disposed here.
    /// </summary>
    private readonly ConcurrentDictionary<string, Reference> _loaded = new();

    public FullSourceItemMatcher(string directory, IReadOnlyList<ItemQuote> items)
    {
        _directory = directory;
        _items = items;
    }

    internal FullSourceItemMatch? Match(
        Bitmap image,
        Rectangle geometry,
        System.Drawing.Point cursor,
        float scale,
        bool rotated,
        CancellationToken token)
    {
        // The margin scales with the image but never drops below 3 pixels, e.g. scale 1.5 gives 12
        // and scale 0.25 gives 3.
        int margin = Math.Max(3, (int)(8f * scale));
        var area = Rectangle.Intersect(
            Rectangle.Inflate(geometry, margin, margin),
            new(0, 0, image.Width, image.Height));
        if (area.IsEmpty)
        {
            return null;
        }

        using var crop = image.Clone(area, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using var full = crop.ToMat();
        using var source = new Mat();
        // Dividing by scale brings the crop to reference resolution, where one cell is 63 pixels,
        // so templates can be matched at their native size.
        Cv2.Resize(full, source, new(
            (int)Math.Round(area.Width / scale),
            (int)Math.Round(area.Height / scale)));
        var focus = new OpenCvSharp.Point((int)Math.Round((cursor.X - area.Left) / scale), (int)Math.Round((cursor.Y - area.Top) / scale));
        var results = new ConcurrentBag<(string Id, double score, Rectangle bounds)>();
        var temporary = new ConcurrentBag<Reference>();
        // An item qualifies if its cell size fits the geometry with 3 pixels of slack, or fits
        // with width and height swapped when rotated is set.
        var candidates = _items.Where(i =>
                i.Width * 63 <= geometry.Width / scale + 3
                && i.Height * 63 <= geometry.Height / scale + 3
                || rotated
                && i.Height * 63 <= geometry.Width / scale + 3
                && i.Width * 63 <= geometry.Height / scale + 3).ToArray();
        try
        {
            Parallel.ForEach(
                candidates,
                new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = token },
                item =>
                {
                    token.ThrowIfCancellationRequested();
                    if (Load(item, temporary) is not { } reference)
                    {
                        return;
                    }

                    // The rotated copy is added only for non-square items, since a square one
                    // would give the same footprint.
                    Add(reference.Pixels, reference.Mask, item);
                    if (rotated && item.Width != item.Height)
                    {
                        using var pixels = new Mat();
                        using var mask = new Mat();
                        Cv2.Rotate(reference.Pixels, pixels, RotateFlags.Rotate90Clockwise);
                        Cv2.Rotate(reference.Mask, mask, RotateFlags.Rotate90Clockwise);
                        Add(pixels, mask, item);
                    }
                });
        }
        finally
        {
            // References that did not fit into the cache are owned by this call and freed here,
            // even on cancellation.
            foreach (var reference in temporary)
            {
                reference.Pixels.Dispose();
                reference.Mask.Dispose();
            }
        }

        void Add(Mat template, Mat mask, ItemQuote item)
        {
            // A template larger than the source cannot be slid over it and is skipped.
            if (template.Width > source.Width || template.Height > source.Height)
            {
                return;
            }

            using var scoredMask = mask.Clone();
            // The bottom-left badge area is zeroed in the mask so it does not affect the score.
            var badge = ItemBadgeRegion.BottomLeft(template.Width, template.Height);
            Cv2.Rectangle(
                scoredMask,
                new(badge.X, badge.Y, badge.Width, badge.Height),
                Scalar.All(0),
                -1);
            using var score = new Mat();
            Cv2.MatchTemplate(source, template, score, TemplateMatchModes.SqDiffNormed, scoredMask);
            // Restricts the score map to positions whose template covers the focus point: for
            // focus.X 100 and width 63, positions 38 to 100 are kept, with right exclusive at 101.
            int left = Math.Max(0, focus.X - template.Width + 1);
            int top = Math.Max(0, focus.Y - template.Height + 1);
            int right = Math.Min(score.Width, focus.X + 1);
            int bottom = Math.Min(score.Height, focus.Y + 1);
            if (right <= left || bottom <= top)
            {
                return;
            }

            using var local = new Mat(score, new Rect(left, top, right - left, bottom - top));
            // With squared-difference matching, the minimum is the best fit.
            Cv2.MinMaxLoc(local, out double raw, out _, out var at, out _);
            if (!double.IsFinite(raw))
            {
                return;
            }

            // Turns the normalized difference into a similarity between 0 and 1, higher being
            // better.
            double value = Math.Clamp(1.0 - raw, 0.0, 1.0);
            // Maps back to screen pixels, e.g. area.Left 200, offset 40 and scale 1.5 give x 260,
            // and width 64 gives 96.
            var bounds = new Rectangle(
                area.Left + (int)Math.Round((left + at.X) * scale),
                area.Top + (int)Math.Round((top + at.Y) * scale),
                (int)Math.Round(template.Width * scale),
                (int)Math.Round(template.Height * scale));
            if (bounds.Contains(cursor))
            {
                results.Add((item.Id, value, bounds));
            }
        }

        // Keeps each id's best placement, then orders by score with the ordinal id breaking ties
        // so the order is stable.
        var ranked = results
            .GroupBy(r => r.Id)
            .Select(g => g.MaxBy(r => r.score))
            .OrderByDescending(r => r.score)
            .ThenBy(r => r.Id, StringComparer.Ordinal)
            .ToArray();
        if (ranked.Length == 0)
        {
            return null;
        }

        // Items whose short name or full name normalizes to the winner's short name count as peers
        // of the winner.
        string label = ItemRecognition.Normalize(
            _items.First(i => i.Id == ranked[0].Id).ShortName);
        var peers = _items.Where(i => ItemRecognition.Normalize(i.ShortName) == label
            || ItemRecognition.Normalize(i.Name) == label)
            .Select(i => i.Id).ToHashSet();
        var named = ranked.Where(r => peers.Contains(r.Id))
            .Select(r => new ImageCandidate(r.Id, (float)r.score)).ToArray();
        // The name alternatives count as complete only for labels of at least three characters,
        // with more than one peer, when every peer got a scored placement.
        bool complete = label.Length >= 3 && peers.Count > 1
            && peers.All(id => named.Any(n => n.ItemId == id));
        return new(
            ranked[0].Id,
            ranked[0].score,
            ranked[0].bounds,
            ranked.Take(3).Select(r => new ImageCandidate(r.Id, (float)r.score)).ToArray(),
            named,
            complete);
    }

    private Reference? Load(ItemQuote item, ConcurrentBag<Reference> temporary)
    {
        if (_loaded.TryGetValue(item.Id, out var cached))
        {
            return cached;
        }

        string path = Path.Combine(_directory, item.Id + ".png");
        if (!File.Exists(path))
        {
            return null;
        }

        using var bgra = Cv2.ImRead(path, ImreadModes.Unchanged);
        // A reference must have an alpha channel and measure exactly 63 pixels per cell plus one.
        if (bgra.Channels() != 4 || bgra.Width != item.Width * 63 + 1
            || bgra.Height != item.Height * 63 + 1)
        {
            return null;
        }

        using var alpha = new Mat();
        Cv2.ExtractChannel(bgra, alpha, 3);
        var mask = new Mat();
        // Only nearly opaque pixels (alpha above 230) are matched, and fewer than 64 of them makes
        // the reference unusable.
        Cv2.Threshold(alpha, mask, 230, 255, ThresholdTypes.Binary);
        if (Cv2.CountNonZero(mask) < 64)
        {
            mask.Dispose();
            return null;
        }
        var pixels = new Mat();
        Cv2.CvtColor(bgra, pixels, ColorConversionCodes.BGRA2BGR);
        var loadedReference = new Reference(pixels, mask);
        // The cache stops growing at 768 entries; later loads go to the caller's bag for disposal.
        if (_loaded.Count < 768)
        {
            _loaded[item.Id] = loadedReference;
        }
        else
        {
            temporary.Add(loadedReference);
        }

        return loadedReference;
    }

    private sealed record Reference(Mat Pixels, Mat Mask);
}
