/*
 * Reads text from label images with Tesseract and returns normalized readings, caching each result
 * by alphabet, segmentation mode and a SHA-256 hash of the image. Passes whose name begins with
 * "component-" use a separate engine loaded from tessdata/market when that model exists. Other
 * passes use the default engine, and can be retried on an accurate engine from the same directory
 * when the fallback policy asks for it. Both extra engines are created only when first needed and
 * are released in Dispose. Two records at the end describe cropped images and the results of
 * reading a trader screen.
 */
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using StashLens.Models;
using StashLens.Recognition;
using Tesseract;

namespace StashLens.Services;

public sealed class TesseractLabelReader : ILabelReader, IDisposable
{
    readonly TesseractEngine _engine;
    TesseractEngine? _accurate, _components;
    readonly bool _useAccurateFallback;
    readonly float _fallbackBelow;
    readonly IReadOnlySet<string> _knownNames;
    /// <summary>
    /// Holds the final reading for each key, including any fallback swap, so a repeated image never
    /// runs OCR a second time.
    /// </summary>
    readonly Dictionary<string, OcrReading> _cache = [];

    public TesseractLabelReader(string? tessdata = null, bool useAccurateFallback = false, float fallbackBelow = 0.68f,
        IEnumerable<string>? supportedNames = null)
    {
        _useAccurateFallback=useAccurateFallback;_fallbackBelow=fallbackBelow;
        // Names are normalized the same way OCR text is, so that the fallback policy compares like
        // with like; a null list gives an empty set.
        _knownNames = (supportedNames ?? []).Select(AmmoCatalog.Normalize).ToHashSet(StringComparer.Ordinal);
        TesseractEnviornment.CustomSearchPath = AppContext.BaseDirectory;
        // On Windows, a missing native DLL is reported here with a clear message instead of
        // failing later inside the engine constructor.
        if(OperatingSystem.IsWindows()) foreach(var library in new[]{"tesseract50.dll","leptonica-1.82.0.dll"})
            if(!File.Exists(Path.Combine(AppContext.BaseDirectory,"x64",library)))
                throw new DllNotFoundException($"Missing native OCR library: x64/{library}. Extract the complete package.");
        _engine = new(tessdata ?? Path.Combine(AppContext.BaseDirectory, "tessdata"), "eng", EngineMode.Default);
        _engine.SetVariable("tessedit_char_whitelist", "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-. ");
    }
    public OcrReading Read(PixelImage label, string pass, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        var pgm = label.Pgm();
        var segmentation = LabelOcrPasses.PageSegmentation(pass);
        var alphabet = LabelOcrPasses.Alphabet(pass);
        // The pass name is left out of the key, so passes that share an alphabet and segmentation
        // mode reuse one reading; the line below restamps Pass.
        var key = alphabet + ":" + segmentation + ":" + Convert.ToHexString(SHA256.HashData(pgm));
        if (_cache.TryGetValue(key, out var cached)) return cached with { Pass = pass };
        using var pix = Pix.LoadFromMemory(pgm);
        var accurateDirectory = Path.Combine(AppContext.BaseDirectory, "tessdata",
            "market");
        // The component engine is used only when its model file is present; otherwise these passes
        // run on the default engine.
        var useAccurate = pass.StartsWith("component-", StringComparison.Ordinal) &&
            File.Exists(Path.Combine(accurateDirectory, "eng.traineddata"));
        if (useAccurate && _components is null)
        {
            _components = new(accurateDirectory, "eng", EngineMode.Default);
            _components.SetVariable("classify_enable_learning", "0");
            _components.SetVariable("tessedit_enable_doc_dict", "0");
        }
        var engine = useAccurate ? _components! : _engine;
        // The whitelist is set again on every call because the engines are shared between passes,
        // so concurrent calls on one instance would interfere with each other.
        engine.SetVariable("tessedit_char_whitelist", alphabet);
        using var page = engine.Process(pix, (PageSegMode)segmentation);
        var text = page.GetText().Trim(); var primary = new OcrReading(AmmoCatalog.Normalize(text), page.GetMeanConfidence(), pass,
            null, useAccurate ? "accurate-component" : null, RawText: text);
        // The retry applies only to passes on the default engine, and only when the fallback is
        // switched on, the policy flags the reading and the model file exists.
        if (!useAccurate && _useAccurateFallback && AmmoOcrFallbackPolicy.NeedsRetry(primary, _knownNames) &&
            File.Exists(Path.Combine(accurateDirectory, "eng.traineddata")))
        {
            _accurate ??= new(accurateDirectory, "eng", EngineMode.Default);
            _accurate.SetVariable("tessedit_char_whitelist", alphabet);
            using var fallbackPage = _accurate.Process(pix, (PageSegMode)segmentation);
            var fallbackText = fallbackPage.GetText().Trim(); var fallback = new OcrReading(AmmoCatalog.Normalize(fallbackText),
                fallbackPage.GetMeanConfidence(), pass, RawText: fallbackText);
            if (AmmoOcrFallbackPolicy.UseRetry(primary, fallback, _knownNames, _fallbackBelow))
                primary = fallback with { ReaderModel = "accurate", PriorText = primary.Text, PriorConfidence = primary.Confidence };
        }
        _cache[key] = primary; return primary;
    }
    public void Dispose() { _components?.Dispose(); _accurate?.Dispose(); _engine.Dispose(); }
}

internal sealed record TraderOcrCrop(Rectangle Bounds, string PngBase64, string Sha256);

internal sealed record TraderScreenRead(
    IReadOnlyList<TraderCountdown> Timers,
    IReadOnlyList<MarketWord> Words,
    IReadOnlyList<TraderSyncState>? States = null, IReadOnlyList<TraderOcrCrop>? Crops = null);
