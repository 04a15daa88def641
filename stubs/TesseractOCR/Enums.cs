// Stand-in for the TesseractOCR NuGet package, written for this project over Debian's libtesseract5
// and leptonica; the package is not served here. Only the members PelreNix.OCR uses.
namespace TesseractOCR.Enums;

/// <summary>Languages whose trained data the engine loads; each maps to a tessdata file name.</summary>
public enum Language
{
    English,
}

/// <summary>Values match Tesseract's OcrEngineMode.</summary>
public enum EngineMode
{
    LstmOnly = 1,
}

/// <summary>Values match Tesseract's PageSegMode.</summary>
public enum PageSegMode
{
    Auto = 3,
}
