/*
 * Holds a validated image of positive size whose straight-alpha RGBA buffer must be exactly width
 * × height × 4 bytes.
 */
namespace StashLens.Recognition;

/// <summary>
/// Row-major straight-alpha RGBA pixels of a user-supplied reference image.
/// </summary>
public sealed record AlphaImage
{
    public AlphaImage(int width, int height, byte[] rgba)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ArgumentNullException.ThrowIfNull(rgba);

        // checked makes an overflowing size product throw OverflowException instead of wrapping to
        // a small length that a wrong buffer could match.
        if (rgba.Length != checked(width * height * 4))
            throw new ArgumentException("Invalid RGBA buffer", nameof(rgba));

        Width = width;
        Height = height;
        Rgba = rgba;
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>
    /// The array passed in is stored, not copied, so later writes by the caller show through here.
    /// </summary>
    public byte[] Rgba { get; }
}
