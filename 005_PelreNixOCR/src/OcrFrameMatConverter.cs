/*
 * Crops a BGRA frame region and returns a new BGR Mat, after clamping the rectangle into the
 * frame.
 */
using OpenCvSharp;
using PelreNix.Common;

namespace PelreNix.OCR;

/// <summary>Converts a BGRA32 <see cref="FrameBuffer"/> crop into an OpenCvSharp BGR Mat.</summary>
internal static class OcrFrameMatConverter
{
    public static Mat ToBgr(FrameBuffer frame, int x, int y, int width, int height)
    {
        // For example, on a 100-wide frame x=120 becomes 99 and width becomes 1, while x=-5 with
        // width 50 gives x=0 and width 50.
        x = Math.Clamp(x, 0, frame.Width - 1);
        y = Math.Clamp(y, 0, frame.Height - 1);
        width = Math.Clamp(width, 1, frame.Width - x);
        height = Math.Clamp(height, 1, frame.Height - y);

        unsafe
        {
            fixed (byte* ptr = frame.Pixels)
            {
                // Each BGRA pixel takes 4 bytes, and rows are Stride bytes apart.
                var offset = (long)y * frame.Stride + (long)x * 4;
                var src = (nint)ptr + (nint)offset;
                using var bgra = Mat.FromPixelData(height, width, MatType.CV_8UC4, src, frame.Stride);
                var bgr = new Mat();
                try
                {
                    Cv2.CvtColor(bgra, bgr, ColorConversionCodes.BGRA2BGR);
                    return bgr;
                }
                catch
                {
                    // The caller owns the returned Mat, so on failure it is disposed here before
                    // rethrowing.
                    bgr.Dispose();
                    throw;
                }
            }
        }
    }
}
