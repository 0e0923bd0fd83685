using System.Text.Json;
using System.Text.RegularExpressions;
using StashLens.Models;

namespace StashLens.Recognition;

/// <summary>
/// Current ammunition stats from the same tarkov.dev item and English name dictionaries that
/// ItemCatalog and AmmoPrices read, kept in a local cache file.
/// </summary>
public sealed class AmmoMetadataService(HttpClient client)
{
    public const string Source = ItemCatalog.ItemsUrl + " + items_en";

    /// <summary>A saved snapshot older than this is served only when a refresh fails, and then marked stale.</summary>
    public static readonly TimeSpan CacheLifetime = TimeSpan.FromHours(24);

    /// <summary>
    /// Returns the saved snapshot while it is fresh, unless refresh is set. A failed download
    /// falls back to the saved snapshot, or an empty one, with the failure in its diagnostics.
    /// </summary>
    public async Task<AmmoMetadataSnapshot> GetCurrentAsync(string cacheFile, CancellationToken cancellation, bool refresh = false)
    {
        var cached = LoadCache(cacheFile);
        if (!refresh && cached.Items.Count > 0 && !cached.IsStale) return cached;
        try
        {
            var items = await client.GetStringAsync(ItemCatalog.ItemsUrl, cancellation);
            var names = await client.GetStringAsync(ItemCatalog.NamesUrl, cancellation);
            var snapshot = Parse(items, names, DateTimeOffset.UtcNow);
            // A snapshot the app's catalog would refuse must not replace the saved one.
            AmmoCatalog.ValidateCurrentItems(snapshot.Items);
            Save(snapshot, cacheFile);
            return snapshot;
        }
        catch (Exception error) when (error is HttpRequestException or IOException or InvalidDataException or JsonException
            or KeyNotFoundException or InvalidOperationException || error is OperationCanceledException && !cancellation.IsCancellationRequested)
        {
            return cached with { Diagnostics = [.. cached.Diagnostics, "Ammunition metadata refresh unavailable: " + error.Message] };
        }
    }

    /// <summary>
    /// Loose rounds are the "ammo" items with a known calibre; packs are the "ammoBox" items that
    /// AmmoPackRegistry binds to exactly one of them.
    /// </summary>
    public static AmmoMetadataSnapshot Parse(string itemsJson, string namesJson, DateTimeOffset retrieved)
    {
        using var itemsDocument = JsonDocument.Parse(itemsJson);
        using var namesDocument = JsonDocument.Parse(namesJson);
        var items = itemsDocument.RootElement.GetProperty("data").GetProperty("items");
        var english = namesDocument.RootElement.GetProperty("data");
        string Text(JsonElement node, string key) =>
            node.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
        string Name(string key) => Text(english, key);
        var rounds = new List<VerifiedAmmoItem>();
        foreach (var entry in items.EnumerateObject())
        {
            var node = entry.Value;
            var id = Text(node, "id");
            if (id != entry.Name || !Regex.IsMatch(id, "^[a-f0-9]{24}$") || !node.TryGetProperty("types", out var types)
                || types.ValueKind != JsonValueKind.Array || !types.EnumerateArray().Any(t => t.ValueKind == JsonValueKind.String && t.GetString() == "ammo")
                || types.EnumerateArray().Any(t => t.ValueKind == JsonValueKind.String && t.GetString() == "ammoBox")
                || !node.TryGetProperty("properties", out var properties) || properties.ValueKind != JsonValueKind.Object
                || Text(properties, "propertiesType") != "ItemPropertiesAmmo"
                || AmmoPrices.CanonicalCalibre(Text(properties, "caliber")) is not { } calibre
                || !properties.TryGetProperty("penetrationPower", out var penetration) || penetration.ValueKind != JsonValueKind.Number
                || !penetration.TryGetInt32(out var pen) || pen is < 0 or > 1000) continue;
            var code = Name(Text(node, "shortName"));
            var fullName = Name(Text(node, "name"));
            if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(fullName)) continue;
            // Flares and grenades carry a penetration value that means nothing against armour.
            var ammoType = Text(properties, "ammoType");
            rounds.Add(new VerifiedAmmoItem(id, code, calibre, pen, fullName, Text(node, "gridImageLink"),
                node.TryGetProperty("width", out var w) && w.TryGetInt32(out var width) ? width : 1,
                node.TryGetProperty("height", out var h) && h.TryGetInt32(out var height) ? height : 1,
                Text(node, "iconLink"), Text(node, "baseImageLink"),
                PenetrationApplicable: ammoType is "" or "bullet" or "buckshot"));
        }
        if (rounds.Count == 0) throw new InvalidDataException("No usable ammunition metadata returned");
        var packs = AmmoPackRegistry.ParseItems(items, english, rounds);
        return new AmmoMetadataSnapshot(rounds, retrieved, Source, false, false,
            [$"{rounds.Count} rounds and {packs.Count} packs from {Source}"], packs);
    }

    /// <summary>
    /// A missing or unreadable cache, or one whose packs do not bind to its rounds, gives an empty
    /// snapshot.
    /// </summary>
    public static AmmoMetadataSnapshot LoadCache(string path)
    {
        try
        {
            var cache = File.Exists(path) ? JsonSerializer.Deserialize<CacheFile>(File.ReadAllText(path), HybridRecognizer.JsonOptions) : null;
            if (cache?.Items is { Length: > 0 })
            {
                AmmoPackRegistry.Validate(cache.Packs ?? [], cache.Items);
                return new AmmoMetadataSnapshot(cache.Items, cache.RetrievedAt, cache.Source, true,
                    DateTimeOffset.UtcNow - cache.RetrievedAt > CacheLifetime, [], cache.Packs ?? []);
            }
        }
        catch (Exception error) when (error is IOException or JsonException or InvalidDataException or UnauthorizedAccessException
            or ArgumentException)
        {
            return Empty([$"Saved ammunition metadata unreadable: {error.Message}"]);
        }
        return Empty([]);
    }

    private static AmmoMetadataSnapshot Empty(IReadOnlyList<string> diagnostics) =>
        new([], default, Source, true, true, diagnostics, []);

    private static void Save(AmmoMetadataSnapshot snapshot, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The move keeps an interrupted write from replacing the previous cache.
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(new CacheFile(snapshot.RetrievedAt, snapshot.Source,
            [.. snapshot.Items], [.. snapshot.Packs ?? []]), HybridRecognizer.JsonOptions));
        File.Move(temp, path, overwrite: true);
    }

    private sealed record CacheFile(DateTimeOffset RetrievedAt, string Source, VerifiedAmmoItem[] Items, VerifiedAmmoItem[]? Packs);
}
