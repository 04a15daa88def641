/*
 * Translates game text by checking a built-in lexicon first and otherwise sending the text to an
 * inner engine. Before that call, placeholders, tags, numbers, times and key names in input
 * prompts are swapped for numbered markers, and they are put back afterwards. An exception, a
 * missing marker, output identical to the source or output that fails TranslationQuality each
 * sends the text to the lexicon. If the lexicon's result also fails, the source comes back
 * unchanged. Every returned text passes through Polish, which tidies spacing and reverts to the
 * source if any protected token was lost.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace PelreNix.Core;

public sealed partial class SmartGameTranslationEngine : ITranslationEngine, ITranslationRouteEngine
{
    private ITranslationEngine _inner;
    /// <summary>
    /// Serves both as the first lookup for known phrases and as the recovery path when the inner
    /// engine fails or its output is rejected.
    /// </summary>
    private readonly GameLexiconTranslationEngine _lexicon;

    public SmartGameTranslationEngine(ITranslationEngine inner)
    {
        _inner = inner;
        _lexicon = new GameLexiconTranslationEngine();
    }

    /// <summary>
    /// Pairs a marker placed in the outgoing text with the original substring it replaced.
    /// </summary>
    private sealed record ProtectedToken(string Marker, string Value);

    /// <summary>
    /// Matches, in order of alternatives: double-brace and single-brace placeholders, positional,
    /// named and plain printf specifiers, markup tags, short bracketed labels, $variables,
    /// clock-style times such as 12:30 or 1:02:03.5, and standalone numbers with an optional
    /// decimal part and percent sign.
    /// </summary>
    [GeneratedRegex(@"\{\{[^{}\r\n]{1,80}\}\}|\{[^{}\r\n]{1,80}\}|%\d+\$[sdif]|%\([^)\r\n]{1,40}\)[sdif]|%[sdif]|</?[A-Za-z][^<>\r\n]{0,80}>|\[[\p{L}\p{N}_ +.-]{1,16}\]|\$[A-Za-z_][A-Za-z0-9_]{0,40}|(?<![\p{L}\p{N}])\d{1,4}(?::\d{2})+(?:\.\d+)?%?(?![\p{L}\p{N}])|(?<![\p{L}\p{N}])\d+(?:[.,]\d+)?%?(?![\p{L}\p{N}])", RegexOptions.CultureInvariant)]
    private static partial Regex ImportantTokenRegex();

    [GeneratedRegex("\\s+")]
    private static partial Regex WhitespaceRegex();

    [GeneratedRegex(@"\b(\p{L}{2,})\s+\1\b", RegexOptions.IgnoreCase)]
    private static partial Regex RepeatedWordRegex();

    /// <summary>
    /// Captures in the key group the key or chord named after press, hold, tap or use, such as
    /// "ctrl + 5" or "left mouse button". It matches only when to, for, on, while or until follows.
    /// </summary>
    private static readonly Regex InputBindingTokenRegex = new(
        @"\b(?:press|hold|tap|use)\s+(?<key>(?:(?:(?:ctrl|control|shift|alt|win|windows|cmd|command)(?:\s*\+\s*|\s+)){1,3}(?:(?:[a-z0-9]|space(?:\s*bar)?|enter|return|escape|esc|tab|shift|left\s+shift|right\s+shift|ctrl|control|left\s+ctrl|right\s+ctrl|alt|left\s+alt|right\s+alt|backspace|delete|insert|home|end|page\s+(?:up|down)|arrow\s+(?:up|down|left|right)|up|down|left|right|f(?:[1-9]|1[0-2])|num(?:pad)?\s+[0-9]|lb|rb|lt|rt|ls|rs|start|select|options|d\s*pad\s+(?:up|down|left|right)|(?:gamepad|button)\s+[abxy]|lmb|rmb|mmb|mouse\s+[1-5]|left\s+mouse(?:\s+button)?|right\s+mouse(?:\s+button)?|middle\s+mouse(?:\s+button)?))|(?:(?:[a-z0-9]|space(?:\s*bar)?|enter|return|escape|esc|tab|shift|left\s+shift|right\s+shift|ctrl|control|left\s+ctrl|right\s+ctrl|alt|left\s+alt|right\s+alt|backspace|delete|insert|home|end|page\s+(?:up|down)|arrow\s+(?:up|down|left|right)|up|down|left|right|f(?:[1-9]|1[0-2])|num(?:pad)?\s+[0-9]|lb|rb|lt|rt|ls|rs|start|select|options|d\s*pad\s+(?:up|down|left|right)|(?:gamepad|button)\s+[abxy]|lmb|rmb|mmb|mouse\s+[1-5]|left\s+mouse(?:\s+button)?|right\s+mouse(?:\s+button)?|middle\s+mouse(?:\s+button)?))))(?=\s+(?:to|for|on|while|until)\b)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    public string Name => _inner.Name;

    public async Task<string> TranslateAsync(string source, CancellationToken ct)
    {
        return (await TranslateWithRouteAsync(source, ct).ConfigureAwait(false)).Text;
    }

    public async Task<TranslationExecutionResult> TranslateWithRouteAsync(string source, CancellationToken ct)
    {
        // A known lexicon phrase skips the inner engine entirely and is reported under the
        // lexicon's route.
        if (_lexicon.TryTranslateKnown(source, out var known))
            return new TranslationExecutionResult(Polish(known, source), _lexicon.Name);

        var route = _inner.Name;
        string translated;
        try
        {
            var protectedInput = ProtectImportantTokens(source);
            var result = await TranslationEngineExecution.TranslateAsync(_inner, protectedInput.Text, ct).ConfigureAwait(false);
            translated = result.Text;
            route = result.Route;
            // If the inner engine drops a marker, this throws, and the catch below replaces the
            // whole result with the lexicon translation.
            translated = RestoreImportantTokens(translated, protectedInput.Tokens);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // A deterministic game dictionary must still make common English UI/captions readable.
            translated = await _lexicon.TranslateAsync(source, ct).ConfigureAwait(false);
            route = _lexicon.Name;
        }

        // Identical output means the inner engine passed the text through untouched, so the
        // lexicon gets a try.
        if (string.Equals(translated, source, StringComparison.Ordinal))
        {
            translated = await _lexicon.TranslateAsync(source, ct).ConfigureAwait(false);
            route = _lexicon.Name;
        }

        if (!TranslationQuality.IsAcceptable(source, translated))
        {
            var repaired = await _lexicon.TranslateAsync(source, ct).ConfigureAwait(false);
            var repairedIsAcceptable = TranslationQuality.IsAcceptable(source, repaired);
            // If the lexicon result also fails, the untranslated source is returned, but the route
            // stays with the last engine that produced text.
            translated = repairedIsAcceptable ? repaired : source;
            if (repairedIsAcceptable)
                route = _lexicon.Name;
        }

        return new TranslationExecutionResult(Polish(translated, source), route);
    }

    private static string Polish(string text, string source)
    {
        var polished = WhitespaceRegex().Replace(text ?? string.Empty, " ").Trim();
        // Collapses an accidentally doubled source word, e.g. "the the" becomes "the"; Turkish
        // reduplication such as "yavaş yavaş" is not in the source and stays.
        polished = RepeatedWordRegex().Replace(polished, match =>
            Regex.IsMatch(source ?? string.Empty, $@"\b{Regex.Escape(match.Groups[1].Value)}\b", RegexOptions.IgnoreCase) ? match.Groups[1].Value : match.Value);
        polished = polished.Replace(" ,", ",", StringComparison.Ordinal)
            .Replace(" .", ".", StringComparison.Ordinal)
            .Replace(" !", "!", StringComparison.Ordinal)
            .Replace(" ?", "?", StringComparison.Ordinal);

        // Counts the important tokens in the source and the polished text. For example, "Deal 50
        // damage" translated without "50" makes the whole result fall back to the source.
        return PreservesImportantTokens(source ?? string.Empty, polished)
            ? polished
            : source ?? string.Empty;
    }

    /// <summary>
    /// Treats the important tokens as a multiset. The target must contain exactly the same tokens,
    /// with the same counts, in any order. An extra or a missing token returns false.
    /// </summary>
    private static bool PreservesImportantTokens(string source, string target)
    {
        var remaining = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (Match match in ImportantTokenRegex().Matches(source))
        {
            remaining.TryGetValue(match.Value, out var count);
            remaining[match.Value] = count + 1;
        }

        foreach (Match match in ImportantTokenRegex().Matches(target))
        {
            if (!remaining.TryGetValue(match.Value, out var count) || count == 0)
                return false;
            remaining[match.Value] = count - 1;
        }

        return remaining.Values.All(count => count == 0);
    }

    /// <summary>
    /// Collects token spans from both regexes. It then replaces each non-overlapping span, left to
    /// right, with a numbered marker and returns the rewritten text together with the
    /// marker-to-value list.
    /// </summary>
    private static (string Text, IReadOnlyList<ProtectedToken> Tokens) ProtectImportantTokens(string source)
    {
        var raw = new List<(int Index, int Length, string Value)>();
        foreach (Match match in ImportantTokenRegex().Matches(source))
            raw.Add((match.Index, match.Length, match.Value));
        foreach (Match match in InputBindingTokenRegex.Matches(source))
        {
            var key = match.Groups["key"];
            if (key.Success)
                raw.Add((key.Index, key.Length, key.Value));
        }
        // Identical spans found by both regexes are kept once. At the same start index, the longer
        // span sorts first.
        var ordered = raw
            .GroupBy(match => (match.Index, match.Length))
            .Select(group => group.First())
            .OrderBy(match => match.Index)
            .ThenByDescending(match => match.Length)
            .ToArray();
        if (ordered.Length == 0)
            return (source, Array.Empty<ProtectedToken>());

        var tokens = new List<ProtectedToken>(ordered.Length);
        var builder = new StringBuilder(source.Length + ordered.Length * 12);
        var read = 0;
        foreach (var match in ordered)
        {
            // Skips spans that start inside one already replaced. In "Hold ctrl + 5 to jump", the
            // key span "ctrl + 5" is replaced, and the number "5" inside it is skipped.
            if (match.Index < read)
                continue;

            builder.Append(source, read, match.Index - read);
            // Markers are numbered by their position in tokens, so the first gets 0000 and the
            // second 0001. TranslationQuality recognises this marker shape as opaque.
            var marker = $"YULAQZX{tokens.Count:D4}XZQ";
            builder.Append(marker);
            tokens.Add(new ProtectedToken(marker, match.Value));
            read = match.Index + match.Length;
        }

        builder.Append(source, read, source.Length - read);
        return (builder.ToString(), tokens);
    }

    private static string RestoreImportantTokens(string translated, IReadOnlyList<ProtectedToken> tokens)
    {
        foreach (var token in tokens)
        {
            // The match ignores case in case the provider changed the marker's letter case.
            var markerStart = translated.IndexOf(token.Marker, StringComparison.OrdinalIgnoreCase);
            if (markerStart < 0)
                throw new InvalidOperationException("The translation provider did not preserve a protected game token.");

            var restored = new StringBuilder(translated.Length + token.Value.Length);
            // Only the first occurrence receives the original value. The loop below removes any
            // further copies of the same marker.
            restored.Append(translated, 0, markerStart).Append(token.Value);
            var read = markerStart + token.Marker.Length;
            while (true)
            {
                var next = translated.IndexOf(token.Marker, read, StringComparison.OrdinalIgnoreCase);
                if (next < 0)
                    break;
                restored.Append(translated, read, next - read);
                read = next + token.Marker.Length;
            }
            restored.Append(translated, read, translated.Length - read);
            translated = restored.ToString();
        }
        return translated;
    }
}
