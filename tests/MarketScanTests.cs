/*
 * Checks that market offers are built from two OCR inputs reading four offer rows, each row having
 * a calibre, a code and a control word. Purchasable rounds are ranked by penetration within their
 * calibre. A locked offer is labelled as such. A title confirmed by only one confident input gets
 * a CHECK caption instead of a penetration.
 */
using System.Drawing;
using StashLens.Recognition;

namespace StashLens.Tests;

public sealed class MarketScanTests
{
    [Fact]
    public void OffersNeedTwoConfidentReadsAndRankPurchasableRoundsWithinACalibre()
    {
        // Two OCR inputs read four offer rows 100 pixels apart; the second input reads the M61 title only weakly.
        var words = new List<MarketWord>();
        foreach (var input in new[] { "A", "B" })
            foreach (var (row, calibre, code, control) in new[] { (1, "5.56x45mm", "M995", "PURCHASE"), (2, "5.56x45mm", "M855", "PURCHASE"),
                (3, "7.62x39mm", "PRS", "LOCKED"), (4, "7.62x51mm", "M61", "PURCHASE") })
            {
                // Only input B's M61 title is weak. Its control word stays at .95.
                var confidence = input == "B" && code == "M61" ? .5 : .95;
                words.Add(new(new Rectangle(100, row * 100, 70, 16), calibre, confidence, input));
                words.Add(new(new Rectangle(175, row * 100, 40, 16), code, confidence, input));
                words.Add(new(new Rectangle(800, row * 100, 80, 16), control, .95, input));
            }
        var offers = MarketRecognition.Recognize(words, TestAmmo.Items, new Size(1000, 500), .8, CancellationToken.None,
            new PixelImage(1000, 500, Enumerable.Repeat((byte)40, 1000 * 500 * 3).ToArray()));
        // M995 (53) and M855 (31) share 5.56x45 and are ranked against each other. PRS is locked,
        // and M61 lacks a second confident title read.
        Assert.Equal(["Pen 53 · BEST VISIBLE", "Pen 31 · LOWER PEN", "Pen 13 · LOCKED", "CHECK IDENTITY"], offers.Select(o => o.Caption));
        Assert.Equal("CHECK: 1 confident exact native title reads; two are required", offers[3].Reason);
    }
}
