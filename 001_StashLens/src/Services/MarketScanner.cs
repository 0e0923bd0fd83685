/*
 * Runs Tesseract OCR over market screenshots and item tooltips and turns the text into MarketWord
 * readings that carry bounds, a confidence and an identity made from the SHA-256 of the exact
 * image bytes handed to the engine plus the page-segmentation mode. Scan reads the whole page
 * twice and then, given a registry, RecoverTitles re-reads title regions that coarse recognition
 * left unmatched: first as whole lines, then piece by piece through ReadComponents, and finally
 * with a second engine loaded from tessdata/market. The item paths crop candidate regions and try
 * several preprocessing variants until a matcher confirms an item. Every OCR input goes through
 * Prepare, which scales and inverts or thresholds it, and usually through Pad. ReadComponents
 * narrows the character whitelist on the engine it is given and resets it to FullAlphabet in a
 * finally block.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using System.Text;
using StashLens.Recognition;
using Tesseract;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace StashLens.Services;

/// <summary>
/// The class holds no fields; each entry point either builds its own TesseractEngine or uses one
/// passed in or held by an ItemTextSession.
/// </summary>
public sealed class MarketScanner
{
    /// <summary>
    /// For every title region that MarketTitleParts.Locate can split into parts, runs
    /// ReadComponents under all four preprocessing variants and returns only those component
    /// readings, never the page words. A region for which Locate returns null adds nothing. Unlike
    /// RecoverTitles, this does not skip regions that coarse recognition has already resolved.
    /// </summary>
    internal IReadOnlyList<MarketWord> ComponentAttempts(PixelImage image, IReadOnlyList<MarketWord> pageWords, IReadOnlyList<VerifiedAmmoItem> registry, CancellationToken cancellation)
    {
        // The search path is set before the engine is built, as in Read, so that the engine
        // resolves its files under the application directory.
        TesseractEnviornment.CustomSearchPath = AppContext.BaseDirectory;
        using var engine = new TesseractEngine(Path.Combine(AppContext.BaseDirectory, "tessdata"), "eng", EngineMode.Default);
        var result = new List<MarketWord>();
        foreach (var region in MarketRecognition.TitleRegions(pageWords, registry, new Size(image.Width, image.Height)))
        {
            var parts = MarketTitleParts.Locate(region, pageWords, new Size(image.Width, image.Height), registry);
            if (parts is null) continue;
            // Each variant that yields a reading adds its own word, so one region can contribute
            // up to four words.
            for (var variant = 0; variant < 4; variant++)
                if (ReadComponents(engine, image, parts, pageWords, registry, variant, cancellation) is { } word) result.Add(word);
        }
        return result;
    }

    /// <summary>
    /// Default whitelist for title reads; ReadComponents restores it after every call so that later
    /// reads on the same engine are not left limited to a narrow alphabet.
    /// </summary>
    private const string FullAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-.() /×";
    /// <summary>
    /// Reads a title box by box: the calibre box first, then each box in parts.Words, each with a
    /// whitelist suited to it, and joins the texts with spaces into one MarketWord over parts.Band.
    /// Returns null when the calibre or any word reads blank, or when a coded word's read differs
    /// from the layout text in its count of letters, digits and '@'. Confidence is the lowest piece
    /// confidence, and pieces records each piece with a role such as calibre, word-0 or
    /// word-1-prefix.
    /// </summary>
    private static MarketWord? ReadComponents(
        TesseractEngine engine,
        PixelImage image,
        MarketTitleParts parts,
        IReadOnlyList<MarketWord> pageWords,
        IReadOnlyList<VerifiedAmmoItem> registry,
        int variant,
        CancellationToken cancellation,
        string scope = "components")
    {
        try
        {
            // The distinct identities of page-scope words, sorted ordinally. Read yields at most
            // two of these, one per pass, so variants 0 and 1 can reuse page text, while variants
            // 2 and 3 then get a null preferred identity and always run OCR afresh.
            var pagePasses = pageWords.Where(w => w.Scope == "page").Select(w => w.InputIdentity).Distinct()
                .Order(StringComparer.Ordinal).ToArray();
            var preferred = pagePasses.ElementAtOrDefault(variant);
            // A page word is reused only if it comes from the preferred pass, has confidence of at
            // least 0.8, lies within 3 px at its left and top edges, and differs in width by no
            // more than max(4, half the box height). For example, a box 12 px high allows 6 px of
            // width difference, and a box 6 px high allows 4.
            MarketWord? PageWordAt(Rectangle bounds) => preferred is null ? null : pageWords.FirstOrDefault(w =>
                w.Scope == "page" && w.InputIdentity == preferred && w.Confidence >= 0.8 &&
                Math.Abs(w.Bounds.Left - bounds.Left) <= 3 && Math.Abs(w.Bounds.Top - bounds.Top) <= 3 &&
                Math.Abs(w.Bounds.Width - bounds.Width) <= Math.Max(4, bounds.Height * .5));
            // Holds the normalized first space-separated token of every registry FullName; a
            // calibre taken from the page is accepted only if it normalizes to one of these.
            var calibreCodes = registry.Select(i => MarketRecognition.Normalize(i.FullName.Split(' ')[0])).ToHashSet(StringComparer.Ordinal);
            var calibreRead = PageWordAt(parts.Calibre);
            // Otherwise the calibre box is read by OCR: a box less than three times as wide as it
            // is high gets FullAlphabet, and a wider one gets the digit-and-separator set. For
            // example, 20×10 gets FullAlphabet because 20 < 30, while 40×10 gets the narrow set.
            var calibre = calibreRead is not null && calibreCodes.Contains(MarketRecognition.Normalize(calibreRead.Text))
                ? (calibreRead.Text, calibreRead.Confidence, calibreRead.InputIdentity)
                : ReadOne(parts.Calibre, parts.Calibre.Width < parts.Calibre.Height * 3 ? FullAlphabet : "0123456789xX.,/mMrR×");
            // A blank calibre abandons the whole attempt, because every result has to start with
            // one.
            if (string.IsNullOrWhiteSpace(calibre.Item1)) return null;
            var texts = new List<string> { calibre.Item1 };
            var identities = new List<string> { calibre.Item3 };
            var confidence = calibre.Item2;
            var pieces = new List<MarketPiece> { new("calibre", calibre.Item1, calibre.Item2, calibre.Item3, parts.Calibre) };
            var nextPiece = 0;
            foreach (var word in parts.Words)
            {
                var role = $"word-{nextPiece++}";
                // A non-null alphabet that contains '0' marks a code made of a letter prefix
                // followed by digits, and the number of leading ASCII letters in that alphabet
                // string is taken as the prefix length.
                var codeAlphabet = MarketTitleParts.CodeAlphabet(word.Text, calibre.Item1, registry);
                var letterPrefixCode = codeAlphabet?.Contains('0') == true;
                var pageWord = PageWordAt(word.Bounds);
                // SplitNumeric is given the word box, the count of letters, digits and '@' in the
                // layout text, and the prefix length, and it yields either a pair of prefix and
                // digit rectangles or null.
                var split = letterPrefixCode
                    ? MarketGlyphRuns.SplitNumeric(image, word.Bounds, word.Text.Count(c => char.IsAsciiLetterOrDigit(c) || c == '@'),
                        codeAlphabet!.TakeWhile(char.IsAsciiLetter).Count())
                    : null;
                (string, double, string) read;
                // For such a code, a page word is reused only if it is as long as the letter prefix
                // and everything after that prefix is digits.
                if (pageWord is not null &&
                    (!letterPrefixCode || pageWord.Text.Length >= codeAlphabet!.TakeWhile(char.IsAsciiLetter).Count()
                        && pageWord.Text[codeAlphabet.TakeWhile(char.IsAsciiLetter).Count()..].All(char.IsAsciiDigit)))
                {
                    // A reused page word keeps its own page bounds in the piece list rather than
                    // the layout box.
                    read = (pageWord.Text, pageWord.Confidence, pageWord.InputIdentity);
                    pieces.Add(new(role, read.Item1, read.Item2, read.Item3, pageWord.Bounds));
                }
                else if (split is not null)
                {
                    // If the page word, or failing that the layout word, has confidence of at
                    // least 0.8 and is long enough, the prefix is cut from its text; otherwise the
                    // prefix rectangle is read with letters only. For example, with prefix length
                    // 2 and the text "AP20" at 0.9, the prefix is "AP", while the digits are
                    // always read again from their own rectangle.
                    var prefixLength = codeAlphabet!.TakeWhile(char.IsAsciiLetter).Count();
                    var whole = pageWord ?? word;
                    var prefix = whole.Confidence >= .8 && whole.Text.Length >= prefixLength
                        ? (whole.Text[..prefixLength], whole.Confidence, whole.InputIdentity)
                        : ReadOne(split.Value.Item1, "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz");
                    var digits = ReadOne(split.Value.Item2, "0123456789");
                    // The combined reading takes the weaker of the two confidences, and its
                    // identity joins both input identities with "|".
                    read = (prefix.Item1 + digits.Item1, Math.Min(prefix.Item2, digits.Item2),
                        prefix.Item3 + "|" + digits.Item3);
                    pieces.Add(new(role + "-prefix", prefix.Item1, prefix.Item2, prefix.Item3, split.Value.Item1));
                    pieces.Add(new(role + "-digits", digits.Item1, digits.Item2, digits.Item3, split.Value.Item2));
                }
                else
                {
                    // With no split, a letter-prefix code falls back to FullAlphabet, because its
                    // code alphabet assumes the digits are read separately; any other word uses
                    // its code alphabet, or FullAlphabet when it has none.
                    read = ReadOne(word.Bounds, letterPrefixCode
                        ? FullAlphabet
                        : codeAlphabet ?? FullAlphabet);
                    pieces.Add(new(role, read.Item1, read.Item2, read.Item3, word.Bounds));
                }
                // For code words, the read has to keep the layout's count of letters, digits and
                // '@', or the whole attempt fails. For example, layout "M855" has 4 but a read of
                // "M85" has 3, so the method returns null.
                if (codeAlphabet is not null &&
                    Compact(read.Item1) != Compact(word.Text))
                    return null;
                if (string.IsNullOrWhiteSpace(read.Item1)) return null;
                texts.Add(read.Item1);
                identities.Add(read.Item3);
                confidence = Math.Min(confidence, read.Item2);
            }
            // The identity of the whole attempt is the SHA-256 hex of its piece identities joined
            // with "|", so the same inputs always produce the same identity.
            return new MarketWord(parts.Band, string.Join(" ", texts), confidence,
                Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(string.Join("|", identities)))), scope, pieces);

            (string Text, double Confidence, string InputIdentity) ReadOne(Rectangle bounds, string alphabet, int mode = 7)
            {
                // ReadOne checks for cancellation before each OCR call and sets the whitelist,
                // which stays on the engine until the finally block resets it.
                cancellation.ThrowIfCancellationRequested();
                engine.SetVariable("tessedit_char_whitelist", alphabet);
                var crop = image.Crop(bounds);
                // The variant chooses the preprocessing: scale 4 for variants 0 and 3 and scale 3
                // otherwise, binarization for variants 1 and 3, and padding of 30 for variant 2
                // and 12 otherwise.
                var scale = variant == 0 || variant == 3 ? 4 : 3;
                var bytes = Pad(Prepare(crop, scale, variant is 1 or 3, cancellation), variant == 2 ? 30 : 12).Pgm();
                using var pix = Pix.LoadFromMemory(bytes);
                using var page = engine.Process(pix, (PageSegMode)mode);
                using var it = page.GetIterator();
                it.Begin();
                var scores = new List<double>();
                do { if (!string.IsNullOrWhiteSpace(it.GetText(PageIteratorLevel.Word))) scores.Add(it.GetConfidence(PageIteratorLevel.Word) / 100.0); }
                while (it.Next(PageIteratorLevel.Word));
                // The text is the trimmed page text and the confidence is the lowest word
                // confidence, or 0 when no word is found. The identity is the hex digest of the
                // padded PGM bytes plus ":" and the mode, 7 for a single line by default.
                return (page.GetText().Trim(), scores.DefaultIfEmpty(0).Min(),
                    Convert.ToHexString(SHA256.HashData(bytes)) + ":" + mode);
            }

            // Counts only ASCII letters, digits and '@', so spacing and punctuation differences do
            // not matter; "7.62x39" counts 6.
            static int Compact(string text) => text.Count(c => char.IsAsciiLetterOrDigit(c) || c == '@');
        }
        finally { engine.SetVariable("tessedit_char_whitelist", FullAlphabet); }
    }

    /// <summary>
    /// Converts the bitmap once and reads words with the registry so that title recovery runs.
    /// Recognize then receives the same pixels, and the returned scan carries the raw words
    /// alongside the offers.
    /// </summary>
    public MarketScan Scan(
        Bitmap image,
        IReadOnlyList<VerifiedAmmoItem> items,
        string dataDescription,
        double minimumConfidence,
        CancellationToken cancellation,
        IProgress<ScanProgress>? progress = null)
    {
        var pixels = BitmapPixels.Read(image);
        var words = Read(pixels, cancellation, progress, items, minimumConfidence);
        return new MarketScan(
            MarketRecognition.Recognize(words, items, new Size(image.Width, image.Height), minimumConfidence,
                cancellation, pixels),
            dataDescription,
            words);
    }
    /// <summary>
    /// Makes two full-page SparseText passes, the first on inverted grayscale and the second
    /// binarized at the default cutoff, and tags every word "page" together with its pass identity.
    /// Progress starts with a total of 2 when there is no registry; otherwise it reports 0, which
    /// RecoverTitles replaces with the real total.
    /// </summary>
    public IReadOnlyList<MarketWord> Read(
        PixelImage image,
        CancellationToken cancellation,
        IProgress<ScanProgress>? progress = null,
        IReadOnlyList<VerifiedAmmoItem>? registry = null,
        double minimumConfidence = .8)
    {
        cancellation.ThrowIfCancellationRequested();
        // Packaged Tesseract can otherwise resolve its default machine-wide C:\tessdata.
        TesseractEnviornment.CustomSearchPath = AppContext.BaseDirectory;
        using var engine = new TesseractEngine(Path.Combine(AppContext.BaseDirectory, "tessdata"), "eng", EngineMode.Default);
        var words = new List<MarketWord>();
        // Images up to 4.5 million pixels are doubled before OCR and larger ones are kept as they
        // are: 1920×1080 = 2,073,600 gets scale 2, while 3840×2160 = 8,294,400 gets scale 1. The
        // long cast keeps the product from overflowing int.
        var scale = (long)image.Width * image.Height <= 4_500_000 ? 2 : 1;
        progress?.Report(new(0, registry is null ? 2 : 0));
        for (var pass = 0; pass < 2; pass++)
        {
            cancellation.ThrowIfCancellationRequested();
            var bytes = Prepare(image, scale, pass == 1, cancellation).Pgm();
            // ":11" records the sparse-text segmentation mode in the identity, in the same way
            // ReadOne appends its mode.
            var hash = Convert.ToHexString(SHA256.HashData(bytes)) + ":11";
            using var pix = Pix.LoadFromMemory(bytes);
            using var page = engine.Process(pix, PageSegMode.SparseText);
            using var it = page.GetIterator();
            it.Begin();
            do
            {
                cancellation.ThrowIfCancellationRequested();
                var text = it.GetText(PageIteratorLevel.Word);
                // Blank words and words without a box are dropped. Boxes are mapped back to source
                // pixels by dividing by scale, with the far edge rounded up, so at scale 2 a right
                // edge of 21 becomes 11 rather than 10.
                if (!string.IsNullOrWhiteSpace(text) && it.TryGetBoundingBox(PageIteratorLevel.Word, out var b))
                    // Word rectangles require inclusive to exclusive clamping;
                    // truncating the far edge hides real two-character titles.
                    words.Add(new MarketWord(Rectangle.FromLTRB(
                        b.X1 / scale, b.Y1 / scale,
                        (b.X2 + scale - 1) / scale, (b.Y2 + scale - 1) / scale),
                        text.Trim(), it.GetConfidence(PageIteratorLevel.Word) / 100.0, hash, "page"));
            } while (it.Next(PageIteratorLevel.Word));
            progress?.Report(new(pass + 1, registry is null ? 2 : 0));
        }
        // Without a registry the page words are returned as they are; with one, the list grows
        // with title and component readings.
        return registry is null
            ? words
            : RecoverTitles(engine, image, registry, words, minimumConfidence, cancellation, progress);
    }

    /// <summary>
    /// Overload that builds its own default engine and reports no progress; it is used when page
    /// words already exist.
    /// </summary>
    internal IReadOnlyList<MarketWord> RecoverTitles(
        PixelImage image,
        IReadOnlyList<VerifiedAmmoItem> registry,
        IReadOnlyList<MarketWord> pageWords,
        double minimumConfidence,
        CancellationToken cancellation)
    {
        TesseractEnviornment.CustomSearchPath = AppContext.BaseDirectory;
        using var engine = new TesseractEngine(Path.Combine(AppContext.BaseDirectory, "tessdata"), "eng", EngineMode.Default);
        return RecoverTitles(engine, image, registry, pageWords, minimumConfidence, cancellation, null);
    }

    /// <summary>
    /// Copies the page words, runs a coarse recognition, and keeps only the title regions whose
    /// area contains the centre of no matched offer title. Each remaining region is re-read in
    /// stages, and RegionResolved is checked after each stage so that later stages are skipped once
    /// it succeeds. The returned list holds the page words plus every reading that was added.
    /// </summary>
    private static IReadOnlyList<MarketWord> RecoverTitles(
        TesseractEngine engine,
        PixelImage image,
        IReadOnlyList<VerifiedAmmoItem> registry,
        IReadOnlyList<MarketWord> pageWords,
        double minimumConfidence,
        CancellationToken cancellation,
        IProgress<ScanProgress>? progress)
    {
        var result = pageWords.ToList();
        var size = new Size(image.Width, image.Height);
        var coarse = MarketRecognition.Recognize(result, registry, size, minimumConfidence, cancellation);
        var regions = MarketRecognition.TitleRegions(result, registry, size)
            .Where(region => !coarse.Any(o => o.Item is not null && o.TitleBounds is { } title &&
                region.Contains(title.Left + title.Width / 2, title.Top + title.Height / 2)))
            .ToArray();
        // Every region is budgeted 20 progress steps: 6 title passes, 4 component variants, 6
        // best-engine title passes and 4 best-engine component variants. With 3 regions the total
        // is 62, and the 2 page passes already count as done.
        var total = 2 + regions.Length * 20;
        var completed = 2;
        progress?.Report(new(completed, total));
        // The best engine is loaded from tessdata/market at most once, reused for all later
        // regions, and disposed in the finally block even if a read throws or is cancelled.
        TesseractEngine? componentEngine = null;
        try
        {
        foreach (var region in regions)
        {
            var parts = MarketTitleParts.Locate(region, pageWords, size, registry);
            // The whole-title passes read the located band when parts exist and the raw region
            // when they do not.
            var crop = image.Crop(parts?.Band ?? region);
            Add(engine, crop, region, "title");
            // Runs the full recognition again over every reading gathered so far and checks
            // whether any matched title is centred inside this region.
            bool RegionResolved() => MarketRecognition.Recognize(result, registry, size, minimumConfidence, cancellation)
                .Any(o => o.Item is not null && o.TitleBounds is { } title &&
                    region.Contains(title.Left + title.Width / 2, title.Top + title.Height / 2));
            // Resolved after the 6 title passes, so the remaining 14 budgeted steps (4 + 6 + 4)
            // are removed from the total.
            if (RegionResolved()) { Done(14); continue; }
            // Without parts there is nothing to split, so the 4 component steps are removed
            // instead of being run.
            if (parts is not null)
                for (var variant = 0; variant < 4; variant++)
                {
                    if (ReadComponents(engine, image, parts, pageWords, registry, variant, cancellation) is { } word)
                        result.Add(word);
                    Record();
                }
            else Done(4);
            // Resolved after the component reads, so the 6 best-engine title steps and the 4
            // best-engine component steps are removed.
            if (RegionResolved()) { Done(10); continue; }
            cancellation.ThrowIfCancellationRequested();
            // The best recognizer is created only after the ordinary reader
            // leaves a product unresolved.
            componentEngine ??= new TesseractEngine(Path.Combine(AppContext.BaseDirectory, "tessdata", "market"), "eng", EngineMode.Default);
            Add(componentEngine, crop, region, "title-best");
            // If the best-engine title read resolves the region, or there are no parts, its 4
            // component steps are removed.
            if (RegionResolved() || parts is null) Done(4);
            else for (var variant = 0; variant < 4; variant++)
                {
                    // The separate scope lets later matching tell best-engine component reads
                    // apart from ordinary ones.
                    if (ReadComponents(componentEngine, image, parts, pageWords, registry, variant, cancellation, "components-best") is { } word)
                        result.Add(word);
                    Record();
                }
        }
        }
        finally { componentEngine?.Dispose(); }
        return result;

        // Runs six ReadTitle passes with the given engine, keeps each non-empty reading, and
        // advances progress once per pass.
        void Add(TesseractEngine reader, PixelImage crop, Rectangle region, string scope)
        {
            for (var pass = 0; pass < 6; pass++)
            {
                var word = ReadTitle(reader, crop, region, pass, scope, cancellation);
                if (word is not null) result.Add(word);
                Record();
            }
        }
        // Lowers the total by the skipped steps without advancing completed, so the progress bar
        // stays proportional.
        void Done(int count)
        {
            total -= count;
            progress?.Report(new(completed, total));
        }
        void Record()
        {
            progress?.Report(new(++completed, total));
        }
    }

    /// <summary>
    /// Reads a crop as a single line with FullAlphabet and places the result at the region bounds,
    /// not at the crop's own size. Returns null when the engine finds no text, and otherwise uses
    /// the lowest word confidence.
    /// </summary>
    private static MarketWord? ReadTitle(TesseractEngine engine, PixelImage crop, Rectangle region, int pass, string scope, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        engine.SetVariable("tessedit_char_whitelist", FullAlphabet);
        // Pass table: 0 is scale 4 inverted; 1 is scale 4 binary at 140; 2 is scale 3 inverted; 3
        // is scale 3 binary at 140; 4 is scale 4 binary at 110; 5 is scale 5 binary at 140.
        // Padding is always 12.
        var scale = pass is 2 or 3 ? 3 : pass == 5 ? 5 : 4;
        var bytes = Pad(Prepare(crop, scale, pass == 1 || pass is 3 or 4 or 5, cancellation, pass == 4 ? 110 : 140), 12).Pgm();
        var hash = Convert.ToHexString(SHA256.HashData(bytes)) + ":7";
        using var pix = Pix.LoadFromMemory(bytes);
        using var page = engine.Process(pix, PageSegMode.SingleLine);
        var text = page.GetText().Trim();
        using var it = page.GetIterator();
        it.Begin();
        var scores = new List<double>();
        do { if (!string.IsNullOrWhiteSpace(it.GetText(PageIteratorLevel.Word))) scores.Add(it.GetConfidence(PageIteratorLevel.Word) / 100.0); }
        while (it.Next(PageIteratorLevel.Word));
        return text.Length > 0 ? new(region, text, scores.DefaultIfEmpty(0).Min(), hash, scope) : null;
    }

    /// <summary>
    /// Surrounds the image with a white border of the given width by copying each row into a white
    /// buffer at an offset of padding rows and padding columns. For example, 10×4 with padding 12
    /// becomes 34×28. The checked product throws on overflow rather than allocating a wrong size.
    /// </summary>
    private static PixelImage Pad(PixelImage image, int padding)
    {
        var width = image.Width + 2 * padding; var height = image.Height + 2 * padding;
        var rgb = Enumerable.Repeat((byte)255, checked(width * height * 3)).ToArray();
        for (var y = 0; y < image.Height; y++)
            Array.Copy(image.Rgb, y * image.Width * 3, rgb, ((y + padding) * width + padding) * 3, image.Width * 3);
        return new(width, height, rgb);
    }
    /// <summary>
    /// Enlarges the image by scale and writes a gray value into all three channels. In binary mode
    /// a luma at or above cutoff becomes black (0) and anything darker becomes white, so light text
    /// ends up dark on white. Otherwise the luma is inverted: 200 becomes 55.
    /// </summary>
    private static PixelImage Prepare(PixelImage image, int scale, bool binary, CancellationToken cancellation, int cutoff = 140)
    {
        var enlarged = scale == 1 ? image : image.Resize(image.Width * scale, image.Height * scale);
        var rgb = new byte[enlarged.Rgb.Length];
        for (var y = 0; y < enlarged.Height; y++)
        {
            cancellation.ThrowIfCancellationRequested();
            for (var x = 0; x < enlarged.Width; x++)
            {
                var luma = enlarged.Luma(x, y);
                var value = (byte)(binary ? luma >= cutoff ? 0 : 255 : 255 - luma);
                var target = (y * enlarged.Width + x) * 3;
                rgb[target] = rgb[target + 1] = rgb[target + 2] = value;
            }
        }
        return new(enlarged.Width, enlarged.Height, rgb);
    }
    /// <summary>
    /// Builds two candidate strips from the item bounds and the UI scale: a tight title line and a
    /// wider, taller one. For example, at scale 1 the bounds (100,50,64,64) give a title strip of
    /// (103,51,60,14) and a wider strip of (98,49,68,20).
    /// </summary>
    internal static (ItemMatch, IReadOnlyList<MarketWord>) ReadLocatedItemTitle(Bitmap bitmap, Rectangle bounds,
        float scale, IReadOnlyList<ItemQuote> items, CancellationToken token, ItemTextSession? session = null)
    {
        var title = new Rectangle(bounds.Left + (int)Math.Round(3 * scale), bounds.Top + (int)Math.Round(scale),
            Math.Max(1, bounds.Width - (int)Math.Round(4 * scale)), (int)Math.Round(14 * scale));
        var wider = new Rectangle(bounds.Left - (int)Math.Round(2 * scale), bounds.Top - (int)Math.Round(scale),
            bounds.Width + (int)Math.Round(4 * scale), (int)Math.Round(20 * scale));
        return ReadItemTextRegions(bitmap, new[] { title, wider }, items, false, token, session);
    }
    internal static (ItemMatch Match, IReadOnlyList<MarketWord> Words) ReadItemTextRegions(Bitmap bitmap,
        IEnumerable<Rectangle> regions, IReadOnlyList<ItemQuote> items, bool full, CancellationToken token, ItemTextSession? session = null)
    {
        // Without a caller session, a local one is created and disposed when the method returns.
        // The lock serializes use of the session's engines and cache.
        using var localSession = session is null ? new ItemTextSession() : null;
        session ??= localSession!;
        lock (session)
        {
        token.ThrowIfCancellationRequested();
        var index = session.Index(items);
        var crops = new List<(Rectangle Bounds, PixelImage Pixels)>();
        foreach (var region in regions)
        {
            // Regions are clipped to the bitmap, and regions that fall entirely outside it are
            // skipped.
            var bounded = Rectangle.Intersect(region, new(0, 0, bitmap.Width, bitmap.Height));
            if (bounded.IsEmpty) continue;
            using var crop = bitmap.Clone(bounded, PixelFormat.Format24bppRgb);
            crops.Add((bounded, BitmapPixels.Read(crop)));
        }
        // The key is built from the cropped pixels and the full flag, so a repeated identical
        // request returns the stored pair, whether it was a match or a failure.
        var cacheKey = ItemTextSession.Key(crops, full);
        if (session.TryGet(cacheKey, out var cached)) return cached;
        var readings = new List<MarketWord>();
        var tooltipReads = new List<TooltipNativeRead>();
        var dataDirectories = new List<string> { Path.Combine(AppContext.BaseDirectory, "tessdata") };
        var market = Path.Combine(AppContext.BaseDirectory, "tessdata", "market");
        // The market data directory is added only for full tooltips, and only when its
        // eng.traineddata file exists.
        if (full && File.Exists(Path.Combine(market, "eng.traineddata"))) dataDirectories.Add(market);
        foreach (var directory in dataDirectories)
        {
            var engine = session.Engine(directory);
            var regionReads = new List<MarketWord>();
            foreach (var (region, raw) in crops)
                for (var pass = 0; pass < 8; pass++)
                {
                    token.ThrowIfCancellationRequested();
                    // In full mode, passes 0 and 1 are border passes over stretched pixels at
                    // scale 4 and 5, and passes 2 to 7 become variants 0 to 5. Variants scale 3,
                    // 3, 4, 4, 5, 5, 6, 6 and binarize when odd. For example, full pass 3 is
                    // variant 1: scale 3, binary.
                    var border = full && pass < 2;
                    var variant = full ? pass - 2 : pass;
                    var scale = border ? pass + 4 : variant < 2 ? 3 : variant < 4 ? 4 : variant < 6 ? 5 : 6;
                    var bytes = Pad(Prepare(border ? TooltipTextPixels.Stretch(raw) : raw, scale, !border && variant % 2 == 1,
                        token, full ? 120 : 110), 10).Pgm();
                    // Full mode uses SingleBlock for the border passes and for variants 0 and 1.
                    // Otherwise variants 0 to 3 use SingleLine, 4 and 5 use RawLine, and 6 and 7
                    // use SingleWord.
                    var mode = full && (border || variant < 2) ? PageSegMode.SingleBlock : variant < 4 ? PageSegMode.SingleLine : variant < 6 ? PageSegMode.RawLine : PageSegMode.SingleWord;
                    var hash = Convert.ToHexString(SHA256.HashData(bytes)) + ":" + (int)mode;
                    using var pix = Pix.LoadFromMemory(bytes);
                    using var page = engine.Process(pix, mode);
                    using var it = page.GetIterator();
                    it.Begin();
                    var scores = new List<double>();
                    var pieces = new List<MarketWord>();
                    do
                    {
                        var pieceText = it.GetText(PageIteratorLevel.Word) ?? "";
                        if (ItemRecognition.Normalize(pieceText).Length == 0) continue;
                        var pieceConfidence = it.GetConfidence(PageIteratorLevel.Word) / 100.0;
                        scores.Add(pieceConfidence);
                        // Piece boxes are mapped back by removing the 10 px padding, dividing by
                        // scale with the far edge rounded up, and adding the region origin.
                        if (full && it.TryGetBoundingBox(PageIteratorLevel.Word, out var pieceBox))
                            pieces.Add(new(Rectangle.FromLTRB(
                                region.Left + (pieceBox.X1 - 10) / scale, region.Top + (pieceBox.Y1 - 10) / scale,
                                region.Left + (pieceBox.X2 - 10 + scale - 1) / scale, region.Top + (pieceBox.Y2 - 10 + scale - 1) / scale),
                                pieceText.Trim(), pieceConfidence, hash, "item-tooltip-word"));
                    } while (it.Next(PageIteratorLevel.Word));
                    var text = page.GetText().Trim();
                    if (text.Length == 0) continue;
                    var read = new MarketWord(region, text, scores.DefaultIfEmpty(0).Min(), hash,
                        full ? "item-tooltip" : "item-title");
                    readings.Add(read); regionReads.Add(read);
                    // regionReads collects every read made so far with the current data directory,
                    // across all regions, so later passes can match on the combined evidence.
                    var complete = ItemRecognition.Match(regionReads, items,
                        new Point(region.Left + region.Width / 2, region.Top + region.Height / 2), full, index);
                    if (full)
                    {
                        readings.AddRange(pieces);
                        tooltipReads.Add(new(read, pieces));
                        if (complete.Item is null)
                            complete = FullTooltipRecognition.Match(tooltipReads, items, index);
                        if (complete.Item is null)
                            complete = TooltipNameRecovery.Match(tooltipReads, items, index);
                    }
                    // The first confirmed item is stored and returned. In full mode the item must
                    // also raise no conflict with the tooltip reads.
                    if (complete.Item is not null && (!full || !FullTooltipRecognition.HasConflict(complete.Item, tooltipReads, items)))
                        return Store(complete);
                }
        }
        // A failure is cached as well, so repeating the same crops does not run OCR again.
        return Store(new(null, "No complete native item title confirmed", Rectangle.Empty));
        (ItemMatch, IReadOnlyList<MarketWord>) Store(ItemMatch match)
        {
            (ItemMatch, IReadOnlyList<MarketWord>) result = (match, readings.ToArray());
            session.Store(cacheKey, result);
            return result;
        }
        }
    }
    /// <summary>
    /// Reads the page without title recovery, then tries inspection-window regions, and then the
    /// title strip of the grid cell under the cursor, using an LSTM-only engine for the region
    /// reads. The progress total is 2 page passes plus 6 steps per inspection region plus 6 for the
    /// grid title, and it is closed early on every return.
    /// </summary>
    internal (ItemMatch, IReadOnlyList<MarketWord>) ReadItem(
        PixelImage image,
        Point cursor,
        bool inspection,
        CancellationToken token,
        IReadOnlyList<ItemQuote> items,
        AlphaImage marker,
        IProgress<ScanProgress>? progress = null,
        ItemIconLibrary? icons = null)
    {
        var words = Read(image, token, progress, null, .8).ToList();
        var inspectionRegions = ItemNameRegions.Inspections(image, marker, words, token);
        using var engine = new TesseractEngine(Path.Combine(AppContext.BaseDirectory, "tessdata"), "eng", EngineMode.LstmOnly);
        var completed = 2; var total = 2 + inspectionRegions.Count * 6 + 6;
        progress?.Report(new(completed, total));
        foreach (var region in inspectionRegions) ReadRegion(region, "item-inspection");
        var inspectionMatch = ItemRecognition.Match(words.Where(w => w.Scope == "item-inspection"), items, cursor, true);
        if (inspectionMatch.Item is null)
            inspectionMatch = ItemTitleRecovery.Match(words.Where(w => w.Scope == "item-inspection"), items, true, null, null, default);
        // A confirmed inspection match ends the search, and so does inspection mode even without a
        // match.
        if (inspectionMatch.Item is not null) { progress?.Report(new(completed, completed)); return (inspectionMatch, words); }
        if (inspection) { progress?.Report(new(completed, completed)); return (inspectionMatch, words); }
        // Picks the smallest detected grid cell that contains the cursor; an empty result means
        // the cursor is over no cell.
        var cell = new GridDetector().Detect(image, token)
            .Where(c => c.Contains(cursor))
            .OrderBy(c => c.Width * c.Height).FirstOrDefault();
        if (cell.IsEmpty)
        {
            progress?.Report(new(completed, completed));
            return (new(null, "No item confirmed. Open Inspect or use Item prices search.", Rectangle.Empty), words);
        }
        // The strip starts 3 px left of the cell and 2 px above it, is 6 px wider, and is a third
        // of the cell height clamped to between 14 and 24. A cell 64 high gives 21, one 30 high
        // gives 14, and one 90 high gives 24.
        var title = Rectangle.Intersect(new(cell.Left - 3, cell.Top - 2,
            Math.Max(1, cell.Width + 6), Math.Min(24, Math.Max(14, cell.Height / 3))),
            new(0, 0, image.Width, image.Height));
        ReadRegion(title, "item-grid-title");
        // Grid-title reads are combined with page words that lie wholly inside the strip.
        var gridTitleWords = words.Where(w => w.Scope == "item-grid-title" ||
            (w.Scope == "page" && title.Contains(w.Bounds))).ToArray();
        var localMatch = ItemRecognition.Match(gridTitleWords, items,
            new(title.Left + title.Width / 2, title.Top + title.Height / 2), false);
        if (localMatch.Item is null)
            localMatch = ItemTitleRecovery.Match(gridTitleWords, items, false, icons, image, cell);
        progress?.Report(new(completed, completed));
        return (localMatch, words);
        void ReadRegion(Rectangle rectangle, string scope)
        {
            var crop = image.Crop(rectangle);
            for (var variant = 0; variant < 6; variant++)
            {
                token.ThrowIfCancellationRequested();
                // Variants scale 3, 3, 4, 4, 5, 5 and binarize when odd. Grid titles use a cutoff
                // of 100 and inspection regions 120, and padding is always 10.
                var bytes = Pad(Prepare(crop, variant < 2 ? 3 : variant < 4 ? 4 : 5, variant % 2 == 1, token, scope == "item-grid-title" ? 100 : 120), 10).Pgm();
                var mode = variant < 4 ? PageSegMode.SingleLine : PageSegMode.RawLine;
                var hash = Convert.ToHexString(SHA256.HashData(bytes)) + ":" + (int)mode;
                using var pix = Pix.LoadFromMemory(bytes);
                using var page = engine.Process(pix, mode);
                using var it = page.GetIterator();
                it.Begin();
                var scores = new List<double>();
                do { if (ItemRecognition.Normalize(it.GetText(PageIteratorLevel.Word) ?? "").Length > 0) scores.Add(it.GetConfidence(PageIteratorLevel.Word) / 100.0); }
                while (it.Next(PageIteratorLevel.Word));
                var text = page.GetText().Trim();
                if (text.Length > 0) words.Add(new(rectangle, text, scores.DefaultIfEmpty(0).Min(), hash, scope));
                progress?.Report(new(++completed, total));
            }
        }
    }

    // Detects compact dark tooltip panels near the cursor and returns at most
    // three bounded, non-overlapping candidates for OCR.
    internal static IReadOnlyList<Rectangle> HoverTooltipRegions(Bitmap image, Point cursor, float scale)
    {
        // The search window is 1800×350 scaled units, centred horizontally on the cursor and
        // starting 190 above it, then clipped to the image. Windows under 10 px on either side
        // return nothing.
        var search = Rectangle.Intersect(new(cursor.X - (int)(900 * scale), cursor.Y - (int)(190 * scale),
            (int)(1_800 * scale), (int)(350 * scale)), new(0, 0, image.Width, image.Height));
        if (search.Width < 10 || search.Height < 10) return [];
        using var crop = image.Clone(search, PixelFormat.Format24bppRgb);
        using var cropMat = OpenCvSharp.Extensions.BitmapConverter.ToMat(crop);
        using var source = cropMat.Channels() == 4 ? cropMat.CvtColor(ColorConversionCodes.BGRA2BGR) : cropMat.Clone();
        // Three contour sources are combined: pixels with every channel at 40 or below, the same
        // mask eroded by a 3×3 rectangle, and Canny edges of the grayscale image.
        using var rawMask = source.InRange(new Scalar(0, 0, 0), new Scalar(40, 40, 40));
        using var element = Cv2.GetStructuringElement(MorphShapes.Rect, new(3, 3));
        using var mask = new Mat();
        Cv2.Erode(rawMask, mask, element);
        using var gray = source.CvtColor(ColorConversionCodes.BGR2GRAY);
        using var edges = new Mat();
        Cv2.Canny(gray, edges, 25, 70);
        // A box is kept only if it is between 75 and 850 scaled units wide and 18 to 110 high, at
        // least 2.4 times as wide as high, and within 120 horizontally and 100 vertically of the
        // cursor, measured from its nearest edge.
        var boxes = rawMask.FindContoursAsArray(RetrievalModes.List, ContourApproximationModes.ApproxSimple)
            .Concat(mask.FindContoursAsArray(RetrievalModes.List, ContourApproximationModes.ApproxSimple))
            .Concat(edges.FindContoursAsArray(RetrievalModes.List, ContourApproximationModes.ApproxSimple))
            .Select(Cv2.BoundingRect)
            .Where(r => r.Width >= 75 * scale && r.Width <= 850 * scale &&
                r.Height >= 18 * scale && r.Height <= 110 * scale && r.Width >= r.Height * 2.4)
            .Where(r => Math.Max(0, Math.Max(r.Left + search.X - cursor.X, cursor.X - r.Right - search.X)) <= 120 * scale &&
                Math.Max(0, Math.Max(r.Top + search.Y - cursor.Y, cursor.Y - r.Bottom - search.Y)) <= 100 * scale)
            .Where(r => { int dark = 0, total = 0;
                // Samples every third row and every fifth column inside a 3 px margin, and
                // requires at least 75% of the samples to have gray at or below 48. A box too
                // small to sample is rejected.
                for (var y = r.Top + 3; y < r.Bottom - 3; y += 3)
                    for (var x = r.Left + 3; x < r.Right - 3; x += 5)
                    { total++; if (gray.At<byte>(y, x) <= 48) dark++; }
                return total > 0 && dark >= total * 0.75; })
            .Select(r => new Rectangle(r.X + search.X, r.Y + search.Y, r.Width, r.Height))
            .OrderBy(r => Math.Max(0, r.Left - cursor.X) + Math.Abs(r.Bottom - cursor.Y))
            .ToArray();
        // A box is skipped when its overlap with an already selected box covers at least 90% of
        // the smaller box's area; selection stops at three.
        var selected = new List<Rectangle>();
        foreach (var box in boxes)
            if (!selected.Any(other => { var overlap = Rectangle.Intersect(other, box);
                    return (double)overlap.Width * overlap.Height >= Math.Min(other.Width * other.Height, box.Width * box.Height) * .9; }))
            { selected.Add(box); if (selected.Count == 3) break; }
        return selected;
    }

    /// <summary>
    /// Tries each tooltip candidate in order, reading both its inset area and the bright text span
    /// inside it in full mode, and returns the first confirmed match. Otherwise it returns every
    /// reading gathered, with a message that tells no tooltip apart from unreadable text.
    /// </summary>
    internal static (ItemMatch, IReadOnlyList<MarketWord>) ReadNearItemTooltip(Bitmap image, Point cursor, float scale,
        IReadOnlyList<ItemQuote> items, CancellationToken token, ItemTextSession? session = null, IProgress<string>? progress = null)
    {
        var regions = HoverTooltipRegions(image, cursor, scale);
        var readings = new List<MarketWord>();
        if (regions.Count > 0) progress?.Report("Reading item tooltip…");
        foreach (var region in regions)
        {
            token.ThrowIfCancellationRequested();
            // The inset of 5 scaled units horizontally and 3 vertically drops the panel border; an
            // inset smaller than 2 px is skipped.
            var textRegion = region; textRegion.Inflate(-(int)(5 * scale), -(int)(3 * scale));
            if (textRegion.Width < 2 || textRegion.Height < 2) continue;
            using var crop = image.Clone(textRegion, PixelFormat.Format24bppRgb);
            var pixels = BitmapPixels.Read(crop);
            // minX and minY start at the far edges and shrink to the smallest bright x and y,
            // while maxX and maxY grow to the largest. After the scan, minX..maxX and minY..maxY
            // span the bright pixels.
            var minX = textRegion.Right; var minY = textRegion.Bottom; var maxX = textRegion.Left; var maxY = textRegion.Top;
            for (var y = textRegion.Top; y < textRegion.Bottom; y++)
                for (var x = textRegion.Left; x < textRegion.Right; x++)
                    if (pixels.Luma(x - textRegion.X, y - textRegion.Y) >= 60)
                    { minX = Math.Min(minX, x); minY = Math.Min(minY, y); maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y); }
            // When no pixel reaches luma 60, maxX stays below minX and the whole inset region is
            // used. Otherwise one is added to make the bright span exclusive, so a single bright
            // pixel gives a 1×1 box.
            var brightSpan = maxX >= minX && maxY >= minY ? Rectangle.FromLTRB(minX, minY, maxX + 1, maxY + 1) : textRegion;
            // The same session is reused for every candidate, so its engines and cache carry over
            // between regions.
            var localReads = ReadItemTextRegions(image, new[] { textRegion, brightSpan }, items, true, token, session);
            readings.AddRange(localReads.Item2);
            if (localReads.Item1.Item is not null) return localReads;
        }
        return (new(null, regions.Count == 0 ? "No black full-name tooltip visible near cursor" : "Full tooltip text not confirmed", Rectangle.Empty), readings);
    }
}
