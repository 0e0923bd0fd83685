using System.Text.RegularExpressions;
using StashLens.Models;

namespace StashLens.Recognition;

// Decides whether a low-confidence ammo name crop deserves one bounded retry
// and whether that retry may replace the original local OCR reading.
public static class AmmoOcrFallbackPolicy
{
    /// <summary>
    /// A confident reading is still retried when its normalized text is not a known name.
    /// </summary>
    public static bool NeedsRetry(OcrReading first, IReadOnlySet<string> known) =>
        first.Confidence < 0.9 || !known.Contains(AmmoCatalog.Normalize(first.Text));

    public static bool UseRetry
        (OcrReading first, OcrReading retry, IReadOnlySet<string> known, double minimum)
    {
        var original = AmmoCatalog.Normalize(first.Text);
        var candidate = AmmoCatalog.Normalize(retry.Text);
        // An empty retry or one with an out-of-range confidence is never used.
        if (string.IsNullOrWhiteSpace(candidate) || retry.Confidence < 0 ||
            retry.Confidence > 1) return false;
        // These guards apply only when a confident first reading would change.
        if (first.Confidence >= minimum && original != candidate)
        {
            // A confident known name is never replaced, whatever the retry says.
            if (known.Contains(original)) return false;
            var originalDigits = Regex.Replace(original, "[^0-9]", "");
            var candidateDigits = Regex.Replace(candidate, "[^0-9]", "");
            // Never vary the digits of a confident ammo reading
            // (AKM 39 B/U must not become AKM 32 B/U).
            if (originalDigits.Length > 0 && originalDigits != candidateDigits) return false;
            // A confident longer reading must not be shortened to its own prefix.
            if (original.StartsWith(candidate, StringComparison.Ordinal) &&
                original.Length > candidate.Length) return false;
        }
        // An unknown reading may be replaced by a known name read with enough confidence.
        var morePrecise = !known.Contains(original) &&
                          known.Contains(candidate) && retry.Confidence >= minimum;
        // Otherwise a strictly higher confidence wins; at equal confidence the first reading stays
        // unless the retry is the more precise known name.
        return retry.Confidence > first.Confidence || morePrecise;
    }
}
