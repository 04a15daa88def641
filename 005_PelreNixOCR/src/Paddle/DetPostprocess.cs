/*
 * Turns a sigmoid probability map from a DBNet-style text detector into four-corner text boxes in
 * original-image coordinates, then cuts each box out as an upright rectangle. FindBoxes thresholds
 * the map into a binary mask, traces outer contours, filters them by area, size, aspect ratio and
 * height, enlarges each minimum-area rectangle about its center and divides by scale. RotateCrop
 * takes a box's four corners, orders them with NormalizePoints and warps that region into a
 * rectangle, turning tall regions to lie flat. The class keeps no state.
 */
using OpenCvSharp;

namespace PelreNix.OCR.Paddle;

/// <summary>
/// PP-OCRv5 DBNet 後處理：概率圖 → 文字框。
/// </summary>
public static class DetPostprocess
{
    public sealed record TextBox(Point2f[] Pts, int X, int Y, int W, int H)
    {
        /// <summary>
        /// Integer division truncates, so W = 5 gives X + 2.
        /// </summary>
        public int CenterX => X + W / 2;
        public int CenterY => Y + H / 2;
    }

    /// <summary>prob：procH×procW（已 sigmoid）。回通過尺寸與長寬比篩選的框，座標換算回原圖。</summary>
    public static unsafe IReadOnlyList<TextBox> FindBoxes(
        Span<float> prob, int procW, int procH, float threshold,
        double scale, int origW, int origH, int minBoxHeight)
    {
        var result = new List<TextBox>();
        // checked throws on overflow; a prob span shorter than procH×procW yields an empty list.
        int count = checked(procH * procW);
        if (prob.Length < count) return result;

        using var bin = new Mat(procH, procW, MatType.CV_8UC1);
        fixed (float* fp = &prob.GetPinnableReference())
        {
            byte* dst = (byte*)bin.Data;
            // Mat rows may be padded, so each row is addressed by Step() rather than by procW.
            int stride = checked((int)bin.Step());
            for (int y = 0; y < procH; y++)
            {
                byte* row = dst + y * stride;
                int srow = y * procW;
                for (int x = 0; x < procW; x++)
                    row[x] = fp[srow + x] >= threshold ? (byte)255 : (byte)0;
            }
        }

        Cv2.FindContours(bin, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);

        foreach (var contour in contours)
        {
            // Contours with fewer than 3 points or under 40 px² in processed pixels are dropped.
            if (contour.Length < 3) continue;
            if (Cv2.ContourArea(contour) < 40) continue;

            var rect = Cv2.MinAreaRect(contour);
            var cp = rect.Points();
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            for (int i = 0; i < 4; i++)
            {
                minX = Math.Min(minX, cp[i].X);
                maxX = Math.Max(maxX, cp[i].X);
                minY = Math.Min(minY, cp[i].Y);
                maxY = Math.Max(maxY, cp[i].Y);
            }
            double boxW = maxX - minX;
            double boxH = maxY - minY;
            if (Math.Min(boxW, boxH) < 3) continue;
            // Math.Max avoids dividing by zero; a 120×20 box gives aspect 6 and is kept.
            double aspect = boxW / Math.Max(boxH, 1);
            if (aspect < 0.15 || aspect > 80) continue;
            // Height is checked in original pixels: boxH 24 at scale 0.5 is 48.
            if (boxH / scale < minBoxHeight) continue;

            float cx = rect.Center.X, cy = rect.Center.Y;
            var pts = new Point2f[4];
            for (int i = 0; i < 4; i++)
            {
                // Each corner is pushed 1.6 times its distance from the center (10 px becomes 16
                // px), divided by scale back to original pixels, then clamped to the image.
                double x = (cx + (cp[i].X - cx) * 1.6f) / scale;
                double y = (cy + (cp[i].Y - cy) * 1.6f) / scale;
                pts[i] = new Point2f(
                    (float)Math.Clamp(x, 0, origW),
                    (float)Math.Clamp(y, 0, origH));
            }
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            foreach (var p in pts)
            {
                x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y);
                x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y);
            }
            int bx = (int)Math.Round(x0), by = (int)Math.Round(y0);
            int bw = (int)Math.Round(x1 - x0), bh = (int)Math.Round(y1 - y0);
            // Clamping can shrink a box at the edges, so size is checked again after mapping.
            if (bw < 4 || bh < 3) continue;

            result.Add(new TextBox(pts, bx, by, bw, bh));
        }

        return result;
    }

    /// <summary>
    /// 依 4 個四邊形角點做透視變換，把原圖裁成「畫得正」的長方形。
    /// 角點順序任意（函式內會排序）；不用 BoundingRect——它對斜向框會把整張圖抓進來。
    /// </summary>
    public static Mat RotateCrop(Mat src, Point2f[] pts4)
    {
        var (tl, tr, br, bl) = NormalizePoints(pts4);

        // Output size is the longer of each pair of opposite edges, truncated to int.
        int outW = (int)Math.Max(Dist(tl, tr), Dist(bl, br));
        int outH = (int)Math.Max(Dist(tl, bl), Dist(tr, br));

        // Degenerate regions return an 8×8 black image instead of failing; the caller owns and
        // disposes every returned Mat.
        if (outW < 8 || outH < 8)
        {
            var dot = new Mat(8, 8, MatType.CV_8UC3);
            dot.SetTo(Scalar.Black);
            return dot;
        }

        // 直的（高 > 寬，單字直排）→ 轉 90° 躺正
        if (outH > outW)
        {
            (tl, tr, br, bl) = (bl, tl, tr, br);
            (outW, outH) = (outH, outW);
        }

        var srcPts = new[] { new Point2f(tl.X, tl.Y), new Point2f(tr.X, tr.Y), new Point2f(br.X, br.Y), new Point2f(bl.X, bl.Y) };
        var dstPts = new[]
        {
            new Point2f(0, 0),
            new Point2f(outW - 1f, 0),
            new Point2f(outW - 1f, outH - 1f),
            new Point2f(0, outH - 1f),
        };

        // The four ordered source corners map onto the output rectangle's corners; Replicate fills
        // pixels outside the source with edge values.
        using var transform = Cv2.GetPerspectiveTransform(srcPts, dstPts);
        var cropped = new Mat();
        try
        {
            Cv2.WarpPerspective(src, cropped, transform, new Size(outW, outH),
                InterpolationFlags.Cubic, BorderTypes.Replicate);
            return cropped;
        }
        catch
        {
            // On failure the new Mat is released, so the caller only owns it on success.
            cropped.Dispose();
            throw;
        }
    }

    /// <summary>排序四角：TL/TR/BR/BL（圖像座標，Y 向下）。按 X 排序 → 左兩個、右兩個。</summary>
    private static (Point2f tl, Point2f tr, Point2f br, Point2f bl) NormalizePoints(Point2f[] p)
    {
        Span<Point2f> pts = stackalloc Point2f[4];
        p.CopyTo(pts);

        // Insertion sort by X over the four points, on the stack.
        for (int i = 1; i < pts.Length; i++)
        {
            var key = pts[i];
            int j = i - 1;
            while (j >= 0 && pts[j].X > key.X) { pts[j + 1] = pts[j]; j--; }
            pts[j + 1] = key;
        }

        // With equal Y, the second point of the pair becomes the top one.
        var tl = pts[0].Y < pts[1].Y ? pts[0] : pts[1];
        var bl = pts[0].Y < pts[1].Y ? pts[1] : pts[0];
        var tr = pts[2].Y < pts[3].Y ? pts[2] : pts[3];
        var br = pts[2].Y < pts[3].Y ? pts[3] : pts[2];

        return (tl, tr, br, bl);
    }

    /// <summary>
    /// Euclidean distance between two points.
    /// </summary>
    private static double Dist(Point2f a, Point2f b)
        => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}
