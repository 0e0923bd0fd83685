/*
 * Keeps a map of per-round ammunition prices and formats them as short labels, fetched from a
 * GraphQL service with a fallback to a pair of JSON dictionaries. Both parsers build AmmoPrice
 * rows, and the constructor filters them down to one agreed quote per normalized code and calibre.
 * Load and Save persist that filtered map as a JSON array. Label then hides any quote older than
 * seven days or dated more than five minutes ahead of the caller's clock. FetchAsync throws only
 * when both services fail or the caller cancels.
 */
using System.Net.Http.Json;
using System.Text.Json;
using StashLens.Models;

namespace StashLens.Recognition;

/// <summary>A fresh whole-round ammunition price from the tarkov.dev 24h market average.</summary>
public sealed record AmmoPrice(string Code, string Calibre, int RublesPerRound, DateTimeOffset RetrievedAt,
    string Source, string Kind);

/// <summary>Small local, current-only price map. Missing or stale rows simply leave outputs unchanged.</summary>
public sealed class AmmoPrices
{
    public const string Endpoint = "https://api.tarkov.dev/graphql";
    public const string JsonEndpoint = "https://json.tarkov.dev/regular/items";
    public const string EnglishEndpoint = "https://json.tarkov.dev/regular/items_en";
    /// <summary>
    /// Keyed by the normalized code plus the calibre text as given, so codes differing only in what
    /// Normalize strips share one entry.
    /// </summary>
    private readonly Dictionary<(string Code, string Calibre), AmmoPrice> _quotes = new();
    public int Count => _quotes.Count;
    public AmmoPrices(IEnumerable<AmmoPrice> quotes)
    {
        // Rows are kept only if they have a positive price, a code that is non-blank after
        // normalizing, a calibre, one of the two service sources and the 24h-average kind.
        // Anything else, including rows read back from a saved file, is dropped here.
        foreach (IGrouping<(string, string), AmmoPrice> group in quotes.Where(q => q is not null && q.RublesPerRound > 0
                && !string.IsNullOrWhiteSpace(q.Code) && AmmoCatalog.Normalize(q.Code).Length > 0
                && !string.IsNullOrWhiteSpace(q.Calibre)
                && q.Source is Endpoint or JsonEndpoint
                && q.Kind == "24h market average")
            .GroupBy(q => (AmmoCatalog.Normalize(q.Code), q.Calibre)))
        {
            // Only the newest retrieval time in each group counts; older rows for the same round
            // are ignored.
            DateTimeOffset latest = group.Max(q => q.RetrievedAt);
            AmmoPrice[] current = group.Where(q => q.RetrievedAt == latest).ToArray();
            // At least one row always has the latest time, so Count is 1 exactly when those rows
            // agree on a price. If two rows at the same time say 120 and 130, the round gets no
            // entry at all. Group keys are unique, so Add cannot meet a duplicate.
            if (current.Select(q => q.RublesPerRound).Distinct().Take(2).Count() == 1)
                _quotes.Add(group.Key, current[0]);
        }
    }

    public static AmmoPrices Load(string path)
    {
        try
        {
            // A missing file gives an empty map rather than an error, and a JSON null also becomes
            // empty.
            AmmoPrice[] quotes = File.Exists(path)
                ? JsonSerializer.Deserialize<AmmoPrice[]>(File.ReadAllText(path), HybridRecognizer.JsonOptions) ?? []
                : [];
            // Current market caches expire after seven days. Old records must not
            // keep ordinary rounds priced after tarkov.dev stops reporting them.
            return new AmmoPrices(quotes);
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        {
            // Unreadable or malformed files give an empty map, so the caller shows no prices.
            return new AmmoPrices([]);
        }
    }

    public string? Label(string? code, string? calibre, DateTimeOffset now)
    {
        // The window is measured against the caller's now: a quote from eight days ago, or one
        // dated ten minutes in the future, yields null just like a missing entry.
        if (code is null || calibre is null
            || !_quotes.TryGetValue((AmmoCatalog.Normalize(code), calibre), out AmmoPrice? quote)
            || now - quote.RetrievedAt > TimeSpan.FromDays(7)
            || quote.RetrievedAt - now > TimeSpan.FromMinutes(5))
            return null;
        // N0 uses the current culture's digit grouping, so 1234 shows as "~₽1,234/rd" under an
        // English culture.
        return $"~₽{quote.RublesPerRound:N0}/rd";
    }

    public void Save(string path)
    {
        // The full path is resolved first, so a bare file name still has a parent directory to
        // create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string temp = path + ".tmp";
        // Only the quotes that passed the constructor's filter are written.
        File.WriteAllText(temp, JsonSerializer.Serialize(_quotes.Values.ToArray(), HybridRecognizer.JsonOptions));
        // Writing to a side file and then moving it over the target means a failed write leaves
        // the previous file in place.
        File.Move(temp, path, overwrite: true);
    }

    public static async Task<AmmoPrices> FetchAsync(HttpClient client, CancellationToken cancellation)
    {
        // tarkov.dev exposes the current market average on both production
        // mirrors. Prefer GraphQL when it is actually available, but do not make
        // the 24-hour average disappear during an API-only outage or malformed
        // response.
        Exception? graphqlFailure;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint)
            {
                Content = JsonContent.Create(new { query =
                    "{ items(type: ammo) { shortName avg24hPrice properties { ... on ItemPropertiesAmmo { caliber } } } }" }),
            };
            using HttpResponseMessage response = await client.SendAsync(request, cancellation);
            // A non-success status becomes an HttpRequestException, which sends control to the
            // JSON fallback.
            response.EnsureSuccessStatusCode();
            AmmoPrices graphql = ParseResponse(await response.Content.ReadAsStringAsync(cancellation), DateTimeOffset.UtcNow);
            // A well-formed reply with no usable rounds is treated as a failure too, so it falls
            // through to the JSON fallback rather than replacing prices with nothing.
            if (graphql.Count == 0)
                throw new InvalidDataException("No supported GraphQL ammunition prices returned");
            return graphql;
        }
        catch (Exception error) when (IsRefreshFailure(error, cancellation))
        {
            // Kept so that, if the fallback also fails, both causes are reported together.
            graphqlFailure = error;
        }

        // A failure caught while the caller's token was already cancelled still lands here, so
        // this stops before the fallback downloads start.
        cancellation.ThrowIfCancellationRequested();
        try
        {
            Task<string>[] downloads =
            [
                GetJsonAsync(client, JsonEndpoint, cancellation),
                GetJsonAsync(client, EnglishEndpoint, cancellation),
            ];
            // The item and translation dictionaries download in parallel; if either fails, the
            // whole fallback fails.
            string[] bodies = await Task.WhenAll(downloads);
            cancellation.ThrowIfCancellationRequested();
            AmmoPrices jsonPrices = ParseJsonResponse(bodies[0], bodies[1], DateTimeOffset.UtcNow);
            if (jsonPrices.Count == 0)
                throw new InvalidDataException("No supported JSON ammunition prices returned");
            return jsonPrices;
        }
        catch (Exception error) when (IsRefreshFailure(error, cancellation))
        {
            // Cancellation by the caller is not wrapped; it propagates as
            // OperationCanceledException.
            throw new HttpRequestException("Both tarkov.dev price services returned unavailable or invalid data",
                new AggregateException(graphqlFailure, error));
        }
    }

    /// <summary>
    /// A cancellation exception while the caller's token is not cancelled, such as an HttpClient
    /// timeout, counts as an ordinary refresh failure.
    /// </summary>
    private static bool IsRefreshFailure(Exception error, CancellationToken cancellation) =>
        error is HttpRequestException or IOException or InvalidDataException or JsonException
            || (error is OperationCanceledException && !cancellation.IsCancellationRequested);

    private static async Task<string> GetJsonAsync(HttpClient client, string endpoint,
        CancellationToken cancellation)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
        request.Headers.Accept.ParseAdd("application/json");
        using HttpResponseMessage response = await client.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, cancellation);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cancellation);
    }

    public static AmmoPrices ParseResponse(string json, DateTimeOffset retrieved)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        // Rejects non-object roots, duplicate fields at any depth, and any non-empty errors member
        // before data is looked at.
        ValidateEnvelope(document.RootElement);
        if (!document.RootElement.TryGetProperty("data", out JsonElement data)
            || data.ValueKind != JsonValueKind.Object
            || !data.TryGetProperty("items", out JsonElement items)
            || items.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("Price service returned no item data");

        var prices = new List<AmmoPrice>();
        foreach (JsonElement item in items.EnumerateArray())
        {
            // A price that is not a whole number in Int32 range, such as 120.5, or that is zero or
            // negative, makes the item silently skipped.
            if (item.ValueKind != JsonValueKind.Object
                || !item.TryGetProperty("avg24hPrice", out JsonElement price)
                || price.ValueKind != JsonValueKind.Number || !price.TryGetInt32(out int rubles) || rubles <= 0
                || !item.TryGetProperty("properties", out JsonElement properties)
                || properties.ValueKind != JsonValueKind.Object
                || !properties.TryGetProperty("caliber", out JsonElement caliberElement)
                || caliberElement.ValueKind != JsonValueKind.String)
                continue;

            // Unknown vendor caliber labels must not silently disappear into
            // generic .300 or heavy-armor pricing/arbitration.
            string? calibre = CanonicalCalibre(caliberElement.GetString());
            if (calibre is null) continue;
            if (!item.TryGetProperty("shortName", out JsonElement shortName)
                || shortName.ValueKind != JsonValueKind.String) continue;
            string? code = shortName.GetString();
            if (string.IsNullOrWhiteSpace(code)) continue;
            // Every row gets the same retrieval time, so any duplicate code in one calibre with
            // differing prices is later dropped by the constructor.
            prices.Add(new(code, calibre, rubles, retrieved, Endpoint, "24h market average"));
        }
        return new(prices);
    }

    /// <summary>Parse tarkov.dev JSON item and translation dictionaries; omits ambiguous labels.</summary>
    public static AmmoPrices ParseJsonResponse(string itemsJson, string englishJson, DateTimeOffset retrieved)
    {
        using JsonDocument itemsDocument = JsonDocument.Parse(itemsJson);
        using JsonDocument englishDocument = JsonDocument.Parse(englishJson);
        ValidateEnvelope(itemsDocument.RootElement);
        ValidateEnvelope(englishDocument.RootElement);
        // Unlike the GraphQL reply, items here is an object keyed by item ID, and the translation
        // data is a flat object of key to text.
        if (!itemsDocument.RootElement.TryGetProperty("data", out JsonElement itemsData)
            || itemsData.ValueKind != JsonValueKind.Object
            || !itemsData.TryGetProperty("items", out JsonElement items)
            || items.ValueKind != JsonValueKind.Object
            || !englishDocument.RootElement.TryGetProperty("data", out JsonElement englishData)
            || englishData.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("JSON price service returned an invalid item or translation dictionary");
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        var translationKeys = new HashSet<string>(StringComparer.Ordinal);
        // Blank or non-string translations are left out of names, so items pointing at them are
        // skipped below.
        foreach (JsonProperty property in englishData.EnumerateObject())
        {
            if (!translationKeys.Add(property.Name))
                throw new InvalidDataException("JSON price service returned duplicate translation keys");
            if (property.Value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(property.Value.GetString()))
                names.Add(property.Name, property.Value.GetString()!);
        }
        var itemKeys = new HashSet<string>(StringComparer.Ordinal);
        var prices = new List<AmmoPrice>();
        var identities = new Dictionary<(string Name, string Calibre), string>();
        var ambiguous = new HashSet<(string Name, string Calibre)>();
        foreach (JsonProperty property in items.EnumerateObject())
        {
            if (!itemKeys.Add(property.Name))
                throw new InvalidDataException("JSON price service returned duplicate item IDs");
            // An entry counts only when its key is a valid item ID, its own id field repeats that
            // key exactly, and its types include "ammo".
            if (property.Value.ValueKind != JsonValueKind.Object
                || !IsItemId(property.Name)
                || !StringProperty(property.Value, "id", out string? id) || id != property.Name
                || !property.Value.TryGetProperty("types", out JsonElement types)
                || types.ValueKind != JsonValueKind.Array
                || !types.EnumerateArray().Any(t => t.ValueKind == JsonValueKind.String && t.GetString() == "ammo")) continue;
            // Only items of type "ammo" are priced; ammoBox entries are excluded.
            if (types.EnumerateArray().Any(t => t.ValueKind == JsonValueKind.String && t.GetString() == "ammoBox")) continue;
            // The display name comes from the translation keyed "<id> ShortName"; a name that
            // still ends in " ShortName" is an untranslated placeholder and is skipped, as are
            // names over 128 characters.
            if (!property.Value.TryGetProperty("properties", out JsonElement properties)
                || properties.ValueKind != JsonValueKind.Object
                || !StringProperty(properties, "propertiesType", out string? schema)
                || schema != "ItemPropertiesAmmo"
                || !StringProperty(properties, "caliber", out string? raw)
                || !StringProperty(property.Value, "shortName", out string? shortNameKey)
                || shortNameKey != id + " ShortName"
                || !names.TryGetValue(shortNameKey, out string? name)
                || AmmoCatalog.Normalize(name).Length == 0 || name.Length > 128
                || name.EndsWith(" ShortName", StringComparison.Ordinal)
                || !property.Value.TryGetProperty("avg24hPrice", out JsonElement priceElement)
                || priceElement.ValueKind != JsonValueKind.Number || !priceElement.TryGetInt32(out int rubles) || rubles <= 0
                || CanonicalCalibre(raw) is not { } calibre) continue;
            // Tracks which item ID first produced each normalized name and calibre pair.
            var identity = (AmmoCatalog.Normalize(name), calibre);
            // If two different IDs both give, say, "PS" in 7.62x39, the pair is marked ambiguous
            // and neither gets a price.
            if (identities.TryGetValue(identity, out string? priorId) && priorId != id)
                ambiguous.Add(identity);
            else identities.TryAdd(identity, id);
            prices.Add(new(name, calibre, rubles, retrieved, JsonEndpoint, "24h market average"));
        }
        // Ambiguous pairs are removed before the constructor runs, so the constructor's
        // price-agreement rule never picks between different items.
        return new(prices.Where(q => !ambiguous.Contains((AmmoCatalog.Normalize(q.Code), q.Calibre))));
    }

    private static void ValidateEnvelope(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Price service returned a non-object response");
        RejectDuplicateProperties(root);
        // A present errors member fails validation unless it is an empty array; a null or object
        // errors value also fails.
        if (root.TryGetProperty("errors", out JsonElement errors)
            && (errors.ValueKind != JsonValueKind.Array || errors.GetArrayLength() > 0))
            throw new InvalidDataException("Price service rejected its query");
    }

    /// <summary>
    /// Walks every nested object and array, failing on the first object with a repeated property
    /// name.
    /// </summary>
    private static void RejectDuplicateProperties(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonProperty property in value.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new InvalidDataException("Price service returned duplicate JSON fields");
                RejectDuplicateProperties(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (JsonElement element in value.EnumerateArray()) RejectDuplicateProperties(element);
    }

    private static bool StringProperty(JsonElement item, string name, out string? value)
    {
        // When the property is a blank string, value still holds that text even though the method
        // returns false.
        value = null;
        return item.TryGetProperty(name, out JsonElement element)
            && element.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(value = element.GetString());
    }

    /// <summary>
    /// Accepts exactly 24 lowercase hexadecimal characters; uppercase letters fail.
    /// </summary>
    private static bool IsItemId(string value) => value.Length == 24 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Maps the service's calibre labels to the catalog's display calibres; any label not listed
    /// gives null, and both parsers then skip the item.
    /// </summary>
    public static string? CanonicalCalibre(string? value) => value switch
    {
        "Caliber556x45NATO" => "5.56x45",
        "Caliber545x39" => "5.45x39",
        "Caliber762x39" => "7.62x39",
        "Caliber762x51" => "7.62x51",
        "Caliber762x54R" => "7.62x54R",
        "Caliber762x35" => ".300 Blackout",
        "Caliber86x70" => ".338 Lapua",
        "Caliber1143x23ACP" => ".45 ACP",
        "Caliber46x30" => "4.6x30",
        "Caliber9x39" => "9x39",
        "Caliber9x19PARA" => "9x19",
        "Caliber366TKM" => ".366 TKM",
        "Caliber127x55" => "12.7x55",
        "Caliber12g" => "12 Gauge",
        "Caliber9x21" => "9x21",
        "Caliber762x25TT" => "7.62x25",
        "Caliber68x51" => "6.8x51",
        "Caliber9x18PM" => "9x18",
        _ => null,
    };
}
