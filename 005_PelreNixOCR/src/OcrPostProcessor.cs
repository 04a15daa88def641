using PelreNix.Common;

namespace PelreNix.OCR;

/// <summary>
/// Cleans and post-processes OCR output.
/// </summary>
public static class OcrPostProcessor
{
    /// <summary>
    /// Returns the arithmetic mean per-line confidence (0.0–1.0) for the supplied lines,
    /// or 0 when the list is empty. Callers may invoke this before dedup so the value
    /// reflects the engine's full confidence distribution rather than only the lines
    /// that survived merging.
    /// </summary>
    public static float AverageConfidence(IReadOnlyList<OcrLine> lines)
    {
        if (lines.Count == 0)
        {
            return 0f;
        }

        double sum = 0;
        for (int i = 0; i < lines.Count; i++)
        {
            sum += lines[i].Confidence;
        }
        return (float)(sum / lines.Count);
    }

    /// <summary>
    /// Filters raw OCR lines, merges, deduplicates, and sorts top-to-bottom then left-to-right.
    /// </summary>
    public static IReadOnlyList<OcrLine> Process(
        IReadOnlyList<OcrLine> raw,
        float minConfidence = 0f)
    {
        if (raw.Count == 0)
        {
            return [];
        }

        // Text is cleaned before merging, so lines that clean to empty never join or widen a row.
        var cleaned = new List<OcrLine>(raw.Count);
        foreach (var line in raw)
        {
            var text = TextUtils.CleanOcrText(line.Text);
            if (text.Length == 0)
            {
                continue;
            }

            cleaned.Add(new OcrLine(text, line.Confidence, line.X, line.Y, line.W, line.H));
        }

        var merged = MergeLines(cleaned);

        // The confidence filter runs after merging. It therefore tests a merged row's average, and
        // a weak fragment survives when its row averages high enough.
        var dedup = new Dictionary<string, List<OcrLine>>(merged.Count, StringComparer.OrdinalIgnoreCase);
        var result = new List<OcrLine>(merged.Count);
        foreach (var line in merged)
        {
            if (line.Confidence < minConfidence)
            {
                continue;
            }

            // Duplicates are matched ignoring case. Identical text in a different place is kept,
            // while text overlapping an earlier kept line is dropped, so the first in reading
            // order wins.
            if (!dedup.TryGetValue(line.Text, out var sameText))
            {
                dedup[line.Text] = [line];
                result.Add(line);
                continue;
            }

            bool overlaps = sameText.Any(existing => IsSameVisualSlot(existing, line));
            if (overlaps)
            {
                continue;
            }

            sameText.Add(line);
            result.Add(line);
        }

        return result;
    }

    /// <summary>
    /// Two boxes count as the same slot when they overlap by at least 55% of the narrower width and
    /// 35% of the shorter height. For widths 100 and 80 that needs 44 px; for heights 20 and 30 it
    /// needs 7 px. Boxes with zero or negative size never match.
    /// </summary>
    private static bool IsSameVisualSlot(OcrLine first, OcrLine second)
    {
        if (first.W <= 0 || first.H <= 0 || second.W <= 0 || second.H <= 0)
        {
            return false;
        }

        var intersectionWidth = Math.Min(first.Right, second.Right) - Math.Max(first.X, second.X);
        var intersectionHeight = Math.Min(first.Bottom, second.Bottom) - Math.Max(first.Y, second.Y);
        return intersectionWidth >= Math.Min(first.W, second.W) * 0.55 &&
               intersectionHeight >= Math.Min(first.H, second.H) * 0.35;
    }

    private static List<OcrLine> MergeLines(List<OcrLine> lines)
    {
        var result = new List<OcrLine>();
        // Sort by (Y, X) so the row-walk loop below sees lines in reading order.
        var sorted = lines.OrderBy(l => l.Y).ThenBy(l => l.X).ToList();
        var used = new bool[sorted.Count];

        for (var i = 0; i < sorted.Count; i++)
        {
            if (used[i])
            {
                continue;
            }

            // Greedy grouping: the first unused line in (Y, X) order seeds a row. Later lines are
            // tested against the row's running statistics, not against each other.
            var seed = sorted[i];
            List<OcrLine>? group = null;
            int groupCount = 1;
            used[i] = true;

            // Running row statistics: avoid re-iterating the growing group on every
            // candidate; each is O(1) to update when a new line joins the row.
            double rowSumY = seed.Y + seed.H / 2.0;
            int rowMinH = seed.H;
            int rowMinX = seed.X;
            int rowMaxR = seed.Right;

            for (int j = i + 1; j < sorted.Count; j++)
            {
                if (used[j])
                {
                    continue;
                }

                var candidate = sorted[j];
                int minH = Math.Min(rowMinH, candidate.H);

                // Row-membership: candidate's vertical centre is within 75% of the
                // smallest line height, anchored against the running row centre.
                double avgY = rowSumY / groupCount;
                double candCenterY = candidate.Y + candidate.H / 2.0;
                // With minH 20, a candidate joins only if its centre is within 15 px of the row's
                // mean centre.
                bool sameRow = Math.Abs(avgY - candCenterY) < minH * 0.75;

                // Horizontal gap: distance between the candidate and the row's
                // current right/left extent (0 when the candidate already overlaps).
                int gap = candidate.X > rowMaxR
                    ? candidate.X - rowMaxR
                    : candidate.Right < rowMinX ? rowMinX - candidate.Right : 0;

                // The horizontal gap may be at most one (smallest) line height. For minH 12, a 12
                // px gap merges and a 13 px gap does not.
                var shouldMerge = sameRow && gap <= minH;
                if (shouldMerge)
                {
                    (group ??= [seed]).Add(candidate);
                    groupCount++;
                    used[j] = true;

                    rowSumY += candCenterY;
                    // After a merge `rowMinH` holds the smaller of the two heights, so both
                    // tolerances only shrink as shorter lines join.
                    rowMinH = minH;
                    if (candidate.X < rowMinX)
                    {
                        rowMinX = candidate.X;
                    }
                    if (candidate.Right > rowMaxR)
                    {
                        rowMaxR = candidate.Right;
                    }
                }
            }

            // A line that merged with nothing is kept unchanged.
            if (group is null)
            {
                result.Add(seed);
                continue;
            }

            // Sort by X using insertion sort — in-row counts are tiny (usually 2–3),
            // so this avoids the LINQ allocation of OrderBy without measurable cost.
            for (int x = 1; x < groupCount; x++)
            {
                // Insertion sort is stable, so lines with equal X keep their (Y, X) order.
                var pivot = group[x];
                int k = x - 1;
                while (k >= 0 && group[k].X > pivot.X)
                {
                    group[k + 1] = group[k];
                    k--;
                }
                group[k + 1] = pivot;
            }

            var join = new System.Text.StringBuilder();
            // `group` is sorted by X here, so its first element has the smallest X.
            int xMin = group[0].X;
            int yMin = int.MaxValue;
            int xMax = int.MinValue;
            int yMax = int.MinValue;
            double confSum = 0;

            for (var gi = 0; gi < groupCount; gi++)
            {
                var line = group[gi];
                if (gi > 0)
                {
                    join.Append(' ');
                }

                join.Append(line.Text);
                if (line.Y < yMin)
                {
                    yMin = line.Y;
                }
                if (line.Right > xMax)
                {
                    xMax = line.Right;
                }
                if (line.Bottom > yMax)
                {
                    yMax = line.Bottom;
                }
                confSum += line.Confidence;
            }

            // The merged confidence is an unweighted mean of its parts, regardless of text length.
            var avgConf = (float)(confSum / groupCount);
            result.Add(new OcrLine(join.ToString(), avgConf, xMin, yMin, xMax - xMin, yMax - yMin));
        }

        // Merged boxes can start left of their seed line, so reading order is re-established over
        // the final boxes.
        return result.OrderBy(l => l.Y).ThenBy(l => l.X).ToList();
    }
}
