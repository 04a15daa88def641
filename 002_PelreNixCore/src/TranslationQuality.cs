/*
 * Decides whether a target text counts as a usable translation of an English source. IsAcceptable
 * runs a fixed sequence of rejections: empty output, lost or altered opaque markers, too few
 * letters, an implausible source, an unchanged copy, listed English words, unknown lowercase
 * apostrophe forms, copied English roots, and a missing fixed stem when the source mentions
 * interaction. Word-level checks compare roots cut at the first apostrophe. They also consult the
 * lexicon engine's known words and known word forms.
 */
using System.Text.RegularExpressions;
using PelreNix.Common;

namespace PelreNix.Core;

public static partial class TranslationQuality
{
    /// <summary>
    /// Two-letter labels that make a source plausible despite having fewer than three letters.
    /// </summary>
    [GeneratedRegex(@"^(?:HP|XP|MP|UI|ON|OFF|OK|GO|NO|YES|LV|SP|AP|CP|AT|IN|TO|UP|IT|IS|BE|DO|WE|ME|MY|OF|OR|BY|AS|AN|IF|HE|US|AM|SO|EX|ID)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex KnownShortLabelRegex();

    /// <summary>
    /// Recognises two opaque marker shapes, including the one SmartGameTranslationEngine inserts.
    /// Case is ignored, and the first shape may be wrapped in braces.
    /// </summary>
    [GeneratedRegex(@"\{?YULAFORCE\d{4}_\d{4}\}?|YULAQZX\d{4}XZQ", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex OpaqueTranslationMarkerRegex();

    /// <summary>
    /// Any of these appearing as a whole word anywhere in the target rejects it outright.
    /// </summary>
    private static readonly Regex EnglishWords = new(
        @"\b(the|and|your|you|with|from|please|complete|collect|return|before|after|quest|quests|defeat|enemy|enemies|reach|talk|open|press|reward|rewards|restore|restored|restoring|interact|interacts|interacting|interaction|interactions|updated|update|find|hidden|observatory|need|more|moonstone|moonstones|dodge|next|attack|strike|while|stunned|thought|lost|trail|tracks|continue|continues|north|storage|full|camp|make|room|collecting|resources|timer|ends|captain|captains|passage|map|archivist|blacksmith|scout|frostbite|fog|bandit|silver|coin|coins|hunting|bow|supply|crate|crates|draught|healing|shipment|shipments|mountain|bridge|temple|ruined|field|frozen|narrow|storm|merchant|missing|pass|left|beside|deals|against)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Words = new(
        @"[\p{L}]+(?:['’][\p{L}]+)?",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex RequiresInteractionMeaning = new(
        @"\binteract(?:s|ed|ing|ion|ions)?\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex HasInteractionMeaning = new(
        "etkileş",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly HashSet<string> EnglishFunctionWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "am", "are", "be", "been", "being", "do", "does", "did", "has", "have", "had", "is", "was", "were",
        "will", "would", "should", "could", "might", "must", "shall"
    };
    /// <summary>
    /// Roots allowed to stay in the target as is. They are ignored both when counting copied roots
    /// and in the apostrophe check.
    /// </summary>
    private static readonly HashSet<string> TurkishGameBorrowings = new(StringComparer.OrdinalIgnoreCase)
    {
        "boss", "loot", "level", "item", "npc", "xp", "hp", "mp", "dlc", "pvp", "pve", "fps", "afk", "rv", "aniimo"
    };

    /// <summary>
    /// The order matters. The marker check runs on the raw target, and the letter count is taken
    /// only after markers are blanked.
    /// </summary>
    public static bool IsAcceptable(string source, string target)
    {
        if (string.IsNullOrWhiteSpace(target)) return false;
        if (!PreservesOpaqueMarkers(source, target)) return false;

        // Markers become spaces so their letters do not count. A target consisting only of a
        // marker has zero letters and is rejected.
        var valueWithoutNeutralMarkers = OpaqueTranslationMarkerRegex().Replace(target, " ");
        var letterCount = valueWithoutNeutralMarkers.Count(char.IsLetter);
        if (letterCount < 2) return false;
        // Sources with fewer than three letters, such as "ab", are rejected unless they are a
        // listed label such as "OK" or the pronoun "I".
        if (!IsPlausibleSource(source)) return false;
        // A target that normalizes to the same cache key as the source is treated as untranslated.
        if (TextUtils.NormalizeForCache(source) == TextUtils.NormalizeForCache(target)) return false;
        if (EnglishWords.IsMatch(target)) return false;
        if (HasSuspiciousTurkishApostropheForm(target)) return false;
        if (HasUntranslatedEnglishContent(source, target)) return false;
        // A source containing interact, interaction and similar forms needs the target to contain
        // that fixed stem.
        if (RequiresInteractionMeaning.IsMatch(source)
            && !HasInteractionMeaning.IsMatch(target))
            return false;

        return true;
    }

    /// <summary>
    /// Counts markers case-insensitively. If the source has none, any target passes. Otherwise
    /// every source marker must appear in the target the same number of times, with no extras.
    /// </summary>
    private static bool PreservesOpaqueMarkers(string source, string target)
    {
        var required = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in OpaqueTranslationMarkerRegex().Matches(source ?? string.Empty))
        {
            required.TryGetValue(match.Value, out var count);
            required[match.Value] = count + 1;
        }

        if (required.Count == 0)
            return true;

        foreach (Match match in OpaqueTranslationMarkerRegex().Matches(target ?? string.Empty))
        {
            if (!required.TryGetValue(match.Value, out var count) || count == 0)
                return false;

            required[match.Value] = count - 1;
        }

        return required.Values.All(count => count == 0);
    }

    /// <summary>
    /// Two passes decide the result. The first counts source roots copied verbatim into the target.
    /// The second looks for long source words whose chunk survives inside a different target word.
    /// </summary>
    private static bool HasUntranslatedEnglishContent(string source, string target)
    {
        var targetRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in Words.Matches(target))
        {
            var root = GetWordRoot(match.Value);
            if (root.Length > 0)
                targetRoots.Add(root);
        }

        if (targetRoots.Count == 0)
            return false;

        // Do not reject a target only because an unlocalized proper noun was copied from the source.
        var copied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in Words.Matches(source))
        {
            var root = GetWordRoot(match.Value);
            // Roots shorter than three letters never count as copied. This includes two-letter
            // function words such as "is".
            if (root.Length < 3 || TurkishGameBorrowings.Contains(root) || !targetRoots.Contains(root))
                continue;

            var titleCase = IsTitleCaseWord(match.Value);
            var sentenceStart = IsSentenceStart(source, match.Index);
            if (!GameLexiconTranslationEngine.IsKnownWord(root) && !EnglishFunctionWords.Contains(root))
                continue;
            // Game, menu and quest labels are often Title Case. Proper nouns stay Title Case inside
            // a label, but the same word may appear ordinary in a sentence, e.g. "Volo with..." in
            // English and "Başkan Volo ile..." in Turkish. Capitalized source words are therefore
            // trusted unless they introduce a new English sentence or are clearly an English word.
            if (titleCase && !sentenceStart && !EnglishWords.IsMatch(root))
                continue;

            copied.Add(root);
        }

        // Both at least two copied roots and a share of at least 20% are required. Two copied
        // roots among eight target roots give 0.25 and reject, while one copied root never
        // rejects.
        if (copied.Count >= 2 && copied.Count / (double)targetRoots.Count >= .2)
            return true;

        // Localized languages often change ending after copying the original root. If a common
        // English word contains a substantial unchanged chunk of an English source word, reject
        // output with such a stray chunk (e.g. "Captainh", "frozenwhortleberries") without
        // accepting ordinary shared morphology as an unrelated English word.
        foreach (Match sourceMatch in Words.Matches(source))
        {
            var sourceWord = GetWordRoot(sourceMatch.Value);
            // Only lexicon-known source words of seven or more letters are examined, which keeps
            // short shared morphology from triggering a rejection.
            if (sourceWord.Length < 7 || !GameLexiconTranslationEngine.IsKnownWord(sourceWord))
                continue;

            var titleCase = IsTitleCaseWord(sourceMatch.Value);
            var sentenceStart = IsSentenceStart(source, sourceMatch.Index);
            if (titleCase && !sentenceStart && !EnglishWords.IsMatch(sourceWord))
                continue;

            foreach (var targetRoot in targetRoots)
            {
                if (sourceWord.Equals(targetRoot, StringComparison.OrdinalIgnoreCase)
                    || GameLexiconTranslationEngine.IsKnownTurkishWordForm(sourceWord, targetRoot))
                    continue;

                var commonLength = LongestCommonSubstringLength(sourceWord, targetRoot);
                var shorterLength = Math.Min(sourceWord.Length, targetRoot.Length);
                // "Captain" against "Captainh" shares 7 characters. The shorter word is 7 long,
                // giving a ratio of 1.0, so the target is rejected.
                if (commonLength >= 4 && commonLength / (double)shorterLength >= .55)
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Requires an uppercase first letter followed only by lowercase letters. "NPC" fails, and so
    /// does any word containing an apostrophe, since the apostrophe is not lowercase.
    /// </summary>
    private static bool IsTitleCaseWord(string word)
    {
        if (word.Length == 0 || !char.IsUpper(word[0])) return false;
        for (var i = 1; i < word.Length; i++)
        {
            if (!char.IsLower(word[i])) return false;
        }
        return true;
    }

    /// <summary>
    /// Looks back past whitespace for the nearest character. Position 0 and a preceding '.', '!' or
    /// '?' count as a sentence start.
    /// </summary>
    private static bool IsSentenceStart(string source, int wordStart)
    {
        if (wordStart == 0) return true;
        var index = wordStart - 1;
        while (index >= 0 && char.IsWhiteSpace(source[index])) index--;
        return index >= 0 && source[index] is '.' or '!' or '?';
    }

    /// <summary>
    /// Uses case-insensitive dynamic programming, where current[j] is the length of the common run
    /// ending at first[i-1] and second[j-1]. Rows of up to 65 cells use stack memory.
    /// </summary>
    private static int LongestCommonSubstringLength(string first, string second)
    {
        // A rolling row keeps exact longest-common-substring semantics without a full table.
        Span<int> previous = second.Length <= 64 ? stackalloc int[second.Length + 1] : new int[second.Length + 1];
        Span<int> current = second.Length <= 64 ? stackalloc int[second.Length + 1] : new int[second.Length + 1];
        previous.Clear();
        current.Clear();
        var longest = 0;
        for (var i = 1; i <= first.Length; i++)
        {
            // Clearing makes a mismatched pair read as zero, which breaks the run.
            current.Clear();
            for (var j = 1; j <= second.Length; j++)
            {
                if (char.ToLowerInvariant(first[i - 1]) != char.ToLowerInvariant(second[j - 1]))
                    continue;
                current[j] = previous[j - 1] + 1;
                longest = Math.Max(longest, current[j]);
            }

            var swap = previous;
            previous = current;
            current = swap;
        }

        return longest;
    }

    /// <summary>
    /// Returns the text before the first straight or curly apostrophe, so "Volo'nun" gives "Volo".
    /// </summary>
    private static string GetWordRoot(string token)
    {
        var apostrophe = token.IndexOfAny(['\'', '’']);
        return apostrophe < 0 ? token : token[..apostrophe];
    }

    private static bool HasSuspiciousTurkishApostropheForm(string target)
    {
        foreach (Match match in Words.Matches(target))
        {
            // Do not guess suffixes on identifiers, proper nouns or known loanwords. A copied
            // token can be random text (e.g. harem'e), so unknown lowercased apostrophe forms are
            // rejected.
            if (!match.Value.Contains('\'') && !match.Value.Contains('’'))
                continue;

            var root = GetWordRoot(match.Value);
            // Capitalised roots and listed borrowings are left alone, so "Volo'nun" and "boss'u"
            // pass.
            if (root.Length == 0 || char.IsUpper(root[0]) || TurkishGameBorrowings.Contains(root))
                continue;

            if (!GameLexiconTranslationEngine.IsKnownWord(root))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Reads the source after OCR cleaning, so stray symbols do not count toward the three-letter
    /// minimum.
    /// </summary>
    private static bool IsPlausibleSource(string source)
    {
        var cleaned = TextUtils.CleanOcrText(source);
        var isValidLabel = KnownShortLabelRegex().IsMatch(cleaned);
        var isPronounI = string.Equals(TextUtils.NormalizeForCache(cleaned), "i", StringComparison.Ordinal);
        var letters = cleaned.Count(char.IsLetter);
        return letters >= 3 || isValidLabel || isPronounI;
    }
}
