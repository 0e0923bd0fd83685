/*
 * Turns a size-limited PNG, JPEG or WebP byte array into packed RGBA pixels, or into RGB with
 * alpha applied. DecodeAlpha checks byte count, format, dimensions and frame count before any
 * pixels are decoded. It then decodes into an unpremultiplied RGBA bitmap and copies the rows out
 * with any padding removed. Decode calls DecodeAlpha and scales each colour channel by its alpha,
 * so fully transparent areas come out black.
 */
using System.IO;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace StashLens.Recognition;

/// <summary>
/// Bounded still-image decoder for local PNG, JPEG and WebP references. It
/// owns codec state for the shortest possible interval and retains only a
/// copy of row-packed pixels.
/// </summary>
public static class ReferenceImageDecoder
{
    /// <summary>
    /// DecodeAlpha enforces these limits on the encoded byte count, on each side, and on width ×
    /// height.
    /// </summary>
    public const int MaximumEncodedBytes = 2 * 1024 * 1024;
    public const int MaximumDimension = 512;
    public const int MaximumPixels = 256 * 1024;

    public static PixelImage Decode(byte[] encoded)
    {
        var rgba = DecodeAlpha(encoded);
        var rgb = new byte[checked(rgba.Width * rgba.Height * 3)];

        for (int pixel = 0; pixel < rgba.Width * rgba.Height; pixel++)
        {
            int source = pixel * 4;
            int destination = pixel * 3;
            int alpha = rgba.Rgba[source + 3];
            for (int channel = 0; channel < 3; channel++)
                rgb[destination + channel] = (byte)((rgba.Rgba[source + channel] * alpha + 127) / 255);
        }

        return new PixelImage(rgba.Width, rgba.Height, rgb);
    }

    public static AlphaImage DecodeAlpha(byte[] encoded)
    {
        ArgumentNullException.ThrowIfNull(encoded);
        // Empty and oversized inputs are rejected before SkiaSharp sees the bytes.
        if (encoded.Length == 0 || encoded.Length > MaximumEncodedBytes)
            throw new InvalidDataException("Reference image has an invalid encoded size.");

        using var data = SKData.CreateCopy(encoded);
        using var codec = SKCodec.Create(data);
        // A null codec means SkiaSharp recognised no format at all; other recognised formats such
        // as GIF are rejected here too.
        if (codec is null || codec.EncodedFormat is not
            (SKEncodedImageFormat.Png or SKEncodedImageFormat.Jpeg or SKEncodedImageFormat.Webp))
            throw new InvalidDataException("Reference image must contain valid PNG, JPEG or WebP data.");

        var source = codec.Info;
        if (source.Width <= 0 || source.Height <= 0 || source.Width > MaximumDimension
            || source.Height > MaximumDimension || (long)source.Width * source.Height > MaximumPixels)
        {
            throw new InvalidDataException("Reference image dimensions exceed the allowed limits.");
        }

        // Only the first frame is a stable reference; animated alternatives
        // cannot meaningfully identify one inventory item.
        if (codec.FrameCount > 1)
            throw new InvalidDataException("Animated images cannot supply a stable item reference.");

        // Rgba8888 with Unpremul matches the straight-alpha byte order that AlphaImage expects.
        var destination = new SKImageInfo(source.Width, source.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using var bitmap = new SKBitmap(destination);
        var result = codec.GetPixels(destination, bitmap.GetPixels());
        if (result != SKCodecResult.Success)
            throw new InvalidDataException($"Reference image is corrupt or incomplete: {result}.");

        // Copy out before the codec/bitmap are disposed.
        var stride = bitmap.RowBytes;
        // RowBytes can be larger than width × 4, so whole padded rows are copied first and
        // repacked below.
        var rows = new byte[checked(stride * source.Height)];
        Marshal.Copy(bitmap.GetPixels(), rows, 0, rows.Length);

        // Each row keeps only its first width × 4 bytes, so the result has no gaps between rows.
        var packed = new byte[checked(source.Width * source.Height * 4)];
        for (int row = 0; row < source.Height; row++)
            Array.Copy(rows, row * stride, packed, row * source.Width * 4, source.Width * 4);

        return new AlphaImage(source.Width, source.Height, packed);
    }
}
