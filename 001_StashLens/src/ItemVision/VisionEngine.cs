using OpenCvSharp;
using OpenCvSharp.Extensions;
using System.IO;
using StashLens.ItemVision.Processing;
using Tesseract;
using Bitmap = System.Drawing.Bitmap;

namespace StashLens.ItemVision;

/// <summary>
/// Finds items on game screenshots: the highlighted inventory cell and its icon, and open Inspect
/// windows. Reference icons are loaded once, when the engine is created.
/// </summary>
public sealed class VisionEngine
{
    readonly List<string> _iconFiles = [];
    readonly List<IconTemplate> _icons = [];
    readonly Lock _ocrLock = new();
    TesseractEngine? _ocr;

    public Config Config { get; }
    internal RatStash.Database Database { get; }
    /// <summary>Reference icons that decoded with a usable footprint and alpha.</summary>
    public int LoadedIconCount { get; }
    /// <summary>Why icons failed to load, or empty.</summary>
    public string IconLoadError { get; } = "";

    public VisionEngine(Config config, RatStash.Database database)
    {
        Config = config;
        Database = database;
        if (!config.ProcessingConfig.IconConfig.UseStaticIcons) return;
        string folder = config.PathConfig.StaticIcons;
        if (!Directory.Exists(folder)) { IconLoadError = $"Icon folder not found: {folder}"; return; }
        foreach (string file in Directory.EnumerateFiles(folder, "*.png"))
        {
            if (LoadIcon(file) is not { } icon) continue;
            LoadedIconCount++;
            _iconFiles.Add(file);
            if (config.ProcessingConfig.UseCache) _icons.Add(icon); else icon.Dispose();
        }
        if (LoadedIconCount == 0) IconLoadError = $"No PNG in {folder} is named after a known item and has cells*63+1 pixels per side.";
        Config.Log($"Loaded {LoadedIconCount} icons from {folder}. {IconLoadError}");
    }

    public Inventory NewInventory(Bitmap image) => new(this, image);
    public MultiInspection NewMultiInspection(Bitmap image) => new(this, image);

    /// <summary>The loaded references; without the cache they are read again and owned by the caller.</summary>
    internal IEnumerable<IconTemplate> Icons(out bool owned)
    {
        owned = !Config.ProcessingConfig.UseCache || _icons.Count == 0;
        return owned ? _iconFiles.Select(LoadIcon).OfType<IconTemplate>() : _icons;
    }

    /// <summary>Reads one line with Tesseract. Calls are serialised because the engine is shared.</summary>
    internal string ReadLine(Mat gray)
    {
        lock (_ocrLock)
        {
            _ocr ??= new TesseractEngine(Config.PathConfig.TrainedData, "eng", EngineMode.Default);
            using var pix = Pix.LoadFromMemory(gray.ImEncode(".png"));
            using var page = _ocr.Process(pix, PageSegMode.SingleLine);
            return page.GetText().Trim();
        }
    }

    /// <summary>The screenshot as a 3-channel BGR Mat.</summary>
    internal static Mat Bgr(Bitmap image)
    {
        var mat = image.ToMat();
        if (mat.Channels() == 3) return mat;
        using (mat) return mat.CvtColor(mat.Channels() == 4 ? ColorConversionCodes.BGRA2BGR : ColorConversionCodes.GRAY2BGR);
    }

    /// <summary>
    /// A reference must be named after a database item, measure its cells*63+1 pixels per side,
    /// and have alpha: pixels with alpha above 230 form the match mask.
    /// </summary>
    IconTemplate? LoadIcon(string file)
    {
        if (Database.GetItem(Path.GetFileNameWithoutExtension(file)) is not { } item) return null;
        using var bgra = Cv2.ImRead(file, ImreadModes.Unchanged);
        if (bgra.Channels() != 4 || bgra.Width != item.Width * 63 + 1 || bgra.Height != item.Height * 63 + 1) return null;
        using var alpha = bgra.ExtractChannel(3);
        var mask = alpha.Threshold(230, 255, ThresholdTypes.Binary);
        return new(item, bgra.CvtColor(ColorConversionCodes.BGRA2BGR), mask);
    }
}

internal sealed record IconTemplate(RatStash.Item Item, Mat Pixels, Mat Mask) : IDisposable
{
    public void Dispose() { Pixels.Dispose(); Mask.Dispose(); }
}
