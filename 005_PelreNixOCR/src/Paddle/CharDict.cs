using System.Text.RegularExpressions;
using PelreNix.Common;

namespace PelreNix.OCR.Paddle;

/// <summary>
/// PP-OCRv5 CTC character dictionary. Class index 0 is the CTC blank; dictionary
/// line N maps to class index N+1. The blank slot is never decoded.
/// </summary>
public sealed class CharDict
{
    public IReadOnlyList<string> Chars { get; }
    public int Length => Chars.Count;

    private CharDict(IReadOnlyList<string> chars) => Chars = chars;

    public static CharDict Load(string path)
    {
        var all = File.ReadAllLines(path);
        // Blank lines are dropped, so class indexes count only non-empty lines, not line positions
        // in the file.
        var chars = all.Where(l => l.Length > 0).ToList();
        // At least 100 non-empty entries are required.
        if (chars.Count < 100) // sanity check on the dictionary size
            throw new QuadarelException("Ocr.DictEmpty", $"Character dictionary at {path} is invalid ({chars.Count} entries).");
        // When missing, the space is appended last, so it takes class index Chars.Count.
        if (!chars.Contains(" ", StringComparer.Ordinal))
            chars.Add(" "); // ensure space exists
        return new CharDict(chars);
    }

    public string Decode(int classIndex)
    {
        // Index 0 is the CTC blank. Index 1 maps to Chars[0], and index Chars.Count maps to the
        // last entry.
        if (classIndex <= 0 || classIndex > Chars.Count)
            return string.Empty; // blank or out of range
        return Chars[classIndex - 1];
    }

    /// <summary>
    /// Normalizes recognized text: full-width space (U+3000) -> regular space,
    /// ellipsis handling, and removal of spaces next to Hanzi.
    /// </summary>
    public static string CleanText(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;

        var sb = new System.Text.StringBuilder(raw.Length);
        foreach (var ch in raw)
        {
            // The ellipsis expands to three dots, so the output can be longer than the input.
            if (ch == '\u3000') sb.Append(' ');
            else if (ch == '…') sb.Append("...");
            else sb.Append(ch);
        }

        // Remove spaces next to Chinese characters, in both orders:
        // "大 下" (space then hanzi) and "下 大" (hanzi then space).
        // Latin-number mixes like "Lv. 50" keep their internal space.
        var s = sb.ToString().Trim();
        // The first alternative drops a space before a hanzi, and the second drops a space after
        // one. For example, "大 下 Lv. 50" becomes "大下Lv. 50". Only U+4E00–U+9FFF counts as hanzi
        // here.
        return Regex.Replace(s, @" (?=[\u4e00-\u9fff])|(?<=[\u4e00-\u9fff]) ?", "");
    }
}
