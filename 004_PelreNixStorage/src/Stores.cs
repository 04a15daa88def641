/*
 * Declares storage contracts for installed games, history, the global glossary, settings and the
 * translation cache. Every member returns a Task and takes an optional CancellationToken.
 * GlossaryStore implements IGlossaryStore and SettingsStore implements ISettingsStore.
 */
namespace PelreNix.Storage;

/// <summary>Storage contracts.</summary>
public interface IGameStore
{
    Task UpsertAsync(InstalledGame game, CancellationToken ct = default);
    Task RemoveAsync(string gameId, CancellationToken ct = default);
    Task<IReadOnlyList<InstalledGame>> GetAllAsync(CancellationToken ct = default);
    Task<InstalledGame?> GetAsync(string gameId, CancellationToken ct = default);
    Task<IReadOnlyList<InstalledGame>> GetFavoritesAsync(CancellationToken ct = default);
    Task SetFavoriteAsync(string gameId, bool favorite, CancellationToken ct = default);
    Task RecordSessionAsync(string gameId, DateTime lastPlayed, double hours, CancellationToken ct = default);
    Task AddTranslationStatsAsync(string gameId, long sentences, long words, CancellationToken ct = default);
}

public interface IHistoryStore
{
    Task AddAsync(HistoryEntry entry, CancellationToken ct = default);
    /// <summary>
    /// offset comes after ct, so a caller wanting a non-zero offset passes it by name or supplies
    /// ct positionally first.
    /// </summary>
    Task<IReadOnlyList<HistoryEntry>> SearchAsync(string? gameId, string? query, int limit, CancellationToken ct = default,
        int offset = 0);
    /// <summary>
    /// query is optional and comes first, so CountAsync() with no arguments passes a null query.
    /// </summary>
    Task<long> CountAsync(string? query = null, CancellationToken ct = default);
    Task ClearAsync(string gameId, CancellationToken ct = default);
    Task<long> DeleteOlderThanAsync(DateTime cutoffUtc, CancellationToken ct = default);
}

public interface IGlossaryStore
{
    /// <summary>
    /// The only glossary member in this contract is the timed translation read; editing, import and
    /// export exist only on GlossaryStore itself.
    /// </summary>
    Task<IReadOnlyList<GlossaryEntry>> GetAllForTranslationAsync(CancellationToken ct = default);
}

public interface ISettingsStore
{
    /// <summary>
    /// SettingsStore returns null when the key has no row.
    /// </summary>
    Task<string?> GetAsync(string key, CancellationToken ct = default);   // raw JSON value
    Task SetAsync(string key, string json, CancellationToken ct = default);
}

public interface ITranslationCacheStore
{
    Task<CachedTranslation?> GetAndIncrementHitAsync(string gameId, string sourceKey, CancellationToken ct = default);
    Task PutAsync(string gameId, string sourceKey, string sourceText, string targetText,
        string engine, string mode, CancellationToken ct = default);
    Task<IReadOnlyList<CachedTranslation>> GetRecentAsync(string gameId, int limit, CancellationToken ct = default);
    Task PruneAsync(string gameId, int maxAgeDays, int maxRows, CancellationToken ct = default);
    Task ClearAsync(CancellationToken ct = default);
    Task<long> CountAsync(CancellationToken ct = default);
}
