using System.Globalization;

namespace PelreNix.Storage;

/// <summary>
/// Persistent translations per (GameId, SourceKey). New rows start at one hit; rewriting a row
/// keeps its hit count.
/// </summary>
public sealed class TranslationCacheStore : ITranslationCacheStore
{
    private const string Columns = "SourceKey,SourceText,TargetText,Engine,Mode,TranslatedAt,Hits";

    private readonly Database _db;

    public TranslationCacheStore(Database db) => _db = db;

    public async Task<CachedTranslation?> GetAndIncrementHitAsync(string gameId, string sourceKey, CancellationToken ct = default)
    {
        using var r = await _db.QueryAsync(
            $"UPDATE TranslationCache SET Hits=Hits+1 WHERE GameId=@g AND SourceKey=@k RETURNING {Columns}", ct,
            Sql.P("@g", gameId), Sql.P("@k", sourceKey)).ConfigureAwait(false);
        return (await ReadAllAsync(r, ct).ConfigureAwait(false)).FirstOrDefault();
    }

    public Task PutAsync(string gameId, string sourceKey, string sourceText, string targetText,
        string engine, string mode, CancellationToken ct = default)
        => _db.ExecuteAsync(@"INSERT INTO TranslationCache(GameId,SourceKey,SourceText,TargetText,Engine,Mode,TranslatedAt) VALUES(@g,@k,@s,@t,@e,@m,@at)
ON CONFLICT(GameId,SourceKey) DO UPDATE SET SourceText=excluded.SourceText, TargetText=excluded.TargetText,
    Engine=excluded.Engine, Mode=excluded.Mode, TranslatedAt=excluded.TranslatedAt;", ct,
            Sql.P("@g", gameId), Sql.P("@k", sourceKey), Sql.P("@s", sourceText), Sql.P("@t", targetText),
            Sql.P("@e", engine), Sql.P("@m", mode), Sql.P("@at", DateTime.UtcNow.ToString("o")));

    public async Task<IReadOnlyList<CachedTranslation>> GetRecentAsync(string gameId, int limit, CancellationToken ct = default)
    {
        using var r = await _db.QueryAsync(
            $"SELECT {Columns} FROM TranslationCache WHERE GameId=@g ORDER BY TranslatedAt DESC LIMIT @limit", ct,
            Sql.P("@g", gameId), Sql.P("@limit", limit)).ConfigureAwait(false);
        return await ReadAllAsync(r, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Rows older than maxAgeDays go first; of the rest the game keeps its maxRows most used rows,
    /// the newest first among equal hits.
    /// </summary>
    public Task PruneAsync(string gameId, int maxAgeDays, int maxRows, CancellationToken ct = default)
        => _db.ExecuteAsync(@"DELETE FROM TranslationCache WHERE GameId=@g AND TranslatedAt < @cutoff;
DELETE FROM TranslationCache WHERE GameId=@g AND SourceKey NOT IN
    (SELECT SourceKey FROM TranslationCache WHERE GameId=@g ORDER BY Hits DESC, TranslatedAt DESC LIMIT @max);", ct,
            Sql.P("@g", gameId), Sql.P("@cutoff", DateTime.UtcNow.AddDays(-maxAgeDays).ToString("o")), Sql.P("@max", maxRows));

    public Task ClearAsync(CancellationToken ct = default) => _db.ExecuteAsync("DELETE FROM TranslationCache", ct);

    public async Task<long> CountAsync(CancellationToken ct = default)
    {
        using var r = await _db.QueryAsync("SELECT COUNT(*) FROM TranslationCache", ct).ConfigureAwait(false);
        return await r.ReadAsync(ct).ConfigureAwait(false) ? r.GetInt64(0) : 0;
    }

    private static async Task<IReadOnlyList<CachedTranslation>> ReadAllAsync(DatabaseReader r, CancellationToken ct)
    {
        var list = new List<CachedTranslation>();
        while (await r.ReadAsync(ct).ConfigureAwait(false))
            list.Add(new CachedTranslation(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4),
                DateTime.Parse(r.GetString(5), null, DateTimeStyles.RoundtripKind), r.GetInt32(6)));
        return list;
    }
}
