/*
 * Runs a translation on the primary engine with an eight-second limit and a quality check. Any
 * failure other than the caller's own cancellation makes it retry once on the fallback engine.
 * Name always reports the primary, while the route comes from whichever engine produced the text.
 */
namespace PelreNix.Core;

public sealed class ResilientTranslationEngine : ITranslationEngine, ITranslationRouteEngine
{
    private static readonly TimeSpan PrimaryAttemptTimeout = TimeSpan.FromSeconds(8);
    private ITranslationEngine _primary;
    private ITranslationEngine _fallback;

    public ResilientTranslationEngine(ITranslationEngine primary, ITranslationEngine fallback)
    {
        _primary = primary;
        _fallback = fallback;
    }

    public string Name => _primary.Name;

    public async Task<string> TranslateAsync(string source, CancellationToken ct)
    {
        return (await TranslateWithRouteAsync(source, ct).ConfigureAwait(false)).Text;
    }

    public async Task<TranslationExecutionResult> TranslateWithRouteAsync(string source, CancellationToken ct)
    {
        try
        {
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timer cancels only the linked source, so ct stays uncancelled. A primary timeout
            // therefore passes the filter below and goes to the fallback instead of propagating.
            attempt.CancelAfter(PrimaryAttemptTimeout);
            var result = await TranslationEngineExecution.TranslateAsync(_primary, source, attempt.Token).ConfigureAwait(false);
            if (!TranslationQuality.IsAcceptable(source, result.Text))
                throw new InvalidOperationException("Translation service returned untranslated English text.");
            return result;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // The fallback's text is returned as is, without the quality check applied to the
            // primary.
            return await TranslationEngineExecution.TranslateAsync(_fallback, source, ct).ConfigureAwait(false);
        }
    }
}
