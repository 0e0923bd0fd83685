/*
 * Turns a screenshot into a scan summary. Tiles come either from fixed regions cut into square
 * cells of the configured size or from the automatic grid detector, and both paths end in
 * ScanCells. ScanCells reads the bitmap into a pixel buffer once and hands every in-bounds tile to
 * the hybrid recognizer in one batch. Any in-bounds tile the batch did not return is recognized on
 * its own with the same OCR reader. The results then become highlight hits, per-cell diagnostic
 * lines and decision counts.
 */
using System.IO;
using System.Drawing;
using StashLens.Models;
using StashLens.Recognition;

namespace StashLens.Services;

/// <summary>
/// Progress is reported first as (0, Total) and then once after each tile, so Completed ends equal
/// to Total.
/// </summary>
public readonly record struct ScanProgress(int Completed, int Total);

/// <summary>
/// The hybrid scanning pipeline:
/// grid detection → icon recognition → OCR fallback → penetration filter.
/// </summary>
public sealed class AmmoScanner
{
    private readonly HybridRecognizer _recognizer;
    /// <summary>
    /// Normalized catalog codes, passed to every TesseractLabelReader that ScanCells creates.
    /// </summary>
    private readonly IReadOnlySet<string> _supportedNames;

    public AmmoScanner(AmmoCatalog catalog)
    {
        _supportedNames = catalog.Entries.Select(e => AmmoCatalog.Normalize(e.Code)).ToHashSet();
        // The recognizer gets the path of icon-references.json in the Assets folder under the
        // application's base directory.
        _recognizer = new HybridRecognizer(catalog, Path.Combine(AppContext.BaseDirectory,
            "Assets", "icon-references.json"));
    }

    public AmmoScanner(
        AmmoCatalog catalog,
        IReadOnlyList<IconReference> references,
        IReadOnlyList<MaskedIconReference>? maskedReferences = null,
        IReadOnlyList<VerifiedAmmoItem>? trustedItems = null,
        InventoryFontOcr? sourceFont = null,
        AmmoLibrary? priceLibrary = null)
    {
        _supportedNames = catalog.Entries.Select(e => AmmoCatalog.Normalize(e.Code)).ToHashSet();
        // The caller's lists are turned into arrays before they reach the recognizer, and the font
        // goes through CombinedFont first.
        _recognizer = new HybridRecognizer(catalog, [.. references], maskedReferences?.ToArray(),
            trustedItems?.ToArray(), CombinedFont(sourceFont), priceLibrary);
    }

    /// <summary>Library glyphs augmented with glyphs learned from the stash's own screenshots.</summary>
    private static InventoryFontOcr? CombinedFont(InventoryFontOcr? source)
    {
        string path = Path.Combine(AppContext.BaseDirectory, "Assets", "inventory-font.json");
        InventoryFontOcr? library = File.Exists(path) ? InventoryFontOcr.Load(path) : null;
        // If both fonts exist they are merged. If only one exists it is used alone, and with
        // neither the result is null.
        return source is not null && library is not null
            ? InventoryFontOcr.Merge(library, source) : source ?? library;
    }

    public ScanSummary Scan(Bitmap image, IReadOnlyList<ScanRegion> regions, AppSettings settings,
        CancellationToken cancellation, IProgress<ScanProgress>? progress = null)
    {
        var tiles = new List<Rectangle>();
        foreach (var region in regions)
        {
            // For example, with a region 100 pixels wide and a cell size of 30, columns start at
            // X, X+30 and X+60. X+90 is rejected because 90+30 exceeds 100, so the leftover
            // 10-pixel strip is never scanned.
            for (int y = region.Y; y + settings.CellSize <= region.Y + region.Height; y += settings.CellSize)
            {
                for (int x = region.X; x + settings.CellSize <= region.X + region.Width; x += settings.CellSize)
                {
                    tiles.Add(new Rectangle(x, y, settings.CellSize, settings.CellSize));
                }
            }
        }

        return ScanCells(image, tiles, settings, cancellation, progress);
    }

    /// <summary>
    /// Scans the cells the grid detector finds in a screenshot. When the OCR engine cannot start,
    /// the detected cells still come back for preview, with the failure as the warning.
    /// </summary>
    public (ScanSummary Summary, string? Warning) ScanAutomatically(Bitmap image, AppSettings settings,
        CancellationToken cancellation, IProgress<ScanProgress>? progress = null)
    {
        // Detection runs outside the try, so its exceptions propagate. Only a missing native
        // library or a Tesseract failure inside ScanCells becomes a warning.
        var tiles = new AutomaticGridDetector().Detect(image, cancellation);
        try
        {
            return (ScanCells(image, tiles, settings, cancellation, progress), null);
        }
        catch (Exception error) when (error is DllNotFoundException or Tesseract.TesseractException)
        {
            // No hits and zero counts, but the detected tiles are kept so they can still be
            // previewed.
            return (new ScanSummary([], 0, 0, tiles), error.Message);
        }
    }

    public ScanSummary ScanCells(Bitmap image, IReadOnlyList<Rectangle> tiles, AppSettings settings,
        CancellationToken cancellation, IProgress<ScanProgress>? progress = null)
    {
        cancellation.ThrowIfCancellationRequested();
        progress?.Report(new ScanProgress(0, tiles.Count));
        settings = settings.Snapshot();
        var pixels = BitmapPixels.Read(image);
        var results = new List<SlotResult>();
        // One reader serves both the batch and the per-tile path and is disposed when the scan
        // ends. The confidence is clamped into 0–1, so a setting of 1.5 becomes 1.
        using var reader = new TesseractLabelReader(null, true,
            (float)Math.Clamp(settings.MinimumOcrConfidence, 0d, 1d), _supportedNames);
        // Only tiles at least 8×8 and lying wholly inside the image are recognized. Tiles that
        // fail this check produce no result, so results.Count can be smaller than tiles.Count.
        var recognized = _recognizer.RecognizePricedCells(pixels, tiles.Where(tile =>
            tile.Width >= 8 && tile.Height >= 8 && tile.Left >= 0 && tile.Top >= 0 &&
            tile.Right <= image.Width && tile.Bottom <= image.Height).ToArray(),
            settings.MinimumPenetration, settings.MinimumOcrConfidence, cancellation,
            settings.AmmoPreferences, reader);
        int completed = 0;
        foreach (var tile in tiles)
        {
            cancellation.ThrowIfCancellationRequested();
            // The lookup is keyed by the rectangle. A rectangle listed twice finds the same entry
            // and adds its result twice.
            if (recognized.TryGetValue(tile, out var result))
            {
                results.Add(result);
            }
            else if (tile.Width >= 8 && tile.Height >= 8 && tile.Left >= 0 && tile.Top >= 0 &&
                     tile.Right <= image.Width && tile.Bottom <= image.Height)
            {
                results.Add(_recognizer.Recognize(pixels, tile, reader, settings.MinimumPenetration,
                    settings.MinimumOcrConfidence, cancellation, settings.AmmoPreferences));
            }

            // Skipped out-of-bounds tiles still advance the progress count.
            progress?.Report(new ScanProgress(++completed, tiles.Count));
        }

        // Keep results are always highlighted, and Sell results only when ShowSellHighlights is
        // on. Each label is "code (calibre)", with "Pen N" as the detail, or the reason when no
        // penetration was found.
        var hits = results
            .Where(result => result.Decision == AmmoDecision.Keep ||
                (settings.ShowSellHighlights && result.Decision == AmmoDecision.Sell))
            .Select(result => new AmmoHit(result.Bounds,
                $"{result.DisplayCode} ({result.Calibre})",
                result.Penetration is int pen ? $"Pen {pen}" : result.Reason, result.Decision,
                (float)result.Confidence))
            .ToList();
        // One diagnostic line per result: its position, decision, code or "?", and reason,
        // followed by each OCR reading as pass:text(percent).
        var samples = results.Select(result => $"[{result.Bounds.X},{result.Bounds.Y}] " +
            $"{result.Decision}: {result.Code ?? "?"} {result.Reason}; " +
            string.Join(" | ", result.Readings.Select(o => $"{o.Pass}:{o.Text}({o.Confidence:P0})")))
            .ToArray();

        // Uncertain counts only plausible ammo left Unknown, so empty cells and non-ammo never
        // inflate it.
        return new ScanSummary(hits, results.Count, results.Count(r => !r.Empty && r.PlausibleAmmo && r.Decision == AmmoDecision.Unknown),
            tiles, results.Count(r => r.Empty), samples, results, Keep: results.Count(r => r.Decision == AmmoDecision.Keep),
            Sell: results.Count(r => r.Decision == AmmoDecision.Sell),
            NonAmmo: results.Count(r => !r.Empty && !r.PlausibleAmmo));
    }
}
