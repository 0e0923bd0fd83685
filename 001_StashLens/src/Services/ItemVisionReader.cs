/*
 * Identifies the item at a cursor position in a screen capture by trying several recognizers in a
 * fixed order, returning at the first confident answer. It first reads the tooltip text near the
 * cursor, then matches a highlighted inventory cell against image templates together with its
 * caption, then reads a plain grid cell's caption, and finally reads Inspect window titles. The
 * constructor builds the name index, an item database and two engines for geometry and Inspect
 * detection, while InitializeIcons must succeed before any image matching runs. Each stage appends
 * an attempt record, and every result carries all of them. Read rewrites settings on the shared
 * engines each call before using them.
 */
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using StashLens.ItemVision;
using StashLens.ItemVision.Processing;
using StashLens.Recognition;

namespace StashLens.Services;

/// <summary>
/// Owns the OCR text session, which is the only thing Dispose releases. Image matching stays off
/// until InitializeIcons stores an IconState.
/// </summary>
internal sealed class ItemVisionReader : IDisposable
{ readonly ItemNameIndex _itemNames;
    readonly IReadOnlyList<ItemQuote> _items;
    /// <summary>
    /// Item database built from the quotes, keeping only id, names and grid size. All engines
    /// resolve identities against it.
    /// </summary>
    readonly RatStash.Database _database;
    /// <summary>
    /// Engine used only for the Inspect window fallback.
    /// </summary>
    readonly VisionEngine _names;
    /// <summary>
    /// Grid locator used when image templates are unavailable. Its highlighted-cell optimization is
    /// switched off, so it can find an unhighlighted cell.
    /// </summary>
    readonly VisionEngine _normalGeometry;
    /// <summary>
    /// OCR session shared by every text read in this class. Its cache and engine counters are
    /// exposed through the two properties below.
    /// </summary>
    readonly ItemTextSession _textSession = new();
    /// <summary>
    /// Stays null until InitializeIcons loads at least one template. It is replaced as a whole on
    /// each successful call.
    /// </summary>
    IconState? _icons;

    internal int TextCacheHits => _textSession.CacheHits;
    internal int TextEnginesLoaded => _textSession.EnginesLoaded;
    public void Dispose() => _textSession.Dispose();
    internal ItemVisionReader(IReadOnlyList<ItemQuote> items)
    {
        _items = items;
        // Keeps the quote list, which later maps engine ids back to quotes.
        _itemNames = _textSession.Index(items);
        _database = RatStash.Database.FromItems(items.Select(i => new RatStash.Item { Id = i.Id, Name = i.Name, ShortName = i.ShortName, Width = i.Width, Height = i.Height }));
        // These settings apply to the Config type itself, so they are set before any engine below
        // is constructed.
        Config.LogDebug = false;
        Config.Path.LogFile = Path.Combine(App.DataFolder, "item-engine.log");
        Config.Path.TesseractLibSearchPath = AppContext.BaseDirectory;
        // Uses images=false, so this engine loads no static icon templates.
        _names = new VisionEngine(Configuration(false), _database);
        Config normalConfig = Configuration(false);
        // Starts from the same base settings and changes only the highlighting flag.
        normalConfig.ProcessingConfig.InventoryConfig.OptimizeHighlighted = false;
        _normalGeometry = new VisionEngine(normalConfig, _database);
    }

    /// <summary>
    /// Shared base settings for every engine. Scale starts at 1 and is overwritten per read. Only
    /// the images flag decides whether static icon templates are used.
    /// </summary>
    static Config Configuration(bool images) => new() { PathConfig = new() { TrainedData = Path.Combine(AppContext.BaseDirectory, "tessdata"), StaticIcons = ItemImageData.Icons }, ProcessingConfig = new() { Scale = 1f, UseCache = true, IconConfig = new() { UseStaticIcons = images, ScanRotatedIcons = true, ScanMode = Config.Processing.Icon.ScanModes.Contours }, InventoryConfig = new() { OptimizeHighlighted = true } } };

    /// <summary>
    /// Builds the image-matching engine from the PNG templates in directory, then records which
    /// item ids share identical image bytes. It throws if cancelled or if no template loads. On
    /// failure _icons keeps its previous value.
    /// </summary>
    internal void InitializeIcons(string directory, bool cache, bool rotated, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        Config config = Configuration(true);
        config.PathConfig.StaticIcons = directory;
        config.ProcessingConfig.UseCache = cache;
        config.ProcessingConfig.IconConfig.ScanRotatedIcons = rotated;
        // If two files named by known ids have the same SHA-256 hash, both ids go into duplicates.
        // For example, identical a.png and b.png add both a and b, and Read will never accept
        // either one from the image alone.
        HashSet<string> duplicates = [];
        HashSet<string> valid = _items.Select(i => i.Id).ToHashSet();
        // Only PNGs whose file name, without extension, is a known item id are hashed. Every such
        // file is read in full.
        foreach (var group in Directory.EnumerateFiles(directory, "*.png").Where(p => valid.Contains(Path.GetFileNameWithoutExtension(p))).GroupBy(p => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(p)))))
            if (group.Count() > 1) duplicates.UnionWith(group.Select(Path.GetFileNameWithoutExtension)!);
        token.ThrowIfCancellationRequested();
        VisionEngine engine = new(config, _database);
        // A zero template count means the directory held nothing usable. The engine's own load
        // error is appended to the message.
        if (engine.LoadedIconCount == 0) throw new InvalidDataException("No usable image templates were loaded. " + engine.IconLoadError);
        // ReferenceFiles counts the same filtered PNGs as above, duplicates included. The
        // directory is enumerated a second time to get that count.
        _icons = new(engine, duplicates, Directory.EnumerateFiles(directory, "*.png").Count(p => valid.Contains(Path.GetFileNameWithoutExtension(p))), new FullSourceItemMatcher(directory, _items));
    }
    internal bool IconsReady => _icons is not null;
    /// <summary>
    /// Both counters report zero until InitializeIcons succeeds.
    /// </summary>
    internal int LoadedTemplates => _icons?.Engine.LoadedIconCount ?? 0;
    internal int ReferenceFiles => _icons?.ReferenceFiles ?? 0;

    /// <summary>
    /// Makes sure the item-id PNG references are in ItemImageData.Icons, moving an older cache
    /// into place, and returns that folder. Missing images throw; nothing is downloaded.
    /// </summary>
    internal static string EnsureReferencesAvailable() => ItemImageData.EnsureAsync(CancellationToken.None, new Progress<string>()).GetAwaiter().GetResult();

    /// <summary>
    /// Reads only the item tooltip near the cursor, keeping the exact OCR crops in the attempts.
    /// Unchanged tooltip pixels are answered from the text cache (TextCacheHits).
    /// </summary>
    internal ItemVisionResult ReadItemCursor(ScreenCapture capture, Point cursor) => Read(capture.Image, capture.Bounds.Size, cursor, true, false, false, false, CancellationToken.None, tooltipOnly: true, diagnosticPixels: true);

    /// <summary>
    /// The window's scan: cursor is capture-local. Mode 0 reads names and images, 1 (hover
    /// tooltip only) names without images, 2 images only; cache keeps the loaded image templates
    /// in memory; detailed keeps the OCR crops; tooltipOnly stops at the full-name tooltip. It
    /// takes no token, so the caller checks cancellation afterwards.
    /// </summary>
    internal ItemVisionResult Read(ScreenCapture capture, Point cursor, Rectangle monitor, bool rotated = true, bool inspection = false, int mode = 0, bool cache = true, IProgress<string>? progress = null, bool detailed = false, bool tooltipOnly = false)
    {
        // The cache flag is written onto the icon engine and stays set after this call.
        if (_icons is { } state) state.Engine.Config.ProcessingConfig.UseCache = cache;
        // Mode maps to flags as names = mode != 2 and icons = mode != 1. So mode 0 enables both, 1
        // enables names only and 2 enables images only. The monitor size, not the capture size,
        // determines scale.
        return Read(capture.Image, monitor.Size, cursor, mode != 2, mode != 1, inspection, rotated, CancellationToken.None, tooltipOnly: tooltipOnly, diagnosticPixels: detailed, progress: progress);
    }
    /// <summary>
    /// Core read path. It runs the tooltip, then the highlighted-cell passes, then the plain grid
    /// caption, then Inspect titles, and returns at the first confirmed identity. Every exit goes
    /// through withAttempts, so the result always lists what was tried.
    /// </summary>
    internal ItemVisionResult Read(Bitmap image, Size monitor, Point cursor, bool names, bool icons, bool inspectionOnly, bool rotatedIcons, CancellationToken token, bool allowInspectionFallback = true, bool tooltipOnly = false, bool diagnosticPixels = false, IProgress<string>? progress = null, bool allowVisibleTooltipFallback = false)
    {
        token.ThrowIfCancellationRequested();
        // Scale derives from the monitor resolution and is clamped to 0.5–3, so a computed 4
        // becomes 3. All pixel sizes below scale with it.
        float scale = Config.Processing.Resolution2Scale(monitor.Width, monitor.Height);
        scale = Math.Clamp(scale, 0.5f, 3f);
        var attempts = new List<ItemVisionAttempt>();
        // Snapshot of _icons. The rest of this call uses this one value even if InitializeIcons
        // replaces the field meanwhile.
        IconState? state = _icons;
        attempts.Add(new("setup", $"Names: {names}; images: {icons}; inspection only: {inspectionOnly}; image index initialized: {IconsReady}; reference files: {ReferenceFiles}; loaded templates: {LoadedTemplates}", Rectangle.Empty));
        List<MarketWord> tooltipWords = [];
        // Bundled tooltip lines used by conflictsWithTooltip. They stay empty when the tooltip
        // stage is skipped.
        IReadOnlyList<TooltipNativeRead> tooltipReads = [];
        if (names && !inspectionOnly)
        {
            // Reads the tooltip beside the cursor. Its words are kept, so later caption checks can
            // be compared against them.
            var (tooltip, words) = MarketScanner.ReadNearItemTooltip(image, cursor, scale, _items, token, _textSession, progress);
            tooltipWords.AddRange(words);
            tooltipReads = TooltipNameRecovery.Bundle(words);
            attempts.Add(new("item tooltip", tooltip.Reason, tooltip.Bounds, tooltip.Item?.Id, null, string.Join(" | ", words.Select(w => w.Text)), words));
            // When diagnostics are requested and the tooltip gave no identity, the exact OCR crops
            // are stored as PNG inside the attempts.
            if (diagnosticPixels && tooltip.Item is null)
            {
                // There are at most two crops. One is an 800×280 box from 400 px left of and 170
                // px above the cursor. The other is the bounds of the first item-tooltip word, if
                // any.
                foreach (Rectangle search in new[] { new Rectangle(cursor.X - 400, cursor.Y - 170, 800, 280) }.Concat(words.Where(w => w.Scope == "item-tooltip").Select(w => w.Bounds).Distinct().Take(1)))
                {
                    // Each box is clipped to the image, and a box lying fully outside it is
                    // skipped.
                    Rectangle crop = Rectangle.Intersect(search, new(0, 0, image.Width, image.Height));
                    if (crop.IsEmpty) continue;
                    using Bitmap sample = image.Clone(crop, PixelFormat.Format32bppArgb);
                    using var stream = new MemoryStream();
                    sample.Save(stream, ImageFormat.Png);
                    // Crops above 262,144 bytes (256 KiB) of PNG are dropped, keeping attempt
                    // payloads bounded.
                    if (stream.Length > 262_144) continue;
                    byte[] png = stream.ToArray();
                    attempts.Add(new("tooltip pixels", "Exact original OCR crop for local replay; no additional screenshot", crop, CropPngBase64: Convert.ToBase64String(png), CropSha256: Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(png))));
                }
            }
            if (tooltip.Item is not null)
                return withAttempts(new(tooltip, "Item tooltip", "", words.Max(w => w.Confidence), scale));
            // In tooltip-only mode the read stops here, unless the visible-tooltip fallback is
            // allowed and the tooltip is readable. DefaultIfEmpty gives a confidence of 0 when
            // there are no words.
            if (tooltipOnly && (!allowVisibleTooltipFallback || !TooltipNameRecovery.HasReadableTooltip(tooltipReads))) return withAttempts(new(tooltip, "Item tooltip", "", words.DefaultIfEmpty().Max(w => w?.Confidence ?? 0), scale));
            if (tooltipOnly) attempts.Add(new("visible tooltip fallback", "Full tooltip is readable but unconfirmed; checking its caption/image in the same captured frame", Rectangle.Empty));
        }
        // The image stage needs templates loaded (state non-null).
        if (icons && !inspectionOnly && state is not null)
        {
            // The engine's scale and rotation settings are overwritten on each call.
            state.Engine.Config.ProcessingConfig.Scale = scale;
            state.Engine.Config.ProcessingConfig.IconConfig.ScanRotatedIcons = rotatedIcons;
            // The search square is 896·scale px, with a floor of 256. Scale 1.5 gives 1344, and
            // the minimum scale of 0.5 gives 448.
            int size = Math.Max(256, (int)(896 * scale));
            // The crop is centered on the cursor, so the click sits at (size/2, size/2) inside it.
            // Parts beyond the capture stay black.
            var search = new Rectangle(cursor.X - size / 2, cursor.Y - size / 2, size, size);
            using Bitmap cropped = new(size, size, PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(cropped)) { graphics.Clear(Color.Black); graphics.DrawImageUnscaled(image, -search.X, -search.Y); }
            // Three passes are made. Passes 0 and 1 use highlighted-cell optimization with two
            // different color ranges. Pass 2 turns it off and uses the full-source template
            // matcher instead of the engine's own icon match.
            foreach (int pass in new[] { 0, 1, 2 })
            {
                state.Engine.Config.ProcessingConfig.InventoryConfig.OptimizeHighlighted = pass != 2;
                state.Engine.Config.ProcessingConfig.InventoryConfig.MinHighlightingColor = pass == 1 ? (0, 0, 75) : (0, 0, 80);
                state.Engine.Config.ProcessingConfig.InventoryConfig.MaxHighlightingColor = pass == 1 ? (255, 24, 110) : (255, 3, 100);
                var icon = state.Engine.NewInventory(cropped).LocateIcon();
                token.ThrowIfCancellationRequested();
                // Without a located icon, the pass only logs, because every later block requires
                // icon to be non-null.
                if (icon is null) attempts.Add(new("highlighted item", "No highlighted item found at the click position", search));
                // A merged grid contour is a container boundary, not an item.
                if (icon is not null && (icon.Size.X > 63 * scale * 7.5 || icon.Size.Y > 63 * scale * 7.5))
                {
                    attempts.Add(new("highlighted item", "Merged container contour rejected", search));
                    continue;
                }
                if (icon is not null)
                {
                    progress?.Report("Reading item caption…");
                    // Seeded with the tooltip words, so the later evidence checks see every text
                    // read from this capture.
                    var combinedWords = new List<MarketWord>(tooltipWords);
                    FullSourceItemMatch? normalMatch = null;
                    double normalScore;
                    IReadOnlyList<ImageCandidate> alternatives;
                    Rectangle itemBounds;
                    ItemQuote? item;
                    if (names)
                    {
                        int inset = Math.Max(1, (int)(63 * scale));
                        // The caption box is the cell shrunk by inset fractions. At scale 1, inset
                        // is 63, giving x+7 and width−15. Passes 0/1 use y+15 and height−31, while
                        // pass 2 uses y+7 and height−15.
                        var title = new Rectangle(search.X + icon.Position.X + inset / 8, search.Y + icon.Position.Y + (pass == 2 ? inset / 8 : inset / 4), Math.Max(1, icon.Size.X - inset / 4), Math.Max(1, icon.Size.Y - (pass == 2 ? inset / 4 : inset / 2)));
                        var (cellTitle, words) = MarketScanner.ReadLocatedItemTitle(image, title, scale, _items, token, _textSession);
                        combinedWords.AddRange(words);
                        attempts.Add(new("located item title", cellTitle.Reason, title, cellTitle.Item?.Id, null, string.Join(" | ", words.Select(w => w.Text)), words));
                        // A caption identity wins unless the tooltip contradicts it. A
                        // contradicted caption is logged and the pass goes on to image evidence.
                        if (cellTitle.Item is not null && !conflictsWithTooltip(cellTitle.Item)) return withAttempts(new(cellTitle with { Bounds = title }, "Item grid + title", string.Join(" | ", words.Select(w => w.Text)), words.Max(w => w.Confidence), scale));
                        if (cellTitle.Item is not null) attempts.Add(new("tooltip conflict", "Native tooltip conflicts with the located caption", title, cellTitle.Item.Id));
                    }
                    // Pass 2 identifies the item with the full-source matcher over the cell
                    // interior. If that gives no match, the pass is abandoned.
                    if (pass == 2)
                    {
                        int inset = Math.Max(1, (int)(63 * scale));
                        var normalBounds = new Rectangle(search.X + icon.Position.X + inset / 8, search.Y + icon.Position.Y + inset / 8, Math.Max(1, icon.Size.X - inset / 4), Math.Max(1, icon.Size.Y - inset / 4));
                        var fullMatch = state.Normal.Match(image, normalBounds, cursor, scale, rotatedIcons, token);
                        if (fullMatch is null) { attempts.Add(new("normal image", "No full-source alpha template available", normalBounds)); continue; }
                        normalMatch = fullMatch;
                        normalScore = fullMatch.Score;
                        alternatives = fullMatch.Candidates;
                        itemBounds = fullMatch.Bounds;
                        item = _items.FirstOrDefault(i => i.Id == fullMatch.Id);
                    }
                    else
                    {
                        // Passes 0 and 1 take the score and candidates from the engine's icon
                        // match.
                        normalScore = icon.DetectionConfidence;
                        alternatives = icon.ImageCandidates;
                        item = _items.FirstOrDefault(i => i.Id == icon.Item?.Id);
                        // The item offset and size are applied only when the returned id maps to a
                        // known quote. Otherwise the whole located cell is used.
                        Vector2 itemPosition = item is null ? icon.Position : icon.Position + icon.ItemPosition;
                        Vector2 itemSize = item is null ? icon.Size : icon.ItemSize;
                        itemBounds = new(search.X + itemPosition.X, search.Y + itemPosition.Y, itemSize.X, itemSize.Y);
                    }
                    // Margin is the lead of the best candidate over the second. Scores .98 and .93
                    // give .05, and fewer than two candidates give 0.
                    double normalMargin = alternatives.Count > 1 ? alternatives[0].Score - alternatives[1].Score : 0;
                    // A match that does not contain the clicked point is logged and not accepted,
                    // and the pass moves on.
                    if (!itemBounds.Contains(cursor))
                        attempts.Add(new("image bounds", "Matched item does not contain the clicked point", itemBounds, item?.Id, normalScore));
                    else
                    {
                        // Records why the image alone may not suffice: no identity, a score under
                        // .97, or an id that shares its template bytes.
                        attempts.Add(new("image match", item is null ? "No image identity returned" : normalScore < .97 ? "Image score below image-only threshold" : state.Duplicates.Contains(item.Id) ? "Image shared by several identities" : "Image candidate available", itemBounds, item?.Id, normalScore, Margin: normalMargin, Candidates: alternatives));
                        if (names)
                        {
                            // Re-reads the caption over the matched item's bounds, which can
                            // differ from the cell-derived title box above.
                            var (nativeItem, nativeWords) = MarketScanner.ReadLocatedItemTitle(image, itemBounds, scale, _items, token, _textSession);
                            combinedWords.AddRange(nativeWords);
                            attempts.Add(new("item title", nativeItem.Reason, itemBounds, nativeItem.Item?.Id, null, string.Join(" | ", nativeWords.Select(w => w.Text)), nativeWords));
                            // Confidence counts only words at .85 or higher, and is 0 if there are
                            // none.
                            if (nativeItem.Item is not null && !conflictsWithTooltip(nativeItem.Item)) return withAttempts(new(nativeItem with { Bounds = itemBounds }, "Item image + title", string.Join(" | ", nativeWords.Select(w => w.Text)), nativeWords.Where(w => w.Confidence >= .85).DefaultIfEmpty().Max(w => w?.Confidence ?? 0), scale, item?.Id, normalScore));
                        }
                        // Image-plus-text evidence is tried only for ids whose template is not
                        // shared.
                        if (names && item is not null && !state.Duplicates.Contains(item.Id))
                        {
                            // Combines the tooltip and caption words with the image score and
                            // margin.
                            var identity = ItemRecognition.MatchImageEvidence(combinedWords, _items, item, normalScore, normalMargin);
                            attempts.Add(new("image + native name", identity.Reason, itemBounds, item.Id, normalScore, Margin: normalMargin));
                            if (identity.Item is not null && !conflictsWithTooltip(identity.Item)) return withAttempts(new(identity with { Bounds = itemBounds }, "Item image + native name", "", normalScore, scale, item.Id, normalScore));
                            // At least two exact native labels in the same capture are required
                            // before tying a shared template to either identity.
                            if (normalMatch?.CompleteNameAlternatives is true &&
                                normalMatch.NameCandidates is { Count: > 1 } sharedNameAlternatives)
                            {
                                // Words count as exact only when they are confident, equal the
                                // normalized short name, and carry an input identity.
                                string key = ItemRecognition.Normalize(item.ShortName);
                                var exact = combinedWords.Where(w => w.Confidence >= .85 && ItemRecognition.Normalize(w.Text) == key && !string.IsNullOrWhiteSpace(w.InputIdentity)).ToArray();
                                // Two exact readings from different inputs with overlapping bounds
                                // are needed before shared-template evidence is scored.
                                bool nativeOverlap = exact.Any(a => exact.Any(b => a.InputIdentity != b.InputIdentity && a.Bounds.IntersectsWith(b.Bounds)));
                                // Uses the name-candidate margin rather than the image margin.
                                double nameMargin = normalMatch.NameCandidates[0].Score - normalMatch.NameCandidates[1].Score;
                                var shared = nativeOverlap ? ItemRecognition.MatchImageEvidence(combinedWords, _items, item, normalScore, nameMargin) : new(null, "Two exact native labels required", Rectangle.Empty);
                                attempts.Add(new("image + shared native label", shared.Reason, itemBounds, item.Id, normalScore, Candidates: normalMatch.NameCandidates, Margin: nameMargin));
                                if (shared.Item is not null && !conflictsWithTooltip(shared.Item)) return withAttempts(new(shared with { Bounds = itemBounds }, "Item image + native name", "", normalScore, scale, item.Id, normalScore));
                            }
                        }
                        // Image identity is vetoed if the tooltip conflicts with it, or if any
                        // word at .85 or higher extends or names a different item.
                        bool conflictingNativeText = item is not null && (conflictsWithTooltip(item) || combinedWords.Any(w => w.Confidence >= .85 && conflictsWithImage(w, item)));
                        if (conflictingNativeText) attempts.Add(new("image veto", "Confident native text conflicts with the image identity", itemBounds, item?.Id, normalScore));
                        // Image-only acceptance is stricter on pass 2, which needs score ≥ .97 and
                        // margin ≥ .04. Passes 0/1 need score ≥ .97, or ≥ .9 with margin ≥ .04. So
                        // .93 with a .05 margin passes on pass 0 but fails on pass 2, and
                        // duplicates never pass.
                        if (item is not null && !conflictingNativeText && (pass == 2 ? normalScore >= .97 && normalMargin >= .04 : normalScore >= .97 || normalScore >= .9 && normalMargin >= .04) && !state.Duplicates.Contains(item.Id)) return withAttempts(new(new(item, "Full-resolution item image recognition", itemBounds), "Item image", "", normalScore, scale, item.Id, normalScore));
                    }
                }
            }
        }
        if (names && !inspectionOnly)
        {
            // This caption-only grid read runs only when the image stage could not run (images off
            // or not initialized).
            if (!icons || state is null)
            {
                _normalGeometry.Config.ProcessingConfig.Scale = scale;
                int size = Math.Max(256, (int)(896 * scale));
                int left = cursor.X - size / 2, top = cursor.Y - size / 2;
                using Bitmap cropped = new(size, size, PixelFormat.Format32bppArgb);
                using (var graphics = Graphics.FromImage(cropped)) { graphics.Clear(Color.Black); graphics.DrawImageUnscaled(image, -left, -top); }
                var normalIcon = _normalGeometry.NewInventory(cropped).LocateIcon();
                if (normalIcon is null) attempts.Add(new("inventory grid", "No inventory cell found at the click position", new(left, top, size, size)));
                if (normalIcon is not null)
                {
                    progress?.Report("Reading item caption…");
                    // At scale 1 these are 63/8 = 7 and 63/4 = 15, matching the pass 2 caption box
                    // above.
                    int inset = (int)(63 * scale) / 8, loss = (int)(63 * scale) / 4;
                    var title = new Rectangle(left + normalIcon.Position.X + inset, top + normalIcon.Position.Y + inset, Math.Max(1, normalIcon.Size.X - loss), Math.Max(1, normalIcon.Size.Y - loss));
                    var (grid, words) = MarketScanner.ReadLocatedItemTitle(image, title, scale, _items, token, _textSession);
                    attempts.Add(new("grid title", grid.Reason, title, grid.Item?.Id, null, string.Join(" | ", words.Select(w => w.Text)), words));
                    // Confidence again counts only words at .85 or higher.
                    if (grid.Item is not null && !conflictsWithTooltip(grid.Item)) return withAttempts(new(grid with { Bounds = title }, "Item grid + title", string.Join(" | ", words.Select(w => w.Text)), words.Where(w => w.Confidence >= .85).DefaultIfEmpty().Max(w => w?.Confidence ?? 0), scale));
                }
            }
        }
        // The Inspect fallback runs whenever names are on and the fallback is allowed,
        // inspectionOnly included.
        if (names && allowInspectionFallback)
        {
            _names.Config.ProcessingConfig.Scale = scale;
            var inspections = _names.NewMultiInspection(image).Inspections;
            attempts.Add(new("inspection detection", $"Found {inspections.Count} title markers", Rectangle.Empty));
            if (inspections.Count > 0) progress?.Report("Reading Inspect title…");
            var inspectionMatches = new List<ItemVisionResult>();
            foreach (var inspection in inspections)
            {
                token.ThrowIfCancellationRequested();
                // Only inspections that carry a title marker are read.
                if (!inspection.ContainsMarker) continue;
                RatStash.Item? identity = inspection.Item;
                string read = inspection.Title;
                // First tries the fast native OCR over the title box. A confirmed result is
                // collected, and the loop moves to the next inspection.
                var (fastTitle, words) = MarketScanner.ReadItemTextRegions(image, [inspection.TitleBounds], _items, true, token, _textSession);
                attempts.Add(new("inspection native title", fastTitle.Reason, inspection.TitleBounds, fastTitle.Item?.Id, null, string.Join(" | ", words.Select(w => w.Text)), words));
                if (fastTitle.Item is not null && !conflictsWithTooltip(fastTitle.Item)) { inspectionMatches.Add(new(fastTitle, "Inspection name", read, words.DefaultIfEmpty().Max(w => w?.Confidence ?? 0), scale)); continue; }
                var item = _items.FirstOrDefault(i => i.Id == identity?.Id);
                // An engine identity that contradicts the tooltip is discarded for this window.
                if (item is not null && conflictsWithTooltip(item)) { attempts.Add(new("tooltip conflict", "Native tooltip conflicts with the Inspect window", inspection.TitleBounds, item.Id)); continue; }
                var markerPosition = inspection.MarkerPosition;
                // The box runs from the marker, up to 600 px wide but clipped at the image's right
                // edge, and 24·scale px tall with a minimum of 1.
                Rectangle bounds = new(markerPosition.X, markerPosition.Y, Math.Min(image.Width - markerPosition.X, 600), Math.Max(1, (int)(24 * scale)));
                if (item is null) { attempts.Add(new("inspection title", "No canonical identity returned", bounds, null, null, read)); continue; }
                // '@' is read as '0' before normalizing, and the engine's title is compared with
                // the quote's full name.
                string normalizedRead = ItemRecognition.Normalize(read.Replace('@', '0')), normalizedName = ItemRecognition.Normalize(item.Name);
                double similarity = Similarity(normalizedRead, normalizedName);
                // Normalized titles under 5 characters, or under .8 similarity, are rejected.
                if (normalizedRead.Length < 5 || similarity < .8) { attempts.Add(new("inspection title", "Title too short or similarity below threshold", bounds, item.Id, similarity, read)); continue; }
                // The title must lead every other item's name by at least .04. A match at .90
                // against a runner-up at .88 is rejected.
                double runnerUp = _items.Where(i => i.Id != item.Id).Select(i => Similarity(normalizedRead, ItemRecognition.Normalize(i.Name))).DefaultIfEmpty().Max();
                if (similarity - runnerUp < .04) { attempts.Add(new("inspection title", "Several names have similar scores", bounds, item.Id, similarity, read)); continue; }
                attempts.Add(new("inspection title", "Unique title confirmed", bounds, item.Id, similarity, read));
                inspectionMatches.Add(new(new(item, "Inspection title recognition", new(markerPosition.X, markerPosition.Y, Math.Min(image.Width - markerPosition.X, 600), Math.Max(1, (int)(24 * scale)))), "Inspection title", read, similarity, scale));
            }
            // Keeps the first match per item id.
            var distinct = inspectionMatches.GroupBy(m => m.Match.Item.Id).Select(g => g.First()).ToArray();
            // One identity may receive several OCR spellings or one title plus a type marker.
            // Several distinct identities remain ambiguous.
            if (distinct.Length == 1) return withAttempts(distinct[0]);
            // Two or more distinct identities give a null item with guidance, not a guess.
            if (distinct.Length > 1) return withAttempts(new(new(null, "Several inspection windows are visible; close the others or click the item icon.", Rectangle.Empty), "Inspection title", "", 0, scale));
        }
        // The message depends on whether any attempt produced OCR readings or raw text.
        string reason = attempts.Any(a => a.Readings?.Count > 0 || !string.IsNullOrEmpty(a.RawText))
            ? "The item title was found but could not be confirmed. Save scan details so this can be checked."
            : "No item cell or Inspect title was found in the captured screen. Save scan details so this can be checked.";
        // Overrides the message when only images were requested and templates are not yet loaded.
        if (icons && !IconsReady && !names) reason = "Item images are still preparing. Choose Names + icons or wait for image setup.";
        return withAttempts(new(new(null, reason, Rectangle.Empty), "Item recognition", "", 0, scale));

        // Copies the attempt list at return time. RawTitle falls back to the raw texts of all
        // attempts joined with " | ".
        ItemVisionResult withAttempts(ItemVisionResult result) => result with
        {
            Attempts = attempts.ToArray(),
            RawTitle = result.RawTitle.Length > 0 ? result.RawTitle : string.Join(" | ", attempts.Where(a => !string.IsNullOrWhiteSpace(a.RawText)).Select(a => a.RawText))
        };

        // Only tooltip lines that are readable, or are confident (≥ .85) full names or numbered
        // labels, are checked. The item conflicts if either the word-extension check or the
        // full-tooltip check flags it.
        bool conflictsWithTooltip(ItemQuote item)
        {
            var words = tooltipReads.Where(r =>
            {
                string n = ItemRecognition.Normalize(r.Line.Text);
                return TooltipNameRecovery.HasReadableTooltip([r]) || r.Line.Confidence >= .85 && _itemNames.IsFullNameOrNumberedLabel(n);
            }).ToArray();
            return TooltipNameRecovery.HasWordExtensionConflict(item, words) || FullTooltipRecognition.HasConflict(item, words, _items);
        }
    }

    /// <summary>
    /// Normalized Levenshtein similarity: 1 − edit distance / longer length. For "kitten" and
    /// "sitting", distance 3 over length 7 gives about .571. Either string empty returns 0.
    /// </summary>
    internal static double Similarity(string a, string b)
    {
        if (a.Length == 0 || b.Length == 0) return 0;
        // Two rolling rows keep memory at O(b.Length). The first row is the distance from an empty
        // prefix, 0..b.Length.
        int[] previous = Enumerable.Range(0, b.Length + 1).ToArray(), current = new int[b.Length + 1];
        for (int i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            for (int j = 1; j <= b.Length; j++)
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            (previous, current) = (current, previous);
        }
        // After the final swap, previous holds the last row, so its last cell is the full
        // distance.
        return 1 - previous[^1] / (double)Math.Max(a.Length, b.Length);
    }

    /// <summary>
    /// A word conflicts with the image identity in two cases. It may extend the short name, for
    /// example normalized "ak74" against short name "ak". Or it may exactly equal another item's
    /// name or short name while matching neither of this item's names.
    /// </summary>
    bool conflictsWithImage(MarketWord w, ItemQuote item)
    {
        string text = ItemRecognition.Normalize(w.Text);
        string shortName = ItemRecognition.Normalize(item.ShortName);
        return text.StartsWith(shortName, StringComparison.Ordinal) && text.Length > shortName.Length ||
            text != shortName && text != ItemRecognition.Normalize(item.Name) && _items.Any(other => other.Id != item.Id && (text == ItemRecognition.Normalize(other.Name) || text == ItemRecognition.Normalize(other.ShortName)));
    }
    /// <summary>
    /// Image-matching state created together by InitializeIcons: the engine, the ids with shared
    /// template bytes, the reference-file count, and the full-source matcher used on pass 2.
    /// </summary>
    sealed record IconState(VisionEngine Engine, HashSet<string> Duplicates, int ReferenceFiles, FullSourceItemMatcher Normal);
}
