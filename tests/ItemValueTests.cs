/*
 * Checks how an item is named from OCR words and which value band and price are shown for it. Each
 * word carries its box, a confidence, the input (OCR pass) that read it and a scope. The tests
 * vary these to show the rules for a match. ItemRecognition needs two distinct confident inputs
 * and one name nearest the cursor. TooltipNameRecovery and ItemTitleRecovery accept near misreads
 * but refuse a single input, a changed digit, a truncated title and an unconfirmed short label.
 * The last test covers the trader-price fallback and invalid band thresholds.
 */
using System.Drawing;
using StashLens.Recognition;

namespace StashLens.Tests;

public sealed class ItemValueTests
{
    /// <summary>
    /// The AI-2 medkit has no market price, so it exercises the trader fallback. The Salewa is two
    /// slots tall and the graphics card two slots wide.
    /// </summary>
    static readonly IReadOnlyList<ItemQuote> Items = new ItemSnapshot(DateTimeOffset.UtcNow,
    [
        Quote("5c0530ee86f774697952d952", "LEDX Skin Transilluminator", "LEDX", 1, 1, 950_000, 410_000),
        Quote("59faff1d86f7746c51718c9c", "Physical bitcoin", "0.2BTC", 1, 1, 520_000, 390_000),
        Quote("57347ca924597744596b4e71", "Graphics card", "GPU", 2, 1, 430_000, 200_000),
        Quote("544fb45d4bdc2dee738b4568", "Salewa first aid kit", "Salewa", 1, 2, 24_000, 9_600),
        Quote("5755356824597772cb798962", "AI-2 medkit", "AI-2", 1, 1, null, 1_200),
    ]).Items;

    /// <summary>
    /// Only the id, names, size and prices vary. The trader name, time and final flag are the same
    /// for every quote.
    /// </summary>
    static ItemQuote Quote(string id, string name, string shortName, int width, int height, int? market, int? trader) =>
        new(id, name, shortName, width, height, market, trader, "Therapist", DateTimeOffset.UtcNow, false);

    /// <summary>
    /// The box is 7 pixels per character and 14 high. "Graphics card" at (100,100) spans x 100 to
    /// 191 and y 100 to 114, so the cursor (120,110) lies inside it.
    /// </summary>
    static MarketWord Word(string text, string input, int left = 100, int top = 100, double confidence = .93, string scope = "page") =>
        new(new Rectangle(left, top, text.Length * 7, 14), text, confidence, input, scope);

    // One tooltip line and its words, as MarketScanner bundles a full-tooltip read.
    static TooltipNativeRead Tooltip(string line, string input) =>
        new(Word(line, input, scope: "item-tooltip"), line.Split(' ').Select((w, i) => Word(w, input, 100 + i * 30, scope: "item-tooltip-word")).ToArray());

    [Fact]
    public void ReadWordsNameTheItemAndGiveItsBandAndPrice()
    {
        // Input "a" reads the name as two words and input "b" reads it whole. The match still
        // counts both inputs.
        var hovered = ItemRecognition.Match([Word("Graphics", "a"), Word("card", "a", 162), Word("Graphics card", "b")],
            Items, new Point(120, 110), false);
        Assert.Equal("GPU", hovered.Item?.ShortName);
        Assert.Equal((ItemValueBand.VeryHigh, 430_000), (ItemValueBands.Classify(hovered.Item!), ItemValueBands.DisplayedPrice(hovered.Item!)));

        // Both inputs misread "first" as "flrst", yet the tooltip still resolves to the Salewa
        // kit.
        var tooltip = TooltipNameRecovery.Match([Tooltip("Salewa flrst aid kit", "a"), Tooltip("Salewa flrst aid kit", "b")], Items, new ItemNameIndex(Items));
        Assert.Equal("Salewa", tooltip.Item?.ShortName);
        // 24,000 over two slots is 12,000 a slot: Medium, not the High its total alone would give.
        Assert.Equal(ItemValueBand.Medium, ItemValueBands.Classify(tooltip.Item!));

        // The two inputs misread different letters. The .8 read from "b" is still accepted here as
        // the second input.
        var title = ItemTitleRecovery.Match([Word("Physical bltcoin", "a", scope: "item-inspection"),
            Word("Physicai bitcoin", "b", confidence: .8, scope: "item-inspection")], Items, true);
        Assert.Equal("0.2BTC", title.Item?.ShortName);
    }

    [Fact]
    public void ItemRecognitionNeedsTwoConfidentInputsAndOneNearbyName()
    {
        var cursor = new Point(120, 110);
        // The same input read twice counts as one input.
        Assert.Null(ItemRecognition.Match([Word("Graphics card", "a"), Word("Graphics card", "a")], Items, cursor, false).Item);
        // Here a second input at .8 does not confirm the match, unlike the title recovery above.
        Assert.Null(ItemRecognition.Match([Word("Graphics card", "a"), Word("Graphics card", "b", confidence: .8)], Items, cursor, false).Item);
        // Both reads agree, but the cursor is far from the words, so nothing is matched.
        Assert.Null(ItemRecognition.Match([Word("Graphics card", "a"), Word("Graphics card", "b")], Items, new Point(400, 400), false).Item);
        // Two names the same distance from the cursor are ambiguous.
        var ambiguous = ItemRecognition.Match([Word("Graphics card", "a"), Word("Graphics card", "b"),
            Word("LEDX", "a", 100, 130), Word("LEDX", "b", 100, 130)], Items, new Point(120, 122), false);
        Assert.Null(ambiguous.Item);
        Assert.Contains("ambiguous", ambiguous.Reason);
        // Inspection accepts only a full name; the short name alone does not confirm.
        Assert.Null(ItemRecognition.Match([Word("LEDX", "a"), Word("LEDX", "b")], Items, cursor, true).Item);
        // An empty word list passed with an explicit name index throws instead of returning no
        // match.
        Assert.Throws<ArgumentException>(() => ItemRecognition.Match([], Items, cursor, false, new ItemNameIndex(Items.ToArray())));
    }

    [Fact]
    public void RecoveryRefusesOneInputChangedDigitsAndUnconfirmedShortLabels()
    {
        // Only input "a" read the tooltip, and the reason asks for another distinct input.
        var one = TooltipNameRecovery.Match([Tooltip("Salewa flrst aid kit", "a")], Items);
        Assert.Null(one.Item);
        Assert.Contains("Another distinct", one.Reason);
        // Two reads from the same input "a" do not count as two inputs.
        Assert.Null(ItemTitleRecovery.Match([Word("Physical bltcoin", "a"), Word("Physical bltcoin", "a")], Items, true).Item);
        // "AI-3" differs from "AI-2" only by a digit, and that is refused rather than treated as a
        // misread.
        Assert.Null(ItemTitleRecovery.Match([Word("AI-3 medkit", "a"), Word("AI-3 medkit", "b")], Items, true).Item);
        // A title missing its first letter is truncated, not a near match.
        Assert.Null(ItemTitleRecovery.Match([Word("EDX Skin Transilluminator", "a"), Word("EDX Skin Transilluminator", "b")], Items, true).Item);
        // A short label needs the item's icon to confirm it.
        Assert.Null(ItemTitleRecovery.Match([Word("Salewa", "a"), Word("Salewa", "b")], Items, false).Item);
    }

    [Fact]
    public void BandsUseTraderPriceWhenNoMarketAndFallBackFromInvalidThresholds()
    {
        // Items[4] is the medkit. With no market price, the trader's 1,200 is the displayed price.
        var medkit = Items[4];
        Assert.Equal(1_200, ItemValueBands.DisplayedPrice(medkit));
        // These thresholds are not in ascending order, and the result is Low.
        Assert.Equal(ItemValueBand.Low, ItemValueBands.Classify(medkit, new ItemValueThresholds(5_000, 1_000, 20_000, 1)));
        // With ascending thresholds from 2,000 to 10,000, the 1,200 price comes out Neutral.
        Assert.Equal(ItemValueBand.Neutral, ItemValueBands.Classify(medkit, new ItemValueThresholds(2_000, 3_000, 4_000, 10_000)));
        // With neither a market nor a trader price there is nothing to band.
        Assert.Equal(ItemValueBand.Unavailable, ItemValueBands.Classify(medkit with { TraderRubles = null }));
    }
}
