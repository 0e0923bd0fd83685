/*
 * Decides whether a recognised slot holds a non-ballistic item and, if so, strips its penetration
 * verdict. IsExcluded marks catalog entries by their penetration flag, by calibre, or by two codes
 * within one calibre. StrongIgnoredLabel builds a set of ballistic codes and a set of ignored
 * codes (the excluded catalog codes plus a fixed label list), then looks for an ignored label read
 * confidently from at least two distinct inputs. Apply flags the slot when either its matched
 * catalog entry is excluded or such a label is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StashLens.Models;

namespace StashLens.Recognition
{
    public static class NonBallisticItems
    {
        /// <summary>
        /// Labels pass through the same AmmoCatalog.Normalize as catalog codes and OCR text, so
        /// every lookup compares normalised forms ordinally.
        /// </summary>
        private static readonly HashSet<string> ExternalIgnoredLabels = new HashSet<string>(
            new[]
            {
                "Flare", "RGD-5", "F-1", "M67", "Zarya", "RDG-2B", "VOG-17", "VOG-25", "M18", "RGN",
                "RGO", "M7290", "V40", "F-1 RD", "CS gas", "RDA-78", "RDA-68", "ShG-2", "RShG-2"
            }.Select(AmmoCatalog.Normalize),
            StringComparer.Ordinal);

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the "23x75" test and its code test form one clause;
        /// the code is normalised before it is compared with the two literals.
        /// </summary>
        public static bool IsExcluded(AmmoEntry entry)
            => !entry.PenetrationApplicable
               || entry.Calibre is "26x75" or "40x46" or "40mm VOG" or "20x1"
               || entry.Calibre == "23x75" && AmmoCatalog.Normalize(entry.Code) is "STAR" or "ZVEZDA";

        public static string? StrongIgnoredLabel(IReadOnlyList<OcrReading> readings, IEnumerable<AmmoEntry> entries, double minimumConfidence)
        {
            // Materialised because the entries are enumerated twice below.
            var all = entries.ToArray();
            var ballistic = all.Where(e => !IsExcluded(e)).Select(e => AmmoCatalog.Normalize(e.Code)).ToHashSet(StringComparer.Ordinal);
            var ignored = all.Where(IsExcluded).Select(e => AmmoCatalog.Normalize(e.Code)).Concat(ExternalIgnoredLabels).ToHashSet(StringComparer.Ordinal);
            // Any pass whose name contains "dictionary" is dropped. The confidence floor never
            // falls below 0.9: minimumConfidence 0.8 gives 0.9, while 0.95 gives 0.95.
            var strong = readings.Where(r =>
                    r.Pass is not ("font-dictionary" or "glyph-dictionary")
                    && !r.Pass.Contains("dictionary", StringComparison.Ordinal)
                    && r.Confidence >= Math.Max(0.9, minimumConfidence))
                .ToArray();
            // A single strong reading of a ballistic code vetoes the ignored-label result.
            if (strong.Any(r => ballistic.Contains(AmmoCatalog.Normalize(r.Text)))) return null;
            // A label must be read from at least two distinct inputs. Readings without an
            // InputIdentity share one placeholder, so two of them count as one input. The first
            // qualifying group in order of first appearance wins.
            return strong
                .GroupBy(r => AmmoCatalog.Normalize(r.Text))
                .Where(g => ignored.Contains(g.Key)
                            && !ballistic.Contains(g.Key)
                            && g.Select(r => r.InputIdentity ?? "unrecorded input").Distinct(StringComparer.Ordinal).Count() >= 2)
                .Select(g => g.Key)
                .FirstOrDefault();
        }

        /// <summary>
        /// Returns the result unchanged unless it is flagged. Otherwise it returns a copy with an
        /// Unknown decision, null penetration, PlausibleAmmo false and a fixed reason.
        /// </summary>
        public static SlotResult Apply(SlotResult result, IEnumerable<AmmoEntry> entries, double minimumConfidence)
        {
            var all = entries.ToArray();
            // Needs both a code and a calibre on the result; the catalog entry must match both of
            // them and be excluded.
            bool excludedMatch = result.Code != null && result.Calibre != null && all.Any(e =>
                AmmoCatalog.Normalize(e.Code) == AmmoCatalog.Normalize(result.Code)
                && e.Calibre == result.Calibre
                && IsExcluded(e));
            string? label = StrongIgnoredLabel(result.Readings, all, minimumConfidence);
            if (!excludedMatch && label == null) return result;
            return result with
            {
                Decision = AmmoDecision.Unknown,
                Penetration = null,
                PlausibleAmmo = false,
                Reason = "Ignored item: grenade, flare, explosive or support projectile"
            };
        }
    }
}
