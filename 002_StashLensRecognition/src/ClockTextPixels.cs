/*
 * Turns a small crop of text into a dark-on-white image for recognition. It upscales the crop,
 * remaps each pixel relative to a background luma taken from the border pixels, and pads the
 * result with a 16-pixel white margin on every side.
 */
namespace StashLens.Recognition;
public static class ClockTextPixels
{
    public static PixelImage Prepare(PixelImage pixels, int scale, bool binary)
    {
        // 縁の輝度の中央値を背景として正規化し、必要なら二値化する。
        var borders = new List<int>();
        for (int x = 0; x < pixels.Width; x++) { borders.Add(pixels.Luma(x, 0)); borders.Add(pixels.Luma(x, pixels.Height - 1)); }
        for (int y = 0; y < pixels.Height; y++) { borders.Add(pixels.Luma(0, y)); borders.Add(pixels.Luma(pixels.Width - 1, y)); }
        borders.Sort(); int background = borders[borders.Count / 2];
        var scaled = pixels.Resize(pixels.Width * scale, pixels.Height * scale);
        int width = scaled.Width + 32, height = scaled.Height + 32;
        var data = Enumerable.Repeat((byte)255, width * height * 3).ToArray();
        for (int y = 0; y < scaled.Height; y++) for (int x = 0; x < scaled.Width; x++)
        {
            int luma = scaled.Luma(x, y);
            // A light background (128 or more) is scaled so the background maps to 255. A dark
            // background is inverted so that luma equal to the background maps to 255 and luma 235
            // maps to 0. For example, with background 40 and luma 235: 255 − 195·255/195 = 0.
            var value = (byte)Math.Clamp(Math.Round(background >= 128
                ? luma * 255.0 / Math.Max(1, background)
                : 255.0 - (luma - background) * 255.0 / Math.Max(1, 235 - background)), 0, 255);
            if (binary) value = value < 180 ? (byte)0 : (byte)255;
            // The +16 offsets place the scaled pixels inside the 32-pixel padding.
            int output = ((y + 16) * width + x + 16) * 3;
            data[output] = data[output + 1] = data[output + 2] = value;
        }
        return new PixelImage(width, height, data);
    }
}
