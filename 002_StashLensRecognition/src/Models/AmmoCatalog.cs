/*
 * Reads ammunition rows from JSON, clears their identity fields, re-verifies them against an
 * identity ledger file when one exists, and indexes them by normalized code. WithCurrentItems
 * validates a list of current items and builds a new catalog in which they replace rows with the
 * same code and calibre. Classify normalizes an OCR string the same way and answers Keep only for
 * one unambiguous, undisputed, applicable row at or above the threshold. Every other path answers
 * Unknown.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using StashLens.Recognition;

namespace StashLens.Models;

/// <summary>
/// One catalogue row. PenetrationDisputed marks a value that a current source must confirm before
/// a decision rests on it; RequiresCalibreVerification marks a code that maps to several calibres.
/// </summary>
public sealed record AmmoEntry(string Code, string Calibre, int Penetration, bool PenetrationDisputed = false,
    bool CanonicalCalibreVerified = false, string? ItemId = null, string? IdentitySource = null,
    bool RequiresCalibreVerification = false, bool PenetrationApplicable = true);

/// <summary>
/// Conservative ammo decision data. Public display names are not calibres.
/// </summary>
public sealed class AmmoCatalog
{
    /// <summary>
    /// A list holds several entries when distinct rows share one normalized code.
    /// </summary>
    private readonly Dictionary<string, List<AmmoEntry>> _entries;
    public IReadOnlyList<AmmoEntry> Entries { get; }
    public int Count => _entries.Values.Sum(x => x.Count);

    public AmmoCatalog(string file, string? identityLedgerFile = null)
    {
        var entries = JsonSerializer.Deserialize<List<AmmoEntry>>(File.ReadAllText(file), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("Empty ammo catalog");
        // Existing catalogs cannot become current without an independent item-id join.
        entries = entries.Select(e => e with { CanonicalCalibreVerified = false, ItemId = null, IdentitySource = null, RequiresCalibreVerification = false }).ToList();
        // A missing ledger file is not an error; every row then stays unverified after the reset
        // above.
        if (identityLedgerFile != null && File.Exists(identityLedgerFile))
        {
            var ledger = JsonSerializer.Deserialize<IdentityLedger>(File.ReadAllText(identityLedgerFile), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // One malformed record rejects the whole ledger; item ids must be 24 lowercase hex
            // characters.
            if (ledger == null || string.IsNullOrWhiteSpace(ledger.Source) || ledger.Records == null || ledger.Records.Any(r => !Regex.IsMatch(r.ItemId ?? "", "^[a-f0-9]{24}$") || string.IsNullOrWhiteSpace(r.Code) || string.IsNullOrWhiteSpace(r.CalibreFromFullName) || string.IsNullOrWhiteSpace(r.FullName)))
                throw new InvalidDataException("Invalid independent ammunition identity ledger");
            entries = entries.Select(e =>
            {
                var matches = ledger.Records.Where(r => Normalize(r.Code!) == Normalize(e.Code)).ToArray();
                // Pack listings and names containing "pcs" are excluded from candidates, and
                // duplicates of one item id collapse to one.
                var candidates = matches.Where(r => !r.NameMentionsAmmoPack && !r.FullName!.Contains("pcs", StringComparison.OrdinalIgnoreCase)).DistinctBy(r => r.ItemId).ToArray();
                // Conflict counts every match, packs included, so any calibre disagreement blocks
                // verification.
                var conflict = matches.Select(r => r.CalibreFromFullName).Distinct(StringComparer.Ordinal).Count() > 1;
                // Example: two records share the code, one a pack, both with the entry's calibre;
                // one candidate and no conflict, so verified.
                var verified = Normalize(e.Code).Length > 2 && !conflict && candidates.Length==1 && candidates[0].CalibreFromFullName==e.Calibre;
                return e with { CanonicalCalibreVerified = verified, ItemId = verified ? candidates[0].ItemId : null, IdentitySource = verified ? ledger.Source : null, RequiresCalibreVerification=conflict };
            }).ToList();
        }
        Entries = entries.Distinct().ToArray();
        _entries = Entries.GroupBy(x => Normalize(x.Code)).ToDictionary(x => x.Key, x => x.ToList());
    }

    private AmmoCatalog(IEnumerable<AmmoEntry> entries)
    {
        Entries = entries.Distinct().ToArray();
        _entries = Entries.GroupBy(x => Normalize(x.Code)).ToDictionary(x => x.Key, x => x.ToList());
    }

    public AmmoCatalog WithCurrentItems(IReadOnlyList<VerifiedAmmoItem> items)
    {
        // An empty list returns this same instance without validation.
        if (items.Count == 0) return this;
        ValidateCurrentItems(items);
        // Each (code, calibre) group becomes one entry built from its first item. It is verified
        // only if the code is longer than two characters and, across all items for that code, has
        // one calibre and one item id. It keeps an item id only when its own group shares one.
        var byCode=items.GroupBy(i=>Normalize(i.Code)).ToDictionary(g=>g.Key,g=>g.ToArray());var current=items.GroupBy(i=>(Normalize(i.Code),i.Calibre)).Select(g=>{var a=g.First();var all=byCode[Normalize(a.Code)];var conflict=all.Select(i=>i.Calibre).Distinct(StringComparer.Ordinal).Count()>1;bool keep=Normalize(a.Code).Length>2&&!conflict&&all.Select(i=>i.ItemId).Distinct(StringComparer.Ordinal).Count()==1;return new AmmoEntry(a.Code,a.Calibre,a.Penetration,false,keep,g.Select(i=>i.ItemId).Distinct().Count()==1?a.ItemId:null,"https://json.tarkov.dev/regular/items + items_en",conflict,a.PenetrationApplicable);}).ToArray();
        var keys=current.Select(e=>(Normalize(e.Code),e.Calibre)).ToHashSet();
        // Old rows with a replaced key are dropped, and an old row whose code now exists under
        // another calibre loses verification and is flagged.
        return new AmmoCatalog(Entries.Where(e=>!keys.Contains((Normalize(e.Code),e.Calibre))).Select(e=>byCode.TryGetValue(Normalize(e.Code),out var cur)&&cur.Any(i=>i.Calibre!=e.Calibre)?e with{CanonicalCalibreVerified=false,RequiresCalibreVerification=true}:e).Concat(current));
    }

    public static void ValidateCurrentItems(IReadOnlyList<VerifiedAmmoItem> items)
    {
        // Rejects the whole list rather than filtering: a bad id, blank text, penetration outside
        // 0 to 1000, or one code and calibre with two penetration values.
        if (items.Any(i => !Regex.IsMatch(i.ItemId, "^[a-f0-9]{24}$") || string.IsNullOrWhiteSpace(i.Code) || string.IsNullOrWhiteSpace(i.Calibre) || string.IsNullOrWhiteSpace(i.FullName) || i.Penetration is < 0 or>1000) || items.GroupBy(i => (Normalize(i.Code), i.Calibre)).Any(g => g.Select(i => i.Penetration).Distinct().Count() > 1))
            throw new InvalidDataException("Conflicting or invalid current ammunition registry");
    }

    public static string Normalize(string? s) => AmmoNames.NormalizeAlias(s);
    private sealed record IdentityLedger(string Source, IdentityRecord[] Records);
    private sealed record IdentityRecord(string ItemId, string Code, string FullName, string CalibreFromFullName, bool NameMentionsAmmoPack);

    /// <summary>
    /// Checks run in order and the first failing one gives the reason. Example: threshold 40 and a
    /// single entry with Pen 45 gives Keep. Pen 30 gives Unknown, because no path returns a sell
    /// decision.
    /// </summary>
    public (AmmoDecision Decision, string Reason) Classify(string? ocr, int threshold)
    {
        var normalized = Normalize(ocr);
        if (normalized.Length <= 2 || normalized is "FMJ" or "PS" or "PP" or "SP") return (AmmoDecision.Unknown, "Generic label; calibre required");
        if (!_entries.TryGetValue(normalized, out var matches)) return (AmmoDecision.Unknown, "Not in catalog");
        // Several entries under one code, or a flagged conflict, leaves the calibre undecidable
        // from the label.
        if (matches.Count != 1 || matches.Any(e=>e.RequiresCalibreVerification)) return (AmmoDecision.Unknown, "Ambiguous across calibres");
        if (!matches[0].PenetrationApplicable) return (AmmoDecision.Unknown, "Penetration does not apply to this support round");
        if (matches[0].PenetrationDisputed) return (AmmoDecision.Unknown, "Penetration value needs current-source verification");
        // Exact known ammo is safe to keep; only the one-click SELL set needs an exact calibre/identity join.
        return matches[0].Penetration >= threshold ? (AmmoDecision.Keep, $"{matches[0].Calibre} · Pen {matches[0].Penetration}") : (AmmoDecision.Unknown, "SELL requires visual identity/calibre verification");
    }
}
