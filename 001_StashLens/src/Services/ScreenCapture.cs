using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using System.Windows.Media.Imaging;

namespace StashLens.Services;

/// <summary>A bitmap of one monitor taken at a specific, fixed moment.</summary>
public sealed class ScreenCapture : IDisposable
{
    /// <summary>When the capture completed (UTC), so callers can log how stale the frame is.</summary>
    public DateTimeOffset CapturedAt { get; } = DateTimeOffset.UtcNow;
    public Bitmap Image { get; }
    public Rectangle Bounds { get; }
    /// <summary>The monitor's device path (e.g. <c>\\.\DISPLAY2</c>), captured at the same
    /// instant so a scan is bound to the display it was taken from, not whatever is
    /// foreground later.</summary>
    public string MonitorDevice { get; }

    public ScreenCapture(Bitmap image, Rectangle bounds, string monitorDevice)
    {
        Image = image;
        Bounds = bounds;
        MonitorDevice = monitorDevice;
    }

    /// <summary>
    /// Disposing the capture disposes Image, so a bitmap taken from it must not be used afterwards.
    /// </summary>
    public void Dispose() => Image.Dispose();

    public BitmapImage AsBitmapImage()
    {
        using var stream = new MemoryStream();
        Image.Save(stream, ImageFormat.Png);
        stream.Position = 0;
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes the whole image during EndInit, so the stream can be disposed when the
        // method returns.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        // Freezing makes the image usable from threads other than the one that created it.
        bitmap.Freeze();
        return bitmap;
    }
}

/// <summary>Screen capture restricted to the single selected monitor.</summary>
public static class Capture
{
    public static ScreenCapture ForegroundMonitor()
    {
        return WindowMonitor(Native.GetForegroundWindow());
    }

    /// <summary>
    /// The monitor containing <paramref name="window"/>. Taken by handle, not by screen
    /// position: a borderless fullscreen stash window can sit anywhere, and "whatever is
    /// foreground now" is no longer the right question once the scan may start elsewhere.
    /// </summary>
    public static ScreenCapture WindowMonitor(IntPtr window)
    {
        var screen = Screen.FromHandle(window);
        var bounds = screen.Bounds;
        var bitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            // Bounds are in virtual-screen coordinates and may be negative on secondary monitors;
            // the copy always lands at the bitmap's origin.
            graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size,
                CopyPixelOperation.SourceCopy);
        }

        return new ScreenCapture(bitmap, bounds, screen.DeviceName);
    }

    /// <summary>A copy of an image made in memory, analysed like a test image.</summary>
    public static ScreenCapture FromImage(Bitmap image) =>
        new(new Bitmap(image), new Rectangle(0, 0, image.Width, image.Height), @"[TEST IMAGE]");

    /// <summary>A test image has no real monitor; it is analysed as a synthetic full-res display.</summary>
    public static ScreenCapture FromFile(string file)
    {
        using var loaded = new Bitmap(file);
        // Copying into a new bitmap lets the file-backed one be disposed, so the file is not held
        // open for the capture's lifetime.
        var bitmap = new Bitmap(loaded);
        // Bounds start at the origin, so screen coordinates and image pixels coincide for test
        // images.
        return new ScreenCapture(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height), @"[TEST IMAGE]");
    }
}
