using OpenCvSharp;
using Bitmap = System.Drawing.Bitmap;

namespace StashLens.ItemVision.Processing;

/// <summary>An image match: the item id and a similarity from 0 to 1.</summary>
public sealed record ImageCandidate(string ItemId, float Score);

/// <summary>A pixel position or size on the screenshot given to the engine.</summary>
public readonly record struct Vector2(int X, int Y)
{
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
}

/// <summary>
/// The located cell (Position, Size) and the item its icon matched best, if any. ItemPosition is
/// relative to Position; DetectionConfidence is the best score; ImageCandidates come best first.
/// </summary>
public sealed record InventoryIcon(Vector2 Position, Vector2 Size, RatStash.Item? Item, Vector2 ItemPosition, Vector2 ItemSize,
    float DetectionConfidence, IReadOnlyList<ImageCandidate> ImageCandidates);

/// <summary>A crop of an inventory whose centre is the point of interest, usually the cursor.</summary>
public sealed class Inventory
{
    readonly VisionEngine _engine;
    readonly Bitmap _image;

    internal Inventory(VisionEngine engine, Bitmap image) => (_engine, _image) = (engine, image);

    /// <summary>
    /// Takes the smallest contour box that holds the image centre and spans at least 0.8 of a cell
    /// each way, then matches the reference icons inside it. Null when there is no such box.
    /// </summary>
    public InventoryIcon? LocateIcon()
    {
        var processing = _engine.Config.ProcessingConfig;
        var inventory = processing.InventoryConfig;
        float scale = processing.Scale, cell = 63 * scale;
        using var source = VisionEngine.Bgr(_image);
        using var mask = new Mat();
        if (inventory.OptimizeHighlighted)
        {
            // A highlighted cell's background is one flat grey; closing fills the gaps the icon
            // cuts into it.
            using var hsv = source.CvtColor(ColorConversionCodes.BGR2HSV_FULL);
            var (min, max) = (inventory.MinHighlightingColor, inventory.MaxHighlightingColor);
            Cv2.InRange(hsv, new Scalar(min.H, min.S, min.V), new Scalar(max.H, max.S, max.V), mask);
            using var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3));
            Cv2.MorphologyEx(mask, mask, MorphTypes.Close, kernel);
        }
        else
        {
            // Without the highlight, the grid lines give the cell edges.
            using var gray = source.CvtColor(ColorConversionCodes.BGR2GRAY);
            Cv2.Canny(gray, mask, 20, 60);
            Cv2.Dilate(mask, mask, null);
        }
        var centre = new Point(source.Width / 2, source.Height / 2);
        var box = mask.FindContoursAsArray(inventory.OptimizeHighlighted ? RetrievalModes.External : RetrievalModes.List, ContourApproximationModes.ApproxSimple)
            .Select(Cv2.BoundingRect)
            .Where(r => r.Contains(centre) && r.Width >= cell * .8 && r.Height >= cell * .8)
            .OrderBy(r => r.Width * r.Height).FirstOrDefault();
        Config.Log($"Located cell {box} at scale {scale}");
        if (box.Width == 0) return null;

        // Templates are matched at their stored size, inside the cell widened by 3 reference
        // pixels of slack each way.
        int columns = Math.Max(1, (int)Math.Round(box.Width / cell)), rows = Math.Max(1, (int)Math.Round(box.Height / cell));
        int margin = (int)Math.Ceiling(3 * scale);
        var area = new Rect(box.X - margin, box.Y - margin, box.Width + 2 * margin, box.Height + 2 * margin).Intersect(new Rect(0, 0, source.Width, source.Height));
        using var region = new Mat(source, area);
        using var scaled = region.Resize(new Size((int)Math.Round(area.Width / scale), (int)Math.Round(area.Height / scale)));
        bool rotated = processing.IconConfig.ScanRotatedIcons;
        var hits = _engine.Icons(out bool owned).AsParallel().SelectMany(icon =>
        {
            try
            {
                var item = icon.Item;
                var upright = Fits(item.Width, item.Height) ? Score(item, icon.Pixels, icon.Mask) : null;
                if (!rotated || item.Width == item.Height || !Fits(item.Height, item.Width)) return new[] { upright };
                using Mat pixels = new(), turnedMask = new();
                Cv2.Rotate(icon.Pixels, pixels, RotateFlags.Rotate90Clockwise);
                Cv2.Rotate(icon.Mask, turnedMask, RotateFlags.Rotate90Clockwise);
                return new[] { upright, Score(item, pixels, turnedMask) };
            }
            finally { if (owned) icon.Dispose(); }
        }).OfType<Hit>().GroupBy(h => h.Item.Id).Select(g => g.MaxBy(h => h.Score)!)
            .OrderByDescending(h => h.Score).ThenBy(h => h.Item.Id, StringComparer.Ordinal).Take(5).ToArray();
        var best = hits.FirstOrDefault();
        Config.Log($"Best icon {best?.Item.Id} ({best?.Score:0.000}) of {hits.Length}");
        Vector2 position = new(box.X, box.Y), size = new(box.Width, box.Height);
        return new(position, size, best?.Item, best?.Offset ?? default, best?.Size ?? size, best?.Score ?? 0,
            hits.Select(h => new ImageCandidate(h.Item.Id, h.Score)).ToArray());

        // A highlight covers exactly the item's footprint; a grid box may hold a smaller item.
        bool Fits(int width, int height) => inventory.OptimizeHighlighted ? width == columns && height == rows : width <= columns && height <= rows;

        Hit? Score(RatStash.Item item, Mat pixels, Mat templateMask)
        {
            if (pixels.Width > scaled.Width || pixels.Height > scaled.Height) return null;
            using var result = new Mat();
            Cv2.MatchTemplate(scaled, pixels, result, TemplateMatchModes.SqDiffNormed, templateMask);
            Cv2.MinMaxLoc(result, out double difference, out _, out Point at, out _);
            // SqDiffNormed is 0 for a perfect fit; 1 - difference is a similarity from 0 to 1.
            return double.IsFinite(difference) ? new(item, (float)Math.Clamp(1 - difference, 0, 1),
                new((int)Math.Round(area.X + at.X * scale) - box.X, (int)Math.Round(area.Y + at.Y * scale) - box.Y),
                new((int)Math.Round(pixels.Width * scale), (int)Math.Round(pixels.Height * scale))) : null;
        }
    }

    sealed record Hit(RatStash.Item Item, float Score, Vector2 Offset, Vector2 Size);
}
