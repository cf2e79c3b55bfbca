/*
 * Draws damage numbers onto dark frames, reads them with a digits-only Tesseract engine through
 * Digits.Read, and feeds the readings into HitTracker to check that floating numbers become hits
 * with the right critical flag. Other tests cover a tooltip edge that suppresses a nearby reading
 * and how DamageLines splits glyph boxes into rows.
 */
using System.Drawing;
using System.Drawing.Text;
using Tesseract;
using Xunit;

namespace ArcheAgeLive.Tests;

public class DamageReadingTests
{
    internal static TesseractEngine Engine()
    {
        // Language data is loaded from a tessdata folder beside the test binaries, with the LSTM
        // engine alone.
        var engine = new TesseractEngine(Path.Combine(AppContext.BaseDirectory, "tessdata"), "eng", EngineMode.LstmOnly);
        engine.SetVariable("tessedit_char_whitelist", "0123456789");
        return engine;
    }

    // A zone as the game shows it: dark background, numbers in the damage colours.
    internal static Bitmap Frame(params (string Text, Color Color, int X, int Y, float Size)[] numbers)
    {
        var image = new Bitmap(360, 200);
        using var graphics = Graphics.FromImage(image);
        graphics.Clear(Color.FromArgb(20, 24, 32));
        // One-bit grid-fitted text leaves glyph pixels in the exact damage colour, without blended
        // edges.
        graphics.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
        foreach (var (text, color, x, y, size) in numbers)
        {
            using var font = new Font("DejaVu Sans", size, FontStyle.Bold, GraphicsUnit.Pixel);
            using var brush = new SolidBrush(color);
            graphics.DrawString(text, font, brush, x, y);
        }
        return image;
    }

    /// <summary>
    /// Gold and white are the two damage colours; the test below expects gold to come out critical
    /// and white not.
    /// </summary>
    internal static readonly Color Gold = Color.FromArgb(240, 196, 70), White = Color.FromArgb(245, 245, 240);

    [Fact]
    public void FramesReadOnScreenBecomeHits()
    {
        using var engine = Engine();
        var tracker = new HitTracker();
        // Eight frames 50 ms apart, each number drawn 3 px higher than before, as a floating
        // number rises.
        for (var i = 0; i < 8; i++)
        {
            using var image = Frame(("4827", Gold, 30, 120 - 3 * i, 30), ("356", White, 200, 130 - 3 * i, 30));
            var values = Digits.Read(image, engine).ToArray();
            tracker.Observe(i * 50, values);
        }
        // Flush completes the tracks still open after the last frame so they appear in Hits.
        tracker.Flush();
        Assert.Equal(new[] { (4827, true), (356, false) }, tracker.Hits.OrderByDescending(h => h.Value).Select(h => (h.Value, h.Critical)));
    }

    [Fact]
    public void SmallWhiteCellAboveATooltipEdgeIsNotRead()
    {
        using var engine = Engine();
        // The same white 42 is drawn twice: above a blue strip it is not read, above a strip in
        // the background grey, which leaves nothing visible, it reads as 42.
        foreach (var (edge, read) in new[] { (Color.FromArgb(70, 90, 220), false), (Color.FromArgb(100, 100, 100), true) })
        {
            using var image = new Bitmap(200, 120);
            using (var graphics = Graphics.FromImage(image))
            {
                graphics.Clear(Color.FromArgb(100, 100, 100));
                graphics.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
                using var font = new Font("DejaVu Sans", 17, FontStyle.Bold, GraphicsUnit.Pixel);
                graphics.DrawString("42", font, Brushes.White, 60, 30);
                using var brush = new SolidBrush(edge);
                // A 3 px strip at y 62, just under the digits drawn from y 30 at size 17.
                graphics.FillRectangle(brush, 20, 62, 160, 3);
            }
            Assert.Equal(read ? new[] { 42 } : [], Digits.Read(image, engine).Select(r => r.Value));
        }
    }

    [Fact]
    public void StackedNumbersAreSplitIntoLines()
    {
        // Two rows of two 12 by 20 glyphs, the bottom row starting 10 px below the top one ends.
        Rectangle[] top = [new(0, 0, 12, 20), new(14, 0, 12, 20)], bottom = [new(0, 30, 12, 20), new(14, 30, 12, 20)];
        var lines = DamageLines.Split(new(0, 0, 26, 50), [.. top, .. bottom], true).ToArray();
        // Each line's bounds are the union of its members, so 26 wide and 20 tall.
        Assert.Equal(new Rectangle[] { new(0, 0, 26, 20), new(0, 30, 26, 20) }, lines.Select(l => l.Bounds));
        Assert.Equal(top, lines[0].Members);
        // Four glyphs in one row stay a single line spanning 0 to 54.
        Rectangle[] single = [.. top, new(28, 0, 12, 20), new(42, 0, 12, 20)];
        Assert.Equal(new Rectangle(0, 0, 54, 20), Assert.Single(DamageLines.Split(new(0, 0, 54, 20), single, true)).Bounds);
        // With the last argument false, the stacked rows are not split.
        Assert.Single(DamageLines.Split(new(0, 0, 26, 50), [.. top, .. bottom], false));
    }
}
