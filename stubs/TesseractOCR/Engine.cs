// Stand-in for the TesseractOCR NuGet package, written for this project over Debian's libtesseract5
// and leptonica (called through P/Invoke); the package is not served here. Only the members
// PelreNix.OCR uses.
using System.Runtime.InteropServices;
using TesseractOCR.Enums;

namespace TesseractOCR;

/// <summary>One Tesseract instance with its language data loaded.</summary>
public sealed class Engine : IDisposable
{
    private IntPtr _api;

    /// <param name="dataPath">The tessdata folder holding the language's .traineddata file.</param>
    public Engine(string dataPath, Language language, EngineMode engineMode)
    {
        _api = Native.TessBaseAPICreate();
        if (Native.TessBaseAPIInit2(_api, dataPath, LanguageCode(language), (int)engineMode) != 0)
        {
            Dispose();
            throw new InvalidOperationException($"Tesseract could not load {LanguageCode(language)} from {dataPath}.");
        }
    }

    /// <summary>Recognizes the image and reads out its text, confidence and line layout.</summary>
    public Page Process(Pix.Image image, PageSegMode pageSegMode)
    {
        ObjectDisposedException.ThrowIf(_api == IntPtr.Zero, this);
        Native.TessBaseAPISetPageSegMode(_api, (int)pageSegMode);
        Native.TessBaseAPISetImage2(_api, image.Handle);
        if (Native.TessBaseAPIRecognize(_api, IntPtr.Zero) != 0)
            throw new InvalidOperationException("Tesseract recognition failed.");
        return new Page(
            Native.TakeText(Native.TessBaseAPIGetUTF8Text(_api)),
            Native.TessBaseAPIMeanTextConf(_api),
            ReadLayout());
    }

    private List<Block> ReadLayout()
    {
        // Tesseract's PageIteratorLevel values.
        const int RilBlock = 0, RilPara = 1, RilTextLine = 2;
        var blocks = new List<Block>();
        var results = Native.TessBaseAPIGetIterator(_api);
        if (results == IntPtr.Zero)
            return blocks;
        try
        {
            var page = Native.TessResultIteratorGetPageIterator(results);
            do
            {
                if (blocks.Count == 0 || Native.TessPageIteratorIsAtBeginningOf(page, RilBlock) != 0)
                    blocks.Add(new Block());
                var paragraphs = blocks[^1].Paragraphs;
                if (paragraphs.Count == 0 || Native.TessPageIteratorIsAtBeginningOf(page, RilPara) != 0)
                    paragraphs.Add(new Paragraph());
                Rect? box = Native.TessPageIteratorBoundingBox(page, RilTextLine, out var l, out var t, out var r, out var b) != 0
                    ? new Rect(l, t, r, b)
                    : null;
                paragraphs[^1].TextLines.Add(new TextLine(
                    Native.TakeText(Native.TessResultIteratorGetUTF8Text(results, RilTextLine)),
                    Native.TessResultIteratorConfidence(results, RilTextLine),
                    box));
            }
            while (Native.TessPageIteratorNext(page, RilTextLine) != 0);
        }
        finally
        {
            Native.TessResultIteratorDelete(results);
        }
        return blocks;
    }

    private static string LanguageCode(Language language) => language switch
    {
        Language.English => "eng",
        _ => throw new ArgumentOutOfRangeException(nameof(language)),
    };

    public void Dispose()
    {
        var api = _api;
        _api = IntPtr.Zero;
        if (api == IntPtr.Zero)
            return;
        Native.TessBaseAPIEnd(api);
        Native.TessBaseAPIDelete(api);
    }
}

/// <summary>The result of one recognition. Confidences are on Tesseract's 0–100 scale.</summary>
public sealed class Page : IDisposable
{
    internal Page(string text, int meanConfidence, IReadOnlyList<Block> layout)
    {
        Text = text;
        MeanConfidence = meanConfidence;
        Layout = layout;
    }

    public string Text { get; }
    public int MeanConfidence { get; }
    public IReadOnlyList<Block> Layout { get; }

    /// <summary>Everything was copied out of Tesseract, so nothing native is held.</summary>
    public void Dispose()
    {
    }
}

public sealed class Block
{
    public List<Paragraph> Paragraphs { get; } = [];
}

public sealed class Paragraph
{
    public List<TextLine> TextLines { get; } = [];
}

public sealed record TextLine(string Text, float Confidence, Rect? BoundingBox);

/// <summary>Pixel box: X2 and Y2 are the exclusive right and bottom edges.</summary>
public readonly record struct Rect(int X1, int Y1, int X2, int Y2);

internal static unsafe class Native
{
    private const string Tess = "libtesseract.so.5";
    private const string Lept = "liblept.so.5";

    [DllImport(Tess)] public static extern IntPtr TessBaseAPICreate();
    [DllImport(Tess)] public static extern int TessBaseAPIInit2(IntPtr api, [MarshalAs(UnmanagedType.LPUTF8Str)] string dataPath, [MarshalAs(UnmanagedType.LPUTF8Str)] string language, int oem);
    [DllImport(Tess)] public static extern void TessBaseAPISetPageSegMode(IntPtr api, int mode);
    [DllImport(Tess)] public static extern void TessBaseAPISetImage2(IntPtr api, IntPtr pix);
    [DllImport(Tess)] public static extern int TessBaseAPIRecognize(IntPtr api, IntPtr monitor);
    [DllImport(Tess)] public static extern IntPtr TessBaseAPIGetUTF8Text(IntPtr api);
    [DllImport(Tess)] public static extern int TessBaseAPIMeanTextConf(IntPtr api);
    [DllImport(Tess)] public static extern IntPtr TessBaseAPIGetIterator(IntPtr api);
    [DllImport(Tess)] public static extern void TessBaseAPIEnd(IntPtr api);
    [DllImport(Tess)] public static extern void TessBaseAPIDelete(IntPtr api);
    [DllImport(Tess)] public static extern IntPtr TessResultIteratorGetPageIterator(IntPtr results);
    [DllImport(Tess)] public static extern IntPtr TessResultIteratorGetUTF8Text(IntPtr results, int level);
    [DllImport(Tess)] public static extern float TessResultIteratorConfidence(IntPtr results, int level);
    [DllImport(Tess)] public static extern void TessResultIteratorDelete(IntPtr results);
    [DllImport(Tess)] public static extern int TessPageIteratorIsAtBeginningOf(IntPtr page, int level);
    [DllImport(Tess)] public static extern int TessPageIteratorNext(IntPtr page, int level);
    [DllImport(Tess)] public static extern int TessPageIteratorBoundingBox(IntPtr page, int level, out int left, out int top, out int right, out int bottom);
    [DllImport(Tess)] public static extern void TessDeleteText(IntPtr text);
    [DllImport(Lept)] public static extern IntPtr pixReadMem(byte* data, nuint size);
    [DllImport(Lept)] public static extern void pixDestroy(ref IntPtr pix);

    /// <summary>Copies a UTF-8 string Tesseract allocated, then frees it.</summary>
    public static string TakeText(IntPtr text)
    {
        if (text == IntPtr.Zero)
            return string.Empty;
        try
        {
            return Marshal.PtrToStringUTF8(text) ?? string.Empty;
        }
        finally
        {
            TessDeleteText(text);
        }
    }
}
