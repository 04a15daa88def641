/*
 * Performs greedy CTC decoding of one text line. At each time step the highest-scoring class is
 * taken, consecutive repeats collapse, class 0 is treated as blank and dropped, and the remaining
 * indices are turned into text through CharDict. Confidence is the mean top probability over the
 * emitted characters only.
 */
using System.Text;

namespace PelreNix.OCR.Paddle;

/// <summary>CTC greedy-解码：沿时间轴取 argmax，去重并剔除 blank。</summary>
public static class RecDecoder
{
    /// <summary>解码一条 logits [T, C]；返回文本与该行平均置信度（0..1）。</summary>
    public static (string Text, float Confidence) Decode(ReadOnlySpan<float> logits, int T, int C, CharDict dict)
    {
        // Input shorter than T·C yields an empty string with confidence 0 instead of reading out
        // of range.
        if (logits.Length < T * C)
        {
            return (string.Empty, 0f);
        }

        var sb = new StringBuilder();
        // Starting prev at blank drops leading blanks. Because prev also updates on blank, a,
        // blank, a decodes to "aa" while a, a decodes to "a".
        var prev = 0;
        double confSum = 0;
        var n = 0;
        for (var t = 0; t < T; t++)
        {
            var offset = t * C;
            var maxIndex = 0;
            var maxVal = float.MinValue;
            for (var c = 0; c < C; c++)
            {
                var v = logits[offset + c];
                if (v > maxVal)
                {
                    maxVal = v;
                    maxIndex = c;
                }
            }

            if (maxIndex != prev)
            {
                if (maxIndex != 0)
                {
                    var ch = dict.Decode(maxIndex);
                    // Indices that the dictionary maps to an empty string are skipped and do not
                    // count toward the confidence average.
                    if (ch.Length > 0)
                    {
                        sb.Append(ch);
                        confSum += SoftmaxTopProb(maxVal, C, offset, logits);
                        n++;
                    }
                }

                prev = maxIndex;
            }
        }

        var avg = n == 0 ? 0f : (float)(confSum / n);
        return (CharDict.CleanText(sb.ToString()), avg);
    }

    private static double SoftmaxTopProb(float top, int C, int baseIdx, ReadOnlySpan<float> logits)
    {
        // 模型输出若已是 softmax 概率，maxVal 本身已在 [0, 1]。
        if (top is >= 0f and <= 1f)
        {
            return top;
        }

        return Softmax(top, baseIdx, C, logits);
    }

    private static double Softmax(float top, int baseIdx, int C, ReadOnlySpan<float> logits)
    {
        double sum = 0;
        for (var c = 0; c < C; c++)
        {
            // Subtracting top before Exp keeps every term ≤ 1, so 1/sum equals exp(top)/Σexp(l).
            // For example, logits 2, 0, 0 give sum ≈ 1.271 and probability ≈ 0.787.
            sum += Math.Exp(logits[baseIdx + c] - top);
        }

        return 1.0 / sum;
    }
}
