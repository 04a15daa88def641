using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PelreNix.Tests.OCR;

internal static class NativeLoadOrder
{
    /// <summary>
    /// OpenCvSharp's native library exports the libpng it bundles under libpng's own names. Debian's
    /// libpng16, when first loaded as its dependency, binds its inner calls to that copy, and
    /// leptonica (under the Tesseract stand-in) then crashes reading a PNG. Loaded first, through
    /// leptonica, libpng16 keeps its own.
    /// </summary>
#pragma warning disable CA2255
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void LoadLeptonicaFirst() => NativeLibrary.TryLoad("liblept.so.5", out _);
}
