/*
 * Converts pixel rectangles to fractions of the frame and back again. The size stays at least
 * 0.001 of the frame when stored and at least one pixel when restored.
 */
namespace PelreNix.Common;

/// <summary>0..1 normalize — çözünürlükten bağımsız 4K/8K uyumu.</summary>
public readonly record struct RelativeRegion(double X, double Y, double W, double H)
{
    public static RelativeRegion FromPixels(double x, double y, double w, double h,
                                             double frameW, double frameH)
    {
        // A non-positive frame size gives default, which is all zeros. Otherwise each fraction is
        // clamped, e.g. x=1920 on a 3840-wide frame becomes 0.5.
        if (frameW <= 0 || frameH <= 0) return default;
        return new RelativeRegion(
            Math.Clamp(x / frameW, 0, 1),
            Math.Clamp(y / frameH, 0, 1),
            Math.Clamp(w / frameW, 0.001, 1),
            Math.Clamp(h / frameH, 0.001, 1));
    }

    public (int x, int y, int w, int h) ToPixels(double frameW, double frameH)
    {
        int px = (int)Math.Round(X * frameW);
        int py = (int)Math.Round(Y * frameH);
        int pw = Math.Max(1, (int)Math.Round(W * frameW));
        int ph = Math.Max(1, (int)Math.Round(H * frameH));
        // These clamps keep the rectangle inside the frame. X=0.9 and W=0.5 on a 1000-pixel frame
        // give px=900 and pw=100 rather than 500.
        px = Math.Clamp(px, 0, Math.Max(0, (int)frameW - 1));
        py = Math.Clamp(py, 0, Math.Max(0, (int)frameH - 1));
        pw = Math.Clamp(pw, 1, (int)frameW - px);
        ph = Math.Clamp(ph, 1, (int)frameH - py);
        return (px, py, pw, ph);
    }
}
