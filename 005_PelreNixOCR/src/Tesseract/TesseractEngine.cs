/*
 * Runs Tesseract OCR on a rectangle of a captured frame and returns its text as line boxes in
 * frame coordinates. RecognizeAsync either runs the work inline or hands it to the thread pool.
 * RecognizeCore crops the region to a BGR image, encodes it as PNG, and feeds it to one shared
 * Tesseract instance under a lock. BuildLines turns the layout tree into clamped, frame-offset
 * lines that then pass through OcrPostProcessor with the caller's minimum confidence. DisposeAsync
 * takes the same lock and clears the engine, after which recognition throws.
 */
using Serilog;
using TesseractOCR;
using TesseractOCR.Enums;
using TesseractOCR.Pix;
using PelreNix.Common;

namespace PelreNix.OCR.Tesseract;

/// <summary>
/// CPU OCR backend. Uses Tesseract's automatic page segmentation
/// (<see cref="PageSegMode.Auto"/>) and reports line-level bounding boxes
/// so that subtitle lines stay apart.
/// </summary>
public sealed class TesseractEngine : IOcrEngine, IAsyncDisposable
{
    private readonly ILogger _logger;
    /// <summary>
    /// Guards _engine, so the single Tesseract instance serves one recognition at a time and
    /// disposal waits for a running one.
    /// </summary>
    private readonly object _gate = new();
    private Engine? _engine;

    public string Name => "Tesseract";
    public OcrDeviceKind Device => OcrDeviceKind.Cpu;

    public TesseractEngine(ILogger logger)
    {
        _logger = logger;
        var tessDataDir = TesseractLocator.FindTessDataDir()
            ?? throw new QuadarelException("Ocr.TessDataMissing", "No tessdata directory with .traineddata files was found. Install Tesseract-OCR or place eng.traineddata under Models\\tessdata.");
        // Construction fails when no tessdata folder is found. Otherwise English is loaded once in
        // LSTM-only mode and reused for every call.
        _engine = new Engine(tessDataDir, Language.English, EngineMode.LstmOnly);
        _logger.Information("Tesseract engine ready (tessdata dir: {Dir})", tessDataDir);
    }

    public Task<OcrRegionResult> RecognizeAsync(FrameBuffer frame, int x, int y, int w, int h, OcrOptions options, CancellationToken ct)
    {
        // On a pool thread the work runs inline, saving a second pool hop. Exceptions still come
        // back as a faulted or cancelled Task rather than being thrown synchronously, matching the
        // Task.Run path.
        if (Thread.CurrentThread.IsThreadPoolThread)
        {
            try
            {
                return Task.FromResult(RecognizeCore(frame, x, y, w, h, options, ct));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // An OperationCanceledException counts as cancellation only when this token was
                // signalled; otherwise it becomes an ordinary fault.
                return Task.FromCanceled<OcrRegionResult>(ct);
            }
            catch (Exception ex)
            {
                return Task.FromException<OcrRegionResult>(ex);
            }
        }

        return Task.Run(() => RecognizeCore(frame, x, y, w, h, options, ct), ct);
    }

    private OcrRegionResult RecognizeCore(FrameBuffer frame, int x, int y, int w, int h, OcrOptions options, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var t0 = Environment.TickCount64;

        byte[] pngBytes;
        int width;
        int height;
        // The region is copied into a BGR Mat and PNG-encoded, so the Mat is released before the
        // lock is taken and Tesseract decodes the bytes itself.
        using (var mat = OcrFrameMatConverter.ToBgr(frame, x, y, w, h))
        {
            width = mat.Width;
            height = mat.Height;
            if (!OpenCvSharp.Cv2.ImEncode(".png", mat, out pngBytes))
            {
                Array.Clear(pngBytes);
                throw new InvalidOperationException("Tesseract could not encode the captured region.");
            }
        }

        string text;
        float confidence;
        List<OcrLine> lines;
        try
        {
            ct.ThrowIfCancellationRequested();
            // The lock covers loading, processing and reading the page, so concurrent calls queue
            // here.
            lock (_gate)
            {
                if (_engine is null)
                    throw new QuadarelException("Ocr.TesseractDead", "Tesseract engine is not initialized.");
                using var pix = Image.LoadFromMemory(pngBytes);
                using var page = _engine.Process(pix, PageSegMode.Auto);
                ct.ThrowIfCancellationRequested();
                text = page.Text ?? string.Empty;
                // Tesseract reports confidence from 0 to 100. For example, 87 becomes 0.87, and
                // out-of-range values are clamped.
                confidence = Math.Clamp(page.MeanConfidence / 100f, 0f, 1f);
                lines = BuildLines(page, x, y, width, height);
            }
        }
        finally
        {
            // The encoded image bytes are zeroed after use, even when recognition throws.
            Array.Clear(pngBytes);
        }

        // When the layout yields no lines but the page has text, one box spans the full width and
        // the lower half of the region. For example, a region at y 600 with height 80 yields y 640
        // and height 40.
        if (lines.Count == 0 && text.Trim().Length > 0)
            lines.Add(new OcrLine(text.Trim(), confidence, x, y + height / 2, width, Math.Max(1, height / 2), string.Empty, string.Empty));

        var processed = OcrPostProcessor.Process(lines, options.MinConfidence);
        var avg = OcrPostProcessor.AverageConfidence(processed);
        var ms = Environment.TickCount64 - t0;
        // Detection and recognition happen in one Tesseract call, so DetectMs is 0 and the whole
        // elapsed time is reported as recognition.
        return new OcrRegionResult
        {
            Engine = Name,
            Device = Device,
            Lines = processed,
            AverageConfidence = avg,
            DetectMs = 0,
            RecognizeMs = ms,
            TotalMs = ms,
            BoxCount = processed.Count,
        };
    }

    /// <summary>
    /// Extracts per-line bounding boxes from the Tesseract layout tree, clamps
    /// them to the captured region and offsets them into frame coordinates.
    /// </summary>
    private static List<OcrLine> BuildLines(Page page, int offX, int offY, int width, int height)
    {
        var lines = new List<OcrLine>();
        foreach (var block in page.Layout)
        {
            foreach (var paragraph in block.Paragraphs)
            {
                foreach (var line in paragraph.TextLines)
                {
                    var text = TextUtils.CleanOcrText(line.Text ?? string.Empty);
                    if (text.Length == 0) continue;
                    var box = line.BoundingBox;
                    // A line without a box gets the same lower-half region box as the whole-text
                    // fallback.
                    if (box is null)
                    {
                        lines.Add(new OcrLine(text, Math.Clamp(line.Confidence / 100f, 0f, 1f), offX, offY + height / 2, width, Math.Max(1, height / 2), string.Empty, string.Empty));
                        continue;
                    }

                    var bb = box.Value;
                    // Boxes are relative to the encoded region image. Each edge is clamped into
                    // it, with right and bottom kept no lower than left and top so sizes never go
                    // negative. For example, width 300 with X1 -5 and X2 320 gives left 0 and
                    // right 300, and with offX 100 the line starts at frame X 100.
                    var left = Math.Clamp(bb.X1, 0, width);
                    var top = Math.Clamp(bb.Y1, 0, height);
                    var right = Math.Clamp(bb.X2, left, width);
                    var bottom = Math.Clamp(bb.Y2, top, height);
                    lines.Add(new OcrLine(
                        text,
                        Math.Clamp(line.Confidence / 100f, 0f, 1f),
                        offX + left,
                        offY + top,
                        Math.Max(1, right - left),
                        Math.Max(1, bottom - top),
                        string.Empty,
                        string.Empty));
                }
            }
        }
        // Sorted top to bottom, then left to right, so the output follows reading order whatever
        // order the layout blocks came in.
        return lines.OrderBy(l => l.Y).ThenBy(l => l.X).ToList();
    }

    public async ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            // Errors from disposal are swallowed, and setting the field to null under the lock
            // makes later recognitions throw Ocr.TesseractDead.
            try { _engine?.Dispose(); } catch { /* ignore */ }
            _engine = null;
        }
        await Task.CompletedTask;
    }
}
