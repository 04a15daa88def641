/*
 * Translates one line of OCR text for a game by checking, in order, a bounded in-memory result
 * cache, a per-game correction, an exact forced glossary term, the persistent translation cache
 * and finally the translation engine. Glossary terms and game corrections are reloaded from their
 * stores when the game changes or a time interval passes, under one async gate that also
 * serializes persistent cache reads and writes. Forced terms are swapped for markers before the
 * engine sees the text and swapped back afterwards, and preferred terms are applied to the output.
 * A rules generation counter, bumped by InvalidateGlossaryCache, lets an in-flight translation
 * notice a rule change and restart a limited number of times.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using PelreNix.Common;
using PelreNix.Storage;

namespace PelreNix.Core;

public sealed class CachedTranslator
{
    /// <summary>
    /// Upper bound on hot entries. Eviction removes the earliest inserted key, and reads do not
    /// refresh an entry's position.
    /// </summary>
    private const int MaximumHotTranslations = 1024;
    /// <summary>
    /// One budget covers both the wait for the store gate and every store call made after it,
    /// separately for the lookup phase and for the write phase.
    /// </summary>
    private static readonly TimeSpan CacheOperationTimeout = TimeSpan.FromSeconds(1);
    /// <summary>
    /// With retryCount starting at 0, a line gets at most three attempts before
    /// RetryWithCurrentRulesAsync throws.
    /// </summary>
    private const int MaximumRuleRefreshRetries = 2;
    private ITranslationEngine _engine;
    private ITranslationCacheStore _cache;
    private IGlossaryStore _glossary;
    private string _cacheNamespace;
    private GameCorrectionStore? _gameCorrections;
    private GameGlossaryStore? _gameGlossary;
    /// <summary>
    /// Serializes every store access: glossary and correction reloads, the cache read and the cache
    /// write.
    /// </summary>
    private readonly SemaphoreSlim _storeGate = new(1, 1);
    /// <summary>
    /// Guards the rule snapshot fields. The lists and dictionaries are replaced whole and never
    /// mutated, so callers can use a copied reference outside the lock.
    /// </summary>
    private readonly object _ruleCacheGate = new();
    private readonly object _hotCacheGate = new();
    private readonly Dictionary<string, TranslationResult> _hotTranslations = new(StringComparer.Ordinal);
    /// <summary>
    /// Insertion order used for eviction; each key is enqueued once, when it is first added.
    /// </summary>
    private readonly Queue<string> _hotTranslationOrder = new();
    /// <summary>
    /// Bumped on every clear, so a result computed before the clear is not stored afterwards.
    /// </summary>
    private long _hotCacheGeneration;
    /// <summary>
    /// Bumped by InvalidateGlossaryCache; translations compare it with the value they captured at
    /// the start.
    /// </summary>
    private long _translationRulesGeneration;
    private IReadOnlyList<GlossaryEntry> _forcedTerms = [];
    private IReadOnlyList<GlossaryEntry> _preferredTerms = [];
    private IReadOnlyDictionary<string, GlossaryEntry> _forcedTermsBySourceKey = new Dictionary<string, GlossaryEntry>(StringComparer.Ordinal);
    /// <summary>
    /// Forms part of the persistent cache key, so changing the glossary changes every key.
    /// </summary>
    private string _glossaryCacheSignature = "none";
    private string? _glossaryGameId;
    /// <summary>
    /// MinValue makes the first translation reload the glossary.
    /// </summary>
    private DateTime _forcedTermsCheckedAt = DateTime.MinValue;
    private IReadOnlyDictionary<string, GameCorrection> _gameCorrectionsBySourceKey = new Dictionary<string, GameCorrection>(StringComparer.Ordinal);
    private string? _gameCorrectionsGameId;
    private DateTime _gameCorrectionsCheckedAt = DateTime.MinValue;

    public CachedTranslator(
        ITranslationEngine engine,
        ITranslationCacheStore cache,
        IGlossaryStore glossary,
        string cacheNamespace = "default",
        GameCorrectionStore? gameCorrections = null,
        GameGlossaryStore? gameGlossary = null)
    {
        _engine = engine;
        _cache = cache;
        _glossary = glossary;
        _cacheNamespace = cacheNamespace;
        _gameCorrections = gameCorrections;
        _gameGlossary = gameGlossary;
    }

    /// <summary>
    /// Resetting the timestamps and game ids forces a reload on the next translation, and the null
    /// game id makes the failure path treat the old glossary as not ready. The generation is bumped
    /// so that in-flight translations retry instead of storing results made with old rules.
    /// </summary>
    public void InvalidateGlossaryCache()
    {
        lock (_ruleCacheGate)
        {
            _forcedTermsCheckedAt = DateTime.MinValue;
            _glossaryGameId = null;
            _gameCorrectionsCheckedAt = DateTime.MinValue;
            _gameCorrectionsGameId = null;
            _gameCorrectionsBySourceKey = new Dictionary<string, GameCorrection>(StringComparer.Ordinal);
            ClearHotTranslationCache();
            Interlocked.Increment(ref _translationRulesGeneration);
        }
    }

    public void ClearHotTranslationCache()
    {
        lock (_hotCacheGate)
        {
            // The generation is bumped before clearing so that RememberHotTranslation calls
            // already under way are dropped.
            _hotCacheGeneration++;
            _hotTranslations.Clear();
            _hotTranslationOrder.Clear();
        }
    }

    public Task<TranslationResult> TranslateAsync(
        string gameId,
        string source,
        CancellationToken ct)
    {
        return TranslateWithCurrentRulesAsync(gameId, source, ct, 0);
    }

    /// <summary>
    /// Runs one attempt with the rules that are current. retryCount counts restarts caused by rule
    /// changes and is checked by RetryWithCurrentRulesAsync.
    /// </summary>
    private async Task<TranslationResult> TranslateWithCurrentRulesAsync(
        string gameId,
        string source,
        CancellationToken ct,
        int retryCount)
    {
        source = TextUtils.CleanOcrText(source);
        var sourceKey = TextUtils.NormalizeForCache(source);
        // Text that normalizes to nothing returns an empty result without calling the engine or
        // any store.
        if (string.IsNullOrEmpty(sourceKey))
        {
            return new TranslationResult("", _engine.Name, false, TimeSpan.Zero);
        }

        ct.ThrowIfCancellationRequested();
        // Captured before any lookup. Every later comparison with the live value detects an
        // invalidation that happened during this attempt.
        var rulesGeneration = Volatile.Read(ref _translationRulesGeneration);
        var hotKey = BuildHotCacheKey(gameId, sourceKey);
        // Captured before translating so that a result finished after a clear is not remembered.
        var hotCacheGeneration = Volatile.Read(ref _hotCacheGeneration);
        if (TryGetHotTranslation(hotKey, out var remembered))
        {
            // A hot hit produced under older rules is not returned. The whole lookup is repeated
            // instead.
            if (rulesGeneration != Volatile.Read(ref _translationRulesGeneration))
            {
                return await RetryWithCurrentRulesAsync(gameId, source, ct, retryCount).ConfigureAwait(false);
            }

            // Returns a copy marked as cached with zero latency. The stored entry is left
            // unchanged.
            return remembered with
            {
                FromCache = true,
                Latency = TimeSpan.Zero
            };
        }

        string key = string.Empty;
        CachedTranslation? hit = null;
        IReadOnlyList<GlossaryEntry> forced = [];
        IReadOnlyList<GlossaryEntry> preferred = [];
        IReadOnlyDictionary<string, GlossaryEntry> forcedBySourceKey = new Dictionary<string, GlossaryEntry>(StringComparer.Ordinal);
        GameCorrection? gameCorrection = null;
        GlossaryEntry? exactForcedTerm = null;
        bool hasExactForcedTerm = false;
        // Becomes false after a rule invalidation or any store failure. That disables the cache
        // write and is reported as PersistenceAvailable.
        bool cacheLookupSucceeded = true;

        bool storeLockAcquired = false;
        // Cancels when the caller cancels or after CacheOperationTimeout, whichever comes first.
        using var cacheReadTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cacheReadTimeout.CancelAfter(CacheOperationTimeout);
        try
        {
            await _storeGate.WaitAsync(cacheReadTimeout.Token).ConfigureAwait(false);
            storeLockAcquired = true;
            var refreshRules = false;
            lock (_ruleCacheGate)
            {
                // Reloads the glossary when the cached terms belong to another game or are older
                // than 30 seconds.
                refreshRules = !string.Equals(_glossaryGameId, gameId, StringComparison.Ordinal) ||
                    DateTime.UtcNow - _forcedTermsCheckedAt > TimeSpan.FromSeconds(30);
            }

            if (refreshRules)
            {
                var sharedTerms = await _glossary.GetAllForTranslationAsync(cacheReadTimeout.Token).ConfigureAwait(false);
                var gameTerms = _gameGlossary is null
                    ? []
                    : await _gameGlossary.GetAllForTranslationAsync(gameId, cacheReadTimeout.Token).ConfigureAwait(false);
                // Drops terms whose source has no letter and groups the rest by normalized source.
                // In each group a game term beats a shared one, then the newer UpdatedAt wins,
                // then the higher Id. Terms are then sorted longest normalized source first, so
                // "Iron Sword" is replaced before "Sword" can break it apart. Ties are sorted by
                // case-insensitive source.
                var all = sharedTerms.Select(entry => (Entry: entry, Game: false))
                    .Concat(gameTerms.Select(entry => (Entry: entry, Game: true)))
                    .Where(item => item.Entry.Source.Any(char.IsLetter))
                    .GroupBy(item => TextUtils.NormalizeForCache(item.Entry.Source),
                        StringComparer.Ordinal)
                    .Select(group => group
                        .OrderByDescending(item => item.Game)
                        .ThenByDescending(item => item.Entry.UpdatedAt)
                        .ThenByDescending(item => item.Entry.Id)
                        .First())
                    .OrderByDescending(item => TextUtils.NormalizeForCache(item.Entry.Source).Length)
                    .ThenBy(item => item.Entry.Source, StringComparer.OrdinalIgnoreCase)
                    .Select(item => item.Entry)
                    .ToArray();
                var refreshedForced = all.Where(g => g.Force).ToArray();
                var refreshedPreferred = all.Where(g => !g.Force).ToArray();
                // Computed from the ordered merged list, so the same terms produce the same
                // signature.
                var refreshedSignature = BuildGlossaryCacheSignature(all, gameId);
                var refreshedBySourceKey = new Dictionary<string, GlossaryEntry>(StringComparer.Ordinal);
                foreach (var entry in refreshedForced)
                {
                    var termKey = TextUtils.NormalizeForCache(entry.Source);
                    if (termKey.Length > 0)
                    {
                        // Grouping already made normalized sources distinct. TryAdd keeps the
                        // first entry in length order if any remain.
                        refreshedBySourceKey.TryAdd(termKey, entry);
                    }
                }

                lock (_ruleCacheGate)
                {
                    // An invalidation arrived while loading, so the loaded lists are discarded.
                    // The catch below records a failed lookup, and the generation check after
                    // finally retries the attempt.
                    if (rulesGeneration != Volatile.Read(ref _translationRulesGeneration))
                    {
                        throw new TranslationRulesInvalidatedException();
                    }

                    _forcedTerms = refreshedForced;
                    _preferredTerms = refreshedPreferred;
                    _glossaryCacheSignature = refreshedSignature;
                    _forcedTermsBySourceKey = refreshedBySourceKey;
                    _forcedTermsCheckedAt = DateTime.UtcNow;
                    _glossaryGameId = gameId;
                }
            }

            lock (_ruleCacheGate)
            {
                forced = _forcedTerms;
                preferred = _preferredTerms;
                forcedBySourceKey = _forcedTermsBySourceKey;
                // The key combines namespace, glossary signature and normalized source, so entries
                // written under an older glossary are not read.
                key = $"tr-v50-{_cacheNamespace}-{_glossaryCacheSignature}:{sourceKey}";
                // An exact match means the whole line equals a forced term's source and is
                // answered from the glossary.
                hasExactForcedTerm = forcedBySourceKey.TryGetValue(sourceKey, out exactForcedTerm);
            }

            if (_gameCorrections is not null)
            {
                bool refreshCorrections;
                lock (_ruleCacheGate)
                {
                    // Corrections use a shorter 10 second refresh interval than the glossary.
                    refreshCorrections = _gameCorrectionsGameId != gameId ||
                        DateTime.UtcNow - _gameCorrectionsCheckedAt > TimeSpan.FromSeconds(10);
                }

                if (refreshCorrections)
                {
                    var refreshedCorrections = await _gameCorrections.GetAllForTranslationAsync(gameId, cacheReadTimeout.Token).ConfigureAwait(false);
                    var refreshedBySourceKey = new Dictionary<string, GameCorrection>(StringComparer.Ordinal);
                    foreach (var correction in refreshedCorrections)
                    {
                        refreshedBySourceKey.TryAdd(correction.SourceKey, correction);
                    }

                    lock (_ruleCacheGate)
                    {
                        if (rulesGeneration != Volatile.Read(ref _translationRulesGeneration))
                        {
                            throw new TranslationRulesInvalidatedException();
                        }

                        _gameCorrectionsBySourceKey = refreshedBySourceKey;
                        _gameCorrectionsGameId = gameId;
                        _gameCorrectionsCheckedAt = DateTime.UtcNow;
                    }
                }

                lock (_ruleCacheGate)
                {
                    // The correction map is used only if it was loaded for this game. A failed
                    // reload for a new game therefore yields no correction.
                    if (_gameCorrectionsGameId == gameId)
                    {
                        _gameCorrectionsBySourceKey.TryGetValue(sourceKey, out gameCorrection);
                    }
                }
            }

            // The persistent cache is skipped when a correction or exact forced term will answer,
            // so its hit counter is not incremented for those lines.
            hit = gameCorrection is null && !hasExactForcedTerm
                ? await _cache.GetAndIncrementHitAsync(gameId, key, cacheReadTimeout.Token).ConfigureAwait(false)
                : null;
        }
        catch (TranslationRulesInvalidatedException)
        {
            // Only marks the lookup as failed. The generation check below performs the retry.
            cacheLookupSucceeded = false;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Caller cancellation propagates. Cancellation from the internal timeout reaches the
            // general catch and counts as a store failure.
            throw;
        }
        catch
        {
            // Any other failure, including the timeout, degrades the lookup instead of failing the
            // line. Rules are used only if already loaded for this game, otherwise the signature
            // "none" and no terms are used. No cache hit is used, and the later write is skipped.
            cacheLookupSucceeded = false;
            lock (_ruleCacheGate)
            {
                var rulesReady = string.Equals(_glossaryGameId, gameId, StringComparison.Ordinal);
                key = $"tr-v50-{_cacheNamespace}-{(rulesReady ? _glossaryCacheSignature : "none")}:{sourceKey}";
                hit = null;
                forced = rulesReady ? _forcedTerms : [];
                preferred = rulesReady ? _preferredTerms : [];
                forcedBySourceKey = rulesReady ? _forcedTermsBySourceKey : new Dictionary<string, GlossaryEntry>(StringComparer.Ordinal);
                if (_gameCorrections is not null && string.Equals(_gameCorrectionsGameId, gameId, StringComparison.Ordinal))
                {
                    _gameCorrectionsBySourceKey.TryGetValue(sourceKey, out gameCorrection);
                }

                hasExactForcedTerm = forcedBySourceKey.TryGetValue(sourceKey, out exactForcedTerm);
            }
        }
        finally
        {
            // WaitAsync may have thrown before acquiring, so the gate is released only if it was
            // taken.
            if (storeLockAcquired)
            {
                _storeGate.Release();
            }
        }

        if (rulesGeneration != Volatile.Read(ref _translationRulesGeneration))
        {
            return await RetryWithCurrentRulesAsync(gameId, source, ct, retryCount).ConfigureAwait(false);
        }

        // A game correction takes precedence over every other source of a translation.
        if (gameCorrection is not null)
        {
            // Reports a fixed label as the engine. PersistenceAvailable mirrors whether the store
            // lookup worked.
            TranslationResult correctionResult = new(
                gameCorrection.Target,
                "Bu oyun için kaydedilen düzeltme",
                false,
                TimeSpan.Zero,
                StoryConsistency: true,
                PersistenceAvailable: cacheLookupSucceeded);
            RememberHotTranslation(hotKey, correctionResult, hotCacheGeneration);
            return correctionResult;
        }

        if (exactForcedTerm is not null)
        {
            TranslationResult glossaryResult = new(
                exactForcedTerm.Target,
                "Quadarel oyun sözlüğü",
                false,
                TimeSpan.Zero,
                StoryConsistency: true,
                PersistenceAvailable: cacheLookupSucceeded);
            RememberHotTranslation(hotKey, glossaryResult, hotCacheGeneration);
            return glossaryResult;
        }

        // Markers depend on sourceKey and term index, so the same line produces the same markers
        // for a cache hit and for an engine call.
        var protectedGlossary = ProtectForcedTerms(source, sourceKey, forced);

        if (hit is not null)
        {
            // The cache holds raw engine output, so preferred terms and marker restoration are
            // reapplied on every hit. The quality check compares marker-bearing texts, and a
            // rejected hit falls through to the engine.
            var hitForced = ApplyPreferredTerms(hit.TargetText, preferred);
            var restored = RestoreForcedTerms(hitForced, protectedGlossary.Tokens);
            if (TranslationQuality.IsAcceptable(protectedGlossary.Text, hitForced))
            {
                TranslationResult cacheHit = new(
                    restored,
                    hit.Engine,
                    true,
                    TimeSpan.Zero,
                    StoryConsistency: true,
                    PersistenceAvailable: true);
                RememberHotTranslation(hotKey, cacheHit, hotCacheGeneration);
                return cacheHit;
            }
        }

        var started = Stopwatch.GetTimestamp();

        var execution = await TranslationEngineExecution
            .TranslateAsync(_engine, protectedGlossary.Text, ct)
            .ConfigureAwait(false);
        var rawTarget = execution.Text;
        var forcedTarget = ApplyPreferredTerms(rawTarget, preferred);
        var target = RestoreForcedTerms(forcedTarget, protectedGlossary.Tokens);
        var elapsed = Stopwatch.GetElapsedTime(started);
        // An unacceptable translation is returned with StoryConsistency false. It is neither
        // written to the cache nor remembered.
        if (!TranslationQuality.IsAcceptable(protectedGlossary.Text, forcedTarget))
        {
            return new TranslationResult(
                target,
                _engine.Name,
                false,
                elapsed,
                StoryConsistency: false,
                PersistenceAvailable: true);
        }

        // Rules changed during the engine call, so this output is discarded rather than cached
        // under an outdated key.
        if (rulesGeneration != Volatile.Read(ref _translationRulesGeneration))
        {
            return await RetryWithCurrentRulesAsync(gameId, source, ct, retryCount).ConfigureAwait(false);
        }

        // The write is attempted only when the lookup worked. A failed write marks persistence
        // unavailable, but the translation is still returned.
        var cacheAvailable = cacheLookupSucceeded;
        if (cacheLookupSucceeded)
        {
            var persistenceLockAcquired = false;
            using var persistenceTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            persistenceTimeout.CancelAfter(CacheOperationTimeout);
            try
            {
                await _storeGate.WaitAsync(persistenceTimeout.Token).ConfigureAwait(false);
                persistenceLockAcquired = true;
                // Stores the raw output so that later hits can apply whatever preferred terms are
                // current.
                await _cache.PutAsync(gameId, key, source, rawTarget, execution.Route, "Balanced", persistenceTimeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
                cacheAvailable = false;
            }
            finally
            {
                if (persistenceLockAcquired)
                {
                    _storeGate.Release();
                }
            }
        }

        // Checked again because the write itself may have overlapped an invalidation.
        if (rulesGeneration != Volatile.Read(ref _translationRulesGeneration))
        {
            return await RetryWithCurrentRulesAsync(gameId, source, ct, retryCount).ConfigureAwait(false);
        }

        TranslationResult result = new(
            target,
            execution.Route,
            false,
            elapsed,
            StoryConsistency: true,
            PersistenceAvailable: cacheAvailable);
        RememberHotTranslation(hotKey, result, hotCacheGeneration);
        return result;
    }

    /// <summary>
    /// Each restart increments retryCount: 0 becomes 1, then 2. A third rule change during the same
    /// line throws instead.
    /// </summary>
    private Task<TranslationResult> RetryWithCurrentRulesAsync(
        string gameId,
        string source,
        CancellationToken ct,
        int retryCount)
    {
        ct.ThrowIfCancellationRequested();
        if (retryCount >= MaximumRuleRefreshRetries)
        {
            throw new InvalidOperationException("Translation rules changed repeatedly while this line was being translated.");
        }

        return TranslateWithCurrentRulesAsync(gameId, source, ct, retryCount + 1);
    }

    private sealed class TranslationRulesInvalidatedException : Exception;

    /// <summary>
    /// Length prefixes keep keys distinct: game "ab" with key "c" gives "2:ab1:c", and game "a"
    /// with key "bc" gives "1:a2:bc".
    /// </summary>
    private static string BuildHotCacheKey(string gameId, string sourceKey)
    {
        return $"{gameId.Length}:{gameId}{sourceKey.Length}:{sourceKey}";
    }

    /// <summary>
    /// Takes the first 12 bytes of SHA-256 as 24 hex characters. With no terms, only the game id is
    /// hashed. Length-prefixed fields stop adjacent sources and targets from running together.
    /// </summary>
    private static string BuildGlossaryCacheSignature(IReadOnlyList<GlossaryEntry> terms, string gameId)
    {
        if (terms.Count == 0)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(gameId))[..12]);
        }

        var payload = new StringBuilder(gameId.Length + terms.Count * 24);
        payload.Append(gameId.Length).Append(':').Append(gameId).Append('\n');
        foreach (var term in terms)
        {
            payload.Append(term.Source.Length).Append(':').Append(term.Source);
            payload.Append(term.Target.Length).Append(':').Append(term.Target);
            payload.Append(term.Force ? 'F' : 'P').Append('\n');
        }

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload.ToString()))[..12]);
    }

    /// <summary>
    /// Replaces each whole-word match of a preferred term's source in the output with its target.
    /// It reuses marker protection and restores the markers at once.
    /// </summary>
    private static string ApplyPreferredTerms(string text, IReadOnlyList<GlossaryEntry> terms)
    {
        if (terms.Count == 0)
        {
            return text;
        }

        var key = TextUtils.NormalizeForCache(text);
        var protectedText = ProtectForcedTerms(text, key, terms);
        return RestoreForcedTerms(protectedText.Text, protectedText.Tokens);
    }

    private sealed record ProtectedGlossaryInput(
        string Text,
        IReadOnlyList<ProtectedGlossaryToken> Tokens);

    private sealed record ProtectedGlossaryToken(string Marker, string Target);

    /// <summary>
    /// Each term, in list order, replaces its whole matches in the text left by earlier terms. A
    /// token is recorded only when ReplaceWholeTerm returned a new string, which means at least one
    /// match was replaced.
    /// </summary>
    private static ProtectedGlossaryInput ProtectForcedTerms(
        string source,
        string sourceKey,
        IReadOnlyList<GlossaryEntry> terms)
    {
        if (terms.Count == 0)
        {
            return new ProtectedGlossaryInput(source, []);
        }

        var result = source;
        var tokens = new List<ProtectedGlossaryToken>();
        for (var i = 0; i < terms.Count; i++)
        {
            var entry = terms[i];
            var marker = GetForcedTermMarker(sourceKey, i);
            var replaced = ReplaceWholeTerm(result, entry.Source, marker);
            if (!ReferenceEquals(replaced, result))
            {
                tokens.Add(new ProtectedGlossaryToken(marker, entry.Target));
            }

            result = replaced;
        }

        return new ProtectedGlossaryInput(result, tokens);
    }

    /// <summary>
    /// Scans for the marker prefix in any case and takes the span up to the next closing brace.
    /// Known markers are replaced by their targets, and unknown marker-like spans are copied
    /// unchanged. The case-insensitive map tolerates an engine that changes the marker's case.
    /// </summary>
    private static string RestoreForcedTerms(
        string text,
        IReadOnlyList<ProtectedGlossaryToken> tokens)
    {
        if (text.Length == 0 || tokens.Count == 0)
        {
            return text;
        }

        var targets = new Dictionary<string, string>(tokens.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var token in tokens)
        {
            targets[token.Marker] = token.Target;
        }

        var restored = new StringBuilder(text.Length);
        var copied = 0;
        var searchFrom = 0;
        const string prefix = "{YULAFORCE";
        while (true)
        {
            var start = text.IndexOf(prefix, searchFrom, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                break;
            }

            var end = text.IndexOf('}', start);
            if (end < 0)
            {
                break;
            }

            var candidateEnd = end + 1;
            var candidate = text[start..candidateEnd];
            if (targets.TryGetValue(candidate, out var target))
            {
                restored.Append(text, copied, start - copied);
                restored.Append(target);
                copied = candidateEnd;
            }

            searchFrom = candidateEnd;
        }

        // When nothing was replaced, the original instance is returned and the builder is
        // discarded.
        if (copied == 0)
        {
            return text;
        }

        restored.Append(text, copied, text.Length - copied);
        return restored.ToString();
    }

    /// <summary>
    /// Increments the nonce until the normalized marker does not occur in the line. For index 3 the
    /// first candidate is "{YULAFORCE0000_0003}", and it is skipped only if the source already
    /// contains it.
    /// </summary>
    private static string GetForcedTermMarker(string sourceKey, int index)
    {
        for (var nonce = 0; ; nonce++)
        {
            var marker = $"{{YULAFORCE{nonce:D4}_{index:D4}}}";
            if (!sourceKey.Contains(
                    TextUtils.NormalizeForCache(marker),
                    StringComparison.Ordinal))
            {
                return marker;
            }
        }
    }

    /// <summary>
    /// Replaces case-insensitive matches that are whole terms. A boundary is required only on a
    /// side where the term starts or ends with a word character. "Sword" is replaced in "Sword,"
    /// but not in "Swordsman". When nothing matches, the input instance is returned, and
    /// ProtectForcedTerms relies on that.
    /// </summary>
    private static string ReplaceWholeTerm(string text, string source, string target)
    {
        if (string.IsNullOrWhiteSpace(text) ||
            string.IsNullOrWhiteSpace(source))
        {
            return text;
        }

        var requiresLeftBoundary = IsGlossaryWordCharacter(source[0]);
        var requiresRightBoundary = IsGlossaryWordCharacter(source[^1]);
        StringBuilder? result = null;
        var copied = 0;
        var searchFrom = 0;
        while (searchFrom < text.Length)
        {
            var start = text.IndexOf(
                source,
                searchFrom,
                StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                break;
            }

            var end = start + source.Length;
            var leftBounded = !requiresLeftBoundary || start == 0 ||
                !IsGlossaryWordCharacter(text[start - 1]);
            var rightBounded = !requiresRightBoundary || end == text.Length ||
                !IsGlossaryWordCharacter(text[end]);
            if (leftBounded && rightBounded)
            {
                result ??= new StringBuilder(text.Length +
                    Math.Max(0, target.Length - source.Length));
                result.Append(text, copied, start - copied);
                result.Append(target);
                copied = end;
                searchFrom = end;
            }
            else
            {
                // A rejected match advances by one character so that an overlapping later
                // occurrence can still be found.
                searchFrom = start + 1;
            }
        }

        if (result is null)
        {
            return text;
        }

        result.Append(text, copied, text.Length - copied);
        return result.ToString();
    }

    /// <summary>
    /// Apostrophes count as word characters, so "Sword" inside "Sword's" is left alone.
    /// </summary>
    private static bool IsGlossaryWordCharacter(char value)
    {
        return char.IsLetterOrDigit(value) || value == '_' ||
               value == '\'' || value == '\u2019';
    }

    private bool TryGetHotTranslation(string key, out TranslationResult result)
    {
        lock (_hotCacheGate)
        {
            // Done under the lock because RememberHotTranslation mutates the dictionary
            // concurrently.
            return _hotTranslations.TryGetValue(key, out result!);
        }
    }

    private void RememberHotTranslation(
        string key,
        TranslationResult result,
        long generation)
    {
        lock (_hotCacheGate)
        {
            // The cache was cleared after this result's generation was captured, so the result is
            // dropped.
            if (generation != _hotCacheGeneration)
            {
                return;
            }

            // An existing key keeps its original queue position, and only its value is
            // overwritten.
            if (!_hotTranslations.ContainsKey(key))
            {
                _hotTranslationOrder.Enqueue(key);
            }

            _hotTranslations[key] = result;
            // Evicts the earliest inserted keys until the count is back at MaximumHotTranslations.
            while (_hotTranslations.Count > MaximumHotTranslations)
            {
                var expired = _hotTranslationOrder.Dequeue();
                _hotTranslations.Remove(expired);
            }
        }
    }
}
