/*
 * Checks recognition of ammo cells that carry a trader price label instead of a caption. Screen
 * draws seven 62-pixel cells using digit and rouble stencils. Library writes a verified library
 * folder: catalogue, snapshot, empty reference lists and a manifest of SHA-256 hashes. Recognizer
 * loads it, builds masked matchers from the same seeded bodies, and builds a digit font from the
 * same stencils, so drawn labels read back exactly. The batch test fits each amount/quantity to a
 * trader rate. The single-cell test uses a reader that throws, proving no caption is read.
 */
using System.Drawing;
using System.Security.Cryptography;
using System.Text.Json;
using StashLens.Models;
using StashLens.Recognition;

namespace StashLens.Tests;

public sealed class PricedCellTests
{
    /// <summary>
    /// Web defaults serialize the generated files with camelCase property names.
    /// </summary>
    static readonly JsonSerializerOptions Camel = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Each digit is 8 rows separated by '/', with '#' lit. The glyph width is the index of the
    /// first '/', so most digits are 5 wide and "1" is 3.
    /// </summary>
    static readonly string[] Digits = [".###./#...#/#...#/#...#/#...#/#...#/#...#/.###.", ".#./##./.#./.#./.#./.#./.#./###",
        ".###./#...#/....#/...#./..#../.#.../#..../#####", "####./....#/....#/.###./....#/....#/....#/####.",
        "#..#./#..#./#..#./#####/...#./...#./...#./...#.", "#####/#..../#..../####./....#/....#/#...#/.###.",
        ".###./#..../#..../####./#...#/#...#/#...#/.###.", "#####/....#/...#./...#./..#../..#../..#../..#..",
        ".###./#...#/#...#/.###./#...#/#...#/#...#/.###.", ".###./#...#/#...#/#...#/.####/....#/....#/.###."];
    /// <summary>
    /// The rouble sign is 11 pixels wide and 15 rows tall.
    /// </summary>
    const string Rouble = ".########../.#########./.##.....###/.##......##/.##......##/.##.....###/##########./#########../" +
        ".##......../#########../#########../.##......../.##......../.##......../.##........";

    /// <summary>Cells of 62 pixels: M995 and PRS priced at one trader's 60% rate, PRS at a price no round fits,
    /// M995 without a label, PRS with a smudged quantity, PRS at the other trader's 50% and an unreferenced PPBS.</summary>
    static readonly Rectangle[] Cells = [.. Enumerable.Range(0, 7).Select(i => new Rectangle(i * 62, 0, 62, 62))];

    static PixelImage Screen()
    {
        // 434 is seven cells of 62 pixels, on a dark grey background.
        var rgb = Enumerable.Repeat((byte)25, 434 * 62 * 3).ToArray();
        // Each priced cell gets a body, a rouble sign at +3, the amount at +15, and the quantity
        // at (+42, 50). When the quantity is null, a solid block makes it unreadable.
        void Priced(int cell, int seed, string amount, string? quantity)
        {
            int x = cell * 62;
            TestAmmo.Paint(rgb, 434, x, 0, seed);
            Draw(x + 3, 3, Rouble);
            Write(x + 15, 3, amount);
            if (quantity is null) TestAmmo.Fill(rgb, 434, new Rectangle(x + 42, 50, 10, 8), 215);
            else Write(x + 42, 50, quantity);
        }
        void Write(int x, int y, string number)
        {
            foreach (var glyph in number.Select(c => Digits[c - '0']))
            {
                Draw(x, y, glyph);
                // Advance by the glyph width plus a one-pixel gap, so after a "1" the next digit
                // starts 4 pixels right.
                x += glyph.IndexOf('/') + 1;
            }
        }
        void Draw(int x, int y, string stencil)
        {
            var rows = stencil.Split('/');
            for (var row = 0; row < rows.Length; row++)
                for (var column = 0; column < rows[row].Length; column++)
                    if (rows[row][column] == '#') TestAmmo.Fill(rgb, 434, new Rectangle(x + column, y + row, 1, 1), 215);
        }
        // 14808/20 is 740.4 a round. M995's base 1234 at 60% is 740 after integer division.
        Priced(0, 0, "14808", "20");
        // 5598/30 is 186.6 a round, which fits PRS's 311 at 60% (186).
        Priced(1, 1, "5598", "30");
        Priced(2, 1, "4321", "9");
        // Cell 3 has a body but no price label.
        TestAmmo.Paint(rgb, 434, 3 * 62, 0, 0);
        Priced(4, 1, "5598", null);
        // 1555/10 is 155.5 a round, which fits PRS only at the other trader's 50% (155).
        Priced(5, 1, "1555", "10");
        // 2802/10 is 280.2 a round, which fits PPBS's 467 at 60% (280). Seed 5 paints the body
        // that PPBS's index gives.
        Priced(6, 5, "2802", "10");
        return new PixelImage(434, 62, rgb);
    }

    /// <summary>
    /// The recognizer as the app composes it from a verified library: its snapshot's rounds and packs
    /// are trusted, its market data prices them, and masked bodies exist for M995 and PRS.
    /// </summary>
    static HybridRecognizer Recognizer()
    {
        var library = AmmoLibrary.Load(Library());
        var trusted = library.Snapshot.VisualItems.ToArray();
        // The two masked bodies use seeds 0 and 1, the same seeds Screen uses for M995 and PRS.
        var masked = trusted.Take(2).Select((item, i) =>
        {
            var rgba = new byte[64 * 64 * 4];
            // Painted at (1,1) on a 64x64 canvas with four channels, so the body is opaque and the
            // rest transparent.
            TestAmmo.Paint(rgba, 64, 1, 1, i, 4);
            return MaskedIconMatcher.Create(item, new AlphaImage(64, 64, rgba), $"https://assets.tarkov.dev/{item.ItemId}-base-image.webp");
        }).ToArray();
        var fontFile = Path.Combine(library.DirectoryPath, "font.json");
        File.WriteAllText(fontFile, JsonSerializer.Serialize(new
        {
            Version = 1,
            Glyphs = Digits.Select((glyph, digit) => new FontGlyph(digit.ToString(), glyph.IndexOf('/'), 8,
                [.. glyph.Replace("/", "").Select(c => (byte)(c == '#' ? 1 : 0))], "test"))
        }, Camel));
        return new HybridRecognizer(TestAmmo.Catalog(), [], masked, trusted, InventoryFontOcr.Load(fontFile), library);
    }

    static string Library()
    {
        var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        var captured = new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var m995 = TestAmmo.Items[0];
        // The pack is a 2-wide copy of M995 that holds 20 rounds of it.
        var pack = m995 with { ItemId = "5a00000000000000000000ff", FullName = "5.56x45mm M995 ammo pack (20 pcs)", GridImageUrl = "",
            Width = 2, ContentsAmmoItemId = m995.ItemId, PackCount = 20 };
        // Each round is sold at 60% and 50% of its base price with integer division. For example,
        // M995's 1234 gives 740 and 617.
        var rounds = TestAmmo.Items.Select((item, i) => new
        {
            item.ItemId, item.Code, item.FullName, item.Calibre, item.Penetration, AmmoType = "bullet",
            Stats = new { StackMaxSize = 60 },
            Kappa = new { Item = new { Id = item.ItemId }, PenetrationPower = item.Penetration },
            Market = new
            {
                BasePrice = TestAmmo.BasePrices[i],
                SellToTrader = new[] { ("5a7c2eca46aef81a7ca2145d", 60), ("5935c25fb3acc3127c3d8cd9", 50) }
                    .Select(quote => new { Trader = quote.Item1, Currency = "RUB", Price = TestAmmo.BasePrices[i] * quote.Item2 / 100 })
            }
        });
        var files = new Dictionary<string, object>
        {
            ["catalog.json"] = new { Schema = 1, CapturedAt = captured, Mode = "PvP", Rounds = rounds },
            ["snapshot.json"] = new { RetrievedAt = captured, Source = "test", TestAmmo.Items, Packs = new[] { pack } },
            ["grid-references.json"] = new { Version = 1, Items = Array.Empty<object>() },
            ["masked-references.json"] = new { Version = 1, Items = Array.Empty<object>() }
        };
        // The data files are written first, because the manifest hashes the bytes read back from
        // disk.
        foreach (var (name, content) in files) File.WriteAllText(Path.Combine(directory, name), JsonSerializer.Serialize(content, Camel));
        File.WriteAllText(Path.Combine(directory, "manifest.json"), JsonSerializer.Serialize(new
        {
            Schema = 1, CapturedAt = captured,
            Files = files.Keys.Select(name => File.ReadAllBytes(Path.Combine(directory, name)))
                .Zip(files.Keys, (bytes, name) => new { Path = name, Bytes = bytes.Length, Sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)) })
        }, Camel));
        return directory;
    }

    [Fact]
    public void BatchReadsEachPriceFitsItToTheTraderRateAndDecidesByTheMaskedBody()
    {
        // Only the first six cells are passed. The unreferenced PPBS cell is left for the
        // single-cell test.
        var results = Recognizer().RecognizePricedCells(Screen(), Cells[..6], 40, .8, CancellationToken.None);
        Assert.Equal((AmmoDecision.Keep, "M995"), (results[Cells[0]].Decision, results[Cells[0]].Code));
        // 14808 for 20 rounds matches the 60% rate, and the masked body confirms M995.
        Assert.StartsWith("Trader price 14808/20 at rate 60% + masked body", results[Cells[0]].Reason);
        Assert.Equal((AmmoDecision.Sell, "PRS", 13), (results[Cells[1]].Decision, results[Cells[1]].Code, results[Cells[1]].Penetration!.Value));
        Assert.Equal("Trader price 4321/9: no single verified image fits", results[Cells[2]].Reason);
        // A cell without a price label gets no entry from the batch.
        Assert.False(results.ContainsKey(Cells[3]));
        // The filled block stands where the quantity should be.
        Assert.Equal("Trader price: amount or quantity unreadable", results[Cells[4]].Reason);
        // The screen shows one buy-back rate: the rate most cells fit wins.
        Assert.Equal("Trader price 1555/10 disagrees with the screen's rate 60%", results[Cells[5]].Reason);
    }

    [Fact]
    public void SinglePricedCellNeedsANearExactBodyAndSkipsCaptionReading()
    {
        var recognizer = Recognizer();
        using var reader = new NoReader();
        // NoReader throws on any read, so this passing shows the caption was never read.
        var keep = recognizer.Recognize(Screen(), Cells[0], reader, 40, .8, CancellationToken.None);
        Assert.Equal((AmmoDecision.Keep, "M995", "Trader price label + near-exact masked body"), (keep.Decision, keep.Code, keep.Reason));
        // Cell 6's price fits PPBS, but no masked body exists for it, so the decision stays
        // Unknown.
        var unreferenced = recognizer.Recognize(Screen(), Cells[6], reader, 40, .8, CancellationToken.None);
        Assert.Equal((AmmoDecision.Unknown, "Trader price: no near-exact verified image"), (unreferenced.Decision, unreferenced.Reason));
    }

    sealed class NoReader : ILabelReader
    {
        /// <summary>
        /// The exception carries the pass name, so a failure shows which caption pass tried to
        /// read.
        /// </summary>
        public OcrReading Read(PixelImage label, string pass, CancellationToken cancellation) => throw new InvalidOperationException(pass);

        public void Dispose() { }
    }
}
