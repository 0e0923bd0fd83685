/*
 * Reads trader names and restock timers from a screenshot of a trader screen. A first OCR pass
 * over the top 45% keeps the words that match a known trader name, one per trader. Each name's
 * area and its timer regions are then re-read with one Tesseract engine over several scales,
 * binarizations and segmentation modes, and every result is appended to the shared word list.
 * TraderScreenSync turns the combined list into countdowns and states; with diagnosticPixels,
 * timer crops are also returned as base64 PNG with a SHA-256 hash.
 */
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using StashLens.Recognition;
using Tesseract;
using ImageFormat = System.Drawing.Imaging.ImageFormat;

namespace StashLens.Services;

internal static class TraderScreenReader
{
    internal static TraderScreenRead Read(Bitmap bitmap, DateTimeOffset capturedAt, CancellationToken token, bool diagnosticPixels = false)
    {
        // A 1080-pixel-high bitmap gives a 486-row header; Math.Max keeps at least one row for
        // very small images.
        var header = new Rectangle(0, 0, bitmap.Width, Math.Max(1, (int)Math.Ceiling(bitmap.Height * .45)));
        using var headerBitmap = bitmap.Clone(header, PixelFormat.Format24bppRgb);
        // Materialized as a list because Recover appends its reads to it.
        var words = new MarketScanner().Read(BitmapPixels.Read(headerBitmap), token, null, null, .8).ToList();
        // Keeps words with confidence of at least .5 whose normalized text equals a trader name,
        // then the most confident word per name.
        var names = words.Where(w => w.Confidence >= .5 && TraderWatch.Traders.Any(t => TraderScreenSync.NormalizeName(t.Name) == TraderScreenSync.NormalizeName(w.Text))).GroupBy(w => TraderScreenSync.NormalizeName(w.Text)).Select(g => g.OrderByDescending(w => w.Confidence).First()).ToArray();
        var crops = new List<TraderOcrCrop>();
        // One engine serves every crop; Recover resets the character whitelist before each crop.
        using var engine = new TesseractEngine(Path.Combine(AppContext.BaseDirectory, "tessdata", "market"), "eng", EngineMode.Default);
        foreach (var name in names)
        {
            token.ThrowIfCancellationRequested();
            int h = Math.Max(9, name.Bounds.Height);
            // Pads 4 px left and right and 2 px above and below: a 40×7 word at (100,20) gets
            // height 9 and area (96,18,48,13).
            var nameArea = new Rectangle(name.Bounds.Left - 4, name.Bounds.Top - 2, name.Bounds.Width + 8, h + 4);
            var tradingTimers = TraderScreenSync.TimerRegions(name, words, names);
            Recover(nameArea, false);
            foreach (var timer in tradingTimers) Recover(timer, true);
        }
        // Recognition and states are read from the word list including every recovered entry;
        // crops stays empty unless diagnostics were requested.
        return new TraderScreenRead(TraderScreenSync.Recognize(words, capturedAt), words, TraderScreenSync.ReadStates(words), crops);

        void Recover(Rectangle proposed, bool clock)
        {
            // Clipping to the header keeps Clone inside the bitmap; crops thinner than 2 px are
            // skipped.
            var area = Rectangle.Intersect(proposed, header);
            if (area.Width < 2 || area.Height < 2) return;
            using var crop = bitmap.Clone(area, PixelFormat.Format24bppRgb);
            // Clock crops are kept once per bounds and only if the PNG is at most 131072 bytes.
            if (clock && diagnosticPixels && crops.All(k => k.Bounds != area)) using (var diagnostic = new MemoryStream()) { crop.Save(diagnostic, ImageFormat.Png); if (diagnostic.Length <= 131072) { var diagnosticBytes = diagnostic.ToArray(); crops.Add(new(area, Convert.ToBase64String(diagnosticBytes), Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(diagnosticBytes)))); } }
            var source = BitmapPixels.Read(crop);
            engine.SetVariable("tessedit_char_whitelist", clock ? "0123456789:" : "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz ");
            // Clocks get 12 attempts and names 4.
            for (int attempt = 0; attempt < (clock ? 12 : 4); attempt++)
            {
                token.ThrowIfCancellationRequested();
                // Attempts 0, 1, 8 and 9 use scale 3; 4, 5, 10 and 11 use scale 6; 2, 3, 6 and 7
                // use scale 4.
                int scale = attempt < 2 || attempt is >= 8 and < 10 ? 3 : attempt is >= 4 and < 6 or >= 10 and < 12 ? 6 : 4;
                var prepared = source.Resize(source.Width * scale, source.Height * scale);
                var rgb = new byte[prepared.Rgb.Length];
                for (int py = 0; py < prepared.Height; py++) for (int px = 0; px < prepared.Width; px++)
                {
                    int luma = prepared.Luma(px, py);
                    // Even attempts invert brightness; odd ones threshold at 130, so luma 200
                    // becomes 55 on an even attempt and 0 on an odd one.
                    byte value = (byte)(attempt % 2 == 0 ? 255 - luma : luma >= 130 ? 0 : 255);
                    int o = (py * prepared.Width + px) * 3; rgb[o] = rgb[o + 1] = rgb[o + 2] = value;
                }
                // Clock images get a 16 px white border on each side; name images get none.
                int pad = clock ? 16 : 0, paddedWidth = prepared.Width + pad * 2, paddedHeight = prepared.Height + pad * 2;
                var padded = Enumerable.Repeat((byte)255, paddedWidth * paddedHeight * 3).ToArray();
                for (int py = 0; py < prepared.Height; py++) Array.Copy(rgb, py * prepared.Width * 3, padded, ((py + pad) * paddedWidth + pad) * 3, prepared.Width * 3);
                var pgm = new PixelImage(paddedWidth, paddedHeight, padded).Pgm();
                // For clocks, attempts 2, 3 and 8 to 11 use SingleWord and 6 and 7 use RawLine;
                // all name attempts use SingleLine.
                var mode = clock && (attempt is 2 or 3 || attempt >= 8) ? PageSegMode.SingleWord : clock && attempt >= 6 ? PageSegMode.RawLine : PageSegMode.SingleLine;
                // Clock images come from ClockTextPixels.Prepare at the same scale, with odd
                // attempts passing true.
                if (clock) pgm = ClockTextPixels.Prepare(source, scale, attempt % 2 == 1).Pgm();
                // Tags each read with a hash of the exact image plus the mode, so identical inputs
                // carry the same identity.
                string identity = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(pgm)) + ":" + (int)mode;
                using var pix = Pix.LoadFromMemory(pgm);
                using var page = engine.Process(pix, mode);
                var confidences = new List<double>(); string observed = "";
                if (clock) using (var characters = page.GetIterator())
                {
                    characters.Begin();
                    do
                    {
                        var value = (characters.GetText(PageIteratorLevel.Symbol) ?? "").Trim(); observed += value;
                        // Collects confidences only for single-digit symbols; observed keeps every
                        // symbol's text.
                        if (value.Length == 1 && char.IsDigit(value[0])) confidences.Add(characters.GetConfidence(PageIteratorLevel.Symbol) / 100.0);
                    }
                    while (characters.Next(PageIteratorLevel.Symbol));
                }
                using var it = page.GetIterator(); it.Begin();
                do
                {
                    var text = it.GetText(PageIteratorLevel.TextLine);
                    if (string.IsNullOrWhiteSpace(text) || !it.TryGetBoundingBox(PageIteratorLevel.TextLine, out var r)) continue;
                    // Maps the box back to screen pixels, rounding the right and bottom edges up:
                    // with scale 4 and pad 16, X1 56 gives Left+10 and X2 100 gives Left+21.
                    var proposedBounds = Rectangle.FromLTRB(area.Left + (r.X1 - pad) / scale, area.Top + (r.Y1 - pad) / scale, area.Left + (r.X2 - pad + scale - 1) / scale, area.Top + (r.Y2 - pad + scale - 1) / scale);
                    words.Add(new(proposedBounds, text.Trim(), it.GetConfidence(PageIteratorLevel.TextLine) / 100.0, identity, clock ? "trader-clock" : "trader-sync", null));
                    // With exactly six digit symbols whose digits match the line's digits, adds a
                    // glyph-based entry: confidences of five at .9 and one at .4 give min(.817,
                    // .6) = .6.
                    if (clock && confidences.Count == 6 && new string(observed.Where(char.IsDigit).ToArray()) == new string(text.Where(char.IsDigit).ToArray())) words.Add(new(proposedBounds, text.Trim(), Math.Min(confidences.Average(), confidences.Min() + .2), identity, "trader-clock-glyphs", null));
                }
                while (it.Next(PageIteratorLevel.TextLine));
            }
        }
    }
}
