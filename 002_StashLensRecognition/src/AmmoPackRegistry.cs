/*
 * Builds and checks the ammo pack items that hold loose rounds. ParseItems scans a JSON items
 * object against an English string table, keeps boxes that hold exactly one known round with a
 * matching code, and then passes the result to Validate. Validate throws on the first pack that
 * breaks a rule, where ParseItems silently skips. The dated loaders read a registry file, check
 * its fixed mode, source, capture time and round fields, and then validate its packs against its
 * own rounds. Text and Number read fields by returning false where a raw JsonElement access would
 * throw.
 */
using System.Text.Json;
using StashLens.Models;

namespace StashLens.Recognition;

public static class AmmoPackRegistry
{
    public static IReadOnlyList<VerifiedAmmoItem> ParseItems
        (JsonElement items, JsonElement english, IReadOnlyList<VerifiedAmmoItem> loose)
    {
        // ToDictionary throws if two loose rounds share an ItemId.
        var looseById = loose.ToDictionary(i => i.ItemId, StringComparer.Ordinal);
        var packs = new List<VerifiedAmmoItem>();
        foreach (var entry in items.EnumerateObject())
        {
            var item = entry.Value;
            // Only objects whose "types" array contains the string "ammoBox" and whose
            // "containsItems" array has exactly one element go on.
            if (item.ValueKind != JsonValueKind.Object ||
                !item.TryGetProperty("types", out var types) ||
                types.ValueKind != JsonValueKind.Array ||
                !types.EnumerateArray().Any(t => t.ValueKind == JsonValueKind.String &&
                    t.GetString() == "ammoBox") ||
                !item.TryGetProperty("containsItems", out var contains) ||
                contains.ValueKind != JsonValueKind.Array ||
                contains.GetArrayLength() != 1) continue;
            var contained = contains[0];
            // Skips the entry unless all of these hold: the contained round is a known loose item,
            // its count is 1 to 1000, and the id equals the property key. The name and shortName
            // keys must be the id plus " Name" and " ShortName" and resolve in the English table.
            // The display name must mention "ammo pack", the short code must normalize to the
            // round's code, and the width must be 1 or 2.
            if (!Text(contained, "item", out var containedId) ||
                !looseById.TryGetValue(containedId, out var source) ||
                !Number(contained, "count", out var count) || count is < 1 or > 1000 ||
                !Text(item, "id", out var id) || id != entry.Name ||
                !Text(item, "name", out var nameKey) || nameKey != id + " Name" ||
                !Text(item, "shortName", out var codeKey) || codeKey != id + " ShortName" ||
                !Text(english, nameKey, out var displayName) ||
                !displayName.Contains("ammo pack", StringComparison.OrdinalIgnoreCase) ||
                !Text(english, codeKey, out var code) ||
                AmmoCatalog.Normalize(code) != AmmoCatalog.Normalize(source.Code) ||
                !Number(item, "width", out var width) || width is not (1 or 2)) continue;
            if (!Number(item, "height", out var height) || height != 1) continue;
            // A missing image becomes an empty string, which is allowed, but a present image that
            // fails ApprovedImage drops the whole pack.
            var gridImage = Text(item, "gridImageLink", out var imageUrl) ? imageUrl : "";
            if (gridImage.Length > 0 && !ApprovedImage(id, gridImage)) continue;
            // Calibre, penetration and its applicability come from the contained round, so a pack
            // always matches its round on these.
            packs.Add(new VerifiedAmmoItem(id, code, source.Calibre,
                source.Penetration, displayName, gridImage, width, height, "", "",
                containedId, count, source.PenetrationApplicable));
        }
        // Re-checks the assembled list and throws rather than skipping.
        Validate(packs, loose);
        return packs.ToArray();
    }

    public static void Validate
        (IEnumerable<VerifiedAmmoItem> packs, IReadOnlyList<VerifiedAmmoItem> loose)
    {
        var source = loose.ToDictionary(i => i.ItemId, StringComparer.Ordinal);
        // Seeding with the round ids makes Add fail for a pack that reuses a round id or another
        // pack's id.
        var seen = new HashSet<string>(source.Keys, StringComparer.Ordinal);
        // A pack also fails if its round is itself a pack, if its name has control characters, or
        // if its image URL is null, though an empty one is allowed.
        foreach (var p in packs)
            if (p is null || !Id(p.ItemId) || !seen.Add(p.ItemId) || !Id(p.ContentsAmmoItemId) ||
                !source.TryGetValue(p.ContentsAmmoItemId, out var round) || round.IsPack ||
                p.Calibre != round.Calibre || p.Penetration != round.Penetration ||
                AmmoCatalog.Normalize(p.Code) != AmmoCatalog.Normalize(round.Code) ||
                string.IsNullOrWhiteSpace(p.FullName) || !p.FullName.Contains(
                    "ammo pack", StringComparison.OrdinalIgnoreCase) ||
                p.FullName.Any(char.IsControl) ||
                p.PackCount is < 1 or > 1000 || p.Width is not (1 or 2) || p.Height != 1 ||
                p.GridImageUrl is null ||
                p.GridImageUrl.Length > 0 && !ApprovedImage(p.ItemId, p.GridImageUrl))
                throw new InvalidDataException("Invalid exact packet-to-round identity");
    }

    /// <summary>
    /// Returns only the packs, after every check in ReadDated has passed.
    /// </summary>
    public static IReadOnlyList<VerifiedAmmoItem> LoadDated(string path) =>
        ReadDated(path).Packs;

    // Loose rounds followed by their packs.
    public static IReadOnlyList<VerifiedAmmoItem> LoadDatedVisualItems(string path)
    {
        // Rounds come first in the result, then packs.
        var registry = ReadDated(path);
        return [.. registry.Rounds, .. registry.Packs];
    }

    private static DatedRegistry ReadDated(string path)
    {
        // A file holding JSON null deserializes to null and throws here.
        var registry = JsonSerializer.Deserialize<DatedRegistry>
            (File.ReadAllText(path), HybridRecognizer.JsonOptions) ??
            throw new InvalidDataException("Empty dated packet registry");
        // Rounds must number 1 to 1000, and packs may be empty but at most 1000. Each round needs
        // a 24-character lowercase hex id, must not be a pack, must have a code that stays
        // non-empty after Normalize, a penetration from 0 to 1000, and a non-blank calibre and
        // name.
        if (registry.Mode != "PvE" ||
            registry.Source !=
                "https://github.com/TarkovLab/TarkovData/blob/d7a9d4167fc48d5477fa23af06792ecb74b9ee32/jobs/raw/pve_items.json" ||
            registry.CapturedAt !=
                new DateTimeOffset(2026, 7, 31, 22, 4, 51, TimeSpan.Zero) ||
            registry.Rounds is not { Length: >= 1 and <= 1000 } ||
            registry.Packs is null || registry.Packs.Length > 1000 ||
            registry.Rounds.Any(r => !Id(r.ItemId) || r.IsPack || string.IsNullOrWhiteSpace(r.Code) ||
                AmmoCatalog.Normalize(r.Code) is "" ||
                r.Penetration is < 0 or > 1000 || string.IsNullOrWhiteSpace(r.Calibre) ||
                string.IsNullOrWhiteSpace(r.FullName)))
            throw new InvalidDataException("Invalid dated registry scope");
        // Packs are checked against this file's rounds only.
        Validate(registry.Packs, registry.Rounds);
        return registry;
    }
    /// <summary>
    /// Null is treated as empty, so it fails the 24-character check.
    /// </summary>
    private static bool Id(string id) => System.Text.RegularExpressions.Regex.IsMatch
        (id ?? "", "^[a-f0-9]{24}$");
    // Only the item's own grid image on the public asset host is accepted.
    private static bool ApprovedImage(string id, string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        uri.Scheme == Uri.UriSchemeHttps && uri.Host == "assets.tarkov.dev" &&
        uri.IsDefaultPort && uri.UserInfo.Length == 0 &&
        uri.Query.Length == 0 && uri.Fragment.Length == 0 &&
        new[] { "png", "webp", "jpg" }.Any(ext =>
            uri.AbsolutePath == $"/{id}-grid-image.{ext}");
    private sealed record DatedRegistry(string Mode, string Source,
        DateTimeOffset CapturedAt, VerifiedAmmoItem[] Rounds, VerifiedAmmoItem[] Packs);

    /// <summary>
    /// Returns false for a missing, non-string, blank or control-character value, and on false,
    /// text may still hold the rejected string.
    /// </summary>
    private static bool Text(JsonElement item, string field, out string text)
    {
        text = "";
        if (!item.TryGetProperty(field, out var value) ||
            value.ValueKind != JsonValueKind.String)
            return false;
        text = value.GetString() ?? "";
        return !string.IsNullOrWhiteSpace(text) && !text.Any(char.IsControl);
    }

    /// <summary>
    /// Fails for a non-number, a value outside the Int32 range, or a fraction such as 1.5.
    /// </summary>
    private static bool Number(JsonElement item, string field, out int number)
    {
        number = 0;
        return item.TryGetProperty(field, out var value) &&
            value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out number);
    }

}
