using OpenCvSharp;
using Bitmap = System.Drawing.Bitmap;
using Rectangle = System.Drawing.Rectangle;

namespace StashLens.ItemVision.Processing;

/// <summary>
/// One Inspect window title bar. ContainsMarker: the bar holds title text, which starts at
/// MarkerPosition. Title is the text read in TitleBounds; Item is the database item whose name is
/// closest to it, or null when none is close.
/// </summary>
public sealed record Inspection(bool ContainsMarker, Vector2 MarkerPosition, Rectangle TitleBounds, string Title, RatStash.Item? Item);

/// <summary>The Inspect windows visible on one screenshot, top to bottom, at most 8.</summary>
public sealed class MultiInspection
{
    public IReadOnlyList<Inspection> Inspections { get; }

    internal MultiInspection(VisionEngine engine, Bitmap image)
    {
        float scale = engine.Config.ProcessingConfig.Scale;
        using var source = VisionEngine.Bgr(image);
        using var gray = source.CvtColor(ColorConversionCodes.BGR2GRAY);
        using var dark = gray.InRange(new Scalar(0), new Scalar(40));
        using var edges = gray.Canny(25, 70);
        // A title bar is a strip 18-32 units tall, at least 250 wide and 8 times wider than tall,
        // with at least 60% of its pixels at gray 40 or darker. Outlines come from both the dark
        // mask and the edges, because the bar may merge with a dark window body in the mask.
        var bars = dark.FindContoursAsArray(RetrievalModes.List, ContourApproximationModes.ApproxSimple)
            .Concat(edges.FindContoursAsArray(RetrievalModes.List, ContourApproximationModes.ApproxSimple))
            .Select(Cv2.BoundingRect)
            .Where(r => r.Height >= 18 * scale && r.Height <= 32 * scale && r.Width >= 250 * scale && r.Width >= r.Height * 8)
            .Where(r => { using var part = new Mat(dark, r); return Cv2.CountNonZero(part) >= r.Width * r.Height * .6; });
        // A box covering 80% of a kept box, or 80% of itself lying in one, is the same bar. Mask
        // boxes come first and are kept: edge boxes reach one pixel beyond the bar.
        var kept = new List<Rect>();
        foreach (var bar in bars)
            if (kept.Count < 8 && !kept.Any(k => Area(k & bar) >= Math.Min(Area(k), Area(bar)) * .8)) kept.Add(bar);
        Inspections = kept.OrderBy(r => r.Y).ThenBy(r => r.X).Select(bar => Read(engine, gray, bar, scale)).ToArray();
        Config.Log($"Found {Inspections.Count} inspection title bars: {string.Join(" | ", Inspections.Select(i => i.Title))}");

        static int Area(Rect r) => r.Width * r.Height;
    }

    /// <summary>
    /// The title is the bright text (gray 140 or more) in the bar, leaving out three bar heights
    /// at the right end where the window buttons sit.
    /// </summary>
    static Inspection Read(VisionEngine engine, Mat gray, Rect bar, float scale)
    {
        var textArea = new Rect(bar.X, bar.Y, Math.Max(1, bar.Width - 3 * bar.Height), bar.Height);
        using var strip = new Mat(gray, textArea);
        using var bright = strip.InRange(new Scalar(140), new Scalar(255));
        var text = Cv2.BoundingRect(bright);
        if (text.Width == 0) return new(false, new(bar.X, bar.Y), new(bar.X, bar.Y, bar.Width, bar.Height), "", null);
        int pad = (int)Math.Ceiling(3 * scale), left = Math.Max(bar.X, bar.X + text.X - pad), right = Math.Min(textArea.Right, bar.X + text.Right + pad);
        var title = new Rect(left, bar.Y, right - left, bar.Height);
        // Tesseract reads dark text on white best: the crop is enlarged 3x, inverted by Otsu's
        // threshold and given a white border.
        using var crop = new Mat(gray, title);
        using var large = crop.Resize(new Size(title.Width * 3, title.Height * 3), 0, 0, InterpolationFlags.Cubic);
        using var binary = large.Threshold(0, 255, ThresholdTypes.BinaryInv | ThresholdTypes.Otsu);
        using var padded = binary.CopyMakeBorder(10, 10, 10, 10, BorderTypes.Constant, Scalar.White);
        string read = engine.ReadLine(padded);
        return new(true, new(left, bar.Y), new(left, bar.Y, title.Width, title.Height), read, Closest(engine.Database, read));
    }

    /// <summary>The item whose full name is most similar to the text, if the similarity is at least 0.6.</summary>
    static RatStash.Item? Closest(RatStash.Database database, string text)
    {
        string read = Normalize(text);
        if (read.Length == 0) return null;
        var best = database.GetItems().Select(i => (Item: i, Score: Services.ItemVisionReader.Similarity(read, Normalize(i.Name)))).MaxBy(m => m.Score);
        return best.Score >= .6 ? best.Item : null;
    }

    static string Normalize(string text) => new(text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
}
