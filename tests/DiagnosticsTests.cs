/*
 * Checks that recognition and market diagnostics land on disk in the files and formats that later
 * readers expect. The recognition test saves two slot results. It reads the JSON back with the
 * recognizer's serializer options and checks the text summary line by line. It then saves an empty
 * list to show that both files are replaced. A second test points the save at a path that is
 * already a file and expects false rather than an exception. The market test saves thirteen
 * timestamped scans and checks both the latest-scan file and the pruned history folder.
 */
using System.Drawing;
using System.Text.Json;
using StashLens.Models;
using StashLens.Recognition;

namespace StashLens.Tests;

public sealed class DiagnosticsTests
{
    /// <summary>
    /// Each call returns a new, not yet created folder under the temp path, so tests never see each
    /// other's files.
    /// </summary>
    static string Folder() => Path.Combine(Path.GetTempPath(), "stashlens-diagnostics-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Only x, decision and code vary. For x = 10 the summary starts "[10,20]", and the single
    /// caption reading at .925 prints as "caption:BS(0.925)".
    /// </summary>
    static SlotResult Slot(int x, AmmoDecision decision, string code) =>
        new(new Rectangle(x, 20, 64, 64), decision, code, "5.45x39", 40, .93, false, "caption agrees",
            [new OcrReading(code, .925f, "caption")], []);

    [Fact]
    public void RecognitionSaveWritesTheResultsAndASummaryTheSupportZipPicksUp()
    {
        var folder = Folder();
        var results = new[] { Slot(10, AmmoDecision.Keep, "BS"), Slot(80, AmmoDecision.Sell, "PS") };

        Assert.True(RecognitionDiagnostics.TrySave(folder, results, 40, "1.2.3", "model-a"));
        // The names are sorted so the assertion does not depend on the order GetFiles returns
        // them.
        Assert.Equal(["last-ocr-diagnostics.txt", "last-recognition.json"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        var saved = JsonSerializer.Deserialize<List<SlotResult>>(File.ReadAllText(Path.Combine(folder, "last-recognition.json")), HybridRecognizer.JsonOptions)!;
        Assert.Equal(results.Select(r => (r.Bounds, r.Decision, r.Code)), saved.Select(r => (r.Bounds, r.Decision, r.Code)));
        var lines = File.ReadAllLines(Path.Combine(folder, "last-ocr-diagnostics.txt"));
        Assert.EndsWith("; Version=1.2.3; Pen => 40; Model=model-a", lines[0]);
        Assert.Equal("Slots=2, Keep=1, Sell=1, Unknown=0", lines[1]);
        // lines[2] is not asserted. lines[3] is the first slot: position, decision, code and
        // calibre, then the reason, then each reading as pass:text(confidence).
        Assert.Equal("[10,20] Keep: BS 5.45x39; caption agrees; caption:BS(0.925)", lines[3]);

        // A second save replaces both files whole.
        Assert.True(RecognitionDiagnostics.TrySave(folder, [], 40, "1.2.3", "model-a"));
        Assert.Equal("[]", File.ReadAllText(Path.Combine(folder, "last-recognition.json")));
        Assert.Equal(2, Directory.GetFiles(folder).Length);
    }

    [Fact]
    public void RecognitionSaveReportsFailureInsteadOfThrowing()
    {
        var blocker = Folder();
        // A file sitting where the folder should be means the folder cannot be created, so TrySave
        // has to fail.
        File.WriteAllText(blocker, "a file where the folder should be");
        Assert.False(RecognitionDiagnostics.TrySave(blocker, [Slot(10, AmmoDecision.Keep, "BS")], 40, "1.2.3", "model-a"));
    }

    [Fact]
    public void MarketSaveKeepsTheLatestScanForTheAppAndTenNewestInHistory()
    {
        var folder = Folder();
        // A fixed start makes the history file names predictable. Save i is stamped at start plus
        // i seconds, formatted to milliseconds with a Z suffix.
        var start = new DateTimeOffset(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);
        var history = Directory.CreateDirectory(Path.Combine(folder, "market-history")).FullName;
        // This is a file the pruning must leave alone. Its name sorts after every "market-" name
        // in ordinal order.
        File.WriteAllText(Path.Combine(history, "notes.json"), "{}");
        // Thirteen saves, scans 0 to 12. The oldest kept file holds scan 3, so scans 0 to 2 were
        // pruned and ten remain.
        for (int i = 0; i <= 12; i++)
            MarketDiagnosticHistory.Save(folder, JsonSerializer.Serialize(new
            {
                SavedAt = start.AddSeconds(i),
                Semantics = "Market; relative penetration within visible purchasable offers of the same calibre; not price/value ranking",
                scan = new MarketScan([], "scan " + i),
            }), start.AddSeconds(i));

        // Read as MainWindow.Lookup reads it.
        using var log = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "last-market-recognition.json")));
        Assert.EndsWith("not price/value ranking", log.RootElement.GetProperty("Semantics").GetString());
        Assert.Equal("scan 12", log.RootElement.GetProperty("scan").GetProperty("DataDescription").GetString());
        // Ordinal order matches save order because the timestamp in each name is fixed-width.
        var kept = Directory.GetFiles(history).Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray();
        Assert.Equal(MarketDiagnosticHistory.Limit + 1, kept.Length);
        Assert.Equal("notes.json", kept[^1]);
        Assert.StartsWith("market-20250601T120003000Z-", kept[0]);
        Assert.Contains("scan 3", File.ReadAllText(Path.Combine(history, kept[0])));
        // No temporary files may be left next to the latest-scan file.
        Assert.Empty(Directory.GetFiles(folder, "*.tmp"));
    }
}
