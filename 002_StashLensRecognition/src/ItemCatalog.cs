/*
 * Builds, stores and reloads a price snapshot of game items. FetchAsync downloads an item document
 * and a name document, and Parse joins them into validated ItemQuote records stamped with the
 * retrieval time. ItemSnapshot.Save writes that snapshot as JSON, and Load reads it back. Load
 * returns an empty snapshot instead of throwing when the file is unreadable or fails the same size
 * and range limits that Parse applies.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace StashLens.Recognition;

public sealed record ItemQuote(
    string Id,
    string Name,
    string ShortName,
    int Width,
    int Height,
    int? Market24h,
    int? TraderRubles,
    string Trader,
    DateTimeOffset Updated,
    bool NoFlea
)
{
    [System.Text.Json.Serialization.JsonIgnore]
    public int Slots => checked(Width * Height);

    [System.Text.Json.Serialization.JsonIgnore]
    public int? MarketPerSlot => Market24h is { } price ? price / Slots : null;

    [System.Text.Json.Serialization.JsonIgnore]
    public string MarketText => Market24h is { } price ? $"{price:N0} ₽" : "Unavailable";

    [System.Text.Json.Serialization.JsonIgnore]
    public string TraderText => TraderRubles is { } price ? $"{price:N0} ₽ · {Trader}" : "Unavailable";
}

public sealed record ItemSnapshot(DateTimeOffset RetrievedAt, IReadOnlyList<ItemQuote> Items)
{
    public static ItemSnapshot Load(string path)
    {
        try
        {
            var loaded = JsonSerializer.Deserialize<ItemSnapshot>(File.ReadAllText(path));
            // Every check returns the same empty snapshot, so callers tell failure apart by
            // Items.Count being 0. Width and height are tested before MarketPerSlot, and || stops
            // early, so a zero width is rejected before it can cause a divide by zero. A null
            // market price passes the range test. Repeated Ids also reject the whole file.
            if (loaded?.Items is null || loaded.Items.Count == 0 || loaded.Items.Count > 20000 ||
                loaded.Items.Any(i => i.Name.Length is < 2 or > 250 || i.Width is < 1 or > 20 || i.Height is < 1 or > 20 ||
                    i.MarketPerSlot is < 1 or > 500_000_000) || loaded.Items.Select(i => i.Id).Distinct().Count() != loaded.Items.Count)
                return new ItemSnapshot(default, Array.Empty<ItemQuote>());
            return loaded;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new ItemSnapshot(default, Array.Empty<ItemQuote>());
        }
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Writing the full text to a side file and then moving it over the target means the target
        // is only replaced after the whole JSON has been written.
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this));
        File.Move(temp, path, overwrite: true);
    }
}

/// <summary>Unauthenticated Tarkov.dev cached item data. No secrets are stored.</summary>
public static class ItemCatalog
{
    public const string ItemsUrl = "https://json.tarkov.dev/regular/items";
    public const string NamesUrl = "https://json.tarkov.dev/regular/items_en";
    private static readonly Dictionary<string, string> Traders = new()
    {
        ["54cb50c76803fa8b248b4571"] = "Prapor", ["54cb57776803fa99248b456e"] = "Therapist",
        ["579dc571d53a0658a154fbec"] = "Fence", ["58330581ace78e27b8b10cee"] = "Skier",
        ["5935c25fb3acc3127c3d8cd9"] = "Peacekeeper", ["5a7c2eca46aef81a7ca2145d"] = "Mechanic",
        ["5ac3b934156ae10c4430e83c"] = "Ragman", ["5c0647fdd443bc2504c2d371"] = "Jaeger",
        ["6617beeaa9cfa777ca915b7c"] = "Ref"
    };

    public static async Task<ItemSnapshot> FetchAsync(HttpClient client, CancellationToken token)
    {
        // The two downloads run one after the other, and HTTP errors or cancellation propagate.
        // The retrieval time is taken after both have finished.
        var items = await client.GetStringAsync(ItemsUrl, token);
        var names = await client.GetStringAsync(NamesUrl, token);
        return Parse(items, names, DateTimeOffset.UtcNow);
    }

    public static ItemSnapshot Parse(string itemsJson, string namesJson, DateTimeOffset retrieved)
    {
        using var doc = JsonDocument.Parse(itemsJson);
        using var nameDoc = JsonDocument.Parse(namesJson);
        var items = doc.RootElement.GetProperty("data").GetProperty("items");
        var names = nameDoc.RootElement.GetProperty("data");
        // Looks up a localized string by the key found in the item document; a missing or
        // non-string entry gives "", which the name-length check then rejects.
        string Name(string key) => names.TryGetProperty(key, out var node) && node.ValueKind == JsonValueKind.String ? node.GetString() ?? "" : "";

        // Yields a value only for a JSON integer that fits in Int32 and is above 0; zero,
        // negative, fractional, too large or missing values all become null.
        static int? Positive(JsonElement node, string key) =>
            node.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var value) && value > 0 ? value : null;
        static string Text(JsonElement node, string key) =>
            node.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

        var quotes = new List<ItemQuote>();
        var seenIds = new HashSet<string>();
        foreach (var entry in items.EnumerateObject())
        {
            var node = entry.Value;
            var id = Text(node, "id");
            // Checks duplicates on the property key before any other test, so a repeated key
            // aborts the whole parse even if that entry would later be skipped.
            if (!seenIds.Add(entry.Name)) throw new InvalidDataException("Duplicate item ID");
            // Entries whose inner id differs from their key, or is not 24 lowercase hex
            // characters, are dropped silently.
            if (id != entry.Name || !Regex.IsMatch(id, "^[a-f0-9]{24}$")) continue;
            var name = Name(Text(node, "name"));
            var shortName = Name(Text(node, "shortName"));
            var width = Positive(node, "width") ?? 0; var height = Positive(node, "height") ?? 0;
            if (name.Length is < 2 or > 250 || width is < 1 or > 20 || height is < 1 or > 20) continue;
            var noFlea = node.TryGetProperty("types", out var types) && types.ValueKind == JsonValueKind.Array &&
                types.EnumerateArray().Any(v => v.GetString() == "noFlea");
            int? trader = null;
            string traderName = "";
            // Keeps the highest priceRUB across sell offers; because the comparison is strictly
            // greater, a tie keeps the earlier trader. Offers of 10,000 and 12,000 give 12,000
            // with the second offer's trader. Unknown trader ids are labelled "Trader".
            if (node.TryGetProperty("sellToTrader", out var sells) && sells.ValueKind == JsonValueKind.Array)
                foreach (var sell in sells.EnumerateArray())
                    if (Positive(sell, "priceRUB") is { } price && (trader is null || price > trader))
                    {
                        trader = price;
                        traderName = Traders.GetValueOrDefault(Text(sell, "trader"), "Trader");
                    }
            // AssumeUniversal reads timestamps without an offset as UTC, and an unparseable value
            // leaves updated at its default.
            DateTimeOffset.TryParse(Text(node, "updated"), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var updated);
            quotes.Add(new ItemQuote(id, name, shortName, width, height,
                noFlea ? null : Positive(node, "avg24hPrice"), trader, traderName, updated, noFlea));
        }
        // Throws instead of returning an empty snapshot, unlike Load.
        if (quotes.Count == 0) throw new InvalidDataException("No usable item data returned");
        return new ItemSnapshot(retrieved, quotes);
    }
}
