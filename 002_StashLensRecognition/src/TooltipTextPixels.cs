/*
 * Builds a grayscale, contrast-stretched copy of an image. It histograms the luma values, takes
 * the 5th and 98th percentile levels as black and white points, and remaps every pixel linearly
 * between them.
 */
namespace StashLens.Recognition;

// Independent contrast enhancement for native tooltip text.  Values are stretched per
// sample so no hand-tuned coefficients or screen-specific constants are required.
public static class TooltipTextPixels
{
    public static PixelImage Stretch(PixelImage source)
    {
        var histogram = new int[256];
        for (var y = 0; y < source.Height; y++)
            for (var x = 0; x < source.Width; x++)
                histogram[source.Luma(x, y)]++;
        var count = source.Width * source.Height;
        int Quantile(double fraction)
        {
            var seen = 0;
            for (var i = 0; i < 256; i++)
            {
                seen += histogram[i];
                // The Math.Max(1, …) floor makes the search stop at the first non-empty level,
                // even for very small fractions or images.
                if (seen >= Math.Max(1, count * fraction)) return i;
            }
            return 255;
        }
        var low = Quantile(.05);
        var high = Quantile(.98);
        // A spread under 12 levels returns the original instance unchanged rather than amplifying
        // noise.
        if (high - low < 12) return source;
        var bytes = new byte[source.Rgb.Length];
        for (var y = 0; y < source.Height; y++)
            for (var x = 0; x < source.Width; x++)
            {
                // With low 40 and high 200, luma 120 maps to 80·255/160 = 127. Values outside the
                // cutoffs clamp to 0 or 255.
                var value = (byte)Math.Clamp((source.Luma(x, y) - low) * 255 / (high - low), 0, 255);
                var o = (y * source.Width + x) * 3;
                bytes[o] = bytes[o + 1] = bytes[o + 2] = value;
            }
        return new PixelImage(source.Width, source.Height, bytes);
    }
}
