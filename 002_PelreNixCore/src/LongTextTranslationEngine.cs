using System.Text;

namespace PelreNix.Core;

/// <summary>
/// Text longer than maxChars goes to the inner engine in pieces cut at line or sentence ends (at a
/// space when a piece has neither, hard when it has no space either) and is joined again. The route
/// joins the distinct engines that answered with " + ".
/// </summary>
public sealed class LongTextTranslationEngine(ITranslationEngine inner, int maxChars) : ITranslationEngine, ITranslationRouteEngine
{
    public string Name => inner.Name;

    public async Task<string> TranslateAsync(string source, CancellationToken ct)
        => (await TranslateWithRouteAsync(source, ct).ConfigureAwait(false)).Text;

    public async Task<TranslationExecutionResult> TranslateWithRouteAsync(string source, CancellationToken ct)
    {
        if (source.Length <= maxChars)
            return await TranslationEngineExecution.TranslateAsync(inner, source, ct).ConfigureAwait(false);

        var text = new StringBuilder(source.Length);
        var routes = new List<string>();
        var separator = "";
        var start = 0;
        while (start < source.Length)
        {
            var end = source.Length;
            if (end - start > maxChars)
            {
                var window = source.AsSpan(start, maxChars);
                var cut = 0;
                for (var i = window.Length - 1; i > 0 && cut == 0; i--)
                {
                    if (window[i] == '\n' || char.IsWhiteSpace(window[i]) && window[i - 1] is '.' or '!' or '?' or '…')
                        cut = i + 1;
                }
                if (cut == 0) cut = window.LastIndexOf(' ') + 1;
                end = start + (cut > 0 ? cut : maxChars);
            }

            var piece = source[start..end];
            start = end;
            if (string.IsNullOrWhiteSpace(piece)) continue;
            var result = await TranslationEngineExecution.TranslateAsync(inner, piece.Trim(), ct).ConfigureAwait(false);
            text.Append(separator).Append(result.Text);
            // A piece cut at a line end keeps the line break before the next one; others are
            // joined by a space.
            separator = piece[piece.TrimEnd().Length..].Contains('\n') ? "\n" : " ";
            routes.AddRange(result.Route.Split(" + ", StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
        }
        return new TranslationExecutionResult(text.ToString(), string.Join(" + ", routes.Distinct(StringComparer.Ordinal)));
    }
}
