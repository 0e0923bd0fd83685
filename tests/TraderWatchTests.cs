/*
 * Tests trader restock timing and the Goons location report. TraderWatch handles typed countdowns:
 * parsing, formatting, remaining time and the due check. TraderScreenSync turns recognized words
 * into per-trader states; each word is tagged with the input that read it and a scope. A state
 * needs two agreeing inputs and a clock placed under the trader's name, and timed passes of states
 * are merged into timers. GoonTracking parses a page from its embedded JSON or from a heading,
 * labels the result and validates a cached report.
 */
using System.Drawing;
using System.Text.Json;
using StashLens.Recognition;

namespace StashLens.Tests;

public sealed class TraderWatchTests
{
    /// <summary>
    /// A fixed UTC instant keeps every expected time independent of the real clock.
    /// </summary>
    static readonly DateTimeOffset T0 = new(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);

    static TraderIdentity Trader(string name) => TraderWatch.Traders.Single(t => t.Name == name);

    /// <summary>
    /// Every word box is 60 by 18 pixels at the given corner, with confidence 0.9 and page scope
    /// unless a test says otherwise.
    /// </summary>
    static MarketWord Word(string text, int x, int y, string input, double confidence = .9, string scope = "page") =>
        new(new Rectangle(x, y, 60, 18), text, confidence, input, scope);

    /// <summary>A trader name over its clock, as two native page reads (inputs a and b) see them.</summary>
    static IEnumerable<MarketWord> Column(string name, string clock, int x) =>
        new[] { "a", "b" }.SelectMany(input => new[] { Word(name, x, 115, input), Word(clock, x, 160, input) });

    [Fact]
    public void TypedCountdownRunsDownFormatsAndFallsDueOnce()
    {
        // Surrounding spaces are accepted; 1 hour, 30 minutes and 5 seconds give 3600 + 1800 + 5 =
        // 5405 seconds.
        Assert.True(TraderWatch.TryDuration(" 01:30:05 ", out var duration));
        Assert.Equal(TimeSpan.FromSeconds(5405), duration);
        var prapor = Trader("Prapor");
        var timer = new TraderCountdown(prapor.Id, prapor.Name, T0 + duration, "manual");

        Assert.Equal("01:30:05", TraderWatch.Format(TraderWatch.Remaining(timer, T0)));
        // With 0.2 seconds left the display reads 00:00:01, so partial seconds round up instead of
        // showing zero before the timer is due.
        Assert.Equal("00:00:01", TraderWatch.Format(TraderWatch.Remaining(timer, timer.ResetsAt.AddSeconds(-.2))));
        // IsDue turns true exactly at ResetsAt and not one tick before.
        Assert.False(TraderWatch.IsDue(timer, timer.ResetsAt.AddTicks(-1)));
        Assert.True(TraderWatch.IsDue(timer, timer.ResetsAt));
        // Past the reset time Remaining stays at zero instead of going negative.
        Assert.Equal(TimeSpan.Zero, TraderWatch.Remaining(timer, timer.ResetsAt.AddMinutes(5)));
        // A timer already marked Notified is not due, so the alert fires once.
        Assert.False(TraderWatch.IsDue(timer with { Notified = true }, timer.ResetsAt.AddMinutes(5)));
    }

    /// <summary>
    /// Accepted input needs three colon-separated parts, minutes below 60 and no negative part. The
    /// total must be above zero and at most 72 hours, so one second over is refused.
    /// </summary>
    [Theory]
    [InlineData("72:00:00", true)]
    [InlineData("72:00:01", false)]
    [InlineData("00:00:00", false)]
    [InlineData("00:60:00", false)]
    [InlineData("01:30", false)]
    [InlineData("01:-3:00", false)]
    public void TypedDurationIsLimitedToAPositiveClockOfAtMost72Hours(string text, bool accepted) =>
        Assert.Equal(accepted, TraderWatch.TryDuration(text, out _));

    [Fact]
    public void FormatClampsNegativesAndDoesNotWrapHours()
    {
        Assert.Equal("00:00:00", TraderWatch.Format(TimeSpan.FromSeconds(-5)));
        // 90000 seconds is 25 hours and is shown as 25 rather than wrapping into a day.
        Assert.Equal("25:00:00", TraderWatch.Format(TimeSpan.FromSeconds(90000)));
    }

    [Fact]
    public void ScreenSyncReadsClocksUnderNamesAndMergesPassesWithoutResettingOnRepeatedReads()
    {
        // Three columns 180 pixels apart, with both inputs agreeing on each name and clock;
        // Fence's clock reads zero.
        var words = Column("Prapor", "02:24:08", 60).Concat(Column("Therapist", "00:42:26", 240))
            .Concat(Column("Fence", "00:00:00", 420)).ToArray();

        // Recognize yields timers only for nonzero clocks, each with ResetsAt equal to T0 plus the
        // clock.
        var timers = TraderScreenSync.Recognize(words, T0);
        Assert.Equal(["02:24:08", "00:42:26"], timers.Select(t => TraderWatch.Format(t.ResetsAt - T0)));
        Assert.Equal(["Prapor", "Therapist"], timers.Select(t => t.TraderName));
        // ReadStates has one entry per known trader. Fence is confirmed with a zero countdown, and
        // Skier, with no words at all, is present but unconfirmed.
        var states = TraderScreenSync.ReadStates(words);
        Assert.Equal(TraderWatch.Traders.Count, states.Count);
        Assert.Contains(states, s => s.TraderName == "Fence" && s.Confirmed && s.Countdown == TimeSpan.Zero);
        Assert.Contains(states, s => s.TraderName == "Skier" && !s.Confirmed);

        // Ten seconds later a different Prapor clock is read: too soon to be a new restock.
        var later = TraderScreenSync.ReadStates(Column("Prapor", "02:30:00", 60).ToArray());
        // After the first countdown has run out, a new reading replaces it.
        var afterReset = TraderScreenSync.ReadStates(Column("Prapor", "01:00:00", 60).ToArray());
        // The passes are listed out of time order. Prapor ends at T0 plus 4 hours because the pass
        // at T0 plus 3 hours reads 1 hour, after the first countdown ran out at T0 plus 2:24:08.
        var merged = TraderScreenSync.MergePasses([
            (T0.AddSeconds(10), later), (T0, states), (T0.AddHours(3), afterReset)]);
        Assert.Equal(T0.AddHours(4), merged.Timers.Single(t => t.TraderName == "Prapor").ResetsAt);
        Assert.Equal(T0 + TimeSpan.Parse("00:42:26"), merged.Timers.Single(t => t.TraderName == "Therapist").ResetsAt);
        // Fence's zero clock gives no timer even after merging, while States still lists every
        // trader.
        Assert.DoesNotContain(merged.Timers, t => t.TraderName == "Fence");
        Assert.Equal(TraderWatch.Traders.Count, merged.States.Count);

        // Without the later pass, Prapor keeps the first reading because the 10-second pass is
        // rejected.
        var early = TraderScreenSync.MergePasses([(T0, states), (T0.AddSeconds(10), later)]);
        Assert.Equal(T0 + TimeSpan.Parse("02:24:08"), early.Timers.Single(t => t.TraderName == "Prapor").ResetsAt);
    }

    [Fact]
    public void MergeKeepsAConfirmedReadingOverALaterUnconfirmedOne()
    {
        var confirmed = TraderScreenSync.ReadStates(Column("Prapor", "02:24:08", 60).ToArray());
        // Input a alone reads the clock here, which leaves Prapor unconfirmed even though both
        // inputs read the name.
        var unconfirmed = TraderScreenSync.ReadStates([Word("Prapor", 60, 115, "a"), Word("Prapor", 60, 115, "b"), Word("02:00:00", 60, 160, "a")]);
        Assert.False(unconfirmed.Single(s => s.TraderName == "Prapor").Confirmed);
        // Five hours later is past the first countdown's end, yet the unconfirmed pass still does
        // not replace the confirmed timer.
        var merged = TraderScreenSync.MergePasses([(T0, confirmed), (T0.AddHours(5), unconfirmed)]);
        Assert.Equal(T0 + TimeSpan.Parse("02:24:08"), Assert.Single(merged.Timers).ResetsAt);
    }

    [Fact]
    public void ScreenSyncNeedsTwoAgreeingInputsForNameAndClock()
    {
        // Name read by one input only.
        var oneName = TraderScreenSync.ReadStates([Word("Prapor", 60, 115, "a"), Word("02:24:08", 60, 160, "a"), Word("02:24:08", 60, 160, "b")]);
        // The reason names the missing second reading of the name, since the clock was read twice.
        Assert.Equal("Name needs another native reading", oneName.Single(s => s.TraderName == "Prapor").Reason);
        // Two inputs read different clocks with full confidence: the sync is blocked, not guessed.
        var conflict = TraderScreenSync.ReadStates([.. Column("Prapor", "02:24:08", 60), Word("02:24:09", 60, 160, "c")]);
        // A third input c reading one second differently at the default 0.9 confidence is enough
        // to leave Prapor unconfirmed.
        Assert.False(conflict.Single(s => s.TraderName == "Prapor").Confirmed);
        // A clock under Therapist's name is not credited to Prapor.
        var neighbour = TraderScreenSync.ReadStates([Word("Prapor", 60, 115, "a"), Word("Prapor", 60, 115, "b"),
            .. Column("Therapist", "00:42:26", 120)]);
        // Prapor's name box spans x 60 to 120 and Therapist's column starts at x 120, so the only
        // clock lies under the neighbour. Prapor stays unconfirmed while Therapist gets the clock.
        Assert.False(neighbour.Single(s => s.TraderName == "Prapor").Confirmed);
        Assert.Equal(TimeSpan.Parse("00:42:26"), neighbour.Single(s => s.TraderName == "Therapist").Countdown);
    }

    [Fact]
    public void ClockDigitsWithoutSeparatorsCountOnlyFromTraderClockCrops()
    {
        // Six bare digits split into the pairs 02, 24 and 08 only when the word's scope is
        // trader-clock; the same word at page scope is refused.
        Assert.True(TraderScreenSync.TryClock(Word("022408", 0, 0, "a", scope: "trader-clock"), out var crop));
        Assert.Equal(TimeSpan.Parse("02:24:08"), crop);
        Assert.False(TraderScreenSync.TryClock(Word("022408", 0, 0, "a"), out _));
        // Within a separated clock the letter O and the symbol @ are read as zeros.
        Assert.True(TraderScreenSync.TryClock(Word("O2:24:@8", 0, 0, "a"), out var letters));
        Assert.Equal(TimeSpan.Parse("02:24:08"), letters);
    }

    /// <summary>
    /// Builds a minimal page holding the JSON script block with a trackings array, each entry
    /// giving a map name and a report time.
    /// </summary>
    static string NextData(params (string Map, string Date)[] reports) =>
        "<html><script id=\"__NEXT_DATA__\" type=\"application/json\">" + JsonSerializer.Serialize(new
        {
            props = new { pageProps = new { trackings = reports.Select(r => new { map = new { name = r.Map }, currentDate = r.Date }) } },
        }) + "</script></html>";

    [Fact]
    public void GoonReportParsesTheNewestKnownMapAndSurvivesTheCacheRoundTrip()
    {
        var page = NextData(("customs", "2025-06-01T10:30:00Z"), ("Woods", "2025-06-01T09:00:00Z"),
            ("Interchange", "2025-06-01T11:50:00Z"), ("Shoreline", "2025-06-01T12:05:00Z"));
        // The expected report is the lowercase customs entry, normalized to Customs, with its
        // report time 90 minutes before T0 and T0 as the check time. The Shoreline entry, later
        // than T0, is not chosen.
        var report = GoonTracking.Parse(page, T0)!;
        Assert.Equal(new GoonReport("Customs", T0.AddMinutes(-90), T0), report);
        var label = GoonTracking.Label(report, T0);
        // 90 minutes shows as 1h, in whole hours only.
        Assert.Equal("Goons last reported: Customs · 1h ago", label);
        // Compares only the part after the map name: with the offline flag set, the label ends in
        // an offline marker.
        Assert.Equal(" · 1h ago · offline", GoonTracking.Label(report, T0, true)[("Goons last reported: " + report.Map).Length..]);

        // A JSON round trip, as a cache file would store the report.
        var cached = JsonSerializer.Deserialize<GoonReport>(JsonSerializer.Serialize(report))!;
        Assert.True(GoonTracking.IsValid(cached, T0.AddMinutes(5)));
        // A map name not in its canonical spelling is invalid, and so is a report whose check time
        // lies three minutes after the given current time.
        Assert.False(GoonTracking.IsValid(cached with { Map = "customs" }, T0));
        Assert.False(GoonTracking.IsValid(cached, T0.AddMinutes(-3)));
    }

    [Fact]
    public void GoonHeadingFallbackHasNoReportTimeAndOversizedPagesAreRefused()
    {
        // The fallback takes the text after the last-seen heading, skipping the HTML comment and
        // tags and trimming spaces. It has no report time, only the check time T0.
        var report = GoonTracking.Parse("<p>The Goons were last seen on: <!-- x --><span class=\"m\"> Lighthouse </span></p>", T0)!;
        Assert.Equal(new GoonReport("Lighthouse", null, T0), report);
        // With no report time the label falls back to the age of the check, and 2.5 days shows as
        // 2d.
        Assert.Equal("Goons last reported: Lighthouse · checked 2d ago", GoonTracking.Label(report, T0.AddDays(2.5)));
        // A page whose only tracking names Labs parses to null.
        Assert.Null(GoonTracking.Parse(NextData(("Labs", "2025-06-01T11:00:00Z")), T0));
        // A page of 2 * 1024 * 1024 + 1 = 2,097,153 characters is refused with
        // InvalidDataException rather than parsed.
        Assert.Throws<InvalidDataException>(() => GoonTracking.Parse(new string(' ', 2 * 1024 * 1024 + 1), T0));
    }
}
