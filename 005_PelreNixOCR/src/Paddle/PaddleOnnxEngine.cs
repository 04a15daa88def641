/*
 * Reads text from a rectangle of a BGRA frame with ONNX Runtime models: a detection model finds
 * text boxes, an optional angle classifier flips upside-down crops, and a recognition model turns
 * each crop into text through a character dictionary. Load builds the sessions and the dictionary,
 * and RecognizeAsync drives RecognizeCore. RecognizeCore preprocesses the region, detects boxes,
 * crops them in reading order, groups crops of similar width into batches and decodes each batch.
 * Run is the shared step that feeds one tensor to any of the three sessions; it takes ownership of
 * its input buffer. The sessions stay open until DisposeAsync.
 */
using System.Diagnostics;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;
using PelreNix.Common;

namespace PelreNix.OCR.Paddle;

public sealed class PaddleOnnxEngine : IOcrEngine, IAsyncDisposable
{
    /// <summary>
    /// The GPU batches up to this many recognition crops, and the CPU batches one at a time (see
    /// RecognitionBatchSize).
    /// </summary>
    private const int MaxGpuRecognitionBatchSize = 4;
    /// <summary>
    /// A batch only takes crops at most 12% wider than its narrowest member; for a first width of
    /// 160, the limit is ceil(179.2) = 180.
    /// </summary>
    private const double MaxRecognitionPaddingRatio = 1.12;
    private readonly InferenceSession _det, _rec, _cls;
    private readonly string _detInputName, _recInputName, _clsInputName;
    private readonly CharDict _dict;
    /// <summary>
    /// One more than the dictionary length; the recognition output is split into rows of exactly
    /// this many values.
    /// </summary>
    private readonly int _recognitionClassCount;
    private readonly OcrDeviceKind _device;

    private int RecognitionBatchSize => _device == OcrDeviceKind.Gpu ? MaxGpuRecognitionBatchSize : 1;

    public string Name => "PP-OCRv5";
    public OcrDeviceKind Device => _device;

    private PaddleOnnxEngine(
        InferenceSession det,
        InferenceSession rec,
        InferenceSession cls,
        CharDict dict,
        OcrDeviceKind device)
    {
        _det = det;
        _rec = rec;
        _cls = cls;
        _dict = dict;
        _device = device;
        _recognitionClassCount = _dict.Length + 1;
        _detInputName = det.InputMetadata.Keys.First();
        _recInputName = rec.InputMetadata.Keys.First();
        // The classifier is optional, so its input name is null when there is no session; it is
        // only dereferenced when _cls is non-null.
        _clsInputName = cls?.InputMetadata.Keys.FirstOrDefault();
    }

    /// <summary>
    /// The classifier is skipped when its path is empty or the file does not exist. If any later
    /// step throws, every session already built is disposed before rethrowing.
    /// </summary>
    public static PaddleOnnxEngine Load(
        string detPath,
        string recPath,
        string clsPath,
        string dictPath,
        OcrDeviceKind device,
        OnnxSessionFactory sessionFactory)
    {
        InferenceSession? det = null;
        InferenceSession? rec = null;
        InferenceSession? cls = null;
        try
        {
            det = CreateSession(detPath, sessionFactory);
            rec = CreateSession(recPath, sessionFactory);
            if (!string.IsNullOrEmpty(clsPath) && File.Exists(clsPath))
                cls = CreateSession(clsPath, sessionFactory);

            CharDict dict = CharDict.Load(dictPath);
            return new PaddleOnnxEngine(det, rec, cls, dict, device);
        }
        catch
        {
            cls?.Dispose();
            rec?.Dispose();
            det?.Dispose();
            throw;
        }
    }

    private static InferenceSession CreateSession(string modelPath, OnnxSessionFactory sessionFactory)
    {
        // Each session gets fresh options from the factory, and those options are disposed once
        // the session is constructed.
        using var options = sessionFactory();
        return new InferenceSession(modelPath, options);
    }

    public Task<OcrRegionResult> RecognizeAsync(
        FrameBuffer frame, int x, int y, int w, int h,
        OcrOptions options, CancellationToken ct)
    {
        // A caller off the thread pool gets the work moved onto it. A pool-thread caller runs
        // synchronously and gets a completed task, with a cancellation on its own token turned
        // into a canceled task and any other exception into a faulted task.
        if (!Thread.CurrentThread.IsThreadPoolThread)
            return Task.Run(() => RecognizeCore(frame, x, y, w, h, options, ct), ct);

        try
        {
            return Task.FromResult(RecognizeCore(frame, x, y, w, h, options, ct));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return Task.FromCanceled<OcrRegionResult>(ct);
        }
        catch (Exception ex)
        {
            return Task.FromException<OcrRegionResult>(ex);
        }
    }

    private OcrRegionResult RecognizeCore(
        FrameBuffer frame, int x, int y, int w, int h,
        OcrOptions options, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        long totalStart = Environment.TickCount64;
        Mat src = Preprocess.BgraToBgrMat(frame, x, y, w, h);
        Mat eff;
        try
        {
            eff = Preprocess.ApplyPreset(src, options.Preset ?? PreprocessPreset.Auto);
        }
        catch
        {
            src.Dispose();
            throw;
        }
        // ApplyPreset may hand back the same Mat. The source is freed only when it is a distinct
        // object, so that eff stays valid until the outer finally.
        if (!ReferenceEquals(eff, src)) src.Dispose();
        var lines = new List<OcrLine>();
        try
        {
            var (detBuffer, detW, detH, ratio) = Preprocess.MakeDetTensor(eff, options.MaxDetSide);
            long detMs;
            IReadOnlyList<DetPostprocess.TextBox> boxes;
            using (detBuffer)
            {
                var detSw = Stopwatch.StartNew();
                using var detOut = Run(_det, _detInputName, detBuffer, detH, detW, ct);
                boxes = DetPostprocess.FindBoxes(
                    detOut.Span, detW, detH, options.DetThreshold, ratio, w, h,
                    options.MinBoxHeight);
                detSw.Stop();
                detMs = detSw.ElapsedMilliseconds;
            }

            long recMs;
            var items = new List<RecognitionItem>(Math.Min(options.MaxBoxes, boxes.Count));
            try
            {
                // Boxes are visited top to bottom, then left to right. MaxBoxes cuts the list in
                // this order, so the lowest boxes are the ones dropped.
                foreach (var b in boxes
                    .OrderBy(b => b.Y)
                    .ThenBy(b => b.X))
                {
                    ct.ThrowIfCancellationRequested();
                    if (items.Count >= options.MaxBoxes) break;
                    Mat crop = DetPostprocess.RotateCrop(eff, b.Pts);
                    // Crops under 8 pixels in either dimension are discarded without
                    // classification or recognition.
                    if (crop.Width < 8 || crop.Height < 8)
                    {
                        crop.Dispose();
                        continue;
                    }

                    try
                    {
                        bool rotated180 = false;
                        if (options.UseAngleClassify && _cls is not null)
                        {
                            var (clsBuffer, clsW) = Preprocess.MakeClsTensor(crop);
                            using (clsBuffer)
                            using (var clsOut = Run(_cls, _clsInputName!, clsBuffer, 48, clsW, ct))
                            {
                                var cl = clsOut.Span;
                                // A second score above 0.9 is treated as upside-down text, and the
                                // crop is rotated 180 degrees in place before recognition.
                                if (cl.Length >= 2 && cl[1] > 0.9f)
                                {
                                    Cv2.Rotate(crop, crop, RotateFlags.Rotate180);
                                    rotated180 = true;
                                }
                            }
                        }

                        // The crop width is scaled so the height becomes 48, clamped to 1..1024
                        // and then passed through PadTo with 8. For example, a 300x60 crop gives
                        // round(300 × 0.8) = 240 before padding.
                        int inputW = Preprocess.PadTo(
                            Math.Clamp((int)Math.Round(crop.Width * (48.0 / crop.Height)), 1, 1024),
                            8);
                        // Ownership of the crop passes to items, whose finally block disposes
                        // every crop even on cancellation or failure.
                        items.Add(new RecognitionItem(b, crop, rotated180, inputW));
                    }
                    catch
                    {
                        crop.Dispose();
                        throw;
                    }
                }

                // Sorting by input width puts crops of similar width next to each other, so each
                // batch needs little padding.
                RecognitionItem[] orderedItems = items.OrderBy(item => item.InputWidth).ToArray();
                var recSw = Stopwatch.StartNew();
                // Each batch starts at the narrowest remaining crop and grows while it is under
                // the device batch size and within the padding limit. Widths 100, 105, 140 on the
                // GPU give batches {100, 105} and {140}.
                for (int batchStart = 0; batchStart < orderedItems.Length;)
                {
                    ct.ThrowIfCancellationRequested();
                    int batchEnd = batchStart + 1;
                    int limitWidth = (int)Math.Ceiling(
                        orderedItems[batchStart].InputWidth * MaxRecognitionPaddingRatio);
                    while (batchEnd < orderedItems.Length
                           && batchEnd - batchStart < RecognitionBatchSize
                           && orderedItems[batchEnd].InputWidth <= limitWidth)
                        batchEnd++;

                    var batchItems = orderedItems[batchStart..batchEnd];
                    var (recBuffer, recW) = Preprocess.MakeRecBatchTensor(
                        batchItems.Select(item => item.Crop).ToArray(),
                        48,
                        1024);
                    using (recBuffer)
                    using (var recOut = Run(
                        _rec, _recInputName, recBuffer, 48, recW, ct, batchItems.Length))
                    {
                        // The output must split evenly into items × classes. For example, 4 items
                        // with 101 classes and 16160 values gives 40 time steps and 4040 values
                        // per item.
                        int expectedFloats = checked(
                            batchItems.Length * _recognitionClassCount);
                        if (recOut.Length % expectedFloats != 0)
                            throw new InvalidDataException(
                                $"Recognition batch output has {recOut.Length} values " +
                                $"for {batchItems.Length} items and "
                                + $"{_recognitionClassCount} character classes.");

                        int timeSteps = recOut.Length / expectedFloats;
                        int itemLength = checked(timeSteps * _recognitionClassCount);
                        for (int itemIndex = 0; itemIndex < batchItems.Length; itemIndex++)
                        {
                            // Each item is read as one contiguous slice, which assumes a
                            // batch-major [item, time, class] output layout.
                            var (text, conf) = RecDecoder.Decode(
                                recOut.Span.Slice(itemIndex * itemLength, itemLength),
                                timeSteps,
                                _recognitionClassCount,
                                _dict);
                            if (string.IsNullOrWhiteSpace(text))
                                continue;

                            RecognitionItem item = batchItems[itemIndex];
                            // Text from a flipped crop is reported with a confidence of at least
                            // 0.5.
                            float lineConf = item.Rotated180 ? Math.Max(conf, 0.5f) : conf;
                            // Box coordinates are relative to the region, so the region offset
                            // converts them to frame coordinates.
                            lines.Add(new OcrLine(
                                text,
                                lineConf,
                                x + item.Box.X,
                                y + item.Box.Y,
                                item.Box.W,
                                item.Box.H));
                        }
                    }

                    batchStart = batchEnd;
                }

                recSw.Stop();
                recMs = recSw.ElapsedMilliseconds;
            }
            finally
            {
                foreach (RecognitionItem item in items)
                    item.Crop.Dispose();
            }

            // Post-processing filters out lines below MinConfidence. BoxCount therefore counts the
            // final lines, not the detected boxes.
            var finalLines = OcrPostProcessor.Process(lines, options.MinConfidence);
            long total = Environment.TickCount64 - totalStart;
            float avg = OcrPostProcessor.AverageConfidence(finalLines);
            return new OcrRegionResult
            {
                Engine = Name, Device = _device, Lines = finalLines,
                AverageConfidence = avg,
                DetectMs = detMs, RecognizeMs = recMs, TotalMs = total,
                BoxCount = finalLines.Count
            };
        }
        finally
        {
            eff.Dispose();
        }
    }

    // PP-OCR preprocesses in planar CHW order; the planar float32 backing store
    // is passed to ONNX Runtime directly.
    private static PooledFloatBuffer Run(
        InferenceSession session, string inputName, PooledFloatBuffer input,
        int height, int width, CancellationToken ct, int batchSize = 1)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            // The buffer length must equal batch × 3 × height × width. For example, one classifier
            // crop of width 192 needs 1 × 3 × 48 × 192 = 27648 floats.
            int expected = checked(batchSize * 3 * height * width);
            if (input.Length != expected)
                throw new InvalidDataException(
                    $"OCR tensor length {input.Length} does not match its [{batchSize},3,"
                    + $"{height},{width}] shape.");

            ReadOnlySpan<int> dims = [batchSize, 3, height, width];
            var tensor = new DenseTensor<float>(input.Memory, dims);
            var feed = NamedOnnxValue.CreateFromTensor(inputName, tensor);
            // Only the first model output is read below; the outputs collection is disposed when
            // Run returns.
            using var outputs = session.Run([feed]);

            // The input tensor must not outlive the call above; release its big
            // arrays before reading the result.
            input.Dispose();

            ct.ThrowIfCancellationRequested();
            var output = outputs.First();
            // The first output is copied into a newly rented buffer, which the caller owns and
            // must dispose. The element count is checked afterwards against the tensor length.
            int outputLength = checked((int)output.AsTensor<float>().Length);
            var result = PooledFloatBuffer.Rent(outputLength);
            try
            {
                var destination = result.Span;
                int index = 0;
                foreach (float value in output.AsEnumerable<float>())
                    destination[index++] = value;
                if (index != outputLength)
                    throw new InvalidDataException(
                        $"OCR output returned {index} values; expected {outputLength}.");
                return result;
            }
            catch
            {
                result.Dispose();
                throw;
            }
        }
        finally
        {
            // This runs on every path, so after a successful run the input is disposed a second
            // time.
            input.Dispose();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Each session is released in its own guard so that one failure does not stop the others.
        // No asynchronous work takes place.
        try { _det.Dispose(); } catch { }
        try { _rec.Dispose(); } catch { }
        try { _cls?.Dispose(); } catch { }
        await Task.CompletedTask;
    }

    /// <summary>
    /// Pairs a detected box with its owned crop, the flip flag and the width used for batching.
    /// </summary>
    private sealed record RecognitionItem(
        DetPostprocess.TextBox Box,
        Mat Crop,
        bool Rotated180,
        int InputWidth);
}
