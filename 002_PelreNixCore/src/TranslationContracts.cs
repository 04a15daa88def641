namespace PelreNix.Core;

/// <summary>
/// One English-to-Turkish translator. Name is the engine label shown in routes and history.
/// </summary>
public interface ITranslationEngine
{
    string Name { get; }
    Task<string> TranslateAsync(string source, CancellationToken ct);
}

/// <summary>
/// An engine that can say which engine really answered, e.g. a fallback chain.
/// </summary>
public interface ITranslationRouteEngine
{
    Task<TranslationExecutionResult> TranslateWithRouteAsync(string source, CancellationToken ct);
}

/// <summary>
/// Route is the answering engine's name; several engines are joined with " + ".
/// </summary>
public sealed record TranslationExecutionResult(string Text, string Route);

public static class TranslationEngineExecution
{
    /// <summary>
    /// A route engine gives its own route; any other engine is its own route.
    /// </summary>
    public static async Task<TranslationExecutionResult> TranslateAsync(ITranslationEngine engine, string source, CancellationToken ct)
        => engine is ITranslationRouteEngine routed
            ? await routed.TranslateWithRouteAsync(source, ct).ConfigureAwait(false)
            : new TranslationExecutionResult(await engine.TranslateAsync(source, ct).ConfigureAwait(false), engine.Name);
}

/// <summary>
/// What CachedTranslator gives for one line. StoryConsistency is false when the answer failed the
/// quality check; PersistenceAvailable is false when the translation memory could not be used.
/// </summary>
public sealed record TranslationResult(
    string Text,
    string Engine,
    bool FromCache,
    TimeSpan Latency,
    bool StoryConsistency = false,
    bool PersistenceAvailable = true);

/// <summary>
/// Free is the older ":fx" key; Developer is the dashed UUID key of the free API Developer plan.
/// </summary>
public enum DeepLApiKeyType { Free, Developer }
