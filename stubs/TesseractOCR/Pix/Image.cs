// Stand-in for the TesseractOCR NuGet package, written for this project over Debian's libtesseract5
// and leptonica; the package is not served here. Only the members PelreNix.OCR uses.
namespace TesseractOCR.Pix;

/// <summary>
/// A Leptonica image, read from encoded bytes (PNG, BMP, ...). Reading a PNG crashes when
/// OpenCvSharp's native library, which exports its own libpng under libpng's names, loaded before
/// leptonica did: the tests load leptonica first.
/// </summary>
public sealed class Image : IDisposable
{
    internal IntPtr Handle { get; private set; }

    private Image(IntPtr handle) => Handle = handle;

    public static unsafe Image LoadFromMemory(byte[] bytes)
    {
        fixed (byte* data = bytes)
        {
            var pix = Native.pixReadMem(data, (nuint)bytes.Length);
            return pix == IntPtr.Zero
                ? throw new InvalidOperationException("Leptonica could not read the image.")
                : new Image(pix);
        }
    }

    public void Dispose()
    {
        var pix = Handle;
        Handle = IntPtr.Zero;
        if (pix != IntPtr.Zero)
            Native.pixDestroy(ref pix);
    }
}
