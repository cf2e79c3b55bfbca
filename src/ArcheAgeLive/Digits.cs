/*
 * Finds gold and white damage numbers in a screenshot and reads them with Tesseract OCR, lazily
 * yielding one Reading per accepted cell. Pixels are copied once into a pooled buffer; then, per
 * colour, a mask of matching pixels is split into 8-connected components, plausible digit
 * components are grouped into lines, and each line becomes a packed bit shape. The shape is looked
 * up in a small shared cache keyed by size, hash and NativeRetry, and only on a miss is it
 * rendered and sent through several OCR passes. OcrCalls and CacheHits count work for the latest
 * enumeration, and the cache persists across calls.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Tesseract;

/// <summary>
/// Cache and CacheOrder are static and not synchronised, so they are shared by every call and every
/// engine.
/// </summary>
static class Digits
{
    public static bool Debug { get; set; }
    public static bool NativeRetry { get; set; } = true;
    public static int OcrCalls { get; private set; }
    public static int CacheHits { get; private set; }
    public static bool CacheEnabled { get; set; } = true;
    public static bool SeparateLines { get; set; } = true;
    /// <summary>
    /// Maps (width, height, shape hash, NativeRetry) to a stored result; NativeRetry is part of the
    /// key because it changes which retry passes run and so what a shape can read as.
    /// </summary>
    static readonly Dictionary<(int, int, ulong, bool), CachedGlyph> Cache = new();
    static readonly Queue<(int, int, ulong, bool)> CacheOrder = new();
    public static bool FastConfident { get; set; } = true;
    /// <summary>
    /// A null Value records a shape that produced no usable reading, so later hits skip it without
    /// running OCR.
    /// </summary>
    sealed record CachedGlyph(byte[] Shape, int? Value, float Confidence);

    public record Reading(int Value, float Confidence, string Color, Rectangle Box);

    /// <summary>
    /// As an iterator, nothing here runs until enumeration starts, and the pooled buffers are
    /// returned only when enumeration ends or the enumerator is disposed.
    /// </summary>
    public static IEnumerable<Reading> Read(Bitmap image, TesseractEngine engine)
    {
        OcrCalls = CacheHits = 0;

        // Images in any other pixel format are redrawn into a 32bpp ARGB copy so every pixel is
        // four bytes in blue, green, red, alpha order.
        using var source = image.PixelFormat == PixelFormat.Format32bppArgb ? null
            : new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
        if (source != null)
            using (var graphics = Graphics.FromImage(source))
                graphics.DrawImageUnscaled(image, 0, 0);
        var readable = source ?? image;
        var pixelCount = image.Width * image.Height;
        var data = readable.LockBits(
            new Rectangle(Point.Empty, readable.Size),
            ImageLockMode.ReadOnly,
            PixelFormat.Format32bppArgb);
        // Stride can include row padding, so offsets below are y * Stride + x * 4 rather than a
        // plain pixel index.
        var length = data.Stride * data.Height;
        var bytes = ArrayPool<byte>.Shared.Rent(length);
        try
        {
            // The pixels are copied out so the bitmap can be unlocked at once; only Stride is read
            // from data afterwards.
            try { Marshal.Copy(data.Scan0, bytes, 0, length); }
            finally { readable.UnlockBits(data); }

            // Gold is processed before white, so gold readings are yielded first.
            foreach (var color in new[] { "gold", "white" })
            {
                var (w, h) = (image.Width, image.Height);
                // Rented arrays can be longer than pixelCount; mask needs no clearing because
                // every index below pixelCount is written, but visited and clean must be cleared.
                var mask = ArrayPool<bool>.Shared.Rent(pixelCount);
                var visited = ArrayPool<bool>.Shared.Rent(pixelCount);
                var clean = ArrayPool<bool>.Shared.Rent(pixelCount);
                try
                {
                    Array.Clear(visited, 0, pixelCount);
                    Array.Clear(clean, 0, pixelCount);
                    // Example: gold accepts (B,G,R) = (20,150,200) since red-blue is 180,
                    // green-blue is 130 and 200 is below 150 * 1.65 = 247.5; white accepts
                    // (200,210,220) because all channels are bright and their spread is 20, under
                    // 55.
                    var colorDetector = color == "gold"
                        ? (Func<byte, byte, byte, bool>)((blue, green, red) =>
                            red > 110 && green > 100 &&
                            red - blue > 60 && green - blue > 55 &&
                            red < green * 1.65)
                        : (blue, green, red) => red > 145 && green > 140 &&
                            blue > 125 &&
                            Math.Max(red, Math.Max(green, blue)) -
                                Math.Min(red, Math.Min(green, blue)) < 55;
                    for (var y = 0; y < h; y++)
                    for (var x = 0; x < w; x++)
                    {
                        var offset = y * data.Stride + x * 4;
                        var blue = bytes[offset];
                        var green = bytes[offset + 1];
                        var red = bytes[offset + 2];
                        mask[y * w + x] = colorDetector(blue, green, red);
                    }

                    // Contacts on a gradient are not enough by themselves.
                    // Only exact damage colors that belong to an accepted
                    // digit component survive; metallic gradients are much
                    // larger or denser, so OCR never receives them.
                    var components = new List<Rectangle>();
                    var queue = new Queue<int>();
                    var pixels = new List<int>();
                    // Breadth-first flood fill over the 8 neighbours, marking pixels visited when
                    // enqueued so none is queued twice, while tracking the bounding box and pixel
                    // count.
                    for (var start = 0; start < pixelCount; start++)
                    {
                        if (!mask[start] || visited[start]) continue;
                        queue.Enqueue(start); visited[start] = true;
                        var (left, right, top, bottom, count) =
                            (w, 0, h, 0, 0);
                        pixels.Clear();
                        while (queue.Count > 0)
                        {
                            var point = queue.Dequeue();
                            var (x, y) = (point % w, point / w);
                            pixels.Add(point);
                            left = Math.Min(left, x); right = Math.Max(right, x);
                            top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                            count++;
                            for (var dy = -1; dy <= 1; dy++)
                            for (var dx = -1; dx <= 1; dx++)
                            {
                                var (nx, ny) = (x + dx, y + dy);
                                if (nx < 0 || nx >= w || ny < 0 || ny >= h)
                                    continue;
                                var next = ny * w + nx;
                                if (!mask[next] || visited[next]) continue;
                                visited[next] = true;
                                queue.Enqueue(next);
                            }
                        }
                        var box = Rectangle.FromLTRB(
                            left, top, right + 1, bottom + 1);
                        // Keeps components 10 to 55 pixels tall, 2 to 160 wide, with at least 10
                        // pixels; a 20x30 box holding 540 or more of its 600 pixels is too solid
                        // and is rejected.
                        if (box.Height is < 10 or > 55 ||
                            box.Width is < 2 or > 160 ||
                            count < 10 ||
                            count >= box.Width * box.Height * 0.9) continue;
                        components.Add(box);
                        // Only pixels of accepted components are marked clean, so the shape built
                        // later contains no rejected blobs even where they overlap the cell.
                        foreach (var pixel in pixels) clean[pixel] = true;
                    }

                    if (Debug)
                        Console.Error.WriteLine($"{color} components=" +
                            JsonSerializer.Serialize(components.Select(
                                b => new { b.X, b.Y, b.Width, b.Height })));

                    // A multi-digit number normally creates one component
                    // per digit; neighbouring components on a shared line
                    // are merged into one group.
                    var groups = new List<Rectangle>();
                    // Components are taken left to right and each joins the first group it fits;
                    // for heights 30 and 28 the horizontal gap may be at most 19.5 and the
                    // vertical overlap must be at least 15.4.
                    foreach (var part in components.OrderBy(x => x.Left))
                    {
                        var index = groups.FindIndex(box =>
                            part.Left - box.Right <= Math.Max(box.Height, part.Height) * .65 &&
                            part.Right >= box.Left &&
                            Math.Min(box.Bottom, part.Bottom) - Math.Max(box.Top, part.Top) >=
                                Math.Min(box.Height, part.Height) * .55);
                        if (index < 0) groups.Add(part);
                        else groups[index] = Rectangle.Union(groups[index], part);
                    }
                    // Only drop an enormous or tiny artifact that cannot
                    // resemble a normal damage line.
                    foreach (var (box, parts) in groups
                        .Where(b => b.Width <= 180 && b.Width >= 5)
                        .SelectMany(group => DamageLines.Split(group,
                            components.Where(p => group.Contains(p)).ToArray(),
                            SeparateLines)))
                    {
                        // A lone component narrower than 1.05 times its height is skipped; for
                        // example a 20x24 cell needs a width of at least 25.2 to pass.
                        if (parts.Length < 2 && box.Width < box.Height * 1.05)
                            continue;

                        // Small white cells sitting above a long coloured
                        // edge or a dark run belong to a tooltip, not to
                        // a damage number.
                        if (color == "white" && box.Height <= 18 &&
                            box.Width <= 32)
                        {
                            var tooltip = false;
                            var xCenter = box.Left + box.Width / 2;
                            // Scans rows from 4 to 29 pixels below the cell, up to 65 pixels
                            // either side of its centre, clamped to the image; 24 consecutive
                            // bluish pixels or 40 consecutive dark ones mark a tooltip.
                            for (var y = box.Bottom + 4;
                                    y < Math.Min(h, box.Bottom + 30) &&
                                    !tooltip; y++)
                            {
                                var blueRun = 0; var darkRun = 0;
                                for (var x = Math.Max(0, xCenter - 65);
                                        x < Math.Min(w, xCenter + 65); x++)
                                {
                                    var offset = y * data.Stride + x * 4;
                                    var blue = bytes[offset];
                                    var green = bytes[offset + 1];
                                    var red = bytes[offset + 2];
                                    blueRun = blue > 65 &&
                                        blue > green * 1.5 &&
                                        blue > red * 1.3 ? blueRun + 1 : 0;
                                    darkRun = blue < 65 && green < 65 &&
                                        red < 65 ? darkRun + 1 : 0;
                                    if (blueRun >= 24 || darkRun >= 40)
                                    {
                                        tooltip = true; break;
                                    }
                                }
                            }
                            if (tooltip) continue;
                        }
                        var content = box;
                        // With three or more parts, trim the cell to the
                        // median top and bottom of its digits.
                        if (parts.Length >= 3)
                        {
                            var tops = parts.Select(p => p.Top)
                                .Order().ToArray();
                            var bottoms = parts.Select(p => p.Bottom)
                                .Order().ToArray();
                            // Takes the lower median; with tops 2,10,11 and bottoms 30,31,32 the
                            // span is 10..31, height 21, and a 30-pixel cell exceeds 26.25 so it
                            // is trimmed.
                            var (top, bottom) = (tops[(tops.Length - 1) / 2],
                                bottoms[(bottoms.Length - 1) / 2]);
                            if (bottom - top >= 10 && box.Height > (bottom - top) * 1.25)
                                content = Rectangle.FromLTRB(
                                    box.Left, top, box.Right, bottom);
                        }
                        // Packs the mask row by row, least significant bit first, into
                        // ceil(width*height/8) bytes; a 13x20 cell needs 260 bits, so 33 bytes.
                        var shape = new byte[(content.Width * content.Height + 7) / 8];
                        var index = 0;
                        for (var y = content.Top; y < content.Bottom; y++)
                        for (var x = content.Left; x < content.Right; x++, index++)
                            if (Mask(x, y)) shape[index >> 3] |= (byte)(1 << (index & 7));
                        // 64-bit FNV-1a over the packed bytes; the hash only narrows the lookup
                        // and the full shape is still compared on a hit.
                        ulong hash = 14695981039346656037;
                        foreach (var value in shape) hash = (hash ^ value) * 1099511628211;
                        var key = (content.Width, content.Height, hash,
                                   NativeRetry);
                        // A pixel counts only if it is clean for this colour and lies inside one
                        // of the cell's parts, so pixels between parts are excluded.
                        bool Mask(int x, int y) =>
                            clean[y * w + x] &&
                            parts.Any(part => part.Contains(x, y));
                        // Debug bypasses the cache so every cell is rendered and logged.
                        if (CacheEnabled && !Debug &&
                            Cache.TryGetValue(key, out var cached) &&
                            cached.Shape.AsSpan().SequenceEqual(shape))
                        {
                            CacheHits++;
                            if (cached.Value is int stored)
                            {
                                yield return new Reading(stored,
                                    cached.Confidence, color, content);
                            }
                            continue;
                        }
                        // Evicts oldest keys first until fewer than 512 remain before adding a new
                        // key; overwriting an existing key keeps its place in the eviction order.
                        void Remember(int? value, float confidence)
                        {
                            if (!CacheEnabled || Debug) return;
                            if (!Cache.ContainsKey(key))
                            {
                                while (Cache.Count >= 512 &&
                                        CacheOrder.Count > 0)
                                    Cache.Remove(CacheOrder.Dequeue());
                                CacheOrder.Enqueue(key);
                            }
                            Cache[key] = new CachedGlyph(
                                shape, value, confidence);
                        }
                        var pad = 8; var scale = 3;
                        using var output = GlyphRaster.Render(shape,
                            content.Width, content.Height, pad, scale);
                        using var stream = new MemoryStream();
                        output.Save(stream, ImageFormat.Bmp);
                        // The render is passed to Tesseract as an in-memory BMP.
                        using var pix = Pix.LoadFromMemory(stream.ToArray());

                        var candidates = new List<(int Value, float Confidence)>();
                        // Single-line mode first, raw-line mode second; a
                        // confident multi-digit read ends the sweep early.
                        foreach (var mode in new[] {
                            PageSegMode.SingleLine,
                            PageSegMode.RawLine })
                        {
                            OcrCalls++;
                            using var page = engine.Process(pix, mode);
                            var text = page.GetText().Trim();
                            var confidence = page.GetMeanConfidence();
                            if (Debug)
                                Console.Error.WriteLine($"{color} " +
                                    $"box={content} mode={mode} text={text} " +
                                    $"confidence={confidence}");
                            // Accepts only 1 to 7 ASCII digits, which always fit in an int, with
                            // mean confidence of at least 0.6.
                            if (text.Length is <= 0 or > 7 ||
                                !text.All(char.IsAsciiDigit) ||
                                !int.TryParse(text, out var parsed) ||
                                confidence < .6f) continue;
                            candidates.Add((parsed, confidence));
                            // With FastConfident, a read of 10 or more at 0.98 or above skips the
                            // raw-line pass.
                            if (FastConfident && parsed >= 10 && confidence >= .98f) break;
                        }
                        // Retry at other render scales only while no
                        // candidate is trusted yet.
                        foreach (var retryScale in NativeRetry ? new[] { 2, 1 } : new[] { 2 })
                        {
                            // Smaller renders are tried only while no candidate reaches 0.8; the
                            // scale-1 pass needs 0.8 itself, the scale-2 pass 0.6.
                            if (candidates.Any(c => c.Confidence >= .8f)) break;
                            using var native = GlyphRaster.Render(shape,
                                content.Width, content.Height, pad, retryScale);
                            using var nativeStream = new MemoryStream();
                            native.Save(nativeStream, ImageFormat.Bmp);
                            using var nativePix = Pix.LoadFromMemory(
                                nativeStream.ToArray());
                            OcrCalls++;
                            using var page = engine.Process(nativePix,
                                PageSegMode.SingleLine);
                            var text = page.GetText().Trim();
                            var confidence = page.GetMeanConfidence();
                            if (text.Length is > 0 and <= 7 &&
                                text.All(char.IsAsciiDigit) &&
                                int.TryParse(text, out var parsed) &&
                                confidence >= (retryScale == 1 ? .8f : .6f))
                                candidates.Add((parsed, confidence));
                        }
                        // In Debug mode the scale-3 render is saved under the diagnostics folder,
                        // named by colour and cell position.
                        if (Debug) output.Save(Path.Combine(
                            "ArcheAge-Dps-Test/Diagnostics", $"digit-{color}-{content.X}-{content.Y}.png"));
                        if (candidates.Count == 0)
                            Remember(null, 0);
                        else
                        {
                            // OrderByDescending is stable, so between equal confidences the
                            // earlier pass wins.
                            var best = candidates.OrderByDescending(c => c.Confidence).First();
                            // A different value within 0.1 of the best makes the cell ambiguous:
                            // 1234 at 0.90 against 1284 at 0.85 yields nothing and caches a
                            // failure, while repeated reads of the same value never count as
                            // rivals.
                            if (candidates.Any(c => c.Value != best.Value &&
                                    best.Confidence - c.Confidence < .1f))
                                Remember(null, 0);
                            else
                            {
                                Remember(best.Value, best.Confidence);
                                yield return new Reading(
                                    best.Value, best.Confidence, color, content);
                            }
                        }
                    }
                }
                finally
                {
                    // Runs for each colour even if enumeration stops early, returning that
                    // colour's three masks to the pool.
                    ArrayPool<bool>.Shared.Return(mask);
                    ArrayPool<bool>.Shared.Return(visited);
                    ArrayPool<bool>.Shared.Return(clean);
                }
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(bytes);
        }
    }
}
