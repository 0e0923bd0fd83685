// Stands in for OpenCvSharp.Extensions (package OpenCvSharp4.Extensions, not served here):
// Bitmap.ToMat, converting a System.Drawing bitmap to an OpenCV Mat.
using System.Drawing;
using System.Drawing.Imaging;

namespace OpenCvSharp.Extensions;

public static class BitmapConverter
{
    /// <summary>
    /// Copies the pixels into a new Mat: 24bpp gives 3-channel BGR, 32bpp gives 4-channel BGRA,
    /// and any other format is converted to 32bpp ARGB first.
    /// </summary>
    public static Mat ToMat(this Bitmap src)
    {
        var rect = new Rectangle(0, 0, src.Width, src.Height);
        bool direct = src.PixelFormat is PixelFormat.Format24bppRgb or PixelFormat.Format32bppArgb or PixelFormat.Format32bppRgb or PixelFormat.Format32bppPArgb;
        using var copy = direct ? null : src.Clone(rect, PixelFormat.Format32bppArgb);
        var bitmap = copy ?? src;
        var data = bitmap.LockBits(rect, ImageLockMode.ReadOnly, bitmap.PixelFormat);
        try
        {
            var type = bitmap.PixelFormat == PixelFormat.Format24bppRgb ? MatType.CV_8UC3 : MatType.CV_8UC4;
            using var view = Mat.FromPixelData(src.Height, src.Width, type, data.Scan0, data.Stride);
            return view.Clone();
        }
        finally { bitmap.UnlockBits(data); }
    }
}
