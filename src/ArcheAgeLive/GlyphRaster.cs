/*
 * Renders a packed one-bit glyph mask as a white 24-bit bitmap with set bits drawn black. Each
 * mask cell becomes a scale-by-scale block, surrounded by pad blank cells on every side. The image
 * is filled in a pooled top-down buffer and then copied into the locked bitmap.
 */
using System.Buffers;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

internal static class GlyphRaster
{
    internal static Bitmap Render(byte[] shape, int width, int height, int pad, int scale)
    {
        // The mask needs at least width times height bits rounded up to whole bytes; a 5 by 3
        // glyph needs 2 bytes.
        if (width <= 0 || height <= 0 || pad < 0 || scale <= 0 ||
            shape.Length < (width * height + 7) / 8)
            throw new ArgumentException("Invalid glyph dimensions");

        var image = new Bitmap(
            (width + pad * 2) * scale,
            (height + pad * 2) * scale,
            PixelFormat.Format24bppRgb);
        try
        {
            var bits = image.LockBits(
                new Rectangle(Point.Empty, image.Size),
                ImageLockMode.WriteOnly,
                PixelFormat.Format24bppRgb);
            var stride = Math.Abs(bits.Stride);
            // Checked arithmetic throws on overflow instead of sizing the buffer wrongly.
            var length = checked(stride * image.Height);
            // The rented array may be longer than length, so only its first length bytes are used.
            var buffer = ArrayPool<byte>.Shared.Rent(length);
            try
            {
                buffer.AsSpan(0, length).Fill(byte.MaxValue);
                for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                {
                    int i = y * width + x;
                    // Bits are row-major and low-bit-first: cell 10 is bit 2 of byte 1.
                    if ((shape[i >> 3] & (1 << (i & 7))) == 0) continue;
                    var offset = (y + pad) * scale * stride + (x + pad) * scale * 3;
                    for (var py = 0; py < scale; py++)
                        buffer.AsSpan(offset + py * stride, scale * 3).Clear();
                }

                // A negative stride means bottom-up rows, so rows are copied one at a time.
                if (bits.Stride > 0)
                    Marshal.Copy(buffer, 0, bits.Scan0, length);
                else for (var y = 0; y < image.Height; y++)
                    Marshal.Copy(buffer, y * stride, IntPtr.Add(bits.Scan0, y * bits.Stride), stride);
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
                image.UnlockBits(bits);
            }
            return image;
        }
        catch
        {
            // The bitmap is released only on failure; on success the caller owns it.
            image.Dispose();
            throw;
        }
    }
}
