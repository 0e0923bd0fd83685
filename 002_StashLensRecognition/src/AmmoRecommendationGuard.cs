/*
 * Checks a recognized ammo slot against the catalog and turns it into a KEEP or SELL
 * recommendation, or Unknown when the evidence conflicts. A result survives only if exactly one
 * distinct catalog entry matches its code and calibre. A SELL must also survive a check against
 * strong non-dictionary readings, and any whitelist or blacklist preference then overrides the
 * penetration threshold.
 */
using StashLens.Models;

namespace StashLens.Recognition;

public static class AmmoRecommendationGuard
{
    public static SlotResult Apply(SlotResult result, IReadOnlyList<AmmoEntry> catalog, int threshold,
        IEnumerable<AmmoPreference> preferences, double minimumConfidence)
    {
        // Clears identity, penetration and confidence, so nothing from the rejected match stays in
        // the slot.
        SlotResult Unknown(string reason) => result with
            { Decision = AmmoDecision.Unknown, Code = null, Calibre = null, Penetration = null, Confidence = 0, Reason = reason };
        // Results already Unknown or lacking a plausible identity are passed through unchanged.
        if (result.Decision == AmmoDecision.Unknown || !result.PlausibleAmmo || result.Code is null || result.Calibre is null) return result;
        AmmoEntry[] entries = catalog.Where(e =>
                AmmoCatalog.Normalize(e.Code) == AmmoCatalog.Normalize(result.Code) && e.Calibre == result.Calibre)
            .Distinct().ToArray();
        // Zero matches, or two distinct entries with the same code and calibre, both count as a
        // conflict.
        if (entries.Length != 1)
            return Unknown("Confirmed identity has conflicting statistics; no recommendation");
        AmmoEntry entry = entries[0];
        // A reading whose text is not from a dictionary pass, with confidence of at least 0.9 or
        // the caller's higher minimum, that names a different round at or above the threshold
        // blocks a SELL.
        if (result.Decision == AmmoDecision.Sell && result.Readings.Any(r => !r.Pass.Contains("dictionary", StringComparison.Ordinal)
                && r.Confidence >= Math.Max(0.9, minimumConfidence)
                && AmmoCatalog.Normalize(r.Text) != AmmoCatalog.Normalize(entry.Code)
                && catalog.Any(other => AmmoCatalog.Normalize(other.Code) == AmmoCatalog.Normalize(r.Text)
                    && other.Penetration >= threshold && !NonBallisticItems.IsExcluded(other))))
            return Unknown("Native title conflicts with a high-penetration round; no SELL recommendation");
        AmmoPreferenceMode mode = AmmoPreferenceRules.Resolve(entry.Code, entry.Calibre, preferences);
        // With disputed penetration, a preference decides and a non-SELL result keeps its
        // decision, with penetration cleared. Only an unpreferenced SELL becomes Unknown.
        if (entry.PenetrationDisputed)
        {
            if (mode != default || result.Decision != AmmoDecision.Sell)
                return result with { Decision = mode == AmmoPreferenceMode.Whitelist ? AmmoDecision.Keep
                    : mode == AmmoPreferenceMode.Blacklist ? AmmoDecision.Sell : result.Decision, Penetration = null, Reason = result.Reason +
                    (mode == AmmoPreferenceMode.Blacklist ? "; explicit ammo preference: SELL" : "") };
            return Unknown("Penetration is unverified; no threshold-based SELL recommendation");
        }
        // Without a preference, threshold 40 and penetration 35 give SELL, and penetration 40
        // gives KEEP.
        AmmoDecision decision = mode switch
        {
            AmmoPreferenceMode.Whitelist => AmmoDecision.Keep,
            AmmoPreferenceMode.Blacklist => AmmoDecision.Sell,
            _ => entry.Penetration >= threshold ? AmmoDecision.Keep : AmmoDecision.Sell,
        };
        return result with
        {
            Decision = decision,
            Penetration = entry.Penetration,
            Reason = result.Reason + (mode == AmmoPreferenceMode.Blacklist ? "; explicit ammo preference: SELL" : "")
        };
    }
}
