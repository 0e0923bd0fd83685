using System.Drawing;
using StashLens.Models;
using StashLens.Recognition;

namespace StashLens.Tests;

public sealed class InventoryScanTests
{
    // A 4x3 stash grid of 64-pixel pitch; M995 (pen 53) sits in the first cell, PRS (pen 13) in the second.
    const int Left = 20, Top = 20;
    static readonly Rectangle[] Expected = [.. Enumerable.Range(0, 12).Select(i => new Rectangle(Left + 1 + i % 4 * 64, Top + 1 + i / 4 * 64, 63, 63))];

    static PixelImage Stash()
    {
        var rgb = Enumerable.Repeat((byte)20, 296 * 232 * 3).ToArray();
        for (var i = 0; i <= 256; i++)
            for (var k = 0; k < 5; k++)
            {
                if (k < 4) TestAmmo.Fill(rgb, 296, new Rectangle(Left + i, Top + k * 64, 1, 1), 70);
                if (i <= 192) TestAmmo.Fill(rgb, 296, new Rectangle(Left + k * 64, Top + i, 1, 1), 70);
            }
        Round(rgb, 296, Expected[0].X, Expected[0].Y, 0);
        Round(rgb, 296, Expected[1].X, Expected[1].Y, 1);
        return new PixelImage(296, 232, rgb);
    }

    /// <summary>Draws round <paramref name="index"/>: a caption of index + 1 bars over its textured body.</summary>
    static void Round(byte[] rgb, int width, int x, int y, int index)
    {
        for (var bar = 0; bar <= index; bar++) TestAmmo.Fill(rgb, width, new Rectangle(x + 6 + bar * 5, y + 4, 2, 6), 200);
        TestAmmo.Paint(rgb, width, x, y, index);
    }

    static HybridRecognizer Recognizer() => new(TestAmmo.Catalog(), [.. new[] { 0, 1 }.Select(i =>
    {
        var rgb = Enumerable.Repeat((byte)20, 63 * 63 * 3).ToArray();
        Round(rgb, 63, 0, 0, i);
        var item = TestAmmo.Items[i];
        return new IconReference(item.Code, item.Calibre, HybridRecognizer.IconFeatures(new PixelImage(63, 63, rgb)), "test", ItemId: item.ItemId);
    })]);

    static SlotResult[] Scan(IEnumerable<AmmoPreference>? preferences = null)
    {
        var image = Stash();
        var recognizer = Recognizer();
        using var reader = new BarReader();
        return [.. new GridDetector().Detect(image, CancellationToken.None)
            .Select(cell => recognizer.Recognize(image, cell, reader, 40, .8, CancellationToken.None, preferences))];
    }

    [Fact]
    public void ScanFindsTheGridDecidesEachRoundByPenetrationAndFiltersHighlights()
    {
        var results = Scan();
        Assert.Equal(Expected, results.Select(r => r.Bounds));
        Assert.Equal([(AmmoDecision.Keep, "M995", 53), (AmmoDecision.Sell, "PRS", 13)], results.Take(2).Select(r => (r.Decision, r.Code, r.Penetration!.Value)));
        Assert.All(results.Skip(2), r => Assert.Equal((AmmoDecision.Unknown, true), (r.Decision, r.Empty)));
        Rectangle[] Highlights(OverlayMode mode) => [.. results.Where(r => OverlayModes.Includes(mode, r.Decision, r.Empty)).Select(r => r.Bounds)];
        Assert.Equal(Expected[..2], Highlights(OverlayMode.RedGreenOrange));
        Assert.Equal([Expected[1]], Highlights(OverlayMode.Red));
        Assert.Empty(Highlights(OverlayMode.Off));
    }

    [Fact]
    public void WhitelistedAndBlacklistedRoundsOverrideThePenetrationCutoff()
    {
        // A whitelist beats a blacklist of the same round; a preference under another calibre is ignored.
        var results = Scan([new("PRS", "7.62x39", AmmoPreferenceMode.Blacklist), new("prs", "7.62x39", AmmoPreferenceMode.Whitelist),
            new("M995", "5.56x45", AmmoPreferenceMode.Blacklist), new("M995", "9x19", AmmoPreferenceMode.Whitelist)]);
        Assert.Equal((AmmoDecision.Sell, 53), (results[0].Decision, results[0].Penetration!.Value));
        Assert.EndsWith("explicit ammo preference: SELL", results[0].Reason);
        Assert.Equal(AmmoDecision.Keep, results[1].Decision);
    }

    [Fact]
    public void GuardRederivesTheDecisionAndWithholdsDoubtfulSells()
    {
        AmmoEntry[] catalog = [new("PRS", "7.62x39", 13), new("M995", "5.56x45", 53), new("BP", "7.62x39", 47, PenetrationDisputed: true)];
        SlotResult Apply(string code, int threshold, AmmoPreferenceMode mode = AmmoPreferenceMode.Default, params OcrReading[] readings) =>
            AmmoRecommendationGuard.Apply(new(Expected[0], AmmoDecision.Sell, code, "7.62x39", 1, .9, false, "ocr", readings, []),
                catalog, threshold, [new(code, "7.62x39", mode)], .8);
        Assert.Equal((AmmoDecision.Keep, 13), (Apply("PRS", 13).Decision, Apply("PRS", 13).Penetration!.Value));
        // A confident native title of a round above the cutoff vetoes the SELL; a dictionary match does not.
        Assert.Equal(AmmoDecision.Unknown, Apply("PRS", 40, readings: new OcrReading("M995", .95f, "mask-80")).Decision);
        Assert.Equal(AmmoDecision.Sell, Apply("PRS", 40, readings: new OcrReading("M995", .95f, "glyph-dictionary")).Decision);
        // Disputed penetration: no threshold SELL, but an explicit preference decides with the penetration withheld.
        Assert.Equal(AmmoDecision.Unknown, Apply("BP", 50).Decision);
        Assert.Equal((AmmoDecision.Sell, null), (Apply("BP", 50, AmmoPreferenceMode.Blacklist).Decision, Apply("BP", 50, AmmoPreferenceMode.Blacklist).Penetration));
        Assert.Equal(AmmoDecision.Keep, Apply("BP", 50, AmmoPreferenceMode.Whitelist).Decision);
        Assert.Equal((AmmoDecision.Unknown, null), (Apply("M995", 40).Decision, Apply("M995", 40).Code));
    }

    /// <summary>Reads a prepared caption (dark ink on white) as the code of the round with that many bars.</summary>
    sealed class BarReader : ILabelReader
    {
        public OcrReading Read(PixelImage label, string pass, CancellationToken cancellation)
        {
            int y = label.Height / 2, bars = Enumerable.Range(1, label.Width - 1).Count(x => label.Luma(x, y) < 128 && label.Luma(x - 1, y) >= 128);
            return bars is >= 1 and <= 2 ? new(TestAmmo.Items[bars - 1].Code, .95f, pass) : new("", 0, pass);
        }

        public void Dispose() { }
    }
}

/// <summary>Synthetic rounds, catalogue and drawing shared by the scan tests.</summary>
internal static class TestAmmo
{
    public static readonly int[] BasePrices = [1234, 311, 977, 1545, 2211, 467, 1888, 659];
    public static readonly VerifiedAmmoItem[] Items = [.. new[] { ("M995", "5.56x45", 53), ("PRS", "7.62x39", 13), ("M855", "5.56x45", 31),
        ("M61", "7.62x51", 68), ("SNB", "7.62x54R", 62), ("PPBS", "9x19", 46), ("T46M", "7.62x39", 41), ("LPS", "7.62x54R", 42) }
        .Select((r, i) => new VerifiedAmmoItem((0x5a0000 + i).ToString("x24"), r.Item1, r.Item2, r.Item3, $"{r.Item2}mm {r.Item1}",
            $"https://assets.tarkov.dev/{(0x5a0000 + i).ToString("x24")}-grid-image.webp", 1, 1))];

    /// <summary>The starter catalogue joined with the current items, as the app builds it.</summary>
    public static AmmoCatalog Catalog()
    {
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(file, "[]");
        return new AmmoCatalog(file).WithCurrentItems(Items);
    }

    public static void Fill(byte[] pixels, int width, Rectangle area, byte grey)
    {
        for (var y = area.Top; y < area.Bottom; y++)
            Array.Fill(pixels, grey, (y * width + area.Left) * 3, area.Width * 3);
    }

    /// <summary>
    /// Paints the textured, saturated body of a round (rows 18-46, columns 8-52 of its tile) at
    /// (x, y); with four channels it writes opaque RGBA.
    /// </summary>
    public static void Paint(byte[] pixels, int width, int x, int y, int seed, int channels = 3)
    {
        var random = new Random(seed);
        for (var row = 18; row <= 46; row++)
            for (var column = 8; column <= 52; column++)
            {
                var offset = ((y + row) * width + x + column) * channels;
                pixels[offset] = (byte)random.Next(100, 228);
                pixels[offset + 1] = (byte)random.Next(20, 84);
                pixels[offset + 2] = (byte)random.Next(10, 42);
                if (channels == 4) pixels[offset + 3] = 255;
            }
    }
}
