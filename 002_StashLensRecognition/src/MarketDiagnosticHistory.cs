/*
 * Writes the latest market diagnostic JSON through a temporary file and a replacing move, then
 * keeps a timestamped copy in a history folder that is pruned to the newest Limit files.
 */
namespace StashLens.Recognition;

public static class MarketDiagnosticHistory
{
    public const int Limit = 10;

    public static void Save(string folder, string json, DateTimeOffset? time = null)
    {
        Directory.CreateDirectory(folder);
        var latest = Path.Combine(folder, "last-market-recognition.json");
        File.WriteAllText(latest + ".tmp", json);
        File.Move(latest + ".tmp", latest, true);
        var history = Path.Combine(folder, "market-history");
        Directory.CreateDirectory(history);
        // Fixed-width UTC fields make ordinal name order match time order, which the pruning
        // relies on. Only names of exactly this shape are pruned.
        var name = $"market-{(time ?? DateTimeOffset.UtcNow).UtcDateTime:yyyyMMdd'T'HHmmssfff'Z'}-{Guid.NewGuid().ToString("N")[..8]}.json";
        File.WriteAllText(Path.Combine(history, name), json);
        foreach (var file in Directory.EnumerateFiles(history, "*.json")
            .Where(p => System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(p), "^market-[0-9]{8}T[0-9]{9}Z-[a-f0-9]{8}\\.json$"))
            .OrderByDescending(Path.GetFileName, StringComparer.Ordinal).Skip(Limit)) File.Delete(file);
    }
}
