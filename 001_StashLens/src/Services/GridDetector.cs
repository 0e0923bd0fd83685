/*
 * Lets the recognition grid detector work on a System.Drawing bitmap. Any bitmap is converted to a
 * PixelImage holding tightly packed RGB bytes, three per pixel, in row order.
 */
using System.Drawing;
using StashLens.Recognition;

namespace StashLens.Services;

public sealed class AutomaticGridDetector
{
    private readonly StashLens.Recognition.GridDetector _core = new();

    public IReadOnlyList<Rectangle> Detect(Bitmap image, CancellationToken cancellation) =>
        _core.Detect(BitmapPixels.Read(image), cancellation);
}

internal static class BitmapPixels
{
    public static PixelImage Read(Bitmap source)
    {
        // Cloning to 24bpp means every source format is read the same way, as three bytes per
        // pixel stored blue, green, red.
        using var copy = source.Clone(new Rectangle(0, 0, source.Width, source.Height),
            System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        var data = copy.LockBits(new Rectangle(0, 0, copy.Width, copy.Height),
            System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        var bytes = new byte[copy.Width * copy.Height * 3];
        // Rows in a locked bitmap can carry padding past the pixel bytes. Copying one whole stride
        // at a time keeps that padding out of the packed output.
        var row = new byte[Math.Abs(data.Stride)];
        try
        {
            for (int y = 0; y < copy.Height; y++)
            {
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                for (int x = 0; x < copy.Width; x++)
                {
                    // For example, pixel (2,1) in a 4-pixel-wide image lands at (1·4+2)·3 = 18,
                    // and its bytes are swapped from BGR to RGB.
                    int destination = (y * copy.Width + x) * 3;
                    bytes[destination] = row[x * 3 + 2];
                    bytes[destination + 1] = row[x * 3 + 1];
                    bytes[destination + 2] = row[x * 3];
                }
            }
        }
        finally { copy.UnlockBits(data); }
        return new PixelImage(copy.Width, copy.Height, bytes);
    }
}
