using System.Security.Cryptography;
using StashLens.Recognition;
using Tesseract;
using Rectangle = System.Drawing.Rectangle;

namespace StashLens.Services;

/// <summary>
/// State shared by a run of item text reads: one Tesseract engine per trained-data folder, the
/// name index of the current item list, and the result of every crop set already read. Callers
/// that share a session lock it.
/// </summary>
internal sealed class ItemTextSession : IDisposable
{
    readonly Dictionary<string, TesseractEngine> _engines = [];
    readonly Dictionary<string, (ItemMatch, IReadOnlyList<MarketWord>)> _results = [];
    IReadOnlyList<ItemQuote>? _indexed;
    ItemNameIndex? _index;

    /// <summary>Reads answered from the cache instead of by OCR.</summary>
    internal int CacheHits { get; private set; }
    internal int EnginesLoaded => _engines.Count;

    /// <summary>The name index, built again only when a different item list is passed.</summary>
    internal ItemNameIndex Index(IReadOnlyList<ItemQuote> items)
    {
        if (!ReferenceEquals(items, _indexed)) (_index, _indexed) = (new ItemNameIndex(items), items);
        return _index!;
    }

    /// <summary>SHA-256 of the full flag and every crop's bounds, size and pixels.</summary>
    internal static string Key(IEnumerable<(Rectangle Bounds, PixelImage Pixels)> crops, bool full)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(BitConverter.GetBytes(full));
        foreach (var (bounds, pixels) in crops)
        {
            foreach (int value in new[] { bounds.X, bounds.Y, pixels.Width, pixels.Height }) hash.AppendData(BitConverter.GetBytes(value));
            hash.AppendData(pixels.Rgb);
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    internal bool TryGet(string key, out (ItemMatch, IReadOnlyList<MarketWord>) result)
    {
        if (!_results.TryGetValue(key, out result)) return false;
        CacheHits++;
        return true;
    }

    internal void Store(string key, (ItemMatch, IReadOnlyList<MarketWord>) result) => _results[key] = result;

    /// <summary>The English engine for this trained-data folder, created on first use.</summary>
    internal TesseractEngine Engine(string directory)
    {
        if (!_engines.TryGetValue(directory, out var engine)) _engines[directory] = engine = new(directory, "eng", EngineMode.Default);
        return engine;
    }

    public void Dispose()
    {
        foreach (var engine in _engines.Values) engine.Dispose();
        _engines.Clear();
    }
}
