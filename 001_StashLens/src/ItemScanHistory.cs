using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using StashLens.Services;

namespace StashLens;

/// <summary>
/// Recent item scans kept for support: one folder per scan holding the captured screen
/// (captured-screen.png) and its recognition log (recognition.json).
/// </summary>
internal static class ItemScanHistory
{
    const int Limit = 40;
    const long ImageBudget = 24L * 1024 * 1024;
    static string Root => Path.Combine(App.DataFolder, "item-history");

    /// <summary>The scan folders, newest first.</summary>
    internal static IEnumerable<DirectoryInfo> Folders() => Directory.Exists(Root)
        ? new DirectoryInfo(Root).EnumerateDirectories("item-*").OrderByDescending(f => f.Name, StringComparer.Ordinal)
        : [];

    /// <summary>
    /// Adds a folder for this scan, then prunes: the newest 40 folders are kept, and their
    /// screenshots only while the newest ones together stay within 24 MiB (older logs remain).
    /// </summary>
    internal static void Save(Bitmap image, string json)
    {
        // A UTC millisecond timestamp plus eight GUID hex characters keeps names unique and
        // ordinal-sortable.
        var folder = Directory.CreateDirectory(Path.Combine(Root,
            $"item-{DateTimeOffset.UtcNow:yyyyMMdd'T'HHmmssfff'Z'}-{Guid.NewGuid().ToString("N")[..8]}"));
        image.Save(Path.Combine(folder.FullName, "captured-screen.png"), ImageFormat.Png);
        File.WriteAllText(Path.Combine(folder.FullName, "recognition.json"), json);
        long imageBytes = 0;
        foreach (var (old, index) in Folders().Select((f, i) => (f, i)).ToArray())
        {
            if (index >= Limit) { old.Delete(true); continue; }
            var png = new FileInfo(Path.Combine(old.FullName, "captured-screen.png"));
            if (!png.Exists) continue;
            if (imageBytes + png.Length > ImageBudget) png.Delete();
            else imageBytes += png.Length;
        }
    }
}

/// <summary>
/// The recognition record of one item lookup, written so a failure can be replayed from the
/// exact frame: what was captured, where the cursor was, why the lookup ran and every attempt.
/// </summary>
internal static class KnownFailureCase
{
    /// <summary>
    /// Writes the record to last-item-{inspection|hover|click|manual}-recognition.json in
    /// <paramref name="folder"/>, and also to last-item-failed-recognition.json when the lookup
    /// ended in a failure shown to the user. Returns the JSON.
    /// </summary>
    internal static string SaveItem(string folder, ScreenCapture capture, Point cursor, bool automatic,
        bool inspection, bool hover, int hoverAttempt, bool stale, bool emptyInspection, bool emptyHover,
        bool finalHoverFailure, ItemVisionResult result, double recognitionMilliseconds,
        double startupMilliseconds, uint dpi, object options)
    {
        var json = JsonSerializer.Serialize(new
        {
            SavedAt = DateTimeOffset.UtcNow,
            AppVersion = AppBranding.BuildVersion,
            capture.CapturedAt,
            Capture = new
            {
                capture.Bounds,
                capture.MonitorDevice,
                capture.Image.Width,
                capture.Image.Height,
                PixelSha256 = Convert.ToHexString(SHA256.HashData(BitmapPixels.Read(capture.Image).Rgb))
            },
            Cursor = cursor,
            Automatic = automatic,
            Inspection = inspection,
            Hover = hover,
            HoverAttempt = hoverAttempt,
            Stale = stale,
            EmptyInspection = emptyInspection,
            EmptyHover = emptyHover,
            FinalHoverFailure = finalHoverFailure,
            RecognitionMilliseconds = recognitionMilliseconds,
            StartupMilliseconds = startupMilliseconds,
            Dpi = dpi,
            Options = options,
            result.Match,
            result.Method,
            result.RawTitle,
            result.Confidence,
            result.Scale,
            result.ImageCandidateId,
            result.ImageConfidence,
            Attempts = result.Attempts ?? []
        }, new JsonSerializerOptions { WriteIndented = true });
        Directory.CreateDirectory(folder);
        var kind = inspection ? "inspection" : hover ? "hover" : automatic ? "click" : "manual";
        File.WriteAllText(Path.Combine(folder, $"last-item-{kind}-recognition.json"), json);
        // A shown failure: nothing recognised, not a stale or empty poll, and for hover the last
        // retry.
        if (result.Match.Item is null && !stale && !emptyInspection && !emptyHover && (!hover || finalHoverFailure))
            File.WriteAllText(Path.Combine(folder, "last-item-failed-recognition.json"), json);
        return json;
    }
}
