/*
 * Turns OCR words from trader screen captures into restock countdowns for each trader. ReadStates
 * finds trader names among the words and collects clock-shaped readings below each name. It
 * confirms a duration only when readings from different inputs agree on it. Recognize turns
 * confirmed positive durations into due times counted from the capture time. MergePasses combines
 * state lists from several captures, keeping a confirmed reading until a later one is plausible.
 * TimerRegions proposes rectangles under a name where a countdown is likely, and TryClock parses
 * h:m:s text; trader ids, names and order come from TraderWatch.Traders.
 */
using System.Drawing;
using System.Text.RegularExpressions;

namespace StashLens.Recognition;

/// <summary>
/// Reads trader restock countdowns from the game's visible trader bar.
/// </summary>
public static class TraderScreenSync
{
    /// <summary>
    /// Merges full page captures in time order. A second clock reading is only
    /// accepted when the game's own countdown advanced by enough wall time for the
    /// page to have changed; otherwise a repeated OCR must not reset the timer.
    /// </summary>
    public static (IReadOnlyList<TraderSyncState> States, IReadOnlyList<TraderCountdown> Timers) MergePasses(
        IEnumerable<(DateTimeOffset CapturedAt, IReadOnlyList<TraderSyncState> States)> passes)
    {
        // Maps trader id to its accepted state and the capture time of the pass it came from; that
        // time is the base for the due time.
        var accepted = new Dictionary<string, (TraderSyncState State, DateTimeOffset At)>();

        foreach (var pass in passes.OrderBy(p => p.CapturedAt))
        {
            foreach (var state in pass.States)
            {
                // An unconfirmed entry is replaced by whatever the next pass says, even another
                // unconfirmed state, but a confirmed entry is never replaced by an unconfirmed
                // one.
                if (!accepted.TryGetValue(state.TraderId, out var current)
                    || !current.State.Confirmed)
                {
                    accepted[state.TraderId] = (state, pass.CapturedAt);
                    continue;
                }

                // Example: accepted at 10:00 with 00:30:00; a different confirmed reading at 10:20
                // is dropped because 10:20 is before 10:30, while one at 10:31 replaces it. An
                // equal countdown never replaces, so the earlier capture time stays.
                if (state.Confirmed && state.Countdown != current.State.Countdown
                    && current.State.Countdown is { } previous
                    && pass.CapturedAt > current.At
                    && pass.CapturedAt >= current.At + previous)
                {
                    accepted[state.TraderId] = (state, pass.CapturedAt);
                }
            }
        }

        var states = new List<TraderSyncState>();
        var countdowns = new List<TraderCountdown>();
        // Output follows TraderWatch.Traders order with one state per known trader; ids seen in no
        // pass get an unconfirmed placeholder, and states for ids outside that list are dropped.
        foreach (var trader in TraderWatch.Traders)
        {
            if (!accepted.TryGetValue(trader.Id, out var entry))
            {
                states.Add(new TraderSyncState(trader.Id, trader.Name, false, null, "Trader name not read"));
                continue;
            }

            states.Add(entry.State);
            // Zero and null countdowns keep their state but yield no timer; the due time is the
            // pass time plus the read duration.
            if (entry.State.Confirmed && entry.State.Countdown is { } duration && duration > TimeSpan.Zero)
            {
                countdowns.Add(new TraderCountdown(
                    trader.Id, trader.Name, entry.At + duration, "screen", false));
            }
        }

        return (states, countdowns);
    }

    /// <summary>Uppercase letters only. Game punctuation and icons vary with resolution.</summary>
    public static string NormalizeName(string text) =>
        Regex.Replace(text.ToUpperInvariant(), "[^A-Z]", "");

    /// <summary>
    /// Native-resolution regions likely to contain a trader's countdown. When no full
    /// six-digit clock is read near the anchor, the median clock placement of at least
    /// three other named traders supplies one more region.
    /// </summary>
    public static IReadOnlyList<Rectangle> TimerRegions(
        MarketWord anchor,
        IReadOnlyList<MarketWord> pageWords,
        IReadOnlyList<MarketWord>? nameAnchors = null)
    {
        // All distances here are multiples of the anchor's height, so the search window scales
        // with resolution.
        var centre = anchor.Bounds.Left + anchor.Bounds.Width / 2d;
        // Candidates are page words that start between one and six name heights below the name and
        // lie within four heights of its centre. They must be at most 1.5 heights tall and have at
        // least four digit-like characters, where O, o and @ count as digits.
        var nearby = pageWords.Where(w =>
            w.Scope == "page"
            && w.Bounds.Top > anchor.Bounds.Bottom + anchor.Bounds.Height
            && w.Bounds.Top <= anchor.Bounds.Bottom + anchor.Bounds.Height * 6
            && Math.Abs(w.Bounds.Left + w.Bounds.Width / 2d - centre) <= anchor.Bounds.Height * 4
            && w.Bounds.Height <= anchor.Bounds.Height * 1.5
            && DigitCount(w) >= 4).ToArray();

        // Each box grows 1 px sideways and 2 px vertically; duplicates are removed and at most
        // eight are kept, in word order.
        var regions = new List<Rectangle>(nearby.Select(w => Rectangle.Inflate(w.Bounds, 1, 2))
            .Distinct().Take(8));
        // Runs only when no nearby word has a full six digits; each name anchor is paired with its
        // most confident six-digit clock in the same band, and names without one are skipped.
        if (nameAnchors is not null
            && !nearby.Any(w => DigitCount(w) == 6)
            && nameAnchors.Select(name => new
            {
                Name = name,
                Clock = pageWords.Where(w => SameBand(w, name) && DigitCount(w) == 6)
                    .OrderByDescending(w => w.Confidence).FirstOrDefault(),
            }).Where(p => p.Clock is not null).ToArray() is { Length: >= 3 } pairs)
        {
            // Median picks the upper middle value, so widths 40, 42, 44, 50 give 44.
            var width = Median(pairs.Select(p => (double)p.Clock!.Bounds.Width));
            var height = Median(pairs.Select(p => (double)p.Clock!.Bounds.Height));
            // The offset is clock centre minus name centre; the added region is centred at this
            // anchor's centre plus the median offset.
            var offset = Median(pairs.Select(p =>
                p.Clock!.Bounds.Left + p.Clock.Bounds.Width / 2d
                - p.Name.Bounds.Left - p.Name.Bounds.Width / 2d));
            // The top is the median absolute top of the paired clocks, not an offset from this
            // anchor, so it fits only a layout where the clocks share one row.
            var top = Median(pairs.Select(p => (double)p.Clock!.Bounds.Top));
            regions.Add(Rectangle.Inflate(new Rectangle(
                (int)Math.Round(centre + offset - width / 2d), (int)top, (int)width, (int)height), 2, 3));
        }
        return regions;
    }

    private static bool ScreenDuration(string text, out TimeSpan duration)
    {
        // TraderWatch.TryDuration decides what a valid countdown is; if it rejects, 0:00:00 or
        // 00:00:00 still passes as zero, which ReadStates reports as no active countdown.
        if (TraderWatch.TryDuration(text, out duration)) return true;
        duration = TimeSpan.Zero;
        return Regex.IsMatch(text, "^0{1,2}:00:00$");
    }

    public static bool TryClock(string text, out TimeSpan duration)
    {
        duration = default;
        // Separators may be a colon or dot with spaces around them, O and @ stand for zero, hours
        // take one or two characters, and the lookarounds stop a match inside a longer digit run.
        var clocks = Regex.Matches(
            text.ToUpperInvariant(),
            @"(?<![0-9O@])([0-9O@]{1,2})\s*[:.]\s*([0-9O@]{2})\s*[:.]\s*([0-9O@]{2})(?![0-9O@])");
        // No match and several clocks in one text are both rejected, so a word holding two
        // countdowns gives nothing.
        if (clocks.Count != 1) return false;

        var clock = clocks[0];
        // Example: "1O.@5 : 3O" becomes "10:05:30" before validation.
        var parts = Enumerable.Range(1, 3)
            .Select(i => clock.Groups[i].Value.Replace('O', '0').Replace('@', '0'));
        return ScreenDuration(string.Join(":", parts), out duration);
    }

    /// <summary>
    /// A whole clock as read: exactly six digits in one h:m:s shape. Trader-clock crops
    /// may also give the six digits without readable separators.
    /// </summary>
    public static bool TryClock(MarketWord word, out TimeSpan duration)
    {
        duration = default;
        // Exactly six digit-like characters are required, so a one-digit hour such as 1:23:45 is
        // rejected here though the string parser would take it; any other letter also rejects.
        if (word.Text.Count(c => char.IsDigit(c) || c == '@' || c == 'O' || c == 'o') != 6
            || !Regex.IsMatch(word.Text, @"^[0-9O@:.\s]+$", RegexOptions.IgnoreCase))
        {
            return false;
        }
        if (TryClock(word.Text, out duration)) return true;
        // The fallback without separators applies only to words whose scope starts with
        // trader-clock and whose digits are real digits, not O or @.
        if (!word.Scope.StartsWith("trader-clock", StringComparison.Ordinal)
            || !Regex.IsMatch(word.Text, @"^[0-9:.\s]+$"))
        {
            return false;
        }

        // Example: "012345" or "01 23 45" is read as 01:23:45.
        var digits = new string(word.Text.Where(char.IsDigit).ToArray());
        return digits.Length == 6
            && ScreenDuration(digits[..2] + ":" + digits[2..4] + ":" + digits[4..], out duration);
    }

    /// <summary>
    /// A null countdown compares false with zero, so unconfirmed and zero states produce no timer.
    /// </summary>
    public static IReadOnlyList<TraderCountdown> Recognize(
        IReadOnlyList<MarketWord> words, DateTimeOffset capturedAt) =>
        ReadStates(words).Where(s => s.Confirmed && s.Countdown > TimeSpan.Zero)
            .Select(s => new TraderCountdown(
                s.TraderId, s.TraderName, capturedAt + s.Countdown!.Value, "screen", false))
            .ToArray();

    public static IReadOnlyList<TraderSyncState> ReadStates(IReadOnlyList<MarketWord> words)
    {
        // Name words need confidence 0.75 to 1 and an input identity. They match a trader by
        // normalized name and are grouped per trader, taking the bounds of the most confident
        // word, then sorted left to right by centre.
        var anchors = words.Where(w =>
                w.Confidence >= 0.75 && w.Confidence <= 1 && !string.IsNullOrWhiteSpace(w.InputIdentity))
            .Select(w => new
            {
                Word = w,
                Trader = TraderWatch.Traders.FirstOrDefault(t => NormalizeName(t.Name) == NormalizeName(w.Text)),
            }).Where(v => v.Trader is not null)
            .GroupBy(v => v.Trader!.Id)
            .Select(g => new
            {
                Trader = g.First().Trader!,
                Words = g.Select(x => x.Word).ToArray(),
                Bounds = g.OrderByDescending(v => v.Word.Confidence).First().Word.Bounds,
            })
            .OrderBy(v => v.Bounds.Left + v.Bounds.Width / 2d)
            .ToArray();
        var result = new List<TraderSyncState>();

        foreach (var anchor in anchors)
        {
            // A name counts only when two of its words from different inputs overlap; a failed
            // anchor stays in anchors and still claims nearby clocks in the nearest-name test
            // below.
            if (!anchor.Words.Any(a => anchor.Words.Any(b =>
                    a.InputIdentity != b.InputIdentity && a.Bounds.IntersectsWith(b.Bounds))))
            {
                result.Add(new TraderSyncState(
                    anchor.Trader.Id, anchor.Trader.Name, false, null, "Name needs another native reading"));
                continue;
            }
            // Clock readings below the name that lie nearer to this trader than to any other name.
            var centre = anchor.Bounds.Left + anchor.Bounds.Width / 2d;
            // The 35 px floor keeps a usable window for small fonts.
            var halfWidth = Math.Max(35, anchor.Bounds.Height * 4);
            // Unlike TimerRegions, any scope counts and the band starts 2 px above the name's
            // bottom; ties for nearest name go to the leftmost anchor.
            var readings = words.Where(w =>
                    w.Confidence >= 0 && w.Confidence <= 1
                    && !string.IsNullOrWhiteSpace(w.InputIdentity)
                    && w.Bounds.Top >= anchor.Bounds.Bottom - 2
                    && w.Bounds.Top <= anchor.Bounds.Bottom + anchor.Bounds.Height * 6
                    && Math.Abs(w.Bounds.Left + w.Bounds.Width / 2d - centre) <= halfWidth
                    && anchors.OrderBy(a => Math.Abs(a.Bounds.Left + a.Bounds.Width / 2d
                        - (w.Bounds.Left + w.Bounds.Width / 2d))).First() == anchor)
                .Select(w => (Word: w, IsClock: TryClock(w, out var duration), Duration: duration))
                .Where(x => x.IsClock).ToArray();
            // Readings are grouped by parsed duration, and a duration survives only if two trusted
            // readings of it from different inputs overlap.
            var durations = readings.GroupBy(x => x.Duration)
                .Where(g => HasOverlappingReadings(g.Select(c => c.Word).Where(TrustedReading))).ToArray();
            // Tiers from strongest, each a subset of durations: twoNative needs a confident page
            // reading and two overlapping trusted native trader-clock crops; connectedLayout needs
            // overlapping native readings at 0.75; symbolAgreement accepts overlap at 0.5 if one
            // native reading reaches 0.7.
            var connectedLayout = durations.Where(g => HasOverlappingReadings(
                g.Select(c => c.Word).Where(w => IsNative(w) && w.Confidence >= 0.75))).ToArray();
            var twoNative = durations.Where(g => g.Any(c => c.Word.Scope == "page" && c.Word.Confidence >= 0.75)
                && HasOverlappingReadings(g.Where(c => c.Word.Scope.StartsWith("trader-clock", StringComparison.Ordinal))
                    .Select(c => c.Word).Where(w => IsNative(w) && TrustedReading(w)))).ToArray();
            var symbolAgreement = durations.Where(g =>
                HasOverlappingReadings(g.Select(c => c.Word).Where(w => IsNative(w) && w.Confidence >= 0.5))
                && g.Any(c => IsNative(c.Word) && c.Word.Confidence >= 0.7)).ToArray();
            // The strongest non-empty tier wins; if all are empty, every surviving duration is
            // considered.
            var preferred = twoNative.Length > 0 ? twoNative
                : connectedLayout.Length > 0 ? connectedLayout
                : symbolAgreement.Length > 0 ? symbolAgreement
                : durations;
            // Exactly one candidate is needed, and any native reading of another duration at
            // confidence 0.85, or a page reading at 0.75, vetoes it.
            if (preferred.Length != 1 || readings.Any(c =>
                    c.Duration != preferred[0].Key && IsNative(c.Word)
                    && (c.Word.Confidence >= 0.85 || c.Word.Scope == "page" && c.Word.Confidence >= 0.75)))
            {
                result.Add(new TraderSyncState(
                    anchor.Trader.Id, anchor.Trader.Name, false, null,
                    preferred.Length > 1 ? "Conflicting whole-clock readings" : "Countdown needs two consistent native readings"));
                continue;
            }
            if (preferred[0].Key == TimeSpan.Zero)
            {
                result.Add(new TraderSyncState(
                    anchor.Trader.Id, anchor.Trader.Name, true, TimeSpan.Zero, "No active restock countdown"));
                continue;
            }

            result.Add(new TraderSyncState(
                anchor.Trader.Id, anchor.Trader.Name, true, preferred[0].Key,
                twoNative.Length > 0 ? "Synced from contextual clock and two native crop readings"
                : connectedLayout.Length > 0 ? "Synced from complete whole-clock readings"
                : symbolAgreement.Length > 0 ? "Synced from whole-clock and native-symbol agreement"
                : "Synced from consistent native readings"));
        }

        // Traders with no anchor are appended after the anchored ones, in TraderWatch order.
        foreach (var trader in TraderWatch.Traders.Where(t => result.All(s => s.TraderId != t.Id)))
            result.Add(new TraderSyncState(
                trader.Id, trader.Name, false, null, "Trader name not read"));

        return result;
    }

    /// <summary>
    /// Same vertical, horizontal and height window that TimerRegions uses for nearby page words,
    /// without the digit test.
    /// </summary>
    internal static bool SameBand(MarketWord w, MarketWord name) =>
        w.Scope == "page"
        && w.Bounds.Top > name.Bounds.Bottom + name.Bounds.Height
        && w.Bounds.Top <= name.Bounds.Bottom + name.Bounds.Height * 6
        && w.Bounds.Height <= name.Bounds.Height * 1.5
        && Math.Abs(w.Bounds.Left + w.Bounds.Width / 2d - (name.Bounds.Left + name.Bounds.Width / 2d)) <= name.Bounds.Height * 4;

    internal static int DigitCount(MarketWord w) => w.Text.Count(c =>
        char.IsDigit(c) || c == '@' || c == 'O' || c == 'o');

    /// <summary>
    /// Upper median of the sorted values; an empty sequence throws, so callers must pass at least
    /// one value.
    /// </summary>
    internal static double Median(IEnumerable<double> values)
    {
        var v = values.Order().ToArray();
        return v[v.Length / 2];
    }

    internal static bool TrustedReading(MarketWord w) =>
        w.Confidence >= 0.75 && w.Confidence <= 1 && !string.IsNullOrWhiteSpace(w.InputIdentity);

    /// <summary>True when two readings from different inputs overlap on screen.</summary>
    internal static bool HasOverlappingReadings(IEnumerable<MarketWord> values)
    {
        var list = values.ToArray();
        // Words with the same identity never pair, so one input can't agree with itself, and fewer
        // than two words give false.
        return list.Any(a => list.Any(b =>
            a.InputIdentity != b.InputIdentity && a.Bounds.IntersectsWith(b.Bounds)));
    }

    /// <summary>
    /// Page words and trader-clock crops count as native; only glyph-scope readings do not.
    /// </summary>
    internal static bool IsNative(MarketWord word) => word.Scope != "trader-clock-glyphs";
}
