/*
 * Decides whether an inventory cell holds ammunition worth keeping. It combines OCR of the cell's
 * caption with dictionary matches from a caption font and glyph descriptors, and compares the
 * lower icon art against stored references. Recognize crops one cell and first sends trader-price
 * tooltips to a priced matcher. Otherwise it gathers readings in escalating rounds, re-running
 * Fuse after each round, and then tries a fixed chain of recovery arms in which the first non-null
 * result wins. RecognizePricedCells handles whole priced grids through the priced matcher instead.
 * Both public paths finish through the same non-ballistic classification and recommendation guard.
 * References, trusted items and optional matchers are set in the constructor and never reassigned,
 * so per-cell work lives only in locals.
 */
using System.Drawing;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using StashLens.Models;

namespace StashLens.Recognition;

/// <summary>
/// Decisions use three outcomes: KEEP when penetration reaches the threshold or the identity is
/// whitelisted, SELL when it falls below or is blacklisted, and UNKNOWN whenever the evidence rules
/// are not met. SELL consistently needs stronger evidence than KEEP.
/// </summary>
public sealed class HybridRecognizer
{
    private readonly AmmoCatalog _catalog;
    /// <summary>
    /// Icon references that survived the constructor's consistency filter against trusted items.
    /// Fuse, the glyph dictionary and every keeper arm read from this list.
    /// </summary>
    private readonly IReadOnlyList<IconReference> _references;
    /// <summary>
    /// Null when no masked references were supplied. Every arm that needs body matching then
    /// returns early and yields nothing.
    /// </summary>
    private readonly MaskedIconMatcher? _maskedMatcher;
    /// <summary>
    /// Created only when masked references and at least one trusted item both exist. Tooltip cells
    /// fall back to a fixed UNKNOWN without it.
    /// </summary>
    private readonly PricedAmmoMatcher? _pricedMatcher;
    /// <summary>
    /// The price table and the price digits exist only when a price library, a font and the priced
    /// matcher are all available. The digits additionally need at least one rate.
    /// RecognizePricedCells requires all three.
    /// </summary>
    private readonly TraderSellPriceTable? _traderPrices;
    private readonly TraderPriceDigits? _priceDigits;
    /// <summary>
    /// Private copy of the trusted items, or an empty array when none were given. Later arms split
    /// it into loose items and packs through IsPack.
    /// </summary>
    private readonly IReadOnlyList<VerifiedAmmoItem> _trustedItems;
    /// <summary>
    /// Optional caption-font reader. When it is null no font-dictionary reading is produced and
    /// fontReading stays null in every arm.
    /// </summary>
    private readonly InventoryFontOcr? _font;

    /// <summary>
    /// Shared options for reading reference files. Property names match case-insensitively, so
    /// differently cased JSON keys still bind.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    /// <summary>
    /// Both descriptors have this length: IconFeatures yields 32×24 pixels × 3 channels = 2304, and
    /// GlyphFeatures yields 96×24 single values = 2304.
    /// </summary>
    public const int FeatureLength = 2304;

    /// <summary>
    /// A missing file gives an empty reference list with no masked references or trusted items. A
    /// file whose JSON is null reaches the main constructor as null and is rejected with
    /// InvalidDataException.
    /// </summary>
    public HybridRecognizer(AmmoCatalog catalog, string referencesFile)
        : this(
            catalog,
            File.Exists(referencesFile)
                ? JsonSerializer.Deserialize<List<IconReference>>(
                    File.ReadAllText(referencesFile),
                    JsonOptions)
                : [],
            null,
            null)
    {
    }

    /// <summary>
    /// Validates the references, aligns them with the trusted items and builds the optional
    /// matchers. Which later paths are available depends on the optional arguments given here.
    /// </summary>
    public HybridRecognizer(
        AmmoCatalog catalog,
        IReadOnlyList<IconReference> references,
        IReadOnlyList<MaskedIconReference>? maskedReferences = null,
        IReadOnlyList<VerifiedAmmoItem>? trustedItems = null,
        InventoryFontOcr? font = null,
        AmmoLibrary? priceLibrary = null)
    {
        _catalog = catalog;
        // The whole set is rejected if any single reference fails. Each reference needs 2304
        // finite features and one of the two presentations, and any label features must also have
        // 2304 finite values. A null list is rejected as well.
        if (references is null || references.Any(r =>
            r.Features.Length != FeatureLength
            || r.Features.Any(f => !float.IsFinite(f))
            || (r.Presentation is not "loose-round" and not "sealed-pack")
            || r.LabelFeatures is not null
                && (r.LabelFeatures.Length != FeatureLength
                    || r.LabelFeatures.Any(f => !float.IsFinite(f)))))
            throw new InvalidDataException("Invalid icon references");
        _trustedItems = trustedItems?.ToArray() ?? [];
        // A reference is kept when no trusted item shares its ItemId. If one does, the first such
        // item must agree on calibre, normalized code and presentation (packs map to sealed-pack).
        // Contradicting references are dropped silently rather than failing construction.
        _references = [.. references.Where(reference =>
        {
            var item = _trustedItems.FirstOrDefault(i => i.ItemId == reference.ItemId);
            return item is null || reference.Calibre == item.Calibre
                && AmmoCatalog.Normalize(reference.Code) == AmmoCatalog.Normalize(item.Code)
                && reference.Presentation == (item.IsPack ? "sealed-pack" : "loose-round");
        })];
        // An empty masked list is treated like null. The priced matcher is also derived from the
        // masked matcher, so it needs both masked references and trusted items.
        if (maskedReferences is { Count: > 0 })
        {
            _maskedMatcher = new MaskedIconMatcher(maskedReferences);
            if (_trustedItems.Count > 0) _pricedMatcher = _maskedMatcher.CreatePricedMatcher(_trustedItems);
        }
        // Price reading is configured only when every piece is present. A table without rates
        // leaves _priceDigits null, which disables RecognizePricedCells.
        if (priceLibrary is not null && font is not null && _pricedMatcher is not null)
        {
            _traderPrices = new TraderSellPriceTable(priceLibrary, _trustedItems);
            if (_traderPrices.Rates.Count > 0) _priceDigits = new TraderPriceDigits(font);
        }
        _font = font;
    }

    public SlotResult Recognize(
        PixelImage image,
        Rectangle bounds,
        ILabelReader reader,
        int threshold,
        double minimumOcrConfidence,
        CancellationToken cancellation,
        IEnumerable<AmmoPreference>? preferences = null)
    {
        // Single-cell entry point: runs the evidence gathering and recovery chain, then applies
        // the shared classification and preference guard to whatever came out.
        return ApplyRecommendation(RecognizeCandidate(
                    image, bounds, reader, threshold, minimumOcrConfidence,
                    cancellation, preferences),
            threshold, minimumOcrConfidence, preferences);
    }

    public IReadOnlyDictionary<Rectangle, SlotResult> RecognizePricedCells(
        PixelImage image,
        IReadOnlyList<Rectangle> cells,
        int threshold,
        double minimumOcrConfidence,
        CancellationToken cancellation,
        IEnumerable<AmmoPreference>? preferences = null,
        ILabelReader? priceRetry = null)
    {
        // When the priced path is not configured, the result is an empty dictionary and no cell is
        // examined.
        if (_pricedMatcher is null || _priceDigits is null || _traderPrices is null)
            return new Dictionary<Rectangle, SlotResult>();
        // Each cell result is passed through the same recommendation step as Recognize.
        // ToDictionary throws if two returned pairs share a rectangle key.
        return _pricedMatcher.RecognizeCells(
                image, cells, _priceDigits, _traderPrices, _catalog.Entries,
                threshold, cancellation, preferences, priceRetry)
            .ToDictionary(
                pair => pair.Key,
                pair => ApplyRecommendation(
                    pair.Value, threshold, minimumOcrConfidence, preferences));
    }

    private SlotResult ApplyRecommendation(
        SlotResult result,
        int threshold,
        double minimumOcrConfidence,
        IEnumerable<AmmoPreference>? preferences)
    {
        // Non-ballistic classification runs first, so the recommendation guard receives the
        // already classified result.
        var classified = NonBallisticItems.Apply(
            result, _catalog.Entries, minimumOcrConfidence);
        return AmmoRecommendationGuard.Apply(
            classified, _catalog.Entries, threshold, preferences,
            minimumOcrConfidence);
    }

    private SlotResult RecognizeCandidate(
        PixelImage image,
        Rectangle bounds,
        ILabelReader reader,
        int threshold,
        double minimumOcrConfidence,
        CancellationToken cancellation,
        IEnumerable<AmmoPreference>? preferences)
    {
        // Checked once before cropping. Each later OCR round checks again inside its loop.
        cancellation.ThrowIfCancellationRequested();
        var tile = image.Crop(bounds);
        // A trader-price tooltip inside the tile short-circuits all caption OCR. The priced
        // matcher decides, and without one the cell is UNKNOWN with a fixed reason.
        var tooltip = TraderPriceLabel.Find(tile);
        if (tooltip is not null)
            return _pricedMatcher?.Recognize(tooltip, bounds, _catalog.Entries, threshold, cancellation)
                ?? PricedAmmoMatcher.Unknown(bounds, "Trader price: verified image library unavailable");
        // Presentation comes from the cell shape only. For example, 128×64 gives 128 > 89.6, so
        // sealed-pack; 64×64 gives loose-round. Every reference lookup below is restricted to this
        // presentation.
        var presentation = bounds.Width > bounds.Height * 1.4
            ? "sealed-pack"
            : "loose-round";
        // Readings accumulate across all rounds, so each later Fuse sees everything read so far.
        // nativeInputs records the identity of every prepared label already submitted.
        var readings = new List<OcrReading>();
        var nativeInputs = new HashSet<string>(StringComparer.Ordinal);
        // Returns false when an identical label image under the same segmentation mode was already
        // recorded. Retry rounds use that to skip duplicate OCR work.
        bool AddRead(PixelImage label, string pass)
        {
            return nativeInputs.Add(InputIdentity(label, pass));
        }
        // Stamps the label's input identity on the reading so ExactNativeCount can tell whether
        // two exact readings came from different images.
        OcrReading ReadCandidate(PixelImage label, string pass)
        {
            return reader.Read(label, pass, cancellation) with
            {
                InputIdentity = InputIdentity(label, pass)
            };
        }

        // The first round always reads all three masks; the AddRead result is ignored here and
        // only records identities. A prepared label of width 1 or less is treated as having no
        // caption.
        foreach (var mask in new[] { 80, 95, 110 })
        {
            cancellation.ThrowIfCancellationRequested();
            var label = PixelImage.PrepareLabel(tile, mask, 2);
            if (label.Width <= 1) continue;
            AddRead(label, $"mask-{mask}");
            readings.Add(ReadCandidate(label, $"mask-{mask}"));
        }

        // The dictionary is every catalogue code plus "HydraSho", and only the first returned
        // match is used. It is null when no font reader is configured.
        var fontReading = _font?.Read(
            tile,
            _catalog.Entries.Select(e => e.Code).Concat(["HydraSho"]),
            3).FirstOrDefault();
        // A font match enters the readings only at score ≥ .93 with margin ≥ .06. Its pass name
        // marks it as non-native, so it never counts toward exact native readings.
        if (fontReading is { Score: >= .93, Margin: >= .06 })
            readings.Add(new OcrReading(
                fontReading.Title, (float)fontReading.Score, "font-dictionary"));
        // Each normalized code keeps its single best glyph score over references of the same
        // presentation that carry label features. The list is sorted best first.
        var glyph = GlyphFeatures(tile);
        var glyphMatches = _references
            .Where(r => r.LabelFeatures is not null && r.Presentation == presentation)
            .GroupBy(r => AmmoCatalog.Normalize(r.Code))
            .Select(g => new
            {
                Code = g.Key,
                Score = g.Max(r => GlyphSimilarity(glyph, r.LabelFeatures!))
            })
            .OrderByDescending(g => g.Score)
            .ToArray();
        // The glyph reading is added when the top code scores ≥ .93 and leads the runner-up by ≥
        // .04, or is the only code. A strong font reading (≥ .98, margin ≥ .10) naming a different
        // code vetoes it when the glyph top is below .98 or no label reference exists for the
        // font's title. Example: glyph .95 against .90 passes on margin .05, but a .99/.12 font
        // reading of another code would veto it.
        if (!(fontReading is { Score: >= .98, Margin: >= .10 }
                && glyphMatches.Length != 0
                && (glyphMatches[0].Score < .98
                    || !_references.Any(r => r.LabelFeatures is not null
                        && AmmoCatalog.Normalize(r.Code)
                            == AmmoCatalog.Normalize(fontReading.Title)))
                && AmmoCatalog.Normalize(fontReading.Title) != glyphMatches[0].Code)
            && glyphMatches.Length > 0 && glyphMatches[0].Score >= .93
            && (glyphMatches.Length == 1 || glyphMatches[0].Score - glyphMatches[1].Score >= .04))
            readings.Add(new OcrReading(glyphMatches[0].Code, (float)glyphMatches[0].Score, "glyph-dictionary"));
        // Low text evidence means no reading normalizes to any text and the mean absolute icon
        // feature is below .025, which is a nearly flat tile. Fuse then treats the cell as empty.
        var noNativeText = readings.All(r => string.IsNullOrEmpty(AmmoCatalog.Normalize(r.Text)));
        var lowTextEvidence = noNativeText && IconFeatures(tile).Select(Math.Abs).Average() < .025;
        // The margin is 0 with no glyph codes and 1 with exactly one. Otherwise it is the gap
        // between the top two scores, for example .97 − .90 = .07.
        var glyphMargin = glyphMatches.Length == 0
            ? 0
            : glyphMatches.Length == 1 ? 1 : glyphMatches[0].Score - glyphMatches[1].Score;
        var result = Fuse(
            bounds, readings, IconFeatures(tile), threshold, minimumOcrConfidence,
            lowTextEvidence, presentation, preferences, glyphMargin);
        // Tight crops are tried only for plausible ammunition still UNKNOWN after the first fuse.
        // Five mask and height combinations are read, and duplicate images are skipped through
        // AddRead.
        if (result.Decision == AmmoDecision.Unknown && !lowTextEvidence
            && result.PlausibleAmmo)
        {
            foreach (var scope in new[]
            {
                (Mask: 4, Height: 8, Pass: "tight-4-line"),
                (Mask: 6, Height: 8, Pass: "tight-6-line"),
                (Mask: 6, Height: 8, Pass: "tight-6-block"),
                (Mask: 4, Height: 10, Pass: "tight-tall-4-line"),
                (Mask: 6, Height: 10, Pass: "tight-tall-6-line")
            })
            {
                var tight = PixelImage.PrepareTightLabel(
                    tile, scope.Mask, 30, scope.Height);
                if (tight.Width <= 1 || !AddRead(tight, scope.Pass)) continue;
                readings.Add(ReadCandidate(tight, scope.Pass));
            }
            result = Fuse(
                bounds, readings, IconFeatures(tile), threshold, minimumOcrConfidence,
                lowTextEvidence, presentation, preferences, glyphMargin);
        }
        // This round runs only when Fuse refused a SELL solely for lacking a second exact reading
        // while a strong glyph agrees, as decided by NeedsExactTitleRetry.
        if (NeedsExactTitleRetry(result, readings, threshold, minimumOcrConfidence,
                presentation, preferences, glyphMargin))
        {
            // Retry only soft desaturation above the prior high-contrast
            // masks — never blind saturation or arbitrary search.
            foreach (var mask in new[] { 125, 140 })
            {
                cancellation.ThrowIfCancellationRequested();
                var label = PixelImage.PrepareLabel(tile, mask, 2);
                if (label.Width <= 1 || !AddRead(label, $"mask-{mask}-retry")) continue;
                readings.Add(ReadCandidate(label, $"mask-{mask}-retry"));
            }
            result = Fuse(
                bounds, readings, IconFeatures(tile), threshold, minimumOcrConfidence,
                lowTextEvidence, presentation, preferences, glyphMargin);
        }
        if (result.Decision == AmmoDecision.Unknown)
        {
            // Returns the title to chase, the confidence floor for counting it, and whether
            // distinct inputs must be counted. Null means no source-backed retry is justified.
            var title = SourceBackedTitleRetry(
                tile, readings, threshold, minimumOcrConfidence, presentation,
                preferences, cancellation);
            if (title is { } retry)
            {
                // Two soft re-renderings at different scales are read first. Their pass names
                // differ from the soft-title round further down, but identical images under the
                // same segmentation mode are still skipped.
                foreach (var scale in new[] { (Scale: 4, Mask: 30), (Scale: 8, Mask: 50) })
                {
                    cancellation.ThrowIfCancellationRequested();
                    var label = PixelImage.PrepareSoftLabel(tile, scale.Scale, scale.Mask);
                    var pass = $"soft-{scale.Mask}-scale-{scale.Scale}";
                    if (label.Width <= 1 || !AddRead(label, pass)) continue;
                    readings.Add(ReadCandidate(label, pass));
                }
                foreach (var variant in new[]
                {
                    (Mask: 80, Margin: 1, Pass: "mask-80-descender"),
                    (Mask: 110, Margin: 1, Pass: "mask-110-descender"),
                    (Mask: 110, Margin: 2, Pass: "mask-110-word"),
                    (Mask: 125, Margin: 2, Pass: "mask-125-word"),
                    (Mask: 110, Margin: 2, Pass: "mask-110-raw-line")
                })
                {
                    cancellation.ThrowIfCancellationRequested();
                    // Stops before each further variant once a different confident catalogued
                    // title has appeared, because the retry can then only end in conflict. It also
                    // stops once the retry title already has two exact native readings above its
                    // floor, counted by distinct input when the evidence was split.
                    if (readings.Any(r => r.Confidence >= minimumOcrConfidence
                            && AmmoCatalog.Normalize(r.Text) != retry.Title
                            && _catalog.Entries.Any(e =>
                                AmmoCatalog.Normalize(e.Code)
                                    == AmmoCatalog.Normalize(r.Text)))
                        || ExactNativeCount(
                            readings, retry.Title, retry.Minimum,
                            distinctInputs: retry.SplitEvidence) >= 2) break;
                    var label = PixelImage.PrepareLabel(tile, variant.Mask, variant.Margin);
                    if (label.Width <= 1 || !AddRead(label, variant.Pass)) continue;
                    readings.Add(ReadCandidate(label, variant.Pass));
                }
                result = Fuse(
                    bounds, readings, IconFeatures(tile), threshold, minimumOcrConfidence,
                    lowTextEvidence, presentation, preferences, glyphMargin);
            }
        }
        // Groups confident native readings whose text is a catalogued code. The soft-title round
        // below uses the groups to retry only a single caption read once.
        var distinctConfidentTitles = readings
            .Where(r => IsNativeReading(r)
                && r.Confidence >= minimumOcrConfidence
                && _catalog.Entries.Any(e =>
                    AmmoCatalog.Normalize(e.Code) == AmmoCatalog.Normalize(r.Text)))
            .GroupBy(r => AmmoCatalog.Normalize(r.Text))
            .ToArray();
        // The soft-title round needs the same plausibility conditions, a masked matcher, at least
        // one loose trusted item and a loose-round cell.
        if (result.Decision == AmmoDecision.Unknown
            && !lowTextEvidence
            && result.PlausibleAmmo
            && _maskedMatcher is not null
            && _trustedItems.Any(item => !item.IsPack)
            && presentation == "loose-round")
        {
            // Max(1, …) keeps a zero-height rectangle from dividing by zero.
            var aspectForTitleRetry = (double)bounds.Width / Math.Max(1, bounds.Height);
            // Only a LONE caption is retried — several conflicting catalogued
            // titles stay the ignored result; successful soft re-reads feed
            // the corroborated-title matcher below.
            if (aspectForTitleRetry >= .80
                && aspectForTitleRetry <= 1.25
                && distinctConfidentTitles.Length <= 1
                && !distinctConfidentTitles.Any(group => group.Count() >= 2))
            {
                foreach (var scale in new[] { (Scale: 4, Mask: 30), (Scale: 8, Mask: 50) })
                {
                    cancellation.ThrowIfCancellationRequested();
                    var label = PixelImage.PrepareSoftLabel(tile, scale.Scale, scale.Mask);
                    // Pass names carry a "soft-title" prefix, but AddRead compares image hashes
                    // and segmentation mode, so images already read by the earlier soft round are
                    // skipped.
                    var pass = $"soft-title-{scale.Mask}-scale-{scale.Scale}";
                    if (label.Width <= 1 || !AddRead(label, pass)) continue;
                    readings.Add(ReadCandidate(label, pass));
                }
                result = Fuse(
                    bounds, readings, IconFeatures(tile), threshold, minimumOcrConfidence,
                    lowTextEvidence, presentation, preferences, glyphMargin);
            }
        }
        // Component reading needs a loose-round cell still UNKNOWN and at least one candidate. It
        // targets only the best-ranked candidate's code.
        if (result.Decision == AmmoDecision.Unknown
            && result.PlausibleAmmo
            && presentation == "loose-round"
            && _maskedMatcher is not null
            && result.Candidates.Count > 0)
        {
            var best = result.Candidates[0];
            // The bullet body is matched against loose trusted items for that code. Caption parts
            // are read only when the body is identified and the code's letter and digit regions
            // can be located.
            var materialMatch = _maskedMatcher.Match(
                tile, best.Code,
                _trustedItems.Where(item => !item.IsPack), cancellation);
            var bodyParts = AmmoTitleParts.Locate(tile, best.Code);
            if (materialMatch is { Identified: true } && bodyParts is not null)
            {
                // Exact body texture is corroborating title evidence, not a
                // substitute for evidence of the catalogued caption. Split
                // sequences are grouped before component-title fusion.
                var bodyLetters = new List<OcrReading>();
                var bodyDigits = new List<OcrReading>();
                // Scales are tried from small to large and stop once the code has two exact native
                // readings from distinct inputs. These reads bypass AddRead, so they are never
                // deduplicated.
                foreach (var scale in new[] { 3, 4, 6, 8 })
                {
                    if (ExactNativeCount(
                            readings, AmmoCatalog.Normalize(best.Code),
                            minimumOcrConfidence, distinctInputs: true) >= 2)
                        break;
                    var letters = ReadCandidate(
                        AmmoTitleParts.Prepare(tile, bodyParts.Value.Letters, scale),
                        $"component-letters-{scale}-line");
                    var digits = ReadCandidate(
                        AmmoTitleParts.Prepare(tile, bodyParts.Value.Digits, scale),
                        $"component-digits-{scale}-line");
                    // A pair is kept only when both parts have exactly the code's letter and digit
                    // counts and contain nothing else. Example: for a code with two letters and
                    // three digits, "AB" with "123" passes, while "A8" or "12" fail.
                    if (letters.Text.Length == best.Code.Count(char.IsAsciiLetter)
                        && digits.Text.Length == best.Code.Count(char.IsAsciiDigit)
                        && letters.Text.All(char.IsAsciiLetter)
                        && digits.Text.All(char.IsAsciiDigit))
                    {
                        bodyLetters.Add(letters);
                        bodyDigits.Add(digits);
                    }
                }
                {
                    // One extra word-mode read of the digit region at scale 8 adds another digit
                    // candidate under the same length and character test.
                    var digits = ReadCandidate(
                        AmmoTitleParts.Prepare(tile, bodyParts.Value.Digits, 8),
                        "component-digits-8-word");
                    if (digits.Text.Length == best.Code.Count(char.IsAsciiDigit)
                        && digits.Text.All(char.IsAsciiDigit))
                        bodyDigits.Add(digits);
                }
                // Every kept letter read is paired with every kept digit read. Two letters × three
                // digits gives six readings, each at the lower confidence of its parts. Parts
                // keeps the raw identities so ExactNativeCount judges independence by the
                // underlying reads.
                foreach (var letters in bodyLetters)
                    foreach (var digits in bodyDigits)
                        readings.Add(new OcrReading(
                            letters.Text + digits.Text,
                            Math.Min(letters.Confidence, digits.Confidence),
                            "component-title",
                            letters.InputIdentity + "|" + digits.InputIdentity,
                            Parts: [letters, digits]));
                result = Fuse(
                    bounds, readings, IconFeatures(tile), threshold, minimumOcrConfidence,
                    lowTextEvidence, presentation, preferences, glyphMargin);
            }
        }
        // Whatever Fuse concluded, a pack-shaped cell is forced to UNKNOWN here. Only
        // TryPackIdentity below can commit a packet identity.
        if (presentation == "sealed-pack")
            result = result with
            {
                Decision = AmmoDecision.Unknown,
                Code = null, Calibre = null, Penetration = null, Confidence = 0,
                Reason = "Packet requires an item-bound image, exact contained-round statistics and consistent title evidence"
            };
        // Recovery arms run in a fixed order and the first non-null result is returned unchanged.
        // bodyEvidence from TryMaskedIdentity is attached only to the final alignment result.
        var packResult = TryPackIdentity(
            bounds, readings, IconFeatures(tile), result, threshold,
            minimumOcrConfidence, preferences, fontReading);
        if (packResult is not null) return packResult;
        // Caption clipped by the tile edge, body verified.
        var clippedCaption = TryClippedCaption(
            tile, bounds, readings, result, threshold, minimumOcrConfidence,
            preferences, cancellation);
        if (clippedCaption is not null) return clippedCaption;
        var maskedBodyResult = TryMaskedIdentity(
            tile, bounds, readings, result, threshold, minimumOcrConfidence,
            presentation, preferences, glyphMargin, cancellation,
            fontReading, out var bodyEvidence);
        if (maskedBodyResult is not null) return maskedBodyResult;
        var lightingInvariant = TryLightingInvariantKeeper(
            bounds, readings, IconFeatures(tile), result, threshold,
            minimumOcrConfidence, presentation, preferences, fontReading);
        if (lightingInvariant is not null) return lightingInvariant;
        var corroboratedKeeper = TrySpecificKeeper(
            bounds, readings, IconFeatures(tile), result, threshold,
            minimumOcrConfidence, presentation, preferences, fontReading);
        if (corroboratedKeeper is not null) return corroboratedKeeper;
        // The last arm never returns null. It yields either an aligned re-fuse or the nominal
        // result, and both receive the body evidence gathered by the masked arm.
        return TryAlignIcon(
                image, bounds, readings, IconFeatures(tile), result, threshold,
                minimumOcrConfidence, presentation, cancellation,
                preferences, glyphMatches.FirstOrDefault()?.Code, glyphMatches.FirstOrDefault()?.Score ?? 0,
                glyphMargin)
            with
            {
                BodyEvidence = bodyEvidence
            };
    }

    /// <summary>
    /// Caption clipped by the screen-tile edge: two native readings of an
    /// alphabetic prefix of at least seven letters that starts exactly one
    /// catalogued all-letter code, one or two letters longer, plus an
    /// item-bound body of the same calibre and penetration, commit that code.
    /// Unrelated captions, short or sparse caption evidence and corroboration
    /// failure all still end UNKNOWN.
    /// </summary>
    private SlotResult? TryClippedCaption(
        PixelImage tile,
        Rectangle bounds,
        IReadOnlyList<OcrReading> readings,
        SlotResult nominal,
        int threshold,
        double minimum,
        IEnumerable<AmmoPreference>? preferences,
        CancellationToken token)
    {
        // Only loose-looking cells with width/height between .80 and 1.25 are considered, and the
        // masked matcher is required for the body check.
        if (_maskedMatcher is null
            || (double)bounds.Width / Math.Max(1, bounds.Height) is < 0.80 or > 1.25)
            return null;
        // Subtracts the same 24-pixel margins that GlyphFeatures crops. The caption must span at
        // least 4.8 × the tile width. Example: a 64-wide tile needs a label of 307.2 + 48 ≈ 356
        // pixels or wider.
        var labelWidth = PixelImage.PrepareLabel(tile, 80, 2).Width - 48;
        if (labelWidth < tile.Width * .8 * 6) return null;
        // Candidate prefixes come from native readings at confidence ≥ max(.85, minimum), one
        // group per normalized text.
        foreach (var letters in readings
            .Where(r => IsNativeReading(r) && r.Confidence >= Math.Max(.85, minimum))
            .GroupBy(r => AmmoCatalog.Normalize(r.Text)))
        {
            var prefix = letters.Key;
            // Example: a seven-letter prefix qualifies, while a six-letter prefix or one
            // containing a digit is skipped.
            if (prefix.Length < 7 || !prefix.All(char.IsAsciiLetter)) continue;
            // Two exact readings must come from different label images; repeats of one image count
            // once.
            if (ExactNativeCount(readings, prefix, Math.Max(.85, minimum),
                    true) < 2) continue;
            // A matching entry is calibre-verified, undisputed, all letters, and one or two
            // letters longer than the prefix. For a seven-letter prefix, only eight- or
            // nine-letter codes starting with it qualify.
            var candidates = _catalog.Entries.Where(e => e.CanonicalCalibreVerified
                && !e.RequiresCalibreVerification && !e.PenetrationDisputed
                && AmmoCatalog.Normalize(e.Code).StartsWith(prefix, StringComparison.Ordinal)
                && AmmoCatalog.Normalize(e.Code).Length - prefix.Length is >= 1 and <= 2
                && AmmoCatalog.Normalize(e.Code).All(char.IsAsciiLetter)).ToArray();
            // Zero or several extensions leave the caption ambiguous, so this prefix is skipped.
            if (candidates.Length != 1) continue;
            var entry = candidates[0];
            var key = AmmoCatalog.Normalize(entry.Code);
            if (NonBallisticItems.IsExcluded(entry)) continue;
            // Any other readable bullet name conflicts with the caption.
            if (readings.Any(r => r.Confidence >= minimum
                && AmmoCatalog.Normalize(r.Text) != key
                && (_catalog.Entries.Any(e => AmmoCatalog.Normalize(e.Code)
                        == AmmoCatalog.Normalize(r.Text))
                    || (AmmoCatalog.Normalize(r.Text).StartsWith(prefix, StringComparison.Ordinal)
                        && AmmoCatalog.Normalize(r.Text).Length > prefix.Length)))) continue;
            // The body must be identified at the entry's calibre, and the matched trusted item
            // must carry exactly the entry's penetration.
            var match = _maskedMatcher.Match(
                tile, key,
                _trustedItems.Where(item => !item.IsPack), token);
            if (match is null || !match.Identified || match.Calibre != entry.Calibre
                || !_trustedItems.Any(item => item.ItemId == match.ItemId
                    && item.Penetration == entry.Penetration)) continue;
            var preference = AmmoPreferenceRules.Resolve(
                entry.Code, entry.Calibre, preferences);
            // Whitelist forces KEEP and blacklist forces SELL. Otherwise penetration decides; with
            // threshold 40, penetration 42 keeps and 35 sells.
            var decision = preference == AmmoPreferenceMode.Whitelist
                ? AmmoDecision.Keep
                : preference == AmmoPreferenceMode.Blacklist
                    ? AmmoDecision.Sell
                    : entry.Penetration >= threshold
                        ? AmmoDecision.Keep
                        : AmmoDecision.Sell;
            // Confidence is the body match score. The matched body is returned as body evidence,
            // and the nominal candidates are carried along.
            return new SlotResult(
                bounds, decision, entry.Code, entry.Calibre, entry.Penetration,
                match.Score, false,
                "Clipped alphabetic caption + two native readings + independently item-bound body",
                readings, nominal.Candidates, true, match);
        }
        // Null when no prefix group passes every check, so the chain moves on to the masked arm.
        return null;
    }

    /// <summary>
    /// Bound, independently corroborated recovery for native captions: one
    /// catalogued title, confirmed by two exact native reads, a strong
    /// separated glyph or the caption font, plus an independently item-bound
    /// body at the SAME penetration. Penetration-disputed entries without a
    /// preference and uncorroborated commits stay UNKNOWN; SELL still needs
    /// two exact native reads.
    /// </summary>
    private SlotResult? TryMaskedIdentity(
        PixelImage tile,
        Rectangle bounds,
        IReadOnlyList<OcrReading> readings,
        SlotResult nominal,
        int threshold,
        double minimumConfidence,
        string presentation,
        IEnumerable<AmmoPreference>? preferences,
        double glyphMargin,
        CancellationToken cancellation,
        FontReading? fontReading,
        out MaskedIconMatch? bodyEvidence)
    {
        // Assigned first so every early return leaves it null. Only a completed body match sets
        // it.
        bodyEvidence = null;
        var items = _trustedItems.Where(i => !i.IsPack).ToArray();
        // Requires a masked matcher, loose trusted items, a loose-round cell and an aspect between
        // .8 and 1.25.
        if (_maskedMatcher is null || items.Length == 0 || presentation != "loose-round"
            || bounds.Width / Math.Max(1, (double)bounds.Height) is < .8 or > 1.25) return null;
        // Known codes include trusted item codes even when absent from the catalogue. Such a title
        // can pass this gate but then fails the catalogue entry lookup below.
        var knownCodes = _catalog.Entries.Select(e => AmmoCatalog.Normalize(e.Code))
            .Concat(items.Select(i => AmmoCatalog.Normalize(i.Code)))
            .ToHashSet(StringComparer.Ordinal);
        // Exactly one distinct confident known title must appear among all readings, dictionary
        // readings included. Two different titles stop the arm.
        var titleGroupsForMatch = readings
            .Where(r => r.Confidence >= minimumConfidence
                && knownCodes.Contains(AmmoCatalog.Normalize(r.Text)))
            .GroupBy(r => AmmoCatalog.Normalize(r.Text)).ToArray();
        if (titleGroupsForMatch.Length != 1) return null;
        var key = titleGroupsForMatch[0].Key;
        // The plain count of exact native readings, without distinct inputs. It also decides later
        // whether SELL is allowed.
        var exactCount = ExactNativeCount(readings, key, minimumConfidence, false);
        // Needs a glyph-dictionary reading of the title at ≥ .98 and a glyph margin of at least
        // .06.
        var strongGlyph = glyphMargin >= .06 && readings.Any(r => r.Pass == "glyph-dictionary"
            && r.Confidence >= .98 && AmmoCatalog.Normalize(r.Text) == key);
        // The item-bound caption font found a catalogued title: that is the
        // same corroborating caption evidence as two native reads.
        var fontCaption = fontReading is { Score: >= .93, Margin: >= .06 }
            && AmmoCatalog.Normalize(fontReading.Title) == key;
        // At least one caption corroboration is required: two exact native reads, a strong glyph,
        // or the caption font.
        if (exactCount < 2 && !strongGlyph && !fontCaption) return null;
        var match = _maskedMatcher.Match(tile, key, items, cancellation);
        // Recorded before the later checks, so even a rejected body match is passed on to the
        // final alignment result.
        bodyEvidence = match;
        if (match is null) return null;
        // The weaker body outcomes count only with stronger text. Colour corroboration needs two
        // distinct-input readings at ≥ .85, and a near-exact body needs two at ≥ .90.
        var colourAndCount = match.ColourCorroborated
            && ExactNativeCount(readings, key, Math.Max(.85, minimumConfidence), true) >= 2;
        var nearExactAndCount = match.NearExactBody
            && ExactNativeCount(readings, key, Math.Max(.90, minimumConfidence), true) >= 2;
        if (!match.Identified && !nearExactAndCount && !colourAndCount) return null;
        // Single expects the matched ItemId exactly once among trusted items and throws otherwise.
        var item = _trustedItems.Single(i => i.ItemId == match.ItemId);
        // The entry must share the title and the body's calibre. SingleOrDefault throws if two
        // catalogue entries share both.
        var entry = _catalog.Entries.SingleOrDefault(e => AmmoCatalog.Normalize(e.Code) == key
            && e.Calibre == match.Calibre);
        // A body/title agreement with a canonically DIFFERENT penetration is
        // treated as contradictory.
        if (entry is null || entry.Penetration != item.Penetration) return null;
        var preference = AmmoPreferenceRules.Resolve(entry.Code, entry.Calibre, preferences);
        // Support rounds end the chain here as UNKNOWN with no penetration and not plausible, even
        // though the identity is known.
        if (NonBallisticItems.IsExcluded(entry))
            return new SlotResult(
                bounds, AmmoDecision.Unknown, entry.Code, entry.Calibre, null,
                match.Score, false,
                "Independently identified support round; penetration recommendation does not apply",
                readings, nominal.Candidates, false, match);
        // A disputed penetration can be committed only when an explicit whitelist or blacklist
        // applies.
        if (entry.PenetrationDisputed && preference == AmmoPreferenceMode.Default) return null;
        var decision = preference == AmmoPreferenceMode.Whitelist
            ? AmmoDecision.Keep
            : preference == AmmoPreferenceMode.Blacklist
                ? AmmoDecision.Sell
                : entry.Penetration >= threshold
                    ? AmmoDecision.Keep
                    : AmmoDecision.Sell;
        // Glyph or font corroboration alone can yield KEEP, but SELL still needs two exact native
        // readings.
        if (decision == AmmoDecision.Sell && exactCount < 2) return null;
        // Penetration is reported only when undisputed and applicable. The reason names the
        // weakest path that passed, and the calibre margin is printed with three decimals.
        return new SlotResult(bounds, decision, entry.Code, entry.Calibre,
            !entry.PenetrationDisputed && entry.PenetrationApplicable ? entry.Penetration : null,
            match.Score, false,
            (colourAndCount && !match.Identified && !nearExactAndCount ? "Two native titles + matching texture and absolute-RGB calibre comparisons"
                : match.Identified ? "Exact title + independently item-bound bullet body"
                : "Two high-confidence native titles + near-exact independently item-bound bullet body")
            + $"; calibre margin {match.Margin:F3}",
            readings, nominal.Candidates, true, match);
    }

    /// <summary>
    /// Corroborated bounded recovery for a loose round without its own icon
    /// reference: two confident native readings, or an exact caption-font
    /// reading, name one uniquely catalogued label, no other catalogued title
    /// is read, and a loose-round reference of the same calibre reaches .94
    /// similarity. SELL still requires the own reference, so this arm can
    /// only ever produce KEEP.
    /// </summary>
    private SlotResult? TrySpecificKeeper(
        Rectangle bounds,
        IReadOnlyList<OcrReading> readings,
        float[] features,
        SlotResult nominal,
        int threshold,
        double minimumConfidence,
        string presentation,
        IEnumerable<AmmoPreference>? preferences,
        FontReading? fontReading)
    {
        // Only an UNKNOWN nominal result for a loose round of square-ish aspect is considered, so
        // this arm never overrides a decision.
        if (nominal.Decision != AmmoDecision.Unknown
            || presentation != "loose-round"
            || bounds.Width / Math.Max(1, (double)bounds.Height) is < .8 or > 1.25)
            return null;
        // Candidate entries are limited to those at or above the threshold, which is why this arm
        // can only produce KEEP.
        foreach (var entry in _catalog.Entries.Where(e => e.PenetrationApplicable
            && e.CanonicalCalibreVerified && !e.RequiresCalibreVerification
            && !e.PenetrationDisputed
            && e.Penetration >= threshold))
        {
            var key = AmmoCatalog.Normalize(entry.Code);
            // Skips codes shared by several entries, codes that already have their own reference
            // in that calibre (Fuse handles those), and blacklisted identities.
            if (_catalog.Entries.Count(e => AmmoCatalog.Normalize(e.Code) == key) != 1
                || _references.Any(r => AmmoCatalog.Normalize(r.Code) == key
                    && r.Calibre == entry.Calibre)
                || (AmmoPreferenceRules.Resolve(entry.Code, entry.Calibre, preferences)
                    == AmmoPreferenceMode.Blacklist)) continue;
            // Two readings at ≥ max(.88, minimum) are enough here. They are counted by reading,
            // not by distinct input image.
            var exactPair = readings.Count(r => IsNativeReading(r)
                && r.Confidence >= Math.Max(.88, minimumConfidence)
                && AmmoCatalog.Normalize(r.Text) == key) >= 2;
            var fontExact = fontReading is { Score: >= .98, Margin: >= .10 }
                && AmmoCatalog.Normalize(fontReading.Title) == key;
            if (!exactPair && !fontExact) continue;
            // Any other confident catalogued title rejects this entry, but the loop continues with
            // later entries.
            if (readings.Any(r => r.Confidence >= minimumConfidence
                && AmmoCatalog.Normalize(r.Text) != key
                && _catalog.Entries.Any(e => AmmoCatalog.Normalize(e.Code)
                    == AmmoCatalog.Normalize(r.Text)))) continue;
            // References of any code in the same calibre and presentation are compared. With none,
            // DefaultIfEmpty yields a null reference that scores 0 and fails the .94 gate.
            var compatible = _references.Where(r => r.Presentation == presentation
                && r.Calibre == entry.Calibre).ToArray();
            var score = compatible.DefaultIfEmpty().Max(r => r is null
                ? 0 : IconSimilarity(features, r.Features));
            if (score < .940) continue;
            // With exact font evidence the font score caps confidence. Otherwise the highest
            // confidence among all native readings is used; that set is non-empty because the
            // exact pair exists.
            var confidence = Math.Min(score, fontExact
                ? fontReading!.Score
                : readings.Where(IsNativeReading).Max(r => r.Confidence));
            // The first qualifying entry in catalogue order wins, and body evidence stays null.
            return new SlotResult(
                bounds, AmmoDecision.Keep, entry.Code, entry.Calibre,
                entry.Penetration, confidence, false,
                "Corroborated specific title + calibre ammunition appearance; missing own sprite permits KEEP only",
                readings, nominal.Candidates, true, null);
        }
        return null;
    }

    /// <summary>
    /// Everything except the two dictionary passes counts as native, including tight, soft, retry
    /// and component-title passes.
    /// </summary>
    private static bool IsNativeReading(OcrReading reading)
        => reading.Pass is not "glyph-dictionary" and not "font-dictionary";

    /// <summary>Count independently observed native OCR transcriptions or, for
    /// readings assembled from component parts, two when two exact readings
    /// share no raw OCR input.</summary>
    private static int ExactNativeCount(
        IReadOnlyList<OcrReading> readings,
        string key,
        double minimum,
        bool distinctInputs)
    {
        // The confidence floor is cast to float before comparing, to match the reading's
        // confidence type.
        var exact = readings.Where(r => IsNativeReading(r)
            && r.Confidence >= (float)minimum
            && AmmoCatalog.Normalize(r.Text) == key).ToArray();
        // When any exact reading is assembled from parts, the result is 2 only if some two exact
        // readings share no raw input. Example: parts L1|D1 against L2|D1 share D1 and count as 1,
        // while L1|D1 against a plain read X count as 2. distinctInputs is ignored in this branch.
        if (exact.Any(r => r.Parts is not null))
            return exact.Any(a => exact.Any(b =>
                a != b && !RawOcrIdentities(a).Intersect(RawOcrIdentities(b)).Any()))
                ? 2 : Math.Min(1, exact.Length);
        // When distinct inputs are requested, readings without a recorded identity all collapse
        // into one shared bucket.
        return distinctInputs
            ? exact.Select(r => r.InputIdentity ?? "unrecorded input")
                .Distinct(StringComparer.Ordinal).Count()
            : exact.Length;
    }

    /// <summary>
    /// The identity is the segmentation mode plus a SHA-256 of the image's PGM bytes. Two pass
    /// names that map to the same mode and render the same pixels therefore collide.
    /// </summary>
    internal static string InputIdentity(PixelImage label, string pass)
        => LabelOcrPasses.PageSegmentation(pass).ToString() + ":"
            + Convert.ToHexString(SHA256.HashData(label.Pgm()));

    /// <summary>
    /// A composed reading exposes its parts' identities, and a plain reading exposes only its own.
    /// Missing identities use the shared placeholder.
    /// </summary>
    internal static string[] RawOcrIdentities(OcrReading r)
        => r.Parts?.Select(p => p.InputIdentity ?? "unrecorded input").ToArray()
            ?? [r.InputIdentity ?? "unrecorded input"];

    /// <summary>
    /// Gates a title retry only when every conjunct is independent: a unique
    /// confident catalogued title, and the same catalog identity exactly or
    /// near-exactly identified by the loose item's bullet image at the same
    /// penetration. OCR alone still cannot decide membership in a class whose
    /// penetration differs.
    /// </summary>
    private (string Title, double Minimum, bool SplitEvidence)? SourceBackedTitleRetry(
        PixelImage tile,
        IReadOnlyList<OcrReading> readings,
        int threshold,
        double minimumConfidence,
        string presentation,
        IEnumerable<AmmoPreference>? preferences,
        CancellationToken cancellation)
    {
        // Only loose rounds with a masked matcher can be retried this way.
        if (_maskedMatcher is null || presentation != "loose-round") return null;
        // Unlike TryMaskedIdentity, only catalogue codes count here.
        var knownCodes = _catalog.Entries.Select(e => AmmoCatalog.Normalize(e.Code))
            .ToHashSet(StringComparer.Ordinal);
        var titles = readings
            .Where(r => r.Confidence >= minimumConfidence
                && knownCodes.Contains(AmmoCatalog.Normalize(r.Text)))
            .Select(r => AmmoCatalog.Normalize(r.Text)).Distinct().ToArray();
        // Exactly one distinct confident catalogued title must be present. Zero or several yield
        // no retry.
        if (titles.Length != 1) return null;
        var key = titles[0];
        var items = _trustedItems.Where(i => !i.IsPack).ToArray();
        var match = _maskedMatcher.Match(tile, key, items, cancellation);
        // The body must be identified or near-exact for that title.
        if (match is null || (!match.Identified && !match.NearExactBody)) return null;
        // A near-exact body raises the reading floor to at least .90 and, through SplitEvidence,
        // demands distinct inputs.
        var confidenceMinimum = match.Identified
            ? minimumConfidence : Math.Max(.90, minimumConfidence);
        // No retry is needed when two qualifying exact readings already exist.
        if (ExactNativeCount(readings, key, confidenceMinimum,
                distinctInputs: !match.Identified) >= 2) return null;
        // Single expects the matched item exactly once among loose trusted items and throws
        // otherwise.
        var item = items.Single(i => i.ItemId == match.ItemId);
        var entry = _catalog.Entries.SingleOrDefault(e =>
            AmmoCatalog.Normalize(e.Code) == key
            && e.Calibre == match.Calibre);
        // Rejected when no entry has this title and the body's calibre, when penetration does not
        // apply, or when it differs from the matched item's.
        if (entry is null || !entry.PenetrationApplicable || entry.Penetration != item.Penetration)
            return null;
        var preference = AmmoPreferenceRules.Resolve(entry.Code, entry.Calibre, preferences);
        // With an identified body, a retry is made only for SELL-bound outcomes. Whitelisted,
        // disputed-default and default at-or-above-threshold entries return null.
        if (match.Identified && (preference == AmmoPreferenceMode.Whitelist
                || (preference == AmmoPreferenceMode.Default
                    && (entry.PenetrationDisputed || entry.Penetration >= threshold))))
            return null;
        // Near-exact bodies reach here under any preference, but a disputed penetration still
        // needs an explicit preference.
        if (preference == AmmoPreferenceMode.Default && entry.PenetrationDisputed) return null;
        // SplitEvidence is true exactly when the body was only near-exact.
        return (key, confidenceMinimum, !match.Identified);
    }

    /// <summary>
    /// A SELL refused only for lack of a second exact reading is retried when
    /// the canonical entry is verified, a strong separated glyph names the
    /// same title, no other catalogued title is read and exactly one
    /// confident native reading exists.
    /// </summary>
    private bool NeedsExactTitleRetry(
        SlotResult result,
        IReadOnlyList<OcrReading> readings,
        int threshold,
        double minimumConfidence,
        string presentation,
        IEnumerable<AmmoPreference>? preferences,
        double glyphMargin)
    {
        // Matches Fuse's reason text exactly. Changing that message in Fuse also disables this
        // retry and one gate in TryAlignIcon.
        if (result.Decision != AmmoDecision.Unknown || presentation != "loose-round"
            || result.Candidates.Count == 0
            || result.Reason != "SELL requires two exact confident readings and strong icon evidence")
            return false;
        var candidate = result.Candidates[0];
        // The top candidate must name exactly one catalogue entry by raw code and calibre, or
        // Single throws.
        var entry = _catalog.Entries.Single(e => e.Code == candidate.Code
            && e.Calibre == candidate.Calibre);
        var key = AmmoCatalog.Normalize(entry.Code);
        // Requires a fully verified, undisputed entry and candidate icon ≥ .92. It also needs a
        // glyph margin ≥ .06 with a ≥ .98 glyph reading of this title, and no other confident
        // catalogued title.
        if (!entry.CanonicalCalibreVerified || entry.RequiresCalibreVerification
            || entry.PenetrationDisputed || candidate.IconScore < .92 || glyphMargin < .06
            || !readings.Any(r => r.Pass == "glyph-dictionary"
                && r.Confidence >= .98 && AmmoCatalog.Normalize(r.Text) == key)
            || readings.Any(r => r.Confidence >= minimumConfidence
                && AmmoCatalog.Normalize(r.Text) != key
                && _catalog.Entries.Any(e => AmmoCatalog.Normalize(e.Code)
                    == AmmoCatalog.Normalize(r.Text)))) return false;
        var preference = AmmoPreferenceRules.Resolve(entry.Code, entry.Calibre, preferences);
        // KEEP-bound outcomes are excluded, so only a SELL can trigger the retry.
        if (preference == AmmoPreferenceMode.Whitelist
            || (preference == AmmoPreferenceMode.Default && entry.Penetration >= threshold))
            return false;
        // Exactly one confident exact native reading: zero has nothing to confirm, and two would
        // already have satisfied Fuse.
        return readings.Count(r => IsNativeReading(r) && r.Confidence >= minimumConfidence
            && AmmoCatalog.Normalize(r.Text) == key) == 1;
    }

    /// <summary>
    /// An exact, uncontradicted title whose own loose-round references match
    /// the observed icon at .985 or above under the lighting-independent
    /// similarity, with no other-calibre reference scoring more than .010
    /// higher, proves KEEP. No lowered thresholds and never SELL.
    /// </summary>
    private SlotResult? TryLightingInvariantKeeper(
        Rectangle bounds,
        IReadOnlyList<OcrReading> readings,
        float[] features,
        SlotResult nominal,
        int threshold,
        double minimumConfidence,
        string presentation,
        IEnumerable<AmmoPreference>? preferences,
        FontReading? fontReading)
    {
        // Acts only on an UNKNOWN loose round of square-ish aspect and never replaces a decision.
        if (nominal.Decision != AmmoDecision.Unknown
            || presentation != "loose-round"
            || bounds.Width / Math.Max(1, (double)bounds.Height) is < .8 or > 1.25)
            return null;
        // Restricted to entries at or above the threshold, so the result is always KEEP.
        foreach (var entry in _catalog.Entries.Where(e => e.PenetrationApplicable
            && e.CanonicalCalibreVerified && !e.RequiresCalibreVerification
            && !e.PenetrationDisputed
            && e.Penetration >= threshold))
        {
            var key = AmmoCatalog.Normalize(entry.Code);
            if (AmmoPreferenceRules.Resolve(entry.Code, entry.Calibre, preferences)
                    == AmmoPreferenceMode.Blacklist) continue;
            // Two readings at ≥ max(.88, minimum) count by reading, not by distinct input.
            var exactPair = readings.Count(r => IsNativeReading(r)
                && r.Confidence >= Math.Max(.88, minimumConfidence)
                && AmmoCatalog.Normalize(r.Text) == key) >= 2;
            var fontExact = fontReading is { Score: >= .98, Margin: >= .10 }
                && AmmoCatalog.Normalize(fontReading.Title) == key;
            if (!exactPair && !fontExact) continue;
            // Any readable title conflicts rather than being absence evidence.
            if (readings.Any(r => r.Confidence >= minimumConfidence
                && AmmoCatalog.Normalize(r.Text) != key
                && _catalog.Entries.Any(e => AmmoCatalog.Normalize(e.Code)
                    == AmmoCatalog.Normalize(r.Text)))) continue;
            var sameIdentity = _references.Where(r => r.Presentation == presentation
                && r.Calibre == entry.Calibre
                && AmmoCatalog.Normalize(r.Code) == key).ToArray();
            // The best lighting-invariant score over the entry's own references. With none,
            // DefaultIfEmpty gives 0, which fails the .985 gate.
            var score = sameIdentity
                .Select(r => LightingInvariantSimilarity(features, r.Features))
                .DefaultIfEmpty()
                .Max();
            if (score < .985) continue;
            // Example: an own score of .986 is rejected if any other-calibre reference exceeds
            // .996; a score of .990 there would still pass.
            var wrongRoundTexture = _references.Any(r => r.Presentation == presentation
                && r.Calibre != entry.Calibre
                && LightingInvariantSimilarity(features, r.Features) > score + .010);
            if (wrongRoundTexture) continue;
            return new SlotResult(
                bounds, AmmoDecision.Keep, entry.Code, entry.Calibre,
                entry.Penetration, score, false,
                "Corroborated specific title + own bullet shape under changed lighting; KEEP only",
                readings, nominal.Candidates, true, null);
        }
        return null;
    }

    /// <summary>
    /// Descriptor similarity independent of texture magnitude, within a
    /// bounded gain. Rank/margin are still required before this is used.
    /// </summary>
    public static double LightingInvariantSimilarity(float[] observed, float[] reference)
    {
        // Returns 0 instead of throwing for descriptors of the wrong length.
        if (observed.Length != FeatureLength || reference.Length != FeatureLength) return 0;
        var dot = 0d;
        var observedEnergy = .0;
        var referenceEnergy = .0;
        for (var i = 0; i < FeatureLength; i++)
        {
            // A single non-finite value in either descriptor makes the similarity 0.
            if (!float.IsFinite(observed[i]) || !float.IsFinite(reference[i])) return 0;
            dot += observed[i] * reference[i];
            observedEnergy += observed[i] * observed[i];
            referenceEnergy += reference[i] * reference[i];
        }
        // Mean energy below .0025 (RMS below .05) on either side counts as no texture and returns
        // 0.
        if (observedEnergy / FeatureLength < .0025 || referenceEnergy / FeatureLength < .0025) return 0;
        // gain is the least-squares scale of the observed vector onto the reference. Outside
        // .48–1.8 the result is 0 even when the shapes agree. Example: observed = 1.5 × reference
        // gives cosine 1, while 2 × reference gives 0.
        var gain = dot / referenceEnergy;
        return gain is < .48 or > 1.8 ? 0 : Math.Clamp(dot / Math.Sqrt(observedEnergy * referenceEnergy), 0, 1);
    }

    private SlotResult TryAlignIcon(
        PixelImage image,
        Rectangle bounds,
        IReadOnlyList<OcrReading> readings,
        float[] nominalFeatures,
        SlotResult nominal,
        int threshold,
        double minimumOcrConfidence,
        string presentation,
        CancellationToken cancellation,
        IEnumerable<AmmoPreference>? preferences,
        string? glyphCode,
        double glyphConfidence,
        double glyphMargin)
    {
        // Alignment is attempted only for plausible, non-empty, UNKNOWN loose rounds of square-ish
        // aspect. Anything else returns the nominal result unchanged.
        if (nominal.Decision != AmmoDecision.Unknown || nominal.Empty
            || !nominal.PlausibleAmmo || presentation != "loose-round"
            || bounds.Width / Math.Max(1, (double)bounds.Height) is < .8 or > 1.25)
            return nominal;
        // Only these four Fuse refusals are icon- or margin-related enough to retry. Any other
        // reason, or no candidates, returns nominal.
        if (nominal.Reason is not ("Icon does not verify text hypothesis"
                or "Icon strongly contradicts the text identity"
                or "Candidate margin too small"
                or "SELL requires two exact confident readings and strong icon evidence")
            || nominal.Candidates.Count == 0)
            return nominal;

        var best = nominal.Candidates[0];
        var key = AmmoCatalog.Normalize(best.Code);
        // Short, generic and reused codes are excluded, because only a unique, specific title can
        // be bound to its own icon.
        if (key.Length <= 2 || key is "AP" or "PS" or "PP" or "SP" or "BT" or "BP" or "FMJ"
            || _catalog.Entries.Count(e => AmmoCatalog.Normalize(e.Code) == key) != 1)
            return nominal;
        // Counted by reading, not by distinct input. Fewer than two leaves only a strong glyph as
        // corroboration.
        var exactCount = ExactNativeCount(
            readings, key, minimumOcrConfidence, distinctInputs: false);
        var strongSeparatedGlyph = glyphCode == key
            && glyphConfidence >= .98 && glyphMargin >= .06;
        if (exactCount < 2 && !strongSeparatedGlyph) return nominal;
        // A confident reading of any other catalogued title keeps the nominal result.
        if (readings.Any(r => r.Confidence >= minimumOcrConfidence
                && AmmoCatalog.Normalize(r.Text) != key
                && _catalog.Entries.Any(e => AmmoCatalog.Normalize(e.Code)
                    == AmmoCatalog.Normalize(r.Text)))) return nominal;

        // Only the candidate's own references in its calibre and presentation take part in the
        // search.
        var references = _references.Where(r => AmmoCatalog.Normalize(r.Code) == key
            && r.Calibre == best.Calibre && r.Presentation == presentation).ToArray();
        if (references.Length == 0) return nominal;
        // The search returns the best score, the nominal score, the aligned features and the crop
        // bounds used.
        var match = IconAlignment.Find(
            image, bounds, nominalFeatures, references, cancellation);
        // The aligned score must reach .970 and improve by at least .035. Example: .930 to .968
        // fails, while .930 to .970 passes with a .040 gain.
        if (match.Score < .970 || match.Score - match.NominalScore < .035) return nominal;
        // Re-fuses with the aligned features and with the empty flag cleared, so the same evidence
        // rules apply as before.
        var aligned = Fuse(
            bounds, readings, match.Features, threshold, minimumOcrConfidence,
            false, presentation, preferences, glyphMargin);
        // Alignment may repair the same icon only; never let it rescue another
        // identity or calibre chosen during OCR arbitration.
        if (aligned.Decision == AmmoDecision.Unknown
            || (exactCount < 2 && aligned.Decision != AmmoDecision.Keep
                || AmmoCatalog.Normalize(aligned.Code ?? "") != key
                || aligned.Calibre != best.Calibre)) return nominal;
        // The scores are formatted with the invariant culture to four decimals. The glyph note
        // appears only when fewer than two exact reads existed.
        return aligned with
        {
            Reason = aligned.Reason
                + $"; icon crop aligned within 1px [{match.Bounds.X},{match.Bounds.Y},{match.Bounds.Width},{match.Bounds.Height}]"
                + string.Create(
                    CultureInfo.InvariantCulture,
                    $" ({match.NominalScore:F4} -> {match.Score:F4})")
                + (exactCount < 2
                    ? "; strong separated dictionary glyph confirms KEEP only"
                    : "")
        };
    }

    private bool VerifiedScopeMatches(IconReference reference, string code)
    {
        // With no loose trusted items there is nothing to constrain, so every reference is in
        // scope.
        var allVerified = _trustedItems.Where(i => !i.IsPack).ToArray();
        if (allVerified.Length == 0) return true;
        var sameCode = allVerified.Where(i =>
                AmmoCatalog.Normalize(i.Code) == code)
            .ToArray();
        // Trusted items exist but none has this code, so the reference cannot be confirmed.
        if (sameCode.Length == 0) return false;
        // Explicit equalities belong to the confirmed ammunition CLASS: a
        // reference confirmed on any one identity clears every listed id.
        // The strict every-id rule remains the fallback for references
        // without such a declared equality.
        if (reference.CalibreAlternativeIds is { Length: > 0 })
            return sameCode.All(item => reference.CalibreAlternativeIds.Contains(
                item.ItemId, StringComparer.Ordinal));
        // Without alternatives, each trusted item of the code needs its own calibre-verified
        // reference with the same id, calibre and code.
        return sameCode.All(item => _references.Any(r => r.CalibreVerified
            && r.ItemId == item.ItemId && r.Calibre == item.Calibre
            && AmmoCatalog.Normalize(r.Code) == code));
    }

    private SlotResult? TryPackIdentity(
        Rectangle bounds,
        IReadOnlyList<OcrReading> readings,
        float[] features,
        SlotResult nominal,
        int threshold,
        double minimumConfidence,
        IEnumerable<AmmoPreference>? preferences,
        FontReading? fontReading)
    {
        // Packs are looked for in cells from square to more than twice as wide as tall.
        var aspect = (double)bounds.Width / Math.Max(1, bounds.Height);
        if (aspect is < .80 or > 2.25) return null;
        // Exact-dimension packs: width-2 packs need a wide cell, single-cell
        // packs a square one; the item-bound identity disambiguates the scale.
        var items = _trustedItems.Where(i => i.IsPack && i.Height == 1
            && (i.Width == 2 ? aspect >= 1.65 : aspect <= 1.25)).ToArray();
        // Titles are accepted only from codes that pack items carry.
        var codes = items.Select(i => AmmoCatalog.Normalize(i.Code))
            .ToHashSet(StringComparer.Ordinal);
        var titles = readings
            .Where(r => r.Confidence >= minimumConfidence
                && codes.Contains(AmmoCatalog.Normalize(r.Text)))
            .Select(r => AmmoCatalog.Normalize(r.Text))
            .Distinct().ToArray();
        // Exactly one distinct confident pack title must be read.
        if (titles.Length != 1) return null;
        var key = titles[0];
        // A colocated loose bundle is a competing identity: a readable
        // catalogued ammunition title anywhere in the cell is a direct
        // conflict, and the packet arm then cannot commit.
        if (readings.Any(r => r.Confidence >= minimumConfidence
                && AmmoCatalog.Normalize(r.Text) != key
                && _catalog.Entries.Any(e => AmmoCatalog.Normalize(e.Code)
                    == AmmoCatalog.Normalize(r.Text)))) return null;
        // Counted by reading at ≥ max(.88, minimum), not by distinct input.
        var exactCount = readings.Count(r => IsNativeReading(r)
            && r.Confidence >= Math.Max(.88, minimumConfidence)
            && AmmoCatalog.Normalize(r.Text) == key);
        var fontExact = fontReading is { Score: >= .98, Margin: >= .10 }
            && AmmoCatalog.Normalize(fontReading.Title) == key;
        if (exactCount < 2 && !fontExact) return null;
        // Each trusted pack with the title is paired with its own calibre-verified sealed-pack
        // references.
        var scoped = items.Where(i => AmmoCatalog.Normalize(i.Code) == key)
            .Select(item =>
                (Item: item,
                 References: _references.Where(r => r.Presentation == "sealed-pack"
                        && r.CalibreVerified && r.ItemId == item.ItemId
                        && r.Calibre == item.Calibre
                        && AmmoCatalog.Normalize(r.Code) == key)
                    .ToArray()))
            .ToArray();
        // Every pack of that title must have at least one reference, or the arm gives up.
        if (scoped.Length == 0 || scoped.Any(p => p.References.Length == 0)) return null;
        var ranked = scoped.Select(p =>
                (p.Item, Score: p.References.Max(r => IconSimilarity(features, r.Features))))
            .OrderByDescending(p => p.Score).ToArray();
        // Example: best .98 with a pack of different contents at .90 (gap .08) is rejected. A .87
        // rival, or one with the same contents, is tolerated.
        var best = ranked[0];
        if (best.Score < .97 || ranked.Any(m => m.Item.ContentsAmmoItemId
                != best.Item.ContentsAmmoItemId && best.Score - m.Score < .10)) return null;
        // Checked only after scoring. A cell Fuse already decided is never replaced by this arm.
        if (nominal.Decision != AmmoDecision.Unknown) return null;
        var entry = _catalog.Entries.SingleOrDefault(e =>
            AmmoCatalog.Normalize(e.Code) == key && e.Calibre == best.Item.Calibre);
        // Penetration must equal the best pack's value unless the catalogue marks it disputed.
        if (entry is null || (!entry.PenetrationDisputed && entry.Penetration != best.Item.Penetration)) return null;
        var preference = AmmoPreferenceRules.Resolve(entry.Code, entry.Calibre, preferences);
        if (NonBallisticItems.IsExcluded(entry)) return null;
        if (entry.PenetrationDisputed && preference == AmmoPreferenceMode.Default) return null;
        var decision = preference == AmmoPreferenceMode.Whitelist
            ? AmmoDecision.Keep
            : preference == AmmoPreferenceMode.Blacklist
                ? AmmoDecision.Sell
                : entry.Penetration >= threshold
                    ? AmmoDecision.Keep
                    : AmmoDecision.Sell;
        // Font evidence alone can only yield KEEP; SELL needs two exact readings.
        if (decision == AmmoDecision.Sell && exactCount < 2) return null;
        // The reason records the contained round's id from the winning pack, and body evidence is
        // left null.
        return new SlotResult(
            bounds, decision, entry.Code, entry.Calibre,
            !entry.PenetrationDisputed && entry.PenetrationApplicable ? entry.Penetration : null,
            best.Score, false,
            "Packet title + item-bound packet image family; contained round "
                + best.Item.ContentsAmmoItemId,
            readings, nominal.Candidates, true, null);
    }

    private bool IsPlausibleAmmo(
        Rectangle bounds,
        IReadOnlyList<OcrReading> readings,
        Candidate[] candidates)
    {
        // A cell more than 1.4 times taller than wide is never treated as ammunition.
        if (bounds.Height > bounds.Width * 1.4) return false;
        // These codes are sufficient loose-ammo class evidence even where
        // they are not in the local catalogue.
        var recognizedCodes = new HashSet<string>(StringComparer.Ordinal)
            { "L191", "SB193", "HYDRASHO", "TT995" };
        var catalogCodes = _catalog.Entries
            .Select(e => AmmoCatalog.Normalize(e.Code))
            .ToHashSet(StringComparer.Ordinal);
        // Only readings at ≥ .35 are considered. The candidate test does not depend on the
        // reading, so it applies as soon as one such reading exists.
        foreach (var reading in readings.Where(r => r.Confidence >= .35))
        {
            var text = AmmoCatalog.Normalize(reading.Text);
            if (text.Length > 0 && (catalogCodes.Contains(text) || recognizedCodes.Contains(text)))
                return true;
            if (candidates.Any(c => c.TextScore >= .80 && c.IconScore >= .70))
                return true;
        }

        // Without readable text, only a square-ish cell with some candidate icon ≥ .88 counts as
        // plausible.
        var aspect = (double)bounds.Width / Math.Max(1, bounds.Height);
        return aspect is >= .80 and <= 1.25
            && candidates.Any(c => c.IconScore >= .88);
    }

    /// <summary>
    /// Code, calibre and penetration are null, confidence is 0, and at most the top five candidates
    /// are kept.
    /// </summary>
    private SlotResult Unknown(
        Rectangle bounds,
        string reason,
        bool empty,
        IReadOnlyList<OcrReading> readings,
        Candidate[]? candidates,
        bool plausible)
        => new(
            bounds, AmmoDecision.Unknown, null, null, null, 0, empty, reason,
            readings, (candidates ?? []).Take(5).ToArray(), plausible);

    public SlotResult Fuse(
        Rectangle bounds,
        IReadOnlyList<OcrReading> readings,
        float[] features,
        int threshold,
        double minimumOcrConfidence = .68,
        bool empty = false,
        string presentation = "loose-round",
        IEnumerable<AmmoPreference>? preferences = null,
        double glyphMargin = 0)
    {
        // Unlike LightingInvariantSimilarity, a malformed descriptor here throws instead of
        // scoring 0.
        if (features.Length != FeatureLength || features.Any(f => !float.IsFinite(f)))
            throw new ArgumentException("Invalid icon descriptor", nameof(features));
        // A corroborated grenade/flare/support native label wins over
        // whatever nearest-catalogue icon proximity remains — only when the
        // label was actually read (an empty slot has no label evidence).
        if (!empty && NonBallisticItems.StrongIgnoredLabel(
                readings, _catalog.Entries, minimumOcrConfidence) is not null)
            return Unknown(
                bounds,
                "Ignored item: confirmed grenade, flare or support label",
                false, readings, [], false);

        // Each catalogue entry is scored against its own references of matching code, calibre and
        // presentation. With none, the default tuple gives an icon score of 0.
        var candidates = _catalog.Entries.Select(entry =>
        {
            var code = AmmoCatalog.Normalize(entry.Code);
            var scored = _references
                .Where(r => AmmoCatalog.Normalize(r.Code) == code
                    && r.Calibre == entry.Calibre && r.Presentation == presentation)
                .Select(r => (Reference: r, Score: IconSimilarity(features, r.Features)))
                .OrderByDescending(r => r.Score)
                .ToArray();
            var icon = scored.FirstOrDefault();
            // Verified needs a calibre-verified reference at ≥ .92 within .015 of the entry's best
            // score, and it must pass the trusted-item scope check. A reference with alternative
            // ids also needs the best score ≥ .97.
            var verified = scored.Any(match => match.Reference.CalibreVerified
                && match.Score >= .92
                && icon.Score - match.Score <= .015
                && (match.Reference.CalibreAlternativeIds is null || icon.Score >= .97)
                && VerifiedScopeMatches(match.Reference, code));
            // Best text similarity over all readings, weighted by confidence. Example: similarity
            // 1 at confidence .8 gives 1 × (.75 + .2) = .95.
            var textScore = readings
                .Select(r => TextSimilarity(AmmoCatalog.Normalize(r.Text), code)
                    * (.75 + .25 * Math.Clamp(r.Confidence, 0, 1)))
                .DefaultIfEmpty(0)
                .Max();
            // Combined score = .55 text + .45 icon; for example .95 and .93 give .5225 + .4185 =
            // .941. Candidates are sorted best first.
            return new Candidate(
                entry.Code, entry.Calibre, textScore, icon.Score,
                .55 * textScore + .45 * icon.Score, verified);
        }).OrderByDescending(c => c.Score).ToArray();
        // Verification is withdrawn when a candidate of another calibre has an icon score more
        // than .02 higher.
        candidates = candidates.Select(c => c with
        {
            CalibreVerified = c.CalibreVerified && !candidates.Any(other =>
                other.Calibre != c.Calibre && other.IconScore > c.IconScore + .02)
        }).ToArray();

        // Plausibility is computed before the empty check, but an empty slot always reports false.
        var plausible = !empty && IsPlausibleAmmo(bounds, readings, candidates);
        if (empty)
            return Unknown(bounds, "No label or ammunition icon", true, readings, candidates, plausible);
        if (!plausible)
            return Unknown(
                bounds,
                "No credible ammunition label or matching ammunition icon",
                false, readings, candidates, false);

        // A tile whose dimensions cannot be a cell is not silently scaled:
        // a loose-round presentation outside the square aspect is refused.
        var scanAspect = (double)bounds.Width / Math.Max(1, bounds.Height);
        // Example: a 64×48 cell (aspect 1.33) is refused for loose-round matching.
        if (presentation == "loose-round" && (scanAspect < .80 || scanAspect > 1.25))
            return Unknown(
                bounds,
                "Loose-round reference cannot verify this item geometry",
                false, readings, candidates, plausible);

        // Takes the first group of at least two confident native readings whose text is exactly
        // one catalogue code. Such a label must have its own reference or the cell stays UNKNOWN.
        var repeatedExactLabel = readings
            .Where(r => IsNativeReading(r) && r.Confidence >= minimumOcrConfidence)
            .GroupBy(r => AmmoCatalog.Normalize(r.Text))
            .FirstOrDefault(g => g.Count() >= 2
                && _catalog.Entries.Count(e => AmmoCatalog.Normalize(e.Code) == g.Key) == 1);
        // A repeated exact label requires an item-bound reference for exactly
        // its (code, presentation, calibre) triple.
        if (repeatedExactLabel is not null)
        {
            var labelledEntry = _catalog.Entries.Single(e =>
                AmmoCatalog.Normalize(e.Code) == repeatedExactLabel.Key);
            if (!_references.Any(r =>
                    AmmoCatalog.Normalize(r.Code) == repeatedExactLabel.Key
                    && r.Calibre == labelledEntry.Calibre
                    && r.Presentation == presentation))
                return Unknown(
                    bounds,
                    $"Label {labelledEntry.Code} read; item-specific {presentation} icon reference missing",
                    false, readings, candidates, plausible);
        }

        if (candidates.Length == 0)
            return Unknown(bounds, "Empty catalog", false, readings, candidates, plausible);

        // Candidates come from catalogue entries, so Single finds the entry unless two entries
        // share both code and calibre.
        var best = candidates[0];
        var entry = _catalog.Entries.Single(e =>
            e.Code == best.Code && e.Calibre == best.Calibre);
        var key = AmmoCatalog.Normalize(best.Code);
        // Counts every exact confident reading, dictionary readings included.
        var exactReadingCount = readings.Count(r =>
            AmmoCatalog.Normalize(r.Text) == key && r.Confidence >= minimumOcrConfidence);
        // Near readings need similarity ≥ .8 at confidence ≥ .35. Two of them can stand in for one
        // exact reading.
        var nearReadingCount = readings.Count(r => TextSimilarity(
            AmmoCatalog.Normalize(r.Text), key) >= .8 && r.Confidence >= .35);
        // Calibre-dependent, short, reused or generic codes cannot be trusted from text, so they
        // need a verified icon.
        var requiresCatalogReference = entry.RequiresCalibreVerification || key.Length <= 2
            || _catalog.Entries.Count(e => AmmoCatalog.Normalize(e.Code) == key) > 1
            || key is "AP" or "PS" or "PP" or "SP" or "BT" or "BP" or "FMJ";
        if (requiresCatalogReference && !best.CalibreVerified)
            return Unknown(
                bounds,
                "Short/reused label: independently verified calibre required",
                false, readings, candidates, plausible);
        // Requires text ≥ .79 plus either one exact reading or two near ones.
        if (best.TextScore < .79 || (nearReadingCount < 2 && exactReadingCount == 0))
            return Unknown(bounds, "Insufficient OCR evidence", false, readings, candidates, plausible);
        if (best.IconScore < .92)
            return Unknown(bounds, "Icon does not verify text hypothesis", false, readings, candidates, plausible);
        // Another candidate whose icon beats the best by more than .02 contradicts it, if it
        // differs in calibre or also reads as ≥ .79 text.
        if (candidates.Any(c => c.IconScore > best.IconScore + .02
                && (c.Calibre != best.Calibre || c.TextScore >= .79)))
            return Unknown(
                bounds,
                "Icon strongly contradicts the text identity",
                false, readings, candidates, plausible);
        // Example: best .90 against second .87 leaves only .03, below the .045 margin, so the cell
        // stays UNKNOWN.
        if (best.Score < .87 || candidates.Length > 1 && best.Score - candidates[1].Score < .045)
            return Unknown(bounds, "Candidate margin too small", false, readings, candidates, plausible);
        // A confident reading of a different catalogued code always blocks a commit.
        if (readings.Any(r => r.Confidence >= minimumOcrConfidence
                && AmmoCatalog.Normalize(r.Text) != key
                && _catalog.Entries.Any(e => AmmoCatalog.Normalize(e.Code)
                    == AmmoCatalog.Normalize(r.Text))))
            return Unknown(bounds, "Confident canonical names disagree", false, readings, candidates, plausible);

        var preference = AmmoPreferenceRules.Resolve(entry.Code, entry.Calibre, preferences);
        // Returned before any preference or penetration check, so flares, explosives and support
        // rounds never get KEEP or SELL.
        if (NonBallisticItems.IsExcluded(entry))
            return new SlotResult(
                bounds, AmmoDecision.Unknown, entry.Code, entry.Calibre, null,
                best.Score, false,
                "Penetration recommendations do not apply to this flare, explosive or support round",
                readings, candidates.Take(5).ToArray(), false);
        // Penetration is reported only when it is undisputed and applicable, though the decision
        // below still compares the raw value.
        var decisionPenetration = entry.PenetrationDisputed || !entry.PenetrationApplicable
            ? null : (int?)entry.Penetration;
        if (preference is AmmoPreferenceMode.Default && entry.PenetrationDisputed)
            return Unknown(bounds,
                "Penetration value disputed; current-source verification required before KEEP/SELL",
                false, readings, candidates, plausible);
        var decision = preference == AmmoPreferenceMode.Whitelist
            ? AmmoDecision.Keep
            : preference == AmmoPreferenceMode.Blacklist
                ? AmmoDecision.Sell
                : entry.Penetration >= threshold ? AmmoDecision.Keep : AmmoDecision.Sell;

        // Entry-level verification counts only for codes that do not need a catalogue reference.
        var independentEntryVerified = entry.CanonicalCalibreVerified && !requiresCatalogReference;
        if (decision == AmmoDecision.Sell
            && !best.CalibreVerified && !independentEntryVerified)
            return Unknown(bounds, "SELL requires an independently verified identity/calibre reference", false, readings, candidates, plausible);
        // Counted by reading, not by distinct input; composed readings fall back to raw-input
        // independence.
        var confirmingReadings = ExactNativeCount(
            readings, key, minimumOcrConfidence, false);
        // The glyph substitutes for a second reading only on independently verified entries with a
        // glyph margin of at least .06.
        var strongSeparatedGlyph = independentEntryVerified && glyphMargin >= .06
            && readings.Any(r => r.Pass == "glyph-dictionary"
                && r.Confidence >= .98 && AmmoCatalog.Normalize(r.Text) == key);
        var contradictedByGlyph = readings.Any(r => r.Pass == "glyph-dictionary"
            && r.Confidence >= minimumOcrConfidence
            && AmmoCatalog.Normalize(r.Text) != key
            && _catalog.Entries.Any(e => AmmoCatalog.Normalize(e.Code) == AmmoCatalog.Normalize(r.Text)));
        if (decision == AmmoDecision.Sell && contradictedByGlyph)
            return Unknown(bounds, "Confident canonical names disagree; SELL requires consistent identity evidence", false, readings, candidates, plausible);
        // SELL needs two exact readings or the strong glyph, plus an icon ≥ .97.
        // NeedsExactTitleRetry and TryAlignIcon match this exact reason text.
        if (decision == AmmoDecision.Sell
            && ((confirmingReadings < 2 && !strongSeparatedGlyph) || best.IconScore < .97))
            return Unknown(bounds, "SELL requires two exact confident readings and strong icon evidence", false, readings, candidates, plausible);
        var note = preference switch
        {
            AmmoPreferenceMode.Whitelist => "; whitelisted identity",
            AmmoPreferenceMode.Blacklist => "; blacklisted identity",
            _ => ""
        };
        // The reason lists the strongest verification achieved, then the glyph, preference and
        // dispute notes. At most five candidates are kept.
        return new SlotResult(
            bounds, decision, entry.Code, entry.Calibre, decisionPenetration,
            best.Score, false,
            "OCR + icon agreement"
                + (best.CalibreVerified ? "; verified calibre icon"
                    : independentEntryVerified ? "; independently corroborated canonical identity"
                    : "; unique catalog label, provisional reference")
                + (decision == AmmoDecision.Sell && confirmingReadings < 2 ? "; strong separated canonical glyph" : "")
                + note + (entry.PenetrationDisputed ? "; penetration data disputed" : ""),
            readings, candidates.Take(5).ToArray(), true);
    }

    /// <summary>Conservative normalized edit-distance similarity.</summary>
    public static double TextSimilarity(string observed, string expected)
    {
        // An empty string on either side scores 0, even against another empty string.
        if (observed.Length == 0 || expected.Length == 0) return 0;
        if (observed == expected) return 1;
        // Unless identical, codes of two characters or fewer and observations under three
        // characters score 0.
        if (expected.Length <= 2 || observed.Length < 3) return 0;
        // Standard edit-distance table; row i and column j hold prefix lengths.
        var d = new double[observed.Length + 1, expected.Length + 1];
        for (var i = 0; i <= observed.Length; i++) d[i, 0] = i;
        for (var j = 0; j <= expected.Length; j++) d[0, j] = j;
        for (var i = 1; i <= observed.Length; i++)
            for (var j = 1; j <= expected.Length; j++)
            {
                var a = observed[i - 1];
                var b = expected[j - 1];
                // Visually confusable characters cost .3 to substitute. Example: "5B193" against
                // "SB193" costs .3, giving 1 − .3/5 = .94.
                var substitute = a == b ? 0
                    : "0O 1IL 5S 8B 2Z".Split(' ').Any(g => g.Contains(a) && g.Contains(b)) ? .3 : 1;
                d[i, j] = Math.Min(
                    d[i - 1, j] + 1,
                    Math.Min(d[i, j - 1] + 1, d[i - 1, j - 1] + substitute));
            }
        // Distance is divided by the longer length and floored at 0, so unrelated strings score 0.
        return Math.Max(0, 1 - d[observed.Length, expected.Length]
            / Math.Max(observed.Length, expected.Length));
    }

    /// <summary>Mean-centred visual descriptor of the lower ammunition art.</summary>
    public static float[] IconFeatures(PixelImage tile)
    {
        // Uses rows from 27% to 82% of the height with 2-pixel side margins. Example: a 64-high
        // tile gives rows 17 to 52 before resizing to 32×24.
        var top = (int)Math.Round(tile.Height * .27);
        var bottom = (int)Math.Round(tile.Height * .82);
        var icon = tile.Crop(new Rectangle(2, top, tile.Width - 4, bottom - top)).Resize(32, 24);
        // Each channel's median over all 768 pixels is taken at index 384, the upper middle of the
        // sorted values.
        var medians = new float[3];
        for (var channel = 0; channel < 3; channel++)
        {
            var values = Enumerable.Range(0, 768)
                .Select(i => icon.Rgb[i * 3 + channel]).Order().ToArray();
            medians[channel] = values[values.Length / 2];
        }
        // Channel values are centred on their median and divided by 128, which removes a uniform
        // colour offset from the descriptor.
        return Enumerable.Range(0, FeatureLength)
            .Select(i => (icon.Rgb[i] - medians[i % 3]) / 128f)
            .ToArray();
    }

    /// <summary>Structural bottom-right caption descriptor, independent of hue.</summary>
    public static float[] GlyphFeatures(PixelImage tile)
    {
        // Prepared with mask 80 and margin 3. A label of width 1 or less gives all zeros, which
        // GlyphSimilarity scores 0.
        var label = PixelImage.PrepareLabel(tile, 80, 3);
        if (label.Width <= 1) return new float[FeatureLength];
        // Do not resize the whole cell to the icon dimensions: that collapses
        // the caption into a single grey stripe and destroys its glyphs.
        var glyph = label.Crop(new Rectangle(24, 24, label.Width - 48, label.Height - 48)).Resize(96, 24);
        // Only the first channel is used and inverted, so darker pixels score near 1, which keeps
        // the descriptor independent of hue.
        return Enumerable.Range(0, FeatureLength)
            .Select(i => 1 - glyph.Rgb[i * 3] / 255f).ToArray();
    }

    public static double GlyphSimilarity(float[] a, float[] b)
    {
        // Cosine similarity over the first array's length, clamped to 0–1.
        double dot = 0, aa = 0, bb = 0;
        for (var i = 0; i < a.Length; i++)
        {
            dot += a[i] * b[i]; aa += a[i] * a[i]; bb += b[i] * b[i];
        }
        // A vector with almost no energy, such as the all-zero missing-label case, scores 0 rather
        // than dividing by a near-zero norm.
        if (aa < .01 || bb < .01) return 0;
        return Math.Clamp(dot / Math.Sqrt(aa * bb), 0, 1);
    }

    public static double IconSimilarity(float[] a, float[] b)
    {
        // The loop runs over FeatureLength, so both arrays are expected to have 2304 values.
        double dot = 0, aa = 0, bb = 0, squared = 0;
        for (var i = 0; i < FeatureLength; i++)
        {
            dot += a[i] * b[i];
            aa += a[i] * a[i];
            bb += b[i] * b[i];
            squared += (a[i] - b[i]) * (a[i] - b[i]);
        }
        if (aa < .01 || bb < .01) return 0;
        // Blends .7 cosine with .3 × exp(−12 × mean squared difference). Identical vectors give 1.
        // Cosine .9 with a mean squared difference of .01 gives .63 + .3 × .887 ≈ .896.
        return Math.Clamp(.7 * dot / Math.Sqrt(aa * bb)
            + .3 * Math.Exp(-12 * squared / FeatureLength), 0, 1);
    }
}
