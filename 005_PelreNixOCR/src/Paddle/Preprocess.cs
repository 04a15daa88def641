/*
 * Turns a BGRA screen-capture region into the float tensors used by the detection, recognition and
 * direction-classification models. A region is first converted to a BGR Mat and optionally
 * enhanced by a preset. It is then resized and padded on the right (and, for detection, the
 * bottom). Finally it is unpacked into channel-first float planes in red, green, blue order. Each
 * tensor is rented from PooledFloatBuffer, which keeps one reusable array in a shared slot, so the
 * caller must dispose every returned tensor. Intermediate Mats are disposed here on both success
 * and failure.
 */
using OpenCvSharp;
using PelreNix.Common;

namespace PelreNix.OCR.Paddle;

/// <summary>PaddleOCR 张量前处理。</summary>
public static class Preprocess
{
    /// <summary>
    /// These are the ImageNet per-channel mean and standard deviation. They are indexed in R, G, B
    /// order to match the plane order ToChwTensor writes, and only detection tensors use them.
    /// </summary>
    private static readonly float[] Mean = [0.485f, 0.456f, 0.406f];
    private static readonly float[] Std = [0.229f, 0.224f, 0.225f];

    /// <summary>将 BGRA 截屏的指定区域转为 BGR Mat。</summary>
    public static Mat BgraToBgrMat(FrameBuffer frame, int x, int y, int w, int h)
    {
        return OcrFrameMatConverter.ToBgr(frame, x, y, w, h);
    }

    /// <summary>按预设应用简单图像增强（仅本预处理层使用）。</summary>
    public static Mat ApplyPreset(Mat bgr, PreprocessPreset preset)
    {
        // Ownership differs by case. Binary, Contrast, Sharpen and unknown values return a new Mat
        // that the caller must dispose. None and Auto return the input instance itself, so a
        // caller has to compare references before disposing both.
        switch (preset)
        {
            case PreprocessPreset.Binary:
            {
                using var gray = new Mat();
                Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);
                using var bin = new Mat();
                // With the Otsu flag, the given threshold 0 is ignored and a threshold is computed
                // from the histogram. Pixels above it become 255 and all others become 0.
                Cv2.Threshold(gray, bin, 0, 255, ThresholdTypes.Otsu);
                var outBin = new Mat();
                try
                {
                    // The result is converted back to three channels because every tensor builder
                    // reads three bytes per pixel.
                    Cv2.CvtColor(bin, outBin, ColorConversionCodes.GRAY2BGR);
                    return outBin;
                }
                catch
                {
                    outBin.Dispose();
                    throw;
                }
            }
            case PreprocessPreset.Contrast:
            {
                using var gray = new Mat();
                Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);
                using var clahe = Cv2.CreateCLAHE(clipLimit: 2.0, tileGridSize: new Size(8, 8));
                using var equalized = new Mat();
                clahe.Apply(gray, equalized);
                using var blur = new Mat();
                // Sigma 0 lets OpenCV derive the blur strength from the 3x3 kernel size.
                Cv2.GaussianBlur(equalized, blur, new Size(3, 3), sigmaX: 0);
                var outContrast = new Mat();
                try
                {
                    Cv2.CvtColor(blur, outContrast, ColorConversionCodes.GRAY2BGR);
                    return outContrast;
                }
                catch
                {
                    outContrast.Dispose();
                    throw;
                }
            }
            case PreprocessPreset.Sharpen:
            {
                using var blur = new Mat();
                // Size(0, 0) makes OpenCV derive the kernel size from sigma 3.
                Cv2.GaussianBlur(bgr, blur, new Size(0, 0), sigmaX: 3);
                var outSharp = new Mat();
                try
                {
                    // This is an unsharp mask: 1.5·src − 0.5·blur amplifies detail. The 8-bit
                    // output saturates results into 0..255.
                    Cv2.AddWeighted(bgr, 1.5, blur, -0.5, 0, outSharp);
                    return outSharp;
                }
                catch
                {
                    outSharp.Dispose();
                    throw;
                }
            }
            case PreprocessPreset.None:
            case PreprocessPreset.Auto:
                return bgr;
            default:
                return bgr.Clone();
        }
    }

    /// <summary>
    /// Example: a 1920x1080 region with maxSide 960 gets ratio 0.5 and becomes 960x540, then is
    /// padded to 960x544. The padding only grows right and bottom, so dividing detected coordinates
    /// by the returned ratio maps them back without any offset.
    /// </summary>
    internal static (PooledFloatBuffer Tensor, int Width, int Height, double Ratio) MakeDetTensor(Mat bgr, int maxSide, int padTo = 32)
    {
        var (resized, ratio) = ResizeKeepRatio(bgr, maxSide);
        // ResizeKeepRatio always returns a distinct Mat, so disposing it here never frees the
        // caller's input.
        using var _ = resized;
        var width = resized.Width;
        var height = resized.Height;
        var newW = PadTo(width, padTo);
        var newH = PadTo(height, padTo);
        using var padded = new Mat();
        Cv2.CopyMakeBorder(
            resized,
            padded,
            0,
            newH - height,
            0,
            newW - width,
            BorderTypes.Constant,
            new Scalar(127, 127, 127));
        return (ToChwTensor(padded, useImageNetNormalization: true), newW, newH, ratio);
    }

    /// <summary>
    /// Recognition crops are scaled to height 48 and padded with black to a width that is a
    /// multiple of 8. After the [-1, 1] normalization, black padding becomes -1.
    /// </summary>
    internal static (PooledFloatBuffer Tensor, int Width) MakeRecTensor(Mat cropBgr, int targetHeight = 48, int maxSide = 1024)
    {
        using var fixedHeight = ResizeToHeight(cropBgr, targetHeight, maxSide).Resized;
        var newW = PadTo(fixedHeight.Width, 8);
        using var padded = new Mat();
        Cv2.CopyMakeBorder(
            fixedHeight,
            padded,
            0,
            0,
            0,
            newW - fixedHeight.Width,
            BorderTypes.Constant,
            Scalar.Black);
        return (ToChwTensor(padded, useImageNetNormalization: false), newW);
    }

    /// <summary>
    /// Builds one tensor of shape [count, 3, targetHeight, maxWidth] in which every crop shares the
    /// widest padded width. Example: crops resized to widths 40 and 100 pad to 40 and 104, so
    /// maxWidth is 104, each plane holds 48·104 = 4992 floats and each image holds 14976.
    /// </summary>
    internal static unsafe (PooledFloatBuffer Tensor, int Width) MakeRecBatchTensor(IReadOnlyList<Mat> cropsBgr, int targetHeight = 48, int maxSide = 1024)
    {
        ArgumentNullException.ThrowIfNull(cropsBgr);
        if (cropsBgr.Count == 0)
        {
            throw new ArgumentException("At least one recognition crop is required.", nameof(cropsBgr));
        }

        var resized = new List<Mat>(cropsBgr.Count);
        try
        {
            foreach (var crop in cropsBgr)
            {
                var fixedHeight = ResizeToHeight(crop, targetHeight, maxSide).Resized;
                resized.Add(fixedHeight);
            }

            var maxWidth = resized.Max(image => PadTo(image.Width, 8));
            var height = targetHeight;
            // The checked arithmetic makes an oversized batch throw OverflowException instead of
            // wrapping to a small rent size.
            var strideElements = checked(height * maxWidth);
            var imageElements = checked(3 * strideElements);
            var tensor = PooledFloatBuffer.Rent(checked(cropsBgr.Count * imageElements));
            try
            {
                var span = tensor.Span;
                // -1 is what a black pixel normalizes to, so columns right of each crop's real
                // width read as black padding without ever being written.
                span.Fill(-1f);
                fixed (float* destination = &span.GetPinnableReference())
                {
                    for (var batchIndex = 0; batchIndex < resized.Count; batchIndex++)
                    {
                        var image = resized[batchIndex];
                        var actualWidth = image.Width;
                        // Rows are addressed through Step, which skips any per-row padding in the
                        // Mat. Each pixel is read as three bytes in B, G, R order.
                        var source = (byte*)image.Data;
                        var sourceStride = image.Step();
                        var batchOffset = batchIndex * imageElements;

                        for (var y = 0; y < height; y++)
                        {
                            var row = source + (y * sourceStride);
                            var rowOffset = y * maxWidth;
                            for (var x = 0; x < actualWidth; x++)
                            {
                                var targetIndex = rowOffset + x;
                                var sourceIndex = x * 3;
                                // Byte +2 (red) goes to plane 0 and byte 0 (blue) goes to plane 2.
                                // This swaps BGR to RGB while mapping 0..255 onto -1..1.
                                destination[batchOffset + targetIndex] = (row[sourceIndex + 2] / 127.5f) - 1f;
                                destination[batchOffset + strideElements + targetIndex] = (row[sourceIndex + 1] / 127.5f) - 1f;
                                destination[batchOffset + (2 * strideElements) + targetIndex] = (row[sourceIndex] / 127.5f) - 1f;
                            }
                        }
                    }
                }

                return (tensor, maxWidth);
            }
            catch
            {
                tensor.Dispose();
                throw;
            }
        }
        finally
        {
            // The resized crops are only needed for copying, so they are freed whether or not the
            // tensor was built.
            foreach (var image in resized)
            {
                image.Dispose();
            }
        }
    }

    internal static (PooledFloatBuffer Tensor, int Width) MakeClsTensor(Mat cropBgr)
    {
        // This uses the same layout and normalization as a recognition tensor, but the width is
        // capped at 320.
        using var resized = ResizeToHeight(cropBgr, 48, 320).Resized;
        var newW = PadTo(resized.Width, 8);
        using var padded = new Mat();
        Cv2.CopyMakeBorder(
            resized,
            padded,
            0,
            0,
            0,
            newW - resized.Width,
            BorderTypes.Constant,
            Scalar.Black);
        return (ToChwTensor(padded, useImageNetNormalization: false), newW);
    }

    /// <summary>等比缩放到长边 ≤ maxSide（仅缩不放大）。</summary>
    public static (Mat Resized, double Ratio) ResizeKeepRatio(Mat src, int maxSide)
    {
        var w = src.Width;
        var h = src.Height;
        // The ratio is capped at 1, so images are only ever shrunk. For example, 1920x1080 with
        // maxSide 960 gives 0.5, while 800x600 gives 1 and is returned as an unchanged clone.
        var ratio = Math.Min(1.0, maxSide / (double)Math.Max(w, h));
        var newW = Math.Max(1, (int)Math.Round(w * ratio));
        var newH = Math.Max(1, (int)Math.Round(h * ratio));
        if (newW == w && newH == h)
        {
            // The image is cloned so that the caller always owns and disposes a Mat distinct from
            // src.
            return (src.Clone(), ratio);
        }

        var interp = ratio < 1.0 ? InterpolationFlags.Area : InterpolationFlags.Cubic;
        var resized = new Mat();
        try
        {
            Cv2.Resize(src, resized, new Size(newW, newH), 0, 0, interp);
            return (resized, ratio);
        }
        catch
        {
            resized.Dispose();
            throw;
        }
    }

    /// <summary>按目标高度缩放，宽度等比（不 pad；调用方再 pad）。</summary>
    public static (Mat Resized, double Ratio) ResizeToHeight(Mat src, int targetHeight, int maxSide)
    {
        // Unlike ResizeKeepRatio, this may enlarge: a 200x32 crop at height 48 gets ratio 1.5 and
        // width 300. A width beyond maxSide is clamped, which squeezes the text horizontally, and
        // the returned ratio still describes only the height.
        var ratio = targetHeight / (double)src.Height;
        var newW = Math.Clamp((int)Math.Round(src.Width * ratio), 1, maxSide);
        var resized = new Mat();
        try
        {
            Cv2.Resize(src, resized, new Size(newW, targetHeight), 0, 0, InterpolationFlags.Cubic);
            return (resized, ratio);
        }
        catch
        {
            resized.Dispose();
            throw;
        }
    }

    /// <summary>把整数向上对齐到 multiple。</summary>
    public static int PadTo(int v, int multiple)
    {
        // Example: PadTo(540, 32) has remainder 28 and returns 544, while exact multiples come
        // back unchanged. multiple must be non-zero.
        var r = v % multiple;
        return r == 0 ? v : v + (multiple - r);
    }

    /// <summary>
    /// Reads an 8-bit three-channel BGR Mat row by row and writes three planes of h·w floats in R,
    /// G, B order.
    /// </summary>
    private static unsafe PooledFloatBuffer ToChwTensor(Mat bgrPadded, bool useImageNetNormalization)
    {
        var h = bgrPadded.Rows;
        var w = bgrPadded.Cols;
        var plane = checked(h * w);
        var tensor = PooledFloatBuffer.Rent(checked(3 * plane));
        var step = bgrPadded.Step();
        var mean0 = Mean[0];
        var mean1 = Mean[1];
        var mean2 = Mean[2];
        var std0 = Std[0];
        var std1 = Std[1];
        var std2 = Std[2];

        try
        {
            var span = tensor.Span;
            var source = (byte*)bgrPadded.Data;
            for (var y = 0; y < h; y++)
            {
                var row = source + (y * step);
                var rowOffset = y * w;
                for (var x = 0; x < w; x++)
                {
                    var index = rowOffset + x;
                    var sourceIndex = x * 3;
                    if (useImageNetNormalization)
                    {
                        // On the ImageNet path, a red byte of 255 becomes (1 − 0.485) / 0.229 ≈
                        // 2.25.
                        span[index] = ((row[sourceIndex + 2] / 255f) - mean0) / std0;
                        span[plane + index] = ((row[sourceIndex + 1] / 255f) - mean1) / std1;
                        span[(2 * plane) + index] = ((row[sourceIndex] / 255f) - mean2) / std2;
                    }
                    else
                    {
                        // On the plain path, 0 maps to -1, 255 maps to 1 and 127.5 maps to 0.
                        span[index] = (row[sourceIndex + 2] / 127.5f) - 1f;
                        span[plane + index] = (row[sourceIndex + 1] / 127.5f) - 1f;
                        span[(2 * plane) + index] = (row[sourceIndex] / 127.5f) - 1f;
                    }
                }
            }

            return tensor;
        }
        catch
        {
            tensor.Dispose();
            throw;
        }
    }
}

/// <summary>
/// Holds a float array plus the logical length in use. A reused array may be longer than Length, so
/// access goes through Span or Memory, which slice to Length and throw ObjectDisposedException once
/// disposed.
/// </summary>
internal sealed class PooledFloatBuffer : IDisposable
{
    private const int MaxRetainedLength = 10_000_000; // Large preprocess tensors should not become permanent LOH cache entries.
    /// <summary>
    /// This single slot is shared by all instances and threads, and holds at most one idle array.
    /// </summary>
    private static float[]? _available;
    private float[]? _buffer;

    public int Length { get; }

    public Span<float> Span => (_buffer ?? throw new ObjectDisposedException(nameof(PooledFloatBuffer)))
        .AsSpan(0, Length);

    public Memory<float> Memory => (_buffer ?? throw new ObjectDisposedException(nameof(PooledFloatBuffer)))
        .AsMemory(0, Length);

    private PooledFloatBuffer(float[] buffer, int length)
    {
        _buffer = buffer;
        Length = length;
    }

    public static PooledFloatBuffer Rent(int length)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(length);
        // Taking the array out of the slot with Exchange ensures two concurrent renters never
        // receive the same array. A cached array that is too short is dropped and a new one
        // allocated.
        var buffer = Interlocked.Exchange(ref _available, null);
        if (buffer is null || buffer.Length < length)
        {
            buffer = new float[length];
        }

        return new PooledFloatBuffer(buffer, length);
    }

    public void Dispose()
    {
        // Exchange makes Dispose idempotent, because a second call sees null and returns.
        var buffer = Interlocked.Exchange(ref _buffer, null);
        if (buffer is null)
        {
            return;
        }

        // Only the used prefix is cleared. This keeps the whole array zeroed, since fresh arrays
        // start at zero and renters write only through Span, which stops at Length.
        Array.Clear(buffer, 0, Length);
        if (buffer.Length <= MaxRetainedLength)
        {
            // The array goes back only if the slot is empty; otherwise it is left to the garbage
            // collector.
            Interlocked.CompareExchange(ref _available, buffer, null);
        }
    }
}
