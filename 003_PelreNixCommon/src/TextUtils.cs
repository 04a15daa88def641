using System.Globalization;
using System.Text;

namespace PelreNix.Common;

/// <summary>
/// Text rules shared by OCR, translation and storage. CleanOcrText tidies recognized text and
/// keeps its case; NormalizeForCache gives the key that caches, glossaries and the lexicon compare.
/// </summary>
public static class TextUtils
{
    /// <summary>
    /// Compatibility forms become plain ones (ligatures, full-width letters, "…" as "..."),
    /// typographic quotes become ASCII, control characters and whitespace runs become one space,
    /// and box-border bars at either end are dropped. "  Press  E\n to interact |" gives
    /// "Press E to interact".
    /// </summary>
    public static string CleanOcrText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        var builder = new StringBuilder(text.Length);
        foreach (var raw in text.Normalize(NormalizationForm.FormKC))
        {
            var c = raw switch
            {
                '\u2018' or '\u2019' or '\u02BC' or '`' => '\'',
                '\u201C' or '\u201D' => '"',
                _ => raw
            };
            if (char.IsWhiteSpace(c) || char.IsControl(c) || c == '\uFEFF' || c == '\u200B')
            {
                if (builder.Length > 0 && builder[^1] != ' ') builder.Append(' ');
                continue;
            }
            builder.Append(c);
        }
        return builder.ToString().Trim(' ', '|');
    }

    /// <summary>
    /// Lower-case, single-spaced, accents folded ("Bölge" gives "bolge"), and punctuation dropped
    /// except where it sits inside a word or number: apostrophes and hyphens between letters or
    /// digits ("we'd", "anti-aliasing"), ':' and '.' between digits ("00:30"). '+' stays for key
    /// chords. "Quest updated: Find the hidden observatory." gives
    /// "quest updated find the hidden observatory". Text without a letter has nothing to translate
    /// and gives "".
    /// </summary>
    public static string NormalizeForCache(string? text)
    {
        var decomposed = CleanOcrText(text).ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var folded = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                folded.Append(c);
        }

        var builder = new StringBuilder(folded.Length);
        var hasLetter = false;
        for (var i = 0; i < folded.Length; i++)
        {
            var c = folded[i];
            var previous = i > 0 ? folded[i - 1] : ' ';
            var next = i + 1 < folded.Length ? folded[i + 1] : ' ';
            var keep = char.IsLetterOrDigit(c) || c == '+'
                || (c is '\'' or '-' && char.IsLetterOrDigit(previous) && char.IsLetterOrDigit(next))
                || (c is ':' or '.' && char.IsDigit(previous) && char.IsDigit(next));
            if (keep)
            {
                hasLetter |= char.IsLetter(c);
                builder.Append(c);
            }
            else if (builder.Length > 0 && builder[^1] != ' ')
            {
                builder.Append(' ');
            }
        }

        return hasLetter ? builder.ToString().TrimEnd() : string.Empty;
    }
}
