/*
 * Holds one image as tightly packed 4-byte pixels in blue, green, red, alpha order, with a stride
 * of exactly width times four and no row padding. CopyFrom imports rows from a source that may be
 * padded. Crop copies a clamped sub-rectangle into a new buffer, and GetPixel reads one pixel
 * back.
 */
namespace PelreNix.Common;

public sealed class FrameBuffer
{
    public int Width  { get; }
    public int Height { get; }
    public int Stride { get; }
    public byte[] Pixels { get; }

    public FrameBuffer(int width, int height, byte[]? pixels = null)
    {
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        Width  = width;
        Height = height;
        Stride = width * 4;
        int need = Stride * height;
        // A caller-supplied array is adopted by reference when it holds at least width*height*4
        // bytes, e.g. 8,294,400 for 1920×1080. A shorter or null array is ignored, and a zeroed
        // one is allocated instead.
        Pixels = pixels != null && pixels.Length >= need ? pixels : new byte[need];
    }

    public static FrameBuffer Alloc(int width, int height) => new(width, height);

    public long PixelCount => (long)Width * Height;

    public void CopyFrom(byte[] source, int srcWidth, int srcHeight, int srcStride)
    {
        if (Width != srcWidth || Height != srcHeight)
            throw new ArgumentException("Dimension mismatch.", nameof(source));
        // Only the first Stride bytes of each source row are copied, so any source padding is
        // skipped. For example, a 10-pixel-wide source with stride 48 yields 40 bytes per row,
        // read from offset y*48.
        if (srcStride < Stride)
            throw new ArgumentException("Source stride too small.", nameof(srcStride));
        for (int y = 0; y < Height; y++)
            Buffer.BlockCopy(source, y * srcStride, Pixels, y * Stride, Stride);
    }

    public FrameBuffer Crop(int x, int y, int width, int height)
    {
        // Out-of-range requests are clamped, not rejected. On a 100×50 frame, Crop(90, 10, 30, 5)
        // keeps x=90 and trims the width to 10, so the result is at least 1×1 and lies inside the
        // frame.
        x = Math.Clamp(x, 0, Width - 1);
        y = Math.Clamp(y, 0, Height - 1);
        width = Math.Clamp(width, 1, Width - x);
        height = Math.Clamp(height, 1, Height - y);
        var crop = new FrameBuffer(width, height);
        for (int row = 0; row < height; row++)
            Buffer.BlockCopy(Pixels, ((y + row) * Stride) + (x * 4),
                             crop.Pixels, row * crop.Stride, width * 4);
        return crop;
    }

    public void Clear() => Array.Clear(Pixels, 0, Pixels.Length);

    public void GetPixel(int x, int y, out byte b, out byte g, out byte r, out byte a)
    {
        // Uses Width*4 as the row length, which equals Stride here. Coordinates are not
        // range-checked before indexing.
        int idx = (y * Width + x) * 4;
        b = Pixels[idx]; g = Pixels[idx+1]; r = Pixels[idx+2]; a = Pixels[idx+3];
    }

    /// <summary>Büyük buffer'ı sıfırlar — Pixels referansı null yapılmaz.</summary>
    public void Dispose()
    {
        // Büyük buffer ise sıfırla; küçükse zaten GC halleder.
        if (Pixels.Length > 1920 * 1080 * 2)
            Array.Clear(Pixels, 0, Pixels.Length);
    }
}
