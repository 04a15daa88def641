namespace PelreNix.Core;

/// <summary>
/// The free chain: Google web first, MyMemory next, the local backup last. An error or an answer
/// that TranslationQuality refuses moves on to the next engine; the local backup's answer is
/// returned as it is.
/// </summary>
public sealed class AutomaticFreeTranslationEngine(ITranslationEngine google, ITranslationEngine mymemory, ITranslationEngine localBackup)
    : ITranslationEngine, ITranslationRouteEngine
{
    public string Name => google.Name;

    public async Task<string> TranslateAsync(string source, CancellationToken ct)
        => (await TranslateWithRouteAsync(source, ct).ConfigureAwait(false)).Text;

    public async Task<TranslationExecutionResult> TranslateWithRouteAsync(string source, CancellationToken ct)
    {
        foreach (var online in new[] { google, mymemory })
        {
            try
            {
                var result = await TranslationEngineExecution.TranslateAsync(online, source, ct).ConfigureAwait(false);
                if (TranslationQuality.IsAcceptable(source, result.Text))
                    return result;
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
            }
        }
        return await TranslationEngineExecution.TranslateAsync(localBackup, source, ct).ConfigureAwait(false);
    }
}
