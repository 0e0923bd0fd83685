/*
 * Turns each slot result into a one-line explanation and saves the results as compact JSON plus a
 * plain-text summary into a directory. Both files are first written under unique temporary names
 * and then moved over fixed names. Recoverable errors make TrySave return false instead of
 * throwing. Leftover temporary files are removed in every case.
 */
using System.Text.Json;
using StashLens.Models;

namespace StashLens.Recognition;

public static class RecognitionDiagnostics
{
    /// <summary>
    /// Copies the recognizer's shared JSON settings but turns indentation off, so the saved JSON is
    /// compact.
    /// </summary>
    private static readonly JsonSerializerOptions Compact = new(HybridRecognizer.JsonOptions)
    {
        WriteIndented = false
    };

    public static string Describe(SlotResult result)
    {
        // Evidence is appended only when a body candidate exists, and invariant formatting keeps
        // '.' as the decimal separator.
        var evidence = result.BodyEvidence is { } e
            ? FormattableString.Invariant($"; Source body candidate={e.Code}/{e.Calibre}; correlation={e.Score:F4}; calibre margin={e.Margin:F4}; complete alternatives={e.CompleteCalibreCoverage}; near-exact body={e.NearExactBody}")
            : "";
        // Output is the reason, then any evidence, then readings joined by " | ", e.g. a reading
        // with pass A, text BT and confidence 0.9123 gives "A:BT(0.912)".
        return result.Reason + evidence + "; " + string.Join(" | ", result.Readings
            .Select(o => $"{o.Pass}:{o.Text}({o.Confidence.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)})"));
    }

    public static bool TrySave(
        string directory,
        IReadOnlyList<SlotResult> results,
        int cutoff,
        string version,
        string fingerprint)
    {
        var temporary = new List<string>();

        // Each path is recorded before anything is written, so the finally block can delete it
        // even if writing fails partway.
        string Stage(string name)
        {
            var path = Path.Combine(directory, name + "." + Guid.NewGuid().ToString("N") + ".tmp");
            temporary.Add(path);
            return path;
        }

        try
        {
            Directory.CreateDirectory(directory);
            var jsonPath = Stage("last-recognition.json");
            var textPath = Stage("last-ocr-diagnostics.txt");
            using (var stream = File.Create(jsonPath))
                JsonSerializer.Serialize(stream, results, Compact);
            var diagnostics = new[]
            {
                $"UTC={DateTimeOffset.UtcNow:O}; Version={version}; Pen => {cutoff}; Model={fingerprint}",
                $"Slots={results.Count}, Keep={results.Count(r => r.Decision == AmmoDecision.Keep)}, Sell={results.Count(r => r.Decision == AmmoDecision.Sell)}, Unknown={results.Count(r => r.Decision == AmmoDecision.Unknown)}",
                "Completed scan evidence; no screenshot stored."
            };
            File.WriteAllLines(textPath, diagnostics.Concat(results.Select(r =>
                $"[{r.Bounds.X},{r.Bounds.Y}] {r.Decision}: {r.Code ?? "?"} {r.Calibre ?? "?"}; {Describe(r)}")));

            // The moves run only after both files are fully written and overwrite earlier output,
            // so a failed write leaves the previous files in place.
            File.Move(jsonPath, Path.Combine(directory, "last-recognition.json"), true);
            File.Move(textPath, Path.Combine(directory, "last-ocr-diagnostics.txt"), true);
            return true;
        }
        catch (Exception error) when (FailureDiagnostics.IsRecoverable(error))
        {
            return false;
        }
        finally
        {
            // After successful moves these paths no longer exist, and deleting a missing file does
            // not throw. Errors here are swallowed so they cannot change the result.
            foreach (var path in temporary)
            {
                try { File.Delete(path); }
                catch (Exception error) when (FailureDiagnostics.IsRecoverable(error)) { }
            }
        }
    }
}
