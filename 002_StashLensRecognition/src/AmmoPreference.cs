/*
 * Holds per-ammo whitelist and blacklist choices keyed by normalized code and exact calibre.
 * Resolve finds the effective mode for one round, and Copy keeps one valid entry per key. Both use
 * IsValid, so entries in any other mode are ignored. The converter reads a mode leniently and
 * writes it as a name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using StashLens.Models;

namespace StashLens.Recognition;

// Stable API identity: Name/ShortName can change in game translations.
public sealed record AmmoPreference(string Code, string Calibre, AmmoPreferenceMode Mode);

public static class AmmoPreferenceRules
{
    // Exact code and calibre match only. A whitelist wins over any blacklist.
    public static AmmoPreferenceMode Resolve
        (string? code, string? calibre, IEnumerable<AmmoPreference>? preferences)
    {
        // Blank inputs or a null list mean Default.
        if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(calibre) ||
            preferences is null) return AmmoPreferenceMode.Default;
        // Codes are compared after Normalize, while calibres must match exactly and
        // case-sensitively.
        var key = AmmoCatalog.Normalize(code);
        if (key.Length == 0) return AmmoPreferenceMode.Default;
        var highest = AmmoPreferenceMode.Default;
        foreach (var p in preferences)
            if (IsValid(p) && AmmoCatalog.Normalize(p.Code) == key &&
                string.Equals(p.Calibre, calibre, StringComparison.Ordinal))
            {
                // Return early because a whitelist wins, so Blacklist then Whitelist for the same
                // key gives Whitelist.
                if (p.Mode == AmmoPreferenceMode.Whitelist)
                    return AmmoPreferenceMode.Whitelist;
                if (p.Mode == AmmoPreferenceMode.Blacklist)
                    highest = AmmoPreferenceMode.Blacklist;
            }
        return highest;
    }

    /// <summary>
    /// Groups by normalized code and calibre and keeps the first whitelist, or else the first
    /// entry. For example, Blacklist, Whitelist, Blacklist for one key yields one Whitelist. The
    /// "with { }" step returns new record instances, not the caller's.
    /// </summary>
    public static List<AmmoPreference> Copy(IEnumerable<AmmoPreference>? preferences) =>
        (preferences ?? []).Where(IsValid)
            .GroupBy(p => (AmmoCatalog.Normalize(p.Code), p.Calibre))
            .Select(group => (group.FirstOrDefault
                (p => p.Mode == AmmoPreferenceMode.Whitelist) ?? group.First()) with { })
            .ToList();

    private static bool IsValid(AmmoPreference preference) =>
        preference is not null && !string.IsNullOrWhiteSpace(preference.Code) &&
        !string.IsNullOrWhiteSpace(preference.Calibre) &&
        AmmoCatalog.Normalize(preference.Code).Length > 0 &&
        preference.Mode is AmmoPreferenceMode.Blacklist or AmmoPreferenceMode.Whitelist;
}

// Out-of-range ordinals, unknown names and any other token read as Default.
public sealed class AmmoPreferenceModeConverter : JsonConverter<AmmoPreferenceMode>
{
    /// <summary>
    /// The number 5 gives Default, and the string "whitelist" parses case-insensitively. The
    /// numeric string "7" parses but fails Enum.IsDefined, so it gives Default.
    /// </summary>
    public override AmmoPreferenceMode Read
        (ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out var value))
            return value is >= 0 and <= 2
                ? (AmmoPreferenceMode)value : AmmoPreferenceMode.Default;
        if (reader.TokenType == JsonTokenType.String &&
            Enum.TryParse<AmmoPreferenceMode>(reader.GetString(), true, out var mode) &&
            Enum.IsDefined(mode)) return mode;
        // Consume containers so the reader ends after the value.
        if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray)
            using (JsonDocument.ParseValue(ref reader)) { }
        // Other single tokens, such as true or null, need no extra reading.
        return AmmoPreferenceMode.Default;
    }
    /// <summary>
    /// Undefined values are written as "Default", so the output is always a name that Read accepts.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, AmmoPreferenceMode value,
        JsonSerializerOptions options) =>
        writer.WriteStringValue(Enum.IsDefined(value) ? value.ToString() : nameof(AmmoPreferenceMode.Default));
}
