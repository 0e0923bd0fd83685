/*
 * Reads short titles set in a fixed 8-row bitmap font by reducing an image tile to a binary strip
 * of text and scoring dictionary titles against it. Train cuts labelled tiles into ink runs and
 * stores each run as a glyph sample. Load, Merge and Train all pass their samples through the
 * validating constructor, and Save writes the same samples back as versioned JSON. Read extracts
 * the strip at three brightness thresholds, matches each supported title column by column, and
 * ranks the titles with a margin to the next one. ItemBadgeRegion gives a small square in the
 * lower-left corner of a width-by-height area.
 */
using System.Drawing;
using System.Text.Json;

namespace StashLens.Recognition;

// Account-free inventory-text OCR for the game's fixed bitmap typeface. A
// local spacing grammar keeps the tiny alphabet precise, while lexicon
// scoring recovers titles that are made of these characters.
public sealed class InventoryFontOcr
{
    /// <summary>
    /// The only version Load accepts and the version Save writes, so a saved model always loads
    /// again.
    /// </summary>
    private const int ModelVersion = 1;
    private const int GlyphHeight = 8;

    /// <summary>
    /// Each character maps to all of its stored variants, and Match tries every variant at every
    /// candidate position.
    /// </summary>
    private readonly Dictionary<char, FontGlyph[]> glyphs;

    private InventoryFontOcr(IEnumerable<FontGlyph> samples)
    {
        var values = samples.ToArray();
        // Throws on an empty set or more than 1024 samples, on a character that is not a single
        // non-whitespace char, on width outside 1 to 16, height other than 8, an ink length not
        // equal to width times height, a pixel above 1, or a blank source.
        if (values.Length is 0 or > 1024 || values.Any(g => g is null
                || g.Character is not { Length: 1 }
                || char.IsWhiteSpace(g.Character[0])
                || g.Width is < 1 or > 16
                || g.Height != GlyphHeight
                || g.Ink is null || g.Ink.Length != g.Width * g.Height
                || g.Ink.Any(p => p > 1) || string.IsNullOrWhiteSpace(g.Source)))
        {
            throw new InvalidDataException("Invalid inventory-font character samples.");
        }

        // The ink arrays are copied, so later changes to the caller's arrays do not alter the
        // model.
        Samples = Array.AsReadOnly(values.Select(g => g with { Ink = g.Ink.ToArray() }).ToArray());
        glyphs = Samples.GroupBy(g => g.Character[0]).ToDictionary(g => g.Key, g => g.ToArray());
    }

    public IReadOnlyList<FontGlyph> Samples { get; }

    /// <summary>
    /// Throws ArgumentException for a blank title or source, and the constructor throws if no tile
    /// yields a usable sample.
    /// </summary>
    public static InventoryFontOcr Train(IEnumerable<FontTrainingTile> training)
    {
        var samples = new List<FontGlyph>();
        foreach (var tile in training)
        {
            if (string.IsNullOrWhiteSpace(tile.Title) || string.IsNullOrWhiteSpace(tile.Source)) throw new ArgumentException("Training tiles require a title and provenance.");
            var title = tile.Title.Where(c => !char.IsWhiteSpace(c)).ToArray();
            // These are the thresholds Read uses, so the samples cover the ink variations Read
            // will see.
            foreach (var threshold in new[] { 80, 95, 110 })
            {
                if (Extract(tile.Pixels, threshold) is not { } word) continue;
                var runs = Runs(word);
                // A threshold is used only when each non-space title character forms its own
                // column run. For "Iron Ore" there are 7 characters, so if two letters touch and
                // give 6 runs, that threshold is skipped.
                if (runs.Count != title.Length) continue;
                for (var i = 0; i < title.Length; i++)
                {
                    var (start, end) = runs[i];
                    var width = end - start;
                    if (width > 16) continue;
                    var ink = new byte[width * GlyphHeight];
                    for (var y = 0; y < GlyphHeight; y++)
                        for (var x = 0; x < width; x++) ink[y * width + x] = word.Ink[y * word.Width + start + x];
                    var character = title[i].ToString();
                    // Identical glyphs have deliberately identical ink across
                    // captures. Keep the first provenance rather than storing
                    // every same-screen repetition as an independent vote.
                    if (!samples.Any(g => g.Character == character && g.Width == width && g.Ink.AsSpan().SequenceEqual(ink)))
                        samples.Add(new FontGlyph(character, width, GlyphHeight, ink, tile.Source!));
                }
            }
        }
        return new InventoryFontOcr(samples);
    }

    public static InventoryFontOcr Load(string path)
    {
        // The file size is checked before the file is read.
        if (new FileInfo(path).Length > 4 * 1024 * 1024) throw new InvalidDataException("Inventory-font model exceeds the supported size.");
        var document = JsonSerializer.Deserialize<FontDocument>(File.ReadAllText(path), JsonOptions)
            ?? throw new InvalidDataException("Missing inventory-font model.");
        if (document.Version != ModelVersion || document.Glyphs is null) throw new InvalidDataException("Unsupported inventory-font model version.");
        return new InventoryFontOcr(document.Glyphs);
    }

    /// <summary>
    /// Concat puts the first model's samples ahead, and DistinctBy keeps the first occurrence, so
    /// on duplicates (same character, width and ink) the first model's provenance survives.
    /// </summary>
    public static InventoryFontOcr Merge(InventoryFontOcr first, InventoryFontOcr second) => new(
        first.Samples.Concat(second.Samples).DistinctBy(s => s.Character + ":" + s.Width + ":" + Convert.ToBase64String(s.Ink)));

    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(new FontDocument(ModelVersion, Samples), JsonOptions) + "\n");

    /// <summary>
    /// Spaces are accepted without a glyph because Match models them as blank gaps, and an empty
    /// title is rejected.
    /// </summary>
    public bool Supports(string title) => title.Length > 0 && title.All(c => c == ' ' || glyphs.ContainsKey(c));

    public IReadOnlyList<FontReading> Read(PixelImage tile, IEnumerable<string> dictionary, int maximumResults = 3)
    {
        if (maximumResults is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(maximumResults));
        var words = new[] { 80, 95, 110 }.Select(c => Extract(tile, c)).Where(w => w is not null).Cast<Word>().ToArray();
        if (words.Length == 0) return Array.Empty<FontReading>();
        // Titles that are blank, longer than 32 characters, repeated or use unknown characters are
        // dropped before matching.
        var ranked = dictionary.Where(t => !string.IsNullOrWhiteSpace(t) && t.Length <= 32).Distinct(StringComparer.Ordinal)
            .Where(Supports).Select(title =>
            {
                // Each title keeps its best result across the threshold strips. The margin is left
                // at 0 here and filled in after ranking.
                var (matchedScore, wholeWord, weakest) = words.Select(w => Match(w, title)).OrderByDescending(m => m.Score).First();
                return new FontReading(title, matchedScore, 0, wholeWord, weakest);
            })
            .Where(r => r.Score > 0).OrderByDescending(r => r.Score).ThenBy(r => r.Title, StringComparer.Ordinal).ToArray();
        // The margin is measured against the next title in the full ranking, not just the returned
        // ones, and the last title has margin equal to its score. Scores of 0.9 and 0.85 give the
        // first a margin of 0.05.
        return ranked.Take(maximumResults).Select((r, i) => r with
        {
            Margin = Math.Max(0, r.Score - (i + 1 < ranked.Length ? ranked[i + 1].Score : 0))
        }).ToArray();
    }

    private readonly record struct MatchResult(double Score, double WholeWord, double Weakest);

    private readonly record struct State(int Errors, int Foreground, double Weakest)
    {
        /// <summary>
        /// Averages pixel agreement with the weakest single glyph. Errors 4, Foreground 40, Weakest
        /// 0.8 gives (0.9 + 0.8) / 2 = 0.85.
        /// </summary>
        public double Quality => Foreground == 0 ? 0 : (1 - (double)Errors / Foreground + Weakest) / 2;
    }

    // A small Viterbi search models the relationship between adjacent
    // characters: a true inter-character spacing is free and invalid placements
    // may not consume pixels, while false advances are penalized.
    private MatchResult Match(Word word, string title)
    {
        // Keys are the columns where the next character may begin, and each holds the best path
        // reaching it. The search starts at column 0 with no errors and a perfect weakest glyph.
        var current = new Dictionary<int, State> { [0] = new(0, 0, 1) };
        foreach (var character in title)
        {
            var next = new Dictionary<int, State>();
            var spacing = character == ' ';
            var candidates = spacing
                ? Enumerable.Range(3, 5).Select(w => new FontGlyph(" ", w, GlyphHeight, new byte[w * GlyphHeight], "spacing")).ToArray()
                : glyphs[character];
            foreach (var (start, state) in current)
            {
                // Letters may start up to two columns after the previous end. Spaces take no
                // advance because their width variants already cover the gap.
                foreach (var advance in spacing ? new[] { 0 } : new[] { 0, 1, 2 })
                {
                    foreach (var glyph in candidates)
                    {
                        var glyphStart = start + advance;
                        var glyphEnd = glyphStart + glyph.Width;
                        if (glyphEnd > word.Width) continue;
                        var errors = 0;
                        var foreground = 0;
                        var extraInk = 0;
                        for (var y = 0; y < GlyphHeight; y++)
                        {
                            // Skipped columns are free when blank, but any ink in them adds twice
                            // to errors and once to foreground, which penalises an advance that
                            // jumps over real ink.
                            for (var x = start; x < glyphStart; x++) extraInk += word.Ink[y * word.Width + x];
                            for (var x = 0; x < glyph.Width; x++)
                            {
                                var observed = word.Ink[y * word.Width + glyphStart + x];
                                var predicted = glyph.Ink[y * glyph.Width + x];
                                // XOR counts pixels that disagree, while foreground adds both
                                // images, so 10 pixels lit in both give 0 errors and 20
                                // foreground.
                                errors += observed ^ predicted;
                                foreground += observed + predicted;
                            }
                        }
                        // Spaces count as perfect, so they never lower the weakest-glyph value.
                        var matchedWeakest = spacing ? 1.0 : Math.Clamp(1 - (double)errors / Math.Max(1, foreground), 0, 1);
                        var candidate = new State(state.Errors + errors + extraInk * 2,
                            state.Foreground + foreground + extraInk, Math.Min(state.Weakest, matchedWeakest));
                        // Only the best path for each end column is kept. This pruning keeps the
                        // search small.
                        if (!next.TryGetValue(glyphEnd, out var existing) || candidate.Quality > existing.Quality)
                            next[glyphEnd] = candidate;
                    }
                }
            }
            current = next;
            // Once no placement fits, the title scores zero, and Read then discards it.
            if (current.Count == 0) return default;
        }
        // The path must end exactly at the strip's right edge and cover at least 8 foreground
        // pixels.
        if (!current.TryGetValue(word.Width, out var best) || best.Foreground < GlyphHeight) return default;
        var score = Math.Clamp(1 - (double)best.Errors / best.Foreground, 0, 1);
        return new MatchResult((score + best.Weakest) / 2, score, best.Weakest);
    }

    private sealed record FontDocument(int Version, IReadOnlyList<FontGlyph> Glyphs);
    private sealed record Word(int Width, byte[] Ink);

    private static Word? Extract(PixelImage original, int threshold)
    {
        // Tiles smaller than 12 pixels, or more than three times as wide as tall, are rejected.
        // Others are scaled to height 62 with the aspect ratio kept.
        if (original.Width < 12 || original.Height < 12 || original.Width > original.Height * 3) return null;
        var tile = original.Height == 62 ? original : original.Resize(Math.Max(1, (int)Math.Round(original.Width * 62d / original.Height)), 62);
        // Only the top band is searched, and at height 62 it is round(16.12) = 16 rows.
        var band = Math.Min(tile.Height, Math.Max(12, (int)Math.Round(tile.Height * .26)));
        var mask = new byte[tile.Width * band];
        for (var y = 1; y < band; y++)
            for (var x = 1; x < tile.Width; x++)
            {
                var i = (y * tile.Width + x) * 3;
                var max = Math.Max(tile.Rgb[i], Math.Max(tile.Rgb[i + 1], tile.Rgb[i + 2]));
                var min = Math.Min(tile.Rgb[i], Math.Min(tile.Rgb[i + 1], tile.Rgb[i + 2]));
                // A pixel counts as ink when its channels differ by at most 45 and its luma
                // exceeds the threshold. Row 0 and column 0 are never marked.
                if (max - min <= 45 && tile.Luma(x, y) > threshold) mask[y * tile.Width + x] = 1;
            }

        var bandStart = -1;
        var bandEnd = -1;
        var best = 0;
        var currentStart = -1;
        var currentCount = 0;
        // Finds the run of rows, each having at least 2 ink pixels and under 85% of the width
        // inked, with the largest total ink among runs of 3 or more rows. The extra pass at y
        // equal to band closes a run that reaches the bottom.
        for (var y = 0; y <= band; y++)
        {
            var count = y < band ? Enumerable.Range(0, tile.Width).Sum(x => mask[y * tile.Width + x]) : 0;
            if (count >= 2 && count < tile.Width * .85)
            {
                if (currentStart < 0) currentStart = y;
                currentCount += count;
            }
            else if (currentStart >= 0)
            {
                if (y - currentStart >= 3 && currentCount > best) { bandStart = currentStart; bandEnd = y; best = currentCount; }
                currentStart = -1;
                currentCount = 0;
            }
        }
        // A text line taller than 12 rows is rejected.
        if (bandStart < 0 || bandEnd - bandStart > 12) return null;

        var left = tile.Width;
        var right = -1;
        for (var y = bandStart; y < bandEnd; y++)
            for (var x = 1; x < tile.Width; x++)
                if (mask[y * tile.Width + x] != 0) { left = Math.Min(left, x); right = Math.Max(right, x); }
        if (right < left) return null;
        var width = right - left + 1;
        var height = bandEnd - bandStart;
        var ink = new byte[width * GlyphHeight];
        for (var y = 0; y < GlyphHeight; y++)
            for (var x = 0; x < width; x++)
            {
                // Each output row samples the centre of its share of the band. With a band height
                // of 10, row 3 reads source row floor(3.5 * 10 / 8) = 4.
                var sourceY = Math.Min(height - 1, (int)Math.Floor((y + .5) * height / GlyphHeight));
                ink[y * width + x] = mask[(bandStart + sourceY) * tile.Width + left + x];
            }
        return new Word(width, ink);
    }

    /// <summary>
    /// Returns maximal column spans containing any ink, each with an exclusive end. The extra pass
    /// at x equal to Width closes a run that touches the right edge.
    /// </summary>
    private static List<(int Start, int End)> Runs(Word word)
    {
        var runs = new List<(int Start, int End)>();
        var start = -1;
        for (var x = 0; x <= word.Width; x++)
        {
            var ink = x < word.Width && Enumerable.Range(0, GlyphHeight).Any(y => word.Ink[y * word.Width + x] != 0);
            if (ink && start < 0) start = x;
            else if (!ink && start >= 0) { runs.Add((start, x)); start = -1; }
        }
        return runs;
    }

    /// <summary>
    /// Load and Save share these options, so camelCase property names round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };
}

public static class ItemBadgeRegion
{
    public static Rectangle BottomLeft(int width, int height)
    {
        // The side is one third of the smaller dimension, capped at 18 and at least 1. For 60 by
        // 45 it is 15, giving Rectangle(0, 30, 15, 15).
        var side = Math.Max(1, Math.Min(18, Math.Min(width, height) / 3));
        return new Rectangle(0, height - side, side, side);
    }
}
